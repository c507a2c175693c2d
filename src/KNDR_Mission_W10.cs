/*
 * Reuses the mission flow of KNDR_Mission_4 with its own two dialogs. After the base
 * initialization finishes, it also runs the special spawns.
 */
using UnityEngine;
using System.Collections;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W10 : KNDR_Mission_4 {
	[Serialize]
	public IgSpecialMissioncript.SpecialSpawn[] spawns;

	public override IEnumerator OnMissionInit() {
		yield return base.OnMissionInit();
		yield return IgSpecialMissioncript.OnMissionInitImpl(spawns);
	}

	protected override IEnumerator Dialog1() {
		yield return RandomSkipableDialog("kndr_w10_dialog1");
	}

	protected override IEnumerator Dialog2() {
		yield return RandomSkipableDialog("kndr_w10_dialog2");
	}
}

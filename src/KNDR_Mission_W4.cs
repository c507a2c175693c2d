/*
 * Reuses the mission flow of KNDR_Mission_2. Its numbered dialog hooks are replaced with this
 * mission's lines, or with empty coroutines that skip that step. Special spawns are added after
 * the base setup. The dialog keys do not follow hook order: Dialog3 plays dialog4, Dialog5 plays
 * dialog2 and Dialog7 plays dialog5.
 */
using System.Collections;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W4 : KNDR_Mission_2
{
	[Serialize]
	public IgSpecialMissioncript.SpecialSpawn[] spawns;

	[Serialize]
	private bool wasMovingTankDialog;

	public override IEnumerator OnMissionInit()
	{
		// Base setup finishes before the special spawns are placed.
		yield return base.OnMissionInit();
		yield return IgSpecialMissioncript.OnMissionInitImpl(spawns);
	}

	protected override IEnumerator Dialog1()
	{
		yield return RandomSkipableDialog("kndr_w4_dialog1");
		yield break;
	}

	protected override IEnumerator Dialog2()
	{
		yield break;
	}

	protected override IEnumerator Dialog3()
	{
		yield return RandomSkipableDialog("kndr_w4_dialog4");
	}

	protected override IEnumerator Dialog4()
	{
		yield break;
	}

	protected override IEnumerator Dialog5()
	{
		yield return RandomSkipableDialog("kndr_w4_dialog2");
	}

	protected override IEnumerator Dialog6()
	{
		yield break;
	}

	protected override IEnumerator Dialog7()
	{
		yield return RandomSkipableDialog("kndr_w4_dialog5");
	}

	protected override IEnumerator Dialog8()
	{
		yield break;
	}

	protected override IEnumerator Dialog9()
	{
		yield break;
	}

	protected override IEnumerator Dialog10()
	{
		if (!wasMovingTankDialog)
		{
			yield return RandomSkipableDialog("kndr_w4_dialog3");
			wasMovingTankDialog = true;
		}
	}
}

/*
 * Reuses the SAM_Mission_5 boss phase with three spawned team units, selecting bucket. Dialog keys
 * use the "soma_g12_" prefix, so "dialog8" becomes "soma_g12_dialog8".
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G12 : SAM_Mission_5
{
	[SerializeField][DoNotSerialize] public IgSpawn spawnBucket = null;
	[SerializeField][DoNotSerialize] public IgSpawn spawnValery = null;
	[SerializeField][DoNotSerialize] public IgSpawn spawnSunny = null;

	public override IEnumerator OnMissionInit()
	{
		SpawnTeamUnit(spawnValery);
		SpawnTeamUnit(spawnSunny);
		IgGame.i.selectedAllyUnit = SpawnTeamUnit(spawnBucket);
		yield break;
	}
	
	protected override string GetNovellDialog(string part) { return "soma_g12_" + part; }
}

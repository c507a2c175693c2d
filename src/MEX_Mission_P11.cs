/*
 * Runs a small mission: two team units are spawned at init, and bear traps are dropped on every
 * cell of trapZone before combat. The last enemy's death leads to a victory sequence.
 * DefeatMissionEnd is replaced by a defeat sequence with its own dialog, and both sequences end
 * with StopMission only if StopCombat succeeds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P11 : IgTutorialScript
{
	[SerializeField] [DoNotSerialize] bool fastMode = false;

	[DoNotSerialize] public IgSpawn spawnBucket;
	[Serialize] IgUnit bucket;

	[DoNotSerialize] public IgSpawn spawnRose;
	[Serialize] IgUnit rose;

	[DoNotSerialize] public IgZone trapZone;

	[DoNotSerialize] public Transform pointStart;
	[DoNotSerialize] public Transform pointCenter;

	public override IEnumerator OnMissionInit()
	{
		bucket = SpawnTeamUnit(spawnBucket);
		rose = SpawnTeamUnit(spawnRose);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = bucket;
		// Returns null instead of an enumerator, since all the work here is done synchronously.
		return (null);
	}

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		CreateTraps();
		using (new Cutscene(false))
		{
			yield return CameraEx(new IgCameraLookAt(pointStart.transform) & new IgCameraZoom(0f));

			if (!fastMode)
				yield return RandomSkipableDialog("mex_p11_dialog1");
			
			ShowTask(IgLocTag.TASK_TUTORIAL3_1);
		}
		
		StartCombat();
        yield break;
	}
	
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		if (IsLastEnemyDied(e.victim))
		{
			Exec(OnVictory());
		}
	}

	IEnumerator OnVictory()
	{
		using (new Cutscene(false))
		{
		yield return StopCombat(IgGameState.VICTORY);
		if (!successStopCombat) { yield break; }
		yield return WaitForIdle();
		TaskComplete();
		yield return CameraEx(new IgCameraLookAt(pointCenter.transform) & new IgCameraZoom(0f));
		if (!fastMode)
			yield return RandomSkipableDialog("mex_p11_dialog2");
		}
		StopMission();
	}

    public override void DefeatMissionEnd()
    {
        Exec(OnDefeat());
    }

	IEnumerator OnDefeat()
    {
		using (new Cutscene(false))
		{
		yield return StopCombat(IgGameState.DEFEAT);
		if (!successStopCombat) { yield break; }

		if (!fastMode)
			yield return RandomSkipableDialog("mex_p11_dialog3");
		}
		StopMission();
	}



	/// <summary>
	/// Returns without placing traps when the zone is null, has no cells, or there is no living
	/// Team2 unit. The trap skill is created with the first living Team2 unit as its owner, and one
	/// drop object is added per cell.
	/// </summary>
	void CreateTraps()
	{
        if (trapZone == null) { return; }
		IgCoord[] cells = trapZone.cells;

        if (cells == null || cells.Length == 0) { return; }

		IgUnit[] units = IgUnit.FindAliveUnits(IgUnit.Side.Team2);

        if (units == null || units.Length == 0) { return; }
		IgUnit unit = units[0];

		IgSkill skill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill("i_beartrap_all"), IgSkill.Type.Other, null, unit);
		skill.CalculateParametersFull();

        foreach (IgCoord cell in cells)
        {
			IgSingletonMonoBehaviour<IgCombat>.i.AddDropObject(skill, cell);
        }
    }
}

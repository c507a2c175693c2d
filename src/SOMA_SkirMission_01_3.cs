/*
 * Head-hunter skirmish: fixed target units are spawned at init and shown with contour arrows
 * during the opening cutscene, while enemy waves spawn on every enemy turn. The spawn round number
 * is derived from the target units, and each death reruns the head-hunter completion check against
 * them. Switch events go to container and mine field handling.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;


[SaveGameCoroutineSerialize]
public class SOMA_SkirMission_01_3 : IgSOMASkirMission01Base {

    [SerializeField, DoNotSerialize] int maxEnemyUnits = 15;
	[SerializeField] IgSpawn[]           targetSpawns = null;
    [SerializeField] GameObject  contourArrowPrefab = null;
    /// <summary>
    /// Same order as targetSpawns; saved so the checks keep pointing at the spawned targets.
    /// </summary>
    [Serialize] IgUnit[] targetUnits = null;

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnMissionInit() {

        Initialize();

        spawnList = new IgSpawnList(
            spawnListAsset,
            new IgSpawnList.SpawnInfo(),
            s =>  IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null
        );
        spawnList.SetCurrentWave(1);

        // One slot per spawn point, each filled by spawning that point's unit.
        targetUnits = new IgUnit[targetSpawns.Length];
        for (int i = 0; i < targetSpawns.Length; i++) {
            targetUnits[i] = IgCombat.i.SpawnUnit(targetSpawns[i]);
        }

        yield break;
    }

    //----------------------------------------------------------------------------------------------
    public void OnGameEvent(IgGameEvent.Switch e) {
		CheckContainerSwitch(e);
		CheckMineFieldSwitch(e);
	}

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnMissionStart () {

        SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_3, "ShowAliveTargets");

		MissionStartInitialize();

        using (new Cutscene()) {
            yield return Wait(0.5f);
            yield return ShowAliveTargets();
        }

        StartCombat();
    }

    IEnumerator ShowAliveTargets() {
        // Returns the shared coroutine directly; its name is also passed as a string to
        // SetChallengesPanelTask.
        return ShowTargetUnits(targetUnits, contourArrowPrefab);
    }

    //----------------------------------------------------ON GAME EVENT
    public override void OnGameEvent(IgGameEvent.Death e) {
        CheckFinalSkirmishHeadHunter(spawnList, targetUnits);
    }

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnTurnStart (int turn, IgUnit.Side side) {

        DoTurn(turn, side);
        IgMissionScript.StartTurn();

        yield break;
    }

    //----------------------------------------------------------------------------------------------
    void DoTurn (int turn, IgUnit.Side side) {

        if (side == IgUnit.Side.Team2) {
            // Each Team2 turn pauses for the mission and runs the endless spawn routine, capped at
            // maxEnemyUnits, with no extra callbacks.
            IgGame.i.pauseByMission += this;
            Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, delegate() { return IgSpawnList.HeadHunterRoundNumber(targetUnits); }, null, null));
        }
    }
	
	//----------------------------------------------------------------------------------------------
	public override int NumberEnabledChallenges()
	{
		return 2;
	}
}

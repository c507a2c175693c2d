/*
 * Sabotage skirmish: a set of terminal switches are the mission targets while enemy waves spawn on
 * every enemy turn. Using a listed terminal hides it, disables its trigger and reruns the sabotage
 * completion check, which deaths also rerun. The spawn round number is derived from the terminals,
 * and the opening cutscene shows the active terminals with contour arrows.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;


[SaveGameCoroutineSerialize]
public class SOMA_SkirMission_01_4 : IgSOMASkirMission01Base {

    [SerializeField, DoNotSerialize] int maxEnemyUnits = 15;
	[SerializeField] IgSwitch[]               terminals = null;
	[SerializeField] GameObject   contourArrowPrefab = null;


    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnMissionInit() {
        
        Initialize();
        
        spawnList = new IgSpawnList(
            spawnListAsset,
            new IgSpawnList.SpawnInfo(),
            s =>  IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null
        );
        spawnList.SetCurrentWave(1);

        yield break;
    }

    //----------------------------------------------------------------------------------------------
    public void OnGameEvent(IgGameEvent.Switch e) {
        // Matches by reference; switches not in terminals are ignored, including the container and
        // mine field switches that the other missions handle.
        IgSwitch s = System.Array.Find(terminals, x => x == e.swtch);
        if (s != null) {
            s.Hide();
            // Deactivating the switch's cell trigger stops it reacting to units.
            s.trigger.Deactivate();
            CheckFinalSkirmishSabotage(spawnList, terminals);
        }
    }

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnMissionStart () {

        SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_4, "ShowActiveTerminals");
        // Shows the challenges panel directly instead of calling MissionStartInitialize.
        ShowChallengesPanel();

        using (new Cutscene()) {
            yield return Wait(0.5f);
            yield return ShowActiveTerminals();
        }

        StartCombat();
    }

    IEnumerator ShowActiveTerminals() {
        return ShowTargetTerminals(terminals, contourArrowPrefab);
    }

    //----------------------------------------------------ON GAME EVENT
    public override void OnGameEvent(IgGameEvent.Death e) {
        CheckFinalSkirmishSabotage(spawnList, terminals);
    }

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnTurnStart (int turn, IgUnit.Side side) {
        
        DoTurn(turn, side);
        IgMissionScript.StartTurn();
        
        yield break;
    }

    //----------------------------------------------------------------------------------------------
    void DoTurn (int turn, IgUnit.Side side) {

        if (side == IgUnit.Side.Team2)  {
            // Same turn pattern as the other missions: pause for the mission, then the endless
            // spawn routine capped at maxEnemyUnits.
            IgGame.i.pauseByMission += this;
            Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, delegate() { return IgSpawnList.SabotageRoundNumber(terminals); }, null, null));
        }
    }
	
	//----------------------------------------------------------------------------------------------
	public override int NumberEnabledChallenges()
	{
		return 2;
	}
	
}

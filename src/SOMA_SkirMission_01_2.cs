/*
 * Break-through skirmish: enemies spawn as calm patrols, and a leader unit is spawned at init with
 * its starting cell recorded. Once the leader leaves that cell, or the spawn list reaches wave 4,
 * patrols and new spawns become alert hunters. Patrols that reach the finish trigger also turn
 * into hunters. The spawn round number comes from the current break-through distance to the
 * destination zone, compared with the distance measured at start. Entering the waypoint, deaths,
 * turn starts and skill use all rerun the break-through completion check.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;


[SaveGameCoroutineSerialize]
public class SOMA_SkirMission_01_2 : IgSOMASkirMission01Base {

	[SerializeField, DoNotSerialize] IgWaypoint destinationWaypoint = null;
	[SerializeField] IgSpawn enemyLeaderSpawn = null;
    [SerializeField] IgPatrolRoute patrolRoute = null;
    [SerializeField] IgCellTrigger patrolFinishTrigger = null;
    [SerializeField, DoNotSerialize] int maxEnemyUnits = 15;
	[Serialize] int startDestinationDistance = 0;
    [Serialize] IgUnit enemyLeaderUnit = null;
    [Serialize] IgCoord enemyLeaderCell;
    [Serialize] bool enemyLeaderMoved;

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnMissionInit() {

        Initialize();

        IgSpawnList.SpawnInfo defaultSpawn = new IgSpawnList.SpawnInfo();
        // Default for every list entry: patrol behaviour with calm perception, so enemies start
        // unaware.
        defaultSpawn.behaviour = BehaviourType.Patrol;
        defaultSpawn.perception = PerceptionState.Calm;
        spawnList = new IgSpawnList(
            spawnListAsset,
            defaultSpawn,
            s => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null
        );
        spawnList.SetCurrentWave(1);

        enemyLeaderUnit = IgCombat.i.SpawnUnit(enemyLeaderSpawn);
        // Baseline for detecting leader movement in the UnitInCell handler.
        enemyLeaderCell = enemyLeaderUnit.coord;

        yield break;
    }

    //----------------------------------------------------------------------------------------------
    public void OnGameEvent(IgGameEvent.Switch e) {
		CheckContainerSwitch(e);
		CheckMineFieldSwitch(e);
	}

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnMissionStart () {

        SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_2, "ShowDestination");
		
		MissionStartInitialize();

        // Measured before combat starts, since the round number compares later distances against
        // it.
        startDestinationDistance = IgSpawnList.BreakThroughDistance(destinationWaypoint.zone);
        destinationWaypoint.Activate();

        using (new Cutscene()) {
            yield return Wait(0.5f);
            yield return ShowDestination();
        }

        StartCombat();
    }

    IEnumerator ShowDestination() {
        yield return LookAtTarget(destinationWaypoint);
    }

    //----------------------------------ON GAME EVENT
    public void OnGameEvent (IgGameEvent.Trigger e) {

        // Only patrolling units entering the finish trigger are switched; anything else entering
        // it is ignored.
        if (e.trigger == patrolFinishTrigger && e.enter && e.unit.behaviourType == BehaviourType.Patrol) {
            // Stops the unit's current path before changing its behaviour, so it no longer follows
            // the patrol route.
            e.unit.InterruptFollowPath();
            SwitchToHunter(e.unit);
        }

        if (e.trigger == destinationWaypoint && e.enter) {
            CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
        }
    }

    //----------------------------------------------------ON GAME EVENT
    public override void OnGameEvent(IgGameEvent.Death e) {
        CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
    }

    //----------------------------------------------------------------------ON GAME EVENT
	public void OnGameEvent(IgGameEvent.StartTurn e) {
		CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
	}

    //----------------------------------------------------------------------ON GAME EVENT
	public void OnGameEvent(IgGameEvent.SkillUse e) {
		CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
	}

    //----------------------------------------------------ON GAME EVENT
    public void OnGameEvent(IgGameEvent.UnitInCell e) {

        // Any move of the leader away from its spawn cell counts; the flag is saved and never
        // cleared, so it also governs all later spawns.
        if (e.unit == enemyLeaderUnit && e.newCell != enemyLeaderCell) {
            enemyLeaderMoved = true;
            foreach (IgUnit u in IgUnit.FindAliveUnits(IgUnit.Side.Team2)) {
                if (u.behaviourType == BehaviourType.Patrol) {
                    SwitchToHunter(u);
                }
            }
        }
    }

    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnTurnStart (int turn, IgUnit.Side side) {

        DoTurn(turn, side);
        IgMissionScript.StartTurn();

        yield break;
    }

    //----------------------------------------------------------------------------------------------
    private void DoTurn (int turn, IgUnit.Side side) {

        if (side == IgUnit.Side.Team2) {
            IgGame.i.pauseByMission += this;
            // The second callback, taking no unit, turns every living enemy into a hunter from
            // wave 4 on; the third, given a unit, either makes it a hunter or assigns it the
            // patrol route.
            Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, delegate() { 
                return IgSpawnList.BreakThroughRoundNumber(startDestinationDistance, destinationWaypoint.zone); 
            }, delegate() {
                if (spawnList.GetCurrentWave() >= 4) {
                    foreach (IgUnit u in IgUnit.FindAliveUnits(IgUnit.Side.Team2)) {
                        SwitchToHunter(u);
                    }
                }
            }, delegate(IgUnit u) {
                // E.g. wave 3 with the leader unmoved gives the unit patrolRoute; wave 4, or any
                // wave after the leader moved, gives a hunter.
                if (enemyLeaderMoved || spawnList.GetCurrentWave() >= 4) {
                    SwitchToHunter(u);
                } else {
                    u.personalRoute = patrolRoute;
                }
            }));
        }
    }

    //----------------------------------------------------------------------------------------------
    void SwitchToHunter(IgUnit u) {
        // Both fields change together: hunting behaviour and ready-to-fight perception.
        u.behaviourType = BehaviourType.Hunter;
        u.perceptionState = PerceptionState.ReadyToFight;
    }
	
	//----------------------------------------------------------------------------------------------
	public override int NumberEnabledChallenges()
	{
		return 2;
	}
}

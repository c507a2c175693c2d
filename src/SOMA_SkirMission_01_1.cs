/*
 * Assault skirmish where enemy waves spawn on each enemy turn. Init builds a spawn list at wave 1
 * that only accepts entries with a fitting spawn place. Start records the living Team2 units,
 * shows them in a cutscene and then begins combat. Each Team2 turn pauses the game for this
 * mission and runs an endless spawn routine capped at maxEnemyUnits, with the round number derived
 * from the starting enemies. Deaths rerun the assault completion check, and switch events go to
 * container and mine field handling.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;


[SaveGameCoroutineSerialize]
public class SOMA_SkirMission_01_1 : IgSOMASkirMission01Base {

    [SerializeField, DoNotSerialize] GameObject enemiesPoint = null;
    [SerializeField, DoNotSerialize] int maxEnemyUnits = 15;
    /// <summary>
    /// Captured at mission start and saved with the game, so the round number keeps referring to
    /// the original enemy group.
    /// </summary>
    [Serialize] IgUnit[] startEnemies = null;
    
    //----------------------------------------------------------------------------------------------
    override public IEnumerator OnMissionInit() {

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
		CheckContainerSwitch(e);
		CheckMineFieldSwitch(e);
	}
    
    //----------------------------------------------------------------------------------------------
    public override IEnumerator OnMissionStart () {

        SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_1);
		
		MissionStartInitialize();
        startEnemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);

        using (new Cutscene()) {
            yield return ShowStartEnemies(enemiesPoint);
        }

        StartCombat();
    }
    
    //----------------------------------------------------ON GAME EVENT
    public override void OnGameEvent(IgGameEvent.Death e) {
        CheckFinalSkirmishAssault(spawnList);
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
            // Pauses the game on behalf of this mission before the spawn routine is started
            // through Exec.
            IgGame.i.pauseByMission += this;
            Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, delegate() { return spawnList.AssaultRoundNumber(startEnemies); }, null, null));
        }
    }
	
	//----------------------------------------------------------------------------------------------
	public override int NumberEnabledChallenges()
	{
		return 2;
	}
	
}

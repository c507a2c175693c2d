/*
 * Runs a two-ally mini tutorial around a door that a switch toggles and a wave of enemies that
 * enter on turn 2. Init locks the door, spawns both allies and ties the switch to the door's
 * cells. Start runs the intro cutscene stages, and the skip counter fast-forwards them. On turn 2,
 * spawn parameters are prepared on Team1's turn start and spent on Team2's, so the two branches of
 * OnTurnStart must run in that order. Victory comes through Final, either from the last death
 * after all auto-spawns or right after the spawn when no enemy is alive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_4 : IgTutorialScript
{
    public int skip;

    [DoNotSerialize]
    public IgSpawn spawnRose;

    [Serialize]
    IgUnit rose;

    [DoNotSerialize]
    public IgSpawn spawnKaktus;

    [Serialize]
    IgUnit kaktus;

    [DoNotSerialize]
    public Transform pointCenter;

    [Serialize]
    public IgDoor door;

    [Serialize]
    public IgSwitch doorSwitch;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

        // The switch is disabled while any cell of the door zone holds a unit, so the door cannot
        // be toggled shut on someone standing in it.
        doorSwitch.disableFunction = () => !CanOperateDoor(door.zone);

        door.Lock();

        rose = SpawnTeamUnit(spawnRose);
        kaktus = SpawnTeamUnit(spawnKaktus);
        ig.selectedAllyUnit = kaktus;

        return null;
    }

    public override IEnumerator OnMissionStart()
    {
        yield return MiniTutorialMissionStart();

        ig.SelectAlly(kaktus, true);

        using (new Cutscene(CutsceneMode.WithHUD))
        {
            // skip is post-decremented, so skip = 1 skips only Stage1 (1 > 0, then 0 > 0 is
            // false), skip = 2 skips both, and 0 or less skips neither.
            yield return Stage1(skip-- > 0);
            yield return Stage2(skip-- > 0);
        }
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            yield return LookAtTarget(rose);
            yield return RandomSkipableDialog("mex_mini_tutorial_4_dialog1");
        }
    }

    IEnumerator Stage2(bool _skip)
    {
        ai.enableAi = true;

        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL_MIN);

        IgTutorialHacks.ResetAll();
        IgTutorialHacks.blockBonusLoot = true;

        yield break;
    }

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);

        base.OnGameEvent(e);

        // Requiring the auto-spawns to be finished keeps a kill made before the turn-2 wave has
        // fully spawned from ending the mission early.
        if (IsLastEnemyDied(e.victim) && IgAutoSpawn.isFinishedSpawnAll)
        {
            Final();
        }
    }

    void Final()
    {
        TaskComplete();

        Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_4_dialog2", pointCenter));
    }

    static bool CanOperateDoor(IgZone doorZone)
    {
        foreach (var cellCoord in doorZone.cells)
        {
            if (ig.FindUnitInCell(cellCoord) != null)
                return false;
        }

        return true;
    }

	public void OnGameEvent(IgGameEvent.Switch e)
	{
	    if (e.swtch == doorSwitch)
        {
            // The door stays locked outside this handler, so it is unlocked only long enough to
            // flip its state and is then locked again.
            door.Unlock();

            if (door.isClosed)
                door.Open();
            else
                door.Close();

            door.Lock();
        }
	}

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        if (turn == 2 && side == IgUnit.Side.Team1)
        {
            // psps filled here is read by the Team2 branch below on the same turn, and the
            // indications show the player where enemies will appear.
            psps = IgAutoSpawn.PrepareSpawnParameters(1);

            ig.UpdateSpawnIndications(psps);
        }

        if (turn == 2 && side == IgUnit.Side.Team2)
        {
            yield return SpawnWithDoors(psps, true);

            // If the spawn leaves no enemy alive, no Death event will arrive to call Final, so
            // victory is checked here.
            if (AllEnemiesIsDead())
                Final();
        }

        StartTurn();
    }

    public override void DefeatMissionEnd()
    {
        Exec(MiniTutorialDefeatFinal());
    }

    public override void VictoryMissionEnd()
    {
        Exec(MiniTutorialVictoryFinal());
    }
}

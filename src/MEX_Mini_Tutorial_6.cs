/*
 * Runs a two-ally mini tutorial with one intro dialog and a fight against the enemies the map
 * already holds. Init spawns Rose and Kaktus and keeps only Kaktus, who is selected at start.
 * After the intro stages, AI turns on and tutorial hacks are reset, except for blocked bonus loot.
 * The death of the last enemy completes the task and plays the closing dialog.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_6 : IgTutorialScript
{
    public int skip;

    [DoNotSerialize]
    public IgSpawn spawnRose;

    [DoNotSerialize]
    public IgSpawn spawnKaktus;

    [Serialize]
    IgUnit kaktus;

    [DoNotSerialize]
    public Transform pointCenter;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

        // Rose is spawned but not stored, because nothing later in this script refers to her.
        SpawnTeamUnit(spawnRose);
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
            // skip-- > 0 skips Stage1 when skip is at least 1 and Stage2 when it is at least 2.
            yield return Stage1(skip-- > 0);
            yield return Stage2(skip-- > 0);
        }
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            yield return RandomSkipableDialog("mex_mini_tutorial_6_dialog1");
        }
    }

    IEnumerator Stage2(bool _skip)
    {
        ai.enableAi = true;

        ShowTask(IgLocTag.TASK_TUTORIAL3_1);

        IgTutorialHacks.ResetAll();
        IgTutorialHacks.blockBonusLoot = true;

        yield break;
    }

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);

        base.OnGameEvent(e);

        // Victory hangs only on the last enemy dying, since this mission has no turn-based spawn.
        if (IsLastEnemyDied(e.victim))
        {
            TaskComplete();

            Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_6_dialog2", pointCenter));
        }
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

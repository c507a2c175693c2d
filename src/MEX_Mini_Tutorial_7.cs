/*
 * Runs a two-ally mini tutorial in which enemies from spawnEnemies are prepared after the intro
 * and placed on the next Team2 turn. Victory needs two things: canFinish, set once that spawn has
 * happened, and every enemy dead. CheckFinal is therefore called both from Death events and right
 * after the spawn, and it clears canFinish so the victory sequence runs once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_7 : IgTutorialScript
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

    [DoNotSerialize]
    public IgSpawn[] spawnEnemies;

    /// <summary>
    /// canFinish stays false until the prepared spawn has been placed, so killing the starting
    /// enemies alone cannot finish the mission, and it is saved so the state survives a reload.
    /// </summary>
    [Serialize]
    bool canFinish;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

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
            yield return Stage1(skip-- > 0);
            yield return Stage2(skip-- > 0);
        }

        PrepareSpawns(spawnEnemies);
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            yield return RandomSkipableDialog("mex_mini_tutorial_7_dialog1");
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

        CheckFinal();
    }

    void CheckFinal()
    {
        if (canFinish && AllEnemiesIsDead())
        {
            // canFinish is cleared before victory so that a later death or turn start cannot run
            // TaskComplete and the final dialog a second time.
            canFinish = false;

            TaskComplete();

            Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_7_dialog2", pointCenter));
        }
    }

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        if (psps != null && side == IgUnit.Side.Team2)
        {
            SafePreparedSpawns(false);

            // CheckFinal runs right after the spawn because, if the spawn produced no living
            // enemy, no later Death event would trigger it.
            canFinish = true;

            CheckFinal();
        }

        StartTurn();

        yield break;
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

/*
 * Runs a short tutorial with allies rose and teddy, and teddy is preselected. Inside a HUD
 * cutscene, a camera intro and dialog play, then the AI is enabled. After that, the enemy spawns
 * are prepared. The first Team2 turn start that finds psps set releases the prepared spawns and
 * arms canFinish. From then on, each death checks for victory, and each turn start ends in defeat
 * if either ally is completely dead.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_10 : IgTutorialScript
{
    public int skip;

    [DoNotSerialize]
    public IgSpawn spawnRose;

    [Serialize]
    IgUnit rose;

    [DoNotSerialize]
    public IgSpawn spawnTeddy;

    [Serialize]
    IgUnit teddy;


    [DoNotSerialize]
    public Transform pointCenter;
    [DoNotSerialize]
    public Transform point1;


    [DoNotSerialize]
    public IgSpawn[] spawnEnemies;

    /// <summary>
    /// Saved so that after a load the victory check stays disarmed until the prepared spawns have
    /// been released.
    /// </summary>
    [Serialize]
    bool canFinish = false;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

        rose = SpawnTeamUnit(spawnRose);
        teddy = SpawnTeamUnit(spawnTeddy);
        IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = teddy;

        return null;
    }

    public override IEnumerator OnMissionStart()
    {
        yield return MiniTutorialMissionStart();
        using (new Cutscene(CutsceneMode.WithHUD))
        {
            yield return Stage1(skip-- > 0);
            yield return Stage2(skip-- > 0);
        }
        // Spawns are prepared only after both stages, so enemies appear after the tutorial intro.
        PrepareSpawns(spawnEnemies);
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();

        #region Skip
        if (_skip)
        {
        }
        #endregion

        #region body
        else
        {
            // The current camera state is saved first so the final task in the thread can restore
            // it.
            var state = IgSingletonMonoBehaviour<IgCamera>.i.state;
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
                (new IgCameraThread(new IgCameraLookAt(point1, 1), new IgCameraLookAt(rose, 2)) & new IgCameraZoom(0f, 3) & new IgCameraWait(5f)) |
                new IgCameraWaitTapScreen(),
                new IgCameraChangeState(state)
                );
            yield return RandomSkipableDialog("mex_mini_tutorial_10_dialog1");
            // After the dialog, any remaining camera threads are stopped and control goes to the
            // user.
            IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraUserControl());
        }
        #endregion
    }


    IEnumerator Stage2(bool _skip)
    {
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL_MAX);
        IgSingletonMonoBehaviour<IgAi>.i.enableAi = true;
        IgTutorialHacks.ResetAll();
        // Bonus loot blocking is set after ResetAll, so it stays in effect for combat.
        IgTutorialHacks.blockBonusLoot = true;
        yield break;
    }

    #region Events
    public override void OnGameEvent(IgGameEvent.Death e)
    {
        SwitchBehaviourToAttack(e.victim);
        base.OnGameEvent(e);
        CheckFinal();
    }

    void CheckFinal()
    {
        // While canFinish is false, no death can end the mission, so kills made before the spawns
        // are released are ignored.
        if (canFinish && IgMissionScript.AllEnemiesIsDead())
        {
            // Clearing the flag first makes victory or defeat run only once, even if more deaths
            // follow.
            canFinish = false;
            TaskComplete();
            if (teddy.alive && rose.alive)
                Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_10_dialog2", pointCenter.transform));
            else
                DefeatMissionEnd();
        }
    }

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        if (psps != null && side == IgUnit.Side.Team2)
        {
            // The prepared spawns are released on a Team2 turn, then the victory check is armed
            // and run at once in case no enemy is alive.
            SafePreparedSpawns(false);
            canFinish = true;
            CheckFinal();
        }
        IgMissionScript.StartTurn();
        yield break;
    }

    public void OnGameEvent(IgGameEvent.StartTurn e)
    {
        if (teddy.completelyDead || rose.completelyDead)
        {
            DefeatMissionEnd();
        }
    }
    #endregion

    public override void DefeatMissionEnd()
    {
        Exec(MiniTutorialDefeatFinal());
    }

    public override void VictoryMissionEnd()
    {
        Exec(MiniTutorialVictoryFinal());
    }
}

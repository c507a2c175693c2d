/*
 * Runs a single-ally mini tutorial in which Teddy learns a skill and then fights one spawned enemy
 * group. Init spawns Teddy. Start plays the intro stages in a cutscene and, after them, prepares a
 * spawn from spawnEnemy1. Each Team2 turn start then places the prepared spawn while psps is set.
 * The death of the last enemy completes the task and plays the victory dialog.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_5 : IgTutorialScript
{
    public int skip;

    [DoNotSerialize]
    public IgSpawn spawnTeddy;

    [Serialize]
    IgUnit teddy;

    [DoNotSerialize]
    public IgSpawn spawnEnemy1;

    [DoNotSerialize]
    public Transform pointCenter;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

        teddy = SpawnTeamUnit(spawnTeddy);
        ig.selectedAllyUnit = teddy;

        return null;
    }

    public override IEnumerator OnMissionStart()
    {
        yield return MiniTutorialMissionStart();

        ig.SelectAlly(teddy, true);

        using (new Cutscene(CutsceneMode.WithHUD))
        {
            // Post-decrementing skip means a value of 1 skips Stage1 only and 2 skips both stages.
            yield return Stage1(skip-- > 0);
            yield return Stage2(skip-- > 0);
        }

        // Preparing after the cutscene leaves psps empty until the stages end, so OnTurnStart
        // cannot spawn during the intro.
        PrepareSpawns(new[] { spawnEnemy1 });
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            yield return RandomSkipableDialog("mex_mini_tutorial_5_dialog1");

            // The blinking arrow points at the SecondaryB skill button while its info is shown,
            // and it is destroyed once the info closes.
            var pref = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB));

            yield return ShowSkillInfo(true, IgSkill.Type.SecondaryB);

            DestroyTutorialPrefab(pref);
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

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        // A null psps means nothing has been prepared yet, so the Team2 branch is skipped.
        if (psps != null && side == IgUnit.Side.Team2)
        {
            SafePreparedSpawns(true);
        }

        StartTurn();

        yield break;
    }

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);

        base.OnGameEvent(e);

        // Only the last enemy's death ends the mission, so earlier kills just switch behaviour and
        // pass through to the base handler.
        if (IsLastEnemyDied(e.victim))
        {
            TaskComplete();

            Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_5_dialog2", pointCenter));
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

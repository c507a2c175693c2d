/*
 * Runs a mini tutorial with Rose and Teddy that demonstrates a combo attack on a scripted enemy
 * and then sends the allies to a waypoint through two switch-operated doors. Stage1 either scripts
 * the demonstration or, when skipped, kills the enemy and activates the waypoint directly. Each
 * switch works once: it hides itself, opens its door and walks in its own enemy group during a
 * cutscene. A third group appears the first time an ally enters trigger, and an ally reaching the
 * waypoint wins the mission.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_8 : IgTutorialScript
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

    [Serialize]
    public IgDoor door1;

    [Serialize]
    public IgSwitch doorSwitch1;

    [Serialize]
    public IgDoor door2;

    [Serialize]
    public IgSwitch doorSwitch2;

    [DoNotSerialize]
    public IgSpawn enemySpawn1;

    [DoNotSerialize]
    public IgSpawn[] enemiesSpawn1;

    [DoNotSerialize]
    public IgSpawn[] enemiesSpawn2;

    [DoNotSerialize]
    public IgSpawn[] enemiesSpawn3;

    [Serialize]
    public IgWaypoint waypoint;

    [Serialize]
    public IgCellTrigger trigger;

    [Serialize]
    bool triggerScene;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

        door1.Lock();
        door2.Lock();

        rose = SpawnTeamUnit(spawnRose);
        teddy = SpawnTeamUnit(spawnTeddy);

        ig.selectedAllyUnit = teddy;

        return null;
    }

    public override IEnumerator OnMissionStart()
    {
        yield return MiniTutorialMissionStart();

        // Teddy is set as the selected ally in init, but Rose is selected here because the Stage1
        // demonstration starts with her skill.
        ig.SelectAlly(rose, true);

        using (new Cutscene(CutsceneMode.WithHUD))
        {
            yield return Stage1(skip-- > 0);
            yield return Stage2(skip-- > 0);
        }
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();

        // The demonstration enemy is spawned and walked along its route whether or not the stage
        // is skipped, and the skipped branch below removes it with DieReason.Skip.
        var enemy1 = combat.SpawnUnit(enemySpawn1);
        yield return MoveUnitRoute(enemy1, _skip);

        if (!_skip)
        {
            ig.SelectAlly(rose, true);
            ig.CombatUI.SelectEnemy(enemy1, false);

            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_4);

            var pref = TutorialPrefab("Tutorial_Arrow_Right", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, IgSkill.Type.SecondaryA));
            yield return ShowSkillInfo(false, IgSkill.Type.SecondaryA);
            DestroyTutorialPrefab(pref);

            // The skill use is scripted and the code waits until Rose is no longer busy, so
            // Teddy's follow-up attack lands after the skill has resolved.
            combat.TryUseSkill(rose.parms.secondaryA, enemy1);
            yield return WaitUnitBusy(rose);

            yield return Wait(1);

            ig.SelectAlly(teddy, true);
            ig.CombatUI.SelectEnemy(enemy1, false);

            yield return FullAttack(teddy, enemy1);
            // Action points go back to maximum and the skill cooldown is cleared, so the player
            // starts real play with full resources after the scripted turn.
            rose.SetupActionPoints(rose.maxAp);
            teddy.SetupActionPoints(teddy.maxAp);

            combat.RemoveSkillCooldown(rose.parms.secondaryA);

            yield return RandomSkipableDialog("mex_mini_tutorial_8_dialog1");

            waypoint.Activate();

            // The task carries the "ShowWaypoint" tag alongside ShowWaypoint below, which looks
            // the camera at the waypoint.
            ShowTask(IgLocTag.TASK_MEX_MISSION_1_02, "ShowWaypoint");

            yield return ShowWaypoint(); 
        }
        else
        {
            enemy1.Kill(IgUnit.DieReason.Skip);

            waypoint.Activate();
            ShowTask(IgLocTag.TASK_MEX_MISSION_1_02, "ShowWaypoint");
        }
    }

    IEnumerator ShowWaypoint()
    {
        yield return LookAtTarget(waypoint);
    }

    IEnumerator Stage2(bool _skip)
    {
        ai.enableAi = true;

        IgTutorialHacks.ResetAll();
        IgTutorialHacks.blockBonusLoot = true;

        yield break;
    }

	public override void OnGameEvent(IgGameEvent.Death e)
	{
        SwitchBehaviourToAttack(e.victim);

        base.OnGameEvent(e);
    }

	public void OnGameEvent(IgGameEvent.Switch e)
	{
        if (e.swtch == doorSwitch1)
        {
            // Each switch is single-use: toggling is disabled, it is hidden and its trigger is
            // deactivated, so a second press cannot open the door or spawn the group again.
            doorSwitch1.disableSwitchToggle = true;
            doorSwitch1.Hide();

            doorSwitch1.trigger.Deactivate();

            Exec(OpenDoor1());
        }
        else if (e.swtch == doorSwitch2)
        {
            doorSwitch2.disableSwitchToggle = true;
            doorSwitch2.Hide();

            doorSwitch2.trigger.Deactivate();

            Exec(OpenDoor2());
        }
	}

    IEnumerator OpenDoor1()
    {
        using (new Cutscene(true))
        {
            yield return OpenDoor(door1);

            // SafePointSpawn can return null, and such spawns are skipped so that one blocked
            // point does not stop the rest of the group.
            foreach (var spawn in enemiesSpawn1)
            {
                var enemy = SafePointSpawn(spawn);

                if (enemy == null)
                    continue;

                yield return MoveUnitRoute(enemy, false);

                // personalRoute is cleared once the enemy has walked it, so the enemy is no longer
                // tied to that scripted path.
                enemy.personalRoute = null;
            }
        }
    }

    IEnumerator OpenDoor2()
    {
        using (new Cutscene(true))
        {
            yield return OpenDoor(door2);

            foreach (var spawn in enemiesSpawn2)
            {
                var enemy = SafePointSpawn(spawn);

                if (enemy == null)
                    continue;

                yield return MoveUnitRoute(enemy, false);

                enemy.personalRoute = null;
            }
        }
    }

    IEnumerator TriggerScene()
    {
        using (new Cutscene(true))
        {
            foreach (var spawn in enemiesSpawn3)
            {
                var enemy = SafePointSpawn(spawn);

                if (enemy == null)
                    continue;

                yield return MoveUnitRoute(enemy, false);

                enemy.personalRoute = null;
            }
        }
    }

	public void OnGameEvent(IgGameEvent.Trigger ev)
	{
        if (ev.enter)
        {
            // Only the two allies count, so an enemy stepping on the waypoint or the trigger is
            // ignored.
            if (ev.unit == rose || ev.unit == teddy)
            {
                if (ev.trigger == waypoint)
                {
                    TaskComplete();

                    Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_8_dialog2", pointCenter));
                }
                else if (ev.trigger == trigger && !triggerScene)
                {
                    triggerScene = true;
                    // The entering ally's path is interrupted so that it stops at the trigger
                    // while the cutscene brings in the enemies.
                    ev.unit.InterruptFollowPath();

                    Exec(TriggerScene());
                }
            }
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

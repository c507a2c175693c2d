/*
 * Runs a boss mission. At start it collects the boss units by object name, plants ground mines at
 * marked points and plays a cutscene with an optional dialog, a task and a boss highlight before
 * starting combat. Victory depends only on every boss being dead. The final coroutine then stops
 * combat, completes the task, buries the dead, stops the player units aiming and plays an optional
 * dialog before ending the mission.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P3 : IgSpecialMissioncript
{
    [DoNotSerialize, SerializeField]
    bool                fastMode = false;
    
    [Serialize]         IgUnit[] bosses;


    [DoNotSerialize]    public GameObject               contourArrowPrefab;
    [DoNotSerialize]    public Transform[]              mines;


    //========================================================================//
    public override IEnumerator OnMissionStart()
    {
        // Bosses are all units whose object name contains "Boss_". If none match, the array is
        // empty and All() in the death handler is true, so the first death ends the mission.
        bosses = IgUnit.units.Where(x => x.gameObject.name.Contains("Boss_")).ToArray();

        var enemies = IgUnit.FindUnits(IgUnit.Side.Team2);
        // Mines are only placed when a Team2 unit exists, and the first one found is passed to
        // every mine skill.
        if (enemies.Length > 0) {
            foreach (var p in mines) {
                var skill = IgSkill.CreateSkill(IgDatabase.i.FindSkill("ground_mine"), IgSkill.Type.Other, null, enemies[0]);
                skill.CalculateParametersFull();
                // Skills with an onAttack handler get a second parameter pass after the full one.
                if (skill.onAttack != null) { 
                    skill.CalculateParameters();
                }

                var coord = grid.RemapToCoord(p.position);

                combat.AddDropObject(skill, coord);
            }
        }

        using (new Cutscene()) {
            if (!fastMode) { yield return RandomSkipableDialog("mex_p3_dialog1"); }

            ShowTask(IgLocTag.TASK_MEX_MISSION_2_01, "ShowBosses");
            
            // In fast mode the bosses are not highlighted, but the task is still shown.
            if (!fastMode) { yield return ShowBosses(); }
        }

        StartCombat();
    }


    //========================================================================//
    IEnumerator ShowBosses()
    {
        return ShowTargetUnits(bosses, contourArrowPrefab, 7f, 5f, 0f);
    }


    //========================================================================//
    public override void OnGameEvent(IgGameEvent.Death e)
    {
        base.OnGameEvent(e);

        // Only bosses count for victory; other enemies may still be alive.
        if (bosses.All(x => x.dead)) { Exec(Final()); }
    }



    //========================================================================//
    IEnumerator Final()
    {
        using (new Cutscene(true)) {
            yield return StopCombat(IgGameState.VICTORY);
            if (!successStopCombat) { yield break; }

            TaskComplete();

            yield return WaitForIdle();

            // Disappear all dead bodies
            game.BuryAllDeadBodies(true);
            // A second idle wait follows the burial so the pause and dialog come after it settles.
            yield return WaitForIdle();

            yield return Wait(1f);

            foreach(var u in alivePlayerUnits) { u.StopAiming(); }

            if (!fastMode) { yield return RandomSkipableDialog("mex_p3_dialog2"); }
        }
      
        StopMission();
    }

} // MEX_Mission_P3

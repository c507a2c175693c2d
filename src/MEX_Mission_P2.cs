/*
 * Sets up a small combat mission: it spawns two ally units, drops a permanent smoke skill on each
 * marked point and selects the first ally. It then plays an opening cutscene with an optional
 * dialog and a task before starting combat. Each death event goes to the base handler, and once no
 * enemies remain a victory coroutine stops combat, completes the task, centres the camera and ends
 * the mission. fastMode only drops the dialogs.
 */
using UnityEngine;
using System.Collections;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P2 : IgTutorialScript
{
    /// <summary>
    /// Not saved; when true both dialogs are skipped, while tasks, camera moves and combat still
    /// run.
    /// </summary>
    [DoNotSerialize, SerializeField]
    bool                fastMode = false;
    
    [DoNotSerialize]    public IgSpawn              spawnBucket;
    [Serialize]         IgUnit                      bucket;
    
    [DoNotSerialize]    public IgSpawn              spawnRose;
    [Serialize]         IgUnit                      rose;

    [DoNotSerialize]    public Transform            pointCenter;


    [DoNotSerialize]    public Transform[]          smokePoints;


    //========================================================================//
    public override IEnumerator OnMissionInit()
    {
        bucket = SpawnTeamUnit(spawnBucket);
        rose   = SpawnTeamUnit(spawnRose);

        foreach(var p in smokePoints) {
            CreateSmoke(p);
        }

        game.selectedAllyUnit = bucket;

        // No iterator is returned, so all of the initialisation above happens synchronously.
        return null;
    }

    //========================================================================//
    public override IEnumerator OnMissionStart()
    {
        combatUi.HideCounterPanel(this);

        using (new Cutscene()) {
            if (!fastMode) { yield return RandomSkipableDialog("mex_p2_dialog1"); }

            ShowTask(IgLocTag.TASK_TUTORIAL3_1);
        }

        // Combat begins only after the cutscene scope has been disposed.
        StartCombat();
    }


    //========================================================================//
    public override void OnGameEvent(IgGameEvent.Death e)
    {
        base.OnGameEvent(e);

        if (IsLastEnemyDied(e.victim)) { Exec(OnVictory()); }
    }


    //========================================================================//
    IEnumerator OnVictory()
    {
        using (new Cutscene()) {
            yield return StopCombat(IgGameState.VICTORY);
            // If stopping combat did not succeed, the coroutine leaves here without completing the
            // task or stopping the mission.
            if (!successStopCombat) { yield break; }

            yield return WaitForIdle();

            TaskComplete();

            yield return Camera(new IgCameraLookAt(pointCenter) & new IgCameraZoom(0f));

            if (!fastMode) { yield return RandomSkipableDialog("mex_p2_dialog2"); }
        }

        StopMission();
    }


    //========================================================================//
    // Private functions
    //========================================================================//
    static void CreateSmoke(Transform pos)
    {
        // The smoke skill is built with no owner or target, and its parameters are computed before
        // it is dropped on the grid cell under the point.
        var skill = IgSkill.CreateSkill(IgDatabase.i.FindSkill("permanent_smoke"), IgSkill.Type.Other, null, null);
        skill.CalculateParametersFull();

        var coord = grid.RemapToCoord(pos.position);

        combat.AddDropObject(skill, coord);
    }

} // MEX_Mission_P2

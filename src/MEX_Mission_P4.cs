/*
 * Plays an arrival cutscene with car animations and doors, then spawns the enemies and restores
 * the camera before a dialog, a task and combat. The camera state is captured first and put back
 * once the spawn and door sequence is done. Auto-spawns are sorted by difficulty and then by spawn
 * distance before they run. Each spawned unit faces the first spawn entry's unit. After loading a
 * save, the car animations are set to their end poses. Victory comes when the last enemy dies.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;


using System.Collections;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P4 : IgSpecialMissioncript
{

    [DoNotSerialize]    public Animation[]                  carAnimations;

    [DoNotSerialize]    public GameObject                   cameraLocator;
    [DoNotSerialize]    public IgDoor                       carDoorsOpen;
    [DoNotSerialize]    public IgDoor                       carDoorsClose;


    //========================================================================//
    public override IEnumerator OnMissionStart()
    {
        using (new Cutscene(true)) {
            var state = camera.state;

            // Animations start before the camera move so both run together; the animation
            // coroutine is awaited only after the camera arrives.
            var cr = StartAndWaitAnimations(carAnimations);

            yield return LookAtTarget(cameraLocator.transform.position, false, null, false);
            yield return cr;

            carDoorsOpen.Unlock();
            carDoorsOpen.Open();
            // Waiting one frame before polling IsAnimationing gives the door a frame to start its
            // animation.
            yield return null;
            while (carDoorsOpen.IsAnimationing) { yield return null; }

            // The second door is opened and then, a frame later, closed and locked without waiting
            // on its animation.
            carDoorsClose.Unlock();
            carDoorsClose.Open();
            yield return null;
            carDoorsClose.Close();
            carDoorsClose.Lock();
            yield return null;

            // Simple spawn
            var psp1 = IgAutoSpawn.PrepareSpawnParameters(100, null);
            // Sorting happens before spawning, so the comparator below decides the spawn order.
            SortAutoSpawns(psp1);
            yield return IgAutoSpawn.SpawnCoroutine(psp1, SpawnAnimation);

            carDoorsOpen.Close();
            while (carDoorsOpen.IsAnimationing) { yield return null; }

            carDoorsOpen.Lock();

            var tr = camera.AddThread(new IgCameraChangeState(state));
            while (!tr.finished) { yield return null; }

            yield return RandomSkipableDialog("mex_p4_dialog1");

            ShowTask(IgLocTag.TASK_MEX_MISSION_P4_01);
        }

        StartCombat();
    }


    //========================================================================//
    IEnumerator SpawnAnimation(IgAutoSpawn asp, IgUnit u, IgCoord c)
    {
        yield return DefaultSpawnAnimation2(u, c, false);
        u.FaceTarget(spawns[0].unit.gameObject.transform.position);
    }


    //========================================================================//
    private void SortAutoSpawns(IgAutoSpawn.PreparedSpawn[] psp)
    {
        // Null or empty input leaves nothing to sort.
        if (psp == null || psp.Length == 0) { return; }

        Array.Sort(psp, delegate(IgAutoSpawn.PreparedSpawn x, IgAutoSpawn.PreparedSpawn y) {
            var a = x;
            var b = y;

            if (a.spars._difficulty != b.spars._difficulty) { return (int)a.spars._difficulty - (int)b.spars._difficulty; }
            
            // With equal difficulty the result is round(1000 × (dB − dA)), where d is the squared
            // distance from the parent auto-spawn object to its end cell centre. For example, dA =
            // 4 and dB = 1 gives −3000, so A comes first: farther end cells spawn earlier.
            return Mathf.RoundToInt(
                -1000f * (a.spars.parentAutoSpawn.gameObject.transform.position - grid.CalcCellCenter(a.endPoint)).sqrMagnitude +
                1000f * (b.spars.parentAutoSpawn.gameObject.transform.position - grid.CalcCellCenter(b.endPoint)).sqrMagnitude
            );
        });
    }


    //========================================================================//
    protected override void OnDeserialized()
    {
        base.OnDeserialized();
        RestoreEndAnimations(carAnimations);
    }


    //========================================================================//
    public override void OnGameEvent(IgGameEvent.Death e)
    {
        base.OnGameEvent(e);

        if (IgMissionScript.IsLastEnemyDied(e.victim)) { Exec(Final()); }
    }


    //========================================================================//
    IEnumerator Final()
    {
        using (new Cutscene(true)) {
            yield return StopCombat(IgGameState.VICTORY);
            if (!successStopCombat) { yield break; }

            TaskComplete();

            // The camera look is not awaited, so it runs during the dialog and is stopped
            // afterwards if it has not finished.
            var tr = LookAtTarget(cameraLocator.transform.position, false, null);

            yield return RandomSkipableDialog("mex_p4_dialog2");

            if (!tr.finished) { tr.Stop(); }
        }
      
        StopMission();
    }


} // MEX_Mission_P4

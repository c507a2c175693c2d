/*
 * Runs a lab mission. Reaching the lab waypoint starts a destroy cutscene. If the electro switch
 * has not been used yet, an alarm scene follows: it spawns one squad at once, moves it through an
 * opening gate, and queues a second squad for the next Team2 turn. A door-guarded auto-spawn
 * always releases the lab's units. Two other switches open gates. On Team2's first turn, the Alpha
 * squad turns to hunting if a player unit is in a marked zone. The saved flags carry the pending
 * squad, whether the alarms are off and whether the lab is done. Victory needs both the lab
 * destroyed and no enemies left.
 */
using System;
using System.Collections;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using JetBrains.Annotations;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P5 : IgSpecialMissioncript
{
  /// <summary>
  /// Pairs a door with the auto-spawn whose prepared spawns are released through it.
  /// </summary>
  [Serializable]
  public class AlarmLabSpawn
  {
    public IgDoor        door;
    public IgAutoSpawn   spawn;
  }

    [Serialize]         public IgWaypoint                 waypointLab1;
    [DoNotSerialize]    public GameObject                 kirdikLab1;

    [Serialize]         public IgDoor                     gate1;
    [Serialize]         public IgSwitch                   switchGate1;
    [Serialize]         public IgDoor                     gate2;
    [Serialize]         public IgSwitch                   switchGate2;

    [Serialize]         public IgSwitch                   switchElectro;
    [Serialize]         public IgCellTrigger              presentationElectro;

    [DoNotSerialize]    public ParticleSystem             sparksElectro;
    [DoNotSerialize]    public ParticleSystem             circuiteElectro;

    [DoNotSerialize]    public Animation                  cableSparks;
    [DoNotSerialize]    public Animation                  alarmAnimation;
    [DoNotSerialize]    public IgDoor                     gateAlarm;
    [DoNotSerialize]    public IgZone                     zoneAlarm;
    [DoNotSerialize]    public IgSpawn[]                  alarmSquad1;
    [DoNotSerialize]    public IgSpawn[]                  alarmSquad2;
    [DoNotSerialize]    public Transform                  alarmMovePoint;
    [DoNotSerialize]    public Transform                  alarmGatePoint;

    [DoNotSerialize]    public AlarmLabSpawn              alarmLab1;

    [DoNotSerialize]    public IgZone                     zoneTriggerAlpha;

    /// <summary>
    /// 0 means no squad is pending, 1 picks alarmSquad1 and any other value picks alarmSquad2; the
    /// squad is spawned at the next Team2 turn start.
    /// </summary>
    [Serialize]         int                               needSpawnAlarmSquad;
    /// <summary>
    /// Set by the electro switch sequence once its dialog ends; while true, the electro
    /// presentation and the alarm scene are skipped.
    /// </summary>
    [Serialize]         bool                              alarmsDisabled;
    /// <summary>
    /// Set only after the lab cutscene finishes; the death handler needs it before it declares
    /// victory.
    /// </summary>
    [Serialize]         bool                              labDestroyed;


    //========================================================================//
    public override IEnumerator OnMissionStart()
    {
        using (new Cutscene()) {
            yield return RandomSkipableDialog("mex_p5_dialog1");

            ShowTask(IgLocTag.TASK_MEX_MISSION_3_01, "ShowLabs");
            waypointLab1.Activate();

            yield return ShowLabs();
        }

        StartCombat();
    }


    //========================================================================//
    IEnumerator ShowLabs()
    {
        yield return LookAtTarget(waypointLab1);
    }


    //========================================================================//
    [UsedImplicitly]
    public void OnGameEvent(IgGameEvent.Trigger e)
    {
        // Only entry events are handled.
        if (e.enter) {
            if (e.trigger == presentationElectro) {
                if (!alarmsDisabled) { Exec(PresentationElectro(e.unit)); }
            }else if (e.trigger == waypointLab1) {
                // Deactivating the waypoint also records that the lab is done: after loading,
                // OnDeserialized checks isActive and replays the lab effect.
                e.unit.InterruptFollowPath();
                waypointLab1.Deactivate();
                Exec(DestroyLab(e.unit, waypointLab1, kirdikLab1));
            }else if (e.trigger == switchElectro.trigger) {
                camera.AddThread(new IgCameraLookAt(switchElectro));
            }else if (e.trigger == switchGate1.trigger) {
                camera.AddThread(new IgCameraLookAt(switchGate1));
            }else if (e.trigger == switchGate2.trigger) {
                camera.AddThread(new IgCameraLookAt(switchGate2));
            }
        }
    }

    
    //========================================================================//
    [UsedImplicitly]
    public void OnGameEvent(IgGameEvent.Switch e)
    {
        // Each switch hides itself and turns off its approach trigger, then runs its action with
        // the unit that operated it.
        if (e.swtch == switchElectro) {
            switchElectro.Hide(false);
            switchElectro.trigger.Deactivate();
            Exec(DisableAlarms(e.swtch.GetOperator()));
        }else if (e.swtch == switchGate1) {
            switchGate1.Hide(false);
            switchGate1.trigger.Deactivate();
            Exec(OpenGate(e.swtch.GetOperator(), gate1));
        }else if (e.swtch == switchGate2) {
            switchGate2.Hide(false);
            switchGate2.trigger.Deactivate();
            Exec(OpenGate(e.swtch.GetOperator(), gate2));
        }
    }


    //========================================================================//
    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        if (side == IgUnit.Side.Team2) {
            // Clearing the flag right after spawning keeps a queued squad from spawning twice.
            if (needSpawnAlarmSquad != 0) { 
                CreateAlarmSquad(needSpawnAlarmSquad == 1 ? alarmSquad1 : alarmSquad2);
                needSpawnAlarmSquad = 0;
            }
        }

        // Only on Team2's first turn: if any living Team1 unit stands in zoneTriggerAlpha, every
        // living Team2 unit in squad "Alpha" is switched to Hunter.
        if (side == IgUnit.Side.Team2 && turn == 1) {
            var aliveUnits = IgUnit.FindAliveUnits(IgUnit.Side.Team1);
            var triggered  = Array.FindIndex(aliveUnits, u => zoneTriggerAlpha.Check(u.coord)) != -1;

            if (triggered) {
                var enemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
                if (enemies != null && enemies.Length > 0) {
                    for (int i = 0; i < enemies.Length; i++) {
                        var u = enemies[i];

                        if (u.squad != "Alpha") { continue; }

                        u.behaviourType = BehaviourType.Hunter;
                    }
                }
            }
        }
      
        // The turn is started whether or not any of the cases above applied.
        StartTurn();

        yield break;
    }


    //========================================================================//
    IEnumerator PresentationElectro(IgUnit unit)
    {
        using (new Cutscene(true)) {
            // This camera call is not awaited, and its second step waits on a condition that
            // always returns false. The dialog therefore starts right away, and the final CameraEx
            // moves the view to the unit.
            CameraEx(new IgCameraLookAt(switchElectro, 2f) & new IgCameraZoom(0.8f, 2f),
                     new IgCameraWaitEvent(() => false));

            yield return RandomSkipableDialog("mex_p5_dialog3");
            yield return Wait(1f);
            yield return CameraEx(new IgCameraLookAt(unit) & new IgCameraRestoreZoom());
        }
    }


    //========================================================================//
    IEnumerator DisableAlarms(IgUnit unit)
    {
        using (new Cutscene(true)) {
            yield return RandomSkipableDialog("mex_p5_dialog4");

            // Set before the use animation plays, so the alarm is already off if the lab is
            // reached during this sequence.
            alarmsDisabled = true;

            var camState = camera.state;
            // With no operator, only the particle swap and the camera restore happen.
            if (unit != null) {
                unit.FaceTarget(switchElectro.locator.transform.position);
                yield return WaitUnitIdle(unit);
                yield return Wait(unit.animator.PlayUse());
            }

            sparksElectro.Stop();
            circuiteElectro.Play();

            yield return Wait(1f);

            yield return camera.AddThread(new IgCameraChangeState(camState));
        }
    }


    //========================================================================//
    IEnumerator DestroyLab(IgUnit unit, IgWaypoint wp, GameObject kirdik)
    {
        using (new Cutscene(true)) {
            // The camera state is saved so it can be restored once the alarm and lab spawns are
            // done.
            var state = camera.state;

            yield return camera.AddThread(new IgCameraLookAt(wp) & new IgCameraZoom(0.5f));

            yield return Wait(0.5f);
            unit.FaceTarget(kirdik.transform.position);

            yield return WaitForIdle();

            yield return Wait(unit.animator.PlayUse());

            yield return Wait(1f);

            PlayKirdik(kirdik, false);

            yield return Wait(1f);

            TaskComplete();

            if (!alarmsDisabled) { // Try Aggro

                var canSkip = false;
                // The first time, the hint is unset, so it is recorded and the scene can't be
                // skipped; on later runs the hint exists and a tap can skip it.
                if (IgSingletonClassic<IgPlayerProfile>.i.GetHint(IgPlayerProfile.TutorialHint.MEXP5_ALARM_SCENE)) {
                    canSkip = true;
                } else {
                    IgSingletonClassic<IgPlayerProfile>.i.SetHint(IgPlayerProfile.TutorialHint.MEXP5_ALARM_SCENE);
                }

                camera.StopThreads();

                var skip = false;
                // The tap callback only sets skip, and each wait loop below checks it to leave
                // early.
                if (canSkip) { camera.AddThread(new IgCameraWaitTapScreen(() => skip = true)); }

                var thread1 = camera.AddThread(new IgCameraLookAt(cableSparks.gameObject, 1f) & new IgCameraZoom(0f, 1f));
                while (thread1.IsIdle() && !skip) { yield return null; }

                if (!skip) {
                    camera.AddThread(new IgCameraLookAt(cableSparks.gameObject, true));
                    cableSparks.Play();
                    while (cableSparks.isPlaying && !skip) { yield return null; }

                    if (!skip) { yield return camera.StopThreads().AddThread(new IgCameraLookAt(cableSparks.gameObject, 1f)); }
                }

                // On skip, the sparks are stopped and the camera turns to the alarm over half a
                // second.
                if (skip) {
                    cableSparks.Stop();
                    yield return camera.StopThreads().AddThread(new IgCameraLookAt(alarmAnimation.gameObject, 0.5f));
                }

                alarmAnimation.Play("alarm");

                // Set to 2, the value at once picks alarmSquad1 for the immediate spawn below. It
                // stays 2, so OnTurnStart spawns alarmSquad2 at the next Team2 turn and then
                // clears it.
                needSpawnAlarmSquad = 2;
                var units = CreateAlarmSquad(needSpawnAlarmSquad == 2 ? alarmSquad1 : alarmSquad2);

                yield return Wait(2f);

                yield return SpawnAlarmSquad(units, canSkip);
            }
            // The lab's own spawn runs whether or not the alarm scene played.
            yield return SpawnAlarmLabSquad(alarmLab1);

            yield return camera.AddThread(new IgCameraChangeState(state));
            camera.AddThread(new IgCameraUserControl());
        }

        labDestroyed = true;

        // The last enemy may have died before labDestroyed was set, which the death handler would
        // have ignored, so victory is checked again here; otherwise a survive task is shown.
        if (IgMissionScript.AllEnemiesIsDead()) {
            yield return Final();
        } else {
            ShowTask(IgLocTag.TASK_SOMA2_SURVIVE);
        }
    }


    //========================================================================//
    IgUnit[] CreateAlarmSquad(IgSpawn[] spawns)
    {
        // Each spawn first tries the cell under it. If that node is locked, it takes cells from
        // zoneAlarm in order, with ii shared across spawns. Example: the second spawn's cell is
        // locked, c[0] is locked and c[1] is free, so it spawns on c[1] and the third spawn's
        // fallbacks begin at c[2].
        var grd = grid;
        var gph = game.graph;
        var c   = zoneAlarm.cells;
        var ii  = 0;
        int count = 0;

        var units = new IgUnit[spawns.Length];
        foreach (var p in spawns) {
            var i = grd.FindCellIndexAt(p.position);
            var cell = grd[i].coord;

            while (true) {
                if (!gph.IsNodeLocked(gph.FindNodeIndexAt(cell))) {
                    p.transform.position = grd.CalcCellCenter(cell);

                    // An unlocked cell ends the search even when CheckSpawnUnit fails, so that
                    // spawn yields no unit.
                    if (IgCombat.CheckSpawnUnit(p)) {
                        var unit = combat.SpawnUnit(p);
                        if (unit != null) { units[count++] = unit; }
                    }

                    break;
                }

                // When the zone cells run out, this spawn is skipped.
                if (ii >= c.Length) { break; }
                cell = c[ii++];
            }
        }

        // The result holds only the units that actually spawned.
        Array.Resize(ref units, count);
        return units;
    }


    //========================================================================//
    IEnumerator SpawnAlarmSquad(IgUnit[] units, bool canSkip)
    {
        var cam = new IgCameraLookAt(zoneAlarm, 2f) & new IgCameraZoom(0f, 2f);
        
        // When skipping is allowed, a tap replaces the camera threads with the same look and zoom
        // over 0.2 seconds instead of 2.
        if (canSkip) { cam = cam | new IgCameraWaitTapScreen(() => camera.StopThreads().AddThread(new IgCameraLookAt(zoneAlarm, 0.2f) & new IgCameraZoom(0f, 0.2f))); }

        camera.StopThreads().AddThread(cam);
        gateAlarm.Unlock();
        gateAlarm.Open();


        // The squad moves only after the alarm gate is fully open.
        yield return WaitDoorIsOpen(gateAlarm);
        yield return MoveAlertSquad(units);

        yield return Wait(1f);
    }


    //========================================================================//
    IEnumerator SpawnAlarmLabSquad(AlarmLabSpawn als)
    {
        // Simple spawn
        var psp = IgAutoSpawn.PrepareSpawnParameters(0);
        // Only spawns from this lab's auto-spawn are kept; if none remain, the door is not
        // touched.
        IgUtils.ArrayRemoveIf(ref psp, obj => obj.spars.parentAutoSpawn != als.spawn);

        if (psp == null || psp.Length == 0) { yield break; }

        IgAutoSpawn.UpdateSpawnParametersDublicate(ref psp);

        als.door.Unlock();
        // Fences are off while the squad comes out and are turned back on, with the door locked,
        // afterwards.
        als.door.SetFencesState(false);

        // A door without an animation is not opened or closed, but its spawns still run.
        if (als.door.animation != null) {
            als.door.Open();
            while (als.door.animation.isPlaying) { yield return null; }
        }

        yield return IgAutoSpawn.SpawnCoroutine(psp, MEX_Mission_3.SpawnAnimation);

        if (als.door.animation != null) {
            als.door.Close();
            while (als.door.animation.isPlaying) { yield return null; }
        }

        als.door.SetFencesState(true);
        als.door.Lock();
    }


    //========================================================================//
    IEnumerator Final()
    {
        using (new Cutscene(true)) {
            yield return StopCombat(IgGameState.VICTORY);
            if (!successStopCombat) { yield break; }

            yield return RandomSkipableDialog("mex_p5_dialog2");
        }

        StopMission();
    }


    //========================================================================//
    protected override void OnDeserialized()
    {
        base.OnDeserialized();

        // An inactive waypoint means the lab was already destroyed, so its effect is replayed on
        // load.
        if (!waypointLab1.isActive) {
            PlayKirdik(kirdikLab1, true);
        }
    }


    //========================================================================//
    void PlayKirdik(GameObject kirdik, bool finish)
    {
        // Passing true also includes inactive children.
        foreach(var c in kirdik.GetComponentsInChildren<IgAutoDestructParticles>(true)) {
            c.Activate();
        }

        var particle = kirdik.GetComponentRecursively<ParticleSystem>();
        if (particle != null) {
            particle.Play();
        }
    }


    //========================================================================//
    private IEnumerator MoveAlertSquad(IgUnit[] units)
    {
        // A null squad means nothing to move.
        if (units == null) { yield break; }

        var targetCell = grid.RemapToCoord(alarmMovePoint.position);
        var gateCell   = grid.RemapToCoord(alarmGatePoint.position);
        var graph      = game.graph;
        var nodes      = new System.Collections.Generic.List<IgCoord>();
        
        // Free nodes are sorted by Manhattan distance to the move point and trimmed to one per
        // unit. They are then reordered farthest-from-gate first, while units are sorted
        // nearest-to-gate first. Example: units at gate distances 1, 2 and 4 get the kept nodes at
        // gate distances 6, 5 and 3 in that order.
        for (int i = 0, n = graph.nodeCount; i < n; i++) { if (!graph.IsNodeLocked(i)) { nodes.Add(graph[i].coord); } }
        nodes.Sort((a, b) => targetCell.ManhattanDistance(a) - targetCell.ManhattanDistance(b));
        if (nodes.Count > units.Length) { nodes.RemoveRange(units.Length, nodes.Count - units.Length); }
        nodes.Sort((a, b) => gateCell.ManhattanDistance(b) - gateCell.ManhattanDistance(a));

        Array.Sort(units, (a,  b) => gateCell.ManhattanDistance(a.coord) - gateCell.ManhattanDistance(b.coord));

        
        // With fewer free nodes than units, the extra units stay where they are.
        for (int i = 0; i < units.Length && i < nodes.Count; i++) {
            UnitWalkSeriously(units[i], nodes[i], 3);
            yield return WaitUnitBusy(units[i]);
        }
    }


    //========================================================================//
    public override void OnGameEvent(IgGameEvent.Death e)
    {
        base.OnGameEvent(e);

        // Both conditions must hold; if the lab finishes after the last death, DestroyLab runs
        // Final itself.
        if (IsLastEnemyDied(e.victim) && labDestroyed) {
            TaskComplete();
            Exec(Final());
        }
    }


    //========================================================================//
}

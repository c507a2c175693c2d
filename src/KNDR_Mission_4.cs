/*
 * Scripts a mission in which the player must use every waypoint in an inspector array and kill
 * every enemy, in either order. The start cutscene activates all waypoints and opens the first
 * door before combat starts. Entering a waypoint plays a use animation and deactivates that
 * waypoint, and a switch opens a second door. Whichever of the two goals is met last starts Final,
 * which stops combat with a victory and ends the mission. Dialog1 and Dialog2 are virtual, so a
 * subclass can replace the lines while keeping this flow.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_4 : IgMissionScript
{
    [DoNotSerialize] public IgWaypoint[] waypoints;
    [DoNotSerialize] public IgDoor door1;
    [DoNotSerialize] public IgSwitch switchDoor2;
    [DoNotSerialize] public IgDoor door2;

    public override IEnumerator OnMissionStart()
    {
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

        using (new Cutscene())
        {
            yield return Wait(1f);

            yield return Dialog1();

            ShowTask(IgLocTag.TASK_KNDR_MISSION_4_02, "ShowWaypoints");

            foreach (var wp in waypoints)
                wp.Activate();
            
            yield return ShowWaypoints();

            door1.Open();

            yield return WaitDoorIsOpen(door1);
        }

        StartCombat();
    }

    protected virtual IEnumerator Dialog1()
    {
        if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr4_dialog1");
        else yield return SkipableDialog(
            new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_4_A_SUNNY),
            new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_4_A_BUCKET),
            new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_4_A_TEDDY));            
    }

    protected virtual IEnumerator Dialog2()
    {
        if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr4_dialog2");
        else yield return SkipableDialog(
            new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_4_B_BUCKET),
            new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_4_B_ROSE),
            new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_4_B_CACTUS),
            new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_4_B_SUNNY),
            new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_4_B_TEDDY));
    }

    protected IEnumerator ShowWaypoints()
    {
        // Frames the middle of the still-active waypoints, and makes no camera move when none
        // remain.
        var activeWaypoints = waypoints.Where(x => x.isActive).ToArray();

        if (activeWaypoints.Length > 0)
        {
            yield return LookAtTarget(IgUtils.Middle(activeWaypoints));
        }
    }

    public override void OnGameEvent(IgGameEvent.Death e)
    {
        base.OnGameEvent(e);

        if (IsLastEnemyDied(e.victim))
        {
            // Victory on the last kill also needs every waypoint's counter above zero. Otherwise
            // OnPointReach starts Final when the last waypoint is used.
            if (waypoints.All(x => x.counter > 0))
            {
                TaskComplete();

                Exec(Final());
            }
        }
    }

    public void OnGameEvent(IgGameEvent.Trigger e)
    {
        if (!e.enter) return;

        // Array.Find returns null for triggers outside the array, so other triggers are ignored.
        var wp = System.Array.Find(waypoints, x => x == e.trigger);

        if (wp != null)
        {
            Exec(OnPointReach(wp, e.unit));
        }
    }

    public void OnGameEvent(IgGameEvent.Switch e)
    {
        if (e.swtch == switchDoor2)
        {
            switchDoor2.Hide();
            switchDoor2.trigger.Deactivate();

            Exec(OpenDoor2());
        }
    }

    private IEnumerator OpenDoor2()
    {
        using (new Cutscene(true))
        {
            door2.Unlock();
            door2.Open();

            yield return WaitDoorIsOpen(door2);
        }
    }

    private IEnumerator OnPointReach(IgWaypoint trg, IgUnit unit)
    {
        using (new Cutscene(true))
        {
            unit.InterruptFollowPath();
            yield return WaitUnitIdle(unit);

            // The camera call is not awaited, so the unit turns while the camera moves.
            IgCamera.i.AddThread(new IgCameraLookAt(unit, 1f) & new IgCameraZoom(0.8f, 1f));
            unit.FaceTarget(trg.transform.position);

            yield return Wait(1f);
            yield return Wait(unit.animator.PlayUse());

            trg.Deactivate();

            // When the last waypoint is used and all enemies are already dead, Final takes over
            // and the yield break skips the zoom restore below. Otherwise the enemies task is
            // shown.
            if (waypoints.All(x => x.counter > 0))
            { 
                TaskComplete();
                yield return Wait(0.5f);

                yield return Dialog2();

                yield return Wait(0.5f);

                if (AllEnemiesIsDead())
                {
                    Exec(Final());
                    yield break;
                }

                ShowTask(IgLocTag.TASK_KNDR_MISSION_4_01, "ShowEnemies");
            }

            yield return IgCamera.i.AddThread(new IgCameraRestoreZoom());
        }
    }

    private IEnumerator Final()
    {
        using (new Cutscene(true))
        {
            yield return StopCombat(IgGameState.VICTORY);

            // The task completion and camera move below run only when combat stopped successfully.
            if (!successStopCombat) yield break;

            TaskComplete();

            foreach (var u in IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Where(x => x.alive))
            { 
                u.StopAiming();
            }

            yield return IgCamera.i.AddThread(new IgCameraZoom(0, 2f));
        }

        // Not reached when StopCombat fails, since the yield break above leaves the coroutine.
        StopMission();
    }
}

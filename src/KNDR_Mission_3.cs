/*
 * Scripts a mission as coroutines driven by game events. The start cutscene opens the first door
 * and starts combat. Reaching the boss waypoint either reveals a terminal or, once the terminal is
 * hacked, opens the boss door. Killing both bosses opens the way to the elevator, and getting the
 * living player units onto the elevator waypoint ends the mission in victory. The terminal can be
 * hacked before or after it is revealed, so the two saved flags terminalHacked and terminalShown
 * decide which branch each handler takes and which task completions fire.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_3 : IgMissionScript
{
    /// <summary>
    /// Scene references are marked DoNotSerialize; only the two flags below carry this script's own
    /// progress through a save.
    /// </summary>
    [SerializeField] [DoNotSerialize] private IgWaypoint waypointBoss;
    [SerializeField] [DoNotSerialize] private IgWaypoint waypointElevator;
    [SerializeField] [DoNotSerialize] private IgDoor doorAtStart;
    [SerializeField] [DoNotSerialize] private IgDoor doorBoss;
    [SerializeField] [DoNotSerialize] private IgDoor doorBeforeElevator;
    [SerializeField] [DoNotSerialize] private IgDoor doorElevator;
    [SerializeField] [DoNotSerialize] private IgSwitch switchTerminal;
    [SerializeField] [DoNotSerialize] private IgWaypoint waypointTerminal;

    /// <summary>
    /// Set once the terminal switch is used. With it set, a later entry into the boss waypoint
    /// opens the boss door instead of revealing the terminal.
    /// </summary>
    [Serialize] private bool terminalHacked;
    /// <summary>
    /// True only if ShowTerminal ran, meaning the terminal task was actually shown; HackTerminal
    /// completes that task and restores the boss task only in that case.
    /// </summary>
    [Serialize] private bool terminalShown;

    /// <summary>
    /// Looked up by name on every access rather than cached. If no unit is named Boss1 or Boss2 the
    /// array is empty, and All in the death handler is then true.
    /// </summary>
    [DoNotSerialize] private IgUnit[] bosses
    {
        get
        {
            return IgUnit.units.Where(x => x.name == "Boss1" || x.name == "Boss2").ToArray();
        }
    }

    public override IEnumerator OnMissionStart()
    {
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

        using (new Cutscene())
        {
            yield return Wait(1f);

            if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr3_dialog1");
            else yield return SkipableDialog(
                new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_A_CACTUS),
                new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_A_TEDDY),
                new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_3_A_ROSE),
                new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_3_A_SUNNY),
                new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_3_A_BUCKET));

            yield return Wait(1f);

            // The string matches the ShowWaypointBoss coroutine below; each ShowTask call here is
            // paired with a Show method this way, so a rename must change both.
            ShowTask(IgLocTag.TASK_KNDR_MISSION_3_01, "ShowWaypointBoss");
            waypointBoss.Activate();
            yield return ShowWaypointBoss();

            doorAtStart.Open();
            yield return WaitDoorIsOpen(doorAtStart);
        }

        StartCombat();
    }

    private IEnumerator ShowWaypointBoss()
    {
        yield return LookAtTarget(waypointBoss);
    }

    public void OnGameEvent(IgGameEvent.Trigger ev)
    {
        if (!ev.enter) return;

        if (ev.trigger == waypointBoss)
        {
            // Stops the entering unit on the waypoint, whichever branch follows.
            ev.unit.InterruptFollowPath();

            // The isActive test keeps ShowTerminal from replaying, since ShowTerminal activates
            // waypointTerminal. When the terminal is unhacked but already revealed, an entry does
            // nothing beyond stopping the unit.
            if (!terminalHacked && !waypointTerminal.isActive)
            {
                Exec(ShowTerminal());
            }
            else if (terminalHacked)
            {
                Exec(OpenBossDoor());
            }
        }
        else if (ev.trigger == waypointElevator && waypointElevator.CheckAllUnits(alivePlayerUnits))
        {
            // Reached only when CheckAllUnits accepts the living player units, so one unit
            // arriving ahead of the others does not end the mission.
            waypointElevator.Deactivate();
            TaskComplete();
            Exec(Final());
        }
    }

    public override void OnGameEvent(IgGameEvent.Death e)
    {
        base.OnGameEvent(e);

        // The isActive check keeps further deaths from rerunning ActivateWaypointElevator while
        // the elevator waypoint is up.
        if (bosses.All(x => x.dead) && !waypointElevator.isActive)
        {
            Exec(ActivateWaypointElevator());
        }
    }

    public void OnGameEvent(IgGameEvent.Switch ev)
    {
        if (ev.swtch == switchTerminal)
        {
            Exec(HackTerminal(ev.swtch.GetOperator()));
        }
    }

    private IEnumerator ShowTerminal()
    {
        using (new Cutscene(true))
        {
            // The camera state is saved before zooming in and restored as the last step of the
            // cutscene.
            var state = IgCamera.i.state;

            yield return WaitForIdle();

            yield return IgCamera.i.AddThread(
                new IgCameraLookAt(waypointBoss, 1f) & new IgCameraZoom(0.5f, 1f));

            if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr3_dialog3");
            else yield return SkipableDialog(
                new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_3_C_BUCKET),
                new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_3_C_SUNNY),
                new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_3_C_ROSE),
                new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_C_TEDDY),
                new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_C_CACTUS));

            waypointTerminal.Activate();
            yield return Wait(0.5f);
            ShowTask(IgLocTag.TASK_KNDR_MISSION_3_04, "ShowWaypointTerminal");
            terminalShown = true;

            yield return LookAtTarget(waypointTerminal, false);

            yield return IgCamera.i.AddThread(new IgCameraChangeState(state));
        }            
    }

    private IEnumerator ShowWaypointTerminal()
    {
        yield return LookAtTarget(waypointTerminal);
    }

    private IEnumerator HackTerminal(IgUnit unit)
    {
        using (new Cutscene(true))
        {
            var state = IgCamera.i.state;

            yield return Wait(0.5f);

            switchTerminal.Hide();

            IgCamera.i.AddThread(
                new IgCameraLookAt(waypointTerminal, 1f) & new IgCameraZoom(0.8f, 1f));

            yield return Wait(0.5f);

            if (unit)
            {
                unit.FaceTarget(waypointTerminal.transform.position);
                yield return WaitUnitIdle(unit);
                yield return Wait(unit.animator.PlayUse());
            }

            // Completes the terminal task only when it was shown. A hack before the boss waypoint
            // is reached leaves the boss task current.
            if (terminalShown) TaskComplete();

            switchTerminal.trigger.Deactivate();
            terminalHacked = true;

            // When waypointBoss.state is set, the boss door opens at once, and OpenBossDoor's own
            // camera steps take the place of restoring the saved state. Otherwise the camera
            // returns to the boss waypoint and the boss task is shown again.
            if (waypointBoss.state)
            { 
                yield return Exec(OpenBossDoor());
            }
            else
            {
                yield return LookAtTarget(waypointBoss, false);

                if (terminalShown) ShowTask(IgLocTag.TASK_KNDR_MISSION_3_01, "ShowWaypointBoss");

                yield return IgCamera.i.AddThread(new IgCameraChangeState(state));
            }
        }
    }

    private IEnumerator OpenBossDoor()
    {
        using (new Cutscene(true))
        { 
            // Completes the boss-waypoint task so the boss-fight task shown after the door opens
            // takes its place.
            waypointBoss.Deactivate();
            TaskComplete();

            yield return WaitForIdle();

            yield return IgCamera.i.AddThread(
                new IgCameraLookAt(waypointBoss, 1f) & new IgCameraZoom(0.5f, 1f));

            doorBoss.Unlock();
            doorBoss.Open();

            yield return WaitDoorIsOpen(doorBoss);            
            ShowTask(IgLocTag.TASK_KNDR_MISSION_3_02, "ShowBosses");

            // Centres the camera between the units found by name in bosses.
            yield return LookAtTarget(IgUtils.Middle(bosses), false);

            if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr3_dialog4");
            else yield return SkipableDialog(
                new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_3_D_SUNNY),
                new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_D_CACTUS),
                new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_D_TEDDY));

            yield return IgCamera.i.AddThread(
                new IgCameraLookAt(waypointBoss, 1f) & new IgCameraRestoreZoom(1f));
        }
    }

    private IEnumerator ShowBosses()
    {
        // Only living bosses are framed, so a boss already killed is left out of the middle point.
        var aliveBosses = bosses.Where(x => x.alive).ToArray();

        yield return LookAtTarget(IgUtils.Middle(aliveBosses));
    }

    private IEnumerator ActivateWaypointElevator()
    { 
        using (new Cutscene(true))
        {
            // Completes the boss task before the elevator task replaces it.
            TaskComplete();

            yield return WaitForIdle();
            yield return Wait(0.5f);

            waypointElevator.Activate();
            doorBeforeElevator.Unlock();
            doorBeforeElevator.Open();
            ShowTask(IgLocTag.TASK_KNDR_MISSION_3_03, "ShowWaypointElevator");

            yield return ShowWaypointElevator();
        }
    }

    private IEnumerator ShowWaypointElevator()
    {
        yield return LookAtTarget(waypointElevator);
    }

    private IEnumerator Final()
    {
        using (new Cutscene(true))
        {
            yield return StopCombat(IgGameState.VICTORY);

            // If stopping combat fails, the coroutine ends here and StopMission is never reached.
            if (!successStopCombat) yield break;

            yield return WaitForIdle();

            foreach (var u in alivePlayerUnits)
            {
                u.StopAiming();
                u.FaceTarget(waypointElevator.transform.position);
            }

            yield return IgCamera.i.AddThread(
                    new IgCameraLookAt(waypointElevator) & new IgCameraZoom(0.6f));

            if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr3_dialog2");
            else yield return SkipableDialog(
                new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_B_CACTUS),
                new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_B_TEDDY),
                new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_3_B_ROSE),
                new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_B_TEDDY_2),
                new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_3_B_BUCKET));
        }

        StopMission();
    }
}

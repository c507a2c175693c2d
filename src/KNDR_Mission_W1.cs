/*
 * Runs a reach-the-waypoint mission. An opening cutscene plays a dialog, activates the waypoint
 * and shows the task, and then combat starts. On each trigger event the code checks whether every
 * living Team1 unit stands inside the waypoint zone. Once they all do, victory stops combat and a
 * closing dialog ends the mission.
 */
using UnityEngine;
using System.Collections;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W1 : IgSpecialMissioncript {
	[DoNotSerialize]
	public IgWaypoint wayPoint;
	[DoNotSerialize]
	public GameObject finalCameraLookAt;

	public override IEnumerator OnMissionStart() {
		using (new Cutscene(true)) {
			yield return RandomSkipableDialog("kndr_w1_dialog1");
			wayPoint.Activate();
			ShowTask(IgLocTag.TASK_KNDR_MISSION_W1_01, "ShowWaypoint");
			yield return ShowWaypoint();
		}
		StartCombat();
	}

	IEnumerator ShowWaypoint() {
		yield return LookAtTarget(wayPoint.zone.NearestToCenterCell());
	}

	public void OnGameEvent(IgGameEvent.Trigger e) {
		var zone = wayPoint.zone;
		var units = IgUnit.FindAliveUnits(IgUnit.Side.Team1);
		for(int i = 0; i < units.Length; i++)
			if(!zone.Check(units[i].coord))
				return;
		Exec(Final());
	}

	IEnumerator Final() {
		yield return StopCombat(IgGameState.VICTORY);
		// If combat did not stop successfully, the waypoint, the task and the closing cutscene are
		// left untouched.
		if(!successStopCombat)
			yield break;
		wayPoint.Deactivate();
		TaskComplete();
		using(new Cutscene(true)) {
			// The camera pan is not awaited, so it runs during the dialog and is stopped if the
			// dialog ends first.
			var tr = LookAtTarget(finalCameraLookAt.transform.position, false);
			yield return RandomSkipableDialog("kndr_w1_dialog2");
			if(!tr.finished) tr.Stop();
		}
		StopMission();
	}
}

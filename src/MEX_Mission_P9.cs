/*
 * Runs a mission in which every unit in spawns must stand inside the waypoint zone to win, and any
 * of them being completely dead at turn start is a defeat. Enemy spawns are prepared one turn
 * ahead: on a Team1 turn the next turn's spawns are prepared and marked, and on the other side's
 * turn they come through doors and the list is cleared.
 */
using System.Collections;
using System.Collections.Generic;
using IG.Ai.Combines;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P9 : IgSpecialMissioncript {
	
	[DoNotSerialize] public IgCellTrigger wayPoint;
	[DoNotSerialize] public Transform pointCenter;
	
	public override IEnumerator OnMissionStart()
	{
		using (new Cutscene()) {
			yield return RandomSkipableDialog("mex_p9_dialog1");
			wayPoint.Activate();
			yield return LookAtTarget(wayPoint.zone.NearestToCenterCell(), true, null);
			ShowTask(IgLocTag.TASK_MEX_MISSION_P9_01, "ShowWaypoint");
		}
		StartCombat();
		psps = IgAutoSpawn.PrepareSpawnParameters(1);
		IgGame.i.UpdateSpawnIndications(psps);
	}
	
	/// <summary>
	/// Named in ShowTask; repeats the start's look-at on the zone centre cell.
	/// </summary>
	IEnumerator ShowWaypoint()
	{
		yield return LookAtTarget(wayPoint.zone.NearestToCenterCell(), true, null);
	}
	
	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		if (side == IgUnit.Side.Team1) {
			// For example, turn 3 prepares turn 4's spawns, which appear at the next non-Team1
			// turn start.
			psps = IgAutoSpawn.PrepareSpawnParameters(turn + 1);
			IgGame.i.UpdateSpawnIndications(psps);
		}
		else {
			yield return SpawnWithDoors(psps, true);
			ClearSpawns();
		}
		StartTurn();
	}
	
	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		for (int i = 0; i < spawns.Length; ++i)
			if (spawns[i].unit.completelyDead) {
				DefeatMissionEnd();
				return;
			}
	}
	
	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		if (e.trigger == wayPoint) {
			for (int i = 0; i < spawns.Length; ++i) {
				// One dead or outside unit ends the check without victory, so every unit must be
				// inside the zone.
				if (spawns[i].unit.dead) return;
				if (!wayPoint.zone.Check(spawns[i].unit.coord)) return;
			}
			wayPoint.Deactivate();
			Exec(Final());
		}
	}
	
	IEnumerator Final ()
	{
		using (new Cutscene()) {
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat) yield break;
			
			yield return Camera(new IgCameraLookAt(pointCenter, 2f) & new IgCameraZoom(0f, 2f));
			TaskComplete();
			yield return RandomSkipableDialog("mex_p9_dialog2");
		}
		StopMission();
	}
}

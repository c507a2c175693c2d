using UnityEngine;
using System;
using System.Collections;
using IG.Ai.Combines;
using LORROTEC.FendeTia.Ai.Units.Behaviours;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P6 : IgSpecialMissioncript
{
	
	[DoNotSerialize] public IgWaypoint waypointLab2;
	[DoNotSerialize] public GameObject kirdikLab2;
	[DoNotSerialize] public IgDoor gate1;
	[DoNotSerialize] public IgSwitch switchGate1;
	[DoNotSerialize] public IgZone zoneToDoor;
	[DoNotSerialize] public IgDoor spawnSquadDoorRed;
	[DoNotSerialize] public IgDoor spawnSquadDoorBlue;
	[DoNotSerialize] public IgAutoSpawn spawnBravo;
	
	/// <summary>
	/// Set by the Death handler when Bravo has to wait for Team1's turn; OnTurnStart reads it and
	/// SpawnBravo clears it.
	/// </summary>
	[Serialize] bool needSpawnBravo = false;
	[Serialize] bool spawnedBravo = false;
	/// <summary>
	/// Compared with GameObject names both to pick the enemies that walk to the gate zone and to
	/// decide which death triggers Bravo.
	/// </summary>
	[DoNotSerialize] string toDoorUnitName = "ENM_Spawn_to_Door";
	
	public override IEnumerator OnMissionStart()
	{
		using (var cut = new Cutscene(false)) {
			ShowTask(IgLocTag.TASK_MEX_MISSION_P6_01, "ShowBarrels");
			waypointLab2.Activate();
			yield return ShowBarrels();
			yield return RandomSkipableDialog("mex_p6_dialog1");
		}
		StartCombat();
	}
	
	IEnumerator ShowBarrels()
	{
		// Saved before the look-at so the camera can be restored to it afterwards.
		IgCamera.State oldCameraState = IgCamera.i.state;
		yield return LookAtTarget(waypointLab2, false, null);
		yield return IgCamera.i.AddThread(new IgCameraChangeState(oldCameraState));
	}
	
	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		if (side == IgUnit.Side.Team1) {
			IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(turn);
			if (psp != null && psp.Length > 0) {
				using (new Cutscene()) {
					// The camera frames the end point of the first prepared spawn only.
					Vector3 pos = IgGame.instance.grid.CalcCellCenter(psp[0].endPoint);
					yield return CameraEx(new IgCameraLookAt(pos, 1f) & new IgCameraZoom(0f, 1f));
					
					spawnSquadDoorRed.Unlock(); spawnSquadDoorRed.Open();
					spawnSquadDoorBlue.Unlock(); spawnSquadDoorBlue.Open();
					// Waits only while both doors are animating, so the loop ends as soon as
					// either door stops.
					while (spawnSquadDoorRed.IsAnimationing && spawnSquadDoorBlue.IsAnimationing)
						yield return null;
					// The blue door is locked as it stands after opening; only the red door is
					// closed once the squad is out.
					spawnSquadDoorBlue.Lock();
					yield return IgAutoSpawn.SpawnCoroutine(psp, SpawnAnimation, false, null);
					spawnSquadDoorRed.Close();
					while (spawnSquadDoorRed.IsAnimationing) yield return null;
					spawnSquadDoorRed.Lock();
					
					IgCamera.i.StopThreads();
				}
			}
			// Runs a Bravo spawn that was deferred because its trigger unit died outside Team1's
			// turn.
			if (needSpawnBravo) Exec(SpawnBravo());
		}
		StartTurn();
	}
	
	IEnumerator SpawnAnimation(IgAutoSpawn asp, IgUnit u, IgCoord c) {
		yield return DefaultSpawnAnimation2(u, c, false);
	}
	
	/// <summary>
	/// Same as SpawnAnimation but sets action points to 0, so Bravo units cannot act on the turn
	/// they appear.
	/// </summary>
	IEnumerator SpawnAnimation2(IgAutoSpawn asp, IgUnit u, IgCoord c) {
		yield return DefaultSpawnAnimation2(u, c, false);
		u.SetupActionPoints(0);
	}
	
	public void OnGameEvent(IgGameEvent.Switch e)
	{
		if (e.swtch != switchGate1) return;
		
		// Hiding the switch and deactivating its trigger keeps it from being used again.
		switchGate1.Hide(false);
		switchGate1.trigger.Deactivate();
		
		Exec (OpenGate(e.swtch.GetOperator(), gate1));
	}
	
	protected override IEnumerator OpenGate(IgUnit unit, IgDoor gate)
	{
		// An already open gate ends the coroutine at once, so no enemies are sent to the zone.
		if (!gate.isClosed) yield break;
		using (new Cutscene()) {
			if (unit != null) {
                unit.FaceTarget(gate.transform.position);
                yield return WaitUnitIdle(unit);
                yield return Wait(unit.animator.PlayUse());
			}
			gate.Unlock(); gate.Open();
			while (gate.animation.isPlaying) yield return null;

            IgUnit[] enemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
            // The gate stays open even when no enemies or no zone cells are found; only the walk
            // is skipped.
            if (enemies == null || enemies.Length == 0) yield break;
            IgCoord[] cells = zoneToDoor.cells;
            if (cells == null || cells.Length == 0) yield break;
            for (int i = 0; i < enemies.Length; ++i) {
                // Each matching enemy finishes its walk before the next one starts.
                if (enemies[i].gameObject.name != toDoorUnitName) continue;
                yield return WalkToNearestCell(enemies[i], cells, true);
            }
		}
	}
	
	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		if (e.trigger != waypointLab2 || !e.enter) return;
		waypointLab2.Deactivate();
		// Stops the unit's path so it stays at the waypoint for the lab cutscene.
		e.unit.InterruptFollowPath();
		Exec(DestroyLab(e.unit, waypointLab2, kirdikLab2));
	}
	
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		if (e.victim.gameObject.name == toDoorUnitName && !spawnedBravo) {
			spawnedBravo = true;
			// On Team1's turn Bravo spawns at once; otherwise the flag defers it to the next Team1
			// turn start.
			if (IgCombat.i.side == IgUnit.Side.Team1) Exec(SpawnBravo());
			else needSpawnBravo = true;
		}
		// Until the lab is destroyed the last death does not end the mission; DestroyLab then runs
		// Final itself if all enemies are dead.
		if (IsLastEnemyDied(e.victim) && !waypointLab2.isActive) {
			TaskComplete();
			Exec(Final());
		}
	}
	
	IEnumerator SpawnBravo()
	{
		// Cleared first so a turn start during the wait cannot launch a second spawn.
		needSpawnBravo = false;
		yield return IgGame.i.WaitUnitsIdle();
		IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(1, null, new IgAutoSpawn[] { spawnBravo });
		if (psp == null || psp.Length == 0) yield break;
		int ind = IgGame.i.graph.FindNodeIndexAt(spawnBravo.gameObject.transform.position);
		// With no graph node at the spawner's position, nothing spawns.
		if(ind == -1) yield break;
		IgCoord c = IgGame.i.graph[ind].coord;
		using (new Cutscene()) {
			Vector3 pos = IgGame.instance.grid.CalcCellCenter(psp[0].endPoint);
			// Sorts by falling distance from the spawner cell: for end points at distances 1 and
			// 4, comparing x=1, y=4 gives 3 > 0, so the order is 4 then 1. The camera target was
			// taken from psp[0] before this sort.
			Array.Sort(psp, (x, y) => { return c.ManhattanDistance(y.endPoint) - c.ManhattanDistance(x.endPoint); });
		
			yield return CameraEx(new IgCameraLookAt(pos, 1f) & new IgCameraZoom(0.7f, 1f));
			yield return IgAutoSpawn.SpawnCoroutine(psp, SpawnAnimation2, false, null);
			IgCamera.i.StopThreads().AddThread(new IgCameraUserControl());
		}
	}
	
	IEnumerator DestroyLab(IgUnit unit, IgWaypoint wp, GameObject kirdik)
	{
		using (new Cutscene()) {
			IgCamera.State oldCameraState = IgCamera.i.state;
			yield return IgCamera.i.AddThread(new IgCameraLookAt(wp) & new IgCameraZoom(0.5f));
			yield return Wait(0.5f);
			unit.FaceTarget(kirdik.transform.position);
			yield return WaitForIdle();
			yield return Wait(unit.animator.PlayUse());
			yield return Wait(1f);
			MEX_Mission_3.PlayKirdik_t1(kirdik, false);
			yield return Wait(2f);
			// When every enemy is already dead, Final completes the task; otherwise the first task
			// completes and the second is shown.
			if (AllEnemiesIsDead()) Exec(Final());
			else {
				TaskComplete();
				ShowTask(IgLocTag.TASK_MEX_MISSION_P6_02);
				yield return IgCamera.i.AddThread(new IgCameraChangeState(oldCameraState));
			}
		}
	}
	
	IEnumerator Final ()
	{
		using (new Cutscene()) {
			yield return StopCombat(IgGameState.VICTORY);
			// If combat did not stop, the coroutine ends without the dialog or StopMission.
			if (!successStopCombat) yield break;
			TaskComplete();
			yield return RandomSkipableDialog("mex_p6_dialog2");
		}
		StopMission();
	}
	
	protected override void OnDeserialized()
	{
		base.OnDeserialized();
		// An inactive waypoint after loading means the lab was destroyed before the save, so its
		// kirdik effect is re-applied, passing true where DestroyLab passes false.
		if (!waypointLab2.isActive)
			MEX_Mission_3.PlayKirdik_t1(kirdikLab2, true);
	}
}

/*
 * Runs a lab-raid mission. Before combat it plays a dialog, shows the lab waypoint and walks the
 * enemy named "ENM_Spawn_track" to the centre of trackZone. On Team1 turns, spawn1 sends a squad
 * on turn 2 only, and spawnsGates sends one every turn while the gate switch is still active.
 * Using the switch opens the gates. Entering the waypoint destroys the lab, releases an alarm
 * squad and sets canFinish. The mission then ends when the last enemy dies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IG.Ai.Combines;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P7 : IgSpecialMissioncript
{
	/// <summary>
	/// Pairs a spawner with the door its units come through.
	/// </summary>
	[Serializable] public class SpawnPerc {
		public IgDoor door;
		public IgAutoSpawn spawn;
	}
	
	[DoNotSerialize] public IgSwitch gatesSwitch;
	[DoNotSerialize] public IgDoor gates;
	[DoNotSerialize] public IgWaypoint wayPoint;
	[DoNotSerialize] public GameObject kirdikLab;
	[DoNotSerialize] public SpawnPerc alarmLab;
	[DoNotSerialize] public SpawnPerc spawn1;
	[DoNotSerialize] public SpawnPerc spawnsGates;
	[DoNotSerialize] public IgZone trackZone;

	/// <summary>
	/// Serialized; stays false until DestroyLab finishes, and until then enemy deaths cannot end
	/// the mission.
	/// </summary>
	[Serialize] bool canFinish = false;

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		if (side == IgUnit.Side.Team1 && turn == 2) {
			// Prepares spawns from spawn1 only, passing 100 as the turn argument.
			IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(100, null, new IgAutoSpawn[] { spawn1.spawn });
			if (psp != null && psp.Length > 0) {
				using (new Cutscene())
					yield return SpawnSimple(psp, spawn1.door);
			}
		}
		// The switch handler deactivates this trigger, so gate squads stop arriving once the gates
		// are opened.
		if (side == IgUnit.Side.Team1 && gatesSwitch.trigger.isActive) {
			IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(100, null, new IgAutoSpawn[] { spawnsGates.spawn });
			if (psp != null && psp.Length > 0) {
				using (new Cutscene())
					yield return SpawnSimple(psp, spawnsGates.door);
			}
		}
		StartTurn();
	}

	public override IEnumerator OnMissionStart()
	{
		using (new Cutscene(false)) {
			yield return RandomSkipableDialog("mex_p7_dialog1");
			ShowTask(IgLocTag.TASK_MEX_MISSION_P7_01, "ShowLabs");
			wayPoint.Activate();
			yield return ShowLabs();
			yield return Wait(0.5f);
			IgUnit[] enemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
			if (enemies != null && enemies.Length > 0) {
				int ind = Array.FindIndex(enemies, delegate(IgUnit obj) {
					return obj.gameObject.name == "ENM_Spawn_track";
				});
				// Runs only if an enemy with that name exists; the cutscene then waits until it
				// stops being busy.
				if (ind != -1) {
					IgUnit u = enemies[ind];
					UnitWalkSeriously(u, trackZone.NearestToCenterCell(), 100);
					while (u.IsBusy()) yield return null;
				}
			}
			yield return Wait(0.5f);
		}
		StartCombat();
	}
	
	IEnumerator ShowLabs()
	{
		yield return LookAtTarget(wayPoint);
	}

	IEnumerator Final ()
	{
		using (new Cutscene()) {
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat) yield break;
			TaskComplete();
			yield return RandomSkipableDialog("mex_p7_dialog2");
		}
		StopMission();
	}
	
	public void OnGameEvent(IgGameEvent.Switch e)
	{
		if (e.swtch != gatesSwitch) return;
		
		gatesSwitch.Hide(false);
		gatesSwitch.trigger.Deactivate();
		
		Exec (OpenGate(e.swtch.GetOperator(), gates));
	}
	
	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		if (e.trigger != wayPoint) return;
		wayPoint.Deactivate();
		e.unit.InterruptFollowPath();
		Exec(DestroyLab(e.unit, wayPoint, kirdikLab));
	}
	
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		// Until canFinish is set, the last enemy's death has no effect here.
		if (canFinish && IsLastEnemyDied(e.victim)) {
			Exec(Final());
			return;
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
            MEX_Mission_3.PlayKirdik_t2(kirdik, false);
            yield return Wait(1f);
            TaskComplete();
            // The alarm squad spawns inside the lab cutscene, before the camera is restored.
            yield return SpawnAlarmLabSquad(alarmLab);
            yield return IgCamera.i.AddThread(new IgCameraChangeState(oldCameraState));
            IgCamera.i.AddThread(new IgCameraUserControl());
		}
        // Set after the cutscene ends; Final is then awaited inline rather than started through
        // Exec.
        canFinish = true;
        if (AllEnemiesIsDead()) yield return Final();
        else ShowTask(IgLocTag.TASK_MEX_MISSION_P7_02);
	}
	
	IEnumerator SpawnAlarmLabSquad(SpawnPerc als)
	{
		// Passes 0 as the turn argument and only this spawner; the next call may rewrite the array
		// through ref.
		IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(0, null, new IgAutoSpawn[] { als.spawn });
		if (psp == null || psp.Length == 0) yield break;
		IgAutoSpawn.UpdateSpawnParametersDublicate(ref psp);
		// Fences are lowered and the door unlocked for the spawn, then raised and locked again
		// afterwards.
		als.door.Unlock(); als.door.SetFencesState(false);
		// A door without an animation skips the open and close waits.
		if (als.door.animation != null) { als.door.Open(); while (als.door.animation.isPlaying) yield return null; }
		yield return IgAutoSpawn.SpawnCoroutine(psp, MEX_Mission_3.SpawnAnimation, false, null);
		if (als.door.animation != null) { als.door.Close(); while (als.door.animation.isPlaying) yield return null; }
		als.door.SetFencesState(true); als.door.Lock();
	}
	
	protected override void OnDeserialized()
	{
		base.OnDeserialized();
		// Re-applies the destroyed-lab kirdik state after loading, passing true where DestroyLab
		// passes false.
		if (!wayPoint.isActive)
			MEX_Mission_3.PlayKirdik_t2(kirdikLab, true);
	}
	
}

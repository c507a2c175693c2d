/*
 * Runs a lab mission. At start it shows the lab waypoint, plays a dialog and starts combat. On
 * every Team1 turn, scheduled squads spawn through spawnDoor with reduced action points. A switch
 * opens the gates, and teddyTrigger retargets some enemy AI. Entering the waypoint destroys the
 * lab, after which the death of the last enemy brings victory.
 */
using System.Collections;
using System.Collections.Generic;
using IG.Ai.Combines;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P8 : IgSpecialMissioncript {
	[DoNotSerialize] public IgDoor gates;
	[DoNotSerialize] public IgSwitch gatesSwitch;
	[DoNotSerialize] public IgCellTrigger teddyTrigger;
	[DoNotSerialize] public IgWaypoint wayPoint;
	[DoNotSerialize] public GameObject kirdikLab;
	[DoNotSerialize] public IgDoor spawnDoor;
	
	public override IEnumerator OnMissionStart()
	{
		using (new Cutscene()) {
			ShowTask(IgLocTag.TASK_MEX_MISSION_P8_01, "ShowLabs");
			wayPoint.Activate();
			yield return ShowLabs();
			yield return RandomSkipableDialog("mex_p8_dialog1");
		}
		StartCombat();
	}
	
	IEnumerator ShowLabs()
	{
		yield return LookAtTarget(wayPoint);
	}
	
	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		if (side == IgUnit.Side.Team1) {
			
			IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(turn);
			if (psp != null && psp.Length > 0) {
				using (new Cutscene())
					yield return SpawnSimple(psp, spawnDoor);
			}
		}
		StartTurn();
	}
	
	protected override IEnumerator SpawnSimpleAnimation (IgAutoSpawn asp, IgUnit u, IgCoord ep)
	{
		// The base spawn animation runs first; the action points are cut afterwards.
		yield return base.SpawnSimpleAnimation (asp, u, ep);
		
		// Removes three moves' worth of action points, with 0 as the floor: ap 10 and moveCost 2
		// give 4, while ap 5 and moveCost 2 give -1, clamped to 0.
		int ap = Mathf.Max(0, u.ap - u.moveCost * 3);
		u.SetupActionPoints(ap);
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
		// The first allied Assault to enter this trigger switches every Otello enemy that targets
		// Assaults over to Hunter. The trigger then deactivates, so this happens only once.
		if (e.trigger == teddyTrigger && e.enter && IgDatabase.IsUnitAlly(e.unit.statId) && e.unit.parms.clas == IgUnit.Class.Assault) {
			teddyTrigger.Deactivate();
			IgUnit[] units = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
			// Returning here also skips the waypoint check, which cannot match a teddyTrigger
			// event anyway.
			if (units == null || units.Length == 0) return;
			for (int i = 0; i < units.Length; ++i) {
				if (units[i].behaviourType != LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.Otello) continue;
				if (units[i].PriorityAttackClass != IgUnit.Class.Assault) continue;
				units[i].behaviourType = LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.Hunter;
			}
		}
		// Unlike teddyTrigger, no enter check is made for the waypoint.
		if (e.trigger != wayPoint) return;
		wayPoint.Deactivate();
		e.unit.InterruptFollowPath();
		Exec(DestroyLab(e.unit, wayPoint, kirdikLab));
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
			yield return IgCamera.i.AddThread(new IgCameraChangeState(oldCameraState));
			IgCamera.i.AddThread(new IgCameraUserControl());
		}
		// Runs after the cutscene closes; if all enemies are already dead, Final is awaited
		// inline.
		if (AllEnemiesIsDead()) yield return Final();
		else ShowTask(IgLocTag.TASK_MEX_MISSION_P8_02);
	}
	
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		// Only after the lab is destroyed, when the waypoint is inactive, does the last death end
		// the mission.
		if (!wayPoint.isActive && IsLastEnemyDied(e.victim)) {
			Exec(Final());
			return;
		}
	}
	
	IEnumerator Final ()
	{
		using (new Cutscene()) {
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat) yield break;
			TaskComplete();
			yield return RandomSkipableDialog("mex_p8_dialog2");
		}
		StopMission();
	}
	
	protected override void OnDeserialized()
	{
		base.OnDeserialized();
		// Re-applies the destroyed-lab kirdik state after loading.
		if (!wayPoint.isActive)
			MEX_Mission_3.PlayKirdik_t2(kirdikLab, true);
	}
}

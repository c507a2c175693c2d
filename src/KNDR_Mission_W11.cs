/*
 * Spawns the team units kaktus and sunny at init and selects kaktus. An opening cutscene activates
 * the waypoint, and then the first enemy group is prepared and combat starts. Skill use and
 * waypoint entry both run CheckFinal. It wins only when both units are on the waypoint and the
 * team is alive. Each turn start ends in defeat if the team is completely dead.
 */
using UnityEngine;
using System.Collections;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W11 : IgMissionScript {
	[DoNotSerialize]
	public IgSpawn spawnKaktus;
	[Serialize]
	IgUnit kaktus;
	[DoNotSerialize]
	public IgSpawn spawnSunny;
	[Serialize]
	IgUnit sunny;
	[Serialize]
	public IgWaypoint waypoint;
	[DoNotSerialize]
	public IgSpawn[] spawnEnemies1;
	[DoNotSerialize]
	public IgSpawn[] spawnEnemies2;

	public override IEnumerator OnMissionInit() {
		kaktus = SpawnTeamUnit(spawnKaktus);
		sunny = SpawnTeamUnit(spawnSunny);
		IgGame.i.selectedAllyUnit = kaktus;
		// Nothing is left to run after spawning, so no coroutine is returned.
		return null;
	}

	public override IEnumerator OnMissionStart() {
		IgCombatUI.instance.HideCounterPanel(this);
		using(new Cutscene(false)) {
			yield return RandomSkipableDialog("kndr_w11_dialog1");
			waypoint.Activate();
			ShowTask(IgLocTag.TASK_MEX_MISSION_P11_01, "ShowWaypoint");
		}
		PrepareSpawns(spawnEnemies1);
		StartCombat();
	}

	IEnumerator ShowWaypoint() {
		yield return LookAtTarget(waypoint);
	}

	void CheckFinal() {
		if(waypoint.CheckUnit(sunny) && waypoint.CheckUnit(kaktus) && IsTeamAlive())
			Exec(Final());
	}

	IEnumerator Final() {
		using(new Cutscene(true)) {
			waypoint.Deactivate();
			yield return StopCombat(IgGameState.VICTORY);
			if(!successStopCombat)
				yield break;
			yield return WaitForIdle();
			TaskComplete();
			yield return RandomSkipableDialog("kndr_w11_dialog2");
		}
		StopMission();
	}

	public void OnGameEvent(IgGameEvent.StartTurn e) {
		if(IsCompletelyDead())
			DefeatMissionEnd();
	}

	public void OnGameEvent(IgGameEvent.SkillUse e) {
		CheckFinal();
	}

	public void OnGameEvent(IgGameEvent.Trigger ev) {
		if(ev.enter && ev.trigger == waypoint)
			CheckFinal();
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side) {
		// Prepared spawns, when present, are resolved as Team2's turn begins. The second enemy
		// group is queued on Team1's turn 1.
		if(psps != null && side == IgUnit.Side.Team2) // prepared spawn check
			SafePreparedSpawns(false);
		if(turn == 1 && side == IgUnit.Side.Team1)
			PrepareSpawns(spawnEnemies2);
		StartTurn();
		yield break;
	}
}

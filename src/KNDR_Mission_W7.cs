/*
 * Runs a three-stage mission for kaktus and rose. The intro walks the first enemy group along
 * their routes in actionPriority order. CutScene1 starts once squad Charlie is dead or both heroes
 * stand alive on waypoint1; it brings in a lift wave and points to switch1. Pressing switch1 runs
 * CutScene2, which spawns two more groups and activates switch2 for the final door. From then on,
 * the death of the last enemy wins. Two saved flags gate these stages and are re-checked on
 * trigger, skill-use and death events.
 */
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using System;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W7 : IgMissionScript
{
	[DoNotSerialize]
	[SerializeField]
	private bool fastMode;

	[DoNotSerialize]
	public IgSpawn spawnKaktus;

	[Serialize]
	private IgUnit kaktus;

	[DoNotSerialize]
	public IgSpawn spawnRose;

	[Serialize]
	private IgUnit rose;

	[Serialize]
	public IgWaypoint waypoint1;

	[Serialize]
	public IgWaypoint waypointTerminal;

	[DoNotSerialize]
	public Transform point1;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies1;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemiesLift;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemiesLift2;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemiesDoor;

	[Serialize]
	public IgSwitch switch1;

	[Serialize]
	public IgSwitch switch2;

	[Serialize]
	private IgUnit[] enemies1;

	[Serialize]
	public IgDoor doorLift;

	[Serialize]
	public IgDoor doorRoom;

	[Serialize]
	public IgDoor doorFinal;

	[Serialize]
	public IgDoor doorEnemy;

	/// <summary>
	/// Both flags start true, so nothing fires during the intro. The intro clears both, CutScene1
	/// sets the first again and CutScene2 sets the second. While wasCutScene2 is false, enemy
	/// deaths cannot lead to Final.
	/// </summary>
	[Serialize]
	private bool wasCutScene1 = true;

	[Serialize]
	private bool wasCutScene2 = true;

	public override IEnumerator OnMissionInit()
	{
		kaktus = IgMissionScript.SpawnTeamUnit(spawnKaktus);
		rose = IgMissionScript.SpawnTeamUnit(spawnRose);
		enemies1 = IgMissionScript.SpawnEnemiesGroup(spawnEnemies1, true);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = kaktus;
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(false))
		{
			this.waypoint1.Activate();
			if (!fastMode)
			{
				yield return RandomSkipableDialog("kndr_w7_dialog1");
				yield return ShowWaypoint();
			}
			ShowTask(IgLocTag.TASK_KNDR_MISSION_W6_01, "ShowWaypoint");
			yield return IgMissionScript.CameraEx(new IgCameraLookAt(this.point1) & new IgCameraZoom(0f));
			// Sorts ascending by actionPriority: priorities 3 and 1 give 3 − 1 = 2, so the unit
			// with priority 1 moves first.
			Array.Sort(this.enemies1, (IgUnit a, IgUnit b) => a.actionPriority - b.actionPriority);
			for (int i = 0; i < this.enemies1.Length; i++)
			{
				IgUnit u = this.enemies1[i];
				yield return MoveUnitRoute(u, fastMode, true);
				u.personalRoute = null;
			}
			this.wasCutScene1 = false;
			this.wasCutScene2 = false;
		}
		StartCombat();
		yield break;
	}

	private IEnumerator ShowWaypoint()
	{
		yield return IgMissionScript.LookAtTarget(this.waypoint1);
		yield break;
	}

	public void OnGameEvent(IgGameEvent.Trigger ev)
	{
		if (ev.enter && ev.trigger == this.waypoint1)
		{
			this.StartCutScene1();
		}
	}

	private IEnumerator Final()
	{
		using (new Cutscene())
		{
			this.waypoint1.Deactivate();
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat)
			{
				yield break;
			}
			yield return WaitForIdle();
			TaskComplete();
			yield return RandomSkipableDialog("kndr_w7_dialog3");
		}
		StopMission();
		yield break;
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		StartTurn();
		yield break;
	}

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		if (IsCompletelyDead())
		{
			DefeatMissionEnd();
		}
	}

	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		// Skill uses before combat has started are ignored.
		if (!this.combatWasStarted)
		{
			return;
		}
		this.StartCutScene1();
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		// Every death re-checks the stage-one condition before the victory test.
		this.StartCutScene1();
		if (this.wasCutScene2 && IsLastEnemyDied(e.victim))
		{
			Exec(Final());
		}
	}

	private void StartCutScene1()
	{
		if (this.wasCutScene1)
		{
			return;
		}
		// wasCutScene1 is set before Exec, so a later event cannot queue the cutscene a second
		// time.
		if (IgMissionScript.AllSquadEnemiesIsDead("Charlie") || (this.kaktus.alive && this.rose.alive && this.waypoint1.CheckUnit(this.rose) && this.waypoint1.CheckUnit(this.kaktus)))
		{
			this.wasCutScene1 = true;
			Exec(CutScene1());
		}
	}

	private IEnumerator CutScene1()
	{
		using (new Cutscene())
		{
			this.waypoint1.Deactivate();
			TaskComplete();
			if (!fastMode)
			{
				yield return RandomSkipableDialog("kndr_w7_dialog2");
			}
			this.waypointTerminal.Activate();
			yield return IgMissionScript.CameraEx(new IgCameraLookAt(this.switch1) & new IgCameraZoom(0f));
			yield return IgMissionScript.Wait(1f);
			IgUnit[] enemies = IgMissionScript.SpawnEnemiesGroup(this.spawnEnemiesLift, true);
			yield return IgMissionScript.CameraEx(new IgCameraLookAt(this.doorLift) & new IgCameraZoom(0f));
			yield return IgMissionScript.OpenDoor(this.doorLift);
			yield return IgMissionScript.OpenDoor(this.doorRoom);
			// Lift enemies walk only after both doors are open; any unit that stops short of its
			// route end becomes a Hunter.
			foreach (IgUnit u in enemies)
			{
				yield return MoveUnitRoute(u, false, true);
				if (!this.CheckUnitGoal(u))
				{
					u.behaviourType = BehaviourType.Hunter;
				}
				u.personalRoute = null;
			}
			yield return IgMissionScript.CloseDoor(this.doorLift);
			ShowTask(IgLocTag.TASK_KNDR_MISSION_3_04);
		}
		yield break;
	}

	private bool CheckUnitGoal(IgUnit u)
	{
		if (u.personalRoute == null)
		{
			return true;
		}
		// An empty or single-point route counts as arrived.
		if (u.personalRoute.Points.Length < 2)
		{
			return true;
		}
		// Checks the last two route points: with five points, Points[4] and then Points[3].
		// Standing on either point's remapped coord counts as arrived.
		for (int i = 1; i <= 2; i++)
		{
			Vector3 x = u.personalRoute.Points[u.personalRoute.Points.Length - i];
			if (u.coord == IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(x))
			{
				return true;
			}
		}
		return false;
	}

	public void OnGameEvent(IgGameEvent.Switch e)
	{
		if (e.swtch == this.switch1)
		{
			Exec(CutScene2());
		}
		else if (e.swtch == this.switch2)
		{
			// switch2 is hidden and its trigger turned off, so the final door opens only once.
			this.switch2.Hide(false);
			this.switch2.trigger.Deactivate();
			Exec(IgMissionScript.OpenDoorCutscene(this.doorFinal));
		}
	}

	private IEnumerator CutScene2()
	{
		using (new Cutscene())
		{
			// Set before any yield, so deaths from this point on pass the victory gate.
			this.wasCutScene2 = true;
			this.switch1.Hide(false);
			this.switch1.trigger.Deactivate();
			this.switch2.trigger.Activate();
			TaskComplete();
			// The second lift group is spawned without walking a route; only the door group is
			// moved along routes.
			IgMissionScript.SpawnEnemiesGroup(this.spawnEnemiesLift2, false);
			yield return IgMissionScript.CameraEx(new IgCameraLookAt(this.doorLift, 2f) & new IgCameraZoom(0f, 2f));
			yield return IgMissionScript.OpenDoor(this.doorLift);
			IgUnit[] enemies = IgMissionScript.SpawnEnemiesGroup(this.spawnEnemiesDoor, false);
			yield return IgMissionScript.CameraEx(new IgCameraLookAt(this.doorEnemy, 2f) & new IgCameraZoom(0f, 2f));
			yield return IgMissionScript.OpenDoor(this.doorEnemy);
			foreach (IgUnit u in enemies)
			{
				yield return MoveUnitRoute(u, false, true);
				u.personalRoute = null;
			}
			ShowTask(IgLocTag.TASK_KNDR_MISSION_W7_03);
		}
		yield break;
	}
}

/*
 * Runs a reach-the-exit mission for kaktus and sunny. The intro opens door A and walks enemy1
 * along its scripted route. The mission is won when both heroes are alive and the waypoint check
 * passes. Enemy waves are prepared on team turns 1, 2 and 5 and released on the next enemy turn;
 * door C opens on enemy turn 2, and a switch opens door B. Any original team unit that is
 * completely dead at a turn start means defeat.
 */
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W6 : IgMissionScript
{
	[DoNotSerialize]
	[SerializeField]
	private bool fastMode;

	[DoNotSerialize]
	public IgSpawn spawnKaktus;

	[Serialize]
	private IgUnit kaktus;

	[DoNotSerialize]
	public IgSpawn spawnSunny;

	[Serialize]
	private IgUnit sunny;

	[Serialize]
	public IgWaypoint waypoint1;

	[Serialize]
	public IgDoor doorA;

	[Serialize]
	public IgDoor doorB;

	[Serialize]
	public IgDoor doorC;

	[DoNotSerialize]
	public IgSpawn spawnEnemy1;

	[Serialize]
	private IgUnit enemy1;

	[Serialize]
	public IgSwitch doorBSwitch;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies1;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies2;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies3;

	public override IEnumerator OnMissionInit()
	{
		kaktus = IgMissionScript.SpawnTeamUnit(spawnKaktus);
		sunny = IgMissionScript.SpawnTeamUnit(spawnSunny);
		// enemy1 is spawned through IgCombat rather than as a group, so its route can be walked on
		// its own in the intro.
		enemy1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawnEnemy1);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = kaktus;
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(false))
		{
			if (!fastMode)
			{
				yield return RandomSkipableDialog("kndr_w6_dialog1");
				waypoint1.Activate();
				yield return ShowWaypoint();
			}
			ShowTask(IgLocTag.TASK_KNDR_MISSION_W6_01, "ShowWaypoint");
			yield return IgMissionScript.CameraEx(new IgCameraLookAt(doorA.transform.position, 1f));
			yield return IgMissionScript.OpenDoor(doorA);
			yield return MoveUnitRoute(enemy1, fastMode, true);
			enemy1.personalRoute = null;
		}
		StartCombat();
	}

	private IEnumerator ShowWaypoint()
	{
		yield return IgMissionScript.LookAtTarget(waypoint1);
	}

	public void OnGameEvent(IgGameEvent.Trigger ev)
	{
		// Only an entering unit whose original side is Team1 counts. Both heroes must be alive,
		// but only the entering one is tested against the zone.
		if (ev.enter && ev.trigger == this.waypoint1 && ev.unit.originalSide == IgUnit.Side.Team1)
		{
			if (kaktus.alive && sunny.alive)
			{
				Exec(Final());
			}
		}
	}

	private IEnumerator Final()
	{
		using (new Cutscene())
		{
			waypoint1.Deactivate();
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat)
			{
				yield break;
			}
			yield return IgMissionScript.WaitForIdle();
			TaskComplete();
		}
		StopMission();
		yield break;
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		// psps is filled by PrepareSpawns on a team turn, and the next enemy turn releases it
		// through SafePreparedSpawns. On enemy turn 2, door C is opened in a cutscene before the
		// release.
		if (this.psps != null && side == IgUnit.Side.Team2)
		{
			if (turn == 2)
			{
				using (new Cutscene())
				{
					yield return OpenDoor(doorC);
				}
			}
			this.SafePreparedSpawns(true);
		}
		if (side == IgUnit.Side.Team1)
		{
			if (turn == 1)
			{
				this.PrepareSpawns(this.spawnEnemies1);
			}
			else if (turn == 2)
			{
				this.PrepareSpawns(this.spawnEnemies2);
			}
			else if (turn == 5)
			{
				this.PrepareSpawns(this.spawnEnemies3);
			}
		}
		StartTurn();
		yield break;
	}

	public void OnGameEvent(IgGameEvent.Switch e)
	{
		if (e.swtch == doorBSwitch)
		{
			// The switch is hidden and its trigger turned off, so door B opens only once.
			doorBSwitch.Hide(false);
			doorBSwitch.trigger.Deactivate();
			Exec(OpenDoorCutscene(doorB));
		}
	}

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		foreach (IgUnit igUnit in IgUnit.units)
		{
			// Destroyed entries are skipped; the first completely dead original team unit ends the
			// mission.
			if (!(igUnit == null))
			{
				if (igUnit.originalSide == IgUnit.Side.Team1)
				{
					if (igUnit.completelyDead)
					{
						DefeatMissionEnd();
						break;
					}
				}
			}
		}
	}

	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		// Every skill use re-checks the waypoint, so a hero already standing there also wins on
		// any later skill use.
		if (this.waypoint1.CheckUnit(this.sunny) || this.waypoint1.CheckUnit(this.kaktus))
		{
			if (this.kaktus.alive && this.sunny.alive)
			{
				Exec(Final());
			}
		}
	}
}

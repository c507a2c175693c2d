/*
 * Runs an escort mission that is won only when every special spawn unit stands alive inside the
 * waypoint zone as its trigger fires. Before the intro, a drop object built from the skill egg_1
 * is placed at the locator's cell. Once the squad named in squadTriggerName is wiped out, the next
 * enemy turn opens spawnDoor and brings in one alarm wave. If any special unit is completely dead
 * at a turn start, the mission ends in defeat.
 */
using System;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W5 : IgSpecialMissioncript
{
	[DoNotSerialize]
	public IgWaypoint wayPoint;

	[DoNotSerialize]
	public IgDoor spawnDoor;

	[DoNotSerialize]
	public GameObject locator;

	/// <summary>
	/// Saved guard, so the alarm wave spawns only once.
	/// </summary>
	[Serialize]
	private bool spawned;

	[DoNotSerialize]
	public string squadTriggerName = "Alpha";

	public override IEnumerator OnMissionStart()
	{
		Egg1();
		using (new Cutscene())
		{
			yield return RandomSkipableDialog("kndr_w5_dialog1");
			wayPoint.Activate();
			yield return ShowWaypoint();
			ShowTask(IgLocTag.TASK_KNDR_MISSION_W6_01, "ShowWaypoint");
		}
		StartCombat();
		yield break;
	}

	private IEnumerator ShowWaypoint()
	{
		yield return LookAtTarget(wayPoint);
		yield break;
	}

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		if (!this.spawned && e.side == IgUnit.Side.Team2 && IgMissionScript.AllSquadEnemiesIsDead(this.squadTriggerName))
		{
			this.spawned = true;
			Exec(SpawnAlarm());
		}
		for (int i = 0; i < spawns.Length; i++)
		{
			if (spawns[i].unit.completelyDead)
			{
				DefeatMissionEnd();
				break;
			}
		}
	}

	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		if (e.trigger == wayPoint)
		{
			// A dead or out-of-zone unit aborts the check, so the whole group must be in the zone
			// at the same time.
			for (int i = 0; i < spawns.Length; i++)
			{
				if (spawns[i].unit.dead)
				{
					return;
				}
				if (!wayPoint.zone.Check(spawns[i].unit.coord))
				{
					return;
				}
			}
			Exec(Final());
		}
	}

	private IEnumerator SpawnAlarm()
	{
		IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(100);
		if (psp != null && psp.Length != 0)
		{
			using (new Cutscene())
			{
				// Sorts the prepared spawns nearest first, by the squared distance from each end
				// cell's center to the waypoint. The float difference is scaled by 100 before
				// rounding to an int. For example, squared distances 2.34 and 1.20 give 234 − 120
				// = 114, a positive result, so the second entry comes first. Gaps under 0.005
				// round to 0 and tie.
				Array.Sort(psp, delegate(IgAutoSpawn.PreparedSpawn x, IgAutoSpawn.PreparedSpawn y)
				{
					IgAutoSpawn.PreparedSpawn preparedSpawn = x;
					IgAutoSpawn.PreparedSpawn preparedSpawn2 = y;
					return Mathf.RoundToInt(100f * (IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(preparedSpawn.endPoint) - this.wayPoint.gameObject.transform.position).sqrMagnitude - 100f * (IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(preparedSpawn2.endPoint) - this.wayPoint.gameObject.transform.position).sqrMagnitude);
				});
				IgCameraCombine t = new IgCameraLookAt(spawnDoor, 2f) & new IgCameraZoom(0.2f, 2f);
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(t);
				this.spawnDoor.Unlock();
				this.spawnDoor.Open();
				// Spawning begins only after the door has finished opening. One frame is yielded
				// before the first IsAnimationing poll, and closing repeats the same pattern.
				yield return null;
				while (this.spawnDoor.IsAnimationing)
				{
					yield return null;
				}
				yield return IgAutoSpawn.SpawnCoroutine(psp, SpawnAnimation, false, null);
				this.spawnDoor.Close();
				yield return null;
				while (this.spawnDoor.IsAnimationing)
				{
					yield return null;
				}
				this.spawnDoor.Lock();
				// Camera threads are cleared and control is handed back to the player only after
				// the door is locked again.
				IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraUserControl());
			}
		}
	}

	private IEnumerator SpawnAnimation(IgAutoSpawn asp, IgUnit u, IgCoord c)
	{
		yield return DefaultSpawnAnimation2(u, c, false);
		// Units from the alarm wave start with zero action points after their spawn animation.
		u.SetupActionPoints(0);
		yield break;
	}

	private IEnumerator Final()
	{
		using (new Cutscene())
		{
			wayPoint.Deactivate();
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat)
			{
				yield break;
			}
			TaskComplete();
			yield return RandomSkipableDialog("kndr_w5_dialog2");
		}
		StopMission();
		yield break;
	}

	private void Egg1()
	{
		int cellIndex = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexAt(this.locator.transform.position);
		// -1 means there is no grid cell under the locator, so nothing is dropped.
		if (cellIndex == -1)
		{
			return;
		}
		IgCoord coord = IgSingletonMonoBehaviour<IgGrid>.i[cellIndex].coord;
		IgUnit[] enemies = IgUnit.FindUnits(IgUnit.Side.Team2);
		if (enemies == null || enemies.Length == 0)
		{
			return;
		}
		// The first Team2 unit is passed to CreateSkill, so the drop needs at least one enemy on
		// the map.
		IgSkill igSkill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill("egg_1"), IgSkill.Type.Other, null, enemies[0]);
		igSkill.CalculateParametersFull();
		if (igSkill.onAttack != null)
		{
			igSkill.CalculateParameters();
		}
		IgSingletonMonoBehaviour<IgCombat>.i.AddDropObject(igSkill, coord);
	}
}

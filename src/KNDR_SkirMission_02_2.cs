/*
 * Runs a break-through skirmish in which the team must reach destinationWaypoint while enemies
 * spawn endlessly each Team2 turn. Spawned enemies default to calm patrollers. A patroller turns
 * hunter when it enters patrolFinishTrigger, when the leader leaves its start cell, or through
 * CheckReachLeader after Team2 moves and at Team2 turn starts. From wave 4 every alive enemy turns
 * hunter. CheckFinalSkirmishBreakThrough runs on waypoint entry, deaths, turn starts and skill
 * use.
 */
using System.Collections;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;

[SaveGameCoroutineSerialize]
public class KNDR_SkirMission_02_2 : IgMissionScript {

	[UnityEngine.SerializeField, DoNotSerialize]
	private IgZone mineZone = null;
	[UnityEngine.SerializeField, DoNotSerialize]
	private string spawnListAsset = null;

	[UnityEngine.SerializeField, DoNotSerialize]
	private IgWaypoint destinationWaypoint;

	/// <summary>
	/// Declared and saved, but not used anywhere in this class.
	/// </summary>
	[Serialize]
	private IgUnit[] startEnemies;
	[UnityEngine.SerializeField]
	private IgSpawn enemyLeaderSpawn;
	[UnityEngine.SerializeField]
	private IgPatrolRoute patrolRoute;
	[UnityEngine.SerializeField]
	private IgCellTrigger patrolFinishTrigger;

	[Serialize]
	private int startDestinationDistance;

	[Serialize]
	private IgUnit enemyLeaderUnit;
	/// <summary>
	/// The leader's spawn cell, compared on every cell change to detect its first move.
	/// </summary>
	[Serialize]
	private IgCoord enemyLeaderCell;
	/// <summary>
	/// Once true it stays true, and every later spawn becomes a hunter at once.
	/// </summary>
	[Serialize]
	private bool enemyLeaderMoved;

	[UnityEngine.SerializeField, DoNotSerialize]
	private IgDoorControl[] doors = new IgDoorControl[0];
	[UnityEngine.SerializeField, DoNotSerialize]
	private IgTurret[] turretes = new IgTurret[0];
	[UnityEngine.SerializeField, DoNotSerialize]
	private int maxEnemyUnits = 15;

	[Serialize]
	private IgSpawnList spawnList = new IgSpawnList();
	[UnityEngine.SerializeField]
	private IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[0];

	public override IEnumerator OnMissionInit() 
	{
		if (mineZone != null)
			CreateDropObjects(mineZone.cells, "kndr_mine", true);
		IgSpawnList.CheckSpawnPlaces(spawnPlaces);
		// Default spawn settings: list entries start as calm patrollers.
		IgSpawnList.SpawnInfo defaultSpawn = new IgSpawnList.SpawnInfo();
		defaultSpawn.behaviour = BehaviourType.Patrol;
		defaultSpawn.perception = PerceptionState.Calm;
		spawnList = new IgSpawnList(spawnListAsset, defaultSpawn, (string s) => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);
		spawnList.SetCurrentWave(1);
		// The leader is spawned separately from the list, and its cell is stored right away.
		enemyLeaderUnit = IgCombat.i.SpawnUnit(enemyLeaderSpawn);
		enemyLeaderCell = enemyLeaderUnit.coord;
		yield break;
	}

	public override IEnumerator OnMissionStart() 
	{
		// The second argument names the method below.
		SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_2, "ShowDestination");
		ShowChallengesPanel();
		// Measured once before combat and saved, as the baseline BreakThroughRoundNumber receives
		// on every Team2 turn.
		startDestinationDistance = IgSpawnList.BreakThroughDistance(destinationWaypoint.zone, doors);
		destinationWaypoint.Activate();
		using (new Cutscene(false))
		{
			yield return Wait(0.5f);
			yield return ShowDestination();
		}
		StartCombat();
	}

	private IEnumerator ShowDestination()
	{
		yield return LookAtTarget(destinationWaypoint);
	}

	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		IgDoorControl.OnGameEvent(e, doors, this);
		// A patroller that reaches the trigger stops following its path before becoming a hunter.
		if (e.trigger == patrolFinishTrigger && e.enter && e.unit.behaviourType == BehaviourType.Patrol)
		{
			e.unit.InterruptFollowPath();
			SwitchToHunter(e.unit);
		}
		// Entering the waypoint itself triggers the end check.
		if (e.trigger == destinationWaypoint && e.enter)
			CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
	}

	public void OnGameEvent(IgGameEvent.Switch e)
	{
		IgDoorControl.OnGameEvent(e, doors, this);
	}
	
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
	}

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
	}
	
	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
	}

	public void OnGameEvent(IgGameEvent.UnitInCell e)
	{
		// Any move off the start cell flips the flag, and every alive patroller switches at that
		// moment.
		if (e.unit == enemyLeaderUnit && e.newCell != enemyLeaderCell)
		{
			enemyLeaderMoved = true;
			foreach (var u in IgUnit.FindAliveUnits(IgUnit.Side.Team2))
				if (u.behaviourType == BehaviourType.Patrol)
					SwitchToHunter(u);
		}
	}

	public void OnGameEvent(IgGameEvent.Move e)
	{
		// Only moves by a living Team2 patroller lead to the leader check.
		if (!e.unit.alive || e.unit.side != IgUnit.Side.Team2 || e.unit.behaviourType != BehaviourType.Patrol)
			return;
		CheckReachLeader(enemyLeaderUnit, SwitchToHunter);
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		IgSingletonMonoBehaviour<IgGrid>.i.ClearDoorFences();
		if (side == IgUnit.Side.Team2)
		{
			foreach (var d in doors)
			{
				if (d.door.isOpen)
					continue;
				if (d.enemyTrigger == null) 
					continue;
				if (d.enemyTrigger.zone == null) 
					continue;
				d.door.AddFencesToGrid(d.enemyTrigger.zone.cells);
			}
			yield return IgTurret.TurretesAttack(turretes);
		}
		IgSingletonMonoBehaviour<IgGame>.i.OnUpdateFences();

		// Runs after fences and turrets, before spawning.
		if (side == IgUnit.Side.Team2)
			CheckReachLeader(enemyLeaderUnit, SwitchToHunter);

		DoTurn(turn, side);
		StartTurn();
	}

	private void DoTurn(int turn, IgUnit.Side side)
	{
		if (side == IgUnit.Side.Team2)
		{
			// The mission pauses the game while the endless spawn runs.
			IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
			Exec(
				spawnList.SpawnFromListInfinity(
					spawnPlaces, 
					maxEnemyUnits, 
					this, 
					() => IgSpawnList.BreakThroughRoundNumber(startDestinationDistance, destinationWaypoint.zone, doors),
					() =>
					{
						// From wave 4 on, every alive Team2 unit is turned into a hunter.
						if (spawnList.GetCurrentWave() >= 4)
							foreach (var u in IgUnit.FindAliveUnits(IgUnit.Side.Team2))
								SwitchToHunter(u);
					},
					(IgUnit u) =>
					{
						// Per-unit callback: hunter if the leader has moved or the wave is 4 or
						// more, otherwise it is given patrolRoute.
						if (enemyLeaderMoved || spawnList.GetCurrentWave() >= 4)
							SwitchToHunter(u);
						else
							u.personalRoute = patrolRoute;
					}
					)
				);
		}
	}

	/// <summary>
	/// Only patrollers change, so calling it again on a hunter does nothing; it also raises
	/// perception to ReadyToFight.
	/// </summary>
	private static void SwitchToHunter(IgUnit u)
	{
		if (u.behaviourType != BehaviourType.Patrol)
			return;
		u.behaviourType = BehaviourType.Hunter;
		u.perceptionState = PerceptionState.ReadyToFight;
	}

	protected override void OnDeserialized()
	{
		OnDeserializeSkirmish(spawnList);
	}

	public override int NumberEnabledChallenges()
	{
		// Reports 2 challenges for this mission.
		return 2;
	}

	public override bool CanResurrectByPhoenixAnyAlly()
	{
		return false;
	}

	public override IgStats.MissionMode GetMode()
	{
		return IgStats.MissionMode.SkirmishOther;
	}
}

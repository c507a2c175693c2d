/*
 * Runs a mission in which two team units fight and the team must kill every enemy while staying
 * alive. The opening cutscene opens the first two doors, lets enemies waiting behind them attack
 * teddy, then starts combat. Later, using a switch opens the door with the same array index, and
 * an enemy facing that door may make one surprise attack. Counted skill uses make enemies ready to
 * fight on the first use and turn them into hunters that go for closed doors on the eighth.
 * Victory is started through CheckFinal at most once, guarded by canFinish.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G5 : IgMissionScript
{
	[SerializeField, DoNotSerialize]
	bool					fastMode;
	[DoNotSerialize]
	public IgSpawn			spawnTeddy;
	[DoNotSerialize]
	public IgSpawn			spawnBucket;
	[Serialize]
	public IgDoor[]			doors;
	[Serialize]
	public IgSwitch[]		switches;
	/// <summary>
	/// Becomes true only when combat starts and false once victory begins, so the victory sequence
	/// cannot be queued twice.
	/// </summary>
	[Serialize]
	bool					canFinish;
	[Serialize]
	IgUnit					teddy;
	[Serialize]
	IgUnit					bucket;
	/// <summary>
	/// Counts uses of teddy's primary skill and bucket's primary and secondaryA skills; the checks
	/// are for exact equality, so each threshold fires once even as the count keeps rising.
	/// </summary>
	[Serialize]
	int						attackCounter;

	public override IEnumerator			OnMissionInit()
	{
		bucket = SpawnTeamUnit(spawnBucket);
		teddy  = SpawnTeamUnit(spawnTeddy);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = teddy;
		return null;
	}

	public override IEnumerator			OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(CutsceneMode.Default))
		{
			if (!fastMode)
				yield return RandomSkipableDialog("soma_g5_dialog1");

			// Facings are recorded before any door moves, and FindEnemyUnitBehindDoor compares
			// against this snapshot.
			var unitsSides = MakeUnitsSides();// запоминаем места юнитов

			// Each door is unlocked only long enough to open, so it ends open but locked.
			var openDoors = new IgDoor[] { doors[0], doors[1] };
			foreach (var door in openDoors)
			{
				door.Unlock();
				door.Open();
				door.Lock();
			}
			yield return WaitDoorsIsOpen(openDoors);

			// Attackers are gathered for both doors first, then they attack one after another.
			var enemies = new IgUnit[0];
			foreach (var door in openDoors)
			{
				var u = FindEnemyUnitBehindDoor(teddy, door, unitsSides);
				if (u != null)
					IgUtils.ArrayAppend(ref enemies, u);
			}
			foreach (var u in enemies)
				yield return FullAttack(u, teddy);

			if (!fastMode)
				yield return RandomSkipableDialog("soma_g5_dialog2");
			ShowTask(IgLocTag.TASK_SOMA2_KILL_SURVIVE);
		}
		// --- Старт битвы
		canFinish = true;
		StartCombat();
	}

	public override void			OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		CheckFinal();
	}

	public void					OnGameEvent(IgGameEvent.StartTurn e)
	{
		if (IsCompletelyDead())
			DefeatMissionEnd();
	}

	public void					OnGameEvent(IgGameEvent.SkillUse e)
	{
		CheckFinal();

		// Example: the first counted use sets every living Team2 unit to ReadyToFight; the eighth
		// makes them Hunter and sends them to doors; other uses change nothing.
		if (e.skill == teddy.parms.primary || e.skill == bucket.parms.primary || e.skill == bucket.parms.secondaryA)
		{
			attackCounter++;
			if (attackCounter == 1)
			{
				foreach (var unit in IgUnit.FindAliveUnits(IgUnit.Side.Team2))
					unit.perceptionState = LORROTEC.FendeTia.Ai.Units.PerceptionState.ReadyToFight;
			}
			else if (attackCounter == 8)
			{
				foreach (var unit in IgUnit.FindAliveUnits(IgUnit.Side.Team2))
					unit.behaviourType = LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.Hunter;
				ForceAIOpenDoors();
			}
		}
	}

	void						CheckFinal()
	{
		if (canFinish && AllEnemiesIsDead() && IsTeamAlive())
		{
			canFinish = false;
			Exec(SimpleVictoryFinal("soma_g5_dialog3"));
		}
	}

	public void					OnGameEvent(IgGameEvent.Switch e)
	{
		IgDoor[] openedDoors = null;
		// Switch i opens door i; the loop stops at the shorter array, and openedDoors stays null
		// for a switch not in the list.
		for (int i = 0 ; i < doors.Length && i < switches.Length ; ++i)
		{
			if (e.swtch == switches[i])
				IgUtils.ArrayAppend(ref openedDoors, doors[i]);
		}
		var units = e.swtch.trigger.units;
		// The first unit in the switch trigger is taken as the ally who used it.
		if (openedDoors != null && units != null && units.Length > 0 && units[0] != null)
		{
			// Hiding the switch and deactivating its trigger keeps it from being used again.
			e.swtch.Hide(false);
			e.swtch.trigger.Deactivate();
			Exec(AfterOpenDoors(units[0], openedDoors));
		}
	}

	IEnumerator					AfterOpenDoors(IgUnit ally, IgDoor[] openedDoors)
	{
		var unitsSides = MakeUnitsSides();// запоминаем места юнитов
		foreach (var door in openedDoors)
		{
			door.Unlock();
			door.Open();
			door.Lock();
		}

		using (new Cutscene(CutsceneMode.Default))
		{
			yield return WaitDoorsIsOpen(openedDoors);

			var units = (IgUnit[])null;
			foreach (var door in openedDoors)
			{
				var u = FindEnemyUnitBehindDoor(ally, door, unitsSides);
				// Only enemies able to attack this ally become candidates.
				if (u != null && IgSingletonMonoBehaviour<IgGame>.i.CanAttack(u, ally))
					IgUtils.ArrayAppend(ref units, u);
			}

			if (units == null)
				yield break;
			// Range(0, 2) on ints yields 0 or 1, so there is a one-in-two chance of no attack at
			// all.
			if (UnityEngine.Random.Range(0, 2) == 0)
				yield break;

			var unit = units[UnityEngine.Random.Range(0, units.Length)];
			if (IgSingletonMonoBehaviour<IgCombat>.i.TryUseSkill(unit.parms.primary, ally))
			{
				yield return WaitUnitBusy(unit);
			}
		}
	}

	/// <summary>
	/// Maps each existing unit to the side nearest its current angle.
	/// </summary>
	static Dictionary<IgUnit, IgSide>	MakeUnitsSides()
	{
		Dictionary<IgUnit, IgSide> res = new Dictionary<IgUnit, IgSide>();
		foreach (var unit in IgUnit.units)
			if (unit != null)
				res[unit] = IgSideDesc.NearestToAngle(unit.angle);
		return res;
	}

	/// <summary>
	/// Steps cell by cell through the visibility graph from the ally's cell toward the door side
	/// returned by GetOppositeDoorSide, skipping empty cells, non-Team2 units and units missing
	/// from the snapshot. The first Team2 unit found decides the result: it is returned only if the
	/// opposite of its recorded side equals the step direction, otherwise the search stops with
	/// null. Example: stepping North, a unit recorded as facing South is returned.
	/// </summary>
	IgUnit						FindEnemyUnitBehindDoor(IgUnit ally, IgDoor door, Dictionary<IgUnit, IgSide> unitsSides)
	{
		IgSide side;
		if (!door.GetOppositeDoorSide(ally.coord, out side))
			return null;
		var graph = IgSingletonMonoBehaviour<IgGame>.i.visibility;
		int node = graph.FindNodeIndexAt(ally.coord);
		if (node < 0)
			return null;

		while (true)
		{
			node = graph.TryStep(node, side);
			if (node < 0)
				break;
			var unit = IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(graph[node].coord);
			if (unit == null)
				continue;
			if (unit.side != IgUnit.Side.Team2)
				continue;

			IgSide unitsSide;
			if (!unitsSides.TryGetValue(unit, out unitsSide))
				continue;
			if (IgSideDesc.Get(unitsSide).opposite.side != side)
				break;
			return unit;
		}
		return null;
	}

	/// <summary>
	/// Gets the nodes reachable from the cell (limit 1000, checked against the blocked movement
	/// nodes) and returns the first closed door, in array order, with any zone cell among them, or
	/// null.
	/// </summary>
	IgDoor						FindRoomDoor(IgCoord cell, IgDoor[] doors)
	{
		var graph = IgSingletonMonoBehaviour<IgGame>.i.graph;
		var blockedNodes = IgSingletonMonoBehaviour<IgGame>.i.MakeBlockedMovementNodes(false, true);
		var nodes = IgSingletonMonoBehaviour<IgGame>.i.graph.FindReachableNodes(cell, 1000, id => blockedNodes.Contains(id));

		foreach (var door in doors)
		{
			if (door.isOpen)
				continue;
			foreach (var zoneCell in door.zone.cells)
			{
				var  id = graph.FindNodeIndexAt(zoneCell);
				if (id < 0)
					continue;
				if (nodes.Contains(id))
					return door;
			}
		}
		return null;
	}

	/// <summary>
	/// Gives each Team2 unit that has a UnitAi with Perception the closed door reachable from its
	/// cell to open.
	/// </summary>
	void						ForceAIOpenDoors()
	{
		foreach (var unit in IgUnit.units)
		{
			if (unit == null || unit.side != IgUnit.Side.Team2)
				continue;

			var unitAi = IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(unit) as LORROTEC.FendeTia.Ai.Units.UnitAi;
			if (unitAi == null || unitAi.Perception == null)
				continue;
			
			var door = FindRoomDoor(unit.coord, doors);
			if (door == null)
				continue;
			
			unitAi.Perception.SetDoorToOpen(door);
		}
	}
}

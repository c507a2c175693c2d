using System.Collections.Generic;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

/// <summary>
/// The AI of the charging boss. Until the mission activates it, it does nothing. Then, each turn,
/// it strikes an enemy in reach, else charges once in a straight line along a row or column
/// (IgAiTaskSpecialMove) through the most enemies it can run over before a wall, as far as its
/// points and its destination points' speed allow; the mission rams the units it runs through
/// (BossInCell). Without such a charge it goes at the enemy as its behaviour says. As its health
/// falls it passes through stages 1 to 3 (at 5/6, 2/3 and 1/2 of its maximum), each told once
/// (the BossChangeState game event).
/// </summary>
public class SamBossAssaultAi : UnitAi
{
	private const int stages = 3;

	/// <summary>
	/// The boss charges but hurts nobody.
	/// </summary>
	public bool testMode;

	private bool active;
	private bool chargedThisTurn;
	private int stage;
	private ActionFactory actions;

	public SamBossAssaultAi(IUnit unit)
		: base(unit)
	{
	}

	public override void Init(IServiceLocator locator)
	{
		base.Init(locator);
		actions = locator.FindService<ActionFactory>();
	}

	public void Activate()
	{
		active = true;
		Unit.Activate();
	}

	public override void OnNewTurn()
	{
		base.OnNewTurn();
		chargedThisTurn = false;
		UpdateStage();
	}

	private void UpdateStage()
	{
		IgUnit boss = Unit.IgUnit;
		if (boss == null || boss.dead || boss.maxHealth <= 0)
			return;
		while (stage < stages && boss.health * 6 <= boss.maxHealth * (5 - stage))
		{
			++stage;
			IgGameEvent.Fire(new IgGameEvent.BossChangeState { unit = boss, stage = stage });
		}
	}

	protected override IAiAction Choose()
	{
		Perception.Update();
		if (!active)
			return null;
		UpdateStage();

		IgUnit boss = Unit.IgUnit;
		foreach (IgUnit enemy in IgUnit.FindAliveUnits(boss.enemySide))
		{
			IUnit target = IgSingletonMonoBehaviour<IgAi>.i.GetUnitByIgUnit(enemy);
			if (target != null && Unit.CanAttackNow(target))
				return actions.CreateAttackTargetAction(Unit, target, IgSkill.Type.Primary);
		}

		if (!chargedThisTurn)
		{
			IgCoord destination;
			int cells;
			if (FindCharge(boss, out destination, out cells))
			{
				chargedThisTurn = true;
				return actions.CreateCustomAction(Unit, () => Charge(boss, destination, cells));
			}
		}

		return base.Choose();
	}

	private static int MaxChargeCells(IgUnit boss)
	{
		int cells = boss.moveCost > 0 ? boss.ap / boss.moveCost : int.MaxValue;
		if (boss.destinationPoints != null)
			cells = Mathf.Min(cells, boss.destinationPoints.RealMaxMovementSpeed);
		return cells;
	}

	/// <summary>
	/// The line, of the four from the boss's cell, that runs over the most living enemies before
	/// a wall (of equal ones the longest); it ends on the last free cell. False when no line runs
	/// over anyone.
	/// </summary>
	private static bool FindCharge(IgUnit boss, out IgCoord destination, out int cells)
	{
		destination = IgCoord.invalid;
		cells = 0;
		int max = MaxChargeCells(boss);
		if (max <= 0)
			return false;

		IgGame game = IgSingletonMonoBehaviour<IgGame>.i;
		IgGraph graph = game.graph;
		HashSet<int> blocked = game.MakeBlockedMovementNodes(false, true);
		int bestHits = 0;

		for (int s = 0; s < 4; ++s)
		{
			IgSide side = (IgSide)s;
			int node = graph.FindNodeIndexAt(boss.coord);
			int hits = 0;
			int passed = 0;
			int lastFree = -1;
			int lastFreeSteps = 0;
			for (int step = 1; step <= max; ++step)
			{
				node = graph.TryStep(node, side);
				if (node < 0 || blocked.Contains(node))
					break;
				IgUnit standing = game.FindUnitInCell(graph[node].coord);
				if (standing != null && standing.alive)
				{
					if (standing.side != boss.side)
						++passed;
					continue;
				}
				// The enemies before a free cell are run over on the way to it.
				hits = passed;
				lastFree = node;
				lastFreeSteps = step;
			}
			if (lastFree < 0 || hits == 0)
				continue;
			if (hits > bestHits || (hits == bestHits && lastFreeSteps > cells))
			{
				bestHits = hits;
				cells = lastFreeSteps;
				destination = graph[lastFree].coord;
			}
		}
		return bestHits > 0;
	}

	private bool Charge(IgUnit boss, IgCoord destination, int cells)
	{
		IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.i;
		Vector3 to = grid.CalcCellCenterWithHeight(destination);
		Vector3 e = boss.transform.eulerAngles;
		boss.transform.eulerAngles = new Vector3(e.x, IgMath.DirectionToYaw(to - boss.position), e.z);

		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
		if (boss.moveCost > 0)
			combat.ChangeAp(boss, -Mathf.Min(boss.ap, boss.moveCost * cells), false, 0f);

		boss.taskQueue.AddTask(new IgAiTaskSpecialMove(boss, to, 0.5f * grid.cellSize));
		if (!combat.turboMode && !IgSingletonMonoBehaviour<IgGame>.i.IsBlockedAICamera(boss))
			IgSingletonMonoBehaviour<IgGame>.i.TrackUnitWhileSpecialMove(boss);
		return true;
	}

	/// <summary>
	/// The charging boss entered the cell: each living unit there is rammed (the boss's secondary
	/// skill, else its primary), unless damage is off.
	/// </summary>
	public static void BossInCell(IgCoord cell, IgUnit boss, bool damage)
	{
		if (!damage || boss == null || boss.parms == null)
			return;
		IgSkill ram = boss.parms.secondaryA != null ? boss.parms.secondaryA : boss.parms.primary;
		if (ram == null)
			return;
		foreach (IgUnit u in IgUnit.aliveUnits)
		{
			if (u != boss && u.OccupyCell(cell))
				IgUnit.Attack(boss, u, new IgCoord[] { cell }, ram, false, false, true, 0, false, true);
		}
	}

	/// <summary>
	/// The direction (a yaw) of the best wall around the cell, of the four sides: the nearest one,
	/// or else the farthest one the boss could run to (at least a cell away). Of equal ones, the
	/// side nearest the given facing wins. False when there is none.
	/// </summary>
	public static bool FindBestWall(IgCoord cell, float angle, out float bestDirection, bool nearest)
	{
		bestDirection = angle;
		IgGame game = IgSingletonMonoBehaviour<IgGame>.i;
		IgGraph graph = game.graph;
		IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.i;
		int start = graph.FindNodeIndexAt(cell);
		if (start < 0)
			return false;

		HashSet<int> blocked = game.MakeBlockedMovementNodes(false, true);
		bool found = false;
		int bestLength = 0;
		float bestTurn = float.MaxValue;
		for (int s = 0; s < 4; ++s)
		{
			IgSide side = (IgSide)s;
			int length = 0;
			int node = start;
			while (true)
			{
				int next = graph.TryStep(node, side);
				if (next < 0 || blocked.Contains(next))
					break;
				node = next;
				++length;
			}
			if (!nearest && length < 1)
				continue;

			float yaw = IgMath.DirectionToYaw(grid.CalcCellCenter(cell.NeighbourCoord(side)) - grid.CalcCellCenter(cell));
			float turn = Mathf.Abs(Mathf.DeltaAngle(angle, yaw));
			bool better = !found
				|| (nearest ? length < bestLength : length > bestLength)
				|| (length == bestLength && turn < bestTurn);
			if (better)
			{
				found = true;
				bestLength = length;
				bestTurn = turn;
				bestDirection = yaw;
			}
		}
		return found;
	}

	public static bool FindBestWall(Vector3 point, float angle, out float bestDirection, bool nearest)
	{
		return FindBestWall(IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(point), angle, out bestDirection, nearest);
	}
}

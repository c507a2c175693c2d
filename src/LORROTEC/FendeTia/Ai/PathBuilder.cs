using System;
using System.Collections.Generic;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// Paths for AI units over the movement graph, built by the battle (IgCombat.BuildPath), which
	/// fills in the affordable steps and the first harmful drop object on the way. Units stand in
	/// the way unless a variant says otherwise; cells blocked by skills always do. A path is the
	/// whole way to its goal, beyond what the unit can walk this turn, except for the "Real" fire
	/// position. No path gives null.
	/// </summary>
	public class PathBuilder : IPathBuilder
	{
		private static IgGame game { get { return IgSingletonMonoBehaviour<IgGame>.i; } }
		private static IgCombat combat { get { return IgSingletonMonoBehaviour<IgCombat>.i; } }
		private static IgGraph graph { get { return game.graph; } }
		private static IgGrid grid { get { return IgSingletonMonoBehaviour<IgGrid>.i; } }

		#region Locks

		/// <summary>
		/// Skills block, units don't.
		/// </summary>
		private static IgGraph.NodeLockDelegate NoUnitsLock ()
		{
			HashSet<int> blocked = game.MakeBlockedMovementNodes(false, true);
			return blocked.Contains;
		}

		/// <summary>
		/// Skills block, and the living units that are not ignored.
		/// </summary>
		private static IgGraph.NodeLockDelegate UnitsLock ( IEnumerable<IgUnit> units, Predicate<IgUnit> ignore )
		{
			HashSet<int> blocked = game.MakeBlockedMovementNodes(false, true);
			foreach (IgUnit u in units)
			{
				if (u != null && u.alive && (ignore == null || !ignore(u)))
					game.AddUnitToBlockedNodes(blocked, u);
			}
			return blocked.Contains;
		}

		#endregion

		#region Building

		private static int StartNode ( IUnit unit )
		{
			return graph.FindNodeIndexAt(unit.Coord);
		}

		private static int NodeAt ( Vector3 position )
		{
			return graph.FindNodeIndexAt(grid.RemapToCoord(position));
		}

		/// <summary>
		/// The path of the unit to the goal node under the given lock (the graph's own when null),
		/// or null when the goal can't be reached.
		/// </summary>
		private static IgCombat.PathDetails Make ( IgUnit unit, int goalNode, IgGraph.NodeLockDelegate nodeLock )
		{
			if (unit == null || goalNode < 0)
				return null;
			int cellIndex = grid.FindCellIndexById(graph[goalNode].coord.id);
			if (cellIndex < 0)
				return null;

			IgCombat.PathDetails details = new IgCombat.PathDetails();
			if (nodeLock != null)
			{
				using (new IgGraph.ReplaceNodeLockDelegate(graph, nodeLock))
					combat.BuildPath(unit, cellIndex, details);
			}
			else
			{
				combat.BuildPath(unit, cellIndex, details);
			}

			if (!details.IsValid() || details.goalNode != goalNode)
				return null;
			return details;
		}

		/// <summary>
		/// The path to the nearest node (by steps) that acceptable takes and nothing stands on, the
		/// unit's own node included.
		/// </summary>
		private static IgCombat.PathDetails MakeToNearest ( IUnit unit, Predicate<IgGraph.Node> acceptable, IgGraph.NodeLockDelegate nodeLock )
		{
			int start = StartNode(unit);
			if (start < 0)
				return null;
			IgGraph.NodeLockDelegate locked = nodeLock ?? graph.GetNodeLockDelegate();
			int goal = graph.FindNearestAcceptableNode(start,
				node =>
				{
					int index = graph.FindNodeIndexAt(node.coord);
					return (index == start || !locked(index)) && acceptable(node);
				},
				index => !locked(index),
				true);
			return Make(unit.IgUnit, goal, nodeLock);
		}

		/// <summary>
		/// Cuts the path at the first node where some unit met on the way makes the unit stop: a
		/// unit stops within srule(u) cells of it (0: never).
		/// </summary>
		private static IgCombat.PathDetails Cut ( IUnit unit, IgCombat.PathDetails details, IUnit[] allUnits, StopRule srule, IgGraph.NodeLockDelegate nodeLock )
		{
			if (details == null || srule == null || allUnits == null)
				return details;
			for (int i = 1; i < details.path.Length; ++i)
			{
				IgCoord coord = graph[details.path[i]].coord;
				foreach (IUnit other in allUnits)
				{
					if (other == null || other == unit || other.IsDead)
						continue;
					int distance = srule(other);
					if (distance > 0 && coord.ManhattanDistance(other.Coord) <= distance)
						return Make(unit.IgUnit, details.path[i], nodeLock);
				}
			}
			return details;
		}

		#endregion

		#region IPathBuilder

		public IgCombat.PathDetails BuildPath ( IUnit unit, Vector3 destination )
		{
			return Make(unit.IgUnit, NodeAt(destination), null);
		}

		/// <summary>
		/// The way as if no unit stood on it.
		/// </summary>
		public IgCombat.PathDetails BuildPathSimple ( IUnit unit, Vector3 destination )
		{
			return Make(unit.IgUnit, NodeAt(destination), NoUnitsLock());
		}

		public IgCombat.PathDetails BuildPath ( IUnit unit, Vector3 destination, IUnit[] ignoreUnits )
		{
			List<IgUnit> ignored = new List<IgUnit>();
			if (ignoreUnits != null)
			{
				foreach (IUnit u in ignoreUnits)
				{
					if (u != null)
						ignored.Add(u.IgUnit);
				}
			}
			IgGraph.NodeLockDelegate nodeLock = UnitsLock(IgUnit.aliveUnits, u => u == unit.IgUnit || ignored.Contains(u));
			return Make(unit.IgUnit, NodeAt(destination), nodeLock);
		}

		public IgCombat.PathDetails BuildPath ( IUnit unit, Vector3 destination, IUnit[] allUnits, IgnoreRule irule, StopRule srule )
		{
			return BuildPathAvoiding(unit, NodeAt(destination), allUnits, irule, srule);
		}

		public IgCombat.PathDetails BuildPath ( IUnit unit, int cellDestination, IUnit[] allUnits, IgnoreRule irule, StopRule srule )
		{
			if (cellDestination < 0)
				return null;
			return BuildPathAvoiding(unit, graph.FindNodeIndexAt(grid[cellDestination].coord), allUnits, irule, srule);
		}

		/// <summary>
		/// Among allUnits only those that irule does not ignore stand in the way; the path is then
		/// cut where srule makes the unit stop.
		/// </summary>
		private static IgCombat.PathDetails BuildPathAvoiding ( IUnit unit, int goalNode, IUnit[] allUnits, IgnoreRule irule, StopRule srule )
		{
			List<IgUnit> blockers = new List<IgUnit>();
			if (allUnits != null)
			{
				foreach (IUnit u in allUnits)
				{
					if (u != null && u != unit && (irule == null || !irule(u)))
						blockers.Add(u.IgUnit);
				}
			}
			IgGraph.NodeLockDelegate nodeLock = UnitsLock(blockers, null);
			IgCombat.PathDetails details = Make(unit.IgUnit, goalNode, nodeLock);
			return Cut(unit, details, allUnits, srule, nodeLock);
		}

		/// <summary>
		/// The way to the nearest free cell whose centre is within distance (world units, on the
		/// ground plane) of the destination.
		/// </summary>
		public IgCombat.PathDetails BuildPathAt ( IUnit unit, Vector3 destination, float distance )
		{
			Vector2 d2 = IgUtils.To2D(destination);
			return MakeToNearest(unit, node => (IgUtils.To2D(node.position) - d2).sqrMagnitude <= distance * distance, null);
		}

		/// <summary>
		/// The way to a free cell beside the target.
		/// </summary>
		public IgCombat.PathDetails BuildPathToUnit ( IUnit unit, IUnit target )
		{
			if (target == null || target.IgUnit == null)
				return null;
			IgUnit t = target.IgUnit;
			return MakeToNearest(unit, node => Adjacent(t, node.coord), null);
		}

		private static bool Adjacent ( IgUnit target, IgCoord coord )
		{
			if (target.unitZone == null)
				return coord.ManhattanDistance(target.coord) == 1;
			foreach (IgCoord c in target.unitZone.cells)
			{
				if (coord.ManhattanDistance(c) == 1 && !target.OccupyCell(coord))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The primary skill would reach the target from the cell (points and cooldown aside).
		/// </summary>
		private static bool CanFireFrom ( IUnit unit, IUnit target, IgCoord cell )
		{
			IgSkill skill = unit.IgUnit.parms != null ? unit.IgUnit.parms.primary : null;
			if (skill == null)
				return false;
			IgCoord targetCell = skill.zone == IgSkill.Zone.Custom_Single ? target.Coord : IgCoord.invalid;
			int issues = (int)combat.CanUseSkillFrom(skill, target.IgUnit, cell, targetCell);
			issues &= ~((int)IgCombat.CantUseSkill.NotEnoughAP | (int)IgCombat.CantUseSkill.Cooldown);
			return issues == 0;
		}

		/// <summary>
		/// The way to the nearest cell from which the unit's primary skill reaches the target,
		/// however far it is.
		/// </summary>
		public IgCombat.PathDetails BuildPathToFirePosition ( IUnit unit, IUnit target )
		{
			if (target == null || target.IsDead)
				return null;
			return MakeToNearest(unit, node => CanFireFrom(unit, target, node.coord), null);
		}

		/// <summary>
		/// As BuildPathToFirePosition, but only a fire position the unit can really take this turn:
		/// it gets there with the points for the shot left, and no harmful drop object lies on the
		/// way.
		/// </summary>
		public IgCombat.PathDetails BuildRealPathToFirePosition ( IUnit unit, IUnit target )
		{
			IgCombat.PathDetails details = BuildPathToFirePosition(unit, target);
			if (details == null)
				return null;
			int steps = details.path.Length - 1;
			if (details.stepsToDropObject < details.path.Length)
				return null;
			if (!IgCombat.pathBuildIgnoreStepCost && steps > unit.IgUnit.availableStepsForAttack)
				return null;
			return details;
		}

		/// <summary>
		/// Builds the unit's path to the cell into pathDetails. Its priority is the number of
		/// enemies that would see the unit at the goal.
		/// </summary>
		public bool CreatePath ( IgUnit unit, int cellIndex, ref IgCombat.PathDetails pathDetails )
		{
			if (pathDetails == null)
				pathDetails = new IgCombat.PathDetails();
			if (unit == null || cellIndex < 0 || !combat.BuildPath(unit, cellIndex, pathDetails))
				return false;

			IgCoord goal = grid[cellIndex].coord;
			if (pathDetails.goalNode != graph.FindNodeIndexAt(goal))
				return false;

			IgUnit[] seers = combat.GetEnemiesThatSeeTarget(goal, unit.side);
			pathDetails.priority = seers != null ? seers.Length : 0;
			return true;
		}

		#endregion
	}
}

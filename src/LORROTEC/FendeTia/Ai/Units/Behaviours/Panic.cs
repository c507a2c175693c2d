using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// A panicking unit only runs: to the nearest cover from the enemies it knows of (all of
	/// them when it knows of none), else as far from the nearest enemy as it can get. Once hidden
	/// it stays.
	/// </summary>
	[SaveGameSerialize]
	public class Panic : AbstractBehaviour, IServiceCreator
	{
		[DoNotSerialize]
		private ICoverFinder _coverFinder;
		[DoNotSerialize]
		private IAiApi _api;

		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.Panic; }
		}

		public override void Init(IServiceLocator locator)
		{
			base.Init(locator);
			_coverFinder = locator.FindService<ICoverFinder>();
			_api = locator.FindService<IAiApi>();
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			if (u.Ap < u.MoveCost)
				return null;

			List<IUnit> enemies = UnitAi.Perception.GetKnownTargets().ToList();
			if (enemies.Count == 0)
			{
				IUnit[] all = _api.getUnitsBySide(IgUnit.OppositeSide(u.Side));
				if (all != null)
					enemies = all.Where(e => e != null && !e.IsDead).ToList();
			}
			if (enemies.Count == 0)
				return null;

			var grid = IgSingletonMonoBehaviour<IgGrid>.i;
			foreach (Vector3 cover in _coverFinder.FindCoverages(u, enemies))
			{
				if (grid.RemapToCoord(cover) == u.Coord)
					return null;
				var hide = ActionFactory.CreateMoveAction(u, cover);
				if (hide != null && hide.IsAvaliableAction)
					return hide;
			}

			return RunAway(u, enemies);
		}

		/// <summary>
		/// A walk to the reachable cell farthest from the nearest enemy, if it is farther than
		/// where the unit stands.
		/// </summary>
		private IAiAction RunAway(IUnit u, List<IUnit> enemies)
		{
			var graph = IgSingletonMonoBehaviour<IgGame>.i.graph;
			int start = graph.FindNodeIndexAt(u.Coord);
			if (start < 0)
				return null;
			var locked = graph.GetNodeLockDelegate();
			var reachable = graph.FindReachableNodes(u.Coord, u.MovementDistanceAvailable, id => id != start && locked(id));

			int bestNode = -1;
			int bestDistance = enemies.Min(e => e.Coord.ManhattanDistance(u.Coord));
			foreach (int node in reachable)
			{
				IgCoord c = graph[node].coord;
				int d = enemies.Min(e => e.Coord.ManhattanDistance(c));
				if (d > bestDistance)
				{
					bestDistance = d;
					bestNode = node;
				}
			}
			if (bestNode < 0)
				return null;
			var run = ActionFactory.CreateMoveAction(u, graph.GetNodePosition(bestNode));
			return run != null && run.IsAvaliableAction ? run : null;
		}
	}
}

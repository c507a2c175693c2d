using System.Collections.Generic;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// Cover for a unit: the free cells it can walk to this turn that none of the known enemies
	/// can see, nearest first. The unit's own cell counts when it is already hidden.
	/// </summary>
	public class CoverFinder : ICoverFinder
	{
		public IEnumerable<Vector3> FindCoverages ( IUnit unitFor, IEnumerable<IUnit> knownEnemies )
		{
			List<Vector3> result = new List<Vector3>();
			if (unitFor == null || unitFor.IsDead)
				return result;

			List<IUnit> enemies = new List<IUnit>();
			if (knownEnemies != null)
			{
				foreach (IUnit e in knownEnemies)
				{
					if (e != null && !e.IsDead)
						enemies.Add(e);
				}
			}

			IgGame game = IgSingletonMonoBehaviour<IgGame>.i;
			IgGraph graph = game.graph;
			int start = graph.FindNodeIndexAt(unitFor.Coord);
			if (start < 0)
				return result;

			int steps = Mathf.Min(unitFor.MovementDistanceAvailable, graph.nodeCount);
			IgGraph.NodeLockDelegate locked = graph.GetNodeLockDelegate();
			IgIntSet reachable = graph.FindReachableNodes(unitFor.Coord, steps, id => id != start && locked(id));

			List<KeyValuePair<int, Vector3>> covers = new List<KeyValuePair<int, Vector3>>();
			foreach (int node in reachable)
			{
				IgCoord cell = graph[node].coord;
				bool seen = false;
				foreach (IUnit e in enemies)
				{
					if (IgCombat.CheckVisibility(e.Coord, cell))
					{
						seen = true;
						break;
					}
				}
				if (!seen)
					covers.Add(new KeyValuePair<int, Vector3>(cell.ManhattanDistance(unitFor.Coord), graph.GetNodePosition(node)));
			}

			covers.Sort((a, b) => a.Key.CompareTo(b.Key));
			foreach (KeyValuePair<int, Vector3> c in covers)
				result.Add(c.Value);
			return result;
		}
	}
}

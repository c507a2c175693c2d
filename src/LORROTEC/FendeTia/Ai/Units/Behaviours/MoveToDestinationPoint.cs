/*
 * Each call gives at most one move toward the nearest free destination cell, cut short so the
 * cells walked this turn stay within RealMaxMovementSpeed. walked counts those cells and OnNewTurn
 * resets it to zero.
 */
using System.Linq;
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Takes the unit to the nearest cell of its destination points, walking no more cells a turn
	/// than the points allow (their maximum speed). Once it stands on one, it is finished.
	/// </summary>
	[SaveGameSerialize]
	public class MoveToDestinationPoint : MovingBehaviour, IServiceCreator
	{
		[Serialize]
		public int walked;
		[Serialize]
		public bool finished;

		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.MoveToDestinationPoint; }
		}

		public override void OnNewTurn()
		{
			base.OnNewTurn();
			walked = 0;
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			IgDestinationPoints destination = u.DestinationPoints;
			if (destination == null)
				return null;

			if (destination.UnitAtPoint(u.IgUnit))
			{
				// The finished flag makes the event fire once per arrival; leaving the point
				// clears it below.
				if (!finished)
				{
					finished = true;
					FireFinished();
				}
				return null;
			}
			finished = false;

			// For example, a speed of 5 with 3 cells walked leaves 2; at 0 or less the unit waits.
			int allowed = destination.RealMaxMovementSpeed - walked;
			if (allowed <= 0 || u.Ap < u.MoveCost)
				return null;

			var graph = IgSingletonMonoBehaviour<IgGame>.i.graph;
			IgCoord[] cells = destination.Cells.Select(id => new IgCoord(id)).ToArray();
			int count;
			IgCoord goal = graph.FindNearestNode(u.Coord, cells, graph.GetNodeLockDelegate(), out count);
			if (!goal.isValid)
				return null;

			var path = _pathBuilder.BuildPath(u, graph.GetNodePosition(graph.FindNodeIndexAt(goal)));
			if (path == null)
				return null;
			// Length - 1 counts cells, so path[allowed] is the node that many cells ahead, and the
			// path is rebuilt to it.
			if (path.path.Length - 1 > allowed)
				path = _pathBuilder.BuildPath(u, graph.GetNodePosition(path.path[allowed]));

			var action = ActionFactory.CreateMoveAction(u, path);
			if (action == null || !action.IsAvaliableAction)
				return null;
			// Only the cells reachable this turn are counted.
			walked += Mathf.Min(path.path.Length - 1, path.stepsAvailable);
			return action;
		}
	}
}

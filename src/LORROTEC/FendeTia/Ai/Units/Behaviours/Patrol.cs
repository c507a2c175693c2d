using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Walks the unit's patrol route (its own, else its squad's) point by point, a point counting
	/// as passed once the unit stands on it or next to it. At the end of the route the patrol is
	/// finished, which is told once. A new route starts over.
	/// </summary>
	[SaveGameSerialize]
	public class Patrol : MovingBehaviour, IServiceCreator
	{
		[DoNotSerialize]
		private ISquadRouteProvider _routes;
		[DoNotSerialize]
		private IgPatrolRoute route;
		[Serialize]
		public int pointIndex;
		[Serialize]
		public bool finished;

		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.Patrol; }
		}

		public override void Init(IServiceLocator locator)
		{
			base.Init(locator);
			_routes = locator.FindService<ISquadRouteProvider>();
		}

		private IgPatrolRoute FindRoute()
		{
			var u = UnitAi.Unit;
			if (u.Route != null)
				return u.Route;
			if (UnitAi.Squad != null)
				return _routes.FindRouteForSquad(UnitAi.Squad.Name);
			return null;
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			IgPatrolRoute current = FindRoute();
			if (current != route)
			{
				route = current;
				pointIndex = 0;
				finished = false;
			}

			Vector3[] points = route != null ? route.Points : null;
			while (points != null && pointIndex < points.Length && Reached(u, points[pointIndex]))
				++pointIndex;

			if (points == null || pointIndex >= points.Length)
			{
				if (!finished)
				{
					finished = true;
					FireFinished();
				}
				return null;
			}

			return MoveTo(u, points[pointIndex]);
		}
	}
}

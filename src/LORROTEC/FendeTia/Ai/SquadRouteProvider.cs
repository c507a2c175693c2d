/*
 * Maps squad names to patrol routes; a new route replaces the squad's earlier one, and unknown
 * names find null.
 */
using System.Collections.Generic;

namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// The patrol routes given to squads by name (IAiApi.AssignRouteToSquad).
	/// </summary>
	public class SquadRouteProvider : ISquadRouteProvider
	{
		private readonly Dictionary<string, IgPatrolRoute> routes = new Dictionary<string, IgPatrolRoute>();

		public void AssignRoute ( string squadName, IgPatrolRoute route )
		{
			// Null or empty names are ignored, so they never get a route.
			if (string.IsNullOrEmpty(squadName))
				return;
			// A null route unassigns the squad.
			if (route == null)
				routes.Remove(squadName);
			else
				routes[squadName] = route;
		}

		public IgPatrolRoute FindRouteForSquad ( string squadName )
		{
			IgPatrolRoute route;
			if (string.IsNullOrEmpty(squadName) || !routes.TryGetValue(squadName, out route))
				return null;
			return route;
		}
	}
}

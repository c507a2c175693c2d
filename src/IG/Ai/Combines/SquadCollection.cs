/*
 * Keeps the battle's squads by name and creates each one the first time it is asked for. Update
 * runs every squad's Update and clears the request flag that NeedUpdate sets and IWantUpdate
 * reports. Init or OnDeserialized must set the locator before a squad is created, because a new
 * squad looks up its route provider through it.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;

namespace IG.Ai.Combines
{
	/// <summary>
	/// The squads of a battle by name. They are updated after a member acted, when NeedUpdate
	/// asked for it.
	/// </summary>
	public class SquadCollection : ISquadCollection, IInitializableService
	{
		private readonly Dictionary<string, Squad> squads = new Dictionary<string, Squad>();
		private IServiceLocator locator;
		private bool needUpdate;

		public void Init ( IServiceLocator locator )
		{
			this.locator = locator;
		}

		public void Update ( IUnit lastUnit, out bool result )
		{
			// The result is true when any squad reported a change.
			result = false;
			needUpdate = false;
			foreach (Squad squad in squads.Values)
			{
				bool changed;
				squad.Update(lastUnit, out changed);
				result |= changed;
			}
		}

		public void OnDeserialized ( IServiceLocator locator )
		{
			this.locator = locator;
			foreach (Squad squad in squads.Values)
				squad.OnDeserialized(locator);
		}

		public ISquad GetOrCreateSquad ( string squadName )
		{
			Squad squad;
			if (!squads.TryGetValue(squadName, out squad))
			{
				squad = new Squad(squadName, locator);
				squads.Add(squadName, squad);
			}
			return squad;
		}

		public ISquad GetSquad ( string squadName )
		{
			Squad squad;
			// A null name returns null here, since the dictionary lookup would throw on a null
			// key.
			return squadName != null && squads.TryGetValue(squadName, out squad) ? squad : null;
		}

		public void NeedUpdate ()
		{
			needUpdate = true;
		}

		public bool IWantUpdate ()
		{
			return needUpdate;
		}
	}
}

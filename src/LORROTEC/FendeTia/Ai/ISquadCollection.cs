/*
 * Named squads fetched or created by name, updated with the last unit, re-linked to services after
 * deserialization, and flagged for update.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;

namespace LORROTEC.FendeTia.AI
{
	public interface ISquadCollection
	{
		void Update ( IUnit lastUnit, out bool result );
		void OnDeserialized ( IServiceLocator locator );
		ISquad GetOrCreateSquad ( string squadName );
		ISquad GetSquad ( string squadName );
		void NeedUpdate ();
		bool IWantUpdate ();
	}
}

/*
 * Serializable named squad of IUnitAi members with a patrol route; it gathers targets, updates
 * with the last unit, re-links services after deserialization and supplies the next IAiAction.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Services;

namespace LORROTEC.FendeTia.Ai.Squad
{
	[SaveGameSerializeInterface]
	public interface ISquad
	{
		IEnumerable<IUnitAi>	Units	{ get; }
		string					Name	{ get; }

		void SetRoute ( IgPatrolRoute route );
		void AddUnit ( IUnitAi unit );
		void AddRange ( IEnumerable<IUnitAi> units );
		IEnumerable<IUnit> GatherTargets ();
		void RemoveUnit ( IUnitAi unit );
		void Update ( IUnit lastUnit, out bool result );
		void OnDeserialized ( IServiceLocator locator );
		IAiAction GetNextAction ();
	}
}

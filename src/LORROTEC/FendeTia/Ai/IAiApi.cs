/*
 * Game-to-AI entry points: register units, manage AI team and squad membership, give named squads
 * routes, map an IgUnit to its IUnit or IUnitAi, and list units.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Units;

namespace LORROTEC.FendeTia.Ai
{
	public interface IAiApi
	{
		void RegisterUnit ( IgUnit unit );
		void AddUnitToAiTeam ( IgUnit unit );
		void RemoveUnitFromAiTeam ( IgUnit unit );
		bool UnitInAiTeam ( IgUnit unit );
		void AddUnitToSquad ( IgUnit unit );
		void RemoveUnitFromSquad ( IgUnit unit );
		void AssignRouteToSquad ( string squad, IgPatrolRoute route );
		IUnit GetUnitByIgUnit ( IgUnit unit );
		IUnitAi GetUnitAIByIgUnit ( IgUnit unit );
		IgUnit[] GetEnemiesThatSeeUnit ( IgUnit target );
		IUnit[] getAllUnits ();
		IUnit[] getUnitsBySide ( IgUnit.Side side );
	}
}

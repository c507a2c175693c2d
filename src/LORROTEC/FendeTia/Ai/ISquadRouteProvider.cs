/*
 * Looks up the patrol route assigned to a squad by its name.
 */
namespace LORROTEC.FendeTia.Ai
{
	public interface ISquadRouteProvider
	{
		IgPatrolRoute FindRouteForSquad ( string squadName );
	}
}

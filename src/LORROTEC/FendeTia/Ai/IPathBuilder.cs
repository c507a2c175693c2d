/*
 * Builds IgCombat.PathDetails for an IUnit: to a point or cell, within a distance of a point, to
 * another unit or to a firing position on a target. Overloads take units to ignore, or all units
 * filtered by the IgnoreRule and StopRule callbacks; CreatePath fills a PathDetails passed by ref
 * for an IgUnit and returns a bool.
 */
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
	public delegate bool IgnoreRule ( IUnit unit );
	public delegate int StopRule ( IUnit unit );

	[SaveGameSerializeInterface]
	public interface IPathBuilder
	{
		IgCombat.PathDetails BuildPath ( IUnit unit, Vector3 destination );
		IgCombat.PathDetails BuildPathSimple ( IUnit unit, Vector3 destination );
		IgCombat.PathDetails BuildPath ( IUnit unit, Vector3 destination, IUnit[] ignoreUnits );
		IgCombat.PathDetails BuildPath ( IUnit unit, Vector3 destination, IUnit[] allUnits, IgnoreRule irule, StopRule srule );
		IgCombat.PathDetails BuildPath ( IUnit unit, int cellDestination, IUnit[] allUnits, IgnoreRule irule, StopRule srule );
		IgCombat.PathDetails BuildPathAt ( IUnit unit, Vector3 destination, float distance );
		IgCombat.PathDetails BuildPathToUnit ( IUnit unit, IUnit target );
		IgCombat.PathDetails BuildPathToFirePosition ( IUnit unit, IUnit target );
		IgCombat.PathDetails BuildRealPathToFirePosition ( IUnit unit, IUnit target );
		bool CreatePath ( IgUnit unit, int cellIndex, ref IgCombat.PathDetails pathDetails );
	}
}

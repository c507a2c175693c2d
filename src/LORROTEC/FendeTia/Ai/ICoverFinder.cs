/*
 * Finds cover positions for a unit given an enumeration of known enemies.
 */
using System.Collections.Generic;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
	public interface ICoverFinder
	{
		IEnumerable<Vector3> FindCoverages ( IUnit unitFor, IEnumerable<IUnit> knownEnemies );
	}
}

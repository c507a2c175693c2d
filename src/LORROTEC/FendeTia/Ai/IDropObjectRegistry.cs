/*
 * Registry supplying beacon positions as Vector3 points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
	public interface IDropObjectRegistry
	{
		IEnumerable<Vector3> GetBeacons ();
	}
}

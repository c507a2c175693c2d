using System.Collections.Generic;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// The drop objects on the field that draw AI units to them: the bonuses left by the dead,
	/// which an AI unit destroys by stepping on them.
	/// </summary>
	public class DropObjectRegistry : IDropObjectRegistry
	{
		public IEnumerable<Vector3> GetBeacons ()
		{
			IgCombat.DropObject[] objects = IgSingletonMonoBehaviour<IgCombat>.i.GetDropObjects();
			if (objects == null)
				yield break;
			foreach (IgCombat.DropObject obj in objects)
			{
				if (obj != null && obj.activated && obj.isBonus)
					yield return obj.position;
			}
		}
	}
}

/*
 * Registry of AttackInfo records queried by target side, with clearing and gizmo drawing.
 */
using System.Collections.Generic;

namespace LORROTEC.FendeTia.Ai
{
	public interface IAttackRegistry
	{
		IEnumerable<AttackInfo> GetAttacksByTargetSide ( IgUnit.Side targetSide );
		void Clear ();
		void DrawGizmos ();
	}
}

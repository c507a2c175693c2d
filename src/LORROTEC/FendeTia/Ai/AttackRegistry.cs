using System.Collections.Generic;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// Keeps the hits of the battle (the Damage game events that IgAi passes on) until Clear, so AI
	/// units learn who attacked their side and from where.
	/// </summary>
	public class AttackRegistry : IAttackRegistry
	{
		private readonly List<AttackInfo> attacks = new List<AttackInfo>();

		public void OnGameEvent ( IgGameEvent.Damage e )
		{
			if (e.attacker == null || e.target == null || e.attacker == e.target)
				return;
			attacks.Add(new AttackInfo
			{
				Attacker = e.attacker,
				Target = e.target,
				AttackerCoord = e.attacker.coord,
				TargetSide = e.target.side,
				Damage = e.hp + e.armor,
			});
		}

		public IEnumerable<AttackInfo> GetAttacksByTargetSide ( IgUnit.Side targetSide )
		{
			foreach (AttackInfo a in attacks)
			{
				if (a.TargetSide == targetSide)
					yield return a;
			}
		}

		public void Clear ()
		{
			attacks.Clear();
		}

		public void DrawGizmos ()
		{
			IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.i;
			foreach (AttackInfo a in attacks)
			{
				if (a.Target != null)
					IgDebugDraw.Line(grid.CalcCellCenter(a.AttackerCoord), a.Target.position, Color.red);
			}
		}
	}
}

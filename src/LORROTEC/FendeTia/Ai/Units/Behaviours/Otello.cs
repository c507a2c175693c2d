using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Goes after the enemies of one class only (the unit's priority attack class); while none of
	/// them is left it takes on any enemy.
	/// </summary>
	[SaveGameSerialize]
	public class Otello : StraightForwardAttack
	{
		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.Otello; }
		}

		protected override IEnumerable<IUnit> FindTargets()
		{
			var u = UnitAi.Unit;
			List<IUnit> chosen = AllEnemies(u, _api).Where(e => e.UnitClass == u.PriorityAttackClass).ToList();
			return chosen.Count > 0 ? chosen : base.FindTargets();
		}
	}
}

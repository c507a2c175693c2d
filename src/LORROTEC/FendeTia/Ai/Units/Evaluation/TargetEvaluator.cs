using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Evaluation
{
	/// <summary>
	/// Weighs the enemies a unit could go for: one it can hit now comes first, then the weakened
	/// and the near ones. For example, a target in reach with half its health 4 cells away scores
	/// 100 + 10 - 4 = 106.
	/// </summary>
	public class TargetEvaluator
	{
		private const float attackNowScore = 100f;
		private const float woundScore = 20f;
		private const float cellScore = 1f;

		public float Score ( IUnit unit, IUnit target )
		{
			float score = 0f;
			if (unit.CanAttackNow(target))
				score += attackNowScore;
			if (target.MaxHp > 0)
				score += woundScore * (1f - (float)target.Hp / target.MaxHp);
			score -= cellScore * unit.Coord.ManhattanDistance(target.Coord);
			return score;
		}

		/// <summary>
		/// The living targets, best first.
		/// </summary>
		public List<IUnit> Rank ( IUnit unit, IEnumerable<IUnit> targets )
		{
			List<IUnit> list = new List<IUnit>();
			Dictionary<IUnit, float> scores = new Dictionary<IUnit, float>();
			if (targets != null)
			{
				foreach (IUnit t in targets)
				{
					if (t == null || t.IsDead || scores.ContainsKey(t))
						continue;
					scores[t] = Score(unit, t);
					list.Add(t);
				}
			}
			list.Sort((a, b) => scores[b].CompareTo(scores[a]));
			return list;
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units.Evaluation;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Goes straight at the enemy: the enemies known to the unit or its squad, else all of them.
	/// It fires at the best one it can hit from where it stands, else walks toward a place to fire
	/// at its target from.
	/// </summary>
	[SaveGameSerialize]
	public class StraightForwardAttack : AbstractBehaviour, IServiceCreator
	{
		[DoNotSerialize]
		protected IPathBuilder _pathBuilder;
		[DoNotSerialize]
		protected TargetEvaluator _evaluator;
		[DoNotSerialize]
		protected IAiApi _api;

		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.StraightforwardAttack; }
		}

		public override void Init(IServiceLocator locator)
		{
			base.Init(locator);
			_pathBuilder = locator.FindService<IPathBuilder>();
			_evaluator = locator.FindService<TargetEvaluator>();
			_api = locator.FindService<IAiApi>();
		}

		[Serialize]
		public IUnit CurrentTarget { get; private set; }

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			List<IUnit> targets = _evaluator.Rank(u, FindTargets());
			if (targets.Count == 0)
			{
				CurrentTarget = null;
				return null;
			}
			if (CurrentTarget == null || CurrentTarget.IsDead || !targets.Contains(CurrentTarget))
				CurrentTarget = targets[0];

			foreach (IUnit target in new[] { CurrentTarget }.Concat(targets))
			{
				if (!u.CanAttackNow(target))
					continue;
				var attack = ActionFactory.CreateAttackTargetAction(u, target, IgSkill.Type.Primary);
				if (attack != null && attack.IsAvaliableAction)
				{
					CurrentTarget = target;
					return attack;
				}
			}

			if (u.Ap < u.MoveCost)
				return null;
			return MoveToFirePosition(u, CurrentTarget, targets, _pathBuilder);
		}

		/// <summary>
		/// The enemies known to the squad, else to the unit, else every living enemy.
		/// </summary>
		protected virtual IEnumerable<IUnit> FindTargets()
		{
			List<IUnit> result = new List<IUnit>();
			if (UnitAi.Squad != null)
				result.AddRange(UnitAi.Squad.GatherTargets());
			foreach (IUnit t in UnitAi.Perception.GetKnownTargets())
			{
				if (!result.Contains(t))
					result.Add(t);
			}
			if (result.Count == 0)
				result.AddRange(AllEnemies(UnitAi.Unit, _api));
			return result;
		}

		protected static IEnumerable<IUnit> AllEnemies(IUnit unit, IAiApi api)
		{
			IUnit[] enemies = api.getUnitsBySide(IgUnit.OppositeSide(unit.Side));
			if (enemies == null)
				yield break;
			foreach (IUnit e in enemies)
			{
				if (e != null && !e.IsDead && e.IgUnit != null && e.IgUnit.UnitInGame)
					yield return e;
			}
		}

		/// <summary>
		/// A walk toward a place to fire at the target from: one the unit reaches this turn with
		/// the points for a shot left, else the nearest one however far. When the target gives
		/// none, the other targets are tried, nearest first. Null when the unit already stands at
		/// such a place or none can be reached.
		/// </summary>
		public static IAiAction MoveToFirePosition(IUnit unit, IUnit target, IEnumerable<IUnit> targets, IPathBuilder pathBuilder)
		{
			List<IUnit> candidates = new List<IUnit>();
			if (target != null)
				candidates.Add(target);
			if (targets != null)
			{
				foreach (IUnit t in targets.OrderBy(t => t == null ? int.MaxValue : unit.Coord.ManhattanDistance(t.Coord)))
				{
					if (t != null && !candidates.Contains(t))
						candidates.Add(t);
				}
			}

			foreach (IUnit t in candidates)
			{
				if (t.IsDead)
					continue;
				IgCombat.PathDetails path = pathBuilder.BuildRealPathToFirePosition(unit, t);
				if (path == null)
					path = pathBuilder.BuildPathToFirePosition(unit, t);
				if (path == null)
					continue;
				if (path.path.Length < 2)
					return null;
				var action = ActionFactory.CreateMoveAction(unit, path);
				if (action != null && action.IsAvaliableAction)
					return action;
			}
			return null;
		}
	}
}

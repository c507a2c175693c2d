using System.Linq;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units.Evaluation;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Holds a post: the unit's return point if it has one, else the cell it stood on when the
	/// behaviour began. It fires at the enemies it knows of that it can hit from the post, and
	/// walks back to the post when it has left it; it never goes after anyone.
	/// </summary>
	[SaveGameSerialize]
	public class ProtectPosition : AbstractBehaviour, IServiceCreator
	{
		[DoNotSerialize]
		private TargetEvaluator _evaluator;
		[Serialize]
		public IgCoord post = IgCoord.invalid;

		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.ProtectPosition; }
		}

		public override void Init(IServiceLocator locator)
		{
			base.Init(locator);
			_evaluator = locator.FindService<TargetEvaluator>();
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			var grid = IgSingletonMonoBehaviour<IgGrid>.i;
			if (!post.isValid)
				post = UnitAi.Perception.HasReturnPoint ? grid.RemapToCoord(UnitAi.Perception.ReturnPoint) : u.Coord;

			foreach (IUnit target in _evaluator.Rank(u, UnitAi.Perception.GetKnownTargets()).Where(u.CanAttackNow))
			{
				var attack = ActionFactory.CreateAttackTargetAction(u, target, IgSkill.Type.Primary);
				if (attack != null && attack.IsAvaliableAction)
					return attack;
			}

			if (u.Coord != post && u.Ap >= u.MoveCost)
			{
				var back = ActionFactory.CreateMoveAction(u, grid.CalcCellCenter(post));
				if (back != null && back.IsAvaliableAction)
					return back;
			}
			return null;
		}
	}
}

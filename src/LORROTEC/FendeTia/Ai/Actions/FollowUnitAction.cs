using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Actions
{
	/// <summary>
	/// Walks a unit toward another one it follows, up to a cell near it.
	/// </summary>
	public class FollowUnitAction : MoveAction
	{
		/// <summary>
		/// How near the follower keeps to the one it follows, in cells (Manhattan distance).
		/// </summary>
		public const int AcceptableDistance = 2;

		private readonly IUnit leader;

		public FollowUnitAction ( IUnit unit, IUnit leader, IgCombat.PathDetails path )
			: base(unit, path)
		{
			this.leader = leader;
		}

		public override bool IsAvaliableAction
		{
			get { return leader != null && !leader.IsDead && base.IsAvaliableAction; }
		}
	}
}

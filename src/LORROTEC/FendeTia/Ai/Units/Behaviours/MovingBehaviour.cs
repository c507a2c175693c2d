using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// A behaviour that takes the unit somewhere and is done once it is there; then, when it is
	/// the unit's own behaviour, it tells the mission (the FinishBehavior game event).
	/// </summary>
	[SaveGameSerialize]
	public abstract class MovingBehaviour : AbstractBehaviour
	{
		[DoNotSerialize]
		protected IPathBuilder _pathBuilder;

		public override void Init(IServiceLocator locator)
		{
			base.Init(locator);
			_pathBuilder = locator.FindService<IPathBuilder>();
		}

		/// <summary>
		/// A walk to the cell of the point, else to the nearest free cell next to it.
		/// </summary>
		protected IAiAction MoveTo(IUnit u, Vector3 point)
		{
			if (u.Ap < u.MoveCost)
				return null;
			var action = ActionFactory.CreateMoveAction(u, point);
			if (action != null && action.IsAvaliableAction)
				return action;
			float near = 1.5f * IgSingletonMonoBehaviour<IgGrid>.i.cellSize;
			action = ActionFactory.CreateMoveAction(u, _pathBuilder.BuildPathAt(u, point, near));
			return action != null && action.IsAvaliableAction ? action : null;
		}

		/// <summary>
		/// The unit stands on the point's cell or next to it.
		/// </summary>
		protected static bool Reached(IUnit u, Vector3 point)
		{
			return u.Coord.ManhattanDistance(IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(point)) <= 1;
		}

		/// <summary>
		/// Tells the mission, when this is the unit's own behaviour (not one it reacts with).
		/// </summary>
		protected void FireFinished()
		{
			if (UnitAi.Behaviour == this)
				IgGameEvent.Fire(new IgGameEvent.FinishBehavior { unit = UnitAi });
		}
	}
}

using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Takes the unit back to its return point. There it looks about, the point is spent and the
	/// return is finished.
	/// </summary>
	[SaveGameSerialize]
	public class ReturnToPosition : MovingBehaviour, IServiceCreator
	{
		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.ReturnToPosition; }
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			var perception = UnitAi.Perception;
			if (!perception.HasReturnPoint)
				return null;

			Vector3 point = perception.ReturnPoint;
			if (u.Coord != IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(point))
			{
				var action = MoveTo(u, point);
				if (action != null || u.Ap < u.MoveCost)
					return action;
			}

			perception.ClearReturnPoint();
			FireFinished();
			return null;
		}
	}
}

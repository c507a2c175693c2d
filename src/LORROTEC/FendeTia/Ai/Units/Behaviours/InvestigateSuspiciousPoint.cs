using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Goes to look at the unit's suspicious points, the weightiest first. A point is done when
	/// the unit stands on or next to it, or when there is no way to it; once no point is left the
	/// investigation is finished.
	/// </summary>
	[SaveGameSerialize]
	public class InvestigateSuspiciousPoint : MovingBehaviour, IServiceCreator
	{
		[Serialize]
		public bool investigating;

		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.InvestigateSuspiciousPoint; }
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			var perception = UnitAi.Perception;
			while (perception.HasSuspiciousPoint)
			{
				investigating = true;
				Vector3 point = perception.GetSuspiciousPoint();
				if (!Reached(u, point))
				{
					if (u.Ap < u.MoveCost)
						return null;
					var action = MoveTo(u, point);
					if (action != null)
						return action;
				}
				else
				{
					u.LookAt(point);
				}
				perception.RemoveSuspiciousPoint(point);
			}

			if (investigating)
			{
				investigating = false;
				FireFinished();
			}
			return null;
		}
	}
}

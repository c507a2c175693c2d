using System.Linq;
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Goes for the beacons on the field (the dropped bonuses, which the unit destroys by stepping
	/// on them), the nearest first. When none is left, or none can be reached, it is finished.
	/// </summary>
	[SaveGameSerialize]
	public class InvestigateBeacon : MovingBehaviour, IServiceCreator
	{
		[DoNotSerialize]
		private IDropObjectRegistry _dropObjects;
		[Serialize]
		public bool finished;

		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.InvestigateBeacon; }
		}

		public override void Init(IServiceLocator locator)
		{
			base.Init(locator);
			_dropObjects = locator.FindService<IDropObjectRegistry>();
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			var grid = IgSingletonMonoBehaviour<IgGrid>.i;
			var beacons = _dropObjects.GetBeacons()
				.OrderBy(b => grid.RemapToCoord(b).ManhattanDistance(u.Coord))
				.ToList();

			foreach (Vector3 beacon in beacons)
			{
				if (grid.RemapToCoord(beacon) == u.Coord)
					continue;
				if (u.Ap < u.MoveCost)
					return null;
				var action = ActionFactory.CreateMoveAction(u, beacon);
				if (action != null && action.IsAvaliableAction)
				{
					finished = false;
					return action;
				}
			}

			if (!finished)
			{
				finished = true;
				FireFinished();
			}
			return null;
		}
	}
}

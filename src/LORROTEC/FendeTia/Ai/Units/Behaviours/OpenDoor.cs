using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// Opens a door: the one the unit was told to (Perception.SetDoorToOpen), else the nearest
	/// closed one that is not locked. The unit walks to the nearest cell by the door and opens it
	/// by hand. A door that is open or locked, or can't be reached, is given up; either way the
	/// job is finished.
	/// </summary>
	[SaveGameSerialize]
	public class OpenDoor : MovingBehaviour, IServiceCreator
	{
		public override BehaviourType BehaviourType
		{
			get { return BehaviourType.OpenDoor; }
		}

		private IgDoor FindDoor(IUnit u)
		{
			if (UnitAi.Perception.DoorToOpen != null)
				return UnitAi.Perception.DoorToOpen;
			IgDoor best = null;
			int bestDistance = int.MaxValue;
			var grid = IgSingletonMonoBehaviour<IgGrid>.i;
			foreach (IgDoor door in Object.FindObjectsOfType(typeof(IgDoor)))
			{
				if (door == null || !door.isClosed || door.isLocked || door.zone == null)
					continue;
				int d = grid.RemapToCoord(door.transform.position).ManhattanDistance(u.Coord);
				if (d < bestDistance)
				{
					bestDistance = d;
					best = door;
				}
			}
			return best;
		}

		public override IAiAction SelectAction()
		{
			var u = UnitAi.Unit;
			IgDoor door = FindDoor(u);
			if (door == null)
				return null;

			if (door.isClosed && !door.isLocked && door.zone != null)
			{
				var game = IgSingletonMonoBehaviour<IgGame>.i;
				IgCoord cell = game.FindNearestOpenDoorCell(u.Coord, door);
				if (cell.isValid)
				{
					if (cell != u.Coord)
						return MoveTo(u, IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(cell));
					return ActionFactory.CreateCustomAction(u, () => Open(u, door));
				}
			}

			Done();
			return null;
		}

		private bool Open(IUnit u, IgDoor door)
		{
			u.LookAt(door.transform.position);
			if (!u.IgUnit.turboMode && u.IgUnit.animator != null)
				u.IgUnit.animator.PlayUse();
			door.Open();
			Done();
			return true;
		}

		private void Done()
		{
			UnitAi.Perception.ClearDoorToOpen();
			FireFinished();
		}
	}
}

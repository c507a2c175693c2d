using System.Collections.Generic;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;

namespace LORROTEC.FendeTia.Ai.Units
{
	/// <summary>
	/// What an AI unit knows. It sees enemies within sight range that the AI's smoke does not hide,
	/// hears the others within hearing range (a suspicious point where they stand), and learns of
	/// the hits on its side that it could see or hear (their attackers become known). Seeing or
	/// being hit makes it ReadyToFight. An enemy out of sight is remembered for a few turns;
	/// suspicious points weigh more the more they matter and fade by one each turn. Its state lives
	/// on the unit (IUnit.PerceptionState), so mission scripts and saves share it.
	/// </summary>
	public class Perception
	{
		/// <summary>
		/// Turns an enemy out of sight is still remembered.
		/// </summary>
		private const int memoryTurns = 3;

		private class SuspiciousPoint
		{
			public Vector3 position;
			public int weight;
		}

		private readonly IUnit unit;
		private readonly IAiApi api;
		private readonly IAttackRegistry attacks;

		private readonly Dictionary<IUnit, int> knownTargets = new Dictionary<IUnit, int>();
		private readonly HashSet<IUnit> spotted = new HashSet<IUnit>();
		private readonly List<SuspiciousPoint> suspiciousPoints = new List<SuspiciousPoint>();
		private bool hasReturnPoint;
		private Vector3 returnPoint;

		public Perception ( IUnit unit, IServiceLocator locator )
		{
			this.unit = unit;
			api = locator.FindService<IAiApi>();
			attacks = locator.FindService<IAttackRegistry>();
		}

		public PerceptionState State
		{
			get { return unit.PerceptionState; }
		}

		/// <summary>
		/// Raises the state to the given one; a lower one changes nothing.
		/// </summary>
		public void EscalateState ( PerceptionState state )
		{
			if (state > unit.PerceptionState)
				unit.PerceptionState = state;
		}

		#region Suspicious points

		/// <summary>
		/// A place worth a look; weight is how much it matters and how many turns it is kept. A
		/// point on the same cell as a known one adds to it.
		/// </summary>
		public void AddSuspiciousPoint ( Vector3 position, int weight )
		{
			if (weight <= 0)
				return;
			IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.i;
			IgCoord cell = grid.RemapToCoord(position);
			foreach (SuspiciousPoint p in suspiciousPoints)
			{
				if (grid.RemapToCoord(p.position) == cell)
				{
					p.weight = Mathf.Max(p.weight, weight);
					return;
				}
			}
			suspiciousPoints.Add(new SuspiciousPoint { position = position, weight = weight });
		}

		public bool HasSuspiciousPoint
		{
			get { return suspiciousPoints.Count > 0; }
		}

		/// <summary>
		/// The heaviest point; of equal ones the nearest.
		/// </summary>
		public Vector3 GetSuspiciousPoint ()
		{
			SuspiciousPoint best = null;
			foreach (SuspiciousPoint p in suspiciousPoints)
			{
				if (best == null || p.weight > best.weight ||
					(p.weight == best.weight && (p.position - unit.Position).sqrMagnitude < (best.position - unit.Position).sqrMagnitude))
					best = p;
			}
			return best != null ? best.position : unit.Position;
		}

		public void RemoveSuspiciousPoint ( Vector3 position )
		{
			suspiciousPoints.RemoveAll(p => p.position == position);
		}

		#endregion

		#region Return point and door

		/// <summary>
		/// Where the unit goes back once it has nothing else to see to (ReturnToPosition).
		/// </summary>
		public void SetReturnPoint ( Vector3 position )
		{
			hasReturnPoint = true;
			returnPoint = position;
		}

		public bool HasReturnPoint
		{
			get { return hasReturnPoint; }
		}

		public Vector3 ReturnPoint
		{
			get { return returnPoint; }
		}

		public void ClearReturnPoint ()
		{
			hasReturnPoint = false;
		}

		/// <summary>
		/// A door the unit is to open before anything else (OpenDoor).
		/// </summary>
		public void SetDoorToOpen ( IgDoor door )
		{
			DoorToOpen = door;
		}

		public IgDoor DoorToOpen { get; private set; }

		public void ClearDoorToOpen ()
		{
			DoorToOpen = null;
		}

		#endregion

		#region Targets

		public IEnumerable<IUnit> GetKnownTargets ()
		{
			List<IUnit> result = new List<IUnit>();
			foreach (IUnit u in knownTargets.Keys)
			{
				if (!u.IsDead && u.Side != unit.Side)
					result.Add(u);
			}
			return result;
		}

		public bool HasAnyTarget ()
		{
			foreach (IUnit u in knownTargets.Keys)
			{
				if (!u.IsDead && u.Side != unit.Side)
					return true;
			}
			return false;
		}

		private void Know ( IUnit target )
		{
			knownTargets[target] = memoryTurns;
			EscalateState(PerceptionState.ReadyToFight);
			if (spotted.Add(target))
				IgGameEvent.Fire(new IgGameEvent.Spotted { spotterId = unit.Id, spottedId = target.Id });
		}

		#endregion

		/// <summary>
		/// Looks and listens around the unit and learns of the hits on its side.
		/// </summary>
		public void Update ()
		{
			if (unit.IsDead)
				return;

			IUnit[] enemies = api.getUnitsBySide(IgUnit.OppositeSide(unit.Side));
			if (enemies != null)
			{
				foreach (IUnit enemy in enemies)
				{
					if (enemy == null || enemy.IsDead || enemy.IgUnit == null || !enemy.IgUnit.UnitInGame)
						continue;
					if (unit.CheckInVisibilityRange(enemy))
						Know(enemy);
					else if (unit.CheckInAudibilityRange(enemy) && !knownTargets.ContainsKey(enemy))
						AddSuspiciousPoint(enemy.Position, 1);
				}
			}

			foreach (AttackInfo attack in attacks.GetAttacksByTargetSide(unit.Side))
			{
				if (attack.Attacker == null || attack.Target == null || !attack.Attacker.alive)
					continue;
				IUnit attacker = api.GetUnitByIgUnit(attack.Attacker);
				IUnit target = api.GetUnitByIgUnit(attack.Target);
				if (attacker == null || attacker.Side == unit.Side)
					continue;
				bool noticed = attack.Target == unit.IgUnit || (target != null && (unit.CheckInVisibilityRange(target) || unit.CheckInAudibilityRange(target)));
				if (!noticed)
					continue;
				Know(attacker);
				AddSuspiciousPoint(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(attack.AttackerCoord), 2);
			}

			// A known target that was found standing where a suspicious point is needs no look.
			foreach (IUnit t in knownTargets.Keys)
			{
				if (t.IsDead)
					continue;
				IgCoord c = t.Coord;
				suspiciousPoints.RemoveAll(p => IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(p.position) == c);
			}
		}

		/// <summary>
		/// A turn has passed: memories and suspicious points fade.
		/// </summary>
		public void OnNewTurn ()
		{
			List<IUnit> forget = new List<IUnit>();
			List<IUnit> keys = new List<IUnit>(knownTargets.Keys);
			foreach (IUnit t in keys)
			{
				int left = knownTargets[t] - 1;
				if (left <= 0 || t.IsDead || t.IgUnit == null)
					forget.Add(t);
				else
					knownTargets[t] = left;
			}
			foreach (IUnit t in forget)
				knownTargets.Remove(t);

			foreach (SuspiciousPoint p in suspiciousPoints)
				--p.weight;
			suspiciousPoints.RemoveAll(p => p.weight <= 0);

			Update();
		}
	}
}

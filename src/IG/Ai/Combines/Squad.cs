using System.Collections.Generic;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;
using LORROTEC.FendeTia.AI.Units;

namespace IG.Ai.Combines
{
	/// <summary>
	/// AI units combined under a squad name (IgUnit.squad). They share what they know (one that is
	/// ready to fight alarms the others, and their targets are the squad's), a patrol route, and a
	/// leader whom the others follow; they act one after another when the squad's turn comes.
	/// </summary>
	public class Squad : ISquad
	{
		private readonly string name;
		private readonly List<IUnitAi> units = new List<IUnitAi>();
		private ISquadRouteProvider routes;

		public Squad ( string name, IServiceLocator locator )
		{
			this.name = name;
			OnDeserialized(locator);
		}

		public IEnumerable<IUnitAi> Units { get { return units; } }
		public string Name { get { return name; } }

		/// <summary>
		/// The route the squad patrols (its leader walks it, the others follow) is kept by the
		/// route provider, where the squad's members find it.
		/// </summary>
		public void SetRoute ( IgPatrolRoute route )
		{
			SquadRouteProvider provider = routes as SquadRouteProvider;
			if (provider != null)
				provider.AssignRoute(name, route);
		}

		public void AddUnit ( IUnitAi unit )
		{
			if (unit == null || units.Contains(unit))
				return;
			if (unit.Squad != null && unit.Squad != this)
				unit.Squad.RemoveUnit(unit);
			units.Add(unit);
			unit.Squad = this;
			UpdateRoles();
		}

		public void AddRange ( IEnumerable<IUnitAi> more )
		{
			if (more == null)
				return;
			foreach (IUnitAi u in more)
				AddUnit(u);
		}

		public void RemoveUnit ( IUnitAi unit )
		{
			if (unit == null || !units.Remove(unit))
				return;
			if (unit.Squad == this)
				unit.Squad = null;
			unit.Role = null;
			UpdateRoles();
		}

		/// <summary>
		/// The enemies known to any living member.
		/// </summary>
		public IEnumerable<IUnit> GatherTargets ()
		{
			List<IUnit> targets = new List<IUnit>();
			foreach (IUnitAi u in units)
			{
				if (u.Unit.IsDead || u.Perception == null)
					continue;
				foreach (IUnit t in u.Perception.GetKnownTargets())
				{
					if (!targets.Contains(t))
						targets.Add(t);
				}
			}
			return targets;
		}

		/// <summary>
		/// After a member acted: when one of the squad is ready to fight, all are; a dead leader is
		/// replaced. result tells whether anything changed.
		/// </summary>
		public void Update ( IUnit lastUnit, out bool result )
		{
			result = false;
			bool alarmed = false;
			foreach (IUnitAi u in units)
			{
				if (!u.Unit.IsDead && u.Perception != null && u.Perception.State >= PerceptionState.ReadyToFight)
					alarmed = true;
			}
			if (alarmed)
			{
				foreach (IUnitAi u in units)
				{
					if (u.Unit.IsDead || u.Perception == null || u.Perception.State >= PerceptionState.ReadyToFight)
						continue;
					u.Perception.EscalateState(PerceptionState.ReadyToFight);
					result = true;
				}
			}
			result |= UpdateRoles();
		}

		/// <summary>
		/// Finds the squad's services again.
		/// </summary>
		public void OnDeserialized ( IServiceLocator locator )
		{
			routes = locator.FindService<ISquadRouteProvider>();
		}

		/// <summary>
		/// The next action of the members, in the order they joined; null when none has one left.
		/// </summary>
		public IAiAction GetNextAction ()
		{
			foreach (IUnitAi u in units)
			{
				if (u.Unit.IsDead)
					continue;
				IAiAction action = u.SelectAction();
				if (action != null)
					return action;
			}
			return null;
		}

		/// <summary>
		/// The leader is the first living member that does not follow; the others follow it. Returns
		/// whether the leader changed.
		/// </summary>
		private bool UpdateRoles ()
		{
			IUnitAi leader = null;
			foreach (IUnitAi u in units)
			{
				if (!u.Unit.IsDead && u.Unit.BehaviourType != BehaviourType.FollowLeader)
				{
					leader = u;
					break;
				}
			}

			bool changed = false;
			foreach (IUnitAi u in units)
			{
				if (u == leader || leader == null)
				{
					if (u.Role != null)
						changed = true;
					u.Role = null;
					continue;
				}
				if (u.Role == null || u.Role.Leader != leader.Unit)
				{
					u.Role = new PatrolMemberRole(leader.Unit);
					changed = true;
				}
			}
			return changed;
		}
	}
}

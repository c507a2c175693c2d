using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;

namespace LORROTEC.FendeTia.Ai.Units
{
	/// <summary>
	/// The AI of one unit. Its behaviour follows the unit's behaviour type (IgUnit.behaviourType),
	/// which mission scripts change at will. A unit whose behaviour is a calm one (patrolling,
	/// following, going somewhere to look) reacts to what it perceives first: it fights the enemies
	/// it knows of once ReadyToFight, looks at suspicious points, then goes back to its return
	/// point. A door it was told to open comes before all that, and panic before anything. A unit
	/// in dummy mode does nothing. A unit's turn is over when it has no action left, when an action
	/// came to nothing (no points spent, no step made) or after a set number of actions.
	/// </summary>
	public class UnitAi : IUnitAi
	{
		private const int maxActionsPerTurn = 20;

		private readonly IUnit unit;
		private readonly Dictionary<BehaviourType, IBehaviour> reactions = new Dictionary<BehaviourType, IBehaviour>();

		protected IServiceLocator locator;
		private IBehaviourFactory factory;
		private IAiApi api;
		private ILogger logger;

		private IBehaviour acting;
		private BehaviourType? unsupported;
		private int actions;
		private int apBefore;
		private IgCoord coordBefore;

		public UnitAi ( IUnit unit )
		{
			this.unit = unit;
		}

		public virtual void Init ( IServiceLocator locator )
		{
			this.locator = locator;
			factory = locator.FindService<IBehaviourFactory>();
			api = locator.FindService<IAiApi>();
			logger = locator.FindService<ILogger>();
			Perception = new Perception(unit, locator);
		}

		public IUnit Unit { get { return unit; } }
		public IBehaviour Behaviour { get; private set; }
		public Perception Perception { get; private set; }
		public ISquad Squad { get; set; }
		public PatrolMemberRole Role { get; set; }

		/// <summary>
		/// The unit has done all it will this turn.
		/// </summary>
		public bool TurnOver { get; private set; }

		/// <summary>
		/// Binds the behaviour to this unit and makes it the unit's behaviour. The one it replaces
		/// keeps its binding.
		/// </summary>
		public void ChangeBehaviour ( IBehaviour behaviour )
		{
			if (behaviour == null)
				return;
			behaviour.UnitAi = this;
			Behaviour = behaviour;
		}

		/// <summary>
		/// Takes a new behaviour when the unit's behaviour type has changed.
		/// </summary>
		private void SyncBehaviour ()
		{
			if (Behaviour != null && Behaviour.BehaviourType == unit.BehaviourType)
				return;
			// A type that has no behaviour is not asked for again until the type changes.
			if (Behaviour == null && unsupported.HasValue && unsupported.Value == unit.BehaviourType)
				return;
			IBehaviour behaviour = Create(unit.BehaviourType);
			unsupported = behaviour == null ? unit.BehaviourType : (BehaviourType?)null;
			if (Behaviour != null)
				Behaviour.ClearUnitAi();
			Behaviour = null;
			ChangeBehaviour(behaviour);
		}

		private IBehaviour Create ( BehaviourType type )
		{
			try
			{
				return factory.CreateBehaviourByType(type);
			}
			catch (AiException e)
			{
				logger.Error(e.Message);
				return null;
			}
		}

		/// <summary>
		/// The unit's own behaviour of the type for its reactions, made once.
		/// </summary>
		private IBehaviour Reaction ( BehaviourType type )
		{
			IBehaviour behaviour;
			if (!reactions.TryGetValue(type, out behaviour))
			{
				behaviour = Create(type);
				if (behaviour != null)
					behaviour.UnitAi = this;
				reactions[type] = behaviour;
			}
			return behaviour;
		}

		private static bool IsCalm ( BehaviourType type )
		{
			switch (type)
			{
				case BehaviourType.Patrol:
				case BehaviourType.FollowLeader:
				case BehaviourType.InvestigateBeacon:
				case BehaviourType.InvestigateSuspiciousPoint:
				case BehaviourType.ReturnToPosition:
				case BehaviourType.OpenDoor:
					return true;
				default:
					return false;
			}
		}

		public virtual void OnNewTurn ()
		{
			TurnOver = false;
			actions = 0;
			SyncBehaviour();
			Perception.OnNewTurn();
			if (Behaviour != null)
				Behaviour.OnNewTurn();
			foreach (IBehaviour reaction in reactions.Values)
			{
				if (reaction != null)
					reaction.OnNewTurn();
			}
		}

		public IAiAction SelectAction ()
		{
			if (TurnOver)
				return null;
			IAiAction action = null;
			if (!unit.IsDead && !unit.DummyMode && actions < maxActionsPerTurn)
				action = Choose();
			if (action == null)
			{
				TurnOver = true;
				return null;
			}
			++actions;
			apBefore = unit.Ap;
			coordBefore = unit.Coord;
			return action;
		}

		/// <summary>
		/// The first available action of the behaviours in turn. When none gives one and the
		/// unit's behaviour type has changed meanwhile (a mission reacting to a finished
		/// behaviour), the new behaviour is asked too.
		/// </summary>
		protected virtual IAiAction Choose ()
		{
			SyncBehaviour();
			Perception.Update();
			for (int attempt = 0; attempt < 2; ++attempt)
			{
				foreach (IBehaviour behaviour in Candidates())
				{
					if (behaviour == null)
						continue;
					IAiAction action = behaviour.SelectAction();
					if (action != null && action.IsAvaliableAction)
					{
						acting = behaviour;
						return action;
					}
				}
				if (Behaviour != null && Behaviour.BehaviourType == unit.BehaviourType)
					break;
				SyncBehaviour();
			}
			return null;
		}

		private IEnumerable<IBehaviour> Candidates ()
		{
			if (unit.IsInPanic())
			{
				yield return Reaction(BehaviourType.Panic);
				yield break;
			}
			if (Perception.DoorToOpen != null)
				yield return Reaction(BehaviourType.OpenDoor);
			if (Behaviour == null)
				yield break;
			if (IsCalm(Behaviour.BehaviourType))
			{
				if (Perception.State >= PerceptionState.ReadyToFight && (Perception.HasAnyTarget() || SquadHasTargets()))
					yield return Reaction(BehaviourType.StraightforwardAttack);
				if (Perception.HasSuspiciousPoint)
					yield return Reaction(BehaviourType.InvestigateSuspiciousPoint);
				if (Perception.HasReturnPoint)
					yield return Reaction(BehaviourType.ReturnToPosition);
			}
			if (Behaviour.BehaviourType == BehaviourType.FollowLeader && !EnsureLeader())
				yield break;
			yield return Behaviour;
		}

		private bool SquadHasTargets ()
		{
			if (Squad == null)
				return false;
			foreach (IUnit t in Squad.GatherTargets())
				return true;
			return false;
		}

		/// <summary>
		/// A follower needs a living leader: the squad's, else the nearest unit of its side that
		/// does not follow anyone.
		/// </summary>
		private bool EnsureLeader ()
		{
			if (Role != null && Role.Leader != null && !Role.Leader.IsDead && Role.Leader != unit)
				return true;

			IUnit leader = null;
			int best = int.MaxValue;
			IUnit[] sideUnits = api.getUnitsBySide(unit.Side);
			if (sideUnits != null)
			{
				foreach (IUnit u in sideUnits)
				{
					if (u == null || u == unit || u.IsDead || u.BehaviourType == BehaviourType.FollowLeader)
						continue;
					if (Squad != null && !u.InSameSquad(unit))
						continue;
					int d = u.Coord.ManhattanDistance(unit.Coord);
					if (d < best)
					{
						best = d;
						leader = u;
					}
				}
			}
			if (leader == null)
				return false;
			Role = new PatrolMemberRole(leader);
			return true;
		}

		public void OnActionFinished ( IAiAction action )
		{
			if (action == null)
				return;
			if (action.State == AiActionState.Interrupted && acting != null)
				acting.OnActionInterrupted(action);
			if (unit.IsDead || (unit.Ap == apBefore && unit.Coord == coordBefore))
				TurnOver = true;
		}
	}
}

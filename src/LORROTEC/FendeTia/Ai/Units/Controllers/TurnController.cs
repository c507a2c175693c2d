using System.Collections.Generic;
using UnityEngine;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;

namespace LORROTEC.FendeTia.Ai.Units.Controllers
{
	/// <summary>
	/// Plays the AI side's turn, one action at a time and each to its end. The units act in the
	/// order of their turn priority (the lowest first); when the turn comes to a squad member, the
	/// whole squad acts, its actions grouped. Before each new action the battle must be at rest.
	/// The turn is over when no unit has an action left.
	/// </summary>
	public class TurnController : IInitializableService
	{
		/// <summary>
		/// Game seconds after which a running action is given up.
		/// </summary>
		private const float actionTimeout = 60f;

		private ISquadCollection squads;
		private TurnPriorityCalculator priority;
		private ILogger logger;

		private readonly List<IUnitAi> order = new List<IUnitAi>();
		private readonly HashSet<ISquad> squadsDone = new HashSet<ISquad>();
		private IgUnit.Side side;
		private bool withSquads;
		private int index;
		private IAiAction current;
		private float actionStart;

		public void Init ( IServiceLocator locator )
		{
			squads = locator.FindService<ISquadCollection>();
			priority = locator.FindService<TurnPriorityCalculator>();
			logger = locator.FindService<ILogger>();
		}

		public bool Running { get; private set; }

		/// <summary>
		/// The turn of the given units starts: each takes in its new turn. Without squads, each
		/// unit acts for itself alone.
		/// </summary>
		public void BeginTurn ( IgUnit.Side side, IEnumerable<IUnitAi> units, bool withSquads )
		{
			this.side = side;
			this.withSquads = withSquads;
			order.Clear();
			squadsDone.Clear();
			foreach (IUnitAi ai in units)
			{
				if (ai != null && !ai.Unit.IsDead && ai.Unit.Side == side)
					order.Add(ai);
			}
			order.Sort((a, b) =>
			{
				int c = priority.GetPriority(a.Unit).CompareTo(priority.GetPriority(b.Unit));
				return c != 0 ? c : a.Unit.Id.CompareTo(b.Unit.Id);
			});
			foreach (IUnitAi ai in order)
				ai.OnNewTurn();

			index = 0;
			current = null;
			Running = true;
		}

		/// <summary>
		/// Stops the turn at once; a running action is interrupted.
		/// </summary>
		public void Stop ()
		{
			if (current != null)
				current.Interrupt();
			current = null;
			Running = false;
		}

		/// <summary>
		/// Advances the turn by a frame; false once the turn is over.
		/// </summary>
		public bool Step ()
		{
			if (!Running)
				return false;

			if (current != null)
			{
				current.Update();
				if (!current.Finished && Time.time - actionStart > actionTimeout)
				{
					logger.Warn("Action of unit " + current.Unit.Id + " timed out");
					current.Interrupt();
				}
				if (!current.Finished)
					return true;
				OnActionFinished(current);
				current = null;
			}

			if (!IgSingletonMonoBehaviour<IgGame>.i.IsIdle(false, true))
				return true;

			IAiAction action = NextAction();
			if (action == null)
			{
				Running = false;
				return false;
			}

			current = action;
			actionStart = Time.time;
			action.Execute();
			return true;
		}

		private void OnActionFinished ( IAiAction action )
		{
			foreach (IUnitAi ai in order)
			{
				if (ai.Unit == action.Unit)
				{
					ai.OnActionFinished(action);
					// What a squad member did or learned concerns the whole squad.
					if (ai.Squad != null)
						squads.NeedUpdate();
					break;
				}
			}
			if (squads.IWantUpdate())
			{
				bool changed;
				squads.Update(action.Unit, out changed);
				if (changed)
					logger.Debug("Squads updated after unit " + action.Unit.Id);
			}
		}

		private IAiAction NextAction ()
		{
			while (index < order.Count)
			{
				IUnitAi ai = order[index];
				if (ai.Unit.IsDead || ai.Unit.IgUnit == null || ai.Unit.Side != side)
				{
					++index;
					continue;
				}

				IAiAction action;
				if (withSquads && ai.Squad != null)
				{
					if (squadsDone.Contains(ai.Squad))
					{
						++index;
						continue;
					}
					action = ai.Squad.GetNextAction();
					if (action == null)
					{
						squadsDone.Add(ai.Squad);
						++index;
						continue;
					}
					action.Grouped = true;
				}
				else
				{
					action = ai.SelectAction();
					if (action == null)
					{
						++index;
						continue;
					}
				}
				return action;
			}
			return null;
		}

		public void DrawGizmos ()
		{
			if (current != null)
				current.DrawGizmos();
		}
	}
}

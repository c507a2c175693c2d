using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Actions
{
	/// <summary>
	/// An order given to a unit. Execute gives it once the action is available; Update then checks
	/// each frame whether it is over, which is when the unit and the battle have come to rest (so
	/// that deaths, return fire and set-off objects are played first). State tells how it ended.
	/// </summary>
	public abstract class AbstractAction : IAiAction
	{
		private readonly IUnit unit;

		protected AbstractAction ( IUnit unit )
		{
			this.unit = unit;
			State = AiActionState.NotStarted;
		}

		public AiActionState State { get; protected set; }

		/// <summary>
		/// The action is one of a squad's, played one after another: the camera is left alone.
		/// </summary>
		public bool Grouped { protected get; set; }

		public bool Finished
		{
			get { return State != AiActionState.NotStarted && State != AiActionState.InProgress; }
		}

		public IUnit Unit
		{
			get { return unit; }
		}

		public abstract bool IsAvaliableAction { get; }

		/// <summary>
		/// Gives the order; false when it could not be given.
		/// </summary>
		protected abstract bool Start ();

		/// <summary>
		/// How the action ended once it is over.
		/// </summary>
		protected virtual AiActionState Result ()
		{
			return AiActionState.SuccessfullyCompleted;
		}

		protected virtual void OnInterrupt ()
		{
		}

		public void Execute ()
		{
			if (State != AiActionState.NotStarted)
				return;
			if (unit.IsDead)
			{
				State = AiActionState.UnitKilled;
				return;
			}
			if (!IsAvaliableAction)
			{
				State = AiActionState.Interrupted;
				return;
			}
			State = AiActionState.InProgress;
			if (!Start())
				State = AiActionState.Interrupted;
		}

		public void Update ()
		{
			if (State != AiActionState.InProgress)
				return;
			if (unit.IsBusy() || !IgSingletonMonoBehaviour<IgGame>.i.IsIdle(false, true))
				return;
			State = unit.IsDead ? AiActionState.UnitKilled : Result();
		}

		public void Interrupt ()
		{
			if (Finished)
				return;
			if (State == AiActionState.InProgress)
				OnInterrupt();
			State = AiActionState.Interrupted;
		}

		public virtual void DrawGizmos ()
		{
		}

		/// <summary>
		/// The camera may follow the unit: not in turbo mode, not for a squad's action, not where
		/// the mission keeps the camera away.
		/// </summary>
		protected bool CameraAllowed
		{
			get
			{
				return !Grouped && !IgSingletonMonoBehaviour<IgCombat>.i.turboMode && !IgSingletonMonoBehaviour<IgGame>.i.IsBlockedAICamera(unit.IgUnit);
			}
		}
	}
}

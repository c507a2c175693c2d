using System;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Actions
{
	/// <summary>
	/// An order that a behaviour spells out itself (a boss's skill, the use of a door): start gives
	/// it and says whether it was given.
	/// </summary>
	public class CustomAction : AbstractAction
	{
		private readonly Func<bool> start;

		public CustomAction ( IUnit unit, Func<bool> start )
			: base(unit)
		{
			this.start = start;
		}

		public override bool IsAvaliableAction
		{
			get { return start != null && !Unit.IsDead && !Unit.IsBusy(); }
		}

		protected override bool Start ()
		{
			return start();
		}
	}
}

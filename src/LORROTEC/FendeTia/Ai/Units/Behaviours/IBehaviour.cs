namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// What an AI unit does: bound to one unit at a time (UnitAi), it picks the unit's next action
	/// until it has none left for the turn (null).
	/// </summary>
	public interface IBehaviour
	{
		BehaviourType BehaviourType { get; }
		UnitAi UnitAi { set; }

		IAiAction SelectAction ();
		void ClearUnitAi ();
		void OnNewTurn ();
		void OnActionInterrupted ( IAiAction action );
	}
}

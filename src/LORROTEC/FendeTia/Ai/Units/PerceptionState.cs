namespace LORROTEC.FendeTia.Ai.Units
{
	/// <summary>
	/// How alert an AI unit is, from least to most; a unit's state only rises (Perception
	/// EscalateState). Calm is the state of a unit that has perceived nothing yet.
	/// </summary>
	public enum PerceptionState
	{
		Calm			=	0,
		ReadyToFight	=	1,
	}
}

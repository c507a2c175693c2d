namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// One hit seen by the AI: who hit whom, from where, and for how much (health and armor).
	/// </summary>
	public class AttackInfo
	{
		public IgUnit	Attacker;
		public IgUnit	Target;
		public IgCoord	AttackerCoord;
		public IgUnit.Side	TargetSide;
		public int		Damage;
	}
}

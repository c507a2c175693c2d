namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	/// <summary>
	/// The behaviours an AI unit can be given (IgUnit.behaviourType); BehaviourFactory makes one
	/// for each type but HitAndCover.
	/// </summary>
	public enum BehaviourType
	{
		StraightforwardAttack,
		ProtectPosition,
		Panic,
		Patrol,
		FollowLeader,
		InvestigateSuspiciousPoint,
		InvestigateBeacon,
		MoveToDestinationPoint,
		Depredator,
		Hunter,
		Otello,
		ReturnToPosition,
		AttackFromSmoke,
		OpenDoor,
		HitAndCover,
	}
}

/// <summary>
/// Holds the challenge codes. Each public nested class derived from IgChallengeCode and named in
/// upper case is the code of the challenge type of that name in the challenge data
/// (IgChallenge.Create finds it by name). A code counts the game events it answers with public
/// OnGameEvent(IgGameEvent.X) methods that return the progress made, IgChallengeCode.Fail or
/// IgChallengeCode.Reset. The achievements (IgAchievementsManager) name the same codes.
/// </summary>
public static class IgChallenges
{
	/// <summary>
	/// One for each enemy that a unit of the player kills.
	/// </summary>
	public class KILLS : IgChallengeCode
	{
		public int OnGameEvent(IgGameEvent.Death e)
		{
			return e.victim != null && e.victim.side == IgUnit.Side.Team2 && e.killer != null && e.killer.side == IgUnit.Side.Team1 ? 1 : 0;
		}
	}

	/// <summary>
	/// One for each skill aimed at enemies that a unit of the player uses, return fire and the
	/// skills that a skill sets off aside.
	/// </summary>
	public class ATTACKS : IgChallengeCode
	{
		public int OnGameEvent(IgGameEvent.SkillUse e)
		{
			if (e.returnFire || e.owner == null || e.owner.side != IgUnit.Side.Team1 || e.skill == null || e.skill.parent != null)
				return 0;
			return e.skill.useOnEnemy ? 1 : 0;
		}
	}

	/// <summary>
	/// The mission won (IgChallengeUntilMissionComplete) with no unit of the player lost: a death on
	/// the player's side fails it.
	/// </summary>
	public class NO_LOSSES : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(IgGameEvent.Death e)
		{
			return e.victim != null && e.victim.side == IgUnit.Side.Team1 ? Fail : 0;
		}
	}
}

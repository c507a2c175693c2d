/// <summary>
/// Holds the challenge codes. Each public nested class derived from IgChallengeCode and named in
/// upper case is the code of the challenge type of that name in the challenge data
/// (IgChallenge.Create finds it by name). A code counts the game events it answers with public
/// OnGameEvent(IgGameEvent.X) methods that return the progress made, IgChallengeCode.Fail or
/// IgChallengeCode.Reset. No challenge type is defined in this build's data.
/// </summary>
public static class IgChallenges
{
}

/// <summary>
/// Names of difficulty levels as the item advice compares them with the mission's difficulty:
/// elite is the hardest level.
/// </summary>
public static class IgDifficulty
{
	public const IgMissionDifficulty ELITE = IgMissionDifficulty.HARD;
}

/// <summary>
/// CASUAL is -1, so it ranks below EASY in numeric comparisons.
/// </summary>
public enum IgMissionDifficulty
{
	CASUAL	=	-1,
	EASY	=	0,
	NORMAL	=	1,
	HARD	=	2,
}

/// <summary>
/// Mission difficulty levels; EASY starts at 0, CASUAL is -1 and None is -2.
/// </summary>
public enum IgMissionDifficulty
{
	None	=	-2,
	CASUAL	=	-1,
	EASY	=	0,
	NORMAL	=	1,
	HARD	=	2,
}

/// <summary>
/// Game states from AWAKE through combat outcomes to RESTART, numbered 0 to 6.
/// </summary>
public enum IgGameState
{
	AWAKE		=	0,
	INIT		=	1,
	COMBAT		=	2,
	VICTORY		=	3,
	DEFEAT		=	4,
	SURRENDER	=	5,
	RESTART		=	6,
}

/// <summary>
/// Skirmish outcome: none, game won or game lost, numbered 0 to 2.
/// </summary>
public enum IgSkirmishState
{
	None		=	0,
	GameWin		=	1,
	GameDefeat	=	2,
}

/// <summary>
/// Reasons attached to a state change: none, login, icon or waiting.
/// </summary>
public enum ChangeStateReason
{
	NOREASON		=	0,
	CHANGE_LOGIN	=	1,
	CHANGE_ICON		=	2,
	CHANGE_WAITING	=	3,
}

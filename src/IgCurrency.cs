/// <summary>
/// Currencies for prices: Money, Gems, and None as -1.
/// </summary>
public enum IgCurrency
{
	None	=	-1,
	Money	=	0,
	Gems	=	1,
}

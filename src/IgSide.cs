/// <summary>
/// The four sides, numbered clockwise from North as 0 to West as 3.
/// </summary>
public enum IgSide
{
	North	=	0,
	East	=	1,
	South	=	2,
	West	=	3,
}

/// <summary>
/// Build platforms numbered 1 to 9, with separate Retina entries for iPhone and iPad.
/// </summary>
public enum Platform
{
	iPhone			=	1,
	WebPlayer		=	2,
	iPad			=	3,
	iPhoneRetina	=	4,
	Standalone		=	5,
	Android			=	6,
	FlashPlayer		=	7,
	NaCl			=	8,
	iPadRetina		=	9,
}

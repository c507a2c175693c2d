/// <summary>
/// Modes for a localization tag: plain text, dialog variants or format variants.
/// </summary>
public enum IgLocalizationTagMode
{
	Normal		=	0,
	Dialog		=	1,
	DialogOne	=	2,
	Format		=	3,
	FormatSkill	=	4,
	FormatTable	=	5,
}

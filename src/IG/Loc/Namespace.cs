// The namespace IG.Loc, which the SOMA skirmish scripts import. The localization types that they
// use (IgLocTag, IgLocalizationTag) are in the global namespace, so nothing of theirs is here.
namespace IG.Loc
{
}

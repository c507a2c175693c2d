// Replaces the I2 localization plug-in as far as the game uses it: IgSpecialReward, IgSpeechBalloon
// and IgTutorialScript import the namespace I2 and call none of its members (the game localizes
// through its own IgLocalization), so the namespace is all there is; this type only makes it exist.
namespace I2
{
    internal static class Namespace
    {
    }
}

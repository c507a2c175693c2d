// Replaces the ootii message dispatcher as far as the game uses it: IgUnitUpgrades and
// IgUnitUpgradeHelper import the namespace com.ootii.Messages and send, listen to and receive
// nothing through it, so the namespace is all there is; this type only makes it exist.
namespace com.ootii.Messages
{
    internal static class Namespace
    {
    }
}

// Plain stand-in for the WildTangent in-game purchase plug-in as IgWildTangentMarket calls it: not
// on that platform, so the portal never processes anything, delivers no item and nothing is paid.
public static class WildTangentIGP
{
    public enum Result { NONE, USER_CANCELED }

    public static bool IsProcessing() { return false; }

    /// <summary>No item was delivered.</summary>
    public static string GetItemData() { return null; }

    public static void ConfirmPurshase() { }

    public static void DeclinePurshase() { }

    /// <summary>No portal to buy from: nothing happens.</summary>
    public static void Purchase(string itemName, string userId) { }

    public static Result GetLastPurchaseResult() { return Result.NONE; }
}

// Plain stand-in for the cloud-save sign-in plug-in (Google Play game services) as IgPrefs calls
// it: the player is never signed in, nothing is saved to or loaded from the cloud.
using System.Collections;

public static class NerdGPG
{
    public class CloudLoadResult
    {
        /// <summary>The data loaded from the cloud slot; null when none was loaded.</summary>
        public string data;
    }

    public static bool IsLoggedIn() { return false; }

    /// <summary>No player is signed in.</summary>
    public static string GetPlayerID() { return null; }

    public static void SaveToCloud(int slot, string data) { }

    /// <summary>Not signed in: ends at once with no data.</summary>
    public static IEnumerator LoadFromCloud(int slot, CloudLoadResult result)
    {
        result.data = null;
        yield break;
    }
}

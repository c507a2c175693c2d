// Plain stand-in for the expansion-file (OBB) downloader plug-in as IgStartGame, IgResources and
// IgLoadingUI call it: not running on Android, the game's data is present, so there is nothing to
// fetch and the fetch state reports success.
using System.Collections;

public static class GooglePlayDownloader
{
    public enum FetchOBBState { None, Processing, Paused, Fail, Success }

    public static FetchOBBState fetchOBBState = FetchOBBState.Success;
    public static float fetchOBBProgress = 1f;

    public static bool RunningOnAndroid() { return false; }

    /// <summary>No expansion files folder off Android.</summary>
    public static string GetExpansionFilePath() { return null; }

    public static string GetMainOBBPath(string expansionFilePath) { return null; }

    public static void RemoveOBB(bool main) { }

    /// <summary>Nothing to fetch: ends at once.</summary>
    public static IEnumerator ProcessFetchOBB()
    {
        fetchOBBState = FetchOBBState.Success;
        fetchOBBProgress = 1f;
        yield break;
    }

    public static void OnPauseFetch(bool pause) { }

    public static void PauseDownload(bool pause) { }

    public static void RetryFetchOBB() { }

    public static string GetStateString() { return fetchOBBState.ToString(); }
}

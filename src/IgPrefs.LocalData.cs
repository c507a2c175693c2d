using System;

public partial class IgPrefs {
    /// <summary>
    /// The time of the local data as last stored under storedTimeKey (in ticks, by the cloud sync).
    /// Returns false, with DateTime.MinValue, when no such time is stored.
    /// </summary>
    static bool LocalDataTimestamp(out DateTime timestamp) {
        timestamp = DateTime.MinValue;
        long ticks;
        var stored = GetString(storedTimeKey, null);
        if(String.IsNullOrEmpty(stored) || !long.TryParse(stored, out ticks)) return false;
        timestamp = new DateTime(ticks);
        return true;
    }
}

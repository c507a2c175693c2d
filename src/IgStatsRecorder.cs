using System;
using UnityEngine;

/// <summary>
/// Stand-in for the client of the game's statistics server. The player's statistics id is kept in
/// the prefs; events are not sent anywhere in this build, they are dropped. A caller waiting for an
/// event to be handed over (afterSent) is called once it has been dropped.
/// </summary>
public static class IgStatsRecorder
{
	const string uidKey = "STATS_RECORDER_UID";

	static string uid;

	public static void Init()
	{
		uid = PlayerPrefs.GetString(uidKey, string.Empty);
	}

	public static string GetUid()
	{
		if (uid == null)
			Init();
		return uid;
	}

	public static void SetUid(string newUid)
	{
		uid = newUid;
		PlayerPrefs.SetString(uidKey, newUid);
	}

	/// <summary>
	/// Starts a session; lastSessionDuration is the length of the previous one (0 if unknown).
	/// </summary>
	public static void StartSession(float lastSessionDuration)
	{
	}

	public static void EventA(string token, params string[] prms)
	{
	}

	public static void EventA(string token, string[] prms, bool immediately, Action afterSent)
	{
		if (afterSent != null)
			afterSent();
	}
}

/*
 * Collects gameplay, purchase, session and error telemetry and forwards it as events made of a
 * token plus a flat array of alternating name and value strings, mostly through
 * IgStatsRecorder.EventA. Mission, purchase and upgrade tokens are built from a mission's
 * statistics_id plus a suffix chosen from saved play history. Session length is kept in
 * PlayerPrefs between StartSession and the session-end calls. A separate marketing path gets a
 * redirect UUID through a browser round trip and stores it in IgPrefs. Install and purchase events
 * then go to IgGoogleAnalytics, skipping any whose key is already recorded as sent.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

internal static class IgStatistics
{
	static readonly string SESSION_DURATION = "SESSION_DURATION";

	/// <summary>
	/// The static constructor runs on first use of the class, so the log callback is registered
	/// before any member runs.
	/// </summary>
	static IgStatistics ()
	{
		IgApp.i.RegisterLogCallback (new Application.LogCallback (LogHandler));
	}

	/// <summary>
	/// Only asserts, errors and exceptions are reported; warnings and plain logs fall through the
	/// switch. The token is the LogType name, for example "Exception", and both texts are sent as
	/// Base64 of their UTF-8 bytes.
	/// </summary>
	public static void LogHandler (string logString, string stackTrace, LogType type)
	{
		switch (type) {
		case LogType.Assert:
		case LogType.Error:
		case LogType.Exception:
			Event (type.ToString (), "logString", ToBase64 (logString), "stackTrace", ToBase64 (stackTrace));
			break;
		}
	}
	public static string ToBase64 (string text)
	{
		var bytes = System.Text.Encoding.UTF8.GetBytes (text);
		return Convert.ToBase64String (bytes);
	}

	/// <summary>
	/// The saved duration is read before the recorder is initialised; GetFloat returns 0 when the
	/// key is absent. If both the stored uid and IgTools.CreateUid come back empty, the fallback is
	/// "unknown-" plus a UTC timestamp plus a random number from 0 to 999999.
	/// </summary>
	public static void StartSession ()
	{
		float time = PlayerPrefs.GetFloat (SESSION_DURATION);

		IgStatsRecorder.Init ();
		var uid = IgStatsRecorder.GetUid ();
		if (string.IsNullOrEmpty (uid)) {
			uid = IgTools.CreateUid ();
			if (string.IsNullOrEmpty (uid))
				uid = "unknown-" + DateTime.UtcNow.ToString ("yyyy-MM-dd HH:mm:ss.fffffff") + UnityEngine.Random.Range (0, 1000000);
			IgStatsRecorder.SetUid (uid);
		}
		IgStatsRecorder.StartSession (time);
	}

	/// <summary>
	/// Deleting the key makes the next StartSession read 0.
	/// </summary>
	public static void EndSession ()
	{
		if (IgGoogleAnalytics.isInstantiated) {
			IgGoogleAnalytics.i.EndSession ();
		}
		PlayerPrefs.DeleteKey (SESSION_DURATION);
	}
	/// <summary>
	/// Time is rounded to whole units in invariant culture, so 125.6 is sent as "126". The prefs
	/// are saved right away so the deleted key stays deleted.
	/// </summary>
	public static void FlurrySendSessionEnd (float time)
	{
		Event ("Session End", "time", time.ToString ("F0", CultureInfo.InvariantCulture));
		PlayerPrefs.DeleteKey (SESSION_DURATION);
		IgUtils.PlayerPrefsSave ();
	}

	/// <summary>
	/// The value is picked up by the next StartSession unless a session-end call deletes it first.
	/// </summary>
	public static void SaveSessionDuration (float sessionDuration)
	{
		PlayerPrefs.SetFloat (SESSION_DURATION, sessionDuration);
	}

	public static bool IsProcessing ()
	{
		return IgGoogleAnalytics.isInstantiated && IgGoogleAnalytics.i.IsProcessing ();
	}

	/// <summary>
	/// Event and EventA differ only in how the parameters are passed. In both, prms alternate names
	/// and values.
	/// </summary>
	public static void Event (string token, params string[] prms)
	{
		IgStatsRecorder.EventA (token, prms);
	}
	public static void EventA (string token, string[] prms)
	{
		IgStatsRecorder.EventA (token, prms);
	}

	/// <summary>
	/// EventBgn and EventEnd send the same token with event=begin or event=end, so the two can be
	/// paired.
	/// </summary>
	public static void EventBgn (string token)
	{
		IgStatsRecorder.EventA (token, "event", "begin");
	}

	public static void EventEnd (string token)
	{
		IgStatsRecorder.EventA (token, "event", "end");
	}

	static void SendEvent (string token, string[] prms)
	{
		IgStatsRecorder.EventA (token, prms);
	}

	/// <summary>
	/// Any value outside the four listed cases maps to "default".
	/// </summary>
	private static string MakeDifficultyString (IgMissionDifficulty difficulty)
	{
		switch (difficulty) {
		case IgMissionDifficulty.CASUAL:
			return "casual";
		case IgMissionDifficulty.EASY:
			return "easy";
		case IgMissionDifficulty.NORMAL:
			return "medium"; // don't be surprised, code 'medium' mean 'normal'
		case IgMissionDifficulty.HARD:
			return "hard";
		default:
			return "default";
		}
	}

	public enum MissionEvent
	{
		Start,
		Win,
		Lost,
		Surrender,
		Restart,
	}

	/// <summary>
	/// Always routes through the stats recorder.
	/// </summary>
	public static void MissionStartEnd (IgDatabase.Mission mission, IgMissionDifficulty difficulty, MissionEvent ev)
	{
		MissionStartEndImpl (mission, difficulty, ev, true);
	}

	/// <summary>
	/// The suffix letter depends on stored history. For Start, A means never started, B means
	/// started but never won and C means won. For Win, A means never won and C means won before.
	/// For Lost and Surrender, A means never won and B means won. Restart shares the _surrender
	/// suffix. Because these checks read saved history, the outcome depends on whether the current
	/// attempt has already been recorded when this is called.
	/// </summary>
	private static void MissionStartEndImpl (IgDatabase.Mission mission, IgMissionDifficulty difficulty, MissionEvent ev, bool in_stats_recorder)
	{
		if (mission == null)
			return;
		if (string.IsNullOrEmpty (mission.statistics_id))
			return;
		// History entries are matched by the numeric id from GetId, not by the ident string.
		uint missionId = IgStats.i.GetId (mission.ident);
		bool mission_victory = IgStats.i.common.missions.Any (e => e.mission == missionId && e.victory);
		string team = string.Empty;
		if (IgGame.isInstantiated)
			team = MakeTeamString (IgGame.i.missionParams);
		string event_end = string.Empty;
		switch (ev) {
		case MissionEvent.Start:
			if (!IgStats.i.common.missionsStarted.Any (e => e.mission == missionId)) {
				event_end = "_started_A";
			} else if (!mission_victory) {
				event_end = "_started_B";
			} else {
				event_end = "_started_C";
			}
			break;
		case MissionEvent.Win:
			if (!mission_victory) {
				event_end = "_win_A";
			} else {
				event_end = "_win_C";
			}
			break;
		case MissionEvent.Lost:
			if (!mission_victory) {
				event_end = "_lost_A";
			} else {
				event_end = "_lost_B";
			}
			break;
		case MissionEvent.Surrender:
		case MissionEvent.Restart:
			if (!mission_victory) {
				event_end = "_surrender_A";
			} else {
				event_end = "_surrender_B";
			}
			break;
		default:
			return;
		}
		if (in_stats_recorder) {
			string[] prms = { "date", IgStats.i.common.startDate, "difficulty", MakeDifficultyString (difficulty), "team", team };
			IgStatsRecorder.EventA (mission.statistics_id + event_end, prms);
		} else {
			string[] prms = { "date", IgStats.i.common.startDate, "difficulty", MakeDifficultyString (difficulty), "team", team, "player", IgGoogleAnalytics.i.playerId };
			if (IgGoogleAnalytics.isInstantiated) {
				IgGoogleAnalytics.i.Event ("Stats", mission.statistics_id + event_end, IgGoogleAnalytics.MakeLabel (prms));
			}
		}

		// A second event marks the first start or first win per difficulty. For example, a mission
		// that was started only on EASY and is now started on HARD sends mission_first_start_time,
		// with the seconds elapsed since startTime.
		string time_event = null;
		switch (ev) {
		case MissionEvent.Start:
			if (!IgStats.i.common.missionsStarted.Any (e => e.mission == missionId && e.difficulty == (int)difficulty)) {
				time_event = "mission_first_start_time";
			}
			break;
		case MissionEvent.Win:
			if (!IgStats.i.common.missions.Any (e => e.mission == missionId && e.difficulty == (int)difficulty && e.victory)) {
				time_event = "mission_first_win_time";
			}
			break;
		}

		if (time_event != null) {
			string[] prms = { "mission", mission.statistics_id, "difficulty", MakeDifficultyString (difficulty), "time", TimePeriodFromStart ().ToString () };
			if (in_stats_recorder) {
				IgStatsRecorder.EventA (time_event, prms);
			} else {
				if (IgGoogleAnalytics.isInstantiated) {
					IgGoogleAnalytics.i.Event ("Stats", time_event, IgGoogleAnalytics.MakeLabel (prms));
				}
			}
		}
	}

	/// <summary>
	/// startTime is read as DateTime ticks. The difference is rounded to whole seconds and clamped
	/// to 0 if the clock is behind it.
	/// </summary>
	private static int TimePeriodFromStart ()
	{
		int ret = Mathf.RoundToInt ((float)((DateTime.UtcNow - new DateTime (IgStats.i.common.startTime)).TotalSeconds));
		return ret > 0 ? ret : 0;
	}

	/// <summary>
	/// Returns the statistics_id of the last completed mission in pack and list order, not the most
	/// recently won one. Returns null when no completed mission has an id.
	/// </summary>
	private static string HighestLevelWon ()
	{
		string last = null;
		foreach (var mp in IgDatabase.i.GetMissionPacks()) {
			foreach (var m in mp.missions) {
				if (IgPlayerProfile.i.IsMissionComplete (m.ident) && !string.IsNullOrEmpty (m.statistics_id)) {
					last = m.statistics_id;
				}
			}
		}
		return last;
	}

	/// <summary>
	/// The plain Chest Open event is always sent. The loot-specific event also needs a won mission,
	/// loot data and a loot statistics_id. With money 50 and last mission "m3", Concatenation is
	/// "50 m3". Item is "0" when there is no item.
	/// </summary>
	public static void ChestOpen (IgGameEvent.ChestOpen chest)
	{
		Event ("Chest Open", "chest", chest.id);
		string last = HighestLevelWon ();
		if (last == null)
			return;
		var lootData = IgDatabase.i.GetLootByIndex (chest.lootId);
		if (lootData == null)
			return;
		if (string.IsNullOrEmpty (lootData.statistics_id))
			return;
		string[] prms = { "Money", chest.money.ToString (), "Item", string.IsNullOrEmpty (chest.item) ? "0" : "1_" + chest.item, "Mission", last, "Concatenation", chest.money.ToString () + " " + last };
		SendEvent (lootData.statistics_id + " chest opened", prms);
	}

	/// <summary>
	/// Only Money and Gems are mapped; any other currency returns false and the caller drops its
	/// event.
	/// </summary>
	private static bool MakePriceIds (IgCurrencyConverter.Price price, out string suffix, out string currency)
	{
		if (price.curr == IgCurrency.Money) {
			currency = "Money";
			suffix = " Money spent";
		} else if (price.curr == IgCurrency.Gems) {
			currency = "Ruby";
			suffix = " ruby spendings";
		} else {
			currency = null;
			suffix = null;
			return false;
		}
		return true;
	}

	public enum Purchase
	{
		Item,
		Ammunition,
		Character,
		Pack
	}

	/// <summary>
	/// The Item Purchase and Unit Purchase events go out before the count and price checks. The
	/// spending event prefers the running mission's statistics_id over HighestLevelWon. For
	/// example, ammunition bought with gems in mission "m3" gives the token "m3 ruby spendings_A".
	/// A count of 3 for "bomb" is sent as "3_bomb".
	/// </summary>
	public static void ItemPurchase (string id, int count, IgCurrencyConverter.Price price, Purchase type)
	{
		switch (type) {
		case Purchase.Item:
			var missionUUID = IgGame.GameUUID ();
			if (string.IsNullOrEmpty (missionUUID)) {
				Event ("Item Purchase", "item", id, "count", count.ToString ());
			} else {
				Event ("Item Purchase", "item", id, "count", count.ToString (), "mission_uuid", IgGame.GameUUID ());
			}
			break;
		case Purchase.Character:
			Event ("Unit Purchase", "unit", id);
			break;
		default:
			break;
		}

		if (count <= 0)
			return;
		string last = null;
		if (IgGame.isInstantiated && IgGame.i.missionParams != null && IgGame.i.missionParams.mission != null) {
			last = IgGame.i.missionParams.mission.statistics_id;
		} else {
			last = HighestLevelWon ();
		}
		if (last == null)
			return;
		if (!MakePriceIds (price, out string tagSuffix, out string currency))
			return;
		string[] prms = { currency, price.price.ToString (), "Item", count == 1 ? id : count + "_" + id };

		switch (type) {
		case Purchase.Item:
			break; // do not changed
		case Purchase.Ammunition:
			tagSuffix += "_A";
			break;
		case Purchase.Character:
			tagSuffix += "_C";
			break;
		case Purchase.Pack:
			tagSuffix += "_D";
			break;
		default:
			return;
		}

		SendEvent (last + tagSuffix, prms);
	}

	/// <summary>
	/// Upgrades use the _B suffix on the currency tag, alongside _A, _C and _D in ItemPurchase.
	/// </summary>
	public static void UpgradeUnit (string unit, string id, int level, int cap, IgCurrencyConverter.Price price)
	{
		string last = HighestLevelWon ();
		if (last == null)
			return;
		if (!MakePriceIds (price, out string tagSuffix, out string currency))
			return;
		tagSuffix += "_B";
		string[] prms = { currency, price.price.ToString (), "unit", unit, "id", id, "level", level.ToString (), "cap", cap.ToString () };
		SendEvent (last + tagSuffix, prms);
	}

	public static void ItemUse (string id)
	{
		string mission = IgGame.i.missionParams.mission != null ? IgGame.i.missionParams.mission.ident : string.Empty;
		Event ("Item Use", "item", id, "mission", mission, "mission_uuid", IgGame.GameUUID ());
	}

	/// <summary>
	/// Always sends exactly ten slots named Item 1 to Item 10. With 3 items used, Item 4 to Item 10
	/// are "0". Entries beyond the tenth are not sent.
	/// </summary>
	public static void MissionUsedItems (IgDatabase.Mission mission)
	{
		if (mission == null)
			return;
		if (string.IsNullOrEmpty (mission.statistics_id))
			return;
		IgStats.ItemUsedEntry[] items = IgStats.i.mission.itemsUsed;
		if (items != null && items.Length > 0) {
			string[] prms = new string[10 * 2];
			for (int i = 0; i < 10; ++i) {
				prms[i * 2] = string.Format ("Item {0}", i + 1);
				prms[i * 2 + 1] = i < items.Length ? IgStats.i.GetIdString (items[i].id) : "0";
			}
			SendEvent (mission.statistics_id + " Item used", prms);
		}
	}

	/// <summary>
	/// An event is sent only when specialReward is set.
	/// </summary>
	public static void MissionEnd (IgDatabase.Mission mission, IgMissionDifficulty difficulty, int lootMoney, bool specialReward)
	{
		if (mission == null)
			return;
		if (string.IsNullOrEmpty (mission.statistics_id))
			return;
		if (specialReward) {
			string[] prms = { "date", IgStats.i.common.startDate, "mission", mission.statistics_id, "difficulty", MakeDifficultyString (difficulty) };
			SendEvent ("Coins win", prms);
		}
	}

	public static void PlayTutorial (bool first)
	{
		string[] prms = { "date", IgStats.i.common.startDate, "first", first ? "YES" : "NO" };
		IgStatsRecorder.EventA ("T_Yes", prms);
	}

	/// <summary>
	/// start is YES when the mission has no statistics id (null or empty), and mission is then sent
	/// as an empty string.
	/// </summary>
	public static void SkipTutorial (IgDatabase.Mission mission)
	{
		string missionId = null;
		if (mission != null)
			missionId = mission.statistics_id;
		string[] prms = { "date", IgStats.i.common.startDate, "start", string.IsNullOrEmpty (missionId) ? "YES" : "NO", "mission", missionId == null ? string.Empty : missionId };
		SendEvent ("T_Miss", prms);
	}

	/// <summary>
	/// The completion event is always sent. The currency event needs a positive price in Money or
	/// Gems and uses a token such as "Ruby by challenge".
	/// </summary>
	public static void ChallengeComplete (string id, IgCurrencyConverter.Price price)
	{
		Event ("Challenge Complete", "challenge", id, "mission_uuid", IgGame.GameUUID ());
		if (price.price <= 0)
			return;
		if (!MakePriceIds (price, out string tagSuffix, out string currency))
			return;
		string[] prms = { "date", IgStats.i.common.startDate, currency, price.price.ToString () };
		SendEvent (currency + " by challenge", prms);
	}

	public static void ItemPurchaseByRecipe (string item, int count)
	{
		string last = HighestLevelWon ();
		if (last == null)
			return;
		string[] prms = { "Item", count.ToString () + "_" + item, "Mission", last };
		SendEvent ("Recipe item", prms);
	}

	/// <summary>
	/// time uses the current culture's default DateTime format.
	/// </summary>
	public static void EnergyEvent (bool buy, IgDatabase.Mission mission)
	{
		string missionId = string.Empty;
		if (mission != null && !string.IsNullOrEmpty (mission.statistics_id)) {
			missionId = mission.statistics_id;
		}
		string[] prms = { "time", System.DateTime.UtcNow.ToString (), "mission", missionId };
		string evName = buy ? "Buy energy" : "Null energy";
		IgStatsRecorder.EventA (evName, prms);
	}

	/// <summary>
	/// Takes the first three team members that have a non-empty statId, in team order, and sorts
	/// only the filled slots. For example, team [null, "b", "a"] gives ["a", "b", ""].
	/// </summary>
	public static string[] MakeTeamArray (IgMissionParameters missionParams)
	{
		string[] names = { string.Empty, string.Empty, string.Empty };
		if (missionParams == null)
			return names;
		int i = 0;
		for (int x = 0; x < missionParams.team.Length && i < names.Length; ++x) {
			var t = missionParams.team [x];
			if (t != null && !string.IsNullOrEmpty (t.statId)) {
				names [i++] = t.statId;
			}
		}
		Array.Sort (names, 0, i);
		return names;
	}

	/// <summary>
	/// Joins the non-empty names with commas, for example "a,b".
	/// </summary>
	public static string MakeTeamString (IgMissionParameters missionParams)
	{
		string[] names = MakeTeamArray (missionParams);
		string str = string.Empty;
		foreach (var s in names) {
			if (string.IsNullOrEmpty (s))
				continue;
			if (str.Length > 0)
				str += ",";
			str += s;
		}
		return str;
	}

	/// <summary>
	/// Cached redirect UUID. A value starting with notGetRedirectUUIDPrefix is a placeholder that
	/// has not been fetched yet.
	/// </summary>
	static string redirectUUID = null;
	static readonly string redirectUUIDKey = "REDIRECT_UUID";
	static readonly string marketingStatisticsKey = "MARKETING_STATISTICS_KEY";
	static readonly string getRedirectUUIDURL = "http://t1.redirect.example/RedirectUUID/getuuid.html";

	static readonly string notGetRedirectUUIDPrefix = "notget-";
	/// <summary>
	/// While the cache is empty, every call re-reads IgPrefs.
	/// </summary>
	public static string GetRedirectUUID ()
	{
		if (string.IsNullOrEmpty (redirectUUID))
			redirectUUID = IgPrefs.GetString (redirectUUIDKey, string.Empty);
		return redirectUUID;
	}
	/// <summary>
	/// Placeholders count as missing, but "unknown-" values set by RequestRedirectUUID count as
	/// present.
	/// </summary>
	private static bool HaveRedirectUUID ()
	{
		var uuid = GetRedirectUUID ();
		return !string.IsNullOrEmpty (uuid) && !uuid.StartsWith (notGetRedirectUUIDPrefix);
	}

	public static void ResetMarketingKeys ()
	{
		IgPrefs.SetString (redirectUUIDKey, string.Empty);
		IgPrefs.SetString (marketingStatisticsKey, string.Empty);
	}

	/// <summary>
	/// A stored real value ends the coroutine at once; a stored placeholder or no value leads to a
	/// fetch. When offline, the placeholder is stored so a later run retries. Otherwise the URL is
	/// opened and the coroutine waits until the app resumes, then takes the text after "uuid=" from
	/// the last opened URL. For example, "...?uuid=abc" gives "abc". If no uuid is found, the
	/// placeholder is stored again and a later run retries.
	/// </summary>
	public static IEnumerator RequestRedirectUUID ()
	{
		redirectUUID = IgPrefs.GetString (redirectUUIDKey, null);
		if (!string.IsNullOrEmpty (redirectUUID)) {
			if (!redirectUUID.StartsWith (notGetRedirectUUIDPrefix))
				yield break;
		} else {
			redirectUUID = notGetRedirectUUIDPrefix + IgUtils.MakeUUID ();
		}
		if (Application.internetReachability == NetworkReachability.NotReachable) {
			IgPrefs.SetString (redirectUUIDKey, redirectUUID);
			yield break;
		}

		// waitFocus is cleared only when onPause reports false, that is when the app resumes. The
		// loop yields one frame at a time until then.
		bool waitFocus = true;
		Action<bool> onPause = p => {
			if (!p) {
				waitFocus = false;
			}
		};
		IgApp.i.onPause += onPause;
		string redirectURI = IgAppSettings.GetSettingsString ("redirectId") + "://process/";
		string url = getRedirectUUIDURL + "?redirect=" + redirectURI;
		string resultURL = null;
		resultURL = IgUtils.lastOpenURL;
		// A URL already holding "uuid=" is used directly and no browser is opened.
		if (resultURL == null || resultURL.IndexOf ("uuid=") < 0) {
			resultURL = null;
		}
		if (resultURL == null) {
			Util.OpenURL (url);
			while (waitFocus)
				yield return null;
			resultURL = IgUtils.lastOpenURL;
		}
		// The handler is removed before parsing so it does not outlive this coroutine.
		IgApp.i.onPause -= onPause;
		int codeOffset = resultURL != null ? resultURL.IndexOf ("uuid=") : -1;
		if (codeOffset > 0) {
			redirectUUID = resultURL.Substring (codeOffset + 5);
		}
		if (string.IsNullOrEmpty (redirectUUID) || redirectUUID == "undefined") {
			redirectUUID = "unknown-" + IgUtils.MakeUUID ();
		}
		IgPrefs.SetString (redirectUUIDKey, redirectUUID);
	}

	/// <summary>
	/// Keys are kept as one comma-separated string and each entry is compared for an exact match.
	/// </summary>
	public static bool CheckMarketingStatisticsKey (string key)
	{
		string value = IgPrefs.GetString (marketingStatisticsKey, string.Empty);
		if (value == null) {
			value = string.Empty;
		}
		string[] values = value.Split (new char[] { ',' });
		foreach (string v in values) {
			if (v == key) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The key is appended after a comma, so the first addition to an empty value gives ",install".
	/// The leading empty entry never matches a non-empty key.
	/// </summary>
	public static void SetMarketingStatisticsKey (string key)
	{
		string value = IgPrefs.GetString (marketingStatisticsKey, string.Empty);
		if (value == null) {
			value = string.Empty;
		}
		string[] values = value.Split (new char[] { ',' });
		foreach (string v in values) {
			if (v == key) {
				return;
			}
		}
		value = value + "," + key;
		IgPrefs.SetString (marketingStatisticsKey, value);
	}

	/// <summary>
	/// The conversion report is sent every time. The analytics event needs a fetched UUID and an
	/// unrecorded key. The key is saved only when the send callback reports success, so a failed
	/// send is tried again on the next call.
	/// </summary>
	public static void SendInstallEvent ()
	{
		IgConversionReport.Report ("install");

		if (!HaveRedirectUUID ())
			return;

		string key = "install";
		if (CheckMarketingStatisticsKey (key))
			return;
		IgGoogleAnalytics.i.StartSession ();
		IgGoogleAnalytics.i.Event ("install", "none", GetRedirectUUID (), 0, sent => { if (sent) SetMarketingStatisticsKey (key); });
	}

	/// <summary>
	/// buy_first is sent until its key is recorded; after that every purchase sends buy_next.
	/// </summary>
	public static void SendBuyEvent (string item)
	{
		IgConversionReport.Report (item);

		if (!HaveRedirectUUID ())
			return;

		string key = "buy_first";
		bool need_send_buy_first = !CheckMarketingStatisticsKey (key);
		IgGoogleAnalytics.i.StartSession ();
		if (need_send_buy_first) {
			IgGoogleAnalytics.i.Event ("buy_first", item, GetRedirectUUID (), 0, sent => { if (sent) SetMarketingStatisticsKey (key); });
		} else {
			IgGoogleAnalytics.i.Event ("buy_next", item, GetRedirectUUID (), 0);
		}
	}

	private static string appSignString;

	/// <summary>
	/// Format is revision:saveVersion:build, cut to at most 255 characters.
	/// </summary>
	public static void CreateAppSign ()
	{
		appSignString = IgUpdater.GetAppRevision ().ToString () + ":"
		                + IgUpdater.GetSaveGameVersion () + ":"
		                + IgApp.buildString;
		int maxlength = 255;
		if (appSignString.Length > maxlength) {
			appSignString = appSignString.Substring (0, maxlength);
		}
	}

	/// <summary>
	/// Built lazily on first read and then cached.
	/// </summary>
	public static string appSign {
		get {
			if (appSignString == null)
				CreateAppSign ();
			return appSignString;
		}
	}

	/// <summary>
	/// The extra flag and the callback are handed to IgStatsRecorder.EventA unchanged.
	/// </summary>
	public static void ReportCheat (Action afterSentAction)
	{
		IgStatsRecorder.EventA ("Cheater", new string[] { "cheat", "true" }, true, afterSentAction);
	}
}

using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// One achievement: its place in the achievements list (idx), id and the progress it needs.
/// </summary>
public class IgAchievementInfo
{
	public int idx;
	public string id;
	public int condition;

	public IgLocalizationTag name
	{
		get { return new IgLocalizationTag("NAME_ACHIEVEMENT_" + id.ToUpper()); }
	}

	public IgLocalizationTag description
	{
		get { return new IgLocalizationTag("DESC_ACHIEVEMENT_" + id.ToUpper()); }
	}
}

/// <summary>
/// The achievements. Their definitions come from the data file AchievementsFile: a list of entries
/// with an id, a type (the name of a code in IgChallenges, as for challenges) and a condition.
/// During a mission every game event goes to the codes of the achievements not yet won; the
/// progress they report adds up over all missions (IgChallengeCode.Fail and Reset start it again)
/// and the achievement is won when it reaches the condition. A won achievement is announced
/// (onAchievement) and stays unshown until SetShown. The progress is saved in the prefs under
/// PREFS_KEY.
/// </summary>
public class IgAchievementsManager : IgSingletonClassic<IgAchievementsManager>
{
	public static readonly string PREFS_KEY = "ACHIEVEMENTS MOBILE 2.0";
	public const string AchievementsFile = "Data/Achievements";

	[SaveGameSerialize]
	public class Entry
	{
		public string id;
		public int progress;
		public bool complete;
		public bool shown;
	}

	[SaveGameSerialize]
	public class Data
	{
		public List<Entry> entries = new List<Entry>();
	}

	public event Action<IgAchievementInfo> onAchievement;

	readonly List<IgAchievementInfo> achievements = new List<IgAchievementInfo>();
	readonly Dictionary<string, Type> codeTypes = new Dictionary<string, Type>();
	readonly Dictionary<string, IgChallengeCode> codes = new Dictionary<string, IgChallengeCode>();
	Data data = new Data();

	public IgAchievementsManager()
	{
		LoadDefinitions();
		Load();
	}

	void LoadDefinitions()
	{
		string text = IgSingletonClassic<IgUpdater>.i.LoadTextResource(AchievementsFile, null);
		var list = MiniJSON.jsonDecode(text) as IList;
		if (list == null)
			return;
		foreach (object item in list)
		{
			var desc = item as Hashtable;
			if (desc == null)
				continue;
			string typeName = ((string)desc["type"]).ToUpper();
			Type type = typeof(IgChallenges).GetNestedType(typeName);
			if (type == null || !type.IsSubclassOf(typeof(IgChallengeCode)))
				throw new IgChallengeException(typeName);
			var info = new IgAchievementInfo
			{
				idx = achievements.Count,
				id = desc["id"].ToString(),
				condition = Math.Max(1, IgUtils.ParseInt(desc["condition"].ToString())),
			};
			achievements.Add(info);
			codeTypes[info.id] = type;
		}
	}

	Entry GetEntry(string id, Data from)
	{
		Entry entry = from.entries.Find(x => x.id == id);
		if (entry == null)
		{
			entry = new Entry { id = id };
			from.entries.Add(entry);
		}
		return entry;
	}

	public void Save()
	{
		IgSingletonMonoBehaviourAuto<IgPrefs>.i.Save(PREFS_KEY, data);
	}

	bool Load()
	{
		var tmp = new Data();
		if (!IgSingletonMonoBehaviourAuto<IgPrefs>.i.Load(PREFS_KEY, tmp))
			return false;
		data = tmp;
		return true;
	}

	/// <summary>
	/// Joins the saved achievements (as restored from the cloud) with the ones of this run: the
	/// larger progress and every won or shown flag are kept.
	/// </summary>
	public void Merge()
	{
		Data current = data;
		if (!Load())
			return;
		foreach (Entry e in current.entries)
		{
			Entry saved = GetEntry(e.id, data);
			saved.progress = Math.Max(saved.progress, e.progress);
			saved.complete |= e.complete;
			saved.shown |= e.shown;
		}
	}

	/// <summary>
	/// Calls action for each won achievement that has not been shown yet.
	/// </summary>
	public void ForeachUnshown(Action<IgAchievementInfo> action)
	{
		foreach (IgAchievementInfo info in achievements)
		{
			Entry entry = data.entries.Find(x => x.id == info.id);
			if (entry != null && entry.complete && !entry.shown)
				action(info);
		}
	}

	/// <summary>
	/// Calls action for each achievement, in the order of the definitions, with whether it is won.
	/// </summary>
	public void ForeachAchievement(Action<IgAchievementInfo, bool> action)
	{
		foreach (IgAchievementInfo info in achievements)
		{
			Entry entry = data.entries.Find(x => x.id == info.id);
			action(info, entry != null && entry.complete);
		}
	}

	public void SetShown(int idx)
	{
		if (idx < 0 || idx >= achievements.Count)
			return;
		GetEntry(achievements[idx].id, data).shown = true;
	}

	public void OnStartMission()
	{
		codes.Clear();
		foreach (IgAchievementInfo info in achievements)
		{
			if (!GetEntry(info.id, data).complete)
				codes[info.id] = Activator.CreateInstance(codeTypes[info.id]) as IgChallengeCode;
		}
		IgGameEvent.AddHandler(OnDispatchGameEvent);
	}

	public void OnEndMission()
	{
		IgGameEvent.RmHandler(OnDispatchGameEvent);
		codes.Clear();
	}

	void OnDispatchGameEvent(IgGameEvent e)
	{
		foreach (IgAchievementInfo info in achievements)
		{
			IgChallengeCode code;
			if (!codes.TryGetValue(info.id, out code))
				continue;
			int result = IgGameEvent.Dispatch<int>(code, e);
			if (result == 0)
				continue;
			Entry entry = GetEntry(info.id, data);
			if (result == IgChallengeCode.Fail || result == IgChallengeCode.Reset)
			{
				entry.progress = 0;
				continue;
			}
			entry.progress += result;
			if (entry.progress < info.condition)
				continue;
			entry.complete = true;
			codes.Remove(info.id);
			if (onAchievement != null)
				onAchievement(info);
		}
	}
}

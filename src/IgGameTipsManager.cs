using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Picks the tips of the loading screen. The tips come from the data file TipsFile: a list of
/// entries with the tip's text tag (id), its type (Small, Big or Items), an icon, the moments it
/// belongs to ("when": START, CONT, EXIT, DEFEAT, SURRENDER) and, optionally, the missions and the
/// units it is about (it is then shown only for those missions, and only with one of those units
/// in the team). The moments are bit flags: leaving a mission after a defeat asks for EXIT | DEFEAT
/// and gets the tips of either.
/// </summary>
public class IgGameTipsManager : IgSingletonClassic<IgGameTipsManager>
{
	public const int START = 1 << 0;
	public const int CONT = 1 << 1;
	public const int EXIT = 1 << 2;
	public const int DEFEAT = 1 << 3;
	public const int SURRENDER = 1 << 4;

	public const string TipsFile = "Data/GameTips";

	class Tip
	{
		public IgGameTips tips;
		public int when;
		public string[] missions;
		public string[] units;
	}

	readonly List<Tip> tips = new List<Tip>();

	public IgGameTipsManager()
	{
		string text = IgSingletonClassic<IgUpdater>.i.LoadTextResource(TipsFile, null);
		var list = MiniJSON.jsonDecode(text) as IList;
		if (list == null)
			return;
		foreach (object item in list)
		{
			var desc = item as Hashtable;
			if (desc == null)
				continue;
			var tip = new Tip();
			tip.tips = new IgGameTips
			{
				id = new IgLocalizationTag((string)desc["id"]),
				type = desc["type"] != null ? (IgGameTips.Type)Enum.Parse(typeof(IgGameTips.Type), (string)desc["type"], true) : IgGameTips.Type.Small,
				icon = desc["icon"] as string,
			};
			foreach (string moment in Strings(desc["when"]))
				tip.when |= (int)typeof(IgGameTipsManager).GetField(moment.ToUpper()).GetValue(null);
			tip.missions = Strings(desc["missions"]);
			tip.units = Strings(desc["units"]);
			tips.Add(tip);
		}
	}

	static string[] Strings(object value)
	{
		var list = value as IList;
		if (list == null)
			return value is string ? new string[] { (string)value } : new string[0];
		var result = new string[list.Count];
		for (int n = 0; n < list.Count; ++n)
			result[n] = list[n].ToString();
		return result;
	}

	/// <summary>
	/// The tips for the moment(s) in when, for this mission and team, that are available now.
	/// </summary>
	public IgGameTips[] SelectTips(IgDatabase.Mission mission, IgMissionDifficulty difficulty, int when, IgUnitDesc[] team)
	{
		var result = new List<IgGameTips>();
		foreach (Tip tip in tips)
		{
			if ((tip.when & when) == 0)
				continue;
			if (tip.missions.Length > 0 && (mission == null || Array.IndexOf(tip.missions, mission.ident) < 0))
				continue;
			if (tip.units.Length > 0 && (team == null || !Array.Exists(team, x => x != null && Array.IndexOf(tip.units, x.statId) >= 0)))
				continue;
			if (tip.tips.isAvailable != null && !tip.tips.isAvailable())
				continue;
			result.Add(tip.tips);
		}
		return result.ToArray();
	}

	/// <summary>
	/// Icons of the special skills of the player's team, at most count of them.
	/// </summary>
	public IEnumerable<string> SelectSkillIcons(int count)
	{
		var icons = new List<string>();
		foreach (string statId in IgSingletonClassic<IgPlayerProfile>.i.team)
		{
			IgDatabase.Stat stat = string.IsNullOrEmpty(statId) ? null : IgSingletonClassic<IgDatabase>.i.GetStatById(statId);
			if (stat == null)
				continue;
			foreach (IgDatabase.Skill skill in new IgDatabase.Skill[] { stat.secondary_skill_a, stat.secondary_skill_b })
			{
				if (skill != null && icons.Count < count && !icons.Contains(skill.id))
					icons.Add(skill.id);
			}
		}
		return icons;
	}
}

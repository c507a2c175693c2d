using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The player's statistics, kept from the game events: the missions started and finished (by
/// difficulty), the chests opened and lost, the skills and items each unit type used, and the
/// current mission (its time, turns and the items used). The lasting part (common) is saved in the
/// prefs under PREFS_KEY; the mission part is saved with the running mission. Events that change
/// them are also reported through IgStatistics. Nothing is counted while IgGame blocks statistics
/// (the tutorial does).
/// </summary>
[SaveGameSerialize]
public class IgStats : IgSingletonClassic<IgStats>
{
	public static readonly string PREFS_KEY = "STATS MOBILE 2.0";

	/// <summary>
	/// Number of items kept per chest in the list of its last rolled items.
	/// </summary>
	const int lastChestItemsCount = 3;

	public enum MissionMode
	{
		Normal,
		SkirmishRound,
		SkirmishEndless,
		SkirmishOther,
	}

	[SaveGameSerialize]
	public class ItemUsedEntry
	{
		public uint id;
		public int count;
	}

	/// <summary>
	/// A mission played at a difficulty; victory once it has been won at it.
	/// </summary>
	[SaveGameSerialize]
	public class MissionEntry
	{
		public uint mission;
		public int difficulty;
		public bool victory;
	}

	[SaveGameSerialize]
	public class ChestEntry
	{
		public uint id;
		public int opened;
		public int lost;
		/// <summary>
		/// The items the last openings gave, newest first.
		/// </summary>
		public string[] lastItems = new string[0];
	}

	/// <summary>
	/// How often a unit type (owner) used a skill or item (id).
	/// </summary>
	[SaveGameSerialize]
	public class SkillUsedEntry
	{
		public uint id;
		public uint owner;
		public int count;
	}

	[SaveGameSerialize]
	public class Common
	{
		/// <summary>
		/// When the statistics were started (UTC), as a date text and in ticks.
		/// </summary>
		public string startDate;
		public long startTime;
		/// <summary>
		/// The names behind the ids: id n is ids[n - 1]; 0 names nothing.
		/// </summary>
		public List<string> ids = new List<string>();
		public List<MissionEntry> missionsStarted = new List<MissionEntry>();
		public List<MissionEntry> missions = new List<MissionEntry>();
		public List<ChestEntry> chests = new List<ChestEntry>();
		public List<SkillUsedEntry> skillsUsed = new List<SkillUsedEntry>();
	}

	[SaveGameSerialize]
	public class Mission
	{
		public uint mission;
		public int difficulty;
		public MissionMode mode;
		/// <summary>
		/// Seconds of game time played.
		/// </summary>
		public float time;
		public int turns;
		public ItemUsedEntry[] itemsUsed = new ItemUsedEntry[0];
	}

	[DoNotSerialize]
	public Common common;

	public Mission mission = new Mission();

	[DoNotSerialize]
	float lastTime;

	public IgStats()
	{
		if (!Load())
		{
			common = new Common();
			DateTime now = DateTime.UtcNow;
			common.startDate = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			common.startTime = now.Ticks;
		}
		IgGameEvent.AddHandler(OnDispatchGameEvent);
	}

	public void Save()
	{
		IgSingletonMonoBehaviourAuto<IgPrefs>.i.Save(PREFS_KEY, common);
	}

	public bool Load()
	{
		var tmp = new Common();
		if (!IgSingletonMonoBehaviourAuto<IgPrefs>.i.Load(PREFS_KEY, tmp))
			return false;
		common = tmp;
		return true;
	}

	#region ids

	public uint GetId(string name)
	{
		if (name == null)
			return 0;
		int index = common.ids.IndexOf(name);
		if (index < 0)
		{
			common.ids.Add(name);
			index = common.ids.Count - 1;
		}
		return (uint)(index + 1);
	}

	/// <summary>
	/// The id of name, or 0 if it has none yet.
	/// </summary>
	uint FindId(string name)
	{
		return name != null ? (uint)(common.ids.IndexOf(name) + 1) : 0;
	}

	public string GetIdString(uint id)
	{
		return id > 0 && id <= common.ids.Count ? common.ids[(int)id - 1] : string.Empty;
	}

	#endregion

	#region mission

	public void OnStartMission()
	{
		mission = new Mission();
		lastTime = Time.time;
	}

	public void OnStartTurn()
	{
		UpdateTime();
		mission.turns++;
	}

	/// <summary>
	/// After a saved mission was loaded: its statistics came back with it, the clock goes on from
	/// now.
	/// </summary>
	public void OnDeserialized(IgMissionParameters missionParams)
	{
		if (mission == null)
			mission = new Mission();
		if (missionParams != null && missionParams.mission != null)
		{
			mission.mission = GetId(missionParams.mission.ident);
			mission.difficulty = (int)missionParams.difficulty;
		}
		lastTime = Time.time;
	}

	void UpdateTime()
	{
		float now = Time.time;
		if (now > lastTime)
			mission.time += now - lastTime;
		lastTime = now;
	}

	#endregion

	#region queries

	ChestEntry FindChest(string id, bool create)
	{
		uint chestId = create ? GetId(id) : FindId(id);
		if (chestId == 0)
			return null;
		ChestEntry entry = common.chests.Find(x => x.id == chestId);
		if (entry == null && create)
		{
			entry = new ChestEntry { id = chestId };
			common.chests.Add(entry);
		}
		return entry;
	}

	public int GetOpenChestCount(string lootId)
	{
		ChestEntry entry = FindChest(lootId, false);
		return entry != null ? entry.opened : 0;
	}

	public int GetLostChestCount(string chestId)
	{
		ChestEntry entry = FindChest(chestId, false);
		return entry != null ? entry.lost : 0;
	}

	public int GetAllOpenChestCount()
	{
		int count = 0;
		foreach (ChestEntry entry in common.chests)
			count += entry.opened;
		return count;
	}

	public int GetAllLostChestCount()
	{
		int count = 0;
		foreach (ChestEntry entry in common.chests)
			count += entry.lost;
		return count;
	}

	/// <summary>
	/// The items the last openings of this chest gave, newest first (an empty entry for none).
	/// </summary>
	public string[] GetLastItemsFromChest(string lootId)
	{
		ChestEntry entry = FindChest(lootId, false);
		return entry != null ? entry.lastItems : new string[0];
	}

	public int GetSkillUsedCount(string id, string ownerStatId)
	{
		uint skill = FindId(id);
		uint owner = FindId(ownerStatId);
		SkillUsedEntry entry = common.skillsUsed.Find(x => x.id == skill && x.owner == owner);
		return skill != 0 && owner != 0 && entry != null ? entry.count : 0;
	}

	#endregion

	#region game events

	void OnDispatchGameEvent(IgGameEvent e)
	{
		if (IgGame.isStatisticsBlocked)
			return;
		IgGameEvent.Dispatch(this, e);
	}

	public void OnGameEvent(IgGameEvent.MissionStart e)
	{
		if (e.mission == null)
			return;
		// Reported before it is recorded: the report tells a first start from a later one.
		IgStatistics.MissionStartEnd(e.mission, e.difficulty, IgStatistics.MissionEvent.Start);
		mission.mission = GetId(e.mission.ident);
		mission.difficulty = (int)e.difficulty;
		if (!common.missionsStarted.Exists(x => x.mission == mission.mission && x.difficulty == mission.difficulty))
			common.missionsStarted.Add(new MissionEntry { mission = mission.mission, difficulty = mission.difficulty });
	}

	public void OnGameEvent(IgGameEvent.MissionEnd e)
	{
		UpdateTime();
		mission.mode = e.mode;
		if (e.mission == null)
			return;
		IgStatistics.MissionUsedItems(e.mission);
		IgStatistics.MissionEvent ev;
		if (e.restart)
			ev = IgStatistics.MissionEvent.Restart;
		else if (e.surrender)
			ev = IgStatistics.MissionEvent.Surrender;
		else if (e.victory)
			ev = IgStatistics.MissionEvent.Win;
		else
			ev = IgStatistics.MissionEvent.Lost;
		// Reported before it is recorded: the report tells a first win from a later one.
		IgStatistics.MissionStartEnd(e.mission, e.difficulty, ev);
		uint id = GetId(e.mission.ident);
		int difficulty = (int)e.difficulty;
		MissionEntry entry = common.missions.Find(x => x.mission == id && x.difficulty == difficulty);
		if (entry == null)
		{
			entry = new MissionEntry { mission = id, difficulty = difficulty };
			common.missions.Add(entry);
		}
		entry.victory |= e.victory;
	}

	public void OnGameEvent(IgGameEvent.ChestOpen e)
	{
		IgStatistics.ChestOpen(e);
		ChestEntry entry = FindChest(e.lootId, true);
		entry.opened++;
		string[] items = new string[Math.Min(entry.lastItems.Length + 1, lastChestItemsCount)];
		items[0] = e.item ?? string.Empty;
		Array.Copy(entry.lastItems, 0, items, 1, items.Length - 1);
		entry.lastItems = items;
	}

	public void OnGameEvent(IgGameEvent.ChestLoss e)
	{
		FindChest(e.id, true).lost++;
	}

	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		if (e.skill == null || e.owner == null)
			return;
		uint skill = GetId(e.skill.id);
		uint owner = GetId(e.owner.statId);
		SkillUsedEntry entry = common.skillsUsed.Find(x => x.id == skill && x.owner == owner);
		if (entry == null)
		{
			entry = new SkillUsedEntry { id = skill, owner = owner };
			common.skillsUsed.Add(entry);
		}
		entry.count++;
	}

	public void OnGameEvent(IgGameEvent.ItemUse e)
	{
		if (e.item == null)
			return;
		IgStatistics.ItemUse(e.item.id);
		uint id = GetId(e.item.id);
		ItemUsedEntry entry = Array.Find(mission.itemsUsed, x => x.id == id);
		if (entry == null)
		{
			entry = new ItemUsedEntry { id = id };
			IgUtils.ArrayAppend(ref mission.itemsUsed, entry);
		}
		entry.count++;
	}

	public void OnGameEvent(IgGameEvent.ItemPurchase e)
	{
		if (e.from == IgGameEvent.ItemPurchase.From.Recipe)
			IgStatistics.ItemPurchaseByRecipe(e.item, e.count);
		else
			IgStatistics.ItemPurchase(e.item, e.count, e.price, IgStatistics.Purchase.Item);
	}

	public void OnGameEvent(IgGameEvent.UnitPurchase e)
	{
		IgStatistics.ItemPurchase(e.unit, 1, e.price, IgStatistics.Purchase.Character);
	}

	public void OnGameEvent(IgGameEvent.AmmoPurchase e)
	{
		IgStatistics.ItemPurchase(e.id, 1, e.price, IgStatistics.Purchase.Ammunition);
	}

	#endregion
}

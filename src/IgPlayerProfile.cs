/*
 * Holds the player's persistent game state: currency, shop items and their new/seen flags, units,
 * loot, missions, mission packs, challenges, hints and social-login prefs. All of it lives in one
 * serializable Data object, whose switchable part is split into a main profile and a temporary
 * tutorial profile. Every mutator ends in Modified, which bumps a modification tag, refreshes an
 * MD5 checksum over the main money, gems, timestamp and shop items, and raises a flag that the
 * periodic Pulse turns into a single onModify event. Save writes Data to IgPrefs only when the tag
 * differs from the one recorded at the last save or load, unless forced. Load and LoadBinary
 * replace Data wholesale and then run OnGameUpdate, which applies the hash check and the
 * migrations.
 */
using UnityEngine;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using Serialization;

[SaveGameSerialize]
public class IgPlayerProfile : IgSingletonClassic<IgPlayerProfile>, IgModTagged {
	/// <summary>
	/// Number of loot slots each SwitchableData allocates, and the minimum array length IsFullLoot
	/// needs before it can report full.
	/// </summary>
	static public readonly int LOOT_CAP = 3;
	/// <summary>
	/// Length of the team array in Data and of the array MakeTeamDesc returns, so MakeTeamDesc
	/// expects at most this many stat ids.
	/// </summary>
	static public readonly int MAX_TEAM_SIZE = 3;
	/// <summary>
	/// Slot count InitCurrentChallenges allocates and CleanupCurrentChallenges resizes back to;
	/// currentChallengesCount reports this value once challenges are initialized.
	/// </summary>
	static public readonly int CURRENT_CHALLENGES_NUM = 3;
	/// <summary>
	/// While false, UnitInfo.isDead always reads false and Pulse skips its resurrection loop, so
	/// deadTill values written by SetUnitDead have no visible effect.
	/// </summary>
	static public readonly bool isResurrectionEnabled = false;

	/// <summary>
	/// A single AddMoney grant above this triggers ReportCheat with fatality set; smaller grants
	/// are not checked.
	/// </summary>
	static private readonly int maxAddMoney = 300000;
	/// <summary>
	/// Same rule for AddGems: one grant above this triggers ReportCheat with fatality set.
	/// </summary>
	static private readonly int maxAddGems = 100;

	/// <summary>
	/// IgPrefs key used by both Save and Load, so changing it leaves existing saves unread.
	/// </summary>
	public static readonly string PREFS_KEY = "PROFILE MOBILE 2.0";
	/// <summary>
	/// PlayerPrefs key, separate from the profile data; any non-empty value makes WasCheatReported
	/// true, so only the first ReportCheat call sends a report to IgStatistics.
	/// </summary>
	static private readonly string statisticsReportedKey = "statisticsReported";
	//
	private Data data;
	/// <summary>
	/// Selects which SwitchableData sdata returns, and makes the money and gems getters add the
	/// tutorial balance to the main one.
	/// </summary>
	private bool isTutorialMode = false;
	/// <summary>
	/// Set by Modified, by loads and by mode switches; Pulse raises onModify once and clears it, so
	/// many changes between pulses produce a single event.
	/// </summary>
	private bool callOnModify = false;

	/// <summary>
	/// Construction order matters: load first, then record bundleVersionAtStart, with -1 meaning
	/// nothing was loaded. First-run setup comes next, then the IgApp hooks are registered.
	/// </summary>
	public IgPlayerProfile() {
		data = new Data();
		// On success Load has already swapped in the loaded Data and run OnGameUpdate; on failure
		// data keeps the fresh instance created just above, whose firstTime is true.
		if(Load())
			bundleVersionAtStart = data.GetBundleVersion();
		else
			bundleVersionAtStart = -1;

		// firstTime is serialized, so this block runs when no save exists and also for a loaded
		// save that still has the flag set.
		if(data.firstTime) {
			// The hash is refreshed before InitInventory so that the AnticheatHashChecker wrapped
			// around SetMoney and SetGems finds a hash that matches the current data and does not
			// report a cheat.
			data.UpdateAnticheatHash();
			data.firstTime = false;
			InitInventory();
			Modified();
		}

		// Registers Pulse with IgApp, passing 1f; Pulse delivers the batched onModify events and
		// handles time-based resurrection.
		IgSingletonMonoBehaviourAuto<IgApp>.i.AddPulse(new Action<float>(Pulse), 1f);
		// Saving on focus loss and on pause costs little, because Save writes only when the
		// modification tag differs from the last saved one.
		IgSingletonMonoBehaviourAuto<IgApp>.i.onFocus += (bool f) => {
			if(!f)
				Save();
		};
		IgSingletonMonoBehaviourAuto<IgApp>.i.onPause += (bool p) => {
			if(p)
				Save();
		};
		// Saves while still in the current mode, then SwitchToMain drops the tutorial sub-profile
		// from memory.
		IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += () => {
			Save();
			SwitchToMain();
		};
		// Forwards every game event to IgGameEvent.Dispatch with this profile as the receiver.
		IgGameEvent.AddHandler(new Action<IgGameEvent>(e => IgGameEvent.Dispatch(this, e)));
	}

	/// <summary>
	/// Unit, loot, shop item, ammunition and shop-state reads and writes go through this. The money
	/// and gems getters and the *Main currency methods read or write data.main directly instead.
	/// </summary>
	private Data.SwitchableData sdata {
		get { return isTutorialMode ? data.tutorial : data.main; }
	}

	//
	#region hints
	public enum TutorialHint {
		OPTIONS_SLIDER_GEN							=  0,
		OPTIONS_SLIDER_IND							=  1,
		MISSIONS_ABOUT								=  2,
		MISSIONS_SELECT_COMP						=  6,
		MISSIONS_SELECT_NEXT						=  7,
		MONEYSHOP_SLIDER							=  8,
		ACHIEVEMENTCENTER_ABOUT						=  9,
		ACHIEVEMENTCENTER_SLIDER					= 10,
		TEAM_CAROUSEL								= 11,
		SHOP_LOOT_CHANGED_YELLOW					= 21,
		TEAM_CAROUSEL_FIXED							= 22,
		RAR_ITEM									= 23,
		UNIT_INFO_UPGRADE_CHRACTERISTICS			= 32,
		UNIT_INFO_UPGRADE_LEVEL						= 33,
		UNIT_INFO_EQUIPMENT_INFO					= 36,
		UNIT_INFO_SHOP								= 37,
		UNIT_INFO_CHESTS							= 39,
		UNIT_INFO_SIGN								= 43,
		ITEMS_PANEL									= 60,
		TASK_PANEL									= 61,
		LOST_CHEST									= 62,
		FACEBOOK_PAGE								= 63,
		BONUS_LOOT									= 64,
		BONUS_DESTROY								= 65,
		BONUS_LOOT_AP								= 66,
		BONUS_LOOT_HP								= 67,
		BONUS_LOOT_DMG								= 68,
		BONUS_LOOT_CD								= 69,
		BONUS_LOOT_RF								= 70,
		MONEY_LOWCOINS								= 71,
		MONEY_LOWCOINS_SHOW							= 72,
		MONEY_LOWGEMS								= 73,
		MONEY_LOWGEMS_SHOW							= 74,
		COUNTER_PANEL								= 75,
		KAMIKADZE									= 76,
		SPAWN_COUNTER_PANEL							= 77,
		SPAWN_INDICATOR								= 78,
		CHALLENGE_PAUSEINFO							= 80,
		UNBLOCKED_SKILL_INFO						= 81,
		BLOCK_FIRST_ADVICE							= 89,
		MEXP5_ALARM_SCENE							= 93,
		KNDRW8_BOSS_SCENE							= 94,
		SOMAG4_PRISONERS_SCENE						= 95,
		SOMAG4_RUNAWAY_SCENE						= 96,
		OPEN_CHEST_WITH_PHOENIX						= 97,
		OPEN_CHEST_AFTER_DEFEAT						= 98,
		CHEATER_REPORTED							= 99,

		// публикации
		SKIP_LIKEIT_DIALOG							= 100,
		SKIP_PROPOSITION_FB							= 101,
		SKIP_PROPOSITION_VK							= 102,
		SKIP_PROPOSITION_GPLUS						= 103,
		SKIP_PROPOSITION_THUMBLR					= 104,
		SKIP_PROPOSITION_TWITTER					= 105,
		SKIP_PROPOSITION_YOUTUBE					= 106,
	}

	/// <summary>
	/// Each value is an index into data.hintsValues; as with TutorialHint, positions are persisted.
	/// </summary>
	public enum TutorialHintValue {
		MONEY_LOWCOINS_CHECK						=  0,
		MONEY_LOWGEMS_CHECK							=  1,
		SKIP_AI_COUNT								=  2,
	}

	/// <summary>
	/// An index beyond the stored array reads as false, so a hint added to the enum after a save
	/// was written starts out unset.
	/// </summary>
	public bool GetHint(TutorialHint h) {
		var idx = (int)h;
		if(idx >= 0 && idx < data.hints.Length) return data.hints[idx];
		else return false;
	}

	/// <summary>
	/// Out-of-range indices read as 0, so a value never written starts at zero.
	/// </summary>
	public int GetHintValue(TutorialHintValue t) {
		var idx = (int)t;
		if(idx >=0 && idx < data.hintsValues.Length) return data.hintsValues[idx];
		else return 0;
	}

	public void SetHint(TutorialHint h) {
		SetHint(h, true);
	}

	/// <summary>
	/// The array grows to idx + 1 before the write, so any enum value can be stored; setting
	/// CHEATER_REPORTED (99) on an empty array grows it to length 100, with every other entry
	/// false.
	/// </summary>
	public void SetHint(TutorialHint h, bool v) {
		var idx = (int)h;
		if(idx < 0) return;
		IgUtils.ArrayGrow(ref data.hints, idx + 1);
		data.hints[idx] = v;
		Modified();
	}

	/// <summary>
	/// Returns true only the first time it is called for a hint and marks the hint set as it does
	/// so; later calls return false. Use it to show a one-time tip.
	/// </summary>
	public bool CheckHint(TutorialHint hint) {
		if(GetHint(hint)) return false;
		SetHint(hint);
		return true;
	}

	public void SetHintValue(TutorialHintValue t, int v) {
		var idx = (int)t;
		if(idx < 0)	return;
		IgUtils.ArrayGrow(ref data.hintsValues, idx + 1);
		data.hintsValues[idx] = v;
		Modified();
	}

	/// <summary>
	/// Read-modify-write through the getter, so a value never stored starts at 0; adding 3 to an
	/// unset value stores 3.
	/// </summary>
	public void AddHintValue(TutorialHintValue t, int v) {
		SetHintValue(t, v + GetHintValue(t));
	}

	/// <summary>
	/// Resets to empty arrays rather than null, so the bounds checks in GetHint and GetHintValue
	/// keep working and every hint reads as unset.
	/// </summary>
	public void ResetAllHints() {
		data.hints = new bool[0];
		data.hintsValues = new int[0];
		Modified();
	}

	/// <summary>
	/// Marks every index from 0 up to the largest defined hint below toHint, including unnamed gap
	/// indices. For example, toHint 10 finds 9 (ACHIEVEMENTCENTER_ABOUT) as the maximum, so indices
	/// 0–9 are set, including 3–5. With toHint 0 nothing qualifies, max stays 0 and index 0 is
	/// still set.
	/// </summary>
	public void SkipAllHints(int toHint) {
		var hints = Enum.GetValues(typeof(TutorialHint));
		var max = 0;
		foreach(int i in hints) {
			if(i >= toHint)
				continue;
			if(i > max)
				max = i;
		}
		// Turns the highest index into a length, so the loop below covers that index too.
		max = max + 1;
		IgUtils.ArrayGrow(ref data.hints, max);
		for(var i=0;i<max;i++)
			data.hints[i] = true;
		Modified();
	}
	#endregion

	#region gems converter
	public class GemsConversion {
		public int gems;
		public int money;
	}

	public GemsConversion gemsConversion { get; private set; }
	#endregion

	#region bundle version
	/// <summary>
	/// Reads the version stored in Data. Save and SaveBinary overwrite it with
	/// IgApp.bundleVersionNumber, so after an app update it still holds the previous build's number
	/// until the first save.
	/// </summary>
	public int bundleVersion {
		get { return data.GetBundleVersion(); }
	}

	/// <summary>
	/// Delegates to Data.CheckOldBundleVersion; pass 0 or less to ask whether any update from an
	/// earlier version happened at all.
	/// </summary>
	public bool WasUpdateFromVersion(int v) {
		return data.CheckOldBundleVersion(v);
	}

	/// <summary>
	/// True while no earlier, different bundle version has been recorded, meaning the save has only
	/// ever been written by a single build.
	/// </summary>
	public bool WasInstalWithoutUpdate() {
		return data.CheckInstallWithoutUpdateVersion();
	}

	/// <summary>
	/// Set once in the constructor from the loaded save, or -1 when no save loaded. It is not
	/// refreshed by later saves, so it keeps the version the session started with.
	/// </summary>
	public int bundleVersionAtStart { get; private set; }
	#endregion

	#region like it, etc...
	/// <summary>
	/// Both setters skip Modified when the value is unchanged, so repeated assignments do not mark
	/// the profile unsaved.
	/// </summary>
	public int lastPropositionMessage {
		get { return data.lastPropositionMessage; }
		set {
			if(data.lastPropositionMessage == value)
				return;
			data.lastPropositionMessage = value;
			Modified();
		}
	}
	public int showPropositionCount {
		get { return data.showPropositionCount; }
		set {
			if(data.showPropositionCount == value)
				return;
			data.showPropositionCount = value;
			Modified();
		}
	}
	#endregion

	#region advices

	/// <summary>
	/// advicesPaid is a bit set packed into uint words and indexed by advice id; an id beyond the
	/// stored words reads through IgUtils.GetBitSet.
	/// </summary>
	public bool AdviceIsPaid(int id)
	{
		return IgUtils.GetBitSet(data.advicesPaid, id);
	}
	
	public void PayForAdvice(int id)
	{
		IgUtils.SetBitSet(ref data.advicesPaid, id);
	}

	#endregion
	#region shop

	/// <summary>
	/// Total owned in the current sdata, including copies currently equipped in unit slots; see
	/// GetAvailableShopItemCount for the unequipped remainder.
	/// </summary>
	public int GetShopItemCount(string id) {
		return sdata.GetShopItemCount(id);
	}

	/// <summary>
	/// Owned minus equipped across all units; 3 owned with 2 equipped gives 1.
	/// </summary>
	public int GetAvailableShopItemCount(string id) {
		return GetShopItemCount(id) - GetShopItemCountFromUnits(id);
	}

	/// <summary>
	/// Fails without any change when removing more than is owned. A count that reaches exactly 0
	/// drops the stock record entirely, as ChangeShopItemCount does.
	/// </summary>
	public bool SpentShopItem(string id, int count = 1) {
		if(!sdata.ChangeShopItemCount(id, -count, this))
			return false;
		Modified();
		return true;
	}

	/// just break reference (click unit info - remove shop item from unit)
	public void SpentShopItemFromUnit(string statId, int slot) {
		var info = GetUnitInfo(statId);
		if(info == null || info.desc == null || info.desc.items == null || info.desc.items.Length == 0)
			return;

		if(slot < 0 || slot >= info.desc.items.Length)
			return;

		info.desc.items[slot] = null;
		Modified();
	}

	public void AddShopItem(string id) {
		AddShopItem(id, 1);
	}

	public void AddShopItem(string id, int count) {
		AddShopItem(sdata, id, count);
	}

	/// <summary>
	/// Ids the database does not know are ignored silently. The item's shop state is then marked
	/// viewed, with newView asked only for purchasable new items; because AddViewShopItem ANDs
	/// flags, a new flag already cleared stays cleared.
	/// </summary>
	private void AddShopItem(Data.SwitchableData _sdata, string id, int count) {
		var profile = _sdata;
		var item = IgSingletonClassic<IgDatabase>.instance.FindShopItemById(id);
		if(item == null)
			return;
		profile.ChangeShopItemCount(id, count, this);
		AddViewShopItem(id, item.buy && item.isnew, true, false);
		Modified();
	}

	/// <summary>
	/// The slot is checked against desc.ItemsCount, the unit's slot capacity, not items.Length.
	/// ResizeItems runs before the write, since the stored array may be shorter than the capacity.
	/// </summary>
	public void SetShopItemToUnit(string statId, string shopItemId, int slot) {
		var info = GetUnitInfo(statId);
		if(info == null)
			return;

		if(slot < 0 || slot >= info.desc.ItemsCount)
			return;

		info.desc.ResizeItems();
		info.desc.items[slot] = shopItemId;

		// Equipping an item counts as having seen it, so both of its new markers are cleared.
		SeeEquipShopItem(shopItemId, false);
		SeeViewShopItem(shopItemId, false);

		Modified();
	}

	/// <summary>
	/// Calls ResizeItems before returning, so the array reflects the unit's current capacity. The
	/// returned array is the unit's own, not a copy made here.
	/// </summary>
	public string[] GetShopItemsFromUnit(string statId) {
		var info = GetUnitInfo(statId);
		if(info != null) {
			info.desc.ResizeItems();
			return info.desc.items;
		}
		return null;
	}

	/// <summary>
	/// Counts every slot holding the id across all units in sdata, looking only at the first
	/// min(items.Length, ItemsCount) slots of each unit. For example, a unit with items [x, null,
	/// x] and ItemsCount 2 contributes 1.
	/// </summary>
	public int GetShopItemCountFromUnits(string shopItemId) {
		var ret = 0;
		var profile = sdata;
		if(profile.unitInfos == null || profile.unitInfos.Length == 0)
			return 0;
		for(var i=0;i<profile.unitInfos.Length;i++) {
			if(profile.unitInfos[i].desc.items == null || profile.unitInfos[i].desc.items.Length == 0)
				continue;

			// Quick reject: a unit whose array holds the id nowhere is skipped before the counting
			// loop.
			var slot = Array.FindIndex(profile.unitInfos[i].desc.items, obj => obj == shopItemId);
			if(slot == -1)
				continue;

			// Slots beyond the unit's current capacity are not counted even when they still hold
			// ids.
			var count = Mathf.Min(profile.unitInfos[i].desc.items.Length, profile.unitInfos[i].desc.ItemsCount);
			for(var j=0;j<count;j++) {
				if(profile.unitInfos[i].desc.items[j] == shopItemId)
					ret ++;
			}
		}
		return ret;
	}

	public List<string> GetListShopItems() {
		return sdata.GetListShopItems();
	}

	/// <summary>
	/// The ammo flag picks ammosStates or itemsStates. An id with no state record reads as not
	/// viewed.
	/// </summary>
	public bool IsViewShopItem(string id, bool ammo = false) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
		if(tmp == null)
			return false;
		return tmp.view;
	}

	public bool IsNewViewShopItem(string id, bool ammo = false) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
		if(tmp == null)
			return false;
		return tmp.newView;
	}

	public bool NewViewShopItemsExist(bool ammo) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.newView);
		return tmp != null;
	}

	/// <summary>
	/// True when any ammunition state still flagged newView maps to a database entry that matches
	/// the type mask and fits the given unit. Ids missing from the database are skipped.
	/// </summary>
	public bool NewViewAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask at, string statId) {
		var tmp = Array.Find(sdata.ammosStates, obj => {
			if(!obj.newView)
				return false;
			var am = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(obj.id);
			if(am == null)
				return false;
			return am.CheckType(at) && am.IsAmmunitionFor(statId);
		});
		return tmp != null;
	}

	/// <summary>
	/// Like NewViewAmmunitionExist, but uses the newEquip flag and also requires the ammunition to
	/// have been bought, so unowned ammunition never shows as new to equip.
	/// </summary>
	public bool NewEquipAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask at, string statId) {
		var tmp = Array.Find(sdata.ammosStates, obj => {
			if(!obj.newEquip)
				return false;
			if(!AmmunitionWasBuyed(obj.id))
				return false;
			var am = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(obj.id);
			if(am == null)
				return false;
			return am.CheckType(at) && am.IsAmmunitionFor(statId);
		});
		return tmp != null;
	}

	/// <summary>
	/// Returns string.Empty rather than null when nothing is flagged, and picks the first flagged
	/// entry in array order.
	/// </summary>
	public string GetFirstNewViewShopItem(bool ammo) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.newView);
		if(tmp == null)
			return string.Empty;
		return tmp.id;
	}

	public bool IsNewEquipShopItem(string id, bool ammo) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
		if(tmp == null)
			return false;
		return tmp.newEquip;
	}

	/// <summary>
	/// An equip marker counts only for things the player can equip: ammunition must be bought, and
	/// items must have a count above 0.
	/// </summary>
	public bool NewEquipShopItemsExist(bool ammo) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.newEquip && (ammo ? AmmunitionWasBuyed(obj.id) : GetShopItemCount(obj.id) > 0));
		return tmp != null;
	}

	public string GetFirstNewEquipShopItem(bool ammo) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.newEquip && (ammo ? AmmunitionWasBuyed(obj.id) : GetShopItemCount(obj.id) > 0));
		if(tmp == null)
			return string.Empty;
		return tmp.id;
	}

	/// <summary>
	/// Creates a state with the given flags, or, for an existing state, sets view and ANDs both new
	/// flags in. A flag once cleared therefore stays cleared: an existing newView of false combined
	/// with a requested true stays false.
	/// </summary>
	public void AddViewShopItem(string id, bool newView, bool newEquip, bool ammo) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
		if(tmp == null) {
			tmp = new ShopState();
			tmp.id = id;
			tmp.view = true;
			tmp.newView = newView;
			tmp.newEquip = newEquip;
			if(ammo)
				IgUtils.ArrayAppend(ref sdata.ammosStates, tmp);
			else
				IgUtils.ArrayAppend(ref sdata.itemsStates, tmp);
		}
		else {
			tmp.view = true;
			tmp.newView &= newView;
			tmp.newEquip &= newEquip;
		}
		Modified();
	}

	/// <summary>
	/// A missing id is a no-op; otherwise only the newView flag is cleared, and the equip marker is
	/// left alone.
	/// </summary>
	public void SeeViewShopItem(string id, bool ammo = false) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
		if(tmp == null)
			return;
		tmp.newView = false;
		Modified();
	}

	public void SeeEquipShopItem(string id, bool ammo) {
		var tmp = Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
		if(tmp == null)
			return;
		tmp.newEquip = false;
		Modified();
	}

	/// <summary>
	/// Highest upgrade level among bought units that missions no longer block; 1 when there are
	/// none, so level-1 items are always eligible.
	/// </summary>
	public int MaxAvailableUnitLevel() {
		var ret = 1;
		if(sdata.unitInfos != null) {
			foreach(var u in sdata.unitInfos) {
				if(!u.isbuy)
					continue;
				if(IsUnitBlockedByMissions(u.id))
					continue;
				IgMath.UpdateMax(ref ret, u.upgrades.level);
			}
		}
		return ret;
	}

	/// <summary>
	/// For items: skips buyable new items that have no pack, unavailable items and items above the
	/// best unit level. It then records buyable items that are either not new or belong to an
	/// available pack. For ammunition: every available entry gets a state, and free ones are bought
	/// outright.
	/// </summary>
	public void UpdateShopListForMissionProgress(bool ammo) {
		if(!ammo) {
			var level = MaxAvailableUnitLevel();
			var list = IgSingletonClassic<IgDatabase>.instance.AllShopItems;
			for(var i=0; i<list.Count; i++) {
				var item = list[i];
				if(item.buy && item.isnew && item.pack == IgDatabase.MissionPack.Ident.NONE)
					continue;
				if(!item.IsAvailable())
					continue;
				if(item.item_level > level)
					continue;
				if(item.buy && (!item.isnew || IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(item.pack)))
					AddViewShopItem(item.id, item.isnew && item.buy, true, false);
			}
		}
		else {
			var list = IgSingletonClassic<IgDatabase>.instance.ammunitions;
			if(list == null || list.Length == 0)
				return;
			for(var i=0; i<list.Length; i++) {
				if(!list[i].IsAvailable())
					continue;
				// newView is requested only for new paid ammunition, newEquip for any new
				// ammunition; AND semantics keep previously cleared flags cleared.
				AddViewShopItem(list[i].id, list[i].isnew && list[i].price > 0, list[i].isnew, true);
				if(list[i].price == 0)
					IgSingletonClassic<IgPlayerProfile>.instance.BuyAmmunition(list[i].id);
			}
		}
		Modified();
	}

	/// <summary>
	/// Membership test through LINQ Contains; a null or empty list means nothing was bought.
	/// </summary>
	public bool AmmunitionWasBuyed(string id) {
		if(sdata.ammunition == null || sdata.ammunition.Length == 0)
			return false;
		return sdata.ammunition.Contains(id);
	}

	public string[] AmmunitionData {
		get { return sdata.ammunition; }
	}

	public void BuyAmmunition(string id) {
		IgUtils.ArrayAppendUnique(ref sdata.ammunition, id);
		Modified();
	}

	#endregion

	#region Energy
	/// <summary>
	/// Stores the count together with the current local time as the sync point; the caller computes
	/// regeneration from GetEnergySyncTime and the stored seconds.
	/// </summary>
	public void SetCurrentEnergy(int c, int seconds) {
		data.energyCount = c;
		data.energyLastDate = DateTimeOffset.Now;
		data.energySeconds = seconds;
		Modified();
	}

	/// <summary>
	/// -1, the default for a new Data, means energy has never been synced.
	/// </summary>
	public int GetCurrentEnergy() {
		return data.energyCount;
	}

	public int GetCurrentEnergySeconds() {
		return data.energySeconds;
	}

	public DateTimeOffset GetEnergySyncTime() {
		return data.energyLastDate;
	}

	/// <summary>
	/// Starts at 10 and takes the maximum energy_recovery over won missions; wins worth 5 and 20
	/// give 20. Missions the database does not know are skipped.
	/// </summary>
	public int EnergyRecoveryTime() {
		var ret = 10;
		foreach(var stat in data.missions) {
			if(!stat.victory)
				continue;
			var mp = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(stat.id);
			if(mp == null)
				continue;
			IgMath.UpdateMax(ref ret, mp.energy_recovery);
		}
		return ret;
	}
	#endregion

	#region advicers
	public void AdviceSetTimeLastNow(){
		data.dateLastAdvice = DateTimeOffset.Now;
		Modified();
	}

	public DateTimeOffset AdviceLastTimeCheck(){
		return data.dateLastAdvice;
	}

	/// <summary>
	/// True when the last advice time is earlier than now per CompareDateTimeOffset; Data's default
	/// for this field lies in the past, so a fresh profile qualifies.
	/// </summary>
	public bool AdviceCanGiveMoney(){
		return (IgUtils.CompareDateTimeOffset(data.dateLastAdvice, DateTimeOffset.Now) < 0);
	}

	#endregion

	#region shop
	/// <summary>
	/// Logs both product lists, then calls changeMoneyBad and returns when either list is null or
	/// both are empty. Otherwise it replaces the stored bank lists and calls changeMoneyGood. A
	/// single empty list alongside a non-empty one still passes and replaces its stored list with
	/// an empty one.
	/// </summary>
	public void AddMoney(List<IgDatabase.BankItem> coinsListSK, List<IgDatabase.BankItem> gemsListSK) {
		if (coinsListSK == null || coinsListSK.Count == 0) {
			Util.LogStackTrace ();
		} else {
			for (int i=0; i<coinsListSK.Count; i++) {
				Util.Log(">> "+coinsListSK[i].productId
				         + "  price="+coinsListSK[i].price
				         + "  count="+coinsListSK[i].itemCount
				         + "  desc="+coinsListSK[i].description);
			}
		}

		if (gemsListSK == null || gemsListSK.Count == 0) {
			Util.LogStackTrace ();
		} else {
			for (int i=0; i<gemsListSK.Count; i++) {
				Util.Log(">> "+gemsListSK[i].productId
				         + "  price="+gemsListSK[i].price
				         + "  count="+gemsListSK[i].itemCount
				         + "  desc="+gemsListSK[i].description);
			}
		}

		if (coinsListSK == null || gemsListSK == null || (coinsListSK.Count <= 0 && gemsListSK.Count <= 0)) {
			if (this.changeMoneyBad != null)
				this.changeMoneyBad();
			return;
		}

		data.coinsList.Clear();
		data.gemsList.Clear();
				
		for(int i = 0; i < coinsListSK.Count; i++){
			data.coinsList.Add(coinsListSK[i]);
		}
		
		for(int i = 0; i < gemsListSK.Count; i++){
			data.gemsList.Add(gemsListSK[i]);
		}

		// Forced save, because these lists change without Modified, so the tag comparison in Save
		// would otherwise see nothing to write.
		IgSingletonClassic<IgPlayerProfile>.instance.Save(true);

		if (this.changeMoneyGood != null) {
			this.changeMoneyGood();		
		}
	}

	public List<IgDatabase.BankItem> GetCoins(){
		return data.coinsList;
	}
	
	public List<IgDatabase.BankItem> GetGems(){
		return data.gemsList;
	}

	/// <summary>
	/// True when at least one purchase id is recorded.
	/// </summary>
	public bool isPurchase(){
		if(data.idPurchase == null || data.idPurchase.Count == 0){
			return false;
		}
		return true;
	}

	public void RemovePurchase(string idPurchase){
		data.idPurchase.Remove(idPurchase);
	}

	public void AddPurchase(string idPurchase){
		data.idPurchase.Add(idPurchase);
	}

	#endregion

	#region SNS

	#region TWITTER
	/// <summary>
	/// Lazily creates an empty prefs object, so callers never receive null.
	/// </summary>
	public TwitterPref GetTwitterPref() {
		if(data.twitterPref == null)
			data.twitterPref = new TwitterPref();
		return data.twitterPref;
	}

	/// <summary>
	/// Replaces the whole object, so any stored userIcon is dropped as well.
	/// </summary>
	public void SetTwitterPref(string uid, string usn, string ut, string uit, bool post) {
		data.twitterPref = new TwitterPref() { user_id = uid, user_screen_name = usn, user_token = ut, user_token_secret = uit, post = post };
	}

	#region TwitterPref class
	[SaveGameSerialize]
	public class TwitterPref {
		public string user_id;
		public string user_screen_name;
		public string user_token;
		public string user_token_secret;
		public bool post;
		/// <summary>
		/// Cleared by OnGameUpdate on every load, so it does not survive between sessions.
		/// </summary>
		public byte[] userIcon;
	}
	#endregion
	#endregion

	#region FACEBOOK
	public FacebookPref GetFacebookPref() {
		if(data.facebookPref == null)
			data.facebookPref = new FacebookPref();
		return data.facebookPref;
	}

	public void SetFacebookPref(string userName, string accessToken, bool post) {
		data.facebookPref = new FacebookPref() { userName = userName, accessToken = accessToken, post = post };
	}

	#region FacebookPref class
	[SaveGameSerialize]
	public class FacebookPref {
		public string userName;
		public string accessToken;
		public bool post;
	}
	#endregion
	#endregion
	#endregion

	public int SharingProgressPoints {
		get { return data.sharingProgressPoints; }
	}

	/// <summary>
	/// Returns the new running total after adding pt.
	/// </summary>
	public int AddSharingPoints(int pt) {
		data.sharingProgressPoints += pt;
		Modified();
		return data.sharingProgressPoints;
	}

	//
	public string playerName { get { return GetPlayerName(); } }

	public string[] team {
		get { return data.team; }
		set {
			data.team = value;
			Modified();
		}
	}

	/// <summary>
	/// True for a null or empty team and for a team whose entries are all null or empty.
	/// </summary>
	public bool IsTeamEmpty() {
		if(team == null || team.Length == 0)
			return true;
		for(var i=0; i<team.Length; i++)
			if(!string.IsNullOrEmpty(team[i]))
				return false;
		return true;
	}

	/// <summary>
	/// Always returns an array of MAX_TEAM_SIZE; positions whose stat id is empty, non-ally or
	/// unknown stay null. Descriptors are cloned, so editing the result does not change the stored
	/// unit.
	/// </summary>
	public IgUnitDesc[] MakeTeamDesc(string[] teamStats) {
		var ret = new IgUnitDesc[IgPlayerProfile.MAX_TEAM_SIZE];
		if(teamStats == null || teamStats.Length == 0)
			return ret;
		for(var i=0; i<teamStats.Length; i++) {
			var tmp = GetUnitInfo(teamStats[i]);
			if(tmp == null)
				continue;
			ret[i] = tmp.desc.Clone();
		}
		return ret;
	}

	/// <summary>
	/// In tutorial mode this is the main plus the tutorial balance, for example 500 + 200 = 700.
	/// Outside tutorial mode it is the main balance alone.
	/// </summary>
	public int money {
		get { return data.main.GetMoney() + (isTutorialMode ? data.tutorial.GetMoney() : 0); }
	}

	public int gems {
		get { return data.main.GetGems() + (isTutorialMode ? data.tutorial.GetGems() : 0); }
	}

	/// <summary>
	/// Any currency other than Gems is treated as money.
	/// </summary>
	public int GetCurrency(IgCurrency curr) {
		return curr == IgCurrency.Gems ? gems : money;
	}

	/// <summary>
	/// Per-unit record kept inside SwitchableData.unitInfos; GetUnitInfo creates it on first
	/// lookup.
	/// </summary>
	[SaveGameSerialize]
	public class UnitInfo {
		public IgUnitDesc desc;
		public IgUnitUpgrades upgrades;
		public bool isbuy;
		public bool isnew;
		public DateTimeOffset deadTill;

		/// <summary>
		/// Derived from desc.statId, so a UnitInfo must always have a desc.
		/// </summary>
		[DoNotSerialize]
		public string id { get { return desc.statId; } }
		/// <summary>
		/// Dead means deadTill differs from MinValue; ResurrectUnit resets it to MinValue.
		/// </summary>
		public bool isDead {
			get { return isResurrectionEnabled ? deadTill != DateTimeOffset.MinValue : false; }
		}
	}

	/// <summary>
	/// Returns the current mode's array itself, not a copy.
	/// </summary>
	public UnitInfo[] units {
		get { return sdata.unitInfos; }
	}

	public string lastMission {
		get { return data.lastMission; }
		set {
			data.lastMission = value;
			Modified();
		}
	}

	/// <summary>
	/// True when nothing has been modified since the last Save, Load or LoadBinary.
	/// </summary>
	public bool saved {
		get { return data.mSaveTag == data.mTag; }
	}

	public IgModTag ModTag() {
		return data.mTag;
	}

	#region loot
	/// <summary>
	/// Returns null for a missing array or an out-of-range index instead of throwing.
	/// </summary>
	public string loot(int idx) {
		var profile = sdata;
		return profile.loot != null && idx >= 0 && idx < profile.loot.Length ? profile.loot[idx] : null;
	}

	/// <summary>
	/// Counts slots holding a non-empty id.
	/// </summary>
	public int GetLootCount() {
		var ret = 0;
		var profile = sdata;
		for(var i=0; i<profile.loot.Length; i++) {
			if(!string.IsNullOrEmpty(profile.loot[i]))
				ret ++;
		}
		return ret;
	}

	/// <summary>
	/// Full only when at least LOOT_CAP slots exist and every slot is filled.
	/// </summary>
	public bool IsFullLoot {
		get {
			var profile = sdata;
			if(profile.loot == null || profile.loot.Length < LOOT_CAP)
				return false;
			for(var i=0; i<profile.loot.Length; i++) {
				if(string.IsNullOrEmpty(profile.loot[i]))
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// A negative index throws; a larger index grows the array; an empty id is stored as null, so
	/// it reads as an empty slot. Every call also sets the SHOP_LOOT_CHANGED_YELLOW hint.
	/// </summary>
	public void SetLoot(int idx, string id) {
		if(idx < 0)
			throw new IndexOutOfRangeException("idx=" + idx);
		var profile = sdata;
		if(profile.loot == null)
			profile.loot = new string[0];
		if(idx >= profile.loot.Length)
			Array.Resize(ref profile.loot, idx + 1);
		profile.loot[idx] = string.IsNullOrEmpty(id) ? null : id;
		Modified();
		SetHint(TutorialHint.SHOP_LOOT_CHANGED_YELLOW, true);
	}

	/// <summary>
	/// Indices at or beyond the array length are ignored.
	/// </summary>
	public void RemoveLoot(int idx) {
		var profile = sdata;
		if(idx < profile.loot.Length) {
			profile.loot[idx] = null;
			Modified();
		}
	}
	#endregion

	#region currency
	/// <summary>
	/// Credits the current mode's balance; AddMoneyMain always credits the main profile, even
	/// during the tutorial.
	/// </summary>
	public void AddMoney(int m) {
		AddMoney(m, sdata);
	}

	public void AddMoneyMain(int m) {
		AddMoney(m, data.main);
	}

	/// <summary>
	/// A negative amount throws; zero returns without an event; amounts above maxAddMoney are
	/// reported first. The write goes through SetMoney's hash checker, then Modified, then a Money
	/// game event and onChangeMoney with the positive amount.
	/// </summary>
	private void AddMoney(int m, Data.SwitchableData _sdata) {
		if(m < 0)
			throw new ArgumentException("money=" + m);
		if(m == 0)
			return;
		if(m > maxAddMoney)
			ReportCheat(true);
		_sdata.SetMoney(_sdata.GetMoney() + m, this);
		Modified();
		IgGameEvent.Fire(new IgGameEvent.Money { amount = m });
		if(onChangeMoney != null)
			onChangeMoney(m, IgCurrency.Money);
	}

	/// <summary>
	/// Validated against the combined money getter, but the amount is deducted only from the
	/// current sdata balance. Listeners receive the negative amount, and the game event carries the
	/// reason.
	/// </summary>
	public void SpentMoney(int m, IgReasonForSpending reason) {
		if(m > money || m < 0)
			throw new ArgumentException("money");
		if(m == 0)
			return;
		sdata.SetMoney(sdata.GetMoney() - m, this);
		Modified();
		IgGameEvent.Fire(new IgGameEvent.Money { amount = -m, reason = reason });
		if(onChangeMoney != null)
			onChangeMoney(-m, IgCurrency.Money);
	}

	public void AddGems(int m) {
		AddGems(m, sdata);
	}

	public void AddGemsMain(int m) {
		AddGems(m, data.main);
	}

	/// <summary>
	/// Same rules as the money path, but here the Gems event fires before Modified.
	/// </summary>
	private void AddGems(int m, Data.SwitchableData _sdata) {
		if(m < 0)
			throw new ArgumentException("gems=" + m);
		if(m == 0)
			return;
		if(m > maxAddGems)
			ReportCheat(true);
		_sdata.SetGems(_sdata.GetGems() + m, this);
		IgGameEvent.Fire(new IgGameEvent.Gems { amount = m });
		Modified();
		if(onChangeMoney != null)
			onChangeMoney(m, IgCurrency.Gems);
	}

	/// <summary>
	/// Validated against the combined gems getter and deducted from the current sdata only; events
	/// carry -m.
	/// </summary>
	public void SpentGems(int m, IgReasonForSpending reason) {
		if(m > gems || m < 0)
			throw new ArgumentException("gems");
		if(m == 0)
			return;
		sdata.SetGems(sdata.GetGems() - m, this);
		IgGameEvent.Fire(new IgGameEvent.Gems { amount = -m, reason = reason });
		Modified();
		if(onChangeMoney != null)
			onChangeMoney(-m, IgCurrency.Gems);
	}

	/// <summary>
	/// Negative points throw and zero is a no-op. Challenge points are outside the anticheat hash.
	/// </summary>
	public void AddChallengePoints(int pts) {
		if(pts < 0)
			throw new ArgumentException("pts");
		if(pts == 0)
			return;
		data.challengePoints += pts;
		Modified();
	}
	#endregion

	//

	// All Main/Tutorial profile info must be located in this struct
	[SaveGameSerialize]
	public class Data {
		/// <summary>
		/// UpdateAnticheatHash stamps this into dataVersion. Data.CheckCheat without force skips
		/// its limit checks for saves stamped with at least this value.
		/// </summary>
		[DoNotSerialize]
		private const int currentDataVersion = 201408150;

		/// <summary>
		/// Current and previous differing bundle versions; 0 means none recorded. SetBundleVersion
		/// maintains both.
		/// </summary>
		[Serialize]
		private int bundleVersion;
		[Serialize]
		private int prevBundleVersion;

		/// <summary>
		/// MD5 of the fields CalculateAnticheatHash feeds in; a mismatch against a fresh
		/// calculation is treated as tampering.
		/// </summary>
		[Serialize]
		private byte[] hashCode;

		public int challengePoints;

		public string lastMission;
		public Challenge[] currentChallenges;
		public Challenge[] completeChallenges = new Challenge[0];
		public TwitterPref twitterPref;
		public FacebookPref facebookPref;

		public int sharingProgressPoints;

		/// <summary>
		/// One MissionStatus per mission id, appended by UpdateMissionState on first contact.
		/// </summary>
		public MissionStatus[] missions = new MissionStatus[0];
		public PackStatus[] packsProgress = new PackStatus[0];

		//
		public DateTimeOffset dateLastAdvice          = new DateTime(2014, 1, 1);
		public DateTimeOffset dateLastChallengesRelol = new DateTime(2014, 1, 1);

		//
		public int energyCount = -1;
		public DateTimeOffset energyLastDate = new DateTime(2014, 1, 1);
		/// <summary>
		/// Default number of seconds returned by GetCurrentEnergySeconds until SetCurrentEnergy
		/// writes a value.
		/// </summary>
		public int energySeconds = 10;

		[Serialize]
		public int showPropositionCount = 0;

		[Serialize]
		public int lastPropositionMessage = -1;

		// 
		public List<IgDatabase.BankItem> coinsList = new List<IgDatabase.BankItem>();
		public List<IgDatabase.BankItem> gemsList = new List<IgDatabase.BankItem>();
		/// <summary>
		/// Purchase ids added and removed through AddPurchase and RemovePurchase.
		/// </summary>
		public List<string> idPurchase = new List<string>();

		/// <summary>
		/// Fixed-length team of stat ids; empty positions are null.
		/// </summary>
		public string[] team = new string[IgPlayerProfile.MAX_TEAM_SIZE];
		//

		[DoNotSerialize]
		public IgModTag mTag;
		/// <summary>
		/// Neither tag is serialized; Modified increments mTag, while Save, Load and LoadBinary
		/// copy mTag into mSaveTag so the saved property can compare the two.
		/// </summary>
		[DoNotSerialize]
		public IgModTag mSaveTag;

		/// <summary>
		/// Refreshed to UtcNow by every OnModify and fed into the hash, so the stored hash changes
		/// with every modification.
		/// </summary>
		[Serialize]
		private System.DateTime timeStamp = System.DateTime.MinValue;

		/// <summary>
		/// Always present, because the Data constructor creates it.
		/// </summary>
		[Serialize]
		public SwitchableData main;
		/// <summary>
		/// Null outside tutorial mode; CreateTutorial replaces it with a fresh instance and
		/// DropTutorial nulls it.
		/// </summary>
		[Serialize]
		public SwitchableData tutorial;

		/// <summary>
		/// Serialized, so only the constructor's first-run branch ever clears it.
		/// </summary>
		public bool firstTime = true;

		[Serialize]
		private string versionType = string.Empty;
		[Serialize]
		private int IgLogisticsPanelCount = -1;
		[Serialize]
		private DateTimeOffset IgLogisticsPanelDate = new DateTime(2014, 1, 1);
		[Serialize]
		private int IgLogisticsPanelSecond = 0;
		[Serialize]
		private DateTimeOffset dateLastCupon = new DateTime(2014, 1, 1);
		
		/// <summary>
		/// Starts below currentDataVersion; UpdateAnticheatHash raises it.
		/// </summary>
		[Serialize]
		private int dataVersion = 187903140;

		// rus: список скипнутых советов
		public bool[] hints = new bool[0];
		public int[] hintsValues = new int[0];

		/// <summary>
		/// Bit set words read and written by IgUtils.GetBitSet and SetBitSet.
		/// </summary>
		public uint[] advicesPaid = new uint[0];

		/// <summary>
		/// Only main is created; tutorial stays null until CreateTutorial.
		/// </summary>
		public Data() {
			main = new SwitchableData();
		}

		public int GetBundleVersion() {
			return bundleVersion;
		}

		/// <summary>
		/// Returns false when unchanged. A change moves the old non-zero version into
		/// prevBundleVersion: going from 0 to 105 leaves prev at 0, and then going from 105 to 110
		/// sets prev to 105.
		/// </summary>
		public bool SetBundleVersion(int v) {
			if(v == bundleVersion)
				return false;
			if(bundleVersion != 0)
				prevBundleVersion = bundleVersion;

			bundleVersion = v;
			return true;
		}

		/// <summary>
		/// If the stored version differs from the running build, no save has happened since the
		/// update, so v is compared with the stored version. Otherwise it is compared with
		/// prevBundleVersion. v of 0 or less matches any earlier version. Example: stored 110,
		/// running 110, prev 105 gives true for 105 or 0 and false for 100; a prev of 0 always
		/// gives false.
		/// </summary>
		public bool CheckOldBundleVersion(int v) {
			if(bundleVersion != IgApp.bundleVersionNumber) {
				if(v <= 0)
					return true;
				return v == bundleVersion;
			}
			else {
				if(prevBundleVersion == 0)
					return false;
				if(v <= 0)
					return true;
				return v == prevBundleVersion;
			}
		}

		/// <summary>
		/// True while no earlier, different version has been recorded.
		/// </summary>
		public bool CheckInstallWithoutUpdateVersion() {
			return prevBundleVersion == 0;
		}

		public void CreateTutorial() {
			tutorial = new SwitchableData();
		}

		public void DropTutorial() {
			tutorial = null;
		}

		/// <summary>
		/// Order matters: the checker's constructor verifies the hash against the old timestamp,
		/// the timestamp is then updated, and Dispose recomputes the hash. An edit made outside the
		/// guarded paths is caught at the next Modified.
		/// </summary>
		public void OnModify(IgPlayerProfile profile) {
			++mTag;
			using(var tmp = new AnticheatHashChecker(profile))
				timeStamp = DateTime.UtcNow;
		}
		#region anticheat
		/// <summary>
		/// Wraps a guarded write: the constructor reports a fatal cheat when the current hash no
		/// longer matches, and Dispose recomputes the hash after the write. This keeps legitimate
		/// changes in step with the hash while exposing changes made any other way.
		/// </summary>
		class AnticheatHashChecker : IDisposable {
			private IgPlayerProfile profile;
			public AnticheatHashChecker(IgPlayerProfile profile) {
				this.profile = profile;
				if(!profile.data.AnticheatHashCheck())
					profile.ReportCheat(true);
			}

			public void Dispose() {
				profile.data.UpdateAnticheatHash();
			}
		}

		/// <summary>
		/// The hash covers, in this order, main money, main gems, timestamp ticks, then each shop
		/// item's UTF-8 id and count. Tutorial data is not covered. Changing the inputs or their
		/// order makes every existing save fail the check.
		/// </summary>
		private byte[] CalculateAnticheatHash() {
			var md5 = new MD5CryptoServiceProvider();
			var ms = new MemoryStream();
			IgUtils.WriteBytesToStream(BitConverter.GetBytes(main.GetMoney()), ms);
			IgUtils.WriteBytesToStream(BitConverter.GetBytes(main.GetGems()), ms);
			IgUtils.WriteBytesToStream(BitConverter.GetBytes(timeStamp.Ticks), ms);
			main.AddItemsToStream(ms);
			return md5.ComputeHash(ms.ToArray());
		}

		/// <summary>
		/// Also stamps dataVersion, so freshly hashed data counts as current for CheckCheat.
		/// </summary>
		public void UpdateAnticheatHash() {
			dataVersion = currentDataVersion;
			hashCode = CalculateAnticheatHash();
		}

		public bool AnticheatHashCheck() {
			return IgUtils.ArrayCompare(CalculateAnticheatHash(), hashCode);
		}

		/// <summary>
		/// Unforced checks are skipped for current data. Otherwise it flags main gems above
		/// 500000000 or any shop item count above 500000; money is not checked.
		/// </summary>
		public bool CheckCheat(bool force) {
			if(!force && dataVersion >= currentDataVersion)
				return false;
			if(main.GetGems() > 500000000) // too many gems
				return true;
			if(main.CheckItemsCheat())
				return true;
			return false;
		}
		#endregion

		[SaveGameSerialize]
		public class SwitchableData {
			/// <summary>
			/// Ids recorded by SetSpecialReward and tested by HasSpecialReward.
			/// </summary>
			public string[] specialRewards;

			/// <summary>
			/// Filled lazily by GetUnitInfo, one entry per ally stat id.
			/// </summary>
			public UnitInfo[] unitInfos = new UnitInfo[0];
			/// <summary>
			/// Starts with LOOT_CAP empty slots; SetLoot can grow it.
			/// </summary>
			public string[] loot = new string[IgPlayerProfile.LOOT_CAP];

			[Serialize]
			private int money;
			[Serialize]
			private int gems;

			/// <summary>
			/// Private, so counts change only through the hashed paths of this class.
			/// </summary>
			[Serialize]
			private ShopItem[] shopItems = new ShopItem[0];
			public string[] ammunition = new string[0];

			/// <summary>
			/// View and new flags per item id; ammosStates does the same for ammunition ids.
			/// </summary>
			public ShopState[] itemsStates = new ShopState[0];
			public ShopState[] ammosStates = new ShopState[0];

			public int GetMoney() {
				return money;
			}

			public int GetGems() {
				return gems;
			}

			/// <summary>
			/// Every currency write goes through the hash checker, so it is verified before and
			/// rehashed after.
			/// </summary>
			public void SetMoney(int v, IgPlayerProfile profile) {
				using(new AnticheatHashChecker(profile))
					money = v;
			}

			public void SetGems(int v, IgPlayerProfile profile) {
				using(new AnticheatHashChecker(profile))
					gems = v;
			}

			/// <summary>
			/// Null entries are skipped; -1 means the id is not stocked.
			/// </summary>
			private int FindShopItemIndex(string id) {
				if(shopItems == null)
					return -1;
				return Array.FindIndex(shopItems, obj => obj != null && obj.id == id);
			}

			public int GetShopItemCount(string id) {
				var idx = FindShopItemIndex(id);
				return idx < 0 ? 0 : shopItems[idx].count;
			}

			public List<string> GetListShopItems() {
				var ret = new List<string>();
				if(shopItems != null) {
					foreach(var i in shopItems) {
						if(i == null)
							continue;
						if(i.count <= 0)
							continue;
						ret.Add(i.id);
					}
				}
				return ret;
			}

			/// <summary>
			/// Zero is a no-op that returns true. For a stocked id, a result below 0 is refused and
			/// a result of exactly 0 removes the entry. For an unstocked id, a negative count is
			/// refused and a positive one appends a new entry. Example: with 2 owned, -2 removes
			/// the entry while -3 returns false and changes nothing.
			/// </summary>
			public bool ChangeShopItemCount(string id, int count, IgPlayerProfile profile) {
				if(count == 0)
					return true;

				var idx = FindShopItemIndex(id);
				if(idx >= 0) {
					var tmp = shopItems[idx];
					if(tmp.count + count < 0)
						return false;
					using(new AnticheatHashChecker(profile)) {
						tmp.count += count;
						if(tmp.count == 0)
							IgUtils.ArrayRemoveAt(ref shopItems, idx);
					}
					return true;
				}
				else {
					if(count < 0)
						return false;
					var tmp = new ShopItem();
					tmp.id = id;
					tmp.count = count;
					using(new AnticheatHashChecker(profile)) {
						IgUtils.ArrayAppend(ref shopItems, tmp);
					}
					return true;
				}
			}

			/// <summary>
			/// Removes null entries, ids the database does not know and items unavailable to this
			/// profile. The return happens inside the using block, so Dispose still rehashes.
			/// </summary>
			public bool RemoveUnavailableItems(IgPlayerProfile profile) {
				if(shopItems == null)
					return false;
				using(var acc = new AnticheatHashChecker(profile)) {
					return IgUtils.ArrayRemoveIf(ref shopItems, i=> {
						if(i == null)
							return true;
						var item = IgSingletonClassic<IgDatabase>.i.FindShopItemById(i.id);
						if(item == null || !item.IsAvailable(profile))
							return true;
						return false;
					});
				}
			}

			/// <summary>
			/// Feeds the hash: each non-null item writes its id bytes and then its count bytes, in
			/// array order.
			/// </summary>
			public void AddItemsToStream(MemoryStream stream) {
				if(shopItems == null)
					return;
				foreach(var item in shopItems) {
					if(item == null)
						continue;
					IgUtils.WriteBytesToStream(Encoding.UTF8.GetBytes(item.id), stream);
					IgUtils.WriteBytesToStream(BitConverter.GetBytes(item.count), stream);
				}
			}

			/// <summary>
			/// Any single count above 500000 counts as cheating.
			/// </summary>
			public bool CheckItemsCheat() {
				if(shopItems == null)
					return false;
				foreach(var item in shopItems)
					if(item != null && item.count > 500000)
						return true;
				return false;
			}

			/// <summary>
			/// Replaces the stock with an empty array under the hash checker.
			/// </summary>
			public void ClearItems(IgPlayerProfile profile) {
				using(new AnticheatHashChecker(profile))
					shopItems = new ShopItem[0];
			}
		}
	}

	/// <summary>
	/// Per-mission record. victory and wasbuy only ever become true; difficulty keeps the highest
	/// won level; diffs lists each won difficulty once as an int; restarts has EASY, NORMAL and
	/// HARD at indices 0–2.
	/// </summary>
	[SaveGameSerialize]
	public class MissionStatus {
		public string id;

		public bool victory;
		public bool wasbuy;
		public IgMissionDifficulty difficulty;
		public int[] diffs;

		/// <summary>
		/// Overwritten by each victorious MissionEnd; GetMissionResults casts it with as, so a
		/// wrong type yields null.
		/// </summary>
		public object results;
		public int[] restarts;
		public GrindStatus[] grinds;

		public int maxRound;

		public int gotGems;

		public bool[] hints = new bool[0];
	}

	// rus: сберегаем состояния пакетов
	[SaveGameSerialize]
	public class PackStatus {
		public IgDatabase.MissionPack.Ident id;
		public bool wasbuy;
		public bool wasunlock;
		/// <summary>
		/// Set from the toold argument, which UpdatePackProgress fills with whether any mission of
		/// the pack was played; IsMissionPackOld reads it.
		/// </summary>
		public bool wasnew;
	}

	[SaveGameSerialize]
	public class GrindStatus {
		public string id;
		public IgMissionDifficulty diff;
		/// <summary>
		/// Number of uses for one zone id at one difficulty, starting at 1.
		/// </summary>
		public int count;
	}

	[SaveGameSerialize]
	public class MissionResultsSoma1 {
		public int lostUnits;
	}

	[SaveGameSerialize]
	public class Challenge {
		public string id;
		public DateTimeOffset timestamp;
		public bool[] shared = new bool[0];
	}

	[SaveGameSerialize]
	class ShopItem {
		public string id;
		public int count;
	}

	[SaveGameSerialize]
	public class ShopState {
		public string id;
		public bool view;
		public bool newView;
		public bool newEquip;

		/// <summary>
		/// Defaults to unviewed with both new markers set; AddViewShopItem overwrites all three.
		/// </summary>
		public ShopState() {
			view = false;
			newView = newEquip = true;
		}
	}
	#region challenges

	public int challengePoints {
		get { return data.challengePoints; }
	}

	/// <summary>
	/// Never null for callers: returns an empty array while challenges are uninitialized.
	/// </summary>
	public Challenge[] currentChallenges {
		get { return data.currentChallenges != null ? data.currentChallenges : new Challenge[0]; }
	}

	public Challenge[] completeChallenges {
		get { return data.completeChallenges; }
	}

	public bool isCurrentChallengesInited {
		get { return data.currentChallenges != null; }
	}

	/// <summary>
	/// Reports the fixed slot count once initialized, even when some slots are null.
	/// </summary>
	public int currentChallengesCount {
		get { return data.currentChallenges != null ? CURRENT_CHALLENGES_NUM : 0; }
	}

	public void InitCurrentChallenges() {
		data.currentChallenges = new Challenge[CURRENT_CHALLENGES_NUM];
		Modified();
	}

	/// <summary>
	/// The index is not range-checked, so out-of-range values throw.
	/// </summary>
	public Challenge GetCurrentChallenge(int idx) {
		return data.currentChallenges != null ? data.currentChallenges[idx] : null;
	}

	public Challenge GetCurrentChallenge(string id) {
		return data.currentChallenges != null ? Array.Find(data.currentChallenges, x => x != null && x.id == id) : null;
	}

	/// <summary>
	/// Requires InitCurrentChallenges to have run, since it writes into the array directly. An
	/// empty id clears the slot; otherwise a new challenge is stamped with the local time.
	/// </summary>
	public void SetCurrentChallenge(int idx, string id) {
		if(!string.IsNullOrEmpty(id))
			data.currentChallenges[idx] = new Challenge() { id = id, timestamp = DateTime.Now };
		else
			data.currentChallenges[idx] = null;
		Modified();
	}

	/// <summary>
	/// Nulls slots whose id the predicate accepts or that are already completed, then resizes the
	/// array to CURRENT_CHALLENGES_NUM. Requires the array to be initialized.
	/// </summary>
	public void CleanupCurrentChallenges(Func<string, bool> func) {
		var needsave = true;
		var curr = data.currentChallenges;
		if(IgUtils.ArrayReplaceIf(curr, x => x != null && (func(x.id) || GetCompleteChallenge(x.id) != null), null))
			needsave = true;
		if(curr.Length != CURRENT_CHALLENGES_NUM) {
			// Array.Resize truncates or pads with nulls into a new array, which is why curr is
			// written back to data.
			Array.Resize(ref curr, CURRENT_CHALLENGES_NUM);
			needsave = true;
		}
		if(needsave) {
			data.currentChallenges = curr;
			Modified();
		}
	}

	public int completeChallengesCount {
		get { return data.completeChallenges.Length; }
	}

	public Challenge GetCompleteChallenge(int idx) {
		return data.completeChallenges[idx];
	}

	/// <summary>
	/// Entries are dereferenced directly, so the completed list must not hold nulls.
	/// </summary>
	public Challenge GetCompleteChallenge(string id) {
		return Array.Find(data.completeChallenges, x => x.id == id);
	}

	public void AddCompleteChallenge(string id) {
		IgUtils.ArrayAppendUnique(ref data.completeChallenges, new Challenge() { id = id, timestamp = DateTime.Now });
		Modified();
	}

	public DateTimeOffset ChallengesLastRelolTime() {
		return data.dateLastChallengesRelol;
	}

	public void SetChallengesLastRelolTime(DateTimeOffset _lt) {
		data.dateLastChallengesRelol = _lt;
	}

	#endregion

	#region missions

	public bool IsMissionPlayed(string mission) {
		return data.missions.Any(m => m.id == mission);
	}

	public bool IsMissionComplete(string mission) {
		return data.missions.Any(m => m.id == mission && m.victory);
	}

	public int MaxMissionRound(string mission) {
		var ret = 0;
		foreach(var s in data.missions) {
			if(s.id == mission)
				IgMath.UpdateMax(ref ret, s.maxRound);
		}
		return ret;
	}
	#region gems
	/// <summary>
	/// Gem n may be taken while fewer than n have been collected; with gotGems 1, n=2 is allowed
	/// but n=1 is not. Unplayed missions give false.
	/// </summary>
	public bool CanGetMissionGem(string mission, int n) {
		foreach(var s in data.missions) {
			if(s.id == mission)
				return s.gotGems < n;
		}
		return false;
	}

	/// <summary>
	/// Stores n rather than adding to the count; unplayed missions are left unchanged.
	/// </summary>
	public void GetMissionGem(string mission, int n) {
		foreach(var s in data.missions) {
			if(s.id == mission) {
				s.gotGems = n;
				Modified();
				break;
			}
		}
	}

	#endregion

	/// <summary>
	/// Blocked until any mission has a status record.
	/// </summary>
	public bool MiniTutorialsBlocked() {
		return data.missions.Length == 0;
	}

	/// <summary>
	/// True when there is no tutorial pack or it has no missions; otherwise the first tutorial
	/// mission must be won.
	/// </summary>
	public bool IsFirstTutorialComplete() {
		var tutor = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
		if(tutor == null || tutor.missions.Length == 0)
			return true;
		return IsMissionComplete(tutor.missions[0].ident);
	}

	public bool IsMissionAvailable(string mission) {
		return IsMissionAvailable(mission, true);
	}

	/// <summary>
	/// The mission's pack must be available. Missions with pack_progress 0 must be bought when
	/// priced and checkBuy is set, and also need the pack's progress condition met. Other missions
	/// are available once won, or when they have no predecessor or the predecessor is won.
	/// </summary>
	public bool IsMissionAvailable(string mission, bool checkBuy) {
		var md = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(mission);
		if(md == null)
			return false;
		if(md.pack == null)
			return false;
		if(!IsMissionPackAvailable(md.pack.ident))
			return false;
		if(md.pack_progress == 0) {
			if(checkBuy && md.price_buy > 0 && !IsMissionBuyed(mission))
				return false;
			return IsMissionPackGeneralCompleted(md.pack.ident);
		}
		else {
			if(IsMissionComplete(md.ident))
				return true;
			if(md.prev == null || IsMissionComplete(md.prev.ident))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Skirmish missions skip the team check; otherwise every named team member must be installed.
	/// </summary>
	public bool IsMissionTeamAvailable(string mission) {
		var md = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(mission);
		if(md == null)
			return false;
		if(md.skirmish)
			return true;
		foreach(var id in md.teamList) {
			if(!string.IsNullOrEmpty(id) && !IsCharacterInstalled(id))
				return false;
		}
		return true;
	}

	/// <summary>
	/// NONE is always available. Other packs must be installed and have a progress record that is
	/// both bought and unlocked.
	/// </summary>
	public bool IsMissionPackAvailable(IgDatabase.MissionPack.Ident id) {
		if(id == IgDatabase.MissionPack.Ident.NONE)
			return true;
		if(!IsMissionPackInstalled(id))
			return false;
		var tmp = Array.Find(data.packsProgress, obj => obj.id == id);
		if(tmp == null)
			return false;
		return tmp.wasbuy && tmp.wasunlock;
	}

	/// <summary>
	/// Flags are only ever set, never cleared. Returns true when the record is created or any flag
	/// becomes newly set. Does not call Modified; UpdatePackProgress does so after its loop.
	/// </summary>
	public bool SetMissionPackProgress(IgDatabase.MissionPack.Ident id, bool buy, bool unlock, bool toold) {
		if(id == IgDatabase.MissionPack.Ident.NONE)
			return false;
		var ret = false;
		var tmp = Array.Find(data.packsProgress, obj => obj.id == id);
		if(tmp == null) {
			tmp = new PackStatus();
			tmp.id = id;
			tmp.wasunlock = unlock;
			tmp.wasbuy = buy;
			tmp.wasnew = toold;
			IgUtils.ArrayAppend(ref data.packsProgress, tmp);
			ret = true;
		}
		else {
			ret = (!tmp.wasunlock && unlock) || (!tmp.wasbuy && buy) || (!tmp.wasnew && toold);
			tmp.wasunlock |= unlock;
			tmp.wasbuy |= buy;
			tmp.wasnew |= toold;
		} 
		return ret;
	}

	public bool IsMissionPackWasBuy(IgDatabase.MissionPack.Ident id) {
		var tmp = Array.Find(data.packsProgress, obj => obj.id == id);
		if(tmp == null)
			return false;
		return tmp.wasbuy;
	}
	
	public bool IsMissionPackWasUnlocked(IgDatabase.MissionPack.Ident id) {
		var tmp = Array.Find(data.packsProgress, obj => obj.id == id);
		if(tmp == null)
			return false;
		return tmp.wasunlock;
	}
	
	public bool IsMissionPackOld(IgDatabase.MissionPack.Ident id) {
		var tmp = Array.Find(data.packsProgress, obj => obj.id == id);
		if(tmp == null)
			return false;
		return tmp.wasnew;
	}
	
	public bool IsMissionPackWasPlayed(IgDatabase.MissionPack.Ident id) {
		var id_pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
		if(id_pack == null || id_pack.missions == null || id_pack.missions.Length == 0)
			return false;
		// True when any recorded mission, won or not, belongs to the pack.
		return data.missions.Any(arg => Array.Find(id_pack.missions, obj => arg.id == obj.ident) != null);
	}

	/// <summary>
	/// Casts 1 through the name count minus 1 to Ident, so the enum's values must run contiguously
	/// from 0. Free packs and installed DLC packs count as bought; unlock follows the pack's
	/// condition pack.
	/// </summary>
	public void UpdatePackProgress() {
		var count = Enum.GetNames(typeof(IgDatabase.MissionPack.Ident)).Length;
		for(var i=1; i<count; i++) {	// 0 - none
			var pi = (IgDatabase.MissionPack.Ident)i;
			var idp = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(pi);
			if(idp == null)
				continue;
			var buy = idp.price_buy <= 0;
			if(IsDlcMissionPack(pi))
				buy = true;
			SetMissionPackProgress(pi, buy, IsMissionPackGeneralCompleted(idp.condition), IsMissionPackWasPlayed(pi));
		}
		Modified();
	}

	/// <summary>
	/// An unknown pack counts as completed. Otherwise the summed progress of won missions must
	/// reach entirety: won missions worth 2 and 3 against an entirety of 5 give true.
	/// </summary>
	public bool IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident id) {
		var idp = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(id);
		if(idp == null)
			return true;
		var progress = GetMissionPackCondition(id);
		if(progress == -1)
			return true;
		return progress >= idp.entirety;
	}

	/// <summary>
	/// Returns -1 for an unknown pack, which IsMissionPackGeneralCompleted treats as completed.
	/// </summary>
	public int GetMissionPackCondition(IgDatabase.MissionPack.Ident id) {
		var idp = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(id);
		if(idp == null)
			return -1;
		var progress = 0;
		for (var j=0; j<idp.missions.Length; j++) {
			var mission = idp.missions[j];
			if(IsMissionComplete(mission.ident))
				progress += mission.pack_progress;
		}
		return progress;
	}

	public int GetMissionPackEntirety(IgDatabase.MissionPack.Ident id) {
		var idp = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
		return idp != null ? idp.entirety : -1;
	}

	/// <summary>
	/// Highest won difficulty, or the minimum difficulty when the mission was never won.
	/// </summary>
	public IgMissionDifficulty GetMissionDifficulty(string mission) {
		var m = Array.Find(data.missions, x => x.id == mission && x.victory);
		return m != null ? m.difficulty : IgMissionDifficultyLim.min;
	}

	public T GetMissionResults<T>(string mission) where T :class {
		var m = Array.Find(data.missions, x => x.id == mission && x.victory);
		return m != null ? m.results as T : null;
	}

	/// <summary>
	/// True when any won record reached at least this difficulty.
	/// </summary>
	private bool CheckWinDifficulty(string mission, IgMissionDifficulty diff) {
		foreach(var stat in data.missions) {
			if(stat.id == mission && stat.victory && stat.difficulty >= diff)
				return true;
		}
		return false;
	}

	// is defficulty d available for selection
	public bool IsDifficultyAvailable(IgDatabase.Mission mission, IgMissionDifficulty diff) {
		// With locked difficulty, EASY is always open, NORMAL needs a win at EASY or above and
		// HARD needs a win at NORMAL or above; CASUAL and unknown values are closed.
		if(mission.lockDifficulty) {
			switch(diff) {
			case IgMissionDifficulty.CASUAL:
			default:                         return false;
			case IgMissionDifficulty.EASY:   return true;
			case IgMissionDifficulty.NORMAL: return CheckWinDifficulty(mission.ident, IgMissionDifficulty.EASY);
			case IgMissionDifficulty.HARD:   return CheckWinDifficulty(mission.ident, IgMissionDifficulty.NORMAL);
			}
		}
		// Without the lock, difficulties at or below 0 are always open, and higher ones open after
		// any win of the mission.
		if((int)diff <= 0)
			return true;
		foreach(var stat in data.missions) {
			if(stat.id == mission.ident && stat.victory)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Maps EASY, NORMAL and HARD to indices 0–2; any other difficulty, or a missing or short
	/// array, reads 0.
	/// </summary>
	public int GetMissionRestarts(string id, IgMissionDifficulty d) {
		var stat = Array.Find(data.missions, x => x.id == id);
		if(stat == null || stat.restarts == null || stat.restarts.Length == 0)
			return 0;
		var n = -1;
		switch(d) {
		case IgMissionDifficulty.EASY:
			n = 0;
			break;
		case IgMissionDifficulty.NORMAL:
			n = 1;
			break;
		case IgMissionDifficulty.HARD:
			n = 2;
			break;
		}

		if(stat.restarts.Length <= n || n < 0)
			return 0;
		return stat.restarts[n];
	}

	/// <summary>
	/// SetMissionPlayed first guarantees a status record exists, so the mission id must not be
	/// empty. The count starts at 1 for a new zone and difficulty pair and increments afterwards.
	/// </summary>
	public void SetGrindZoneUsed(string _mid, IgMissionDifficulty _diff, string _id) {
		SetMissionPlayed(_mid);
		var stat = Array.Find(data.missions, x => x.id == _mid);

		GrindStatus zone = null;
		var idx = -1;
		if(stat.grinds == null || stat.grinds.Length == 0 || (idx = Array.FindIndex(stat.grinds, obj => obj.id == _id && obj.diff == _diff)) == -1) {
			zone = new GrindStatus();
			zone.diff = _diff;
			zone.id = _id;
			zone.count = 1;
			if(stat.grinds == null || stat.grinds.Length == 0)
				stat.grinds = new GrindStatus[] { zone };
			else
				IgUtils.ArrayAppend(ref stat.grinds, zone);
		}
		else {
			zone = stat.grinds[idx];
			zone.count ++;
		}
		Modified();
	}

	public int GetGrindZoneUsed(string _mid, IgMissionDifficulty _diff, string _id) {
		var stat = Array.Find(data.missions, x => x.id == _mid);
		if(stat == null || stat.grinds == null)
			return 0;
		var zone = Array.Find(stat.grinds, obj => obj.id == _id && obj.diff == _diff);
		if(zone == null)
			return 0;
		return zone.count;
	}

	public void SetMissionPlayed(string mission) {
		UpdateMissionState(mission, false, IgMissionDifficultyLim.min, false, null, 0, false);
	}

	public void SetMissionCompleted(string mission, IgMissionDifficulty d) {
		UpdateMissionState(mission, true, d, false, null, 0, false);
	}

	public void SetMissionBuyed(string mission) {
		UpdateMissionState(mission, false, IgMissionDifficultyLim.min, false, null, 0, true);
	}

	public bool IsMissionBuyed(string mission) {
		return data.missions.Any(m => m.id == mission && m.wasbuy);
	}

	/// <summary>
	/// A restart records round 0, so restarted runs never raise maxRound.
	/// </summary>
	public void OnGameEvent(IgGameEvent.MissionEnd evnt) {
		if(evnt.mission != null) {
			UpdateMissionState(evnt.mission.ident, evnt.victory, evnt.difficulty, evnt.restart, evnt.missionResults, evnt.restart ? 0 : evnt.skirmishRounds, false);
		}
	}

	/// <summary>
	/// Creates the record on first contact and keeps the highest round. A victory sets the flags,
	/// raises the difficulty, records it once in diffs, overwrites results and runs
	/// UpdatePackProgress so pack unlocks follow immediately. A restart increments the
	/// per-difficulty counter, with the array created at 3 slots.
	/// </summary>
	private void UpdateMissionState(string id, bool victory, IgMissionDifficulty difficulty, bool restart, object results, int round, bool buy) {
		if(string.IsNullOrEmpty(id))
			return;
		
		var stat = Array.Find(data.missions, x => x.id == id);
		if(stat == null) {
			IgUtils.ArrayAppend(ref data.missions, stat = new MissionStatus() { id = id, difficulty = IgMissionDifficultyLim.min, maxRound = round});
		}
		IgMath.UpdateMax(ref stat.maxRound, round);
		if(buy)
			stat.wasbuy = true;
		if(victory) {
			stat.victory = true;
			if(difficulty > stat.difficulty)
				stat.difficulty = difficulty;
			IgUtils.ArrayAppendUnique(ref stat.diffs, (int)difficulty);
			stat.results = results;
			UpdatePackProgress();
		}
		if(restart) {
			var idx = -1;
			switch(difficulty) {
			case IgMissionDifficulty.EASY:
				idx = 0;
				break;
			case IgMissionDifficulty.NORMAL:
				idx = 1;
				break;
			case IgMissionDifficulty.HARD:
				idx = 2;
				break;
			}
			if(idx != -1) {
				if(stat.restarts == null)
					stat.restarts = new int[3];
				stat.restarts[idx] ++;
			}
		}
		Modified();
	}

	/// <summary>
	/// True only when this exact difficulty was won; a higher win does not count.
	/// </summary>
	public bool IsMissionDifficultyVictoried(string id, IgMissionDifficulty diff) {
		var stat = Array.Find(data.missions, x => x.id == id);
		if(stat == null || stat.diffs == null || stat.diffs.Length == 0)
			return false;
		var d = (int)diff;
		if(Array.FindIndex(stat.diffs, obj => obj == d) != -1)
			return true;
		return false;
	}
	#endregion

	/// <summary>
	/// Runs from the constructor before any tutorial switch, so sdata is the main profile here.
	/// </summary>
	void InitInventory() {
		var v = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables();
		sdata.SetMoney(v.start_coins_count, this);
		sdata.SetGems(v.start_gems_count, this);
	}

	public string GetPlayerName() {
		return "Player";
	}

	#region skip tutorial helpers
	/// <summary>
	/// Marks the mission and team hints as seen and clears the new marker on every available
	/// character that has a unit record.
	/// </summary>
	public void SkipOnlyTutorialHints() {
		SetHint(TutorialHint.MISSIONS_ABOUT, true);
		SetHint(TutorialHint.MISSIONS_SELECT_COMP, true);
		SetHint(TutorialHint.MISSIONS_SELECT_NEXT, true);
		SetHint(TutorialHint.TEAM_CAROUSEL, true);
		SetHint(TutorialHint.TEAM_CAROUSEL_FIXED, true);

		var stats = IgSingletonClassic<IgDatabase>.instance.Stats();
		if(stats == null || stats.Length == 0)
			return;
		for(var i=0; i<stats.Length; i++) {
			if(!IsCharacterAvailable(stats[i].id))
				continue;
			var info = GetUnitInfo(stats[i].id);
			if(info == null)
				continue;
			ToOldUnit(info.id);
		}
	}

	/// <summary>
	/// Marks each tutorial pack mission won on EASY, which also runs UpdatePackProgress, before
	/// skipping the hints and reporting the skip.
	/// </summary>
	public void SkipTutorial(IgDatabase.Mission mision) {
		var id_pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
		if(id_pack != null && id_pack.missions != null && id_pack.missions.Length > 0) {
			for (int i=0; i<id_pack.missions.Length; i++)
				SetMissionCompleted(id_pack.missions[i].ident, IgMissionDifficulty.EASY);
		}

		SkipOnlyTutorialHints();
		IgStatistics.SkipTutorial(mision);
	}
	#region NextMission

	/// <summary>
	/// Parameters for the first mission of the MEX pack, or null when that pack is missing or
	/// empty.
	/// </summary>
	public IgMissionParameters SkipTutorialNextMission() {
		var id_pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX);
		if(id_pack != null && id_pack.missions != null && id_pack.missions.Length > 0) {
			var mp = new IgMissionParameters();
			mp.mission = id_pack.missions[0];
			return mp;
		}
		return null;
	}
	#endregion
	/// <summary>
	/// An empty id counts as already owned, so callers can treat no reward as granted.
	/// </summary>
	public bool HasSpecialReward(string id) {
		if(string.IsNullOrEmpty(id))
			return true;
		if(sdata.specialRewards == null || sdata.specialRewards.Length == 0)
			return false;
		return Array.FindIndex(sdata.specialRewards, obj => obj == id) != -1;
	}

	public void SetSpecialReward(string id) {
		if(string.IsNullOrEmpty(id))
			return;
		if(sdata.specialRewards == null || sdata.specialRewards.Length == 0)
			sdata.specialRewards = new string[] { id };
		else
			IgUtils.ArrayAppendUnique(ref sdata.specialRewards, id);
		Modified();
	}
	#endregion

	#region debug
	/// <summary>
	/// Tied to whether the chests hint has been seen.
	/// </summary>
	public bool IsChestButtonAvailable() {
		return GetHint(TutorialHint.UNIT_INFO_CHESTS);
	}

	public void DebugRemoveCompleteChallenge(string id) {
		if(data.completeChallenges == null)
			return;
		IgUtils.ArrayRemoveIf(ref data.completeChallenges, x => x.id == id);
		Modified();
	}

	public void DebugResetUnitInfo() {
		sdata.unitInfos = new UnitInfo[0];
		Modified();
	}

	public void DebugResetTeam() {
		data.team = new string[MAX_TEAM_SIZE];
		Modified();
	}

	public void DebugResetTutorialHints() {
		ResetAllHints();
	}
	#endregion

	/// <summary>
	/// Unlike GetUnitInfo, this never creates a record.
	/// </summary>
	public bool HasUnitInfo(string id) {
		return Array.FindIndex(sdata.unitInfos, e => e.id == id) != -1;
	}

	//

	public UnitInfo GetUnitInfo(string id) {
		// Empty and non-ally ids give null. An unknown ally id finds no stat and throws
		// ArgumentException. A new record is bought when the stat is free and flagged new when it
		// comes from a pack. Lookups that create a record do not call Modified.
		if(string.IsNullOrEmpty(id) || !IgDatabase.IsUnitAlly(id))
			return null;

		var tmpdata = sdata;

		var idx = Array.FindIndex(tmpdata.unitInfos, e => e.id == id);
		UnitInfo info = null;
		if(idx != -1) {
			info = tmpdata.unitInfos[idx];
		}
		else {
			var stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(id);
			if(stat == null)
				throw new System.ArgumentException();

			info = new UnitInfo();
			info.desc = new IgUnitDesc();
			info.desc.statId = id;
			info.upgrades = IgUnitUpgrades.Create();
			info.desc.ammunitions = IgUtils.ArrayClone(stat.resources.ammunition);
			info.isbuy = stat.price == 0;
			info.isnew = stat.pack != IgDatabase.MissionPack.Ident.NONE;
			IgUtils.ArrayAppend(ref tmpdata.unitInfos, info);

			return info;
		}
		// Installed DLC characters are set as bought on each lookup of an existing record.
		if(IsDlcCharacter(id)) {
			info.isbuy = true;
		}

		return info;
	}

	public bool UnitWasBuy(string statId) {
		var unit = GetUnitInfo(statId);
		return unit != null ? unit.isbuy : false;
	}

	/// <summary>
	/// Idempotent: returns true without Modified when the unit is already bought.
	/// </summary>
	public bool BuyUnit(string statId) {
		var unit = GetUnitInfo(statId);
		if(unit == null)
			return false;

		if(unit.isbuy)
			return true;

		unit.isbuy = true;
		Modified();

		return true;
	}

	public bool UnitIsNew(string statId) {
		var unit = GetUnitInfo(statId);
		return unit != null ? unit.isnew : false;
	}

	public void ToOldUnit(string statId) {
		var unit = GetUnitInfo(statId);
		if(unit == null)
			return;
		unit.isnew = false;
		Modified();
	}

	//
	public bool IsUnitDead(string id) {
		var tmp = Array.Find(sdata.unitInfos, x => x.id == id);
		return tmp != null ? tmp.isDead : false;
	}

	/// <summary>
	/// The delay is min_time_resurrect × 2^step, where step = clamp(UnitUpgradeCap − 1, 0, 3). For
	/// example, cap 3 and a minimum of 60 give step 2 and 240 seconds; the largest multiplier is 8.
	/// </summary>
	public void SetUnitDead(string id) {
		var info = GetUnitInfo(id);
		if(info == null)
			return;

		var step = Mathf.Clamp(info.upgrades.UnitUpgradeCap - 1, 0, 3);
		var delta = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().min_time_resurrect * (1 << step);
		info.deadTill = DateTimeOffset.Now + new TimeSpan(0, 0, delta);
		Modified();
	}

	public bool ResurrectUnit(string id) {
		var info = GetUnitInfo(id);
		if(info != null && info.isDead) {
			info.deadTill = DateTimeOffset.MinValue;
			Modified();
			IgGameEvent.Fire(new IgGameEvent.UnitResurrected { unit = info.id });
			return true;
		}
		return false;
	}

	/// <summary>
	/// Runs on the pulse registered in the constructor. Resurrects expired units when enabled, then
	/// raises onModify at most once for all changes since the previous pulse.
	/// </summary>
	private void Pulse(float dt) {
		// resurrect units (resurrection == after some time)
		if(isResurrectionEnabled) {
			var now = DateTimeOffset.Now;
			foreach(var info in sdata.unitInfos) {
				if(info.isDead && info.deadTill <= now) {
					ResurrectUnit(info.id);
				}
			}
		}

		if(callOnModify) {
			if(onModify != null)
				onModify();
			callOnModify = false;
		}
	}

	/// <summary>
	/// Step is computed as in SetUnitDead. Step 3 costs mod_resurrect_aa gems; lower steps cost (30
	/// at step 0, otherwise 60 × step) × mod_resurrect_bb coins, so step 2 with bb 5 costs 600.
	/// howMissed stays 0, so the multiplier is 1. An unknown unit costs 0 coins.
	/// </summary>
	public IgCurrency GetResurrectionPrice(string id, out int amount) {
		var info = Array.Find(sdata.unitInfos, x => x.id == id);
		if(info != null) {
			var step = Mathf.Clamp(info.upgrades.UnitUpgradeCap - 1, 0, 3);
			var howMissed = 0;
			IgDatabase.GeneralVariables db = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables();
			if(step >= 3) {
				amount = (howMissed + 1) * db.mod_resurrect_aa;
				return IgCurrency.Gems;
			}
			amount = (step == 0 ? 30 : 60 * step)* db.mod_resurrect_bb * (howMissed + 1);
			return IgCurrency.Money;
		}
		amount = 0;
		return IgCurrency.Money;
	}

	/// <summary>
	/// Returns 0 for bought units and units without an unlock rule. For a named mission it returns
	/// 0 when that mission is available; otherwise it counts unwon progress missions that come
	/// before it in database order, or returns -1 when the mission is not found.
	/// </summary>
	public int NumberMissionsToUnblockUnit(string id) {
		if(UnitWasBuy(id))
			return 0;

		var stat = IgSingletonClassic<IgDatabase>.i.GetStatById(id);
		if(stat == null)
			return 0;

		if(string.IsNullOrEmpty(stat.unblock_mission))
			return 0;

		// A "?n" entry means n completed progress missions are needed. The result is n minus
		// completed minus 1, with a floor of 0, e.g. ?5 with 2 done gives 2. An unparsable number
		// gives -1.
		if(stat.unblock_mission.StartsWith("?")) {
			var n = -1;
			if(!int.TryParse(stat.unblock_mission.Substring(1), out n))
				return -1;
			n = n - GetNumberCompletedMissions() - 1;
			return Mathf.Max(0, n);
		}
		else {
			// Example: packs listing A (won), B (not won), then target C give 1; missions with
			// pack_progress 0 are not counted.
			if(IsMissionAvailable(stat.unblock_mission))
				return 0;
			var count = 0;
			foreach(var pack in IgSingletonClassic<IgDatabase>.i.GetMissionPacks()) {
				foreach(var mi in pack.missions) {
					if(stat.unblock_mission == mi.ident)
						return count;
					if(mi.pack_progress == 0)
						continue;
					if(!IsMissionComplete(mi.ident))
						count ++;
				}
			}
			return -1;
		}
	}

	/// <summary>
	/// Counts won missions that carry pack progress, across all packs.
	/// </summary>
	public int GetNumberCompletedMissions() {
		var count = 0;
		foreach(var pack in IgSingletonClassic<IgDatabase>.i.GetMissionPacks()) {
			foreach(var mi in pack.missions) {
				if(mi.pack_progress == 0)
					continue;
				if(IsMissionComplete(mi.ident))
					count ++;
			}
		}
		return count;
	}

	/// <summary>
	/// Any non-zero result blocks, including -1 for an unparsable or unfound rule.
	/// </summary>
	public bool IsUnitBlockedByMissions(string id) {
		return NumberMissionsToUnblockUnit(id) != 0;
	}

	/// <summary>
	/// Grants every unlocked, non-locked ally unit that missions no longer block.
	/// </summary>
	public void UpdateUnitBuyForMissionProgress() {
		var stats = IgSingletonClassic<IgDatabase>.i.Stats();
		if(stats == null || stats.Length == 0)
			return;
		foreach(var stat in stats) {
			if(stat == null || stat.locked)
				continue;
			if(!IgDatabase.IsUnitAlly(stat.id))
				continue;
			var info = IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(stat.id);
			if(info == null || info.isbuy)
				continue;
			if(IsUnitBlockedByMissions(info.id))
				continue;
			IgSingletonClassic<IgPlayerProfile>.i.BuyUnit(info.id);
		}
	}

	//
	public void Save() {
		// Unforced, so nothing is written when the tags match.
		Save(false);
	}

	/// <summary>
	/// Refreshes the stored bundle version, then serializes; any exception yields null. mSaveTag is
	/// left alone, so saved is unaffected.
	/// </summary>
	public byte[] SaveBinary() {
 		try {
			data.SetBundleVersion(IgApp.bundleVersionNumber);
			return Serialization.UnitySerializer.SerializeForDeserializeInto(data);
		} catch (Exception ) {
			return null;
		}
	}

	/// <summary>
	/// Deserializes into a scratch Data, so a bad blob leaves the current profile untouched. A hash
	/// mismatch sets anticheatError and returns false. Other exceptions return false with
	/// anticheatError still false. Success swaps data in, marks it saved and runs OnGameUpdate.
	/// </summary>
	public bool LoadBinary(byte[] bytes, out bool anticheatError) {
		anticheatError = false;
		try {
			var tmpData = new Data();
			Serialization.UnitySerializer.DeserializeInto(bytes, tmpData);
			var check = tmpData.AnticheatHashCheck();
			if(!check) {
				anticheatError = true;
				return false;
			}
			data = tmpData;
			data.mSaveTag = data.mTag;
			callOnModify = true;
			OnGameUpdate();
			return true;
		} catch (Exception ) {
			return false;
		}
	}

	/// <summary>
	/// Writes when there are unsaved modifications or when forced. The stored bundle version is
	/// updated and the tags are synced before the write.
	/// </summary>
	public void Save(bool force) {
		if(data.mSaveTag != data.mTag || force) {
			data.SetBundleVersion(IgApp.bundleVersionNumber);
			data.mSaveTag = data.mTag;
			IgSingletonMonoBehaviourAuto<IgPrefs>.i.Save(PREFS_KEY, data);
		}
	}

	/// <summary>
	/// On success, forces main mode, swaps data in, marks it saved and runs OnGameUpdate; on
	/// failure the current data stays.
	/// </summary>
	public bool Load() {
		var tmpData = new Data();
		if(IgSingletonMonoBehaviourAuto<IgPrefs>.i.Load(PREFS_KEY, tmpData)) {
			isTutorialMode = false;
			data = tmpData;
			data.mSaveTag = data.mTag;
			callOnModify = true;
			OnGameUpdate();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Copies the cheater hint into PlayerPrefs, verifies the hash, then migrates: challenge ids,
	/// bought missions for old bundles, the icon reset, and the database updater. Modified runs
	/// only when the updater reports a change.
	/// </summary>
	private void OnGameUpdate() {
		if(GetHint(TutorialHint.CHEATER_REPORTED))
			PlayerPrefs.SetString(statisticsReportedKey, "1");
		CheckCheat();

		ConvertOldChallenges(data.currentChallenges);
		ConvertOldChallenges(data.completeChallenges);

		if(NeedBuyOpenedMissions()) {
			BuyOpenedMissions();
		}

		if(data.twitterPref != null)
			data.twitterPref.userIcon = null; // бракуем использованную картинку

		if(IgDatabaseUpdater.OnUpdateDatabase(this, data))
			Modified();
	}

	private bool NeedBuyOpenedMissions() {
		// Uses the stored bundle version, so this applies to saves last written by a build
		// numbered 100 or lower.
		return bundleVersion <= 100;
	}

	/// <summary>
	/// Marks every recorded mission that is available, ignoring price, as bought.
	/// </summary>
	private void BuyOpenedMissions() {
		if(data.missions == null)
			return;
		foreach(var mstat in data.missions) {
			if(IsMissionAvailable(mstat.id, false)) {
				SetMissionBuyed(mstat.id);
			}
		}
	}

	/// <summary>
	/// Rewrites each non-null challenge id in place through the manager's conversion.
	/// </summary>
	private static void ConvertOldChallenges(Challenge[] list) {
		if(list == null)
			return;
		foreach(var ch in list) {
			if(ch == null)
				continue;
			ch.id = IgChallengesManager.ConvertOldChallengeId(ch.id);
		}
	}

	// anticheating
	private void CheckCheat() {
		// On a mismatch the hash is rebuilt first, so the checkers inside ClearAfterCheat see
		// matching data. The mismatch is then reported non-fatally, and the main profile is
		// cleared only if its values exceed the forced CheckCheat limits.
		if(!data.AnticheatHashCheck()) {
			data.UpdateAnticheatHash();
			ReportCheat(false);
			if(data.CheckCheat(true)) {
				ClearAfterCheat();
			}
		}
	}

	/// <summary>
	/// Zeroes main gems and money and empties main shop stock; tutorial data is untouched.
	/// </summary>
	private void ClearAfterCheat() {
		data.main.SetGems(0, this);
		data.main.SetMoney(0, this);
		data.main.ClearItems(this);
	}

	//
	public void SwitchToMain() {
		// Drops tutorial data without saving it separately and schedules onModify.
		isTutorialMode = false;
		data.DropTutorial();
		callOnModify = true;
	}

	public void SwitchToTutorial() {
		// Each switch creates a fresh tutorial profile, then rebuilds item and ammunition shop
		// states in it and buys free ammunition.
		isTutorialMode = true;
		data.CreateTutorial();
		UpdateShopListForMissionProgress(false); // ammo = false
		UpdateShopListForMissionProgress(true);  // ammo = true
		callOnModify = true;
	}

	public bool IsTutorialProfile() {
		return isTutorialMode;
	}

	/// <summary>
	/// Every mutation funnels through here: the tag bump and rehash happen now, and the onModify
	/// event follows on the next Pulse.
	/// </summary>
	public void Modified() {
		data.OnModify(this);
		callOnModify = true;
	}

	// etc
	public bool IsChallengesAvailable() {
		// True when any mission with challenges enabled is currently available.
		for(var i=0; i<IgSingletonClassic<IgDatabase>.i.GetMissionsCount(); i++) {
			var m = IgSingletonClassic<IgDatabase>.i.GetMissionByIndex(i);
			if(m.challengesEnabled && IsMissionAvailable(m.ident))
				return true;
		}
		return false;
	}

	public bool IsSkirmishAvailable() {
		// True when any skirmish mission is currently available.
		for(var i=0; i<IgSingletonClassic<IgDatabase>.i.GetMissionsCount(); i++) {
			var m = IgSingletonClassic<IgDatabase>.i.GetMissionByIndex(i);
			if(m.skirmish  && IsMissionAvailable(m.ident))
				return true;
		}
		return false;
	}

	/// <summary>
	/// The stat lookup is dereferenced, so statId must exist in the database.
	/// </summary>
	public bool IsCharacterAvailable(string statId){
		if(!IsCharacterInstalled(statId))
			return false;
		if(!IsMissionPackAvailable(IgSingletonClassic<IgDatabase>.instance.GetStatById(statId).pack))
			return false;
		return true;
	}

	#region dlc
	/// <summary>
	/// Reads the PlayerPrefs key rather than profile data, so the state survives profile resets.
	/// </summary>
	static private bool WasCheatReported() {
		return !string.IsNullOrEmpty(PlayerPrefs.GetString(statisticsReportedKey));
	}

	/// <summary>
	/// The first report sets and saves the key. A fatal first report also blocks IgPrefs saves and
	/// passes CheaterFatality as the report callback; a non-fatal one just reports. Once a report
	/// has been sent, fatal calls go straight to CheaterFatality and non-fatal calls do nothing.
	/// </summary>
	public void ReportCheat(bool fatality) {
		if(!WasCheatReported()) {
			PlayerPrefs.SetString(statisticsReportedKey, "1");
			IgUtils.PlayerPrefsSave();

			if(fatality) {
				IgPrefs.BlockSave();
				IgStatistics.ReportCheat(()=>CheaterFatality());
			}
			else
				IgStatistics.ReportCheat(null);
		}
		else if(fatality)
			CheaterFatality();
	}

	/// <summary>
	/// Never returns: spins in an empty loop on the calling thread.
	/// </summary>
	static private void CheaterFatality() {
		while(true)
			;
	}

	/// <summary>
	/// A pack needs a database entry with at least one mission; SOMA additionally needs its IgDLC
	/// check to pass.
	/// </summary>
	public bool IsMissionPackInstalled(IgDatabase.MissionPack.Ident id)
	{
		var mp = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(id);
		if(mp == null)
			return false;
		if(mp.missions == null || mp.missions.Length == 0)
			return false;
		switch(id) {
		case IgDatabase.MissionPack.Ident.SOMA:		return IgDLC.CheckDLC(10000000);
		default:							return true;
		}
	}
	/// <summary>
	/// Only SOMA can be a DLC pack; UpdatePackProgress treats such a pack as bought.
	/// </summary>
	public bool IsDlcMissionPack(IgDatabase.MissionPack.Ident id) {
		switch(id) {
		case IgDatabase.MissionPack.Ident.SOMA:		return IgDLC.IsDLC(10000000);
		default:							return false;
		}
	}

	/// <summary>
	/// Stats the database does not know count as installed, while locked stats never do; three
	/// character ids also need their IgDLC check.
	/// </summary>
	public bool IsCharacterInstalled(string statId) {
		var stat = IgSingletonClassic<IgDatabase>.i.GetStatById(statId);
		if(stat == null)
			return true;
		if(stat.locked)
			return false;
		if(statId == "CHA_Scout_2")			return IgDLC.CheckDLC(10000001);
		if(statId == "CHA_Machinegun_2")	return IgDLC.CheckDLC(10000002);
		if(statId == "CHA_Sniper_2")		return IgDLC.CheckDLC(10000003);
		return true;
	}

	/// <summary>
	/// These three ids are the only possible DLC characters; GetUnitInfo marks them bought.
	/// </summary>
	public bool IsDlcCharacter(string statId) {
		if(statId == "CHA_Scout_2")			return IgDLC.IsDLC(10000001);
		if(statId == "CHA_Machinegun_2")	return IgDLC.IsDLC(10000002);
		if(statId == "CHA_Sniper_2")		return IgDLC.IsDLC(10000003);
		return false;
	}

	/// <summary>
	/// Four ammunition packs are gated by IgDLC checks; all others count as installed.
	/// </summary>
	public bool IsAmmunitionPackInstalled(IgDatabase.AmmunitionPack ammPack) {
		switch(ammPack) {
		case IgDatabase.AmmunitionPack.City:		return IgDLC.CheckDLC(10000004);
		case IgDatabase.AmmunitionPack.Desert:		return IgDLC.CheckDLC(10000005);
		case IgDatabase.AmmunitionPack.ExtraWeapon:	return IgDLC.CheckDLC(10000006);
		case IgDatabase.AmmunitionPack.Somali:		return IgDLC.CheckDLC(10000000);
		default:									return true;
		}
	}
	#endregion

	#region FAKE
	public delegate void ChangeShopMoney();
	public ChangeShopMoney changeMoneyGood;
	public ChangeShopMoney changeMoneyBad;

	private static System.Predicate<ShopState> stateFilterFirst;
	private static System.Predicate<ShopState> stateFilterSecond;

	private static Dictionary<string, int> countsFirst;
	private static Dictionary<string, int> countsSecond;
	#endregion

	/// <summary>
	/// Raised from Pulse, at most once per pulse, after Modified, loads or mode switches.
	/// </summary>
	public event Action onModify;
	/// <summary>
	/// Receives the signed amount, negative for spending, together with the currency changed.
	/// </summary>
	public event Action<int, IgCurrency> onChangeMoney;
}

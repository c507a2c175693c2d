using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// The game's tables: missions and mission packs, units' stats and upgrades, skills, ammunition, shop
/// items, recipes, loot and chests, bank items, grind zones, comics pages, special rewards and the
/// general variables. Load() reads them from the data file DatabaseFile (a text resource, which
/// IgUpdater may replace by an update). Records are filled field by field from the file: a field
/// marked SkipAutoDatabaseLoad is set by the database itself after loading, a field marked
/// DefaultValueDatabaseLoad keeps its initial value when the entry leaves it out, and every other
/// field must be present in the entry.
/// </summary>
public class IgDatabase : IgSingletonClassic<IgDatabase>
{
	public const string DatabaseFile = "Data/Database";

	/// <summary>AP modifier used in AP expressions when the unit it should come from is missing.</summary>
	public const float ap_mod_static = 1.0f;

	public enum LootChestType
	{
		COINS,
		GEMS,
		ITEM,
		C_ITEM,
	}

	public enum LootType
	{
		Money,
		Chest,
	}

	public enum AmmunitionPack
	{
		None,
		City,
		Desert,
		ExtraWeapon,
		Somali,
	}

	/// <summary>
	/// What an effect already on a unit does when the unit gets another skill: stays, is removed,
	/// or keeps the new skill off.
	/// </summary>
	public enum SkillsCoexistenceMode
	{
		Coexist,
		Remove,
		Deny,
	}

	#region Records

	public class Mission
	{
		/// <summary>
		/// The upgrades a fixed-team mission gives one of its characters, as levels of its primary
		/// parameters.
		/// </summary>
		public class CharacterState
		{
			public string id;
			[DefaultValueDatabaseLoad] public int level;
			[DefaultValueDatabaseLoad] public int health;
			[DefaultValueDatabaseLoad] public int ap;
			[DefaultValueDatabaseLoad] public int armor;

			[SkipAutoDatabaseLoad] public IgUnitUpgrades upgrades;
		}

		/// <summary>Every mission of the loaded database, in the order of the data.</summary>
		public static List<Mission> allMissions = new List<Mission>();

		public string ident;
		public string scene;
		[DefaultValueDatabaseLoad] public string statistics_id;
		[DefaultValueDatabaseLoad] public string[] geometry;
		[DefaultValueDatabaseLoad] public IgAudioManager.TypeSound sound_type;
		[DefaultValueDatabaseLoad] public string[] posvar;
		/// <summary>Progress the mission adds to its pack; 0 marks a side mission.</summary>
		[DefaultValueDatabaseLoad] public int pack_progress = 1;
		[DefaultValueDatabaseLoad] public int price_buy;
		[DefaultValueDatabaseLoad] public bool energy;
		[DefaultValueDatabaseLoad] public int energy_recovery;
		/// <summary>Free restarts per difficulty, from CASUAL up; a missing entry means no limit.</summary>
		[DefaultValueDatabaseLoad] public int[] free_restarts;
		[DefaultValueDatabaseLoad] public bool lockDifficulty;
		[DefaultValueDatabaseLoad] public bool isTutorial;
		[DefaultValueDatabaseLoad] public bool isMiniTutorial;
		[DefaultValueDatabaseLoad] public bool skirmish;
		[DefaultValueDatabaseLoad] public bool challengesEnabled;
		[DefaultValueDatabaseLoad] public bool auto_load;
		[DefaultValueDatabaseLoad] public int reward;
		[DefaultValueDatabaseLoad] public int reward_next;
		[DefaultValueDatabaseLoad] public int[] reward_wave = new int[0];
		[DefaultValueDatabaseLoad] public bool fixed_team;
		[DefaultValueDatabaseLoad] public string[] team = new string[0];
		[DefaultValueDatabaseLoad] public string[] teamList = new string[0];
		[DefaultValueDatabaseLoad] public int min_team = 1;
		[DefaultValueDatabaseLoad] public CharacterState[] characters = new CharacterState[0];
		[DefaultValueDatabaseLoad] public string[] novellLangs;

		[SkipAutoDatabaseLoad] public MissionPack pack;
		/// <summary>The mission before and after this one in its pack, among the missions of its kind (progress or side).</summary>
		[SkipAutoDatabaseLoad] public Mission prev;
		[SkipAutoDatabaseLoad] public Mission next;

		public IgLocalizationTag GetNameTag()
		{
			return new IgLocalizationTag("NAME_MISSION_" + ident.ToUpper());
		}

		public IgLocalizationTag GetAboutTag()
		{
			return new IgLocalizationTag("DESC_MISSION_" + ident.ToUpper());
		}

		public bool FixedTeamMode()
		{
			return fixed_team;
		}

		public bool HasFixedTeam()
		{
			return team != null && Array.Exists(team, obj => !string.IsNullOrEmpty(obj));
		}

		public CharacterState GetTeamCharacterState(string statId)
		{
			if (characters == null)
				return null;
			return Array.Find(characters, obj => obj != null && obj.id == statId);
		}

		/// <summary>
		/// -1 means the restarts on this difficulty are not limited.
		/// </summary>
		public int GetMaxFreeRestartCount(IgMissionDifficulty difficulty)
		{
			int index = (IgMissionDifficultyIndex)difficulty;
			if (free_restarts == null || index < 0 || index >= free_restarts.Length)
				return -1;
			return free_restarts[index];
		}

		/// <summary>
		/// True for the last mission of the tutorial pack that adds progress.
		/// </summary>
		public bool IsLastTutorial()
		{
			return pack != null && pack.ident == MissionPack.Ident.TUTOR && pack_progress > 0 && next == null;
		}
	}

	public class MissionPack
	{
		public enum Ident
		{
			NONE,
			TUTOR,
			MEX,
			SOMA,
			KNDR,
		}

		public Ident ident;
		public Mission[] missions;
		/// <summary>The pack that must be generally completed to unlock this one.</summary>
		[DefaultValueDatabaseLoad] public Ident condition;
		/// <summary>Progress needed to complete the pack; 0 in the data means all its progress.</summary>
		[DefaultValueDatabaseLoad] public int entirety;
		[DefaultValueDatabaseLoad] public int price_buy;
		[DefaultValueDatabaseLoad] public int price_unlock;

		[SkipAutoDatabaseLoad] public MissionPack next;

		public bool isEmpty
		{
			get { return missions == null || missions.Length == 0; }
		}

		public IgLocalizationTag GetNameTag()
		{
			return new IgLocalizationTag("NAME_PACK_" + ident.ToString());
		}

		public IgLocalizationTag GetCountryTag()
		{
			return new IgLocalizationTag("DESC_PACK_" + ident.ToString());
		}

		public IEnumerator GetCountryTags()
		{
			yield return GetCountryTag();
		}
	}

	/// <summary>
	/// Loot and bonus chances and reward bonuses of one mission; the entry "default" serves the
	/// missions that have none.
	/// </summary>
	public class MissionVariables
	{
		public string id;
		[DefaultValueDatabaseLoad] public bool drop_chest = true;
		[DefaultValueDatabaseLoad] public int bonus_chance_casual;
		[DefaultValueDatabaseLoad] public int bonus_chance_easy;
		[DefaultValueDatabaseLoad] public int bonus_chance_normal;
		[DefaultValueDatabaseLoad] public int bonus_chance_hard;
		[DefaultValueDatabaseLoad] public int bonus_chance_skirmish;
		[DefaultValueDatabaseLoad] public float reward_bonus_casual;
		[DefaultValueDatabaseLoad] public float reward_bonus_easy;
		[DefaultValueDatabaseLoad] public float reward_bonus_normal;
		[DefaultValueDatabaseLoad] public float reward_bonus_hard;
	}

	public class GeneralVariables
	{
		public int start_coins_count;
		public int start_gems_count;
		public int energy_max_count;
		public int energy_price_gems;
		public int cap_unlock_gems_step;
		public int chest_green_gems;
		public int chest_gold_gems;
		public int min_time_resurrect;
		public int mod_resurrect_aa;
		public int mod_resurrect_bb;
		public int loot_values;
		public int loot_dev;
		public int loot_rounding;
		public int loot_casual_factor;
		public int loot_tank_victims;
		/// <summary>Turns a dead unit that can be resurrected lies on the field.</summary>
		public int death_countdown;
		public float reward_base_factor_normal;
		public float reward_base_factor_hard;
		public float reward_bonus_part_minimum;
		public float reward_bonus_part_medium;
		public float reward_bonus_part_maximum;
		public int reward_mod_onestar;
		public int reward_mod_twostar;
		public int reward_mod_threestar;
		public int reward_mod_loose;
		public int reward_mod_surrender;
		public int low_coins;
		public int low_coins_check;
		public int low_gems;
		public int low_gems_check;
		[DefaultValueDatabaseLoad] public string menuIconLinkURL;
	}

	public class Stat
	{
		public class StatResources
		{
			[DefaultValueDatabaseLoad] public string model;
			/// <summary>Default ammunition, one id per AmmunitionType slot.</summary>
			[DefaultValueDatabaseLoad] public string[] ammunition = new string[0];
		}

		public string id;
		public IgUnit.Class clas;
		[DefaultValueDatabaseLoad] public int level = 1;
		[DefaultValueDatabaseLoad] public int health;
		[DefaultValueDatabaseLoad] public int armor;
		[DefaultValueDatabaseLoad] public int ap;
		/// <summary>Scale of AP changes on the unit; 0 takes ap_mod_static.</summary>
		[DefaultValueDatabaseLoad] public float ap_mod;
		[DefaultValueDatabaseLoad] public int move_cost = 1;
		[DefaultValueDatabaseLoad] public int loot_base;
		[DefaultValueDatabaseLoad] public int threat_level;
		[DefaultValueDatabaseLoad] public Skill primary_skill;
		[DefaultValueDatabaseLoad] public Skill secondary_skill_a;
		[DefaultValueDatabaseLoad] public Skill secondary_skill_b;
		/// <summary>Skill used for return fire in place of the primary one.</summary>
		[DefaultValueDatabaseLoad] public Skill special_rf;
		/// <summary>Skill that fires when the unit dies.</summary>
		[DefaultValueDatabaseLoad] public Skill mortal_skill;
		/// <summary>Bonus skills the unit's kills may drop, one per threat level of the victim.</summary>
		[DefaultValueDatabaseLoad] public Skill[] bonus = new Skill[0];
		[DefaultValueDatabaseLoad] public StatResources resources = new StatResources();
		[DefaultValueDatabaseLoad] public int price;
		[DefaultValueDatabaseLoad] public MissionPack.Ident pack;
		[DefaultValueDatabaseLoad] public bool fixed_armor;
		/// <summary>Skills whose effects the unit does not take.</summary>
		[DefaultValueDatabaseLoad] public string[] immune;
		[DefaultValueDatabaseLoad] public bool locked;
		/// <summary>A mission ident, or "?n" for n completed progress missions.</summary>
		[DefaultValueDatabaseLoad] public string unblock_mission;
		[DefaultValueDatabaseLoad] public bool no_bury;
		[DefaultValueDatabaseLoad] public bool no_return_fire;
		[DefaultValueDatabaseLoad] public bool stationary;
		[DefaultValueDatabaseLoad] public string blockUnitInfoTypes;
	}

	public class PrimaryUpgrade
	{
		public class Content
		{
			/// <summary>A negative price is a price in gems.</summary>
			[DefaultValueDatabaseLoad] public int price;
			[DefaultValueDatabaseLoad] public int delta;
			[DefaultValueDatabaseLoad] public int cap;
		}

		public string id;
		[DefaultValueDatabaseLoad] public List<Content> health = new List<Content>();
		[DefaultValueDatabaseLoad] public List<Content> ap = new List<Content>();
		[DefaultValueDatabaseLoad] public List<Content> armor = new List<Content>();
		[DefaultValueDatabaseLoad] public List<Content> level = new List<Content>();
	}

	public class SecondaryUpgrade
	{
		public class Content
		{
			[DefaultValueDatabaseLoad] public int price;
			[DefaultValueDatabaseLoad] public int cap;
			/// <summary>Skills raised one level together with this step.</summary>
			[DefaultValueDatabaseLoad] public string[] additional = new string[0];
			[DefaultValueDatabaseLoad] public int use_cost;
			[DefaultValueDatabaseLoad] public int cooldown;
			[DefaultValueDatabaseLoad] public int duration;
			[DefaultValueDatabaseLoad] public int target_damage;
			[DefaultValueDatabaseLoad] public int splash_damage;
			[DefaultValueDatabaseLoad] public int pierce;
			[DefaultValueDatabaseLoad] public bool ignore_armor;
			[DefaultValueDatabaseLoad] public IgExpression ap_change_max = IgExpression.zero;
			[DefaultValueDatabaseLoad] public IgExpression ap_change_current = IgExpression.zero;
			[DefaultValueDatabaseLoad] public IgExpression target_damage_change = IgExpression.zero;
		}

		public string skillId;
		[DefaultValueDatabaseLoad] public List<Content> skillupgrades = new List<Content>();
	}

	/// <summary>
	/// What each unit level-up raises: one row per level, naming health, armor, ap or skill ids.
	/// </summary>
	public class UpgradesPack
	{
		public string id;
		[DefaultValueDatabaseLoad] public List<string[]> upgrades = new List<string[]>();
	}

	public class Skill
	{
		public enum Target
		{
			NULL,
			Enemy,
			Ally,
			All,
			ReallyAll,
			SelfHostile,
			CellEnemy,
			CellAll,
			CellResurrect,
		}

		public enum BonusType
		{
			NONE,
			HEALTH,
			ARMOR,
			AP,
		}

		public string id;
		[DefaultValueDatabaseLoad] public Target target;
		[DefaultValueDatabaseLoad] public IgSkill.Zone zone;
		[DefaultValueDatabaseLoad] public IgSkill.Weapon weapon;
		[DefaultValueDatabaseLoad] public IgSkill.Logic logic;
		[DefaultValueDatabaseLoad] public IgExpression range = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression target_damage = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression splash_damage = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression move_change = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression health_change = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression pierce = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression duration = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression cooldown = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression use_cost = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression target_damage_change = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression use_cost_change = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression cooldown_change = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression ap_change_max = IgExpression.zero;
		[DefaultValueDatabaseLoad] public IgExpression ap_change_current = IgExpression.zero;
		[DefaultValueDatabaseLoad] public int range_change;
		[DefaultValueDatabaseLoad] public bool range_upgrade;
		[DefaultValueDatabaseLoad] public bool ignore_armor;
		[DefaultValueDatabaseLoad] public float target_radius;
		[DefaultValueDatabaseLoad] public bool multiple_damage;
		[DefaultValueDatabaseLoad] public bool splash_damage_from_target;
		[DefaultValueDatabaseLoad] public float damage_delay;
		[DefaultValueDatabaseLoad] public float damage_duration;
		[DefaultValueDatabaseLoad] public bool destroy_parent;
		[DefaultValueDatabaseLoad] public bool splash_ignore_smoke;
		[DefaultValueDatabaseLoad] public bool target_ignore_smoke;
		[DefaultValueDatabaseLoad] public bool no_long_death;
		[DefaultValueDatabaseLoad] public Skill[] on_attack;
		[DefaultValueDatabaseLoad] public Skill[] on_kill;
		[DefaultValueDatabaseLoad] public DropObject drop_object;
		[DefaultValueDatabaseLoad] public BonusType bonus;
		[DefaultValueDatabaseLoad] public bool drop_bonus;
		[DefaultValueDatabaseLoad] public bool check_side;
		[DefaultValueDatabaseLoad] public bool check_useless;
		[DefaultValueDatabaseLoad] public bool singleton;
		[DefaultValueDatabaseLoad] public bool look_at_attacker;
		[DefaultValueDatabaseLoad] public bool disable_special_idle;
		[DefaultValueDatabaseLoad] public bool major_hp;
		[DefaultValueDatabaseLoad] public bool major_ap;
		/// <summary>Kinds of weapon this skill counts as when it hits drop objects.</summary>
		[DefaultValueDatabaseLoad, EnumMaskDatabaseLoad(typeof(IgSkill.Weapon))] public int affect_objects;
		[DefaultValueDatabaseLoad] public bool blockUnitInfoEffect;
		[DefaultValueDatabaseLoad] public bool blockUnitInfoSkill;
		[DefaultValueDatabaseLoad] public int item_character_level;
		[DefaultValueDatabaseLoad] public string on_attack_effect;
		[DefaultValueDatabaseLoad] public string use_effect_self;
		[DefaultValueDatabaseLoad] public string use_effect_target;
		[DefaultValueDatabaseLoad] public string use_effect_splash;
		[DefaultValueDatabaseLoad] public string on_remove_skill_effect;
	}

	public class DropObject
	{
		public enum Target
		{
			None,
			All,
			Ally,
			Enemy,
		}

		public string id;
		[DefaultValueDatabaseLoad] public Target target;
		[DefaultValueDatabaseLoad] public Target remove;
		[DefaultValueDatabaseLoad] public IgSkill.Zone zone;
		[DefaultValueDatabaseLoad] public string[] prefabs = new string[0];
		[DefaultValueDatabaseLoad] public Skill on_enter;
		[DefaultValueDatabaseLoad] public bool activate;
		[DefaultValueDatabaseLoad] public bool fade;
		[DefaultValueDatabaseLoad] public string on_remove_fx;
		[DefaultValueDatabaseLoad] public bool no_shoot;
		[DefaultValueDatabaseLoad] public bool no_ai_visibility;
		[DefaultValueDatabaseLoad] public bool no_pass;
		[DefaultValueDatabaseLoad] public bool no_fence_pass;
		[DefaultValueDatabaseLoad] public bool no_place;
		[DefaultValueDatabaseLoad] public bool not_hide_corpse;
		[DefaultValueDatabaseLoad] public bool is_target;
		/// <summary>Kinds of weapon whose skills affect the object.</summary>
		[DefaultValueDatabaseLoad, EnumMaskDatabaseLoad(typeof(IgSkill.Weapon))] public int affected_by_skills;
	}

	public class Ammunition
	{
		/// <summary>Ammunition slots of a unit, in the order of its ammunition array.</summary>
		public enum AmmunitionType
		{
			BODY,
			WEAPON,
			WEAPON_SA,
			WEAPON_SB,
		}

		[Flags]
		public enum AmmunitionTypeMask
		{
			BODY = 1 << (int)AmmunitionType.BODY,
			WEAPON = (1 << (int)AmmunitionType.WEAPON) | (1 << (int)AmmunitionType.WEAPON_SA) | (1 << (int)AmmunitionType.WEAPON_SB),
		}

		public string id;
		public AmmunitionType type;
		[DefaultValueDatabaseLoad] public string icon;
		[DefaultValueDatabaseLoad] public int price;
		[DefaultValueDatabaseLoad] public IgCurrency price_type;
		/// <summary>Taken off the price of a later tier in the same currency once this one is bought.</summary>
		[DefaultValueDatabaseLoad] public int discount;
		[DefaultValueDatabaseLoad] public bool isnew;
		[DefaultValueDatabaseLoad] public bool internal_use;
		/// <summary>Item slots the unit gets while it carries this.</summary>
		[DefaultValueDatabaseLoad] public int slot_change;
		[DefaultValueDatabaseLoad] public AmmunitionPack pack;
		[DefaultValueDatabaseLoad] public Skill[] skill;
		[DefaultValueDatabaseLoad] public string bonus_icon;
		[DefaultValueDatabaseLoad] public string bonus_text;
		/// <summary>The tier this one follows.</summary>
		[DefaultValueDatabaseLoad] public Ammunition prev;
		/// <summary>Set for the tiers of a branch that leaves the main chain.</summary>
		[DefaultValueDatabaseLoad] public bool childBranch;

		[SkipAutoDatabaseLoad] public Ammunition next;
		[SkipAutoDatabaseLoad] public Ammunition child;

		public bool CheckType(AmmunitionTypeMask mask)
		{
			return ((int)mask & (1 << (int)type)) != 0;
		}

		public bool IsAmmunitionFor(string statId)
		{
			AmmunitionSource source = IgSingletonClassic<IgDatabase>.i.FindAmmunitionSource(id);
			return source != null && source.type == type && source.IsFor(statId);
		}

		public bool IsAvailable()
		{
			return IsAvailable(IgSingletonClassic<IgPlayerProfile>.i);
		}

		public bool IsAvailable(IgPlayerProfile profile)
		{
			return profile.IsAmmunitionPackInstalled(pack);
		}
	}

	/// <summary>
	/// The look of an ammunition id and the units that can carry it.
	/// </summary>
	public class AmmunitionSource
	{
		public string id;
		public Ammunition.AmmunitionType type;
		public string[] units;
		[DefaultValueDatabaseLoad] public string pose;

		public bool IsFor(string statId)
		{
			return units != null && Array.IndexOf(units, statId) != -1;
		}
	}

	public class ShopItem
	{
		public const string i_gasoline = "i_gasoline";
		public const string i_gasoline_empty = "i_gasoline_empty";
		public const string i_phoenix = "i_phoenix";

		public enum ItemType
		{
			Item,
			Grind,
			Reciper,
			Opener,
			Pill,
			Key,
		}

		public string id;
		public ItemType type;
		/// <summary>False for items that the shop does not sell.</summary>
		[DefaultValueDatabaseLoad] public bool buy;
		[DefaultValueDatabaseLoad] public bool isnew;
		[DefaultValueDatabaseLoad] public MissionPack.Ident pack;
		[DefaultValueDatabaseLoad] public int item_level;
		[DefaultValueDatabaseLoad] public bool useOnDead;
		[DefaultValueDatabaseLoad] public List<ShopItemPack> packs = new List<ShopItemPack>();

		/// <summary>
		/// An item counts as usable in missions; grind items count too unless onlyPlain is set.
		/// </summary>
		public bool IsItem(bool onlyPlain)
		{
			return type == ItemType.Item || (!onlyPlain && type == ItemType.Grind);
		}

		public bool IsItem()
		{
			return IsItem(false);
		}

		public bool IsGrind()
		{
			return type == ItemType.Grind;
		}

		public bool IsReciper()
		{
			return type == ItemType.Reciper;
		}

		public bool IsOpener()
		{
			return type == ItemType.Opener;
		}

		public bool IsAvailable()
		{
			return IsAvailable(IgSingletonClassic<IgPlayerProfile>.i);
		}

		public bool IsAvailable(IgPlayerProfile profile)
		{
			return pack == MissionPack.Ident.NONE || profile.IsMissionPackInstalled(pack);
		}

		/// <summary>
		/// The recipes that turn this item into something the player can have.
		/// </summary>
		public Recipe[] GetValidRecipes()
		{
			return IgSingletonClassic<IgDatabase>.i.recipes.FindAll(r => r.IsFrom(this) && r.IsValid()).ToArray();
		}
	}

	public class ShopItemPack
	{
		public string id;
		public int amount;
		/// <summary>A negative value is a price in gems.</summary>
		public int shop_price_coins;
		[DefaultValueDatabaseLoad] public int promo;
		[SkipAutoDatabaseLoad] public string contains_id;

		public IgCurrencyConverter.Price price
		{
			get { return IgCurrencyConverter.GetItemPrice(this); }
		}
	}

	public class Recipe
	{
		public abstract class AbstractRecipe
		{
			public string id;
			public int count;
		}

		/// <summary>Coins or gems; id is "coins" or "gems".</summary>
		public class CurrencyRecipe : AbstractRecipe
		{
			[SkipAutoDatabaseLoad] public IgCurrencyConverter.Price price;
		}

		public class ItemRecipe : AbstractRecipe
		{
			[SkipAutoDatabaseLoad] public ShopItem item;
		}

		public string id;
		[SkipAutoDatabaseLoad] public AbstractRecipe[] RecipeFrom;
		[SkipAutoDatabaseLoad] public AbstractRecipe[] RecipeTo;

		public bool IsFrom(ShopItem shopItem)
		{
			return Array.Exists(RecipeFrom, obj => obj is ItemRecipe && (obj as ItemRecipe).item == shopItem);
		}

		/// <summary>
		/// Every item the recipe needs or makes must be available.
		/// </summary>
		public bool IsValid()
		{
			Predicate<AbstractRecipe> unavailable = obj => obj is ItemRecipe && !(obj as ItemRecipe).item.IsAvailable();
			return !Array.Exists(RecipeFrom, unavailable) && !Array.Exists(RecipeTo, unavailable);
		}

		/// <summary>
		/// Takes what the recipe needs from the player and gives what it makes. Callers check
		/// beforehand that the player has enough.
		/// </summary>
		public void UseRecipe()
		{
			IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.i;
			foreach (AbstractRecipe r in RecipeFrom)
			{
				if (r is CurrencyRecipe)
					IgCurrencyConverter.SpentCurrency((r as CurrencyRecipe).price, IgReasonForSpending.ConvertItems);
				else
					profile.SpentShopItem((r as ItemRecipe).item.id, r.count);
			}
			foreach (AbstractRecipe r in RecipeTo)
			{
				if (r is CurrencyRecipe)
					IgCurrencyConverter.AddCurrency((r as CurrencyRecipe).price);
				else
					profile.AddShopItem((r as ItemRecipe).item.id, r.count);
			}
			profile.Save();
		}
	}

	public class ExchangeItem
	{
		public string id;
		[DefaultValueDatabaseLoad] public string icon;
		public IgCurrency currency_from;
		public int value_from;
		public IgCurrency currency_to;
		public int value_to;

		public IgCurrencyConverter.Price priceFrom
		{
			get { return new IgCurrencyConverter.Price(currency_from, value_from); }
		}

		public IgCurrencyConverter.Price priceTo
		{
			get { return new IgCurrencyConverter.Price(currency_to, value_to); }
		}
	}

	/// <summary>
	/// One possible content of a chest or grind zone: "coins", "gems", a shop item id or a loot
	/// collection id, with its weight.
	/// </summary>
	public class ChestItem
	{
		public string id;
		public int chance;
	}

	/// <summary>An item given together with coins.</summary>
	public class LootCollection
	{
		public string id;
		public string idI;
		public int coins;
	}

	public class Loot
	{
		public string id;
		public LootType type;
		[DefaultValueDatabaseLoad] public string statistics_id;
		[DefaultValueDatabaseLoad] public string prefab;
		[DefaultValueDatabaseLoad] public int drop_chance;
		[DefaultValueDatabaseLoad] public int open_price;
		[DefaultValueDatabaseLoad] public IgCurrency open_currency;
		/// <summary>Coins given by the entry "coins".</summary>
		[DefaultValueDatabaseLoad] public int coins;
		[DefaultValueDatabaseLoad] public ChestItem[] items = new ChestItem[0];
		/// <summary>The contents of the first openings, in order.</summary>
		[DefaultValueDatabaseLoad] public string[] fixedOpen;

		/// <summary>
		/// Rolls one content by weight. Contents above the item level limit are left out; a better
		/// item keeps only the items of the highest level left; the id fixForceItemId, which came out
		/// every time lately, is left out when anything else remains.
		/// </summary>
		public ChestItem GetRandomItem(int limit, bool forceBetterItem, string fixForceItemId)
		{
			IgDatabase db = IgSingletonClassic<IgDatabase>.i;
			List<ChestItem> list = new List<ChestItem>(items);
			list.RemoveAll(obj => db.GetChestItemLevel(obj.id) > limit);
			if (forceBetterItem)
			{
				List<ChestItem> better = list.FindAll(obj => {
					LootChestType t = db.CalculateLootChestType(obj.id);
					return t == LootChestType.ITEM || t == LootChestType.C_ITEM;
				});
				if (better.Count > 0)
				{
					int best = 0;
					foreach (ChestItem ci in better)
						IgMath.UpdateMax(ref best, db.GetChestItemLevel(ci.id));
					better.RemoveAll(obj => db.GetChestItemLevel(obj.id) < best);
					list = better;
				}
			}
			if (!string.IsNullOrEmpty(fixForceItemId) && list.Exists(obj => obj.id != fixForceItemId))
				list.RemoveAll(obj => obj.id == fixForceItemId);
			return RandomChestItem(list.ToArray());
		}
	}

	public class BankItem
	{
		public string id;
		[DefaultValueDatabaseLoad] public int coins;
		[DefaultValueDatabaseLoad] public int gems;
		[DefaultValueDatabaseLoad] public string real_cost;
		[DefaultValueDatabaseLoad] public string promo;

		public int get_coins { get { return coins; } set { coins = value; } }
		public int get_gems { get { return gems; } set { gems = value; } }
		public string productId { get { return id; } }
		public string price { get { return real_cost; } }
		public int itemCount { get { return coins > 0 ? coins : gems; } }
		public string description { get { return promo; } }
	}

	public class GrindZone
	{
		public string id;
		/// <summary>Items that open the zone.</summary>
		public string[] key_items;
		[DefaultValueDatabaseLoad] public bool use_once;
		public ChestItem[] items;

		public ChestItem GetRandomItem()
		{
			return RandomChestItem(items);
		}
	}

	public class ComicsPicture
	{
		public string picture;
		[DefaultValueDatabaseLoad] public string animation;
		/// <summary>Localization tag of the caption.</summary>
		[DefaultValueDatabaseLoad] public string text;
	}

	public class ComicsPage
	{
		public string id;
		public ComicsPicture[] pictures;
	}

	public class SpecialReward
	{
		public string id;
		/// <summary>"coins", "gems" or a shop item id.</summary>
		public string type;
		public int count;
		/// <summary>The mission whose completion gives the reward; empty for none.</summary>
		[DefaultValueDatabaseLoad] public string mission;

		public bool IsCurrency()
		{
			return type == "coins" || type == "gems";
		}

		public IgCurrencyConverter.Price GetCurrencyPrice()
		{
			return IgCurrencyConverter.GetSpecialRewardPrice(this);
		}

		public bool IsAvailable()
		{
			if (!IsCurrency())
			{
				ShopItem item = IgSingletonClassic<IgDatabase>.i.FindShopItemById(type);
				if (item == null || !item.IsAvailable())
					return false;
			}
			return string.IsNullOrEmpty(mission) || IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(mission);
		}
	}

	/// <summary>Gems given for a challenge mark.</summary>
	public class AwardMark
	{
		public string id;
		public int gems;
	}

	public class ConversionInfo
	{
		public string name;
		public string id;
		[DefaultValueDatabaseLoad] public string label;
		[DefaultValueDatabaseLoad] public string value;
		[DefaultValueDatabaseLoad] public bool repeatable;
	}

	public class MiniGameElement
	{
		public string id;
		[DefaultValueDatabaseLoad] public bool moving = true;
		[DefaultValueDatabaseLoad] public bool alchemyEnabled;
		/// <summary>The element two merged elements of this kind become.</summary>
		[DefaultValueDatabaseLoad] public string alchemy_result;
		[DefaultValueDatabaseLoad] public int startProbability;
		[DefaultValueDatabaseLoad] public int playProbability;
		[DefaultValueDatabaseLoad] public int successProbability;
		[DefaultValueDatabaseLoad] public float timeBonus;
		[DefaultValueDatabaseLoad] public int reward;
		[DefaultValueDatabaseLoad] public string rewardItem;
		[DefaultValueDatabaseLoad] public int rewardItemProbability;

		public string GetAlchemyResult()
		{
			return string.IsNullOrEmpty(alchemy_result) ? id : alchemy_result;
		}
	}

	/// <summary>What an effect of other does when its unit gets skill.</summary>
	public class SkillsCoexistence
	{
		public string skill;
		public string other;
		public SkillsCoexistenceMode mode;
	}

	#endregion

	#region Tables

	public List<MissionPack> missionPacks = new List<MissionPack>();
	public List<Mission> missions = new List<Mission>();
	public List<MissionVariables> missionVariables = new List<MissionVariables>();
	public GeneralVariables generalVariables = new GeneralVariables();
	public Stat[] stats = new Stat[0];
	public List<PrimaryUpgrade> primaryUpgrades = new List<PrimaryUpgrade>();
	public List<SecondaryUpgrade> secondaryUpgrades = new List<SecondaryUpgrade>();
	public List<UpgradesPack> upgradesPacks = new List<UpgradesPack>();
	public Skill[] skills = new Skill[0];
	public List<DropObject> dropObjects = new List<DropObject>();
	public List<SkillsCoexistence> skillsCoexistence = new List<SkillsCoexistence>();
	public Ammunition[] ammunitions = new Ammunition[0];
	public List<AmmunitionSource> ammunitionSources = new List<AmmunitionSource>();
	public List<ShopItem> shopItems = new List<ShopItem>();
	public List<Recipe> recipes = new List<Recipe>();
	public List<ExchangeItem> exchangeList = new List<ExchangeItem>();
	public List<Loot> loots = new List<Loot>();
	public List<LootCollection> lootCollections = new List<LootCollection>();
	public List<BankItem> coinsBMList = new List<BankItem>();
	public List<BankItem> gemsBMList = new List<BankItem>();
	public List<GrindZone> grindZones = new List<GrindZone>();
	public List<ComicsPage> comicsPages = new List<ComicsPage>();
	public List<SpecialReward> specialRewards = new List<SpecialReward>();
	public List<AwardMark> awardMarks = new List<AwardMark>();
	public List<ConversionInfo> conversionInfo = new List<ConversionInfo>();
	public MiniGameElement[] miniGameElements = new MiniGameElement[0];

	public List<ShopItem> AllShopItems
	{
		get { return shopItems; }
	}

	#endregion

	public IgDatabase()
	{
		Load();
	}

	#region Finders

	static T FindById<T>(IEnumerable<T> list, string id, Func<T, string> key) where T : class
	{
		if (id == null || list == null)
			return null;
		foreach (T obj in list)
		{
			if (obj != null && key(obj) == id)
				return obj;
		}
		return null;
	}

	public Mission GetMissionByIdentificator(string ident)
	{
		return FindById(missions, ident, obj => obj.ident);
	}

	public Mission GetMissionByIndex(int index)
	{
		return index >= 0 && index < missions.Count ? missions[index] : null;
	}

	public int GetMissionsCount()
	{
		return missions.Count;
	}

	/// <summary>
	/// The mission played in the scene; with a variant, the one that offers it is preferred.
	/// </summary>
	public Mission GetMissionBySceneName(string scene, string variant)
	{
		List<Mission> found = missions.FindAll(obj => obj.scene == scene);
		if (found.Count == 0)
			return null;
		if (!string.IsNullOrEmpty(variant))
		{
			Mission withVariant = found.Find(obj => obj.posvar != null && Array.IndexOf(obj.posvar, variant) != -1);
			if (withVariant != null)
				return withVariant;
		}
		return found[0];
	}

	public MissionPack GetMissionPackByIdentificator(MissionPack.Ident ident)
	{
		return missionPacks.Find(obj => obj.ident == ident);
	}

	public List<MissionPack> GetMissionPacks()
	{
		return missionPacks;
	}

	public MissionVariables GetMissionVariables(string missionId)
	{
		MissionVariables mv = FindById(missionVariables, missionId, obj => obj.id);
		return mv ?? FindById(missionVariables, "default", obj => obj.id);
	}

	public GeneralVariables GetGeneralVariables()
	{
		return generalVariables;
	}

	public Stat GetStatById(string id)
	{
		return FindById(stats, id, obj => obj.id);
	}

	public Stat[] Stats()
	{
		return stats;
	}

	/// <summary>
	/// Player characters have ids starting with "CHA_", whether or not the database lists them.
	/// </summary>
	public static bool IsUnitAlly(string statId)
	{
		return !string.IsNullOrEmpty(statId) && statId.StartsWith("CHA_", StringComparison.Ordinal);
	}

	public IgUnit.Class GetUnitClass(string statId)
	{
		Stat stat = GetStatById(statId);
		return stat != null ? stat.clas : default(IgUnit.Class);
	}

	public string[] GetDefaultAmmunition(string statId)
	{
		Stat stat = GetStatById(statId);
		return stat != null && stat.resources != null ? stat.resources.ammunition : null;
	}

	public PrimaryUpgrade GetPrimaryUpgrade(string statId)
	{
		return FindById(primaryUpgrades, statId, obj => obj.id);
	}

	public SecondaryUpgrade GetSecondaryUpgrade(string skillId)
	{
		return FindById(secondaryUpgrades, skillId, obj => obj.skillId);
	}

	public UpgradesPack GetUpgradesPack(string statId)
	{
		return FindById(upgradesPacks, statId, obj => obj.id);
	}

	public Skill FindSkill(string id)
	{
		return FindById(skills, id, obj => obj.id);
	}

	public Skill[] Skills()
	{
		return skills;
	}

	public DropObject FindDropObject(string id)
	{
		return FindById(dropObjects, id, obj => obj.id);
	}

	/// <summary>
	/// Skills that stay on units as effects shown in the unit info need its tags.
	/// </summary>
	public bool SkillNeedEffectTags(Skill skill)
	{
		return skill != null && !skill.blockUnitInfoEffect && !skill.duration.IsBaseExpression();
	}

	/// <summary>
	/// Tells what an effect of skill "other" on a unit does when the unit gets "skill"; pairs
	/// missing from the table coexist.
	/// </summary>
	public SkillsCoexistenceMode CheckSkillsCoexistence(string skill, string other)
	{
		SkillsCoexistence rule = skillsCoexistence.Find(obj => obj.skill == skill && obj.other == other);
		return rule != null ? rule.mode : SkillsCoexistenceMode.Coexist;
	}

	public Ammunition FindAmmunitionById(string id)
	{
		return FindById(ammunitions, id, obj => obj.id);
	}

	public AmmunitionSource FindAmmunitionSource(string id)
	{
		return FindById(ammunitionSources, id, obj => obj.id);
	}

	public AmmunitionSource[] FindAmmunitionSourcesToUnit(string statId, Ammunition.AmmunitionType type)
	{
		return ammunitionSources.FindAll(obj => obj.type == type && obj.IsFor(statId)).ToArray();
	}

	public bool IsAmmunitionAvailable(Ammunition ammunition)
	{
		return ammunition != null && ammunition.IsAvailable();
	}

	public ShopItem FindShopItemById(string id)
	{
		return FindById(shopItems, id, obj => obj.id);
	}

	/// <summary>
	/// The phoenix works only while its item is in the game.
	/// </summary>
	public bool IsPhoenixEnabled()
	{
		ShopItem phoenix = FindShopItemById(ShopItem.i_phoenix);
		return phoenix != null && phoenix.IsAvailable();
	}

	public Loot GetLootByIndex(string id)
	{
		return FindById(loots, id, obj => obj.id);
	}

	public Loot GetLootByIndex(int index)
	{
		return index >= 0 && index < loots.Count ? loots[index] : null;
	}

	public int GetLootCount()
	{
		return loots.Count;
	}

	public Loot[] GetLootByType(LootType type)
	{
		return loots.FindAll(obj => obj.type == type).ToArray();
	}

	public LootCollection GetLootCollection(string id)
	{
		return FindById(lootCollections, id, obj => obj.id);
	}

	/// <summary>
	/// "gems" gives gems; a loot collection gives its item with coins, or only coins when it names
	/// no item; a shop item id gives that item; anything else gives coins.
	/// </summary>
	public LootChestType CalculateLootChestType(string id)
	{
		if (id == "gems")
			return LootChestType.GEMS;
		LootCollection collection = GetLootCollection(id);
		if (collection != null)
			return string.IsNullOrEmpty(collection.idI) ? LootChestType.COINS : LootChestType.C_ITEM;
		if (FindShopItemById(id) != null)
			return LootChestType.ITEM;
		return LootChestType.COINS;
	}

	/// <summary>
	/// Coins of a chest content: those of its collection, else the chest's own coins (none without
	/// a chest).
	/// </summary>
	public int GetChestCoins(ChestItem item, Loot loot)
	{
		switch (CalculateLootChestType(item.id))
		{
			case LootChestType.COINS:
			case LootChestType.C_ITEM:
				LootCollection collection = GetLootCollection(item.id);
				if (collection != null)
					return collection.coins;
				return loot != null ? loot.coins : 0;
			default:
				return 0;
		}
	}

	/// <summary>
	/// The item of a chest content, or an empty string.
	/// </summary>
	public string GetChestItem(ChestItem item, Loot loot)
	{
		switch (CalculateLootChestType(item.id))
		{
			case LootChestType.ITEM:
				return item.id;
			case LootChestType.C_ITEM:
				return GetLootCollection(item.id).idI;
			default:
				return string.Empty;
		}
	}

	/// <summary>
	/// Level of the item a chest content gives; coins and gems have level 0.
	/// </summary>
	int GetChestItemLevel(string id)
	{
		string itemId = null;
		switch (CalculateLootChestType(id))
		{
			case LootChestType.ITEM:
				itemId = id;
				break;
			case LootChestType.C_ITEM:
				itemId = GetLootCollection(id).idI;
				break;
		}
		ShopItem shopItem = FindShopItemById(itemId);
		return shopItem != null ? shopItem.item_level : 0;
	}

	static ChestItem RandomChestItem(ChestItem[] items)
	{
		int index = IgMath.RandomItem(items, obj => obj.chance);
		return index >= 0 ? items[index] : null;
	}

	public BankItem GetBankItem(string id)
	{
		return FindById(coinsBMList, id, obj => obj.id) ?? FindById(gemsBMList, id, obj => obj.id);
	}

	public GrindZone GetGrindZoneById(string id)
	{
		return FindById(grindZones, id, obj => obj.id);
	}

	public ComicsPage GetComicsPage(string id)
	{
		return FindById(comicsPages, id, obj => obj.id);
	}

	public List<ComicsPage> GetComicsPages()
	{
		return comicsPages;
	}

	public ConversionInfo FindConversion(string name)
	{
		return FindById(conversionInfo, name, obj => obj.name);
	}

	public MiniGameElement FindMiniGameElement(string id)
	{
		return FindById(miniGameElements, id, obj => obj.id);
	}

	public static IgLocalizationTag GetItemNameTag(string id)
	{
		return new IgLocalizationTag("NAME_" + id.ToUpper());
	}

	public static IgLocalizationTag GetItemDescTag(string id)
	{
		return new IgLocalizationTag("DESC_" + id.ToUpper());
	}

	public static IgLocalizationTag GetAmmunitionNameTag(string id)
	{
		return new IgLocalizationTag("NAME_AMMUNITION_" + id.ToUpper());
	}

	public static IgLocalizationTag GetAmmunitionDescTag(string id)
	{
		return new IgLocalizationTag("DESC_AMMUNITION_" + id.ToUpper());
	}

	public static IgLocalizationTag GetChestNameTag(string id)
	{
		return new IgLocalizationTag("NAME_" + id.ToUpper());
	}

	public static IgLocalizationTag GetChestDescTag(string id)
	{
		return new IgLocalizationTag("DESC_" + id.ToUpper());
	}

	#endregion

	#region Loading

	/// <summary>
	/// Reads every table anew from the data file.
	/// </summary>
	public void Load()
	{
		string text = IgSingletonClassic<IgUpdater>.i.LoadTextResource(DatabaseFile, null);
		if (text == null)
			throw new Exception("can't load resource file " + DatabaseFile);

		var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
		using (JsonDocument document = JsonDocument.Parse(text, options))
		{
			var loader = new Loader(this);
			JsonElement root = document.RootElement;

			generalVariables = new GeneralVariables();
			loader.Fill(generalVariables, root.GetProperty("generalVariables"));
			missionVariables = loader.Table<MissionVariables>(root, "missionVariables");
			missions = loader.Table<Mission>(root, "missions");
			missionPacks = loader.Table<MissionPack>(root, "missionPacks");
			stats = loader.Table<Stat>(root, "stats").ToArray();
			primaryUpgrades = loader.Table<PrimaryUpgrade>(root, "primaryUpgrades");
			secondaryUpgrades = loader.Table<SecondaryUpgrade>(root, "secondaryUpgrades");
			upgradesPacks = loader.Table<UpgradesPack>(root, "upgradesPacks");
			skills = loader.Table<Skill>(root, "skills").ToArray();
			dropObjects = loader.Table<DropObject>(root, "dropObjects");
			skillsCoexistence = loader.Table<SkillsCoexistence>(root, "skillsCoexistence");
			ammunitions = loader.Table<Ammunition>(root, "ammunitions").ToArray();
			ammunitionSources = loader.Table<AmmunitionSource>(root, "ammunitionSources");
			shopItems = loader.Table<ShopItem>(root, "shopItems");
			recipes = loader.Table<Recipe>(root, "recipes");
			exchangeList = loader.Table<ExchangeItem>(root, "exchangeList");
			loots = loader.Table<Loot>(root, "loots");
			lootCollections = loader.Table<LootCollection>(root, "lootCollections");
			coinsBMList = loader.Table<BankItem>(root, "coinsBMList");
			gemsBMList = loader.Table<BankItem>(root, "gemsBMList");
			grindZones = loader.Table<GrindZone>(root, "grindZones");
			comicsPages = loader.Table<ComicsPage>(root, "comicsPages");
			specialRewards = loader.Table<SpecialReward>(root, "specialRewards");
			awardMarks = loader.Table<AwardMark>(root, "awardMarks");
			conversionInfo = loader.Table<ConversionInfo>(root, "conversionInfo");
			miniGameElements = loader.Table<MiniGameElement>(root, "miniGameElements").ToArray();

			// The recipes' parts are read here, since what a part is depends on its id.
			JsonElement recipesJson = root.GetProperty("recipes");
			for (int i = 0; i < recipes.Count; i++)
			{
				recipes[i].RecipeFrom = loader.RecipeParts(recipesJson[i].GetProperty("RecipeFrom"));
				recipes[i].RecipeTo = loader.RecipeParts(recipesJson[i].GetProperty("RecipeTo"));
			}

			loader.ResolveReferences();
		}

		Link();
	}

	/// <summary>
	/// Sets the fields that the data gives only through other records.
	/// </summary>
	void Link()
	{
		Mission.allMissions = missions;
		foreach (Mission m in missions)
		{
			if (string.IsNullOrEmpty(m.statistics_id))
				m.statistics_id = m.ident;
			foreach (Mission.CharacterState cs in m.characters)
			{
				cs.upgrades = IgUnitUpgrades.Create();
				cs.upgrades.GetStatByType(IgUnitUpgrades.ParamType.Level).level = cs.level;
				cs.upgrades.GetStatByType(IgUnitUpgrades.ParamType.Health).level = cs.health;
				cs.upgrades.GetStatByType(IgUnitUpgrades.ParamType.Ap).level = cs.ap;
				cs.upgrades.GetStatByType(IgUnitUpgrades.ParamType.Armor).level = cs.armor;
			}
		}

		MissionPack prevPack = null;
		foreach (MissionPack pack in missionPacks)
		{
			if (prevPack != null)
				prevPack.next = pack;
			prevPack = pack;

			// Progress missions follow one another in the pack's order, and so do side missions.
			int progress = 0;
			Mission lastProgress = null;
			Mission lastSide = null;
			foreach (Mission m in pack.missions)
			{
				m.pack = pack;
				m.next = null;
				if (m.pack_progress > 0)
				{
					m.prev = lastProgress;
					if (lastProgress != null)
						lastProgress.next = m;
					lastProgress = m;
				}
				else
				{
					m.prev = lastSide;
					if (lastSide != null)
						lastSide.next = m;
					lastSide = m;
				}
				progress += m.pack_progress;
			}
			if (pack.entirety == 0)
				pack.entirety = progress;
		}

		// A tier that starts a branch is its parent's child; any other tier is the next one of the
		// tier it follows.
		foreach (Ammunition a in ammunitions)
		{
			if (a.prev == null)
				continue;
			if (a.childBranch && !a.prev.childBranch)
				a.prev.child = a;
			else
				a.prev.next = a;
		}

		foreach (ShopItem item in shopItems)
		{
			foreach (ShopItemPack p in item.packs)
				p.contains_id = item.id;
		}
	}

	/// <summary>
	/// Fills records from the data by their fields' names and types. References to other records
	/// are given by id and set once every table is read.
	/// </summary>
	class Loader
	{
		readonly IgDatabase db;
		readonly Dictionary<Type, Func<string, object>> finders;
		readonly List<Action> fixups = new List<Action>();

		public Loader(IgDatabase db)
		{
			this.db = db;
			finders = new Dictionary<Type, Func<string, object>> {
				{ typeof(Mission), id => db.GetMissionByIdentificator(id) },
				{ typeof(Skill), id => db.FindSkill(id) },
				{ typeof(DropObject), id => db.FindDropObject(id) },
				{ typeof(Ammunition), id => db.FindAmmunitionById(id) },
				{ typeof(ShopItem), id => db.FindShopItemById(id) },
				{ typeof(Stat), id => db.GetStatById(id) },
			};
		}

		public List<T> Table<T>(JsonElement root, string name) where T : new()
		{
			var list = new List<T>();
			JsonElement table;
			if (!root.TryGetProperty(name, out table))
				return list;
			foreach (JsonElement e in table.EnumerateArray())
			{
				T obj = new T();
				Fill(obj, e);
				list.Add(obj);
			}
			return list;
		}

		public void Fill(object obj, JsonElement json)
		{
			foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				if (field.IsDefined(typeof(SkipAutoDatabaseLoad), true))
					continue;

				JsonElement value;
				if (!json.TryGetProperty(field.Name, out value))
				{
					if (field.IsDefined(typeof(DefaultValueDatabaseLoad), true))
						continue;
					throw new FormatException(DatabaseFile + ": " + obj.GetType().Name + " without " + field.Name + " in " + json.GetRawText());
				}

				var mask = (EnumMaskDatabaseLoad)Attribute.GetCustomAttribute(field, typeof(EnumMaskDatabaseLoad));
				if (mask != null)
				{
					field.SetValue(obj, ReadMask(mask.enumType, value));
					continue;
				}

				FieldInfo f = field;
				field.SetValue(obj, Read(field.FieldType, value, x => f.SetValue(obj, x)));
			}
		}

		/// <summary>
		/// A list of enum names becomes the mask with their bits set.
		/// </summary>
		static int ReadMask(Type enumType, JsonElement value)
		{
			if (value.ValueKind == JsonValueKind.Number)
				return value.GetInt32();
			int mask = 0;
			foreach (JsonElement e in value.EnumerateArray())
				mask |= 1 << Convert.ToInt32(Enum.Parse(enumType, e.GetString(), true));
			return mask;
		}

		/// <summary>
		/// Returns the value to store. A reference is returned as null and stored later through
		/// set.
		/// </summary>
		object Read(Type type, JsonElement value, Action<object> set)
		{
			if (value.ValueKind == JsonValueKind.Null)
				return null;
			if (type == typeof(string))
				return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
			if (type == typeof(int))
				return value.GetInt32();
			if (type == typeof(float))
				return value.GetSingle();
			if (type == typeof(bool))
				return value.GetBoolean();
			if (type.IsEnum)
				return value.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, value.GetInt32()) : Enum.Parse(type, value.GetString(), true);
			if (type == typeof(IgExpression))
				return new IgExpression(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText());
			if (type.IsArray)
			{
				Type elementType = type.GetElementType();
				Array array = Array.CreateInstance(elementType, value.GetArrayLength());
				int i = 0;
				foreach (JsonElement e in value.EnumerateArray())
				{
					int index = i++;
					array.SetValue(Read(elementType, e, x => array.SetValue(x, index)), index);
				}
				return array;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				Type elementType = type.GetGenericArguments()[0];
				var list = (IList)Activator.CreateInstance(type);
				foreach (JsonElement e in value.EnumerateArray())
				{
					int index = list.Count;
					list.Add(Read(elementType, e, x => list[index] = x));
				}
				return list;
			}
			Func<string, object> finder;
			if (finders.TryGetValue(type, out finder))
			{
				string id = value.GetString();
				fixups.Add(() => {
					object target = finder(id);
					if (target == null)
						throw new FormatException(DatabaseFile + ": no " + type.Name + " " + id);
					set(target);
				});
				return null;
			}
			object obj = Activator.CreateInstance(type);
			Fill(obj, value);
			return obj;
		}

		public Recipe.AbstractRecipe[] RecipeParts(JsonElement value)
		{
			var parts = new List<Recipe.AbstractRecipe>();
			foreach (JsonElement e in value.EnumerateArray())
			{
				string id = e.GetProperty("id").GetString();
				if (id == "coins" || id == "gems")
				{
					var part = new Recipe.CurrencyRecipe();
					Fill(part, e);
					part.price = new IgCurrencyConverter.Price(id == "gems" ? IgCurrency.Gems : IgCurrency.Money, part.count);
					parts.Add(part);
				}
				else
				{
					var part = new Recipe.ItemRecipe();
					Fill(part, e);
					fixups.Add(() => {
						part.item = db.FindShopItemById(part.id);
						if (part.item == null)
							throw new FormatException(DatabaseFile + ": no ShopItem " + part.id);
					});
					parts.Add(part);
				}
			}
			return parts.ToArray();
		}

		public void ResolveReferences()
		{
			foreach (Action fixup in fixups)
				fixup();
		}
	}

	#endregion
}

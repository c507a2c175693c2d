/*
 * Answers and applies unit upgrades by pairing a unit's saved IgUnitUpgrades with database tables
 * for its stats, fetched once in the constructor. Non-negative ParamType values (Health, Ap,
 * Armor, Level) use rows of the primary upgrade and a Stat level; negative ones (SecondaryA,
 * SecondaryB, Damage) use a skill table and a Skill record found by id. Level L means rows 0 to
 * L-1 are bought, so row L gives the next price or bonus and the row count is the max level.
 * Upgrade methods change the IgUnitUpgrades in place.
 */
using System;
using System.Collections.Generic;

using com.ootii.Messages;

public class IgUnitUpgradeHelper
{
	/// <summary>
	/// Keeps the stats id for later pack lookups and fetches the tables; a skill missing from the
	/// stats leaves its field null, which the accessors treat as an empty id or zero rows. Damage
	/// uses the stats' primary skill, looked up as a secondary upgrade.
	/// </summary>
	public IgUnitUpgradeHelper (IgDatabase.Stat _stats, IgUnitUpgrades _upgrades) {
		this.statsId = _stats.id;
		this.upgrades = _upgrades;

		this.primaryUpgrade = IgDatabase.i.GetPrimaryUpgrade(this.statsId);

		if ( _stats.secondary_skill_a != null ) {
			this.secondary_a = IgDatabase.i.GetSecondaryUpgrade(_stats.secondary_skill_a.id);
		}

		if ( _stats.secondary_skill_b != null ) {
			this.secondary_b = IgDatabase.i.GetSecondaryUpgrade(_stats.secondary_skill_b.id);
		}

		if ( _stats.primary_skill != null ) {
			this.damage_skill = IgDatabase.i.GetSecondaryUpgrade(_stats.primary_skill.id);
		}
	}

	/// <summary>
	/// Maps the three skill-based params to their table's skill id; primary params and null tables
	/// give string.Empty.
	/// </summary>
	public string GetSecondarySkillId ( IgUnitUpgrades.ParamType type ) {
		switch (type) {
			case IgUnitUpgrades.ParamType.SecondaryA:
				return this.secondary_a == null ? string.Empty : this.secondary_a.skillId;
			case IgUnitUpgrades.ParamType.SecondaryB:
				return this.secondary_b == null ? string.Empty : this.secondary_b.skillId;
			case IgUnitUpgrades.ParamType.Damage:
				return this.damage_skill == null ? string.Empty : this.damage_skill.skillId;

			default:
				return string.Empty;
		}
	}

	public int GetParamUpgradeLevel ( IgUnitUpgrades.ParamType type ) {
		// Primary stats go through GetStatByType, which grows the stats array when the index is
		// past its end.
		if ( (int)type >= 0 ) {
			return this.upgrades.GetStatByType(type).level;
		}

		// FindSkill adds a zero-level record for an id not yet present, so this read can change
		// the saved skills.
		IgUnitUpgrades.Skill skill = this.upgrades.FindSkill(GetSecondarySkillId(type));
		return skill == null ? 0 : skill.level;
	}

	/// <summary>
	/// One table row per purchasable level: a 5-row health table allows levels 0 to 5.
	/// </summary>
	public int GetParamUpgradeMaxLevel ( IgUnitUpgrades.ParamType type ) {
		switch (type) {
			case IgUnitUpgrades.ParamType.Health:
				return this.primaryUpgrade.health.Count;
			case IgUnitUpgrades.ParamType.Ap:
				return this.primaryUpgrade.ap.Count;
			case IgUnitUpgrades.ParamType.Armor:
				return this.primaryUpgrade.armor.Count;
			case IgUnitUpgrades.ParamType.Level:
				return this.primaryUpgrade.level.Count;
			case IgUnitUpgrades.ParamType.SecondaryA:
				return this.secondary_a == null ? 0 : this.secondary_a.skillupgrades.Count;
			case IgUnitUpgrades.ParamType.SecondaryB:
				return this.secondary_b == null ? 0 : this.secondary_b.skillupgrades.Count;
			case IgUnitUpgrades.ParamType.Damage:
				return this.damage_skill == null ? 0 : this.damage_skill.skillupgrades.Count;

			default:
				return 0;
		}
	}

	/// <summary>
	/// Price of the step from level to level + 1, read from row [level]; e.g. level 2 of a 3-row
	/// table reads row 2, while level 3 returns the default price in Money.
	/// </summary>
	public IgCurrencyConverter.Price GetParamUpgradePrice ( IgUnitUpgrades.ParamType type, int level ) {
		IgCurrencyConverter.Price result = new IgCurrencyConverter.Price();
		result.curr = IgCurrency.Money;

		if ( level >= this.GetParamUpgradeMaxLevel(type) ) {
			return result;
		}

		switch (type) {
			case IgUnitUpgrades.ParamType.Health:
				result.price = this.primaryUpgrade.health[level].price;
				break;
			case IgUnitUpgrades.ParamType.Ap:
				result.price = this.primaryUpgrade.ap[level].price;
				break;
			case IgUnitUpgrades.ParamType.Armor:
				result.price = this.primaryUpgrade.armor[level].price;
				break;
			case IgUnitUpgrades.ParamType.Level:
				// Level steps replace the whole result, so their currency comes from
				// IgCurrencyConverter rather than the Money set above.
				result = IgCurrencyConverter.GetLevelUpPrice(this.primaryUpgrade.level[level]);
				break;

			case IgUnitUpgrades.ParamType.SecondaryA:
				result.price = this.secondary_a == null ? 0 : this.secondary_a.skillupgrades[level].price;
				break;
			case IgUnitUpgrades.ParamType.SecondaryB:
				result.price = this.secondary_b == null ? 0 : this.secondary_b.skillupgrades[level].price;
				break;
			case IgUnitUpgrades.ParamType.Damage:
				result.price = this.damage_skill == null ? 0 : this.damage_skill.skillupgrades[level].price;
				break;
		}

		return result;
	}

	/// <summary>
	/// Total bonus already bought: sums delta over the first current-level rows, stopping at the
	/// table end. Deltas [10, 15, 20] at level 2 give 10 + 15 = 25; skill params and a null primary
	/// table give 0.
	/// </summary>
	public int CalculatePrimaryBonus ( IgUnitUpgrades.ParamType type ) {

		if ( this.primaryUpgrade == null ) {
			return 0;
		}

		int current_lvl = this.GetParamUpgradeLevel(type);
		List<IgDatabase.PrimaryUpgrade.Content> list = null;

		switch(type) {
			case IgUnitUpgrades.ParamType.Health:
				list = this.primaryUpgrade.health;
				break;
			case IgUnitUpgrades.ParamType.Ap:
				list = this.primaryUpgrade.ap;
				break;
			case IgUnitUpgrades.ParamType.Armor:
				list = this.primaryUpgrade.armor;
				break;
			case IgUnitUpgrades.ParamType.Level:
				list = this.primaryUpgrade.level;
				break;

			default:
				return 0;
		}

		int max_lvl =  this.GetParamUpgradeMaxLevel(type);
		int resultat = 0;

		for ( int i=0; i < current_lvl && i < max_lvl; i++ ) {
			resultat +=  list[i].delta;
		}

		return resultat;
	}

	/// <summary>
	/// Bonus of the next step, the delta at row [current level]: deltas [10, 15, 20] at level 2
	/// give 20, and at level 3 no row matches, so 0.
	/// </summary>
	public int GetPrimaryBonus ( IgUnitUpgrades.ParamType type ) {
		int current_lvl = this.GetParamUpgradeLevel(type);

		if ( current_lvl > this.GetParamUpgradeMaxLevel(type) ) {
			return 0;
		}

		List<IgDatabase.PrimaryUpgrade.Content> list = null;

		switch(type) {
			case IgUnitUpgrades.ParamType.Health:
				list = this.primaryUpgrade.health;
				break;
			case IgUnitUpgrades.ParamType.Ap:
				list = this.primaryUpgrade.ap;
				break;
			case IgUnitUpgrades.ParamType.Armor:
				list = this.primaryUpgrade.armor;
				break;
			case IgUnitUpgrades.ParamType.Level:
				list = this.primaryUpgrade.level;
				break;

			default:
				return 0;
		}

		for ( int i=0; i < list.Count; i++ ) {
			if ( i == current_lvl ) {
				return list[i].delta;
			}
		}

		return 0;
	}

	/// <summary>
	/// Raises one param by a single level if it is below its max; the return value reflects only
	/// that check, and the skill upgrade's own result is not passed on.
	/// </summary>
	public bool ParamUpgrade ( IgUnitUpgrades.ParamType type ) {
		int current_lvl = this.GetParamUpgradeLevel(type);

		if ( current_lvl >= this.GetParamUpgradeMaxLevel(type) ) {
			return false;
		}

		switch (type) {

			case IgUnitUpgrades.ParamType.Health:
			case IgUnitUpgrades.ParamType.Ap:
			case IgUnitUpgrades.ParamType.Armor:
			case IgUnitUpgrades.ParamType.Level:
				IgUnitUpgrades.Stat stat = this.upgrades.GetStatByType(type);
				if ( null != stat ) {
					++stat.level;
				}
				break;

			case IgUnitUpgrades.ParamType.Damage:
			case IgUnitUpgrades.ParamType.SecondaryB:
			case IgUnitUpgrades.ParamType.SecondaryA:
				this.UpgradeSecondarySkill(GetSecondarySkillId(type));
				break;
		}

		return true;
	}

	/// <summary>
	/// Raises a skill one level with no max check, then recursively applies each id in the
	/// additional list of the row for the old level, so upgrades chain. With &amp;&amp; the first
	/// failure makes the result false and skips the remaining extras; extras already applied stay
	/// applied.
	/// </summary>
	bool UpgradeSecondarySkill ( string skillId ) {
		IgUnitUpgrades.Skill skill = this.upgrades.FindSkill(skillId);

		if ( skill == null ) {
			return false;
		}

		IgDatabase.SecondaryUpgrade upgrade = IgDatabase.i.GetSecondaryUpgrade(skillId);
		if ( upgrade == null ) {
			return false;
		}

		int current_lvl = skill.level;
		++skill.level;

		bool result = true;

		// Only levels inside the table chain extras; past the row count the level just increments.
		if ( current_lvl < upgrade.skillupgrades.Count ) {
			foreach ( string extra in upgrade.skillupgrades[current_lvl].additional ) {
				result = result && this.UpgradeSecondarySkill(extra);
			}
		}

		return result;
	}

	/// <summary>
	/// FindSkill creates a zero-level record for an unknown id, so this returns 0 for it and adds
	/// the record.
	/// </summary>
	public int GetSecondaryUpgradeLevel ( string id ) {
		return this.upgrades.FindSkill(id).level;
	}

	/// <summary>
	/// Max level for any skill id: its table's row count, or 0 when the database has no table.
	/// </summary>
	public int GetSecondaryUpgradeMaxLevel ( string id ) {
		IgDatabase.SecondaryUpgrade upgrade = IgDatabase.i.GetSecondaryUpgrade(id);
		if ( upgrade == null ) {
			return 0;
		}

		return upgrade.skillupgrades.Count;
	}

	/// <summary>
	/// Level-up: the pack row indexed by the current Level lists what it grants. Names health,
	/// armor and ap, in any case, raise those stats; any other name is lowercased and raised as a
	/// skill id. Level rises only if every step succeeded, e.g. row ["Health", "skill_x"] at level
	/// 0 raises health and skill_x, then Level to 1. After a failure the remaining names are
	/// skipped and earlier steps are not undone.
	/// </summary>
	public bool UpgradeUnitLevel () {
		int current_lvl = this.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level);

		if ( current_lvl >= this.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Level) ) {
			return false;
		}

		IgDatabase.UpgradesPack pack = IgDatabase.i.GetUpgradesPack(this.statsId);

		// A missing or empty pack row for this level blocks the level-up.
		if ( pack.upgrades.Count <= current_lvl ) {
			return false;
		}
		
		string[] skills = pack.upgrades[current_lvl];

		if ( null == skills || skills.Length == 0 ) {
			return false;
		}

		bool result = true;

		for ( int i=0; i<skills.Length; i++ ) {
			string skill = skills[i].ToLower();
			if (  skill == "health" ) {
				result = result && this.ParamUpgrade(IgUnitUpgrades.ParamType.Health);
			}
			else if ( skill == "armor" ) {
				result = result && this.ParamUpgrade(IgUnitUpgrades.ParamType.Armor);
			}
			else if ( skill == "ap" ) {
				result = result && this.ParamUpgrade(IgUnitUpgrades.ParamType.Ap);
			}
			else {
				result = result && this.UpgradeSecondarySkill(skill);
			}
		}

		if ( !result ) {
			return false;
		}

		return this.ParamUpgrade(IgUnitUpgrades.ParamType.Level);
	}

	/// <summary>
	/// Same pack-row lookup as UpgradeUnitLevel, changing nothing: true when the row for the
	/// current Level names this param. Primary params match their lowercased enum name (health, ap,
	/// armor, level); skill params match their mapped skill id.
	/// </summary>
	public bool IsParamUpgadable ( IgUnitUpgrades.ParamType type ) {
		int current_lvl = this.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Level);

		if ( current_lvl >= this.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Level) ) {
			return false;
		}

		IgDatabase.UpgradesPack pack = IgDatabase.i.GetUpgradesPack(this.statsId);

		if ( pack.upgrades.Count <= current_lvl ) {
			return false;
		}
		
		string[] skills = pack.upgrades[current_lvl];

		if ( null == skills || skills.Length == 0 ) {
			return false;
		}

		string id = string.Empty;
		if ( type == IgUnitUpgrades.ParamType.Damage || type == IgUnitUpgrades.ParamType.SecondaryA || type == IgUnitUpgrades.ParamType.SecondaryB ) {
			id = this.GetSecondarySkillId(type);
		}
		else {
			id = type.ToString().ToLower();
		}

		for ( int i=0; i<skills.Length; i++ ) {
			string skill = skills[i].ToLower();
			if (  skill == id ) {
				return true;
			}
		}

		return false;
	}

	// Cap unit control methods
	public class CapInfo {
		/// <summary>
		/// Last row with a positive cap before the threshold row; stays 0 when there is none.
		/// </summary>
		public int		lastcap;
		/// <summary>
		/// First row where the running cap total reaches UnitUpgradeCap, or the row count if none
		/// does.
		/// </summary>
		public int		nextcap;
		/// <summary>
		/// Set when the running total never reaches UnitUpgradeCap.
		/// </summary>
		public bool		isfinally;
	}
	/// <summary>
	/// Scans the param's table summing each row's cap. With caps [0, 1, 0, 1] and UnitUpgradeCap 2
	/// the totals run 0, 1, 1, 2, giving lastcap 1 and nextcap 3; with UnitUpgradeCap 3 the total
	/// never gets there, so nextcap is 4 and isfinally is set. Types in neither branch, such as
	/// None, give null.
	/// </summary>
	public CapInfo GetCapLevel ( IgUnitUpgrades.ParamType type ) {
		switch (type) {
			case IgUnitUpgrades.ParamType.Health:
			case IgUnitUpgrades.ParamType.Ap:
			case IgUnitUpgrades.ParamType.Armor:
			case IgUnitUpgrades.ParamType.Level:
				List<IgDatabase.PrimaryUpgrade.Content> list = null;
				switch (type) {
					case IgUnitUpgrades.ParamType.Health:
						list = this.primaryUpgrade.health;
						break;
					case IgUnitUpgrades.ParamType.Armor:
						list = this.primaryUpgrade.armor;
						break;
					case IgUnitUpgrades.ParamType.Ap:
						list = this.primaryUpgrade.ap;
						break;
					case IgUnitUpgrades.ParamType.Level:
						list = this.primaryUpgrade.level;
						break;

				}

				int total_cap = 0;
				CapInfo result = new CapInfo(); result.nextcap = -1;

				for ( int i=0; i < list.Count; i++ ) {
					total_cap += list[i].cap;
					if ( total_cap >= this.upgrades.UnitUpgradeCap ) {
						result.nextcap = i;
						break;
					}
					else if ( list[i].cap > 0 ) {
						result.lastcap = i;
					}
				}

				if ( result.nextcap == -1 ) {
					result.nextcap = list.Count;
					result.isfinally = true;
				}

				return result;

			case IgUnitUpgrades.ParamType.Damage:
			case IgUnitUpgrades.ParamType.SecondaryB:
			case IgUnitUpgrades.ParamType.SecondaryA:
				List<IgDatabase.SecondaryUpgrade.Content> list_secondary = null;
				switch (type) {
					case IgUnitUpgrades.ParamType.SecondaryA:
						// Like the other accessors, a missing secondary table is treated as
						// having no rows.
						list_secondary = this.secondary_a == null ? new List<IgDatabase.SecondaryUpgrade.Content>() : this.secondary_a.skillupgrades;
						break;
					case IgUnitUpgrades.ParamType.SecondaryB:
						list_secondary = this.secondary_b == null ? new List<IgDatabase.SecondaryUpgrade.Content>() : this.secondary_b.skillupgrades;
						break;
					case IgUnitUpgrades.ParamType.Damage:
						list_secondary = this.damage_skill == null ? new List<IgDatabase.SecondaryUpgrade.Content>() : this.damage_skill.skillupgrades;
						break;
				}

				int total_cap_secondary = 0;
				CapInfo result_secondary = new CapInfo(); result_secondary.nextcap = -1;

				// Same scan as the primary branch, over the skill table.
				for ( int i=0; i < list_secondary.Count; i++ ) {
					total_cap_secondary += list_secondary[i].cap;
					if ( total_cap_secondary >= this.upgrades.UnitUpgradeCap ) {
						result_secondary.nextcap = i;
						break;
					}
					else if ( list_secondary[i].cap > 0 ) {
						result_secondary.lastcap = i;
					}
				}

				if ( result_secondary.nextcap == -1 ) {
					result_secondary.nextcap = list_secondary.Count;
					result_secondary.isfinally = true;
				}

				return result_secondary;
		}

		return null;
	}
	/// <summary>
	/// The cap price depends only on the current UnitUpgradeCap.
	/// </summary>
	public IgCurrencyConverter.Price GetCapPrice () {
		return IgCurrencyConverter.GetUnitCapPrice(this.upgrades.UnitUpgradeCap);
	}


	/// <summary>
	/// Stats id used to fetch the upgrades pack on each level-up query.
	/// </summary>
	string statsId;

	/// <summary>
	/// The upgrade state passed to the constructor; upgrade methods modify it in place.
	/// </summary>
	IgUnitUpgrades upgrades;

	IgDatabase.PrimaryUpgrade  primaryUpgrade;

	/// <summary>
	/// Null when the stats have no matching skill.
	/// </summary>
	IgDatabase.SecondaryUpgrade secondary_a;
	IgDatabase.SecondaryUpgrade secondary_b;
	IgDatabase.SecondaryUpgrade damage_skill;
}

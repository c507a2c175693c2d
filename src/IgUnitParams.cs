using System;
using UnityEngine;

/// <summary>
/// A unit's parameters for one stat id: the database stat with the unit's upgrades applied, and the
/// unit's skills built from it. The stat's base values plus the bought primary upgrades (and the
/// mission's special upgrades) give the maxima; every skill gets the upgrade level of its own id.
/// </summary>
[SaveGameSerialize]
public class IgUnitParams
{
	[Serialize]
	public IgDatabase.Stat raw;

	/// <summary>
	/// The unit's level upgrade (the Level stat of its upgrades).
	/// </summary>
	[Serialize]
	public int level;
	[Serialize]
	public int maxHealth;
	/// <summary>
	/// Written by ammunition effects on armor (IgCombat), so it is a field, not a derived value.
	/// </summary>
	[Serialize]
	public int maxArmor;
	[Serialize]
	public int maxAp;
	[Serialize]
	public int maxMoveCost;
	[Serialize]
	public float apMod;
	[Serialize]
	public int lootBase;

	[Serialize]
	public IgSkill primary;
	[Serialize]
	public IgSkill secondaryA;
	[Serialize]
	public IgSkill secondaryB;
	/// <summary>
	/// The skill used for return fire in place of the primary, when the stat has one.
	/// </summary>
	[Serialize]
	public IgSkill special_rf;
	/// <summary>
	/// The skill that fires when the unit dies.
	/// </summary>
	[Serialize]
	public IgSkill mortal;
	/// <summary>
	/// The bonuses this unit's kills can leave, by the victim's threat level.
	/// </summary>
	[Serialize]
	public IgSkill[] bonuses;

	/// <summary>
	/// Upgrades given by the mission on top of the profile's (null when there are none).
	/// </summary>
	[Serialize]
	public IgUnitUpgrades specialUpgrades;

	[DoNotSerialize]
	public string id { get { return raw != null ? raw.id : null; } }
	[DoNotSerialize]
	public IgUnit.Class clas { get { return raw != null ? raw.clas : IgUnit.Class.Everyman; } }

	/// <summary>
	/// Every skill of the unit that exists, primary first.
	/// </summary>
	[DoNotSerialize]
	public IgSkill[] skills
	{
		get
		{
			IgSkill[] ret = new IgSkill[0];
			if (primary != null) IgUtils.ArrayAppend(ref ret, primary);
			if (secondaryA != null) IgUtils.ArrayAppend(ref ret, secondaryA);
			if (secondaryB != null) IgUtils.ArrayAppend(ref ret, secondaryB);
			if (special_rf != null) IgUtils.ArrayAppend(ref ret, special_rf);
			if (mortal != null) IgUtils.ArrayAppend(ref ret, mortal);
			return ret;
		}
	}

	public IgUnitParams() { }

	/// <summary>
	/// Builds the parameters of a unit of the given stat. The maxima are the stat's values plus the
	/// deltas of every primary upgrade row already bought; the skills belong to owner.
	/// </summary>
	public static IgUnitParams Create(IgDatabase.Stat stat, IgUnit owner, IgUnitUpgrades upgrades, IgUnitUpgrades specialUpgrades)
	{
		if (stat == null)
			return null;

		if (upgrades == null)
			upgrades = new IgUnitUpgrades();

		IgUnitParams p = new IgUnitParams();
		p.raw = stat;
		p.specialUpgrades = specialUpgrades;

		IgUnitUpgradeHelper helper = new IgUnitUpgradeHelper(stat, upgrades);
		IgUnitUpgradeHelper special = specialUpgrades != null ? new IgUnitUpgradeHelper(stat, specialUpgrades) : null;

		p.level = upgrades.level + (specialUpgrades != null ? specialUpgrades.level : 0);
		p.maxHealth = stat.health + PrimaryBonus(helper, special, IgUnitUpgrades.ParamType.Health);
		p.maxAp = stat.ap + PrimaryBonus(helper, special, IgUnitUpgrades.ParamType.Ap);
		// Armor never goes above 9, whatever the upgrades give.
		p.maxArmor = Mathf.Clamp(stat.armor + PrimaryBonus(helper, special, IgUnitUpgrades.ParamType.Armor), 0, 9);
		p.maxMoveCost = stat.move_cost;
		p.apMod = stat.ap_mod > 0f ? stat.ap_mod : IgDatabase.ap_mod_static;
		p.lootBase = stat.loot_base;

		p.primary = CreateSkill(stat.primary_skill, IgSkill.Type.Primary, owner, upgrades, specialUpgrades);
		p.secondaryA = CreateSkill(stat.secondary_skill_a, IgSkill.Type.SecondaryA, owner, upgrades, specialUpgrades);
		p.secondaryB = CreateSkill(stat.secondary_skill_b, IgSkill.Type.SecondaryB, owner, upgrades, specialUpgrades);
		p.special_rf = CreateSkill(stat.special_rf, IgSkill.Type.Other, owner, upgrades, specialUpgrades);
		p.mortal = CreateSkill(stat.mortal_skill, IgSkill.Type.Mortal, owner, upgrades, specialUpgrades);

		p.bonuses = new IgSkill[stat.bonus != null ? stat.bonus.Length : 0];
		for (int i = 0; i < p.bonuses.Length; ++i)
			p.bonuses[i] = CreateSkill(stat.bonus[i], IgSkill.Type.Bonus, owner, upgrades, specialUpgrades);

		return p;
	}

	static int PrimaryBonus(IgUnitUpgradeHelper helper, IgUnitUpgradeHelper special, IgUnitUpgrades.ParamType type)
	{
		int bonus = helper.CalculatePrimaryBonus(type);
		if (special != null)
			bonus += special.CalculatePrimaryBonus(type);
		return bonus;
	}

	static IgSkill CreateSkill(IgDatabase.Skill raw, IgSkill.Type type, IgUnit owner, IgUnitUpgrades upgrades, IgUnitUpgrades specialUpgrades)
	{
		IgSkill skill = IgSkill.CreateSkill(raw, type, null, owner);
		if (skill != null)
			UpdateSkill(skill, upgrades, specialUpgrades);
		return skill;
	}

	/// <summary>
	/// The bonus for a victim of the given threat level: the last one when the level is beyond the
	/// list, none for a negative level.
	/// </summary>
	public IgSkill GetBonus(int threatLevel)
	{
		if (bonuses == null || bonuses.Length == 0 || threatLevel < 0)
			return null;
		return bonuses[Mathf.Min(threatLevel, bonuses.Length - 1)];
	}

	/// <summary>
	/// The skill of a shop item (the item id is the skill id) owned by the unit, without upgrades.
	/// </summary>
	public static IgSkill CreateItemSkill(string id, IgUnit unit)
	{
		IgSkill skill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill(id), IgSkill.Type.Other, null, unit);
		if (skill != null)
			UpdateSkill(skill);
		return skill;
	}

	public static void UpdateSkill(IgSkill skill)
	{
		UpdateSkill(skill, null, null);
	}

	/// <summary>
	/// Gives the skill and each of its child skills (on attack, on kill, the drop object's on enter)
	/// the upgrade level of its own id, the profile's plus the special one, and recalculates them.
	/// </summary>
	public static void UpdateSkill(IgSkill skill, IgUnitUpgrades upgrades, IgUnitUpgrades specialUpgrades)
	{
		if (skill == null)
			return;
		SetUpgradeLevels(skill, upgrades, specialUpgrades);
		skill.CalculateParametersFull();
	}

	static void SetUpgradeLevels(IgSkill skill, IgUnitUpgrades upgrades, IgUnitUpgrades specialUpgrades)
	{
		if (skill == null || skill.raw == null)
			return;

		int lvl = 0;
		if (upgrades != null && upgrades != IgUnitUpgrades.zero)
			lvl += upgrades.FindSkill(skill.id).level;
		if (specialUpgrades != null && specialUpgrades != IgUnitUpgrades.zero)
			lvl += specialUpgrades.FindSkill(skill.id).level;
		skill.upgradeLevel = lvl;

		if (skill.onAttack != null)
			foreach (IgSkill s in skill.onAttack)
				SetUpgradeLevels(s, upgrades, specialUpgrades);
		if (skill.onKill != null)
			foreach (IgSkill s in skill.onKill)
				SetUpgradeLevels(s, upgrades, specialUpgrades);
		if (skill.dropObject != null && skill.dropObject.onEnter != null && skill.dropObject.onEnter != skill)
			SetUpgradeLevels(skill.dropObject.onEnter, upgrades, specialUpgrades);
	}
}

/*
 * Serializable upgrade state of one unit: a Stat level per primary ParamType in an array indexed
 * by the enum value, a Skill record per skill id, and UnitUpgradeCap. Reset sizes the stats array
 * from the largest enum value; GetStatByType and FindSkill grow their arrays on demand, so lookups
 * can add entries.
 */
using System;

using com.ootii.Messages;

[System.Serializable]
[SaveGameSerialize]
public class IgUnitUpgrades
{

	/// <summary>
	/// Non-negative values index stats (Ap 1, Armor 2, Level 3); negative values are skill-based
	/// params with no Stat slot.
	/// </summary>
	public enum ParamType
	{
		None	=	-1,

		Health	=	0,
		Ap	,
		Armor,
		Level,

		SecondaryA	=	-2,
		SecondaryB	=	-3,
		Damage		=	-4,
	}


	public int UnitUpgradeCap = 1;

	[System.Serializable]
	[SaveGameSerialize]
	public class Stat
	{
		public int level;
		
		[Serialize]
		int up;
	}


	[System.Serializable]
	[SaveGameSerialize]
	public class Skill
	{
		public string id;
		public int level;

		[Serialize]
		int use_costUp;
		
		[Serialize]
		int cooldownUp;
		
		[Serialize]
		int durationUp;

		[Serialize]
		int target_damageUp;

		[Serialize]
		int splash_damageUp;

		[Serialize]
		int pierceUp;

		[Serialize]
		int ap_changeUp;

		[Serialize]
		bool ignore_armor;
	}
	

	[Serialize]
	Stat[]	stats;

    [Serialize]
	Skill[] skills;

	public IgUnitUpgrades () {
		this.Reset();
	}

    /// <summary>
    /// One shared instance; any change to it is seen by every user of zero.
    /// </summary>
    [DoNotSerialize]
	public static readonly IgUnitUpgrades zero = new IgUnitUpgrades();

	/// <summary>
	/// Negative types give null; otherwise the array grows to index + 1 and null slots are filled,
	/// so a 2-slot array asked for Level (3) becomes 4 slots.
	/// </summary>
	public Stat GetStatByType(ParamType statType) {
		int statIndex = (int) statType;

		if (statIndex < 0)
		{
			return null;
		}

		if (stats == null)
		{
			stats = new Stat[statIndex + 1];
		}
		else if (statIndex >= stats.Length)
		{
			Array.Resize(ref stats, statIndex + 1);
		}
		
		for (int i = 0; i < stats.Length; i++)
		{
			if (stats[i] == null)
			{
				stats[i] = new Stat();
			}
		}
		return stats[statIndex];
	}

	public Stat health { get { return this.GetStatByType(ParamType.Health); } }
	public Stat ap { get { return this.GetStatByType(ParamType.Ap); } }
	public Stat armor { get { return this.GetStatByType(ParamType.Armor); } }
	public int level { get { return this.GetStatByType(ParamType.Level).level; } }





	//MARK: - Standart methods

	public void Reset() {
		Array enumValues = System.Enum.GetValues( typeof( ParamType ) );
		if ( null == enumValues || enumValues.Length == 0 ) {
			return;
		}

		// Starts at Ap and takes the largest enum value, Level (3), giving 4 slots.
		int maxStatIndex = (int)ParamType.Ap;
		for (int i = 0; i < enumValues.Length; i++)
		{
			if ((int)enumValues.GetValue(i) > maxStatIndex) {
				maxStatIndex = (int)enumValues.GetValue(i);
			}
		}

		this.stats = new Stat[maxStatIndex + 1];
		for (int i=0; i<maxStatIndex + 1; i++) {
			stats[i] = new Stat();
		}

		this.skills = new Skill[0];
		this.UnitUpgradeCap = 1;
	}

	public static IgUnitUpgrades Create() {

		return new IgUnitUpgrades();
	}

	/// <summary>
	/// Copies only level, id and UnitUpgradeCap; other serialized fields of Stat and Skill keep
	/// defaults in the copy.
	/// </summary>
	public IgUnitUpgrades Clone () {
		IgUnitUpgrades result = new IgUnitUpgrades();
		result.stats = new Stat[this.stats.Length];
		for ( int i=0; i<result.stats.Length; i++ ) {
			result.stats[i] = new Stat ();
			result.stats[i].level = this.stats[i].level;

		}

		result.skills = new Skill[this.skills.Length];
		for ( int i=0; i<result.skills.Length; i++ ) {
			result.skills[i] = new Skill();
			result.skills[i].id = this.skills[i].id;
			result.skills[i].level = this.skills[i].level;
		}

		result.UnitUpgradeCap = this.UnitUpgradeCap;
		return result;
	}

	/// <summary>
	/// Never returns null: an unknown id gets a new Skill, read back at index 0 after
	/// IgUtils.ArrayPushFront, so a lookup can change saved data.
	/// </summary>
	public Skill FindSkill ( string id ) {
		int index = Array.FindIndex(this.skills, delegate (Skill e) { return e.id == id; });
		if ( index != -1 ) {
			return this.skills[index];
		}
		
		IgUtils.ArrayPushFront(ref this.skills, new Skill());
		this.skills[0].id = id;
		return this.skills[0];
	}

}

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

/// <summary>
/// A soldier on the battlefield (or a unit model in the menus): its stats and their changes, its
/// side, its cell, its death, burial and resurrection, and the orders it is given (moves, turns,
/// attacks), which run as tasks in its task queue.
/// </summary>
[SaveGameSerialize]
[AddComponentMenu("IG/Unit")]
public partial class IgUnit : MonoBehaviour
{
	#region Nested types

	/// <summary>
	/// Team1 is the player's side and Team2 the enemy's; the values index per-side arrays.
	/// Player, Enemy, ALLY and Team are older names of the same two sides.
	/// </summary>
	public enum Side
	{
		Team1 = 0,
		Team2 = 1,
		Player = Team1,
		Enemy = Team2,
		ALLY = Team1,
		Team = Team1,
	}

	/// <summary>
	/// The class of a unit's stat. The values index the game's per-class spawn limits.
	/// </summary>
	public enum Class
	{
		Scout,
		Sniper,
		Assault,
		Grenade,
		Machinegun,
		Suicide,
		Boss,
		Everyman,
		Console,
		Hostage,
		Medico,
	}

	public enum DieReason
	{
		Unknown,
		Skill,
		Skip,
		Tank,
		Container,
		Door,
		Phoenix,
	}

	/// <summary>
	/// How a hit looks, for the blood and hit effects.
	/// </summary>
	public enum DamageType
	{
		Bullet,
		Knife,
		Explosion,
		Other,
	}

	/// <summary>
	/// The kinds of point changes shown over a unit.
	/// </summary>
	public enum ChangePoints
	{
		MajorHp,
		MinorHp,
		MajorAp,
		MinorAp,
		Armor,
		Cooldown,
		ReturnFire,
		Damage,
		Update,
	}

	public delegate void ChangePointsEvent(IgUnit unit, int amount, ChangePoints type);

	/// <summary>
	/// The result of a fight check (IgCombat.CanUseSkill) when nothing stands in the way.
	/// </summary>
	public static class FightResult
	{
		public const IgCombat.CantUseSkill Success = 0;
	}

	/// <summary>
	/// The AI's perception states as the older scripts name them: None is the state of a unit that
	/// has perceived nothing yet.
	/// </summary>
	public static class PerceptionState
	{
		public const LORROTEC.FendeTia.Ai.Units.PerceptionState None = 0;
	}

	/// <summary>
	/// Wraps a write to the unit's hashed state (health, action points, armor). The constructor
	/// checks that the stored hash still matches the state and reports a cheat if it does not;
	/// Dispose hashes the state again after the write. A write made outside such a block leaves the
	/// hash stale, and the next check reports it.
	/// </summary>
	public class AnticheatUnitHashChecker : IDisposable
	{
		private readonly IgUnit unit;

		public AnticheatUnitHashChecker(IgUnit unit)
		{
			this.unit = unit;
			if (unit != null && !unit.AnticheatHashCheck())
				IgSingletonClassic<IgPlayerProfile>.i.ReportCheat(false);
		}

		public void Dispose()
		{
			if (unit != null)
				unit.UpdateAnticheatHash();
		}
	}

	#endregion

	#region Registry

	[DoNotSerialize]
	private static IgUnit[] sUnits = new IgUnit[0];
	[DoNotSerialize]
	private static IgUnit[] sNongameUnits = new IgUnit[0];
	[DoNotSerialize]
	private static int sModCounter;
	[DoNotSerialize]
	private static int sCheckedModCounter;

	/// <summary>
	/// The units in the game.
	/// </summary>
	public static IgUnit[] units { get { return sUnits; } }

	/// <summary>
	/// Units that exist but take no part in the game (models of the menus, temporary units).
	/// </summary>
	public static IgUnit[] nongameUnits { get { return sNongameUnits; } }

	public static IgUnit[] aliveUnits { get { return Array.FindAll(sUnits, u => u != null && u.alive); } }

	/// <summary>
	/// Units hidden by a mission: they are left out of cell lookups and of picking.
	/// </summary>
	[DoNotSerialize]
	public static IgUnit[] hidedUnits = new IgUnit[0];

	/// <summary>
	/// While locked, units keep their aim pose but do not turn after their aim target.
	/// </summary>
	[DoNotSerialize]
	public static IgLocker pauseAimUpdate = new IgLocker();

	public static IgUnit[] FindUnits(Side side)
	{
		return Array.FindAll(sUnits, u => u != null && u.side == side);
	}

	public static IgUnit[] FindAliveUnits(Side side)
	{
		return Array.FindAll(sUnits, u => u != null && u.alive && u.side == side);
	}

	public static IgUnit[] FindDeadUnits(Side side)
	{
		return Array.FindAll(sUnits, u => u != null && u.dead && u.side == side);
	}

	/// <summary>
	/// Units that can take part in a fight: alive and not hidden.
	/// </summary>
	public static IgUnit[] FindPlayableUnits()
	{
		return Array.FindAll(sUnits, u => u != null && u.alive && !u.IsHidden());
	}

	public static IgUnit[] FindPlayableUnits(Side side)
	{
		return Array.FindAll(sUnits, u => u != null && u.alive && !u.IsHidden() && u.side == side);
	}

	public static IgUnit FindAliveByCoord(IgCoord coord)
	{
		return Array.Find(sUnits, u => u != null && u.alive && u.OccupyCell(coord));
	}

	public static Side OppositeSide(Side side)
	{
		return side == Side.Team1 ? Side.Team2 : Side.Team1;
	}

	/// <summary>
	/// True once after any unit has changed since the last call.
	/// </summary>
	public static bool CheckOneOfUnitsChange()
	{
		if (sModCounter == sCheckedModCounter)
			return false;
		sCheckedModCounter = sModCounter;
		return true;
	}

	/// <summary>
	/// At the end of a side's turn its units may be hit again by the drop objects they stand on.
	/// </summary>
	public static void RemoveChekedDropObjects(Side side)
	{
		foreach (IgUnit u in sUnits)
		{
			if (u != null && u.side == side)
				u.checkedDropObject = null;
		}
	}

	/// <summary>
	/// After a load: every unit rebuilds what is not saved.
	/// </summary>
	public static void UpdateUnitsOnDeserialized()
	{
		foreach (IgUnit u in IgUtils.ArrayClone(sUnits))
		{
			if (u != null)
				u.OnGameDeserialized();
		}
		foreach (IgUnit u in IgUtils.ArrayClone(sNongameUnits))
		{
			if (u != null)
				u.OnGameDeserialized();
		}
	}

	public static IgLocalizationTag GetNameTag(string statId)
	{
		return new IgLocalizationTag("NAME_" + (statId ?? string.Empty).ToUpper());
	}

	public static IgLocalizationTag GetDescriptionTag(string statId)
	{
		return new IgLocalizationTag("DESC_" + (statId ?? string.Empty).ToUpper());
	}

	public const string templatePrefab = "Prefabs/CHA_Template";
	public const string bloodSpotPrefab = "Prefabs/FX/Hit/CHA_Blood_Spot_FX";

	/// <summary>
	/// The prefabs every battle needs for its units.
	/// </summary>
	public static string[] GetResourcesForPreload()
	{
		return new string[] { templatePrefab, bloodSpotPrefab };
	}

	/// <summary>
	/// A unit outside the game with the stat's default gear, for reading its parameters. The
	/// caller destroys it.
	/// </summary>
	public static IgUnit CreateTempUnit(string statId)
	{
		GameObject go = IgUtils.InstantiatePrefab(templatePrefab, "temp_" + statId);
		if (go == null)
			go = new GameObject("temp_" + statId);
		IgUnit u = go.GetComponent<IgUnit>();
		if (u == null)
			u = go.AddComponent<IgUnit>();
		u.RemoveFromGame();
		u.desc = new IgUnitDesc { statId = statId };
		u.SetDefaultAmmunition();
		u.UpdateParams();
		u.OnDefaultStart();
		u.ApplyAmmunition();
		return u;
	}

	#endregion

	#region Serialized state

	[Serialize, SerializeField]
	private bool unitInGame = true;
	[Serialize, SerializeField]
	private IgUnitDesc desc;
	[Serialize]
	public IgUnitParams parms;
	[Serialize]
	private IgUnitState unitState;
	[Serialize]
	private int additionalArmor;
	[Serialize]
	private Side mSide;
	[Serialize]
	public Side originalSide;
	[Serialize]
	private IgCoord mCoord = IgCoord.invalid;
	[Serialize]
	private bool mDead;
	[Serialize]
	public bool isBuried { get; private set; }
	[Serialize]
	public int deathCountdown;
	/// <summary>
	/// Set when a unit that can be resurrected dies; a phoenix brings back every unit with it set.
	/// IgCombat clears it once a player unit is alive at the start of the player's turn.
	/// </summary>
	[Serialize]
	public bool resurrectByPhoenix;
	[Serialize]
	private int resurrectPriority;
	[Serialize]
	private bool stationary;
	[Serialize]
	private IgSkill[] ammunitionSkills;
	[Serialize]
	private IgDatabase.Mission.CharacterState missionCharacterState;
	[Serialize]
	public IgMissionDifficulty difficulty = IgMissionDifficulty.HARD;
	[Serialize]
	public string uuid;
	[Serialize]
	private bool aiming;
	[Serialize]
	private Vector3 aimPoint;

	[Serialize]
	public IgLoot loot;
	[Serialize]
	public bool dropChest = true;
	[Serialize]
	public bool canIgnoreDropObjects;
	[Serialize]
	public bool dummyMode;
	[Serialize]
	public bool includeToPlayerTeam = true;
	[Serialize]
	public bool activeAIMode;
	[Serialize]
	public LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType behaviourType;
	[Serialize]
	public LORROTEC.FendeTia.Ai.Units.PerceptionState perceptionState;
	[Serialize]
	public string squad;
	[Serialize]
	public IgPatrolRoute personalRoute;
	[Serialize]
	public IgDestinationPoints destinationPoints;
	[Serialize]
	public Class PriorityAttackClass = Class.Scout;
	/// <summary>
	/// -1 is the default priority.
	/// </summary>
	[Serialize]
	public int actionPriority = -1;
	[Serialize]
	public IgCombat.DropObject checkedDropObject;

	[Serialize]
	public bool drawContour = true;
	[Serialize]
	public bool showFlyouts = true;
	/// <summary>
	/// While set, a unit moved by something else than its own calls (an animation) takes the cell
	/// under its position.
	/// </summary>
	[Serialize]
	public bool checkPositionChanged = true;
	/// <summary>
	/// Run speed in metres per second.
	/// </summary>
	[Serialize, SerializeField]
	public float moveSpeed = 3.0f;
	/// <summary>
	/// The height of the unit's logic bounds.
	/// </summary>
	[Serialize, SerializeField]
	public float logicHeight = 2.0f;

	#endregion

	#region Runtime state

	[DoNotSerialize]
	[HideInInspector]
	public IgTaskQueue taskQueue = new IgTaskQueue();
	[DoNotSerialize]
	public IgUnitResources resources { get; private set; }
	[DoNotSerialize]
	public IgUnitAnimator animator { get; private set; }
	[DoNotSerialize]
	public GameObject body { get; private set; }
	/// <summary>
	/// The cells a unit that takes several cells covers (null for a one-cell unit). The model's
	/// zone unless a mission gives another.
	/// </summary>
	[DoNotSerialize]
	public IgZone unitZone;
	[DoNotSerialize]
	public bool isOutlined;
	/// <summary>
	/// While set, it gives the unit's cell in place of the stored one (a special move reports the
	/// last node it has passed).
	/// </summary>
	[DoNotSerialize]
	public Func<IgCoord> CheckPosition;

	[DoNotSerialize]
	public int visualHealth { get; private set; }
	[DoNotSerialize]
	public int visualActionPoints { get; private set; }
	/// <summary>
	/// Alive for the eye: a dead unit stays visually alive until its death has been played.
	/// </summary>
	[DoNotSerialize]
	public bool visualAlive { get; private set; }

	[DoNotSerialize]
	private byte[] anticheatHash;
	[DoNotSerialize]
	private IgModTag modTag;
	[DoNotSerialize]
	private readonly List<IgCombat.SkillEffect> skillEffectChanges = new List<IgCombat.SkillEffect>();
	[DoNotSerialize]
	private readonly Dictionary<IgSkill, GameObject> skillFx = new Dictionary<IgSkill, GameObject>();
	[DoNotSerialize]
	private Dictionary<string, IgZone> customZones;
	[DoNotSerialize]
	private IgUnitUpgrades ownUpgrades;
	[DoNotSerialize]
	private IgFading fading;
	[DoNotSerialize]
	private IgSkill aimSkill;
	[DoNotSerialize]
	private bool followPathSpendAP;
	[DoNotSerialize]
	private IgCoord lastPathNode = IgCoord.invalid;
	[DoNotSerialize]
	private float deathVisualTime = -1f;
	[DoNotSerialize]
	private float buryVisualTime = -1f;
	[DoNotSerialize]
	private float resurrectVisualTime = -1f;
	[DoNotSerialize]
	private string builtModelKey;

	/// <summary>
	/// A shown value that follows the real one: from value "from" to "to" over period seconds,
	/// starting at time start.
	/// </summary>
	private class VisualChange
	{
		public bool health;
		public float start;
		public float period;
		public int from;
		public int to;
		public Action onStart;
		public bool started;
	}
	[DoNotSerialize]
	private readonly List<VisualChange> visualChanges = new List<VisualChange>();

	#endregion

	#region Unity

	void Awake()
	{
		visualAlive = !mDead;
		UpdateAnticheatHash();
		// A unit always has a model, resources and an animator; OnStart and the menus rebuild them
		// for the unit's stat.
		InitComponents(false);
		Modified();
	}

	/// <summary>
	/// Only active units are counted: an inactive copy (the preloaded template) is not in the game.
	/// </summary>
	void OnEnable()
	{
		if (unitInGame)
			IgUtils.ArrayAppendUnique(ref sUnits, this);
		else
			IgUtils.ArrayAppendUnique(ref sNongameUnits, this);
	}

	void OnDisable()
	{
		IgUtils.ArrayRemove(ref sUnits, this);
		IgUtils.ArrayRemove(ref sNongameUnits, this);
	}

	void OnDestroy()
	{
		IgUtils.ArrayRemove(ref sUnits, this);
		IgUtils.ArrayRemove(ref sNongameUnits, this);
		IgUtils.ArrayRemove(ref hidedUnits, this);
		++sModCounter;
	}

	/// <summary>
	/// Sent by the loader once the saved fields are set.
	/// </summary>
	void OnDeserialized()
	{
		UpdateAnticheatHash();
	}

	void Update()
	{
		if (LevelSerializer.IsDeserializing)
			return;

		taskQueue.Update(Time.deltaTime);

		if (checkPositionChanged && CheckPosition == null && UnitInGame && grid != null && !IsBusy())
		{
			IgCoord c = grid.RemapToCoord(transform.position);
			if (c != mCoord)
				UpdateCoord(c);
		}

		UpdateVisuals();
		UpdateAim();

		if (fading != null && !fading.Process())
			fading = null;
	}

	#endregion

	#region Helpers

	private static IgCombat combat
	{
		get { return IgSingletonMonoBehaviour<IgCombat>.i; }
	}

	private static IgGrid grid
	{
		get { return IgSingletonMonoBehaviour<IgGrid>.i; }
	}

	private static IgGame game
	{
		get { return IgSingletonMonoBehaviour<IgGame>.i; }
	}

	private static float now
	{
		get { return Time.time; }
	}

	public void Modified()
	{
		++modTag;
		++sModCounter;
	}

	private bool AnticheatHashCheck()
	{
		// No hash yet means nothing to compare with.
		return anticheatHash == null || IgUtils.ArrayCompare(CalculateAnticheatHash(), anticheatHash);
	}

	private void UpdateAnticheatHash()
	{
		anticheatHash = CalculateAnticheatHash();
	}

	private byte[] CalculateAnticheatHash()
	{
		using (MD5 md5 = MD5.Create())
		{
			byte[] data = new byte[12];
			Array.Copy(BitConverter.GetBytes(unitState.GetHealth()), 0, data, 0, 4);
			Array.Copy(BitConverter.GetBytes(unitState.GetAP()), 0, data, 4, 4);
			Array.Copy(BitConverter.GetBytes(unitState.GetArmor()), 0, data, 8, 4);
			return md5.ComputeHash(data);
		}
	}

	#endregion

	#region Identity and sides

	public string statId
	{
		get { return desc != null ? desc.statId : null; }
	}

	public bool UnitInGame
	{
		get { return unitInGame; }
	}

	/// <summary>
	/// Takes the unit out of the game; it stays in the world as a non-game unit.
	/// </summary>
	public void RemoveFromGame()
	{
		StopFollowPath();
		unitInGame = false;
		IgUtils.ArrayRemove(ref sUnits, this);
		IgUtils.ArrayAppendUnique(ref sNongameUnits, this);
		Modified();
	}

	public Side side
	{
		get { return mSide; }
		set
		{
			if (mSide == value)
				return;
			mSide = value;
			Modified();
		}
	}

	public Side enemySide
	{
		get { return OppositeSide(side); }
	}

	public bool IsAlly(IgUnit unit)
	{
		return unit != null && unit.side == side;
	}

	public bool IsEnemy(IgUnit unit)
	{
		return unit != null && unit.side != side;
	}

	public bool isBoss
	{
		get { return parms != null && parms.clas == Class.Boss; }
	}

	/// <summary>
	/// A boss that takes several cells.
	/// </summary>
	public bool isMaxiBoss
	{
		get { return isBoss && unitZone != null; }
	}

	public bool needLongDeath
	{
		get { return isBoss; }
	}

	public bool isStationary
	{
		get { return stationary || (parms != null && parms.raw.stationary); }
	}

	public void SetStationary()
	{
		stationary = true;
		StopFollowPath();
		Modified();
	}

	public bool IsHidden()
	{
		return hidedUnits != null && Array.IndexOf(hidedUnits, this) >= 0;
	}

	public bool turboMode
	{
		get { return IgSingletonMonoBehaviour<IgCombat>.isInstantiated && combat != null && combat.turboMode; }
	}

	public IgSkill realAttackSkill
	{
		get { return parms != null ? parms.primary : null; }
	}

	/// <summary>
	/// The unit mans something (it holds the parentless gunlayer effect).
	/// </summary>
	public bool IsGunlayer()
	{
		IgCombat c = combat;
		return c != null && c.FindGunlayerTarget(this) != null;
	}

	/// <summary>
	/// The unit is manned by a gunlayer.
	/// </summary>
	public bool IsGunlayerTarget()
	{
		IgCombat c = combat;
		return c != null && c.CheckSkillEffect(this, e => e.skill != null && e.skill.isGunlayer && e.skill.parent == null);
	}

	public void SetDifficulty(IgMissionDifficulty difficulty)
	{
		this.difficulty = difficulty;
		Modified();
	}

	#endregion

	#region Description, parameters and upgrades

	public void SetStatId(string id)
	{
		RemoveAmmunition();
		desc = new IgUnitDesc { statId = id };
		SetDefaultAmmunition();
		UpdateParams();
	}

	/// <summary>
	/// The unit takes a copy, so previews of gear do not touch the caller's description.
	/// </summary>
	public void SetDesc(IgUnitDesc desc)
	{
		this.desc = desc != null ? desc.Clone() : null;
		Modified();
	}

	public bool CompareDesc(IgUnitDesc other)
	{
		return desc != null && desc.Equals(other);
	}

	/// <summary>
	/// Placed or spawned unit: its description, side, place and identifier.
	/// </summary>
	public void Init(IgUnitDesc desc, Side side, Vector3 position, float angle, string uuid)
	{
		this.desc = desc != null ? desc.Clone() : new IgUnitDesc();
		SetDefaultAmmunition();
		mSide = side;
		originalSide = side;
		this.uuid = uuid;
		transform.eulerAngles = new Vector3(0f, angle, 0f);
		if (grid != null)
			SetupPositionCoord(grid.RemapToCoord(position));
		else
			SetupPosition(position);
		UpdateParams();
	}

	/// <summary>
	/// A description without gear gets the stat's default gear.
	/// </summary>
	private void SetDefaultAmmunition()
	{
		if (desc == null || desc.ammunitions != null || string.IsNullOrEmpty(desc.statId))
			return;
		IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(desc.statId);
		if (stat != null && stat.resources != null && stat.resources.ammunition != null)
			desc.ammunitions = IgUtils.ArrayClone(stat.resources.ammunition);
	}

	/// <summary>
	/// The upgrades bought for this unit in the profile; units the player cannot own have none.
	/// </summary>
	public IgUnitUpgrades GetUpgrades()
	{
		if (!string.IsNullOrEmpty(statId) && IgDatabase.IsUnitAlly(statId))
		{
			IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(statId);
			if (info != null && info.upgrades != null)
				return info.upgrades;
		}
		if (ownUpgrades == null)
			ownUpgrades = new IgUnitUpgrades();
		return ownUpgrades;
	}

	/// <summary>
	/// The upgrades as they will be after the next level-up.
	/// </summary>
	public IgUnitUpgrades GetNextUpgrades()
	{
		IgUnitUpgrades next = GetUpgrades().Clone();
		if (parms != null && parms.raw != null)
			new IgUnitUpgradeHelper(parms.raw, next).UpgradeUnitLevel();
		return next;
	}

	/// <summary>
	/// Rebuilds the parameters from the stat, the upgrades and the mission's special upgrades.
	/// The current health, points and armor are kept.
	/// </summary>
	public void UpdateParams()
	{
		if (desc == null || string.IsNullOrEmpty(desc.statId))
			return;
		IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(desc.statId);
		if (stat == null)
			return;
		IgUnitUpgrades special = missionCharacterState != null ? missionCharacterState.upgrades : null;
		parms = IgUnitParams.Create(stat, this, GetUpgrades(), special);
		Modified();
	}

	/// <summary>
	/// The state a mission gives a character of its fixed team: its upgrades for the mission.
	/// </summary>
	public void SetMissionCharacterState(IgDatabase.Mission.CharacterState state)
	{
		if (state == missionCharacterState)
			return;
		missionCharacterState = state;
		RemoveAmmunition();
		UpdateParams();
		OnDefaultStart();
		ApplyAmmunition();
	}

	/// <summary>
	/// Full health, points and armor, alive.
	/// </summary>
	public void OnDefaultStart()
	{
		mDead = false;
		isBuried = false;
		deathCountdown = 0;
		resurrectByPhoenix = false;
		additionalArmor = 0;
		unitState.SetArmor(maxArmor, this);
		SetupHealth(maxHealth);
		SetupActionPoints(fullAp);
		visualAlive = true;
		Modified();
	}

	/// <summary>
	/// Starts the unit in the battle: a unit placed in the scene takes its parameters here.
	/// </summary>
	public void OnStart()
	{
		if (parms == null)
		{
			originalSide = mSide;
			SetDefaultAmmunition();
			UpdateParams();
		}
		if (parms == null)
			return;

		RemoveAmmunition();
		OnDefaultStart();
		ApplyAmmunition();
		InitComponents(true);
		if (grid != null && UnitInGame)
			SetupPositionCoord(CheckPosition == null && mCoord.isValid ? mCoord : grid.RemapToCoord(transform.position));
	}

	/// <summary>
	/// Rebuilds what is not saved after a load.
	/// </summary>
	public void OnGameDeserialized()
	{
		UpdateAnticheatHash();

		skillEffectChanges.Clear();
		IgCombat c = IgSingletonMonoBehaviour<IgCombat>.isInstantiated ? combat : null;
		if (c != null)
			skillEffectChanges.AddRange(c.GetSkillEffects(this));

		InitComponents(true);

		foreach (IgCombat.SkillEffect e in skillEffectChanges)
		{
			if (e.skill != null && e.skill.parent != null && !string.IsNullOrEmpty(e.skill.raw.use_effect_target))
				AddSkillFX(e.skill, e.skill.raw.use_effect_target);
		}

		visualChanges.Clear();
		visualHealth = health;
		visualActionPoints = ap;
		visualAlive = alive;
		if (aiming)
			Aim(aimPoint, aimSkill != null ? aimSkill : (parms != null ? parms.primary : null));
	}

	#endregion

	#region Ammunition

	public string[] GetDescAmmunitions()
	{
		return desc != null ? IgUtils.ArrayClone(desc.ammunitions) : null;
	}

	public void SetDescAmmunitions(string[] ammunitions)
	{
		if (desc == null)
			desc = new IgUnitDesc();
		desc.ammunitions = IgUtils.ArrayClone(ammunitions);
		Modified();
	}

	/// <summary>
	/// The id of the equipped ammunition of that type, or null.
	/// </summary>
	public string GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType type)
	{
		if (desc == null || desc.ammunitions == null)
			return null;
		foreach (string id in desc.ammunitions)
		{
			IgDatabase.Ammunition a = IgSingletonClassic<IgDatabase>.i.FindAmmunitionById(id);
			if (a != null && a.type == type)
				return id;
		}
		return null;
	}

	/// <summary>
	/// Equips the ammunition in place of the one of the same type.
	/// </summary>
	public void SetDescAmmunition(string id, IgDatabase.Ammunition.AmmunitionType type)
	{
		if (desc == null)
			desc = new IgUnitDesc();
		string[] list = desc.ammunitions != null ? IgUtils.ArrayClone(desc.ammunitions) : new string[0];
		IgUtils.ArrayRemoveIf(ref list, x =>
		{
			IgDatabase.Ammunition a = IgSingletonClassic<IgDatabase>.i.FindAmmunitionById(x);
			return a != null && a.type == type;
		});
		if (!string.IsNullOrEmpty(id))
			IgUtils.ArrayAppendUnique(ref list, id);
		desc.ammunitions = list;
		Modified();
	}

	public bool IsAmmunitionEquipped(string id)
	{
		return desc != null && desc.ammunitions != null && Array.IndexOf(desc.ammunitions, id) >= 0;
	}

	/// <summary>
	/// True when the unit wears gear the player has not bought (a preview).
	/// </summary>
	public bool CheckAmmunition()
	{
		if (desc == null || desc.ammunitions == null)
			return false;
		foreach (string id in desc.ammunitions)
		{
			if (!string.IsNullOrEmpty(id) && !IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed(id))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Takes the gear saved in the profile.
	/// </summary>
	public void SetProfileAmmunition()
	{
		IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(statId);
		if (info == null || info.desc == null)
			return;
		SetDescAmmunitions(info.desc.ammunitions);
	}

	/// <summary>
	/// Writes the unit's gear to the profile.
	/// </summary>
	public void SaveAmmunitionToProfile()
	{
		IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.i;
		IgPlayerProfile.UnitInfo info = profile.GetUnitInfo(statId);
		if (info == null || info.desc == null || desc == null)
			return;
		info.desc.ammunitions = IgUtils.ArrayClone(desc.ammunitions);
		info.desc.ResizeItems();
		profile.Modified();
	}

	/// <summary>
	/// Applies the effects of the equipped gear (its skills, as lasting ammunition effects on the
	/// unit). Applied once until RemoveAmmunition.
	/// </summary>
	public void ApplyAmmunition()
	{
		if (ammunitionSkills != null || parms == null)
			return;

		ammunitionSkills = new IgSkill[0];
		if (desc == null || desc.ammunitions == null)
			return;

		foreach (string id in desc.ammunitions)
		{
			IgDatabase.Ammunition a = IgSingletonClassic<IgDatabase>.i.FindAmmunitionById(id);
			if (a == null || a.skill == null || !a.IsAmmunitionFor(statId))
				continue;
			foreach (IgDatabase.Skill raw in a.skill)
			{
				IgSkill s = IgSkill.CreateSkill(raw, IgSkill.Type.Other, null, this);
				if (s == null)
					continue;
				s.ammunitionEffect = true;
				IgUnitParams.UpdateSkill(s, GetUpgrades(), parms.specialUpgrades);
				IgUtils.ArrayAppend(ref ammunitionSkills, s);
				ApplyAmmunitionEffect(s, 1);
			}
		}
		Modified();
	}

	public void RemoveAmmunition()
	{
		if (ammunitionSkills == null)
			return;
		for (int i = ammunitionSkills.Length - 1; i >= 0; --i)
			ApplyAmmunitionEffect(ammunitionSkills[i], -1);
		ammunitionSkills = null;
		Modified();
	}

	/// <summary>
	/// The stat changes of a lasting effect, as IgCombat makes them for skill effects: health, max
	/// points, move cost, range, and for a negative pierce the armor (capped at 9, floored at 0).
	/// </summary>
	private void ApplyAmmunitionEffect(IgSkill s, int sign)
	{
		healthChange += sign * s.health_change;
		ClampHealth();
		apChange += sign * s.ApChangeMax(this);
		moveCostChange += sign * s.moveChange;
		rangeChanged += sign * s.rangeChange;
		if (s.pierce < 0 && parms != null)
		{
			if (sign > 0)
			{
				parms.maxArmor = Mathf.Min(parms.maxArmor - s.pierce, 9);
				stateArmor = Mathf.Min(stateArmor - s.pierce, 9);
			}
			else
			{
				parms.maxArmor = Mathf.Max(parms.maxArmor + s.pierce, 0);
				stateArmor = Mathf.Max(stateArmor + s.pierce, 0);
			}
		}
	}

	#endregion

	#region Health

	public int health
	{
		get { return unitState.GetHealth(); }
	}

	public int maxHealth
	{
		get { return parms != null ? Mathf.Max(parms.maxHealth + healthChange, 0) : 0; }
	}

	public int healthChange
	{
		get { return unitState.healthChange; }
		set { unitState.healthChange = value; Modified(); }
	}

	public bool alive
	{
		get { return !mDead; }
	}

	public bool dead
	{
		get { return mDead; }
	}

	public void SetupHealth(int value)
	{
		unitState.SetHealth(Mathf.Clamp(value, 0, maxHealth), this);
		visualChanges.RemoveAll(x => x.health);
		visualHealth = health;
	}

	/// <summary>
	/// Health never stays above the maximum (which lasting effects may lower).
	/// </summary>
	public void ClampHealth()
	{
		if (health > maxHealth)
		{
			unitState.SetHealth(maxHealth, this);
			AddVisualChange(true, visualHealth, health, 0f, 0f, null);
		}
	}

	/// <summary>
	/// Changes health by amount within 0..max, shows it and reports it; returns the real change.
	/// </summary>
	private int ChangeHealth(int amount, IgSkill skill, bool thisIsReturnFire)
	{
		int newHealth = Mathf.Clamp(health + amount, 0, maxHealth);
		int change = newHealth - health;
		if (change == 0)
			return 0;
		int from = visualHealth;
		unitState.SetHealth(newHealth, this);
		AddVisualChange(true, from, newHealth, 0f, 0.5f, null);
		IgCombat c = combat;
		if (c != null)
			c.ChangeHealthEvents(this, change, skill, thisIsReturnFire);
		return change;
	}

	#endregion

	#region Armor

	/// <summary>
	/// The unit's armor points, additional armor included.
	/// </summary>
	public int stateArmor
	{
		get { return unitState.GetArmor(); }
		set { unitState.SetArmor(Mathf.Max(value, 0), this); }
	}

	public int actualArmor
	{
		get { return stateArmor; }
	}

	/// <summary>
	/// The armor without the additional armor that skills gave; regeneration refills only this part.
	/// </summary>
	public int baseArmor
	{
		get { return stateArmor - additionalArmor; }
	}

	public int maxArmor
	{
		get { return parms != null ? parms.maxArmor : 0; }
	}

	public bool isArmorFixed
	{
		get { return parms != null && parms.raw.fixed_armor; }
	}

	/// <summary>
	/// Adds armor above the base, up to 9 in all; returns what was added.
	/// </summary>
	public int AddAdditionalArmor(int amount)
	{
		int add = Mathf.Clamp(amount, 0, Mathf.Max(9 - stateArmor, 0));
		if (add > 0)
		{
			additionalArmor += add;
			stateArmor += add;
		}
		return add;
	}

	/// <summary>
	/// Armor lost is taken from the additional armor first. The caller lowers the armor itself.
	/// </summary>
	public void RemoveAdditinalArmor(int amount)
	{
		if (amount <= 0)
			return;
		additionalArmor = Mathf.Max(additionalArmor - amount, 0);
		Modified();
	}

	/// <summary>
	/// Keeps the armor within its bounds: at most 9, the base part at most the maximum armor, the
	/// additional part at most the armor.
	/// </summary>
	public void CheckArmor()
	{
		int armor = Mathf.Clamp(stateArmor, 0, 9);
		additionalArmor = Mathf.Clamp(additionalArmor, 0, armor);
		if (armor - additionalArmor > maxArmor)
			armor = Mathf.Min(maxArmor + additionalArmor, 9);
		additionalArmor = Mathf.Clamp(additionalArmor, 0, armor);
		if (armor != stateArmor)
			stateArmor = armor;
		Modified();
	}

	#endregion

	#region Action points and movement

	public int ap
	{
		get { return unitState.GetAP(); }
	}

	public int apChange
	{
		get { return unitState.apChange; }
		set { unitState.apChange = value; Modified(); }
	}

	public int apChangeCurrent
	{
		get { return unitState.apChangeCurrent; }
		set { unitState.apChangeCurrent = value; Modified(); }
	}

	public int maxAp
	{
		get { return parms != null ? Mathf.Max(parms.maxAp + apChange, 0) : 0; }
	}

	/// <summary>
	/// The points a turn starts with: the maximum plus the lasting change to current points.
	/// </summary>
	public int fullAp
	{
		get { return Mathf.Clamp(maxAp + apChangeCurrent, 0, maxAp); }
	}

	public float apMod
	{
		get { return parms != null ? parms.apMod : IgDatabase.ap_mod_static; }
	}

	public void SetupActionPoints(int value)
	{
		unitState.SetAP(Mathf.Max(value, 0), this);
		visualChanges.RemoveAll(x => !x.health);
		visualActionPoints = ap;
	}

	/// <summary>
	/// Sets the points at once; the shown points follow after delay over period, and onChange is
	/// called when they start to.
	/// </summary>
	public void ChangeActionPoints(int newAp, float period, float delay, Action onChange)
	{
		int from = visualActionPoints;
		unitState.SetAP(Mathf.Max(newAp, 0), this);
		if (turboMode)
		{
			delay = 0f;
			period = 0f;
		}
		AddVisualChange(false, from, ap, delay, period, onChange);
	}

	public int moveCostChange
	{
		get { return unitState.moveCostChange; }
		set { unitState.moveCostChange = value; Modified(); }
	}

	/// <summary>
	/// Points per cell. Effects cannot make a paying unit move for free.
	/// </summary>
	public int moveCost
	{
		get
		{
			if (parms == null)
				return 0;
			int cost = parms.maxMoveCost + moveCostChange;
			return parms.maxMoveCost > 0 ? Mathf.Max(cost, 1) : Mathf.Max(cost, 0);
		}
	}

	public int rangeChanged
	{
		get { return unitState.rangeChanged; }
		set { unitState.rangeChanged = value; Modified(); }
	}

	public bool sideChanged
	{
		get { return unitState.sideChanged; }
		set { unitState.sideChanged = value; Modified(); }
	}

	/// <summary>
	/// The cells the unit can walk and still pay for its primary attack.
	/// </summary>
	public int availableStepsForAttack
	{
		get { return StepsForAttack(ap); }
	}

	public int maxAvailableStepsForAttack
	{
		get { return StepsForAttack(maxAp); }
	}

	private int StepsForAttack(int points)
	{
		if (parms == null || isStationary || IsGunlayer())
			return 0;
		IgSkill skill = parms.primary;
		int left = points - (skill != null ? skill.actualUseCost : 0);
		if (left < 0)
			return 0;
		int cost = moveCost;
		if (cost <= 0)
			return 10000;
		return left / cost;
	}

	/// <summary>
	/// The unit can still do something this turn: walk a cell or use a skill.
	/// </summary>
	public bool CanAct()
	{
		if (!alive || parms == null)
			return false;
		int points = ap;
		if (points <= 0)
			return false;
		if (!isStationary && !IsGunlayer() && points >= moveCost)
			return true;
		IgCombat c = combat;
		foreach (IgSkill s in parms.skills)
		{
			if (s == null || s.isBlocked || s.type == IgSkill.Type.Mortal)
				continue;
			if (s.actualUseCost > points)
				continue;
			if (c != null && c.IsSkillInCooldown(s))
				continue;
			return true;
		}
		return false;
	}

	#endregion

	#region Place

	public Vector3 position
	{
		get { return transform.position; }
	}

	public float angle
	{
		get { return transform.eulerAngles.y; }
	}

	public IgCoord coord
	{
		get { return CheckPosition != null ? CheckPosition() : mCoord; }
	}

	/// <summary>
	/// Puts the unit at a point; it stands in the cell under the point.
	/// </summary>
	public void SetupPosition(Vector3 pos)
	{
		transform.position = pos;
		if (grid != null)
			UpdateCoord(grid.RemapToCoord(pos));
	}

	/// <summary>
	/// Puts the unit on the centre of a cell.
	/// </summary>
	public void SetupPositionCoord(IgCoord cell)
	{
		if (grid != null)
			transform.position = grid.CalcCellCenterWithHeight(cell);
		UpdateCoord(cell);
	}

	/// <summary>
	/// Puts the unit on the centre of the cell under the point.
	/// </summary>
	public void SetupPositionAligned(Vector3 pos)
	{
		if (grid != null)
			SetupPositionCoord(grid.RemapToCoord(pos));
		else
			SetupPosition(pos);
	}

	private void UpdateCoord(IgCoord cell)
	{
		if (cell == mCoord)
			return;
		IgCoord prev = mCoord;
		mCoord = cell;
		Modified();
		if (UnitInGame && IgSingletonMonoBehaviour<IgGame>.isInstantiated)
			IgGameEvent.Fire(new IgGameEvent.UnitInCell { unit = this, newCell = cell, prevCell = prev });
	}

	public bool OccupyCell(IgCoord cell)
	{
		if (unitZone != null)
			return unitZone.Check(cell);
		return coord == cell;
	}

	/// <summary>
	/// A path reached a node. Returns true when it is another node than the last one; a unit that
	/// walks at its own cost pays the move then.
	/// </summary>
	public bool OnNodeEnter(IgCoord pos)
	{
		bool changed = pos != lastPathNode;
		lastPathNode = pos;
		UpdateCoord(pos);
		if (changed && followPathSpendAP && taskQueue.FindByType<IgAiTaskFollowPath>() != null)
		{
			IgCombat c = combat;
			if (c != null)
				c.ChangeAp(this, -moveCost, false, 0f);
		}
		return changed;
	}

	/// <summary>
	/// Walks the path (graph node indices, the first being the unit's own node). Each cell walked
	/// costs moveCost points unless dontSpendAP.
	/// </summary>
	public void FollowPath(int[] path, bool dontSpendAP, bool dontInterrupt)
	{
		if (path == null || path.Length < 2 || !alive)
			return;
		followPathSpendAP = !dontSpendAP;
		lastPathNode = coord;
		taskQueue.AddTask(new IgAiTaskFollowPath(this, path, dontInterrupt));
	}

	/// <summary>
	/// Stops the unit's walk at the next node (a tutorial may forbid it).
	/// </summary>
	public void InterruptFollowPath()
	{
		if (IgTutorialHacks.blockInterruptFollow)
			return;
		StopFollowPath();
	}

	private void StopFollowPath()
	{
		IgAiTaskFollowPath task = taskQueue.FindByType<IgAiTaskFollowPath>();
		if (task != null)
			task.Interrupt();
	}

	public void InterruptMoveSpecial()
	{
		IgAiTaskSpecialMove task = taskQueue.FindByType<IgAiTaskSpecialMove>();
		if (task != null)
			task.Interrupt();
	}

	/// <summary>
	/// Turns the unit toward the point (at once in turbo mode).
	/// </summary>
	public void FaceTarget(Vector3 target)
	{
		Vector3 d = target - position;
		if (d.x == 0f && d.z == 0f)
			return;
		float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
		if (turboMode || !gameObject.activeInHierarchy)
			transform.eulerAngles = new Vector3(0f, yaw, 0f);
		else
			taskQueue.AddTask(new IgAiTaskFaceTo(this, yaw, false));
	}

	public bool IsBusy()
	{
		return !taskQueue.IsEmpty;
	}

	/// <summary>
	/// Nothing running: no task, no shown value still changing, no death still being played.
	/// </summary>
	public bool isIdle
	{
		get
		{
			if (IsBusy())
				return false;
			if (visualChanges.Count > 0)
				return false;
			if (visualAlive != alive)
				return false;
			return resurrectVisualTime < 0f && buryVisualTime < 0f;
		}
	}

	/// <summary>
	/// Idle, and no animation of its own running (for saving).
	/// </summary>
	public bool IsIdling()
	{
		if (!isIdle)
			return false;
		return animator == null || !animator.IsPlayingDead();
	}

	/// <summary>
	/// The unit's box for the camera: around its cell (or the cells of its zone), logicHeight
	/// high.
	/// </summary>
	public Bounds LogicBounds()
	{
		float cell = grid != null ? grid.cellSize : 1f;
		Vector3 size = new Vector3(cell, logicHeight, cell);
		Bounds b = new Bounds(position + Vector3.up * (logicHeight * 0.5f), size);
		if (unitZone != null && grid != null)
		{
			foreach (IgCoord c in unitZone.cells)
				b.Encapsulate(new Bounds(grid.CalcCellCenter(c) + Vector3.up * (logicHeight * 0.5f), size));
		}
		return b;
	}

	public Vector3 GetAnchorPosition(IgUnitResources.Anchor anchor)
	{
		Transform t = GetAnchorTransform(anchor);
		return t != null ? t.position : position;
	}

	public Transform GetAnchorTransform(IgUnitResources.Anchor anchor)
	{
		return resources != null ? resources.GetAnchorTransform(anchor) : transform;
	}

	#endregion

	#region Custom skill zones

	private static string SkillZoneKey(IgSkill.Type type)
	{
		switch (type)
		{
			case IgSkill.Type.Primary: return "primary";
			case IgSkill.Type.SecondaryA: return "secondary_a";
			case IgSkill.Type.SecondaryB: return "secondary_b";
			case IgSkill.Type.Mortal: return "mortal";
			default: return null;
		}
	}

	/// <summary>
	/// A zone set by SetSkillCustomZone, else the model's zone of that name.
	/// </summary>
	public IgZone GetSkillCustomZone(string key)
	{
		if (string.IsNullOrEmpty(key))
			return null;
		IgZone zone;
		if (customZones != null && customZones.TryGetValue(key, out zone) && zone)
			return zone;
		foreach (IgZonesInModel zones in GetComponentsInChildren<IgZonesInModel>(true))
		{
			if (zones.skillZones == null)
				continue;
			foreach (SkillZone sz in zones.skillZones)
			{
				if (sz != null && sz.skill == key && sz.zone)
					return sz.zone;
			}
		}
		return null;
	}

	/// <summary>
	/// The zone of the skill's slot (primary, secondary_a ...), else the zone named after the skill.
	/// </summary>
	public IgZone GetSkillCustomZone(IgSkill skill)
	{
		if (skill == null)
			return null;
		IgZone zone = GetSkillCustomZone(SkillZoneKey(skill.type));
		if (zone == null)
			zone = GetSkillCustomZone(skill.id);
		return zone;
	}

	public void SetSkillCustomZone(string key, IgZone zone)
	{
		if (string.IsNullOrEmpty(key))
			return;
		if (customZones == null)
			customZones = new Dictionary<string, IgZone>();
		customZones[key] = zone;
	}

	#endregion

	#region Skill effects on the unit

	/// <summary>
	/// The skills of the lasting effects on the unit and of its gear.
	/// </summary>
	private IEnumerable<IgSkill> EffectSkills()
	{
		foreach (IgCombat.SkillEffect e in skillEffectChanges)
		{
			if (e != null && e.skill != null)
				yield return e.skill;
		}
		if (ammunitionSkills != null)
		{
			foreach (IgSkill s in ammunitionSkills)
			{
				if (s != null)
					yield return s;
			}
		}
	}

	public void AddSkillEffectChanges(IgCombat.SkillEffect effect)
	{
		if (effect != null && !skillEffectChanges.Contains(effect))
			skillEffectChanges.Add(effect);
		Modified();
	}

	public void RemoveSkillEffectChanges(IgCombat.SkillEffect effect)
	{
		skillEffectChanges.Remove(effect);
		Modified();
	}

	/// <summary>
	/// Applies an effect's change expression: it is given the value under the name and returns the
	/// change; the result is the changed value.
	/// </summary>
	public static int CalculateExpressionChangeByEffects(int value, string name, IgExpression expr)
	{
		string key = name.ToLower();
		float change = expr.Evaluate(variableName => variableName.ToLower() == key ? value : 0f);
		return value + Mathf.RoundToInt(change);
	}

	private static bool IsAttackSkillType(IgSkill.Type type)
	{
		return type == IgSkill.Type.Primary || type == IgSkill.Type.SecondaryA || type == IgSkill.Type.SecondaryB;
	}

	/// <summary>
	/// The damage of one of the unit's own attacks with the effects on the unit applied. Healing
	/// values are left alone; with clampToZero the damage does not drop below 0.
	/// </summary>
	public int ChangeTargetDamageByEffects(int damage, IgSkill.Type type, bool clampToZero)
	{
		if (!IsAttackSkillType(type) || damage <= 0)
			return damage;
		int value = damage;
		foreach (IgSkill s in EffectSkills())
		{
			if (s.targetDamageChange != IgExpression.zero)
				value = CalculateExpressionChangeByEffects(value, "target_damage", s.targetDamageChange);
		}
		return clampToZero ? Mathf.Max(value, 0) : value;
	}

	public int ChangeUseCostByEffects(int cost, IgSkill.Type type)
	{
		if (!IsAttackSkillType(type))
			return cost;
		int value = cost;
		foreach (IgSkill s in EffectSkills())
		{
			if (s.raw.use_cost_change != IgExpression.zero)
				value = CalculateExpressionChangeByEffects(value, "use_cost", s.raw.use_cost_change);
		}
		return value;
	}

	public int ChangeCooldownByEffects(int cooldown)
	{
		int value = cooldown;
		foreach (IgSkill s in EffectSkills())
		{
			if (s.raw.cooldown_change != IgExpression.zero)
				value = CalculateExpressionChangeByEffects(value, "cooldown", s.raw.cooldown_change);
		}
		return value;
	}

	/// <summary>
	/// The stat lists the skills this unit takes no effect from.
	/// </summary>
	public bool isImmune(IgSkill skill)
	{
		if (skill == null || parms == null || parms.raw.immune == null)
			return false;
		for (IgSkill s = skill; s != null; s = s.parent)
		{
			if (Array.IndexOf(parms.raw.immune, s.id) >= 0)
				return true;
		}
		return false;
	}

	/// <summary>
	/// An effect already on the unit denies this skill (their coexistence mode is Deny).
	/// </summary>
	public bool isOtherSkillsDeny(IgSkill skill)
	{
		if (skill == null)
			return false;
		IgDatabase db = IgSingletonClassic<IgDatabase>.i;
		foreach (IgSkill s in EffectSkills())
		{
			if (s == skill)
				continue;
			if (db.CheckSkillsCoexistence(skill.name, s.name) == IgDatabase.SkillsCoexistenceMode.Deny)
				return true;
		}
		return false;
	}

	/// <summary>
	/// The unit does not take the skill as a lasting effect.
	/// </summary>
	public bool isDeny(IgSkill skill)
	{
		return isImmune(skill) || isOtherSkillsDeny(skill);
	}

	private IgCombat.SkillEffect FindAdditionalReturnFire()
	{
		return skillEffectChanges.Find(e => e != null && e.skill != null && e.skill.isAdditionalReturnFire);
	}

	/// <summary>
	/// The unit has an additional return fire (an effect that lets it shoot back without points);
	/// major tells how its change is shown.
	/// </summary>
	public bool CheckAdditionalReturnFire(out bool major)
	{
		IgCombat.SkillEffect e = FindAdditionalReturnFire();
		major = false;
		if (e == null)
			return false;
		IgSkill root = e.skill.parent != null ? e.skill.parent : e.skill;
		major = root.raw.major_ap;
		return true;
	}

	/// <summary>
	/// Uses up the additional return fire: its effect leaves the unit.
	/// </summary>
	public void SpendAdditionalReturnFire()
	{
		IgCombat.SkillEffect e = FindAdditionalReturnFire();
		IgCombat c = combat;
		if (e == null || c == null)
			return;
		c.RemoveSkillEffectFromUnit(e, this);
		skillEffectChanges.Remove(e);
		if (!e.skill.IsAmmunitionEffect())
			c.SendChangeUnitPointsEvent(this, -1, ChangePoints.ReturnFire);
	}

	public void AddSkillFX(IgSkill skill, string fxName)
	{
		if (skill == null || string.IsNullOrEmpty(fxName))
			return;
		RemoveSkillFX(skill);
		GameObject fx = IgUtils.InstantiatePrefab("Prefabs/FX/" + fxName, "SkillFX_" + fxName, gameObject, true);
		if (fx == null)
			return;
		skillFx[skill] = fx;
		IgSkillFx comp = fx.GetComponent<IgSkillFx>();
		if (comp != null)
			comp.OnActivate(this);
	}

	public void RemoveSkillFX(IgSkill skill)
	{
		GameObject fx;
		if (skill == null || !skillFx.TryGetValue(skill, out fx))
			return;
		skillFx.Remove(skill);
		if (fx != null)
			Destroy(fx);
	}

	public GameObject[] GetSkillFX()
	{
		List<GameObject> list = new List<GameObject>();
		foreach (GameObject fx in skillFx.Values)
		{
			if (fx != null)
				list.Add(fx);
		}
		return list.ToArray();
	}

	#endregion

	#region Attack

	/// <summary>
	/// Gives the order to use a skill: the unit pays the skill's points for a main (top-level) use,
	/// and a damage task that plays the attack and applies it (ApplyAttack) is queued in the
	/// owner's queue, in the battle's queue (useCombatQueue, or no owner), or, when not queued
	/// (a lasting effect that hits again), in a new queue that is returned for the caller to run.
	/// </summary>
	public static IgTaskQueue Attack(IgUnit owner, IgUnit targetUnit, IgCoord[] targetCells, IgSkill skill, bool mainSkill, bool thisIsReturnFire, bool queued, int wave, bool singleSkill, bool useCombatQueue)
	{
		if (skill == null)
			return null;
		IgCombat c = combat;

		IgTaskQueue queue;
		if (!queued)
			queue = new IgTaskQueue();
		else if (useCombatQueue || owner == null)
			queue = c != null ? c.taskQueue : new IgTaskQueue();
		else
			queue = owner.taskQueue;

		if (mainSkill && owner != null && c != null)
		{
			int cost = skill.actualUseCost;
			if (cost > 0)
				c.ChangeAp(owner, -cost, skill.raw.major_ap, 0f);
			owner.Modified();
		}

		queue.AddTask(new IgAiTaskDoDamage(owner, targetUnit, targetCells, skill, mainSkill, thisIsReturnFire, queued, wave, singleSkill));
		return queue;
	}

	/// <summary>
	/// The hit of an attack, called by its damage task when it lands. On a first use the units in
	/// the skill's zone around the target cells are hit: the target, the units on the target cells
	/// (all of them for multiple damage) take the target damage, the others the splash damage;
	/// armor goes first (IgCombat.CalcDamage). Units brought to 0 health die; then the skill's
	/// other effects apply (IgCombat.UseSkillAffect), its on-kill skills fire on each victim, a
	/// once-only skill on cells drops its object, the drop objects in reach are affected and the
	/// target may fire back. A lasting effect that hits again (not a first use) only hurts the
	/// target. Returns the units hit.
	/// </summary>
	public static IgUnit[] ApplyAttack(IgUnit owner, IgUnit targetUnit, IgCoord[] targetCells, IgSkill skill, bool mainSkill, bool thisIsReturnFire, bool firstUse, int wave)
	{
		IgCombat c = combat;
		if (skill == null || c == null)
			return new IgUnit[0];

		IgCoord[] cells = targetCells != null ? Array.FindAll(targetCells, x => x.isValid) : new IgCoord[0];
		if (cells.Length == 0 && targetUnit != null)
			cells = new IgCoord[] { targetUnit.coord };
		// A drop object's trigger hits on the object's cell wherever its owner stands: no range from the owner.
		bool dropTrigger = skill.parent != null && skill.parent.dropObject != null && skill.parent.dropObject.onEnter == skill;
		IgCoord ownerPos = owner != null && !dropTrigger ? owner.coord : IgCoord.invalid;

		IgUnit[] killed = new IgUnit[0];

		if (!firstUse)
		{
			if (targetUnit == null || !targetUnit.alive)
				return new IgUnit[0];
			targetUnit.HitBy(skill, false, thisIsReturnFire, ref killed);
			OnKilled(owner, skill, killed, thisIsReturnFire);
			return new IgUnit[] { targetUnit };
		}

		IgUnit[] affected = new IgUnit[0];
		if (skill.isResurrect)
		{
			if (targetUnit != null)
				affected = new IgUnit[] { targetUnit };
		}
		else
		{
			foreach (IgCoord cell in cells)
				IgUtils.ArrayAppendUnique(ref affected, c.FindDamageUnits(skill, targetUnit, cell, ownerPos));

			foreach (IgUnit u in affected)
			{
				if (!u.alive || u.isImmune(skill))
					continue;
				bool main = skill.multipleDamage || u == targetUnit || Array.Exists(cells, x => u.OccupyCell(x));
				if (!main && skill.splash_damage <= 0)
					continue;
				u.HitBy(skill, !main, thisIsReturnFire, ref killed);
			}
		}

		c.UseSkillAffect(skill, affected, thisIsReturnFire, cells);

		OnKilled(owner, skill, killed, thisIsReturnFire);

		if (skill.dropObject != null && skill.useOnCell && !skill.isContinuous)
		{
			foreach (IgCoord cell in cells)
			{
				if (!skill.needDropPlace || c.FindDropObjectAt(cell) == null)
					c.AddDropObject(skill, cell);
			}
		}

		if (skill.raw.affect_objects != 0)
		{
			IgCoord[] reach = IgUtils.ArrayClone(cells);
			IgGame g = game;
			if (g != null && g.visibility != null)
			{
				foreach (IgCoord cell in cells)
				{
					foreach (int node in c.FindSplashDamageCells(skill, cell))
						IgUtils.ArrayAppendUnique(ref reach, g.visibility[node].coord);
				}
			}
			c.AffectObjects(owner, reach, wave, false, skill);
		}

		if (mainSkill && !thisIsReturnFire && owner != null && targetUnit != null && targetUnit != owner)
			c.OnAttackFinished(owner, targetUnit);

		return affected;
	}

	/// <summary>
	/// The skill's on-kill skills fire on each unit it killed.
	/// </summary>
	private static void OnKilled(IgUnit owner, IgSkill skill, IgUnit[] killed, bool thisIsReturnFire)
	{
		if (skill.onKill == null || owner == null || killed.Length == 0)
			return;
		IgCombat c = combat;
		foreach (IgUnit victim in killed)
		{
			foreach (IgSkill k in skill.onKill)
				c.UseSkill(k, victim, thisIsReturnFire);
		}
	}

	/// <summary>
	/// This unit takes the skill's damage (armor, then health); at 0 health it dies and is added to
	/// killed.
	/// </summary>
	private void HitBy(IgSkill skill, bool splash, bool thisIsReturnFire, ref IgUnit[] killed)
	{
		IgCombat c = combat;
		int damage, armor;
		c.CalcDamage(skill, this, splash, out damage, out armor);
		if (armor != 0)
			c.ChangeArmor(this, armor, skill, thisIsReturnFire);
		if (damage != 0)
			ChangeHealth(damage, skill, thisIsReturnFire);
		if (alive && health <= 0)
		{
			Die(skill, DieReason.Skill, false);
			IgUtils.ArrayAppend(ref killed, this);
		}
	}

	#endregion

	#region Death, burial and resurrection

	/// <summary>
	/// A dead unit of the player's side that the player can own can be resurrected.
	/// </summary>
	public bool canResurrect
	{
		get { return dead && UnitInGame && originalSide == Side.Team1 && IgDatabase.IsUnitAlly(statId); }
	}

	/// <summary>
	/// Dead, with its body still lying and its countdown not over.
	/// </summary>
	public bool canResurrectNow
	{
		get { return canResurrect && !isBuried && deathCountdown > 0; }
	}

	public bool canResurrectByPhoenix
	{
		get { return dead && resurrectByPhoenix; }
	}

	/// <summary>
	/// Dead and past resurrection (a phoenix aside).
	/// </summary>
	public bool completelyDead
	{
		get { return dead && !canResurrectNow; }
	}

	public void Kill(DieReason reason)
	{
		Kill(reason, false);
	}

	/// <summary>
	/// Kills the unit; immediately skips its death animation.
	/// </summary>
	public void Kill(DieReason reason, bool immediately)
	{
		Die(null, reason, immediately);
	}

	private void Die(IgSkill skill, DieReason reason, bool immediately)
	{
		if (dead)
			return;

		StopFollowPath();
		InterruptMoveSpecial();
		StopAimingNow();

		if (health > 0)
			unitState.SetHealth(0, this);
		mDead = true;
		// A body that can be resurrected lies for the general count of turns.
		deathCountdown = canResurrect ? Mathf.Max(IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().death_countdown, 0) : 0;
		resurrectByPhoenix = canResurrect;
		Modified();

		if (immediately || turboMode)
		{
			visualChanges.RemoveAll(x => x.health);
			visualHealth = 0;
			if (animator != null)
				animator.ForceState(IgUnitAnimator.State.Dead, IgUnitAnimator.AimSide.None, true);
			visualAlive = false;
			deathVisualTime = -1f;
		}
		else
		{
			// The health shown drops to 0 first, then the death is played.
			if (!visualChanges.Exists(x => x.health) && visualHealth != 0)
				AddVisualChange(true, visualHealth, 0, 0f, 0.5f, null);
			deathVisualTime = now;
		}

		// A death that is played is told to the game once played: the mission scripts see their victim no longer
		// visually alive (IgMissionScript.IsLastEnemyDied).
		if (IgSingletonMonoBehaviour<IgGame>.isInstantiated && UnitInGame)
		{
			if (visualAlive)
				onDeathShown = () => game.OnUnitDie(this, skill, reason);
			else
				game.OnUnitDie(this, skill, reason);
		}

		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
		{
			IgCombat c = combat;
			if (IgSingletonMonoBehaviour<IgGame>.isInstantiated)
				c.UpdateFading(new IgCoord[] { coord });
			if (parms != null && parms.mortal != null && reason != DieReason.Skip && reason != DieReason.Phoenix)
				c.UseSkill(parms.mortal, this, false);
		}
	}

	/// <summary>
	/// The order of a resurrection among others (phoenixes that had to move rise later).
	/// </summary>
	public void SetResurrectPriority(int priority)
	{
		resurrectPriority = priority;
	}

	/// <summary>
	/// Brings the unit back with the given health (at least 1) and points, in its cell.
	/// </summary>
	public void Resurrect(int health, int actionPoints, bool byPhoenix)
	{
		if (alive)
			return;

		mDead = false;
		isBuried = false;
		deathCountdown = 0;
		resurrectByPhoenix = false;
		checkedDropObject = null;
		unitState.SetHealth(Mathf.Clamp(health, 1, Mathf.Max(maxHealth, 1)), this);
		SetupActionPoints(Mathf.Clamp(actionPoints, 0, maxAp));
		visualHealth = this.health;
		visualAlive = true;
		deathVisualTime = -1f;
		buryVisualTime = -1f;

		if (body != null)
		{
			body.SetActive(true);
			IgUtils.SetRenderableRecursively(body, true);
		}
		// Phoenixes rise one after the other, by priority.
		resurrectVisualTime = turboMode ? now : now + resurrectPriority * (byPhoenix ? 1.0f : 0f);
		resurrectPriority = 0;
		Modified();

		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated && IgSingletonMonoBehaviour<IgGame>.isInstantiated)
		{
			combat.UpdateFading(new IgCoord[] { coord });
			game.UpdateMovementGraph();
		}
	}

	public void BuryDeadBody(IgUnit gravedigger)
	{
		BuryDeadBody(gravedigger, false, false);
	}

	public void BuryDeadBody(IgUnit gravedigger, bool force)
	{
		BuryDeadBody(gravedigger, force, false);
	}

	/// <summary>
	/// The body goes: a body that can still be resurrected stays unless forced. The gravedigger
	/// (the unit that walks over it, or none) picks up its loot. Immediately hides it at once,
	/// else it sinks away.
	/// </summary>
	public void BuryDeadBody(IgUnit gravedigger, bool force, bool immediately)
	{
		if (alive || isBuried)
			return;
		if (canResurrectNow && !force)
			return;

		isBuried = true;
		deathCountdown = 0;
		Modified();

		if (loot != null)
		{
			IgLoot l = loot;
			loot = null;
			l.Pickup(position, gravedigger);
			IgGameEvent.Fire(new IgGameEvent.PickupLoot(l, this, gravedigger));
		}

		IgGameEvent.Fire(new IgGameEvent.Bury { unit = this });

		if (immediately || turboMode)
			HideBody();
		else
		{
			Fade(0f, 1.0f);
			buryVisualTime = now + 1.0f;
		}

		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated && IgSingletonMonoBehaviour<IgGame>.isInstantiated)
			combat.UpdateFading(new IgCoord[] { coord });
	}

	private void HideBody()
	{
		buryVisualTime = -1f;
		if (body != null)
			IgUtils.SetRenderableRecursively(body, false);
	}

	/// <summary>
	/// A blood spot on the ground of the unit's cell; animated plays the spot's own animation.
	/// </summary>
	public void CreateBloodSpot(bool animated)
	{
		Vector3 pos = grid != null ? grid.CalcCellCenterWithHeight(coord) : position;
		GameObject spot = IgUtils.InstantiatePrefabAtPosition(bloodSpotPrefab, "BloodSpot_" + name, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
		if (spot != null && animated && spot.animation != null)
			spot.animation.Play();
	}

	/// <summary>
	/// Fades the unit's model to alpha within delay seconds.
	/// </summary>
	public void Fade(float alpha, float delay)
	{
		GameObject target = body != null ? body : gameObject;
		if (fading == null)
			fading = new IgFading(target);
		fading.Fade(alpha, delay);
	}

	#endregion

	#region Aim

	/// <summary>
	/// The point the unit aims at, if it aims.
	/// </summary>
	public Vector3? aimTarget
	{
		get { return aiming ? (Vector3?)aimPoint : null; }
	}

	public void Aim(Vector3 target, IgSkill skill)
	{
		aiming = true;
		aimPoint = target;
		aimSkill = skill;
		if (animator != null)
			animator.ForceState(IgUnitAnimator.State.Aim, IgUnitAnimator.AimSide.None, false);
		UpdateAim();
	}

	/// <summary>
	/// The unit lowers its weapon (blending back to idle).
	/// </summary>
	public void StopAiming()
	{
		if (!aiming)
			return;
		aiming = false;
		aimSkill = null;
		if (animator != null)
			animator.SwitchToIdle();
	}

	public void StopAimingNow()
	{
		aiming = false;
		aimSkill = null;
		if (animator != null && alive)
			animator.ForceState(IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, true);
	}

	private void UpdateAim()
	{
		if (!aiming || pauseAimUpdate || !alive)
			return;
		Vector3 d = aimPoint - position;
		if (d.x == 0f && d.z == 0f)
			return;
		transform.eulerAngles = new Vector3(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
	}

	#endregion

	#region Visuals

	private void AddVisualChange(bool isHealth, int from, int to, float delay, float period, Action onStart)
	{
		visualChanges.RemoveAll(x => x.health == isHealth && x.started);
		visualChanges.Add(new VisualChange { health = isHealth, from = from, to = to, start = now + delay, period = period, onStart = onStart });
		UpdateVisuals();
	}

	private void UpdateVisuals()
	{
		float t = now;
		for (int i = 0; i < visualChanges.Count; )
		{
			VisualChange v = visualChanges[i];
			if (t < v.start)
			{
				++i;
				continue;
			}
			if (!v.started)
			{
				v.started = true;
				if (v.onStart != null)
					v.onStart();
			}
			float k = v.period > 0f ? Mathf.Clamp01((t - v.start) / v.period) : 1f;
			int value = Mathf.RoundToInt(Mathf.Lerp(v.from, v.to, k));
			if (v.health)
				visualHealth = value;
			else
				visualActionPoints = value;
			if (k >= 1f)
				visualChanges.RemoveAt(i);
			else
				++i;
		}

		if (dead && visualAlive && deathVisualTime >= 0f && t >= deathVisualTime && !visualChanges.Exists(x => x.health))
		{
			if (!dieStarted)
			{
				dieStarted = true;
				if (animator != null)
					animator.PlayDie();
				if (resources != null)
					resources.PlayDieSound();
			}
			else if (animator == null || !animator.IsPlayingDead())
			{
				FinishDeathVisual();
			}
		}

		if (buryVisualTime >= 0f && t >= buryVisualTime)
			HideBody();

		if (resurrectVisualTime >= 0f && t >= resurrectVisualTime)
		{
			resurrectVisualTime = -1f;
			if (animator != null)
				animator.ForceState(IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, true);
			if (fading != null || body != null)
				Fade(1f, 0f);
		}
	}

	[DoNotSerialize]
	private bool dieStarted;
	[DoNotSerialize]
	private Action onDeathShown;

	private void FinishDeathVisual()
	{
		visualAlive = false;
		deathVisualTime = -1f;
		dieStarted = false;
		Modified();
		Action told = onDeathShown;
		onDeathShown = null;
		if (told != null)
			told();
	}

	/// <summary>
	/// Builds the unit's model for its stat and gear (force rebuilds an existing one), and its
	/// resources and animator.
	/// </summary>
	public void InitComponents(bool force)
	{
		string key = statId + "|" + (desc != null && desc.ammunitions != null ? string.Join(",", desc.ammunitions) : string.Empty);
		if (force || body == null || key != builtModelKey)
		{
			if (body != null)
				Destroy(body);
			body = IgUnitResources.CreateModel(this);
			builtModelKey = key;
		}
		body.SetActive(true);

		if (unitZone == null)
			unitZone = GetComponent<IgZone>();
		resources = new IgUnitResources(this, body);
		IgUnitAnimator old = animator;
		animator = new IgUnitAnimator(this, body);
		// Whoever held off the special idles still does.
		if (old != null)
			animator.disableSpecialIdle = old.disableSpecialIdle;

		if (dead)
		{
			animator.ForceState(IgUnitAnimator.State.Dead, IgUnitAnimator.AimSide.None, true);
			if (isBuried)
				IgUtils.SetRenderableRecursively(body, false);
		}
		else
		{
			animator.ForceState(aiming ? IgUnitAnimator.State.Aim : IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, true);
		}
		resources.SwitchWeapon(IgSkill.Type.Primary);
	}

	#endregion
}

/*
 * Runs turn-based combat as a scene singleton. It spawns units at mission start, tracks the turn
 * and the side to act, and keeps a selected ally, target enemy and cell for each side. It also
 * decides whether and how a skill may be used. A skill passes from UseSkill through CanUseSkill
 * into IgUnit.Attack, and UseSkillAffect then applies continuous effects, one-shot changes and
 * chained onAttack skills. Drop objects on cells block movement, fences or sight through
 * reference-counted node tables and fire as units walk paths. NextTurn expires cooldowns and
 * effects, and OnDeserialized rebuilds the unsaved lookup tables after a load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai;

/// <summary>
/// Fields marked Serialize go into the save game. DoNotSerialize dictionaries and caches are
/// rebuilt after a load in OnDeserialized, or recomputed when they are used.
/// </summary>
[SaveGameSerializeAttribute]
public class IgCombat : IgSingletonMonoBehaviour<IgCombat>
{
    /// <summary>
    /// Readonly and true, so CheckReturnFire only turns return fire off through
    /// IgTutorialHacks.blockReturnFire or the per-unit checks.
    /// </summary>
    public readonly bool returnFireEnabled = true;
    /// <summary>
    /// The turboMode property reads this locker as a bool. While it converts to true, the AI turn
    /// is never sped up.
    /// </summary>
    [DoNotSerialize]
    public IgLocker disableTurboMode = new IgLocker();
    /// <summary>
    /// When set, IsDemoMode holds for units the player controls. For those units AP is not spent,
    /// cooldowns are not recorded, range always passes, return fire is skipped and paths ignore
    /// step cost.
    /// </summary>
    [NonSerialized]
    [Serialize]
    public bool demoMode;
    [NonSerialized]
    [DoNotSerialize]
    public bool debugUI;
    /// <summary>
    /// Forces turbo mode on Team2 turns even when the fastAI option is off. OnStart clears it
    /// through ClearFastAIPermanents.
    /// </summary>
    [NonSerialized]
    [DoNotSerialize]
    public bool permanentFastAI;
    /// <summary>
    /// When true, CalcMaxPathSteps lets every unit walk its whole path whatever its AP.
    /// </summary>
    [DoNotSerialize]
    public static bool pathBuildIgnoreStepCost = false;

    /// <summary>
    /// One entry per side, indexed by (int)side. activeAlly and ActiveAlly read and write here, and
    /// OnStart resets both entries to null.
    /// </summary>
    [Serialize]
    private IgUnit[] allies = new IgUnit[2];
    /// <summary>
    /// Target enemy per side, indexed like allies. targetEnemy writes only the slot of the side now
    /// acting.
    /// </summary>
    [Serialize]
    private IgUnit[] enemies = new IgUnit[2];
    /// <summary>
    /// Active grid cell index per side, where -1 means no cell. NextTurn resets it to -1 for the
    /// side that has just come into play.
    /// </summary>
    [Serialize]
    private int[] cells = new int[] { -1, -1 };
    /// <summary>
    /// Counts full rounds. NextTurn raises it only when Team2 hands play back, so Team1 then Team2
    /// share one turn value.
    /// </summary>
    [Serialize]
    public int turn;
    [Serialize]
    public IgUnit.Side side;

    /// <summary>
    /// Master list of live continuous effects. skillEffectsPerUnit indexes the same objects by
    /// target and is not saved, so OnDeserialized rebuilds it from this array.
    /// </summary>
    [Serialize]
    private SkillEffect[] skillEffects;
    [DoNotSerialize]
    private Dictionary<IgUnit, List<SkillEffect>> skillEffectsPerUnit;

    /// <summary>
    /// Every drop object on the map. Their blocked node arrays are saved, and the counting
    /// dictionaries below are rebuilt from them after a load.
    /// </summary>
    [Serialize]
    private DropObject[] dropObjects;
    /// <summary>
    /// Drop objects whose IgFading is still running. ProcessFadingDropObjects steps them each frame
    /// and drops the ones that have finished.
    /// </summary>
    [DoNotSerialize]
    private DropObject[] fadingDropObjects;
    /// <summary>
    /// Maps a movement graph node index to the number of drop objects blocking it. A node counts as
    /// blocked while its entry exists, so overlapping objects can be added and removed in any
    /// order. Two objects covering node 12 give a count of 2, and removing one leaves 1, so the
    /// node stays blocked.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> blockedWalkableNodes = new Dictionary<int, int>();
    /// <summary>
    /// Same counting scheme as blockedWalkableNodes, for nodes fences may not pass.
    /// IsBlockedFenceWalkableNodes reads it.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> blockedFenceWalkableNodes = new Dictionary<int, int>();
    /// <summary>
    /// Counts for nodes switched off through AddDisabledWalkableNodes, kept apart from drop object
    /// blocking.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> disabledWalkableNodes = new Dictionary<int, int>();
    /// <summary>
    /// Counts on the visibility graph. IsNodeVisibilityBlocked reads it, and that method is the
    /// lock that CheckAIVisibility puts back after it runs.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> blockedVisibilityNodes = new Dictionary<int, int>();
    /// <summary>
    /// Visibility nodes blocked for AI sight checks. Only drop objects with blockAIVisibility add
    /// to it, and CheckAIVisibility swaps it in as the graph lock.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> blockedAIVisibilityNodes = new Dictionary<int, int>();
    /// <summary>
    /// IsIdle reads this as a bool and treats the combat as busy while it converts to true.
    /// </summary>
    [DoNotSerialize]
    private readonly IgRunningCoroutine runningCoroutineIntercept = new IgRunningCoroutine();

    /// <summary>
    /// One entry per skill on cooldown, looked up by skill reference. UpdateSkillCooldowns prunes
    /// entries whose validUntilTurn has been reached.
    /// </summary>
    [Serialize]
    private SkillCooldown[] skillCooldowns;

    /// <summary>
    /// Cells where resurrectable corpses are drawn faded. UpdateResurrectUnits checks it through
    /// IsFadeDeadBodiesCell.
    /// </summary>
    [Serialize]
    private IgCoord[] fadeDeadBodiesCells;
    /// <summary>
    /// Seed given to OnStart, kept so GetLevelSeed can return it and so it is saved.
    /// </summary>
    [Serialize]
    private int levelSeed;

    /// <summary>
    /// A continuous skill applied to a set of target units, optionally with its own drop object.
    /// validUntilTick is counted in ticks, two per turn. useCount is how many periodic applications
    /// remain, and -1 means unlimited.
    /// </summary>
    [SaveGameSerialize]
    public class SkillEffect
    {
        public IgUnit[] targets;
        public IgCoord cell;
        public IgSkill skill;
        public int validUntilTick;
        public int useCount;
        public DropObject dropObject;

        public SkillEffect() { }
    }

    /// <summary>
    /// Remaining cooldown is derived rather than stored. Used at turn 3 with actualCooldown 2,
    /// validUntilTurn is 5, and CooldownTurnsLeft gives 1 at turn 4 and 0 at turn 5. Because this
    /// is a struct, changes go through an index into skillCooldowns.
    /// </summary>
    [SaveGameSerialize]
    public struct SkillCooldown
    {
        public IgSkill skill;
        public int lastUseTurn;

        [DoNotSerialize]
        public int validUntilTurn { get { return lastUseTurn + skill.actualCooldown; } }
    }

    /// <summary>
    /// An object placed by a skill on one or more cells. It can block walking, fences or sight, and
    /// it runs its onEnter skill on contact. model, fx and fading are scene objects, so they are
    /// not saved and are recreated after a load.
    /// </summary>
    [SaveGameSerialize]
    public class DropObject
    {
        public IgSkill skill;
        public Vector3 position;
        public float angle;
        public IgCoord[] coords;

        [DoNotSerialize]
        public GameObject model;
        [DoNotSerialize]
        public GameObject fx;
        [DoNotSerialize]
        public IgFading fading;

        /// <summary>
        /// Set by AddDropObject when onEnter can target enemies. CheckDropObjectAffect needs it
        /// before a path is cut short at this object.
        /// </summary>
        public bool damageEnemy;
        /// <summary>
        /// Movement graph node indices this object added to blockedWalkableNodes. RemoveDropObject
        /// subtracts exactly these, and null means the object never blocked walking.
        /// </summary>
        public int[] blockedWalkable;
        public int[] blockedFenceWalkable;
        public int[] blockedVisibility;
        /// <summary>
        /// Marks the object as handled in the current affect pass, so AffectObjects skips it and it
        /// is not triggered twice in a chain.
        /// </summary>
        public bool processed;
        public int turns;
        /// <summary>
        /// Defaults to true, but CreateDropModel turns it off on creation for descriptions with
        /// raw.activate. Inactive objects never trigger and are left out of contact checks.
        /// </summary>
        public bool activated = true;
        /// <summary>
        /// Copied from the description when the object blocks sight, and decides whether the same
        /// nodes also go into the AI visibility table.
        /// </summary>
        public bool blockAIVisibility = true;
        /// <summary>
        /// Index into the description's prefab list, or -1 when none has been chosen or none
        /// exists.
        /// </summary>
        public int modelIndex = -1;

        public DropObject() { }

        public IgSkill.DropObject desc
        {
            get { return skill.dropObject; }
        }

        /// <summary>
        /// True only when the onEnter skill has a bonus type other than NONE. Objects with no
        /// onEnter skill are never bonuses.
        /// </summary>
        public bool isBonus
        {
            get
            {
                IgSkill onEnter = skill.dropObject.onEnter;
                if (onEnter == null)
                    return false;
                return onEnter.raw.bonus != IgDatabase.Skill.BonusType.NONE;
            }
        }

        /// <summary>
        /// Picks a random prefab when there are several. The int overload of Random.Range excludes
        /// its upper bound, so three prefabs give 0 to 2. A null or empty list leaves -1, and
        /// CreateDropModel then creates nothing.
        /// </summary>
        public void SelectDropModel()
        {
            IgSkill.DropObject info = skill.dropObject;
            modelIndex = -1;
            if (info.prefabs == null)
                return;

            if (info.prefabs.Length <= 0)
                return;

            if (info.prefabs.Length > 1)
                modelIndex = UnityEngine.Random.Range(0, info.prefabs.Length);
            else
                modelIndex = 0;
        }

        /// <summary>
        /// Builds the scene model once, and does nothing while a model exists. A saved index that
        /// is out of range is replaced by a new random pick. Zone objects get an empty parent at
        /// position, with one prefab copy per blocked visibility node placed relative to the centre
        /// of the first cell. Single-cell objects instantiate the prefab directly. Both paths end
        /// by applying the activation state.
        /// </summary>
        public void CreateDropModel(bool onDeserialize)
        {
            if (model)
                return;
            IgSkill.DropObject info = skill.dropObject;
            if (info.prefabs == null)
                return;

            if (modelIndex < 0 || modelIndex >= info.prefabs.Length)
                SelectDropModel();

            if (modelIndex < 0)
                return;

            string path = "Prefabs/Objects/" + info.prefabs[modelIndex];
            if (info.zone != IgSkill.Zone.Single)
            {
                model = new GameObject("DropObject_" + info.id);
                model.transform.position = position;
                model.transform.eulerAngles = new Vector3(0f, angle, 0f);
                Vector3 center = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(coords[0]);
                // Only noShoot objects fill blockedVisibility, so a zone object without it gets
                // just the empty parent and no cell copies.
                if (blockedVisibility != null)
                {
                    foreach (int nodeIds in blockedVisibility)
                    {
                        GameObject cellObj = IgUtils.InstantiatePrefab(path, "zone_cell");
                        if (!cellObj)
                            continue;

                        IgCoord coord = IgSingletonMonoBehaviour<IgGame>.i.visibility[nodeIds].coord;
                        Radical.SetParent(cellObj, model);
                        cellObj.transform.localPosition = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(coord) - center;
                        // Sounds start only on the copy at the first cell, so a zone of many cells
                        // plays them once.
                        if (coord == coords[0])
                            PlaySounds(cellObj, onDeserialize);
                    }
                }
            }
            else
            {
                model = IgUtils.InstantiatePrefab(path, "DropObject_" + info.id);
                if (model)
                {
                    model.transform.position = position;
                    model.transform.eulerAngles = new Vector3(0f, angle, 0f);
                    PlaySounds(model, onDeserialize);
                }
            }

            // A fresh object with raw.activate starts switched off. On load the saved activated
            // flag is kept, and Activate just reapplies its visuals.
            if (!onDeserialize)
                activated = !info.raw.activate;
            Activate(activated);
        }

        /// <summary>
        /// Replaces any previous effect, so at most one is attached. Without a model or a name
        /// nothing is created. Components that implement IUseCamera, including inactive children,
        /// are given the current camera before the effect is parented under the model.
        /// </summary>
        public void CreateFX(string fxName, Vector3 pos)
        {
            IgUtils.SafeDestroy(ref fx);

            if (model == null)
                return;

            if (fxName == null)
                return;

            string path = "Prefabs/FX/" + fxName;
            fx = IgUtils.InstantiatePrefab(path, "FX");
            if (fx == null)
                return;

            Component[] list = fx.GetComponentsInChildren<Component>(true);
            if (list != null)
            {
                foreach (Component item in list)
                {
                    IUseCamera useCamera = item as IUseCamera;
                    if (useCamera != null)
                        useCamera.SetCamera(IgCamera.getCamera);
                }
            }
            Radical.SetParent(fx, model);
            fx.transform.localPosition = pos;
        }

        /// <summary>
        /// Looping sources always start. One-shot sources that do not play on awake start only when
        /// the object is first created, so loading a save does not replay placement sounds.
        /// </summary>
        private static void PlaySounds(GameObject obj, bool onDeserialize)
        {
            AudioSource[] musicSources = obj.GetComponentsInChildren<AudioSource>();
            if (musicSources != null)
            {
                foreach (AudioSource musicSource in musicSources)
                {
                    if (musicSource.loop || (!musicSource.playOnAwake && !onDeserialize))
                        musicSource.Play();
                }
            }
        }

        /// <summary>
        /// True when any of this object's cells appears in the given list. A null or empty list
        /// gives false.
        /// </summary>
        public bool OccupyOneOfCells(IgCoord[] cells)
        {
            if (cells == null || cells.Length == 0)
                return false;

            foreach (IgCoord cell in this.coords)
            {
                if (Array.IndexOf(cells, cell) >= 0)
                    return true;
            }
            return false;
        }

        public bool OccupyCell(IgCoord cell)
        {
            return Array.IndexOf(coords, cell) >= 0;
        }

        /// <summary>
        /// Always stores the flag, but the visuals change only for descriptions with raw.activate
        /// and a model holding an FX_Activated child. That child and its particle system are
        /// switched on or off to match.
        /// </summary>
        public void Activate(bool mode)
        {
            this.activated = mode;
            if (!desc.raw.activate)
                return;

            if (model == null)
                return;

            GameObject fx_container = model.FindChild("FX_Activated");
            if (fx_container == null)
                return;

            fx_container.SetActiveRecursivelySafe(activated);

            ParticleSystem particleSystem = fx_container.GetComponentIfExist<ParticleSystem>();
            if (particleSystem != null)
            {
                if (activated)
                    particleSystem.Play();
                else
                    particleSystem.Stop();
            }
        }
    }

    /// <summary>
    /// Returns the seed stored by OnStart.
    /// </summary>
    public int GetLevelSeed()
    {
        return levelSeed;
    }

    /// <summary>
    /// A candidate move for one unit. path holds graph node indices starting at the unit's node.
    /// stepsAvailable is how many steps its AP allows, and stepsToDropObject is the step at which
    /// the first harmful drop object would stop it. mTag changes on every Clear, so holders of an
    /// old ModTag can tell the data was replaced.
    /// </summary>
    [SaveGameSerializeAttribute]
    public class PathDetails : IgModTagged
    {
        public IgUnit unit;
        public int[] path;
        public int stepsAvailable;
        public int stepsToDropObject;

        private IgModTag mTag;

        public int blockCount;
        public int firstBlock = -1;
        public int priority = -1;

        public PathDetails()
        {
            Clear();
        }

        /// <summary>
        /// First node of the path, or -1 when there is no path.
        /// </summary>
        public int startNode { get { return path != null && path.Length > 0 ? path[0] : -1; } }
        public int goalNode { get { return path != null && path.Length > 0 ? path[path.Length - 1] : -1; } }
        /// <summary>
        /// Node where the unit would stop when AP runs out, or -1 when the path is empty,
        /// stepsAvailable is negative or it reaches past the last index. With five nodes,
        /// stepsAvailable 2 gives path[2] and stepsAvailable 5 gives -1.
        /// </summary>
        public int stopNode { get { return path != null && path.Length > 0 && path.Length > stepsAvailable && stepsAvailable >= 0 ? path[stepsAvailable] : -1; } }

        public IgModTag ModTag()
        {
            return mTag;
        }

        /// <summary>
        /// Resets unit, path and step count and bumps the tag. stepsToDropObject, blockCount,
        /// firstBlock and priority keep their values, and BuildPath sets stepsToDropObject again.
        /// </summary>
        public void Clear()
        {
            unit = null;
            path = null;
            stepsAvailable = 0;
            mTag++;
        }

        /// <summary>
        /// Clones the node array, so changing the copy's path leaves this one alone. The copy is
        /// built through the constructor, so it carries its own freshly bumped tag.
        /// </summary>
        public PathDetails Copy()
        {
            return new PathDetails
            {
                unit = unit,
                path = IgUtils.ArrayClone(path),
                stepsAvailable = stepsAvailable,
                stepsToDropObject = stepsToDropObject,
                blockCount = blockCount,
                firstBlock = firstBlock,
                priority = priority
            };
        }

        public bool IsValid()
        {
            return unit != null && path != null && path.Length > 0;
        }
    }

    /// <summary>
    /// Reasons are powers of two so CanUseSkillFrom can OR several together. None, which is 0,
    /// means the skill is usable. Callers test the whole value against 0 or against NotEnoughAP
    /// alone, so any second reason counts as a hard failure.
    /// </summary>
    public enum CantUseSkill
    {
        None = 0,
        WrongTarget = 1,
        NotEnoughAP = 2,
        Cooldown = 4,
        NoPlace = 8,
        OutOfRange = 16,
        OutOfVisibility = 32,
        OwnerIsDead = 64,
        TargetIsDead = 128,
        Useless = 256,
        Immune = 512,
        Deny = 1024,
        Other = 2048,
        Blocked = 4096,
        NotEnoughLevel = 8192,
        NoGrindZone = 16384
    }

    #region Statistic
    [DoNotSerialize]
    public event Action<IgSkill, IgUnit> SkillUsedEvent;
    #endregion

    #region Combat Events
    [DoNotSerialize]
    public event Action ChangeActiveAllyEvent;
    [DoNotSerialize]
    public event Action ChangeTargetEnemyEvent;
    [DoNotSerialize]
    public event Action ChangeActiveCellEvent;
    [DoNotSerialize]
    public event Action NeedClearPath;
    [DoNotSerialize]
    public event Action ChangeDropObjects;
    [DoNotSerialize]
    public event IgUnit.ChangePointsEvent ChangeUnitPointsEvent;
    #endregion

    /// <summary>
    /// True only while Team2 acts, fast AI is on through the option or permanentFastAI, and
    /// disableTurboMode is not held.
    /// </summary>
    public bool turboMode
    {
        get
        {
            return side == IgUnit.Side.Team2 && (IgSingletonClassic<IgGameOptions>.i.fastAI || permanentFastAI) && !disableTurboMode;
        }
    }

    [Serialize]
    public int tick { get { return turn * 2 + (int)side; } }
    [DoNotSerialize]
    public IgUnit.Side allySide { get { return this.side; } }
    /// <summary>
    /// Any side other than 0 maps to Team1, so the value flips between the two teams.
    /// </summary>
    [DoNotSerialize]
    public IgUnit.Side enemySide { get { return this.side == 0 ? IgUnit.Side.Team2 : IgUnit.Side.Team1; } }
    [DoNotSerialize]
    public IgUnit activeAlly
    {
        get { return allies[(int)side]; }
        set
        {
            if (allies[(int)side] != value)
            {
                allies[(int)side] = value;
                if (ChangeActiveAllyEvent != null)
                    ChangeActiveAllyEvent();
            }
        }
    }

    public IgUnit ActiveAlly(IgUnit.Side side)
    {
        return allies[(int)side];
    }

    [DoNotSerialize]
    public IgUnit targetEnemy
    {
        get { return enemies[(int)side]; }
        set
        {
            if (enemies[(int)side] != value)
            {
                enemies[(int)side] = value;
                if (ChangeTargetEnemyEvent != null)
                    ChangeTargetEnemyEvent();
            }
        }
    }

    public IgUnit ActiveEnemy(IgUnit.Side side)
    {
        return enemies[(int)side];
    }

    [DoNotSerialize]
    public int activeCell
    {
        get { return cells[(int)side]; }
        set
        {
            if (cells[(int)side] != value)
            {
                cells[(int)side] = value;
                if (ChangeActiveCellEvent != null)
                    ChangeActiveCellEvent();
            }
        }
    }

    [DoNotSerialize]
    public IgCoord targetCell
    {
        get
        {
            return targetEnemy != null ? targetEnemy.coord :
                activeCell != -1 ? IgSingletonMonoBehaviour<IgGrid>.i[activeCell].coord :
                IgCoord.invalid;
        }
    }

    /// <summary>
    /// Units that spawned for the player. SpawnAllies, AddToPlayerTeam and OnStart build it up, and
    /// ClearResurrectByPhoenix checks it for living members.
    /// </summary>
    [Serialize]
    public IgUnit[] playerTeam { get; private set; }

    /// <summary>
    /// Combat-level tasks, stepped every frame in Update. AffectObjects queues IgAiTaskAffectObject
    /// here, and IsIdle needs it empty.
    /// </summary>
    [DoNotSerialize]
    [HideInInspector]
    public IgTaskQueue taskQueue = new IgTaskQueue();

    /// <summary>
    /// Registers the game event handler and creates the empty effect, drop object and cooldown
    /// arrays. When the base Awake refuses, for example for a second instance, nothing is set up.
    /// OnDestroy removes the handler again.
    /// </summary>
    public override bool Awake()
    {
        if (!base.Awake())
            return false;

        IgGameEvent.AddHandler(OnDispatchGameEvent);

        skillEffects = new SkillEffect[0];
        skillEffectsPerUnit = new Dictionary<IgUnit, List<SkillEffect>>();

        dropObjects = new DropObject[0];

        skillCooldowns = new SkillCooldown[0];

        return true;
    }

    /// <summary>
    /// Hands every fired game event to IgGameEvent.Dispatch with this object as receiver.
    /// </summary>
    private void OnDispatchGameEvent(IgGameEvent e)
    {
        IgGameEvent.Dispatch(this, e);
    }

    /// <summary>
    /// Does nothing while a save is loading, since the state then comes from the save. It seeds
    /// Unity's random generator, so spawn variant picks repeat for the same seed. A negative
    /// difficulty becomes level index -1, which turns off random variants in SelectSpawnEnemies
    /// because no difficulty index is at or below -1.
    /// </summary>
    public void OnStart(string _missionId, int seed)
    {
        if (LevelSerializer.IsDeserializing)
            return;

        UnityEngine.Random.seed = seed;
        levelSeed = seed;
        this.turn = 0;
        this.side = 0;

        // Create units

        IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.i;
        IgMissionDifficulty difficulty = profile.GetMissionDifficulty(_missionId);
        IgMissionDifficultyIndex randomLevel = (int)difficulty >= 0 ? (IgMissionDifficultyIndex)difficulty : new IgMissionDifficultyIndex(-1);

        SpawnUnits(randomLevel);

        // Units without parms have not been started yet, such as those placed in the scene. They
        // are started here, and Team1 units marked includeToPlayerTeam join playerTeam without
        // duplicates.
        foreach (IgUnit unit in IgUnit.units)
        {
            if (unit.parms == null)
            {
                unit.OnStart();
                if (unit.side == IgUnit.Side.Team1 && unit.includeToPlayerTeam)
                {
                    IgUnit[] team = playerTeam;
                    IgUtils.ArrayAppendUnique(ref team, unit);
                    playerTeam = team;
                }
            }
        }

        // Clears every side's selection, target and cell after spawning, so the first turn starts
        // with nothing chosen.
        for (int i = 0; i < allies.Length; ++i)
        {
            allies[i] = null;
            enemies[i] = null;
            cells[i] = -1;
        }

        ClearFastAIPermanents();
    }

    /// <summary>
    /// Remembers the difficulty each enemy was spawned for, so SetDifficulty can later remove
    /// enemies above a lower difficulty.
    /// </summary>
    [DoNotSerialize]
    private struct SpawnedEnemy
    {
        public IgUnit enemy;
        public IgMissionDifficulty difficulty;
    }

    [DoNotSerialize]
    private readonly List<SpawnedEnemy> spawnedEnemies = new List<SpawnedEnemy>();

    /// <summary>
    /// Destroys recorded enemies whose spawn difficulty is above the new one, then forgets the
    /// whole record. A second call in the same mission culls nothing further and only passes the
    /// difficulty on to every unit.
    /// </summary>
    public void SetDifficulty(IgMissionDifficulty difficulty)
    {
        foreach (SpawnedEnemy spawned in spawnedEnemies)
        {
            if (spawned.difficulty > difficulty)
            {
                spawned.enemy.RemoveFromGame();
                DestroyImmediate(spawned.enemy.gameObject);
            }
        }
        spawnedEnemies.Clear();

        foreach (IgUnit unit in IgUnit.units)
        {
            unit.SetDifficulty(difficulty);
        }
    }

    /// <summary>
    /// Only spawn points marked auto are used here, and manual points are left for
    /// SpawnUnit(IgSpawn). The auto points are destroyed afterwards, so a second call finds nothing
    /// to spawn.
    /// </summary>
    private void SpawnUnits(IgMissionDifficultyIndex _randomLevel)
    {
        if (LevelSerializer.IsDeserializing)
            return;

        //Spawn ally units
        List<IgSpawn.SpawnParameters> playerSpawn = new List<IgSpawn.SpawnParameters>();
        List<IgSpawn.SpawnParameters> enemySpawn = new List<IgSpawn.SpawnParameters>();
        foreach (IgSpawn spawn in IgSpawn.GetAllInstances())
        {
            if (!spawn.auto)
                continue;

            if (spawn.player)
                playerSpawn.Add(spawn.GetSpawnParameters());
            else
                enemySpawn.Add(spawn.GetSpawnParameters());
        }

        // The level's limit array is changed in place. A level value of 0 becomes -1, which
        // SelectSpawnEnemies never counts down and never treats as exhausted, so 0 in level data
        // means no limit.
        int[] enemyLimits = IgSingletonMonoBehaviour<IgGame>.i.enemyLimits;
        for (int i = 0; i < enemyLimits.Length; i++)
        {
            if (enemyLimits[i] == 0)
                enemyLimits[i] = -1;
        }

        SpawnAllies(playerSpawn);

        List<IgSpawn.SpawnParameters> spawnEnemies = SelectSpawnEnemies(enemySpawn, _randomLevel, enemyLimits, true);
        SpawnEnemies(spawnEnemies, true, true);

        foreach (IgSpawn spawn in IgSpawn.GetAllInstances())
        {
            if (spawn.auto)
                DestroyImmediate(spawn.gameObject);
        }
    }

    /// <summary>
    /// Sorts spawns into buckets by difficulty index and walks from the hardest bucket down.
    /// Non-boss spawns at or below the random level draw a random stat among the main one and its
    /// variants whose class limit is not 0. Other spawns keep their main stat and count down a
    /// positive class limit. Hard fixed spawns therefore use up limits before easier random ones
    /// are drawn. The chosen stat id is written back into each spawn parameter.
    /// </summary>
    public static List<IgSpawn.SpawnParameters> SelectSpawnEnemies(List<IgSpawn.SpawnParameters> _spawns, IgMissionDifficultyIndex _randomLevel, int[] _limits, bool spawnAllDiff)
    {
        List<IgSpawn.SpawnParameters> spawns = new List<IgSpawn.SpawnParameters>();
        var _byDiffs = new List<IgSpawn.SpawnParameters>[IgMissionDifficultyIndex.Count];
        for (int i = 0; i < _byDiffs.Length; i++)
            _byDiffs[i] = new List<IgSpawn.SpawnParameters>();

        foreach (IgSpawn.SpawnParameters spawn in _spawns)
            _byDiffs[(int)(IgMissionDifficultyIndex)spawn._difficulty].Add(spawn);

        int maxDifficulty = _byDiffs.Length - 1;
        // When spawnAllDiff is false and mission parameters exist, spawns above the mission
        // difficulty are skipped. At the minimum difficulty everything from EASY down is still
        // spawned, but randomised only down to EASY.
        if (!spawnAllDiff && IgSingletonMonoBehaviour<IgGame>.isInstantiated && IgSingletonMonoBehaviour<IgGame>.instance.missionParams != null)
        {
            if (IgSingletonMonoBehaviour<IgGame>.instance.missionParams.difficulty == IgMissionDifficultyLim.min)
            {
                maxDifficulty = (int)(IgMissionDifficultyIndex)IgMissionDifficulty.EASY;
                _randomLevel = new IgMissionDifficultyIndex(maxDifficulty);
            }
            else
            {
                if (maxDifficulty > (int)(IgMissionDifficultyIndex)IgSingletonMonoBehaviour<IgGame>.instance.missionParams.difficulty)
                    maxDifficulty = (int)(IgMissionDifficultyIndex)IgSingletonMonoBehaviour<IgGame>.instance.missionParams.difficulty;
                if ((int)_randomLevel > maxDifficulty)
                    _randomLevel = new IgMissionDifficultyIndex(maxDifficulty);
            }
        }

        for (int i = maxDifficulty; i >= 0; i--)
        {
            foreach (IgSpawn.SpawnParameters spawn in _byDiffs[i])
            {
                string statId = null;

                // Bosses are never randomised, whatever their bucket.
                bool _isRand = i <= (int)_randomLevel && IgSingletonClassic<IgDatabase>.i.GetUnitClass(spawn._statId) != IgUnit.Class.Boss;
                if (_isRand)
                {
                    // Sized for the main stat plus every variant. count records how many passed
                    // the limit filter.
                    string[] variants = new string[1 + spawn._statIdVariants.Length];
                    int count = 0;

                    int clas = (int)IgSingletonClassic<IgDatabase>.i.GetUnitClass(spawn._statId);
                    // A class index beyond the limit array has no limit, and _ignoreSpawnLimit
                    // skips the filter. When every candidate is filtered out, count stays 0,
                    // statId stays null and the spawn point produces nothing.
                    if (clas >= _limits.Length || _limits[clas] != 0 || spawn._ignoreSpawnLimit)
                        variants[count++] = spawn._statId;

                    foreach (string variant in spawn._statIdVariants)
                    {
                        clas = (int)IgSingletonClassic<IgDatabase>.i.GetUnitClass(variant);
                        if (clas >= _limits.Length || _limits[clas] != 0 || spawn._ignoreSpawnLimit)
                            variants[count++] = variant;
                    }
                    if (count > 0)
                        statId = variants[UnityEngine.Random.Range(0, count)];
                }
                else
                {
                    statId = spawn._statId;
                }

                if (statId != null)
                {
                    IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(statId);
                    if (stat != null)
                    {
                        spawn._statId = stat.id;
                        spawns.Add(spawn);

                        // Only fixed picks count down limits. With a limit of 1 for class 2, one
                        // fixed class 2 spawn lowers it to 0, and later random spawns may no
                        // longer draw class 2 variants.
                        if (!_isRand && (int)stat.clas < _limits.Length && _limits[(int)stat.clas] > 0 && !spawn._ignoreSpawnLimit)
                            _limits[(int)stat.clas]--;
                    }
                }
            }
        }

        return spawns;
    }

    /// <summary>
    /// At mission start the unit is only created and started. Registration with the AI, the Spawn
    /// event and clearing of corpses in the cell happen only for spawns during play. The movement
    /// graph update is left to SpawnEnemies.
    /// </summary>
    public IgUnit SpawnEnemy(IgSpawn.SpawnParameters spawn, bool onStartMission)
    {
        IgUnit unit = SpawnUnit(new IgUnitDesc { statId = spawn._statId }, spawn);
        unit.OnStart();
        if (!onStartMission)
        {
            if (spawn._player)
            {
                AddToPlayerTeam(unit, true);
            }

            IgSingletonMonoBehaviour<IgAi>.i.RegisterUnit(unit);

            IgGameEvent.Fire(new IgGameEvent.Spawn { unit = unit });
            IgSingletonMonoBehaviour<IgGame>.i.BuryDeadBodyInCell(unit.coord, null);
        }
        return unit;
    }

    /// <summary>
    /// With spawnAllDiff the SetDifficulty record is rebuilt from this batch. During play the
    /// movement graph is refreshed once after the whole batch instead of once per unit.
    /// </summary>
    public IgUnit[] SpawnEnemies(List<IgSpawn.SpawnParameters> _spawns, bool spawnAllDiff, bool onStartMission)
    {
        List<IgUnit> units = new List<IgUnit>();

        if (spawnAllDiff)
        {
            spawnedEnemies.Clear();
        }
        foreach (IgSpawn.SpawnParameters spawn in _spawns)
        {
            IgUnit unit = SpawnEnemy(spawn, onStartMission);
            if (unit != null)
            {
                units.Add(unit);
                if (spawnAllDiff)
                    spawnedEnemies.Add(new SpawnedEnemy { enemy = unit, difficulty = spawn._difficulty });
            }
        }

        if (!onStartMission)
            IgSingletonMonoBehaviour<IgGame>.i.UpdateMovementGraph();

        return units.ToArray();
    }

    /// <summary>
    /// There are two passes. The first puts each team slot on the spawn point whose slot number
    /// matches it. The second puts each remaining member on the next free point and marks that
    /// point used.
    /// </summary>
    private void SpawnAllies(List<IgSpawn.SpawnParameters> _spawns)
    {
        // Works on a copy of the mission team, so slots can be nulled as they are placed without
        // changing missionParams. Spawn points are consumed by nulling entries in the caller's
        // list.
        IgUnitDesc[] _team = null;
        IgUnitDesc[] _teamOrigin = IgSingletonMonoBehaviour<IgGame>.i.missionParams.team;
        _team = new IgUnitDesc[_teamOrigin.Length];
        Array.Copy(_teamOrigin, _team, _teamOrigin.Length);

        IgUnit[] _playerTeam = this.playerTeam;
        for (int i = 0; i < _team.Length; ++i)
        {
            IgUnitDesc d = _team[i];
            if (d != null && !string.IsNullOrEmpty(d.statId))
            {
                for (int j = 0; j < _spawns.Count; ++j)
                {
                    if (_spawns[j] != null && _spawns[j]._slot == i)
                    {
                        IgUnit unit = SpawnUnit(d, _spawns[j]);
                        if (unit != null)
                        {
                            unit.OnStart();
                            IgUtils.ArrayAppend<IgUnit>(ref _playerTeam, unit);
                        }

                        _spawns[j] = null;
                        _team[i] = null;
                        break;
                    }
                }
            }
        }

        // Members that kept their slot in the first pass take the first points still free. A
        // member left with no free point is not spawned at all.
        for (int i = 0; i < _team.Length; ++i)
        {
            IgUnitDesc d = _team[i];
            if (d != null && !string.IsNullOrEmpty(d.statId))
            {
                for (int j = 0; j < _spawns.Count; ++j)
                {
                    if (_spawns[j] != null)
                    {
                        IgUnit unit = SpawnUnit(d, _spawns[j]);
                        if (unit != null)
                        {
                            unit.OnStart();
                            IgUtils.ArrayAppend<IgUnit>(ref _playerTeam, unit);
                        }

                        _spawns[j] = null;
                        break;
                    }
                }
            }
        }
        this.playerTeam = _playerTeam;
    }

    /// <summary>
    /// With includeToGeneralTeam false the team is left as it was.
    /// </summary>
    public void AddToPlayerTeam(IgUnit unit, bool includeToGeneralTeam)
    {
        var _playerTeam = this.playerTeam;
        if (includeToGeneralTeam)
            IgUtils.ArrayAppend(ref _playerTeam, unit);
        this.playerTeam = _playerTeam;
    }

    /// <summary>
    /// A negative mission difficulty is read as 0, so only spawns of the lowest difficulty value
    /// pass.
    /// </summary>
    public static bool CheckSpawnUnit(IgSpawn spawn)
    {
        IgMissionDifficulty _missionDifficulty = (IgMissionDifficulty)Mathf.Max((int)IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty, 0);
        return spawn.difficulty <= _missionDifficulty;
    }

    public IgUnit SpawnUnit(IgSpawn spawn)
    {
        return SpawnUnit(spawn, true);
    }

    /// <summary>
    /// Player spawns whose stat the profile already knows reuse the saved unit description. Other
    /// spawns get a fresh description with just the stat id. An unknown stat id returns null and
    /// changes nothing. A spawned unit is fully registered and announced, and the movement graph is
    /// updated before returning.
    /// </summary>
    public IgUnit SpawnUnit(IgSpawn spawn, bool destroySpawnPoint)
    {
        IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(spawn.statId);

        if (stat != null)
        {
            IgUnitDesc desc;
            if (spawn.player && IgSingletonClassic<IgPlayerProfile>.i.HasUnitInfo(stat.id))
            {
                desc = IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(stat.id).desc;
            }
            else
            {
                desc = new IgUnitDesc() { statId = stat.id };
            }

            IgUnit unit = SpawnUnit(desc, spawn.GetSpawnParameters());
            unit.OnStart();

            if (spawn.player)
            {
                AddToPlayerTeam(unit, spawn.toTeam);
            }

            IgSingletonMonoBehaviour<IgAi>.i.RegisterUnit(unit);

            if (destroySpawnPoint)
            {
                DestroyImmediate(spawn.gameObject);
            }

            IgGameEvent.Fire(new IgGameEvent.Spawn { unit = unit });
            IgSingletonMonoBehaviour<IgGame>.i.BuryDeadBodyInCell(unit.coord, null);

            IgSingletonMonoBehaviour<IgGame>.i.UpdateMovementGraph();

            return unit;
        }
        return null;
    }

    /// <summary>
    /// Creates a unit from the template prefab and copies the spawn parameters onto it. dropChest
    /// and canIgnoreDropObjects are set before Init and the behaviour fields after it. A null
    /// description returns null.
    /// </summary>
    private IgUnit SpawnUnit(IgUnitDesc desc, IgSpawn.SpawnParameters spawn)
    {
        if (desc != null)
        {
            GameObject unitContainer = IgUtils.InstantiatePrefab("Prefabs/CHA_Template", "CHA_Template");
            IgUnit unitInfo = unitContainer.GetComponent<IgUnit>();
            unitInfo.dropChest = spawn._dropChest;
            unitInfo.canIgnoreDropObjects = spawn._canIgnoreDropObjects;
            unitInfo.Init(desc, spawn._side, spawn._position, spawn._angle, spawn._uuid);
            unitInfo.behaviourType = spawn._behaviourType;
            unitInfo.dummyMode = spawn._dummyMode;
            unitInfo.perceptionState = spawn._perceptionState;
            unitInfo.squad = spawn._squad;
            unitInfo.personalRoute = spawn._personalRoute;
            unitInfo.destinationPoints = spawn._destinationPoints;
            unitContainer.name = spawn._name;
            unitInfo.PriorityAttackClass = spawn._priorityAttackClass;
            unitInfo.actionPriority = spawn._actionPriority;

            return unitInfo;
        }
        return null;
    }

    /// <summary>
    /// Writes slot 0 directly without firing ChangeActiveAllyEvent.
    /// </summary>
    public void InitAlly(IgUnit unit)
    {
        allies[0] = unit;
    }

    public void InitEnemy(IgUnit unit)
    {
        allies[1] = unit;
    }

    /// <summary>
    /// Advances one half-turn. turn goes up only after Team2, then the side flips, so the selection
    /// properties now read the new side's slots. A dead remembered ally of the new side is replaced
    /// by its nearest playable unit, and a dead target is cleared. Cooldowns expire and effects
    /// tick before the new side's living units get their full AP back.
    /// </summary>
    public void NextTurn()
    {
        if (side == IgUnit.Side.Team2)
        {
            turn += 1;
        }

        side = enemySide;
        {
            if (activeAlly != null && !activeAlly.alive)
            {
                IgUnit[] array = IgUnit.FindPlayableUnits(side);
                // FindClosestUnit returns null when the side has no playable units, which leaves
                // no ally selected.
                activeAlly = FindClosestUnit(array, activeAlly);
            }
            if (targetEnemy != null && !targetEnemy.alive)
            {
                targetEnemy = null;
            }
        }

        UpdateSkillCooldowns();
        UpdateSkillEffects();

        foreach (IgUnit u in IgUnit.FindAliveUnits(this.side))
        {
            u.SetupActionPoints(u.fullAp);
        }

        // The new side starts with no cell chosen, which also fires ChangeActiveCellEvent when a
        // cell had been set.
        activeCell = -1;
    }

    /// <summary>
    /// Turns off the forced fast AI and resets the run-speed override in the game options.
    /// </summary>
    public void ClearFastAIPermanents()
    {
        permanentFastAI = false;
        IgSingletonClassic<IgGameOptions>.i.permanentRunSpeed = null;
    }

    /// <summary>
    /// Relative to the side now acting, not to another unit. The same unit counts as an ally on its
    /// own turn and an enemy on the other side's turn.
    /// </summary>
    public bool IsAlly(IgUnit unit)
    {
        return unit != null && unit.side == side;
    }

    public bool IsEnemy(IgUnit unit)
    {
        return unit != null && !IsAlly(unit);
    }

    public bool IsAi(IgUnit unit)
    {
        return unit != null && IsAiTeam(unit.side);
    }

    /// <summary>
    /// True for a team that is neither the AI team nor the tutorial enemy.
    /// </summary>
    public bool IsPlayerTeam(IgUnit.Side team)
    {
        return !IsAiTeam(team) && !IsTutorialEnemy(team);
    }

    /// <summary>
    /// Needs the AI switched on and the team to equal the configured AI team. With the AI off, no
    /// team counts as AI.
    /// </summary>
    public bool IsAiTeam(IgUnit.Side team)
    {
        return IgSingletonMonoBehaviour<IgAi>.instance.enableAi && team == AiSettings.Instance.AiTeam;
    }

    public bool IsTutorialEnemy(IgUnit.Side team)
    {
        return team == IgUnit.Side.Team2 && IgGame.isTutorialMode;
    }

    /// <summary>
    /// True only while it is that team's turn and the team is neither AI nor tutorial enemy.
    /// </summary>
    public bool IsControledByPlayer(IgUnit.Side team)
    {
        return side == team && !IsAiTeam(team) && !IsTutorialEnemy(team);
    }

    public bool IsControledByPlayer(IgUnit unit)
    {
        return unit != null && IsControledByPlayer(unit.side);
    }

    /// <summary>
    /// Living units of the unit's side, without the unit itself.
    /// </summary>
    public IgUnit[] FindAllies(IgUnit unit)
    {
        return Array.FindAll(IgUnit.FindAliveUnits(unit.side), u => u != unit);
    }

    public IgUnit[] FindEnemies(IgUnit unit)
    {
        return IgUnit.FindAliveUnits(unit.enemySide);
    }

    /// <summary>
    /// Uses straight-line world distance. The first of equally close units wins, and an empty array
    /// gives null. The loop also compares units[0] with itself, which cannot change the result.
    /// </summary>
    public IgUnit FindClosestUnit(IgUnit[] units, IgUnit unit)
    {
        if (units.Length < 1)
            return null;

        float minDist = Vector3.Distance(unit.position, units[0].position);
        IgUnit ret = units[0];

        for (int i = 0; i < units.Length; ++i)
        {
            float curDist = Vector3.Distance(unit.position, units[i].position);
            if (curDist < minDist)
            {
                minDist = curDist;
                ret = units[i];
            }
        }
        return ret;
    }

    /// <summary>
    /// A positive amount is healing and counts as major unless the skill's major_hp flag says
    /// otherwise. Zero does nothing. Ammunition-effect skills send neither the points event nor the
    /// Damage event. The Damage event gives hp as the negated amount, so a change of -3 reports hp
    /// 3.
    /// </summary>
    public void ChangeHealthEvents(IgUnit unit, int amount, IgSkill skill, bool thisIsReturnFire)
    {
        if (amount == 0)
            return;

        bool major = amount > 0;
        if (skill != null)
            major = skill.raw.major_hp;

        if (skill == null || !skill.IsAmmunitionEffect())
            SendChangeUnitPointsEvent(unit, amount, major ? IgUnit.ChangePoints.MajorHp : IgUnit.ChangePoints.MinorHp);

        if (skill != null && skill.IsAmmunitionEffect())
            return;

        IgGameEvent.Fire(new IgGameEvent.Damage()
        {
            attacker = skill != null ? skill.owner : null,
            target = unit,
            hp = -amount,
            returnFire = thisIsReturnFire
        });
    }

    public void ChangeAp(IgUnit unit, int amount, bool major, float delay)
    {
        ChangeAp(unit, amount, major, 1f, delay);
    }

    /// <summary>
    /// The tutorial lock and demo mode both leave AP alone. The new value is clamped to the range 0
    /// to maxAp, and only the real difference is applied and reported. With ap 2 and maxAp 4, +5
    /// adds 2 and -3 removes 2. The points event is sent by the unit's callback once the change
    /// plays out.
    /// </summary>
    public void ChangeAp(IgUnit unit, int amount, bool major, float period, float delay)
    {
        if (IgTutorialHacks.blockSpendActionPoints)
            return;

        if (IsDemoMode(unit)) // DemoMode
            return;

        {
            int addAp = Mathf.Clamp(unit.ap + amount, 0, unit.maxAp) - unit.ap;
            if (addAp != 0)
            {
                unit.ChangeActionPoints(unit.ap + addAp, period, delay, () => SendChangeUnitPointsEvent(unit, addAp, major ? IgUnit.ChangePoints.MajorAp : IgUnit.ChangePoints.MinorAp));
            }
        }
    }

    /// <summary>
    /// Zero and units with fixed armor do nothing. A gain from a non-regen skill goes to additional
    /// armor, and the amount AddAdditionalArmor returns is reported. A regen gain raises stateArmor
    /// by at most maxArmor minus baseArmor. A loss is capped at stateArmor, so stateArmor 2 and -5
    /// give a change of -2. Gains and the final Damage event both read the skill, so callers pass
    /// one.
    /// </summary>
    public void ChangeArmor(IgUnit unit, int amount, IgSkill skill, bool thisIsReturnFire)
    {
        if (amount == 0)
            return;

        if (unit.isArmorFixed)
            return;

        int change;
        if (amount > 0)
        {
            if (!skill.isArmorRegen)
                change = unit.AddAdditionalArmor(amount);
            else
            {
                change = Mathf.Min(amount, unit.maxArmor - unit.baseArmor);
                unit.stateArmor += change;
                unit.CheckArmor();
            }
        }
        else
        {
            change = Mathf.Max(amount, -unit.stateArmor);
            unit.RemoveAdditinalArmor(-change);
            unit.stateArmor += change;
            unit.CheckArmor();
        }

        if (change == 0)
            return;

        if (skill == null || !skill.IsAmmunitionEffect())
            SendChangeUnitPointsEvent(unit, change, IgUnit.ChangePoints.Armor);

        if (skill != null && skill.IsAmmunitionEffect())
            return;

        IgGameEvent.Fire(new IgGameEvent.Damage()
        {
            attacker = skill.owner,
            target = unit,
            armor = -change,
            returnFire = thisIsReturnFire
        });
    }

    /// <summary>
    /// Same side does nothing. For a living unit the game, and the AI when enabled, are told before
    /// the field changes, so their handlers still see the old side on the unit and the new one as
    /// the argument. A dead unit only has the field changed.
    /// </summary>
    public void ChangeSide(IgUnit unit, IgUnit.Side newSide)
    {
        if (newSide == unit.side)
            return;

        if (unit.alive)
        {
            IgSingletonMonoBehaviour<IgGame>.instance.OnUnitChangeSide(unit, newSide);
            if (IgSingletonMonoBehaviour<IgAi>.isInstantiated && IgSingletonMonoBehaviour<IgAi>.instance.enableAi)
            {
                IgSingletonMonoBehaviour<IgAi>.instance.OnUnitChangeSide(unit, newSide);
            }
        }
        unit.side = newSide;
    }

    /// <summary>
    /// A skill without an owner is accepted only for the World type. The source cell is the owner's
    /// cell, or invalid when there is no owner.
    /// </summary>
    public CantUseSkill CanUseSkill(IgSkill _skill, IgUnit _target, IgCoord _cell)
    {
        if (_skill == null)
            throw new ArgumentNullException("skill");

        if (_skill.owner == null && _skill.type != IgSkill.Type.World)
            return CantUseSkill.Other;

        return CanUseSkillFrom(_skill, _target, _skill.owner != null ? _skill.owner.coord : IgCoord.invalid, _cell);
    }

    /// <summary>
    /// Tutorial blocks, gunlayer owners and phoenix skills return at once with a single reason.
    /// Everything else collects reasons in a bit mask, so several can come back together. A phoenix
    /// skill is usable as soon as any unit can be resurrected by it.
    /// </summary>
    public CantUseSkill CanUseSkillFrom(IgSkill _skill, IgUnit _target, IgCoord fromCell, IgCoord _cell)
    {
        if (_skill == null)
            throw new ArgumentNullException("skill");

        if (IgTutorialHacks.IsSkillBlocked(_skill))
            return CantUseSkill.Blocked;

        if (_skill.owner != null && _skill.owner.IsGunlayer())
        {
            if (_skill.type == IgSkill.Type.Mortal)
                return CantUseSkill.Other;
            if (_skill.isGunlayer)
                return CantUseSkill.Other;
        }


        if (_skill.isPhoenix)
        {
            foreach (var u in IgUnit.units)
            {
                if (u.canResurrectByPhoenix)
                    return 0;
            }
            return CantUseSkill.Useless;
        }

        var issues = 0;

        // Mortal skills stay usable for a dead owner.
        if (_skill.owner != null && _skill.owner.dead && _skill.type != IgSkill.Type.Mortal)
            issues |= (int)CantUseSkill.OwnerIsDead;

        // Check AP to use skill
        if (_skill.owner != null && _skill.owner.ap < _skill.actualUseCost && _skill.actualUseCost > 0)
            issues |= (int)CantUseSkill.NotEnoughAP;

        // Check cooldown
        if (IsSkillInCooldown(_skill))
            issues |= (int)CantUseSkill.Cooldown;

        // Skills that cannot be used on smoke are flagged Useless when the target cell's
        // visibility node is blocked.
        if (_skill.isNotUseOnSmoke && IsNodeVisibilityBlocked(_cell))
            issues |= (int)CantUseSkill.Useless;

        // Custom zones and targetless skills of type Other skip every target, range and sight
        // check below.
        if (_skill.zone == IgSkill.Zone.Custom || (_skill.raw.target == IgDatabase.Skill.Target.NULL && _skill.type == IgSkill.Type.Other))
        {
            // no asserts
        }
        else if (_skill.zone == IgSkill.Zone.Custom_Single)
        {
            // Needs a unit standing on exactly this cell, and the cell must lie inside the owner's
            // custom zone.
            if (_target == null || _target.coord != _cell)
                issues |= (int)CantUseSkill.WrongTarget;
            IgZone zone = _skill.owner != null ? _skill.owner.GetSkillCustomZone(_skill) : null;
            if (zone == null || zone.Check(_cell) == false)
                issues |= (int)CantUseSkill.WrongTarget;
        }
        else
        {
            //Check Target
            if (_target == null)
            {
                // Without a target unit the cell itself must be a legal target. That means a cell
                // skill, or a Mortal skill aimed at an attackable drop object. An invalid cell
                // fails in either case.
                if (!_skill.useOnCell && !(_skill.type == IgSkill.Type.Mortal && CanAttackObjectInCell(_cell)))
                {
                    issues |= (int)CantUseSkill.WrongTarget;
                }
                else if (!_cell.isValid)
                {
                    issues |= (int)CantUseSkill.WrongTarget;
                }
                else
                {
                    // A skill may not be cast on the cell it is cast from.
                    if (_cell == fromCell)
                        issues |= (int)CantUseSkill.WrongTarget;

                    if (CheckSkillRange(_skill, fromCell, _cell) == false)
                        issues |= (int)CantUseSkill.OutOfRange;

                    // Swaps in, for the using block, a lock that treats every node as open when
                    // the skill ignores smoke and otherwise keeps the current lock.
                    IgGraph.NodeLockDelegate l = IgSingletonMonoBehaviour<IgGame>.i.visibility.GetNodeLockDelegate();
                    using (var _rn = new IgGraph.ReplaceNodeLockDelegate(
                        IgSingletonMonoBehaviour<IgGame>.i.visibility, id => _skill.targetIgnoreSmoke ? false : l(id)
                    ))
                        if (!_skill.ignoreVisibility && !CheckVisibility(fromCell, _cell))
                            issues |= (int)CantUseSkill.OutOfVisibility;

                    // Resurrection needs an empty cell. With check_useless it also needs a body
                    // that can be raised there.
                    if (_skill.isResurrect)
                    {
                        if (IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(_cell) != null)
                            issues |= (int)CantUseSkill.WrongTarget;
                        else if (_skill.raw.check_useless && IgSingletonMonoBehaviour<IgGame>.i.FindResurrectUnitInCell(_cell) == null)
                            issues |= (int)CantUseSkill.Useless;
                    }

                }
                // Placing a drop object needs a cell without another placed object.
                // FindDropObjectAt ignores objects flagged noPlace.
                if (_skill.needDropPlace && FindDropObjectAt(_cell) != null)
                    issues |= (int)CantUseSkill.NoPlace;
            }
            else
            {
                // An ownerless skill is judged as if cast by Team1.
                IgUnit.Side ownerSide = _skill.owner != null ? _skill.owner.side : IgUnit.Side.Team1;
                bool targetSideIsOwner = _target.side == ownerSide;
                // Casting on oneself needs useOnSelf or useOnAlly. There is no range or sight
                // check, since the distance is zero.
                if (_skill.owner != null && _skill.owner == _target)
                {
                    if (!_skill.useOnSelf && !_skill.useOnAlly)
                        issues |= (int)CantUseSkill.WrongTarget;
                    if (_skill.raw.check_useless)
                    {
                        if (SkillCanKillOwner(_skill) || PositiveSkillIsUseless(_skill, _target))
                            issues |= (int)CantUseSkill.Useless;
                    }
                }
                else if (targetSideIsOwner)
                {
                    if (!_skill.useOnAlly)
                        issues |= (int)CantUseSkill.WrongTarget;
                    if (_skill.raw.check_useless)
                    {
                        if (SkillCanKillOwner(_skill) || PositiveSkillIsUseless(_skill, _target))
                            issues |= (int)CantUseSkill.Useless;
                    }
                    if (!CheckSkillRange(_skill, fromCell, _target))
                        issues |= (int)CantUseSkill.OutOfRange;
                }
                else
                {
                    if (!_skill.useOnEnemy)
                        issues |= (int)CantUseSkill.WrongTarget;
                    if (_skill.raw.check_useless)
                    {
                        if (SkillCanKillOwner(_skill))
                            issues |= (int)CantUseSkill.Useless;
                    }

                    if (!CheckSkillRange(_skill, fromCell, _target))
                        issues |= (int)CantUseSkill.OutOfRange;

                    // Check visibility
                    IgGraph.NodeLockDelegate l = IgSingletonMonoBehaviour<IgGame>.i.visibility.GetNodeLockDelegate();
                    using (var _rn = new IgGraph.ReplaceNodeLockDelegate(
                        IgSingletonMonoBehaviour<IgGame>.i.visibility, id => _skill.targetIgnoreSmoke ? false : l(id)
                    ))
                        if (!_skill.ignoreVisibility && !CheckVisibility(fromCell, _target))
                            issues |= (int)CantUseSkill.OutOfVisibility;
                }
                // For unit targets the free drop place is checked at the source cell, not at the
                // target.
                if (_skill.needDropPlace && FindDropObjectAt(fromCell) != null)
                    issues |= (int)CantUseSkill.NoPlace;

                // Check - target is dead
                if (_target.dead)
                    issues |= (int)CantUseSkill.TargetIsDead;

                // Check is immune
                if (_target.isImmune(_skill))
                    issues |= (int)CantUseSkill.Immune;
                if (_target.isOtherSkillsDeny(_skill))
                    issues |= (int)CantUseSkill.Deny;

                // Gunlayer skills count as useless against a target with no armor.
                if (_skill.isGunlayer && _skill.raw.check_useless)
                {
                    if (_target.actualArmor == 0)
                        issues |= (int)CantUseSkill.Useless;
                }
            }
        }

        return (CantUseSkill)issues;
    }

    /// <summary>
    /// Uses CalcDamage with the owner as target, where health damage comes back negative. With
    /// health 3 and damage -4 the sum is -1, at or below 0, so the skill counts as one that could
    /// kill its owner.
    /// </summary>
    bool SkillCanKillOwner(IgSkill skill)
    {
        if (skill.actualTargetDamage > 0 && skill.owner != null)
        {
            int damage, armor;
            CalcDamage(skill, skill.owner, false, out damage, out armor);
            if (skill.owner.health + damage <= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false as soon as any benefit for the unit is found, such as healing, AP, armor,
    /// movement, cooldown, return fire or damage changes. It returns true only when all of them
    /// fail. Bonus pickups and CanUseSkillFrom use it when check_useless is set.
    /// </summary>
    bool PositiveSkillIsUseless(IgSkill skill, IgUnit unit)
    {
        if (skill.health_change > 0)
            return false;

        if (skill.actualTargetDamage < 0 && unit.health < unit.maxHealth)
            return false;

        int APChangeCurrent = skill.ApChangeCurrent(unit);
        int APChangeMax = skill.ApChangeMax(unit);
        // AP gain helps when the current change is positive and the unit's ap is below maxAp plus
        // the max change. With maxAp 4, no max change and ap 4, it does not help.
        if (APChangeCurrent > 0 && unit.maxAp + APChangeMax > unit.ap)
            return false;

        // Armor gain helps below 9 armor. For once-only regen skills it helps while baseArmor is
        // below maxArmor. Units with fixed armor never gain.
        if (skill.pierce < 0 && !unit.isArmorFixed)
        {
            if (skill.isOnceOnly && skill.isArmorRegen)
            {
                if (unit.baseArmor < unit.maxArmor)
                    return false;
            }
            else if (unit.actualArmor < 9)
                return false;
        }

        // Cheaper movement is useless when the unit already has a move cost reduction. It helps
        // when the unit has AP for at least one reduced step: moveCost 3, change -1 and ap 2 give
        // 2 ≥ 2, so it helps.
        if (skill.moveChange < 0)
        {
            if (unit.moveCostChange < 0)
                return true;
            if (unit.ap > 0 && unit.ap >= unit.moveCost + skill.moveChange)
                return false;
        }

        // A once-only skill helps if it would shift a cooldown the unit has running now. A lasting
        // skill helps if its expression changes the base cooldown of any of the unit's cooldown
        // abilities.
        if (skill.raw.cooldown_change != IgExpression.zero)
        {
            if (skill.isOnceOnly)
            {
                if (CheckChangeCooldownsBySkill(skill, unit))
                    return false;
            }
            else
            {
                foreach (var ability in unit.parms.skills)
                {
                    if (ability == null)
                        continue;
                    if (!ability.hasCooldown)
                        continue;
                    int changed = ability.actualCooldown;
                    if (IgUnit.CalculateExpressionChangeByEffects(changed, "cooldown", skill.raw.cooldown_change) != changed)
                        return false;
                }
            }
        }

        if (skill.isAdditionalReturnFire)
            return false;

        if (skill.targetDamageChange != IgExpression.zero)
            return false;

        if (skill.raw.use_cost_change != IgExpression.zero)
            return false;

        // Chained onAttack skills are checked against the owner, and one useful chained skill is
        // enough.
        if (skill.onAttack != null && skill.owner != null)
        {
            foreach (IgSkill _o in skill.onAttack)
            {
                if (!PositiveSkillIsUseless(_o, skill.owner))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// For a unit spread over several cells, shifts its zone cells by source minus its coord and
    /// returns the one nearest the target by Manhattan distance. A unit at (5,5) holding (5,5) and
    /// (5,6), moved to source (7,5), tries (7,5) and (7,6). Against target (7,9) it returns (7,6)
    /// at distance 3. A single-cell unit returns source.
    /// </summary>
    public static IgCoord ManhattanNearestCell(IgUnit unit, IgCoord source, IgCoord target)
    {
        if (unit.unitZone == null)
            return source;
        IgCoord nearest = unit.coord;
        int nearestDist = int.MaxValue;
        foreach (IgCoord local in unit.unitZone.cells)
        {
            IgCoord globalCell = local + (source - unit.coord);
            int dist = globalCell.ManhattanDistance(target);
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = globalCell;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Finds the closest pair of cells between two units, with only the first shifted to source1.
    /// When the first unit is single-cell, its cell is source1. When only the second is
    /// single-cell, its cell is its coord. Two multi-cell units try every pair, and the first
    /// minimum wins.
    /// </summary>
    public static void ManhattanNearestCells(IgUnit unit1, IgCoord source1, IgUnit unit2, out IgCoord cell1, out IgCoord cell2)
    {
        if (unit1.unitZone == null)
        {
            cell1 = source1;
            cell2 = ManhattanNearestCell(unit2, unit2.coord, cell1);
        }
        else
        if (unit2.unitZone == null)
        {
            cell2 = unit2.coord;
            cell1 = ManhattanNearestCell(unit1, source1, cell2);
        }
        else
        {
            cell1 = unit1.coord;
            cell2 = unit2.coord;
            int nearestDist = int.MaxValue;
            foreach (IgCoord cell1_ in unit1.unitZone.cells)
            {
                foreach (IgCoord cell2_ in unit2.unitZone.cells)
                {
                    IgCoord globalCell = cell1_ + (source1 - unit1.coord);
                    int dist = globalCell.ManhattanDistance(cell2_);
                    if (dist < nearestDist)
                    {
                        nearestDist = dist;
                        cell1 = globalCell;
                        cell2 = cell2_;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Custom zones test the target shifted back by the owner's offset, so the zone keeps its shape
    /// relative to the owner. When the owner has no custom zone it falls through to a normal range
    /// check from the owner cell nearest the target. The owner must be set here.
    /// </summary>
    public bool CheckSkillRange(IgSkill skill, IgCoord source, IgCoord target)
    {
        if (skill.zone == IgSkill.Zone.Custom || skill.zone == IgSkill.Zone.Custom_Single)
        {
            IgZone zone = skill.owner.GetSkillCustomZone(skill);
            if (zone != null)
            {
                return zone.Check(target - (source - skill.owner.coord));
            }
        }
        IgCoord _source = ManhattanNearestCell(skill.owner, source, target);

        return CheckRange(skill.owner, _source, target, skill.range);
    }

    /// <summary>
    /// Against a unit, custom zones test the intersection with its cells when it spans several. The
    /// normal range check uses the closest pair of cells between owner and target.
    /// </summary>
    public bool CheckSkillRange(IgSkill skill, IgCoord source, IgUnit target)
    {
        if (skill.zone == IgSkill.Zone.Custom || skill.zone == IgSkill.Zone.Custom_Single)
        {
            IgZone zone = skill.owner.GetSkillCustomZone(skill);
            if (zone != null)
            {
                if (target.unitZone != null)
                    return IgZone.CheckIntersection(zone, target.unitZone, source);
                else
                    return zone.Check(target.coord - (source - skill.owner.coord));
            }
        }

        IgCoord cellSource, cellTarget;
        ManhattanNearestCells(skill.owner, source, target, out cellSource, out cellTarget);

        return CheckRange(skill.owner, cellSource, cellTarget, skill.range);
    }

    /// <summary>
    /// Demo mode ignores range for player units. Otherwise IgCoord.IsCoordInRange decides.
    /// </summary>
    bool CheckRange(IgUnit owner, IgCoord source, IgCoord target, int range)
    {
        if (IsDemoMode(owner))
            return true;

        return source.IsCoordInRange(target, range);
    }

    public static bool CheckVisibility(IgUnit unit1, IgUnit unit2)
    {
        return CheckVisibility(unit1.coord, unit2);
    }

    /// <summary>
    /// A unit over several cells is visible when any of its cells is.
    /// </summary>
    public static bool CheckVisibility(IgCoord cell, IgUnit target)
    {
        if (target.unitZone == null)
            return CheckVisibility(cell, target.coord);
        foreach (IgCoord c in target.unitZone.cells)
        {
            if (CheckVisibility(cell, c))
                return true;
        }
        return false;
    }

    public static bool CheckVisibility(IgUnit unit, IgCoord target)
    {
        return CheckVisibility(unit.coord, target);
    }

    /// <summary>
    /// Line of sight on the visibility graph under whatever lock delegate is active, which callers
    /// may have swapped.
    /// </summary>
    public static bool CheckVisibility(IgCoord cell, IgCoord target)
    {
        return IgSingletonMonoBehaviour<IgGame>.instance.visibility.CheckLine(cell, target);
    }

    /// <summary>
    /// AI variant of the unit-to-unit check, using the AI blocking table.
    /// </summary>
    public static bool CheckAIVisibility(IgUnit unit1, IgUnit unit2)
    {
        return CheckAIVisibility(unit1.coord, unit2);
    }

    public static bool CheckAIVisibility(IgCoord cell, IgUnit target)
    {
        if (target.unitZone == null)
            return CheckAIVisibility(cell, target.coord);
        foreach (IgCoord c in target.unitZone.cells)
        {
            if (CheckAIVisibility(cell, c))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Runs the line check with only AI-blocking nodes locked. The finally block sets the lock back
    /// to IsNodeVisibilityBlocked, not to whatever delegate was active before the call.
    /// </summary>
    public static bool CheckAIVisibility(IgCoord cell, IgCoord target)
    {
        try
        {
            IgSingletonMonoBehaviour<IgGame>.i.visibility.SetNodeLockDelegate(i => IgSingletonMonoBehaviour<IgCombat>.i.blockedAIVisibilityNodes.ContainsKey(i));
            return IgSingletonMonoBehaviour<IgGame>.i.visibility.CheckLine(cell, target);
        }
        finally
        {
            IgSingletonMonoBehaviour<IgGame>.i.visibility.SetNodeLockDelegate(IgSingletonMonoBehaviour<IgCombat>.i.IsNodeVisibilityBlocked);
        }
    }

    /// <summary>
    /// Returns living units of other sides within their visibility range of the target cell that
    /// also have line of sight to it. Distance is compared squared in 2D before the costlier line
    /// check: range 5 and an offset of (3,4) give 25, which is not below 25, so that unit is left
    /// out. It gives null when the cell is off the graph or nobody sees it.
    /// </summary>
    public IgUnit[] GetEnemiesThatSeeTarget(IgCoord target, IgUnit.Side targetSide)
    {
        IgUnit[] seeingEnemies = new IgUnit[0];
        int targetIndex = IgSingletonMonoBehaviour<IgGame>.i.visibility.FindNodeIndexAt(target);
        if (targetIndex < 0)
            return null;
        Vector3 targetPosition = IgSingletonMonoBehaviour<IgGame>.i.visibility[targetIndex].position;

        foreach (IgUnit unit in IgUnit.units)
        {
            if (!unit.alive)
                continue;

            if (unit.side == targetSide)
                continue;

            float range = LORROTEC.FendeTia.AI.Units.Unit.CalculateVisibilityRange(unit);

            Vector2 delta = IgUtils.To2D(targetPosition - unit.position);
            if (delta.sqrMagnitude < (range * range) && CheckVisibility(unit, target))
                IgUtils.ArrayAppendUnique(ref seeingEnemies, unit);
        }
        if (seeingEnemies.Length == 0)
            return null;
        return seeingEnemies;
    }

    /// <summary>
    /// A path of n nodes has n-1 steps. With ap 5, moveCost 2 and six nodes, min(5/2, 5) gives 2
    /// steps. Gunlayers get 0. Demo mode, zero cost, the ignore flag and the tutorial AP lock allow
    /// the whole path.
    /// </summary>
    private int CalcMaxPathSteps(IgUnit unit, int[] path)
    {
        if (unit.IsGunlayer())
            return 0;

        int max = path.Length - 1;
        int cost = unit.moveCost;
        if (IsDemoMode(unit) || cost <= 0 || pathBuildIgnoreStepCost || IgTutorialHacks.blockSpendActionPoints)
            return max;

        return Mathf.Max(0, Mathf.Min(unit.ap / cost, max));
    }

    public bool UseSkill(IgSkill skill, IgUnit targetUnit, bool thisIsReturnFire = false)
    {
        return UseSkill(skill, targetUnit, targetUnit.coord, thisIsReturnFire);
    }

    /// <summary>
    /// Same as the unit overload, but can route the attack through the combat queue.
    /// ProcessDropObjectContact uses it for onEnter skills.
    /// </summary>
    public bool UseSkillDropObject(IgSkill skill, IgUnit targetUnit, bool thisIsReturnFire, bool useCombatQueue = false)
    {
        return UseSkill(skill, targetUnit, targetUnit.coord, thisIsReturnFire, 0, useCombatQueue);
    }

    public bool UseSkill(IgSkill skill, IgCoord targetCell)
    {
        return UseSkill(skill, targetCell, 0);
    }

    public bool UseSkill(IgSkill skill, IgCoord targetCell, int wave)
    {
        return UseSkill(skill, null, targetCell, false, wave);
    }

    private bool UseSkill(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, bool thisIsReturnFire)
    {
        return UseSkill(skill, targetUnit, targetCell, thisIsReturnFire, 0);
    }

    /// <summary>
    /// First retargets: self and Mortal skills hit the owner, resurrection aims at the selected
    /// targetCell, and a missing cell falls back to the target unit's cell. Top-level skills must
    /// pass CanUseSkill. The one exception is return fire short only on AP, which spends an extra
    /// return fire charge. Their cooldown starts before the attack runs. Chained skills, those with
    /// a parent, skip that check but can be refused by deny rules or side filters.
    /// </summary>
    private bool UseSkill(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, bool thisIsReturnFire, int wave, bool useCombatQueue = false)
    {
        if (skill == null)
            return false;

        if (skill.useOnSelf || skill.useOnSelfAndEnemy)
        {
            targetUnit = skill.owner;
            targetCell = skill.owner.coord;
        }

        if (skill.type == IgSkill.Type.Mortal)
        {
            targetUnit = skill.owner;
            targetCell = skill.owner.coord;
        }

        if (skill.isResurrect)
        {
            targetUnit = null;
            targetCell = this.targetCell;
        }

        if (!targetCell.isValid && targetUnit != null)
            targetCell = targetUnit.coord;

        bool singleSkill = false;
        var returnFireMode = IgGameEvent.ReturnFire.Mode.Normal;

        if (skill.parent == null)
        {
            CantUseSkill result = CanUseSkill(skill, targetUnit, targetCell);
            if (result != 0)
            {
                if (!thisIsReturnFire)
                    return false;
                if (result != CantUseSkill.NotEnoughAP)
                    return false;
                if (skill.owner == null)
                    return false;

                bool major;
                if (!skill.owner.CheckAdditionalReturnFire(out major))
                    return false;

                // The charge source decides the ReturnFire event mode that listeners receive
                // below.
                returnFireMode = major ? IgGameEvent.ReturnFire.Mode.Additional : IgGameEvent.ReturnFire.Mode.AdditionalByItem;
                skill.owner.SpendAdditionalReturnFire();
            }
            else
            {
                if (skill.type != IgSkill.Type.Mortal)
                    singleSkill = true;
            }

            if (skill.actualCooldown > 0)
                AddSkillCooldown(skill);
        }
        else
        {
            if (targetUnit != null && skill.parent.dropObject != null && skill.parent.dropObject.onEnter == skill && targetUnit.isOtherSkillsDeny(skill))
                return false;

            // Ownerless chained skills, such as drop object triggers, treat Team1 targets as
            // allies and all others as enemies.
            if (skill.raw.check_side && targetUnit != null && skill.owner == null)
            {
                if (targetUnit.side == IgUnit.Side.Team1)
                {
                    if (!skill.useOnAlly)
                        return false;
                }
                else
                {
                    if (!skill.useOnEnemy)
                        return false;
                }
            }
        }

        if (skill.isPhoenix)
        {
            ResurrectAllUnits(skill);
            return true;
        }

        // The unit to raise is found only now, from the corpse in the cell, since targeting
        // cleared it above.
        if (skill.isResurrect)
        {
            targetUnit = IgSingletonMonoBehaviour<IgGame>.i.FindResurrectUnitInCell(targetCell);
        }

        // The ReturnFire event fires before the attack starts, so listeners see it first.
        if (thisIsReturnFire)
        {
            IgGameEvent.Fire(new IgGameEvent.ReturnFire()
            {
                unit = skill.owner,
                target = targetUnit,
                mode = returnFireMode
            });
        }

        // Only top-level skills run as the main attack. singleSkill is set only for validated
        // top-level non-Mortal skills.
        IgUnit.Attack(skill.owner, targetUnit, new IgCoord[] { targetCell }, skill, skill.parent == null, thisIsReturnFire, true, wave, singleSkill, useCombatQueue);

        if (skill.parent == null && targetUnit != null)
            PlayOnAttackEffect(skill, targetUnit.position, 0);

        return true;
    }

    public bool UseSkill(IgSkill skill, IgCoord[] targetCells)
    {
        return UseSkill(skill, targetCells, 0);
    }

    /// <summary>
    /// A multi-cell cast goes ahead when at least one cell passes CanUseSkill. Cells that fail are
    /// still passed to Attack.
    /// </summary>
    public bool UseSkill(IgSkill skill, IgCoord[] targetCells, int wave)
    {
        bool singleSkill = false;
        if (skill.parent == null)
        {
            bool hasSingle = false;
            foreach (IgCoord _cell in targetCells)
            {
                if (CanUseSkill(skill, null, _cell) == 0)
                {
                    hasSingle = true;
                    break;
                }
            }
            if (!hasSingle)
                return false;

            if (skill.type != IgSkill.Type.Mortal)
                singleSkill = true;

            if (skill.actualCooldown > 0)
                AddSkillCooldown(skill);
        }

        IgUnit.Attack(skill.owner, null, targetCells, skill, skill.parent == null, false, true, wave, singleSkill, false);

        return true;
    }

    /// <summary>
    /// Called once units have been hit. Dead units are dropped except for resurrection. Continuous
    /// skills become effects. Once-only skills change AP with the parent's major_ap and delay,
    /// shift cooldowns and raise units with health equal to -target_damage, so -5 raises with 5.
    /// Chained skills then run, and finally the use events go out.
    /// </summary>
    public void UseSkillAffect(IgSkill skill, IgUnit[] affectedUnits, bool thisIsReturnFire, IgCoord[] targetCells = null)
    {
        IgUnit[] atLeastOneUnits = IgUtils.ArrayClone(affectedUnits);

        if (!skill.isResurrect)
            IgUtils.ArrayRemoveIf(ref atLeastOneUnits, u => u.dead);

        if (skill.isContinuous)
        {
            AddSkillEffects(skill, atLeastOneUnits, targetCells);
        }
        else if (skill.isOnceOnly)
        {
            if (skill.SkillCanChangeAp(false))
            {
                IgSkill s = skill.parent != null ? skill.parent : skill;
                foreach (IgUnit unit in atLeastOneUnits)
                {
                    ChangeAp(unit, skill.ApChangeCurrent(unit), s.raw.major_ap, s.damageDelay);
                }
            }

            if (skill.raw.cooldown_change != IgExpression.zero)
            {
                foreach (IgUnit unit in atLeastOneUnits)
                {
                    ChangeCooldownsBySkill(skill, unit);
                }
            }

            if (skill.isResurrect)
            {
                foreach (IgUnit unit in atLeastOneUnits)
                {
                    if (unit.canResurrectNow)
                    {
                        unit.Resurrect(-skill.target_damage, 0, false);
                    }
                }
            }
        }

        if (skill.raw.look_at_attacker)
        {
            foreach (IgUnit unit in atLeastOneUnits)
            {
                unit.FaceTarget(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(skill.owner.coord));
            }
        }

        if (skill.onAttack != null)
        {
            foreach (IgSkill skill2 in skill.onAttack)
            {
                // Chained cell skills that drop objects are cast on each target cell that passes
                // CanUseSkill. Self skills hit the owner, and all others hit each affected unit.
                if (skill2.dropObject != null && skill2.useOnCell && targetCells != null && targetCells.Length > 0)
                {
                    for (int i = 0; i < targetCells.Length; i++)
                    {
                        if (CanUseSkill(skill2, null, targetCells[i]) == 0)
                            UseSkill(skill2, targetCells[i]);
                    }
                }
                else if (skill2.useOnSelf)
                    UseSkill(skill2, skill.owner, thisIsReturnFire);
                else
                {
                    foreach (IgUnit unit in atLeastOneUnits)
                    {
                        UseSkill(skill2, unit, thisIsReturnFire);
                    }
                }
            }
        }

        SendSkillUseEvents(skill, atLeastOneUnits, thisIsReturnFire);
    }

    /// <summary>
    /// Fires one SkillUse event for the whole use, then SkillUsedEvent once per affected unit.
    /// </summary>
    private void SendSkillUseEvents(IgSkill skill, IgUnit[] affectedUnits, bool thisIsReturnFire)
    {
        IgGameEvent.Fire(new IgGameEvent.SkillUse()
        {
            skill = skill,
            owner = skill.owner,
            targets = affectedUnits,
            returnFire = thisIsReturnFire
        });

        foreach (var u in affectedUnits)
        {
            if (SkillUsedEvent != null)
                SkillUsedEvent(skill, u);
        }
    }

    /// <summary>
    /// Inactive objects are never affected. With no affecting skill, any nonzero mask counts.
    /// Otherwise the masks must share a bit: affected_by_skills 0b0101 and affect_objects 0b0100
    /// share 0b0100.
    /// </summary>
    private bool AffectedBy(DropObject obj, IgSkill affectorSkill)
    {
        if (!obj.activated)
            return false;

        if (affectorSkill == null)
        {
            return obj.desc.raw.affected_by_skills != 0;
        }
        return (obj.desc.raw.affected_by_skills & affectorSkill.raw.affect_objects) != 0;
    }

    /// <summary>
    /// Works on a clone, moving rejected objects to the end by swapping so kept ones fill the front
    /// and their order may change. With [A,B,C] and A rejected, the array becomes [C,B,A], n is 2,
    /// and C is checked next at the same index. Unusable objects are removed, and objects whose
    /// trigger affects nothing else fire at once. The rest are marked processed and queued as one
    /// task per wave, merged into a queued task of the same wave.
    /// </summary>
    public void AffectObjects(IgUnit affector, IgCoord[] cells, int wave, bool affectAll, IgSkill affectorSkill)
    {
        DropObject[] _dropObjects = IgUtils.ArrayClone(dropObjects);
        int n = _dropObjects.Length;
        for (int i = 0; i < n; )
        {
            DropObject obj = _dropObjects[i];
            if (obj.processed || (!AffectedBy(obj, affectorSkill) && !affectAll) || !obj.OccupyOneOfCells(cells))
            {
                IgUtils.ArraySwap(_dropObjects, i, --n);
            }
            else if ((affector == null && !affectAll) || obj.skill == null || obj.skill.dropObject == null || obj.skill.dropObject.onEnter == null || !obj.activated)
            {
                RemoveDropObject(obj, false);
                IgUtils.ArraySwap(_dropObjects, i, --n);
            }
            else if (obj.skill.dropObject.onEnter.raw.affect_objects == 0) // process and remove immediately
            {
                ProcessDropObjectOnCells(obj, obj.coords, 0);
                IgUtils.ArraySwap(_dropObjects, i, --n);
            }
            else
            {
                obj.processed = true;
                ++i;
            }
        }
        if (n > 0)
        {
            Array.Resize(ref _dropObjects, n);

            var x = taskQueue.FindByType<IgAiTaskAffectObject>();
            if (x != null && x.wave == wave)
                x.AddObjects(_dropObjects);
            else
                taskQueue.AddTask(new IgAiTaskAffectObject(_dropObjects, wave));
        }
    }

    /// <summary>
    /// Periodic damage runs an attack on every living target, and pumps the returned queue three
    /// times with zero time so it resolves within this call. A use count of -1 is never
    /// decremented, so unlimited effects stay unlimited.
    /// </summary>
    private void UseSkillEffects(SkillEffect skillEffect)
    {
        IgSkill skill = skillEffect.skill;
        if (skill.actualTargetDamage != 0 || skill.splash_damage > 0)
        {
            foreach (IgUnit target in skillEffect.targets)
            {
                if (target.alive)
                {
                    IgUnit owner = skillEffect.skill.owner;
                    IgTaskQueue taskQueue = IgUnit.Attack(owner, target, new IgCoord[] { target.coord }, skill, false, false, false, 0, false, false);
                    if (taskQueue != null)
                    {
                        taskQueue.Update(0);
                        taskQueue.Update(0);
                        taskQueue.Update(0);
                    }
                }
            }
        }

        if (skillEffect.useCount > 0)
            --skillEffect.useCount;
    }

    /// <summary>
    /// Both outputs are changes, negative for harm. Friendly skills give damage = -sd +
    /// max(health_change, 0) and armor = -pierce. Hostile skills hurt health only if they ignore
    /// armor or the target has none, and armor loss is capped at the target's armor. Hostile sd 4
    /// and pierce 3 against armor 2 give damage 0 and armor -2. Continuous skills never pierce.
    /// </summary>
    public void CalcDamage(IgSkill skill, IgUnit target, bool splash, out int damage, out int armor)
    {
        damage = 0;
        armor = 0;

        int sd = splash ? skill.splash_damage : skill.actualTargetDamage;
        int pierce = skill.isContinuous ? 0 : skill.pierce;
        if ((skill.useOnAlly || skill.useOnSelf) && !skill.targetAll)
        {
            damage = -sd + Mathf.Max(skill.health_change, 0);
            armor = -pierce;
        }
        else
        {
            if (skill.ignore_armor || target.actualArmor < 1)
                damage = -sd;
            armor = -Mathf.Clamp(pierce, 0, target.actualArmor);
        }
    }

    /// <summary>
    /// Returns visibility node indices. Each zone sets a centre and radius for a candidate box, and
    /// IsCellInZone filters it. Square at (4,4) tries the nine cells of rows 3 to 5 and columns 3
    /// to 5. Line and Area centre on the owner, and Custom returns its zone's nodes directly.
    /// Single, Custom_Single and an invalid Line target give an empty array.
    /// </summary>
    public int[] FindSplashDamageCells(IgSkill skill, IgCoord target)
    {
        int[] targetCellsIdx = new int[0];

        IgCoord model_center = IgCoord.invalid;
        int range = 0;

        switch (skill.zone)
        {
            case IgSkill.Zone.Single: return targetCellsIdx;
            case IgSkill.Zone.Line:
                if (!target.isValid)
                    return targetCellsIdx;
                model_center = skill.owner.coord;
                range = skill.range;
                break;
            case IgSkill.Zone.Cross:
            case IgSkill.Zone.Square:
                model_center = target;
                range = 1;
                break;
            case IgSkill.Zone.Area:
                model_center = skill.owner.coord;
                range = skill.owner.parms.primary != null ? skill.owner.parms.primary.range : skill.range;
                break;
            case IgSkill.Zone.Custom:
                if (skill.owner == null) return targetCellsIdx;
                IgZone zone = skill.owner.GetSkillCustomZone(skill);
                if (zone == null)
                    return targetCellsIdx;
                return zone.GraphNodes(IgSingletonMonoBehaviour<IgGame>.i.visibility);
            case IgSkill.Zone.Custom_Single: return targetCellsIdx;
        }

        if (!model_center.isValid)
            return targetCellsIdx;

        for (int row = model_center.row - range; row <= model_center.row + range; row++)
        {
            for (int col = model_center.col - range; col <= model_center.col + range; col++)
            {
                IgCoord nodeCoord = new IgCoord(row, col);
                int nodeIndex = IgSingletonMonoBehaviour<IgGame>.i.visibility.FindNodeIndexAt(nodeCoord);
                if (nodeIndex < 0)
                    continue;

                if (!IsCellInZone(nodeCoord, skill, target))
                    continue;

                IgUtils.ArrayAppend<int>(ref targetCellsIdx, nodeIndex);
            }
        }
        return targetCellsIdx;
    }

    /// <summary>
    /// Line zones return nothing. A single coord expands to its node, unless ignoreCenter, plus its
    /// valid neighbours. Square adds the four diagonals, each reached through whichever side
    /// neighbour links to it. Several coords map one-to-one. Coords not on the graph are skipped.
    /// </summary>
    public int[] FindZoneCells(IgCoord[] coords, IgSkill.Zone zone, IgGraph graph, bool ignoreCenter)
    {
        int[] blocked = new int[0];
        if (zone == IgSkill.Zone.Line)
        {
            // nothing yet..
        }
        else if (coords.Length == 1)
        {
            int listIndex = graph.FindNodeIndexAt(coords[0]);
            if (listIndex != -1)
            {
                if (!ignoreCenter)
                    IgUtils.ArrayAppend<int>(ref blocked, listIndex);

                if (zone != IgSkill.Zone.Single)
                {
                    IgGraph.Node node = graph[listIndex];
                    foreach (int p in node.validNeighbours)
                        IgUtils.ArrayAppend<int>(ref blocked, p);

                    if (zone == IgSkill.Zone.Square)
                    {
                        if (node.north != -1 && graph[node.north].east != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.north].east);
                        else if (node.east != -1 && graph[node.east].north != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.east].north);

                        if (node.east != -1 && graph[node.east].south != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.east].south);
                        else if (node.south != -1 && graph[node.south].east != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.south].east);

                        if (node.south != -1 && graph[node.south].west != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.south].west);
                        else if (node.west != -1 && graph[node.west].south != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.west].south);

                        if (node.west != -1 && graph[node.west].north != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.west].north);
                        else if (node.north != -1 && graph[node.north].west != -1)
                            IgUtils.ArrayAppend<int>(ref blocked, graph[node.north].west);
                    }
                }
            }
        }
        else
        {
            foreach (IgCoord c in coords)
            {
                int listIndex = graph.FindNodeIndexAt(c);
                if (listIndex != -1)
                {
                    IgUtils.ArrayAppend<int>(ref blocked, listIndex);
                }
            }
        }
        return blocked;
    }

    public IgUnit[] FindDamageUnits(IgSkill skill, IgUnit targetUnit, IgCoord targetCell)
    {
        return FindDamageUnits(skill, targetUnit, targetCell, skill.owner.coord);
    }

    /// <summary>
    /// Partitions playable units in place: those on a target side and in the zone move to the
    /// front, the rest are swapped behind i. The chosen target then moves to index 0, or out of the
    /// result for useOnSelfAndEnemy. targetAll excludes the owner. If only C of [A,B,C] qualifies,
    /// the swaps leave C first and i at 1.
    /// </summary>
    public IgUnit[] FindDamageUnits(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, IgCoord ownerPos)
    {
        IgUnit[] targetUnits = IgUnit.FindPlayableUnits();
        int i = targetUnits.Length;
        int j = 0;
        while (j < i)
        {
            if (skill.IsTargetSide(targetUnits[j].side) && IsUnitInZone(targetUnits[j], skill, targetCell, ownerPos))
            {
                j++;
            }
            else
            {
                // j stays put, so the unit swapped in from the end is checked next.
                IgUtils.Swap(ref targetUnits[j], ref targetUnits[--i]);
            }
        }

        if (targetUnit != null)
        {
            int index = Array.IndexOf(targetUnits, targetUnit, 0, i);
            if (index != -1)
            {
                if (skill.useOnSelfAndEnemy)
                    IgUtils.Swap(ref targetUnits[index], ref targetUnits[--i]);
                else if (index != 0)
                {
                    IgUtils.Swap(ref targetUnits[0], ref targetUnits[index]);
                }
            }
        }

        if (skill.targetAll)
        {
            int index = Array.IndexOf(targetUnits, skill.owner, 0, i);
            if (index != -1)
                IgUtils.Swap(ref targetUnits[index], ref targetUnits[--i]);
        }

        Array.Resize(ref targetUnits, i);
        return targetUnits;
    }

    /// <summary>
    /// Like FindDamageUnits, but excludes the main target and filters with skill.IsTarget. An
    /// ownerless skill passes an invalid owner position.
    /// </summary>
    public IgUnit[] FindSplashDamageUnits(IgSkill skill, IgUnit targetUnit, IgCoord targetCell)
    {
        IgUnit[] targetUnits = IgUnit.FindPlayableUnits();
        int i = targetUnits.Length;
        int j = 0;
        while (j < i)
        {
            if (targetUnits[j] != targetUnit && skill.IsTarget(targetUnits[j])
                && IsUnitInZone(targetUnits[j], skill, targetCell, skill.owner != null ? skill.owner.coord : IgCoord.invalid))
                j++;
            else
                IgUtils.Swap(ref targetUnits[j], ref targetUnits[--i]);
        }
        Array.Resize(ref targetUnits, i);
        return targetUnits;
    }

    /// <summary>
    /// Adds, without duplicates, units hit by each chained skill. Self-chained skills centre on
    /// their own owner and the rest on the original target. Only the outer call can drop the owner.
    /// </summary>
    public IgUnit[] FindDamageUnitsRecursively(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, IgCoord ownerPos, bool removeSkillOwner)
    {
        IgUnit[] targetUnits = FindDamageUnits(skill, targetUnit, targetCell, ownerPos);
        if (skill.onAttack != null && skill.onAttack.Length > 0)
        {
            for (int i = 0; i < skill.onAttack.Length; i++)
            {
                if (skill.onAttack[i].useOnSelf)
                    IgUtils.ArrayAppendUnique(ref targetUnits, FindDamageUnitsRecursively(skill.onAttack[i], skill.onAttack[i].owner, skill.onAttack[i].owner.coord, ownerPos, false));
                else
                    IgUtils.ArrayAppendUnique(ref targetUnits, FindDamageUnitsRecursively(skill.onAttack[i], targetUnit, targetUnit.coord, ownerPos, false));
            }
        }

        if (removeSkillOwner)
            IgUtils.ArrayRemove(ref targetUnits, skill.owner);
        return targetUnits;
    }

    /// <summary>
    /// A unit over several cells is in the zone when any of its cells is.
    /// </summary>
    public bool IsUnitInZone(IgUnit unit, IgSkill skill, IgCoord targetCell, IgCoord ownerPos)
    {
        if (unit.unitZone == null)
            return IsCellInZone(unit.coord, skill, targetCell, ownerPos);

        foreach (IgCoord c in unit.unitZone.cells)
        {
            if (IsCellInZone(c, skill, targetCell, ownerPos))
                return true;
        }

        return false;
    }

    public bool IsCellInZone(IgCoord cell, IgSkill skill, IgCoord targetCell)
    {
        return skill != null ? IsCellInZone(cell, skill, targetCell, skill.owner != null ? skill.owner.coord : IgCoord.invalid) : false;
    }

    /// <summary>
    /// Single needs the exact cell. Line needs the cell within range of the owner, closer than
    /// targetRadius to the ray from owner to target, and visible from the owner. Cross and Square
    /// need Manhattan or square distance 1 from the target with sight from it. Area needs Manhattan
    /// distance within the primary range. Custom shifts the cell by the owner's offset. Owner
    /// (0,0), target (0,4) and cell (1,2) lie 1 from the ray, so a radius of 1.5 includes it.
    /// </summary>
    public bool IsCellInZone(IgCoord cell, IgSkill skill, IgCoord targetCell, IgCoord ownerPos)
    {
        if (skill == null)
            return false;
        switch (skill.zone)
        {
            case IgSkill.Zone.Single:
                return cell.Equals(targetCell) && (!ownerPos.isValid || ownerPos.IsCoordInRange(targetCell, skill.range));

            case IgSkill.Zone.Line:
                {
                    if (!ownerPos.isValid)
                        return false;

                    if (cell.Equals(ownerPos))
                        return false;

                    if (ownerPos.IsCoordInRange(cell, skill.range))
                    {
                        // way to target
                        Vector2 source = ownerPos.AsVector2();
                        Vector2 target = targetCell.AsVector2();
                        Vector2 point = cell.AsVector2();
                        float range2D = IgMath.DistanceToRay(source, target, point);
                        if (range2D < skill.targetRadius && CheckVisibility(ownerPos, cell))
                            return true;
                    }
                    return false;
                }
            case IgSkill.Zone.Cross:
                {
                    // Smoke is ignored for splash sight only when splashIgnoreSmoke is set.
                    var l = IgSingletonMonoBehaviour<IgGame>.i.visibility.GetNodeLockDelegate();
                    using (var _rn = new IgGraph.ReplaceNodeLockDelegate(
                        IgSingletonMonoBehaviour<IgGame>.i.visibility, id => skill.splashIgnoreSmoke ? false : l(id)
                    ))
                        return targetCell.ManhattanDistance(cell) <= 1
                           && (!ownerPos.isValid || ownerPos.IsCoordInRange(targetCell, skill.range))
                           && CheckVisibility(targetCell, cell);
                }
            case IgSkill.Zone.Square:
                {
                    var l = IgSingletonMonoBehaviour<IgGame>.i.visibility.GetNodeLockDelegate();
                    using (var _rn = new IgGraph.ReplaceNodeLockDelegate(
                        IgSingletonMonoBehaviour<IgGame>.i.visibility, id => skill.splashIgnoreSmoke ? false : l(id)
                    ))
                    {
                        IgCoord k = cell - targetCell;
                        return Mathf.Abs(k.col) <= 1 && Mathf.Abs(k.row) <= 1 && (!ownerPos.isValid || ownerPos.IsCoordInRange(targetCell, skill.range))
                            && CheckVisibility(targetCell, cell);
                    }
                }
            case IgSkill.Zone.Area:
                {
                    IgSkill s = skill.owner.parms.primary;
                    if (s == null)
                        return false;
                    if (!ownerPos.isValid)
                        return false;
                    var l = IgSingletonMonoBehaviour<IgGame>.i.visibility.GetNodeLockDelegate();
                    using (var _rn = new IgGraph.ReplaceNodeLockDelegate(
                        IgSingletonMonoBehaviour<IgGame>.i.visibility, id => skill.splashIgnoreSmoke ? false : l(id)
                    ))
                        return ownerPos.ManhattanDistance(cell) <= s.range && CheckVisibility(targetCell, cell);
                }
            case IgSkill.Zone.Custom:
                if (!ownerPos.isValid) return false;
                if (skill.owner == null) return false;
                IgZone zone = skill.owner.GetSkillCustomZone(skill);
                if (zone != null && zone.Check(cell - (ownerPos - skill.owner.coord)))
                    return true;
                return false;
            case IgSkill.Zone.Custom_Single:
                if (!ownerPos.isValid) return false;
                if (skill.owner == null) return false;
                IgZone zoneSingle = skill.owner.GetSkillCustomZone(skill);
                if (zoneSingle != null && cell == targetCell && zoneSingle.Check(cell - (ownerPos - skill.owner.coord)))
                    return true;
                return false;
        }
        return false;
    }

    /// <summary>
    /// Nothing happens unless the details are valid and belong to this unit. The path is cut at the
    /// smaller of affordable steps and the drop object stop. With six nodes, stepsAvailable 3 and
    /// stepsToDropObject 6, four nodes are copied and the unit walks three steps.
    /// </summary>
    public static void FollowPath(IgUnit unit, PathDetails pathDetails, bool dontSpendAP = false, bool dontInterrupt = false)
    {
        if (!pathDetails.IsValid() || pathDetails.unit != unit)
            return;

        int steps = Mathf.Min(pathDetails.stepsAvailable, pathDetails.stepsToDropObject);

        if (steps >= pathDetails.path.Length - 1)
            unit.FollowPath(pathDetails.path, dontSpendAP, dontInterrupt);
        else
        {
            int[] path = new int[steps + 1];
            Array.Copy(pathDetails.path, path, steps + 1);
            unit.FollowPath(path, dontSpendAP, dontInterrupt);
        }
    }

    /// <summary>
    /// A drop object on the starting cell triggers as the unit sets off. When one fires on an AI
    /// turn, the game waits 2 seconds so the result can be seen.
    /// </summary>
    public void OnPathStart(IgUnit unit)
    {
        IgSingletonMonoBehaviour<IgSceneUI>.instance.OnStartMoving(unit);

        if (unit.UnitInGame || unit.parms.clas == IgUnit.Class.Hostage)
            if (ProcessDropObjectsContact(unit, unit.coord, true) && IsAiTeam(this.side))
            {
                IgSingletonMonoBehaviour<IgGame>.i.StartWaitingCoroutine(2f);
            }
    }

    /// <summary>
    /// Runs on every node entered. When unit.OnNodeEnter returns true, checkedDropObject is
    /// cleared, so an object already triggered can fire again.
    /// </summary>
    public void OnPathNodeEnter(int nodeIndex, IgUnit unit)
    {
        IgSingletonMonoBehaviour<IgCameraOutline>.i.ForseUpdate();
        IgCoord pos = IgSingletonMonoBehaviour<IgGame>.i.graph[nodeIndex].coord;

        IgSingletonMonoBehaviour<IgSceneUI>.instance.OnPathNodeEnter(pos, unit);

        if (unit.OnNodeEnter(pos))
        {
            unit.checkedDropObject = null;
        }

        if (unit.UnitInGame || unit.parms.clas == IgUnit.Class.Hostage)
            if (ProcessDropObjectsContact(unit, pos, false) && IsAiTeam(this.side))
            {
                IgSingletonMonoBehaviour<IgGame>.i.StartWaitingCoroutine(2f);
            }
    }

    /// <summary>
    /// Reports the move, refreshes the movement graph and clears the shown path before checking
    /// drop objects on the final cell.
    /// </summary>
    public void OnPathGoalReach(IgUnit unit, int nodesPassed, bool special)
    {
        if (unit == null)
            return;

        IgGameEvent.Fire(new IgGameEvent.Move() { unit = unit, side = unit.side, steps = nodesPassed, special = special });
        IgSingletonMonoBehaviour<IgGame>.instance.UpdateMovementGraph();
        ClearPath();

        IgSingletonMonoBehaviour<IgSceneUI>.instance.OnEndMoving(unit);

        if (unit.UnitInGame || unit.parms.clas == IgUnit.Class.Hostage)
            if (ProcessDropObjectsContact(unit, unit.coord, false) && IsAiTeam(this.side))
            {
                IgSingletonMonoBehaviour<IgGame>.i.StartWaitingCoroutine(2f);
            }
    }

    /// <summary>
    /// Processes every object in contact even after one returns true, and returns whether any did.
    /// </summary>
    public bool ProcessDropObjectsContact(IgUnit unit, IgCoord unitCell, bool startMoving)
    {
        bool ret = false;
        DropObject[] objs = CheckDropObjectContact(unit, unitCell);
        foreach (DropObject obj in objs)
        {
            ret |= ProcessDropObjectContact(obj, unit);
        }
        return ret;
    }

    public void ClearPath()
    {
        if (NeedClearPath != null)
            NeedClearPath();
    }

    public bool IsSkillInCooldown(IgSkill skill)
    {
        return CooldownTurnsLeft(skill) > 0;
    }

    /// <summary>
    /// Turns left before the skill can be used again. It is never negative, and 0 when the skill is
    /// not tracked.
    /// </summary>
    public int CooldownTurnsLeft(IgSkill skill)
    {
        int index = Array.FindIndex(skillCooldowns, e => e.skill == skill);
        if (index != -1)
            return Mathf.Max(0, skillCooldowns[index].validUntilTurn - turn);
        return 0;
    }

    /// <summary>
    /// In demo mode a balloon is shown and nothing is recorded. A skill already tracked reuses its
    /// entry, so a new use restarts its cooldown from the current turn.
    /// </summary>
    void AddSkillCooldown(IgSkill skill)
    {
        if (IsDemoMode(skill.owner))
        {
            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(skill.owner, new IgLocString(new IgLocalizationTag("Demo mode!\nWithout cooldown!")));
            return;
        }
        int index = Array.FindIndex(skillCooldowns, e => e.skill == skill);
        if (index == -1)
        {
            SkillCooldown cd = new SkillCooldown();
            cd.skill = skill;
            index = IgUtils.ArrayAppend<SkillCooldown>(ref skillCooldowns, cd);
        }
        skillCooldowns[index].lastUseTurn = turn;
    }

    /// <summary>
    /// Removes entries whose validUntilTurn has been reached. --i makes the loop check the element
    /// that shifted into the freed index.
    /// </summary>
    void UpdateSkillCooldowns()
    {
        for (int i = 0; i < skillCooldowns.Length; ++i)
        {
            if (turn >= skillCooldowns[i].validUntilTurn)
            {
                IgUtils.ArrayRemoveAt(ref skillCooldowns, i);
                --i;
            }
        }
    }

    public void RemoveSkillCooldown(IgSkill skill)
    {
        IgUtils.ArrayRemoveIf(ref skillCooldowns, x => x.skill == skill);
    }

    /// <summary>
    /// Only cooldowns owned by the target that are still running count. The expression is evaluated
    /// with cooldown set to the turns left and every other variable at 0, then rounded.
    /// ChangeCooldownsBySkill adds the result to lastUseTurn, so -2 on lastUseTurn 5 gives 3 and
    /// the cooldown ends two turns sooner.
    /// </summary>
    int CalculateChangeCooldownBySkill(SkillCooldown cooldown, IgSkill skill, IgUnit target)
    {
        if (cooldown.skill.owner != target)
            return 0;
        int val = cooldown.validUntilTurn - turn;
        if (val <= 0)
            return 0;
        return Mathf.RoundToInt(skill.raw.cooldown_change.Evaluate(variableName =>
        {
            if (variableName.ToLower() == "cooldown") return val;
            return 0;
        }));
    }

    bool CheckChangeCooldownsBySkill(IgSkill skill, IgUnit target)
    {
        if (skillCooldowns == null)
            return false;
        for (int i = 0; i < skillCooldowns.Length; ++i)
        {
            if (CalculateChangeCooldownBySkill(skillCooldowns[i], skill, target) != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Shifts each matching cooldown and reports the shift as a points change, then prunes, so
    /// cooldowns shortened to nothing end at once.
    /// </summary>
    void ChangeCooldownsBySkill(IgSkill skill, IgUnit target)
    {
        if (skillCooldowns == null)
            return;

        for (int i = 0; i < skillCooldowns.Length; ++i)
        {
            int changed = CalculateChangeCooldownBySkill(skillCooldowns[i], skill, target);
            if (changed == 0)
                continue;
            target.Modified();

            skillCooldowns[i].lastUseTurn += changed;
            if (skill == null || !skill.IsAmmunitionEffect())
                SendChangeUnitPointsEvent(target, changed, IgUnit.ChangePoints.Cooldown);
        }

        UpdateSkillCooldowns();
    }

    /// <summary>
    /// First effect of this skill, or null.
    /// </summary>
    public SkillEffect GetSkillEffect(IgSkill skill)
    {
        foreach (SkillEffect e in skillEffects)
        {
            if (e.skill == skill)
                return e;
        }
        return null;
    }

    /// <summary>
    /// Returns the stored list itself when the unit has effects, so callers that remove effects
    /// copy it first. A unit without effects gets a new empty list that is not stored.
    /// </summary>
    public List<SkillEffect> GetSkillEffects(IgUnit unit)
    {
        List<SkillEffect> ret;
        if (skillEffectsPerUnit.TryGetValue(unit, out ret))
            return ret;
        return new List<SkillEffect>();
    }

    public bool CheckSkillEffect(IgUnit unit, Predicate<SkillEffect> check)
    {
        List<SkillEffect> ret;
        if (skillEffectsPerUnit.TryGetValue(unit, out ret) && ret.Exists(check))
            return true;
        return false;
    }

    public bool CheckSkillEffect(IgUnit unit, IgDatabase.Skill effect)
    {
        return CheckSkillEffect(unit, x => x.skill.raw == effect);
    }

    public bool CheckSkillEffect(IgUnit unit, string effect)
    {
        return CheckSkillEffect(unit, x => x.skill.id.Equals(effect, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Dead units and units that deny the skill are removed. On each remaining unit, existing
    /// effects that the database marks for removal alongside this skill are cleared. A
    /// cell-dropping skill with no units left makes one effect per cell with only the owner as
    /// target. Those effects skip OnAddSkillEffect, so the owner's stats do not change. Otherwise
    /// nothing is added.
    /// </summary>
    void AddSkillEffects(IgSkill skill, IgUnit[] targets, IgCoord[] targetCells)
    {
        IgUnit[] atLeastOneUnits = targets.Clone() as IgUnit[];
        IgUtils.ArrayRemoveIf<IgUnit>(ref atLeastOneUnits, u => u.dead || u.isDeny(skill));

        bool singleSkillForEveryone = false;
        if (atLeastOneUnits != null && atLeastOneUnits.Length > 0)
        {
            foreach (IgUnit unit in atLeastOneUnits)
            {
                SkillEffect[] effects = GetSkillEffects(unit).ToArray();
                foreach (SkillEffect effect in effects)
                {
                    if (IgSingletonClassic<IgDatabase>.i.CheckSkillsCoexistence(skill.name, effect.skill.name) == IgDatabase.SkillsCoexistenceMode.Remove)
                    {
                        RemoveSkillEffectFromUnit(effect, unit);
                    }
                }
            }
        }
        else if (skill.owner != null && skill.useOnCell && skill.dropObject != null && targetCells != null && targetCells.Length > 0)
        {
            atLeastOneUnits = new IgUnit[] { skill.owner };
            singleSkillForEveryone = true;
        }
        else
            return;

        if (!singleSkillForEveryone)
            OnAddSkillEffect(CreateSkillEffect(skill, atLeastOneUnits, IgCoord.invalid));
        else
        {
            for (int i = 0; i < targetCells.Length; i++)
                CreateSkillEffect(skill, atLeastOneUnits, targetCells[i]);
        }
    }

    /// <summary>
    /// Duration 0 means permanent and unlimited. Otherwise the effect lasts duration×2 ticks: tick
    /// 7 and duration 2 give validUntilTick 11 and useCount 2. A valid cell gives the effect its
    /// own drop object. The effect is registered in both the master list and the per-unit lists.
    /// </summary>
    private SkillEffect CreateSkillEffect(IgSkill skill, IgUnit[] effectTargets, IgCoord cell)
    {
        SkillEffect skillEffect = new SkillEffect();
        skillEffect.skill = skill;
        skillEffect.targets = effectTargets;
        if (skill.limitedDuration == 0)
        {
            skillEffect.validUntilTick = int.MaxValue;
            skillEffect.useCount = -1;
        }
        else
        {
            skillEffect.validUntilTick = tick + skill.limitedDuration * 2;
            skillEffect.useCount = skill.limitedDuration;
        }

        if (cell.isValid)
            skillEffect.dropObject = AddDropObject(skillEffect.skill, cell);
        IgUtils.ArrayAppend<SkillEffect>(ref skillEffects, skillEffect);

        foreach (IgUnit effectTarget in effectTargets)
        {
            List<SkillEffect> effects;
            if (!skillEffectsPerUnit.TryGetValue(effectTarget, out effects))
                skillEffectsPerUnit.Add(effectTarget, effects = new List<SkillEffect>());
            effects.Add(skillEffect);
        }
        return skillEffect;
    }

    /// <summary>
    /// Called from NextTurn after the side flips. Expired effects are finished without advancing i,
    /// since the array shrinks. Live ones fire only on the turn of their owner's side, and
    /// ownerless effects count as Team2.
    /// </summary>
    private void UpdateSkillEffects()
    {
        for (int i = 0; i < skillEffects.Length; )
        {
            SkillEffect skillEffect = skillEffects[i];
            if (tick >= skillEffect.validUntilTick)
            {
                FinishSkillEffect(skillEffect);
            }
            else
            {
                IgUnit.Side firedUnitSide = IgUnit.Side.Team2;
                if (skillEffect.skill.owner != null)
                    firedUnitSide = skillEffect.skill.owner.side;

                if (firedUnitSide == allySide && skillEffect.useCount != 0)
                    UseSkillEffects(skillEffect);

                ++i;
            }
        }
    }

    /// <summary>
    /// Reverts the stats on every target, then strips the effect from all per-unit lists and the
    /// master list.
    /// </summary>
    public void FinishSkillEffect(SkillEffect effect)
    {
        OnRemoveSkillEffect(effect);

        foreach (var e in skillEffectsPerUnit)
            e.Value.Remove(effect);

        IgUtils.ArrayRemove(ref skillEffects, effect);
    }

    /// <summary>
    /// Adds each change to running totals on the target, so OnRemoveSkillEffect can subtract the
    /// same amounts. A change to max AP is stored as apChange, and the current change is then
    /// applied as AP. Without one, the current change is both recorded in apChangeCurrent and
    /// applied. The effect's drop object goes on the first target's cell.
    /// </summary>
    private void OnAddSkillEffect(SkillEffect skillEffect)
    {
        IgSkill targetSkill = skillEffect.skill.parent != null ? skillEffect.skill.parent : skillEffect.skill;

        for (int i = 0; i < skillEffect.targets.Length; i++)
        {
            IgUnit target = skillEffect.targets[i];

            target.healthChange += skillEffect.skill.health_change;
            target.ClampHealth();
            int max = skillEffect.skill.ApChangeMax(target);
            int cur = skillEffect.skill.ApChangeCurrent(target);
            if (max != 0)
            {
                target.apChange += max;
                if (cur != 0)
                    ChangeAp(target, cur, targetSkill.raw.major_ap, targetSkill.damageDelay);
            }
            else
            {
                target.apChangeCurrent += cur;
                ChangeAp(target, cur, targetSkill.raw.major_ap, targetSkill.damageDelay);
            }

            target.moveCostChange += skillEffect.skill.moveChange;
            target.rangeChanged += skillEffect.skill.rangeChange;

            target.AddSkillEffectChanges(skillEffect);

            if (skillEffect.skill.ammunitionEffect && skillEffect.skill.pierce < 0)
            {
                // Negative pierce on an ammunition effect raises armor up to 9. maxArmor 7 with
                // pierce -3 gives min(10, 9), which is 9.
                target.parms.maxArmor = Mathf.Min(target.parms.maxArmor - skillEffect.skill.pierce, 9);
                target.stateArmor = Mathf.Min(target.stateArmor - skillEffect.skill.pierce, 9);
            }

            if (skillEffect.skill.parent != null && !string.IsNullOrEmpty(skillEffect.skill.raw.use_effect_target))
                target.AddSkillFX(skillEffect.skill, skillEffect.skill.raw.use_effect_target);

            if (skillEffect.skill.isTeamChange)
            {
                target.sideChanged = true;
                ChangeSide(target, skillEffect.skill.owner.side);
            }

            if (skillEffect.skill.raw.disable_special_idle)
                target.animator.disableSpecialIdle += skillEffect;

            IgGameEvent.Fire(new IgGameEvent.SkillEffect()
            {
                unit = target,
                skill = skillEffect.skill,
                add = true
            });
        }

        if (skillEffect.skill.dropObject != null)
            skillEffect.dropObject = AddDropObject(skillEffect.skill, skillEffect.targets[0].coord);

        if (skillEffect.skill.isAdditionalReturnFire)
        {
            foreach (IgUnit target in skillEffect.targets)
                SendChangeUnitPointsEvent(target, 1, IgUnit.ChangePoints.ReturnFire);
        }

        if (skillEffect.skill.targetDamageChange != IgExpression.zero)
        {
            foreach (IgUnit target in skillEffect.targets)
            {
                // The damage change is reported as the difference it makes to the target's primary
                // skill damage, which is 0 when there is no primary.
                int damage = target.parms.primary == null ? 0 : target.parms.primary.target_damage;
                int changed = IgUnit.CalculateExpressionChangeByEffects(damage, "target_damage", skillEffect.skill.targetDamageChange) - damage;
                if (!skillEffect.skill.IsAmmunitionEffect())
                    SendChangeUnitPointsEvent(target, changed, IgUnit.ChangePoints.Damage);
            }
        }
    }

    /// <summary>
    /// Clears every effect on the unit except ammunition effects.
    /// </summary>
    public void RemoveSkillEffectsFromUnit(IgUnit unit)
    {
        SkillEffect[] effects = GetSkillEffects(unit).ToArray();
        foreach (SkillEffect effect in effects)
        {
            if (effect.skill == null || !effect.skill.IsAmmunitionEffect())
                RemoveSkillEffectFromUnit(effect, unit);
        }
    }

    public void RemoveSkillEffectFromUnit(IgUnit unit, IgSkill skill)
    {
        SkillEffect[] effects = GetSkillEffects(unit).ToArray();
        foreach (SkillEffect effect in effects)
        {
            if (effect.skill == skill)
                RemoveSkillEffectFromUnit(effect, unit);
        }
    }

    private void OnRemoveSkillEffect(SkillEffect skillEffect)
    {
        for (int i = 0; i < skillEffect.targets.Length; i++)
        {
            IgUnit target = skillEffect.targets[i];
            OnRemoveSkillEffect(skillEffect, target);
        }

        if (skillEffect.skill.owner != null)
            skillEffect.skill.owner.RemoveSkillFX(skillEffect.skill);

        if (skillEffect.skill.dropObject != null)
            RemoveDropObject(ref skillEffect, true);
    }

    /// <summary>
    /// Mirrors OnAddSkillEffect for one target. Armor goes back down with a floor of 0. The side is
    /// restored only for units still in the game. The removal effect plays for the gunlayer skill
    /// only on living targets.
    /// </summary>
    private void OnRemoveSkillEffect(SkillEffect skillEffect, IgUnit target)
    {
        target.healthChange -= skillEffect.skill.health_change;
        target.ClampHealth();

        int max = skillEffect.skill.ApChangeMax(target);
        int cur = skillEffect.skill.ApChangeCurrent(target);
        if (max != 0)
            target.apChange -= skillEffect.skill.ApChangeMax(target);
        else
            target.apChangeCurrent -= cur;
        target.moveCostChange -= skillEffect.skill.moveChange;
        target.rangeChanged -= skillEffect.skill.rangeChange;

        if (skillEffect.skill.ammunitionEffect && skillEffect.skill.pierce < 0)
        {
            target.parms.maxArmor = Mathf.Max(target.parms.maxArmor + skillEffect.skill.pierce, 0);
            target.stateArmor = Mathf.Max(target.stateArmor + skillEffect.skill.pierce, 0);
        }

        target.RemoveSkillEffectChanges(skillEffect);

        if (skillEffect.skill.isTeamChange && target.UnitInGame)
        {
            var side = target.originalSide;
            target.sideChanged = false;
            ChangeSide(target, side);
        }

        if (skillEffect.skill.raw.disable_special_idle)
            target.animator.disableSpecialIdle -= skillEffect;

        target.RemoveSkillFX(skillEffect.skill);

        if (!string.IsNullOrEmpty(skillEffect.skill.raw.on_remove_skill_effect))
            if (skillEffect.skill.id != "s_gunlayer" || target.alive)
                IgUtils.PlayParticleEffect(target, "Prefabs/FX/" + skillEffect.skill.raw.on_remove_skill_effect, "RemoveSkillEffect " + skillEffect.skill.id,
                    target.position, new Vector3(0, 0, 1.0f));

        IgGameEvent.Fire(new IgGameEvent.SkillEffect()
        {
            unit = target,
            skill = skillEffect.skill
        });
    }

    /// <summary>
    /// Does nothing if the unit is not a target. The effect leaves the master list once it has no
    /// targets and no drop object. Effects with a drop object stay until they are finished.
    /// Gunlayer effects come in parent and child pairs: removing the child also removes the parent
    /// effect owned by this target, after stopping its partner and giving it a 1.5 second wait.
    /// Removing the parent removes the child.
    /// </summary>
    public void RemoveSkillEffectFromUnit(SkillEffect skillEffect, IgUnit target)
    {
        if (!IgUtils.ArrayRemoveIf(ref skillEffect.targets, x => x == target))
            return;

        if (skillEffect.targets.Length == 0 && skillEffect.dropObject == null)
            IgUtils.ArrayRemove(ref skillEffects, skillEffect);

        OnRemoveSkillEffect(skillEffect, target);

        if (skillEffect.skill.owner == target)
            skillEffect.skill.owner.RemoveSkillFX(skillEffect.skill);

        List<SkillEffect> effects;
        if (skillEffectsPerUnit.TryGetValue(target, out effects))
            effects.Remove(skillEffect);

        if (skillEffect.skill.isGunlayer && skillEffects != null)
        {
            if (skillEffect.skill.parent != null)
            {
                var s = Array.Find(skillEffects, x => x != null && x.skill != null && x.skill.isGunlayer && x.skill.parent == null && x.skill.owner == target);
                if (s != null && s.targets != null && s.targets.Length == 1)
                {
                    var target2 = s.targets[0];
                    if (target2.IsBusy())
                    {
                        target2.InterruptFollowPath();
                        target2.InterruptMoveSpecial();
                        target2.taskQueue.AddTask(new IgAiTaskWait(target2, 1.5f));
                    }

                    RemoveSkillEffectFromUnit(s, s.targets[0]);
                }
            }
            else
            {
                var s = Array.Find(skillEffects, x => x != null && x.skill != null && x.skill.isGunlayer && x.skill.parent == skillEffect.skill);
                if (s != null && s.targets != null && s.targets.Length == 1)
                {
                    RemoveSkillEffectFromUnit(s, s.targets[0]);
                }
            }
        }
    }

    /// <summary>
    /// Target of the top-level gunlayer effect this unit owns, or null unless there is exactly one.
    /// </summary>
    public IgUnit FindGunlayerTarget(IgUnit gunlayer)
    {
        if (skillEffects == null)
            return null;
        var s = Array.Find(skillEffects, x => x != null && x.skill != null && x.skill.isGunlayer && x.skill.parent == null && x.skill.owner == gunlayer);
        if (s == null)
            return null;
        if (s.targets == null || s.targets.Length != 1)
            return null;
        return s.targets[0];
    }

    /// <summary>
    /// Places the object on one cell at the cell centre with height, facing angle 0.
    /// </summary>
    public DropObject AddDropObject(IgSkill skill, IgCoord coord)
    {
        return AddDropObject(skill, new IgCoord[] { coord }, IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(coord), 0f);
    }

    /// <summary>
    /// Each kind of blocking finds its nodes on the matching graph, the movement graph for walking
    /// and fences and the visibility graph for shooting. It counts them and refreshes that graph.
    /// AI visibility reuses the shooting nodes. The model is then created, listeners are told, and
    /// fading is refreshed on the object's cells.
    /// </summary>
    public DropObject AddDropObject(IgSkill skill, IgCoord[] coords, Vector3 pos, float angle)
    {
        DropObject obj = new DropObject();
        obj.skill = skill;
        obj.coords = coords;
        obj.position = pos;
        obj.angle = angle;
        IgUtils.ArrayAppend(ref dropObjects, obj);

        IgSkill.DropObject dropObject = skill.dropObject;
        if (dropObject.noPass)
        {
            obj.blockedWalkable = FindZoneCells(coords, dropObject.zone, IgSingletonMonoBehaviour<IgGame>.instance.graph, false);
            AddBlockedNodes(blockedWalkableNodes, obj.blockedWalkable);
            IgSingletonMonoBehaviour<IgGame>.instance.UpdateMovementGraph();
        }

        if (dropObject.noFencePass)
        {
            obj.blockedFenceWalkable = FindZoneCells(coords, dropObject.zone, IgSingletonMonoBehaviour<IgGame>.instance.graph, false);
            AddBlockedNodes(blockedFenceWalkableNodes, obj.blockedFenceWalkable);
            IgSingletonMonoBehaviour<IgGame>.instance.OnUpdateFences();
        }

        if (dropObject.noShoot)
        {
            obj.blockedVisibility = FindZoneCells(coords, dropObject.zone, IgSingletonMonoBehaviour<IgGame>.instance.visibility, false);
            AddBlockedNodes(blockedVisibilityNodes, obj.blockedVisibility);
            IgSingletonMonoBehaviour<IgGame>.instance.UpdateVisibilityGraph();

            obj.blockAIVisibility = dropObject.blockAIVisibility;
            if (obj.blockAIVisibility)
                AddBlockedNodes(blockedAIVisibilityNodes, obj.blockedVisibility);
        }

        if (dropObject.onEnter != null && dropObject.onEnter.useOnEnemy)
            obj.damageEnemy = true;

        obj.CreateDropModel(false);
        OnAddDropObject(obj);
        UpdateFading(obj.coords);
        return obj;
    }

    /// <summary>
    /// Clears the effect's reference after removal, so OnRemoveSkillEffect does not remove the
    /// object twice.
    /// </summary>
    private void RemoveDropObject(ref SkillEffect skillEffect, bool used)
    {
        RemoveDropObject(skillEffect.dropObject, used);
        skillEffect.dropObject = null;
    }

    /// <summary>
    /// Subtracts exactly the nodes this object added and refreshes each affected graph. The removal
    /// effect plays only when the object had a model and was not used up. Null does nothing.
    /// </summary>
    public void RemoveDropObject(DropObject obj, bool used)
    {
        if (obj != null)
        {
            if (obj.blockedWalkable != null)
            {
                RemoveBlockedNodes(blockedWalkableNodes, obj.blockedWalkable);
                IgSingletonMonoBehaviour<IgGame>.instance.UpdateMovementGraph();
            }

            if (obj.blockedFenceWalkable != null)
            {
                RemoveBlockedNodes(blockedFenceWalkableNodes, obj.blockedFenceWalkable);
                IgSingletonMonoBehaviour<IgGame>.instance.OnUpdateFences();
            }

            if (obj.blockedVisibility != null)
            {
                RemoveBlockedNodes(blockedVisibilityNodes, obj.blockedVisibility);
                IgSingletonMonoBehaviour<IgGame>.instance.UpdateVisibilityGraph();

                if (obj.blockAIVisibility)
                    RemoveBlockedNodes(blockedAIVisibilityNodes, obj.blockedVisibility);
            }

            if (obj.model)
            {
                GameObject.DestroyImmediate(obj.model);
                obj.model = null;

                if (!used)
                {
                    string fx = obj.desc.raw.on_remove_fx;
                    if (!string.IsNullOrEmpty(fx))
                        IgUtils.PlayParticleEffect(this, "Prefabs/FX/" + fx, "OnRemoveEffect_" + fx,
                            obj.position, new Vector3(0, 0, 1.0f));
                }
            }

            IgUtils.ArrayRemove<DropObject>(ref dropObjects, obj);
            OnRemoveDropObject(obj);
            UpdateFading(obj.coords);
        }
    }

    /// <summary>
    /// Coords off the movement graph are dropped before counting.
    /// </summary>
    public void AddDisabledWalkableNodes(IgCoord[] cells)
    {
        AddBlockedNodes(disabledWalkableNodes,
            cells.Select(c => IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(c)).Where(c => c >= 0).ToArray());
    }

    public void RemoveDisabledWalkableNodes(IgCoord[] cells)
    {
        RemoveBlockedNodes(disabledWalkableNodes,
            cells.Select(c => IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(c)).Where(c => c >= 0).ToArray());
    }

    /// <summary>
    /// Raises the count of each node, starting at 1, so overlapping blockers stack.
    /// </summary>
    private void AddBlockedNodes(Dictionary<int, int> dict, int[] nodeIndices)
    {
        foreach (int idx in nodeIndices)
        {
            int i;
            if (dict.TryGetValue(idx, out i))
                dict[idx] = i + 1;
            else
                dict[idx] = 1;
        }
    }

    /// <summary>
    /// Lowers each count and removes the key when it reaches 0. Nodes never added are ignored.
    /// </summary>
    private void RemoveBlockedNodes(Dictionary<int, int> dict, int[] nodeIndices)
    {
        foreach (int idx in nodeIndices)
        {
            int i;
            if (dict.TryGetValue(idx, out i))
            {
                if (i == 1)
                    dict.Remove(idx);
                else
                    dict[idx] = i - 1;
            }
        }
    }

    /// <summary>
    /// A coord off the graph gives index -1, which none of the visibility arrays hold, so it reads
    /// as not blocked.
    /// </summary>
    public bool IsNodeVisibilityBlocked(IgCoord coord)
    {
        int idx = IgSingletonMonoBehaviour<IgGame>.instance.visibility.FindNodeIndexAt(coord);
        return blockedVisibilityNodes.ContainsKey(idx);
    }

    public bool IsNodeVisibilityBlocked(int nodeIndex)
    {
        return blockedVisibilityNodes.ContainsKey(nodeIndex);
    }

    public bool IsNodeAIVisibilityBlocked(IgCoord coord)
    {
        int idx = IgSingletonMonoBehaviour<IgGame>.instance.visibility.FindNodeIndexAt(coord);
        return blockedAIVisibilityNodes.ContainsKey(idx);
    }

    private void OnAddDropObject(DropObject dropObject)
    {
        if (ChangeDropObjects != null)
            ChangeDropObjects();
    }

    private void OnRemoveDropObject(DropObject dropObject)
    {
        if (ChangeDropObjects != null)
            ChangeDropObjects();
    }

    public DropObject[] GetDropObjects()
    {
        return dropObjects;
    }

    /// <summary>
    /// True when a drop object marked as a target covers the cell. Invalid cells give false.
    /// </summary>
    public bool CanAttackObjectInCell(IgCoord cell)
    {
        if (!cell.isValid)
            return false;
        foreach (var o in dropObjects)
        {
            if (o.desc.isTarget && o.OccupyCell(cell))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Dead units touch nothing. Only active objects on the cell that either target or are removed
    /// by the unit's side are returned.
    /// </summary>
    public DropObject[] CheckDropObjectContact(IgUnit unit, IgCoord unitCell)
    {
        DropObject[] objects = new DropObject[0];

        if (unit.alive)
        {
            foreach (DropObject obj in dropObjects)
            {
                if (obj.OccupyCell(unitCell) && obj.activated)
                {
                    if (obj.desc.IsTargetSide(unit.side) || obj.desc.IsRemoveSide(unit.side))
                        IgUtils.ArrayAppend(ref objects, obj);
                }
            }
        }
        return objects;
    }

    public IgUnit[] CheckDropObjectContact(DropObject obj)
    {
        IgUnit[] units = new IgUnit[0];
        foreach (IgUnit unit in IgUnit.units)
        {
            if (unit.alive && obj.OccupyCell(unit.coord))
            {
                if (obj.desc.IsTargetSide(unit.side) || obj.desc.IsRemoveSide(unit.side))
                    IgUtils.ArrayAppend(ref units, unit);
            }
        }
        return units;
    }

    /// <summary>
    /// A unit whose side removes the object clears it and returns false. checkedDropObject keeps
    /// the same object from firing again while the unit stays on it. Bonuses also check ally or
    /// enemy, usefulness, immunity and deny rules. The result is true whenever the object has an
    /// onEnter skill, used or not, and false only without one.
    /// </summary>
    public bool ProcessDropObjectContact(DropObject obj, IgUnit unit, bool useCombatQueue = false)
    {
        if (obj == null || unit == null || !obj.activated)
            return false;

        if (obj.desc.IsRemoveSide(unit.side))
        {
            RemoveDropObject(obj, false);
            obj.processed = true;
            return false;
        }

        IgSkill skill = obj.skill.dropObject.onEnter;

        if (unit.checkedDropObject == obj)
            return false;

        if (skill != null && !skill.destroyParent)
            unit.checkedDropObject = obj;

        if (skill != null)
        {
            if (!skill.raw.singleton || !CheckSkillEffect(unit, skill.raw))
            {
                if (skill.raw.bonus != IgDatabase.Skill.BonusType.NONE)
                {
                    if (unit.side == IgUnit.Side.Team1)
                    {
                        if (IgGuideDialog.NeedShowPickupBonusDialog(skill))
                        {
                            IgGuideDialog.ShowPickupBonusDialog(skill);
                        }
                    }
                    else
                    {
                        if (IgGuideDialog.NeedShowDestroyBonusDialog())
                        {
                            IgGuideDialog.ShowDestroyBonusDialog(skill);
                        }
                    }

                }

                if (skill.IsTargetSide(unit.side))
                {
                    bool valid = true;

                    if (valid && (skill.raw.bonus != IgDatabase.Skill.BonusType.NONE))
                    {
                        if (skill.useOnAlly && !skill.owner.IsAlly(unit))
                            valid = false;
                        else if (skill.useOnEnemy && !skill.owner.IsEnemy(unit))
                            valid = false;
                        else if (skill.raw.check_useless && PositiveSkillIsUseless(skill, unit))
                            valid = false;
                        else if (unit.isImmune(skill))
                            valid = false;
                        else if (unit.isOtherSkillsDeny(skill))
                            valid = false;
                    }

                    bool used = false;
                    if (valid)
                    {
                        if (UseSkillDropObject(skill, unit, false, useCombatQueue))
                        {
                            ProcessDropObjectEffects(obj);
                            obj.processed = true;

                            used = true;
                        }
                    }

                    SendBonusStatistics(skill, used);

                    if (used)
                    {
                        return true;
                    }
                }
            }

            // Objects that destroy themselves on trigger go away even when the skill was refused,
            // for example an enemy stepping on a bonus.
            if (skill.destroyParent)
            {
                RemoveDropObject(obj, false);
                obj.processed = true;
            }

            return true;
        }
        unit.checkedDropObject = null;
        return false;
    }

    /// <summary>
    /// Treats the first bonus on the cell as lost and removes it when it destroys itself on
    /// trigger. Other bonuses on the cell are left alone.
    /// </summary>
    public void RemoveBonusAtCell(IgCoord coord)
    {
        foreach (DropObject obj in dropObjects)
        {
            if (!obj.OccupyCell(coord))
                continue;
            if (!obj.isBonus)
                continue;
            IgSkill skill = obj.skill.dropObject.onEnter;
            SendBonusStatistics(skill, false);

            if (skill.destroyParent)
            {
                RemoveDropObject(obj, false);
            }
            break;
        }
    }

    /// <summary>
    /// Logged only inside a mission, with the action as used or loosed.
    /// </summary>
    private static void SendBonusStatistics(IgSkill skill, bool used)
    {
        if (IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission != null)
            IgStatistics.Event("Bonus",
                "id", skill.id,
                "act", used ? "used" : "loosed",
                "mission", IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.ident,
                "mission_uuid", IgGame.GameUUID()
            );
    }

    /// <summary>
    /// Fires the onEnter skill on the given cells as a multi-cell cast, then runs the object's
    /// after-effects and marks it processed. It returns false for inactive objects or those without
    /// onEnter.
    /// </summary>
    public bool ProcessDropObjectOnCells(DropObject obj, IgCoord[] cells, int wave)
    {
        if (obj.skill == null || !obj.activated || obj.skill.dropObject == null || obj.skill.dropObject.onEnter == null)
            return false;

        UseSkill(obj.skill.dropObject.onEnter, cells, wave);
        ProcessDropObjectEffects(obj);
        obj.processed = true;
        return true;
    }

    /// <summary>
    /// For objects that destroy themselves, finishing the owning effect removes the object through
    /// OnRemoveSkillEffect. Without an owning effect the object is removed directly. Either way it
    /// counts as used, so no removal effect plays.
    /// </summary>
    public void ProcessDropObjectEffects(DropObject obj)
    {
        if (!obj.activated)
            return;
        IgSkill skill = obj.skill.dropObject.onEnter;
        if (skill == null)
            return;

        // remove skill effect
        if (skill.destroyParent)
        {
            SkillEffect se = Array.Find(skillEffects, x => x.dropObject == obj);
            if (se != null)
            {
                OnRemoveSkillEffect(se);

                foreach (var kv in skillEffectsPerUnit)
                    kv.Value.Remove(se);

                IgUtils.ArrayRemove(ref skillEffects, se);
            }
            else
            {
                RemoveDropObject(obj, true);
            }
        }

        PlayOnAttackEffect(skill, obj.position, obj.angle);

        if (skill.owner != null)
        {
            IgAiTaskDoDamage t = skill.owner.taskQueue.FindByType<IgAiTaskDoDamage>();
            if (t != null)
            {
                t.PlaySkillEffects();
            }
        }
    }

    /// <summary>
    /// The angle in degrees becomes the direction (sin, 0, cos), so 90 faces along +x. The effect
    /// plays from the skill owner, or from this combat object for ownerless skills.
    /// </summary>
    private void PlayOnAttackEffect(IgSkill skill, Vector3 pos, float angle)
    {
        if (!string.IsNullOrEmpty(skill.onAttackEffect))
        {
            MonoBehaviour source;
            if (skill.owner != null)
                source = skill.owner;
            else
                source = this;
            IgUtils.PlayParticleEffect(source, "Prefabs/FX/" + skill.onAttackEffect, "OnAttackEffect_" + skill.onAttackEffect, pos, new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad), 0, Mathf.Cos(angle * Mathf.Deg2Rad)));
        }
    }

    /// <summary>
    /// First drop object covering the grid cell. A negative index gives null.
    /// </summary>
    public DropObject GetDropObjectAtCell(int cellIdx)
    {
        if (cellIdx >= 0)
        {
            IgCoord cell = IgSingletonMonoBehaviour<IgGrid>.i[cellIdx].coord;
            for (int i = 0; i < dropObjects.Length; ++i)
            {
                var obj = dropObjects[i];
                if (obj.OccupyCell(cell))
                    return obj;
            }
        }
        return null;
    }

    /// <summary>
    /// Nearest drop object whose model collider the ray hits.
    /// </summary>
    public DropObject TraceDropObject(Ray ray)
    {
        DropObject hitDropObject = null;
        float minDist = float.PositiveInfinity;
        foreach (DropObject obj in dropObjects)
        {
            RaycastHit hitInfo;
            if (obj.model != null)
                if (obj.model.collider)
                    if (obj.model.collider.Raycast(ray, out hitInfo, float.PositiveInfinity))
                        if (IgMath.UpdateMin(ref minDist, hitInfo.distance))
                            hitDropObject = obj;
        }
        return hitDropObject;
    }

    public int[] GetBlockedWalkableNodes()
    {
        Dictionary<int, int>.KeyCollection keyCol = blockedWalkableNodes.Keys;
        int[] ret = new int[keyCol.Count];
        keyCol.CopyTo(ret, 0);
        return ret;
    }

    public bool IsBlockedFenceWalkableNodes(int nodeId)
    {
        return blockedFenceWalkableNodes.ContainsKey(nodeId);
    }

    public int[] GetDisabledWalkableNodes()
    {
        Dictionary<int, int>.KeyCollection keyCol = disabledWalkableNodes.Keys;
        int[] ret = new int[keyCol.Count];
        keyCol.CopyTo(ret, 0);
        return ret;
    }

    public bool IsDisabledWalkableNode(int nodeId)
    {
        return disabledWalkableNodes.ContainsKey(nodeId);
    }

    public bool TryUseSkill(IgSkill skill, IgUnit targetUnit)
    {
        return TryUseSkill(skill, targetUnit, IgCoord.invalid);
    }

    public bool TryUseSkill(IgSkill skill, IgCoord targetCoord)
    {
        return TryUseSkill(skill, null, targetCoord);
    }

    public bool TryUseSkill(IgSkill skill, IgUnit targetUnit, IgCoord targetCoord)
    {
        return UseSkill(skill, targetUnit, targetCoord, false);
    }

    public bool TryUseItem(IgUnit user, IgSkill itemSkill, string itemId)
    {
        if (IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(itemId) <= 0)
            return false;

        if (!UseSkill(itemSkill, user, false))
            return false;

        IgSingletonClassic<IgPlayerProfile>.instance.SpentShopItem(itemId, 1);
        user.Modified();

        IgGameEvent.Fire(new IgGameEvent.ItemUse()
        {
            item = itemSkill,
            owner = user,
            target = user
        });

        return true;
    }

    public bool TryFollowPath(IgUnit unit, PathDetails pathDetails)
    {
        FollowPath(unit, pathDetails, false, false);
        return true;
    }

    /// <summary>
    /// Clears the details first and fails for a null or stationary unit. When no path is found, or
    /// no target was given, it falls back to a one-node path at the unit, so both step counts come
    /// out 0. It fails only if the unit is off the graph.
    /// </summary>
    public bool BuildPath(IgUnit unit, int targetCellIndex, PathDetails pathDetails)
    {
        pathDetails.Clear();

        if (unit == null || unit.isStationary)
            return false;

        IgGraph graph = IgSingletonMonoBehaviour<IgGame>.instance.graph;
        IgGrid grid = IgSingletonMonoBehaviour<IgGame>.instance.grid;

        int[] path = new int[0];
        bool success = false;
        if (targetCellIndex != -1)
            success = graph.FindPath(unit.position, grid.CalcCellCenterByIndex(targetCellIndex), out path);

        if (!success)
        {
            int nodeIndex = graph.FindNodeIndexAt(unit.position);
            if (nodeIndex != -1)
                path = new int[] { nodeIndex };
            else
                return false;
        }

        pathDetails.unit = unit;
        pathDetails.path = path;
        pathDetails.stepsToDropObject = CheckPathDropObjects(unit, path);
        pathDetails.stepsAvailable = CalcMaxPathSteps(unit, path);

        return true;
    }

    /// <summary>
    /// By default it returns the first step index, from 1 up, whose cell holds a harmful object, or
    /// path.Length when there is none. Five nodes with an object on path[3] give 3. With nonunit,
    /// any cell holding drop objects stops the walk. The exception is a harmful object under a
    /// standing unit: then it walks on and returns at the next cell free of units or holding
    /// objects.
    /// </summary>
    public int CheckPathDropObjects(IgUnit unit, int[] path, bool nonunit = false)
    {
        int max = path.Length;
        if (nonunit)
        {
            int needBlockStep = -1;
            for (int i = 1; i < path.Length; i++)
            {
                IgCoord coord = IgSingletonMonoBehaviour<IgGame>.instance.graph[path[i]].coord;
                DropObject[] objects = Array.FindAll<DropObject>(dropObjects, obj => obj.OccupyCell(coord));
                if (objects == null || objects.Length == 0)
                {
                    if (needBlockStep != -1 && IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(coord) == null)
                        return i;
                }
                else
                {
                    for (int j = 0; j < objects.Length; j++)
                    {
                        if (!CheckDropObjectAffect(unit, objects[j]))
                            continue;

                        if (IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(coord) != null)
                        {
                            needBlockStep = i;
                            break;
                        }

                        return i;
                    }

                    if (needBlockStep < i)
                        return i;
                }
            }
        }
        else
        {
            foreach (DropObject obj in dropObjects)
            {
                if (!CheckDropObjectAffect(unit, obj))
                    continue;

                for (int i = 1; i < max; i++)
                {
                    if (obj.OccupyCell(IgSingletonMonoBehaviour<IgGame>.instance.graph[path[i]].coord))
                    {
                        max = Mathf.Min(max, i);
                        break;
                    }
                }
            }
        }

        return max;
    }

    /// <summary>
    /// Harmful means active, flagged to damage enemies and with an onEnter skill that targets the
    /// unit's side.
    /// </summary>
    public bool CheckDropObjectAffect(IgUnit unit, DropObject obj)
    {
        return unit != null && obj != null && obj.skill != null && obj.skill.dropObject != null && obj.damageEnemy && obj.activated
               && obj.skill.dropObject.onEnter != null && obj.skill.dropObject.onEnter.IsTargetSide(unit.side);
    }

    /// <summary>
    /// First object on the coord that counts for placement. Objects flagged noPlace are ignored.
    /// </summary>
    public DropObject FindDropObjectAt(IgCoord coord)
    {
        return Array.Find(dropObjects, e => e.OccupyCell(coord) && !e.skill.dropObject.noPlace);
    }

    /// <summary>
    /// The attacked unit fires back at its attacker, so the arguments to CheckReturnFire are
    /// reversed here. The task goes on the attacker's queue. When return fire is not possible, a
    /// ReturnFire event with the default mode is still fired.
    /// </summary>
    public void OnAttackFinished(IgUnit attacker, IgUnit attackee)
    {
        if (attackee != null && IsEnemy(attackee))
        {
            if (CheckReturnFire(attackee, attacker))
            {
                if (!IsDemoMode(attackee)) // no return fire!
                    attacker.taskQueue.AddTask(new IgAiTaskReturnFire(attacker, attackee));
                else
                    IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(attackee, new IgLocString(new IgLocalizationTag("Demo mode!\nNo return fire!")));
            }
            else
                IgGameEvent.Fire(new IgGameEvent.ReturnFire() { unit = attackee, target = attacker });
        }
    }

    /// <summary>
    /// The first parameter is the unit that would fire back. Its special return fire skill is used,
    /// or its primary. An AP shortfall alone still passes when an extra return fire charge exists.
    /// Any panic effect on the unit blocks it.
    /// </summary>
    public bool CheckReturnFire(IgUnit attacker, IgUnit attackee)
    {
        if (!returnFireEnabled || IgTutorialHacks.blockReturnFire)
            return false;

        if (attacker.dead || attackee.dead || attacker.parms.raw.no_return_fire || attacker == attackee)
            return false;

        IgSkill returnSkill = attacker.parms.special_rf != null ? attacker.parms.special_rf : attacker.parms.primary;
        if (returnSkill == null)
            return false;

        if (!returnSkill.useOnEnemy || returnSkill.parent != null)
            return false;

        if (returnSkill.isBlocked)
            return false;

        IgCoord targetCell = returnSkill.zone == IgSkill.Zone.Custom_Single ? attackee.coord : IgCoord.invalid;
        CantUseSkill canUseSkill = CanUseSkill(returnSkill, attackee, targetCell);
        if (canUseSkill != 0)
        {
            if (canUseSkill != CantUseSkill.NotEnoughAP)
                return false;

            bool major;
            if (!returnSkill.owner.CheckAdditionalReturnFire(out major))
                return false;
        }

        return !CheckSkillEffect(attacker, e => e.skill.isPanic);
    }

    /// <summary>
    /// Non-AI units always pass. AI units need both units known to the AI and the other within
    /// sight range.
    /// </summary>
    public bool CheckAiVisibility(IgUnit aiUnit, IgUnit otherUnit)
    {
        if (!IsAi(aiUnit))
            return true;

        var ai1 = IgSingletonMonoBehaviour<IgAi>.i.GetUnitByIgUnit(aiUnit);
        var ai2 = IgSingletonMonoBehaviour<IgAi>.i.GetUnitByIgUnit(otherUnit);

        return ai1 != null && ai2 != null && ai1.CheckInVisibilityRange(ai2);
    }

    /// <summary>
    /// Recreates models and refills the counting tables from the saved node arrays before
    /// refreshing the graphs, so the graphs see the restored blocking. It then rebuilds the
    /// per-unit effect index and all fading.
    /// </summary>
    private void OnDeserialized()
    {
        for (int i = 0; i < dropObjects.Length; i++)
        {
            DropObject obj = dropObjects[i];
            obj.CreateDropModel(true);
            if (obj.blockedWalkable != null)
                AddBlockedNodes(blockedWalkableNodes, obj.blockedWalkable);
            if (obj.blockedFenceWalkable != null)
                AddBlockedNodes(blockedFenceWalkableNodes, obj.blockedFenceWalkable);
            if (obj.blockedVisibility != null)
            {
                AddBlockedNodes(blockedVisibilityNodes, obj.blockedVisibility);

                if (obj.blockAIVisibility)
                    AddBlockedNodes(blockedAIVisibilityNodes, obj.blockedVisibility);
            }
        }

        IgSingletonMonoBehaviour<IgGame>.instance.OnUpdateFences();
        IgSingletonMonoBehaviour<IgGame>.instance.UpdateMovementGraph();
        IgSingletonMonoBehaviour<IgGame>.instance.UpdateVisibilityGraph();

        foreach (SkillEffect effect in skillEffects)
        {
            foreach (IgUnit effectTarget in effect.targets)
            {
                List<SkillEffect> effects;
                if (!skillEffectsPerUnit.TryGetValue(effectTarget, out effects))
                    skillEffectsPerUnit.Add(effectTarget, effects = new List<SkillEffect>());
                effects.Add(effect);
            }
        }

        UpdateFading(null);
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    /// <summary>
    /// Idle only when no coroutine is intercepted and the task queue is empty.
    /// </summary>
    public bool IsIdle()
    {
        return !runningCoroutineIntercept && taskQueue.IsEmpty;
    }

    /// <summary>
    /// Nodes a unit can reach while still able to attack, using current AP or, with maxap, full AP.
    /// The start node is exempt from locking so the search can leave it. An empty set comes back
    /// without a primary skill, while it is on cooldown, or when AP is short.
    /// </summary>
    public IgIntSet getPossibleAttackNodes(IgUnit unit, bool maxap)
    {
        IgIntSet set = new IgIntSet();

        IgSkill skill = unit.parms.primary;
        if (skill == null)
            return set;

        if (IsSkillInCooldown(skill))
            return set;

        if ((maxap ? unit.maxAp : unit.ap) < skill.actualUseCost)
            return set;

        IgGraph graph = IgSingletonMonoBehaviour<IgGame>.instance.graph;
        int startIndex = graph.FindNodeIndexAt(unit.coord);
        set = graph.FindReachableNodes(unit.coord, maxap ? unit.maxAvailableStepsForAttack : unit.availableStepsForAttack, delegate (int id)
        {
            return id != startIndex && graph.GetNodeLockDelegate()(id);
        });
        return set;
    }

    /// <summary>
    /// A movement change on the selected ally or target triggers a refresh with amount 0.
    /// </summary>
    public void OnGameEvent(IgGameEvent.SkillEffect ev)
    {
        if (ev.skill.moveChange != 0)
            if (ev.unit == activeAlly || ev.unit == targetEnemy)
                if (!ev.skill.IsAmmunitionEffect())
                    SendChangeUnitPointsEvent(ev.unit, 0, IgUnit.ChangePoints.Update);
    }

    /// <summary>
    /// Demo mode only affects units the player controls in the current turn.
    /// </summary>
    private bool IsDemoMode(IgUnit unit)
    {
        return demoMode && IsControledByPlayer(unit);
    }

    /// <summary>
    /// Checks only that both nodes exist and that the neighbour is not locked. Adjacency is not
    /// tested.
    /// </summary>
    private bool IsNeighbourNodeReachable(IgCoord center, IgCoord coord)
    {
        int centerIdx = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(center);
        if (centerIdx == -1)
            return false;
        int nodeIdx = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(coord);
        if (nodeIdx == -1)
            return false;
        if (IgSingletonMonoBehaviour<IgGame>.i.graph.IsNodeLocked(nodeIdx))
            return false;
        return true;
    }

    public IgCoord[] CloseAttackCells(IgCoord center)
    {
        return CloseAttackCells(center, true);
    }

    /// <summary>
    /// With insmoke, visibility locks are ignored. Movement is locked by the currently blocked
    /// movement nodes. The four side neighbours, plus diagonals when special, are kept if they are
    /// on the grid, unlocked and visible from the centre.
    /// </summary>
    public IgCoord[] CloseAttackCells(IgCoord center, bool insmoke, bool special = false)
    {
        var l = IgSingletonMonoBehaviour<IgGame>.instance.visibility.GetNodeLockDelegate();
        using (var _rn1 = new IgGraph.ReplaceNodeLockDelegate(
            IgSingletonMonoBehaviour<IgGame>.i.visibility, id => !insmoke && l(id)
        ))
        {
            var blockedNodes = IgSingletonMonoBehaviour<IgGame>.i.MakeBlockedMovementNodes(false);
            using (var _rn2 = new IgGraph.ReplaceNodeLockDelegate(
                IgSingletonMonoBehaviour<IgGame>.i.graph, id => blockedNodes.Contains(id)
            ))
            {
                IgCoord[] closeCells;
                if (special)
                {
                    closeCells = new IgCoord[]{
                    center.north, center.west, center.south, center.east,
                    center.northEast, center.northWest, center.southEast, center.southWest
                    };
                }
                else
                {
                    closeCells = new IgCoord[]{
                    center.north, center.west, center.south, center.east
                    };
                }
                for (int i = 0; i < closeCells.Length; i++)
                {
                    IgCoord c = closeCells[i];
                    if (IgSingletonMonoBehaviour<IgGame>.i.grid.FindCellIndexById(c.id) != -1)
                        if (IsNeighbourNodeReachable(center, c))
                            if (CheckVisibility(center, c))
                                continue;
                    closeCells[i] = IgCoord.invalid;
                }
                IgUtils.ArrayRemoveIf(ref closeCells, i => !i.isValid);
                return closeCells;
            }
        }
    }

    public void SendChangeUnitPointsEvent(IgUnit unit, int amount, IgUnit.ChangePoints type)
    {
        if (ChangeUnitPointsEvent == null)
            return;
        ChangeUnitPointsEvent(unit, amount, type);
    }

    public override void OnDestroy()
    {
        IgGameEvent.RmHandler(OnDispatchGameEvent);
        base.OnDestroy();
    }

    public bool AllyHaveActionPoints()
    {
        foreach (IgUnit unit in IgUnit.FindPlayableUnits(this.side))
        {
            if (unit.CanAct())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Steps the combat task queue with the frame time, then advances drop object fading.
    /// </summary>
    void Update()
    {
        taskQueue.Update(Time.deltaTime);
        ProcessFadingDropObjects();
    }

    /// <summary>
    /// Keeps, in place and in order, objects whose fade is still running. Finished ones lose their
    /// fader, so UpdateDropObjectsFading can create a new one later.
    /// </summary>
    private void ProcessFadingDropObjects()
    {
        if (fadingDropObjects == null)
            return;

        int count = 0;
        for (int i = 0; i < fadingDropObjects.Length; ++i)
        {
            DropObject o = fadingDropObjects[i];

            if (o.fading != null && o.fading.Process())
            {
                fadingDropObjects[count++] = o;
            }
            else
            {
                o.fading = null;
            }
        }
        if (count < fadingDropObjects.Length)
            Array.Resize(ref fadingDropObjects, count);
    }

    public void OnGameEvent(IgGameEvent.UnitInCell e)
    {
        UpdateFading(new IgCoord[] { e.newCell, e.prevCell });
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    public void OnGameEvent(IgGameEvent.StartTurn e)
    {
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    /// <summary>
    /// A null cell list refreshes every unit and object.
    /// </summary>
    public void UpdateFading(IgCoord[] cells)
    {
        UpdateResurrectUnits(cells);
        UpdateDropObjectsFading(cells);
    }

    /// <summary>
    /// Resurrectable bodies are drawn at 0.3 when a corpse-hiding object, a fade cell or another
    /// unit shares their cell, and at 1 otherwise. Units that may resurrect but not now go to 0.
    /// The delay scales with run speed: runSpeed 2 gives 0.15 seconds.
    /// </summary>
    private void UpdateResurrectUnits(IgCoord[] cells)
    {
        float delay = 0.3f / IgSingletonClassic<IgGameOptions>.instance.runSpeed;
        foreach (IgUnit i in IgUnit.units)
        {
            if (!i.canResurrect)
                continue;

            if (cells != null && !IgUtils.ArrayContains(cells, i.coord))
                continue;

            float a = 0;
            if (i.canResurrectNow)
            {
                DropObject o = Array.Find(dropObjects, e => e.OccupyCell(i.coord) && !e.skill.dropObject.notHideCorpse);
                bool fade = IsFadeDeadBodiesCell(i.coord);
                a = o != null || fade || IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(i.coord) != null ? 0.3f : 1;
            }
            i.Fade(a, delay);
        }
    }

    /// <summary>
    /// Objects with the fade flag turn translucent while an occupant that is alive, or dead without
    /// pending resurrection, stands on any of their cells. Buried units do not count. A fader is
    /// created on first need and kept, so the object can fade back to 1.
    /// </summary>
    private void UpdateDropObjectsFading(IgCoord[] cells)
    {
        if (dropObjects == null)
            return;

        float delay = 0.3f / IgSingletonClassic<IgGameOptions>.instance.runSpeed;
        foreach (DropObject obj in dropObjects)
        {
            if (!obj.desc.raw.fade)
                continue;
            if (cells != null && !obj.OccupyOneOfCells(cells))
                continue;
            bool fade = false;
            foreach (IgCoord coord in obj.coords)
            {
                foreach (IgUnit i in IgUnit.units)
                {
                    if (!i.OccupyCell(coord))
                        continue;

                    if (!i.alive && i.canResurrectNow)
                        continue;

                    if (i.isBuried)
                        continue;

                    fade = true;
                    break;
                }
                if (fade)
                    break;
            }
            if (fade)
            {
                if (obj.fading == null)
                {
                    obj.fading = new IgFading(obj.model);
                    IgUtils.ArrayAppend(ref fadingDropObjects, obj);
                }
            }

            if (obj.fading != null)
                obj.fading.Fade(fade ? 0.3f : 1, delay);
        }
    }

    public bool IsFadeDeadBodiesCell(IgCoord cell)
    {
        return IgUtils.ArrayContains(fadeDeadBodiesCells, cell);
    }

    public void AddFadeDeadBodiesCell(IgCoord cell)
    {
        IgUtils.ArrayAppend(ref fadeDeadBodiesCells, cell);
        UpdateFading(new IgCoord[] { cell });
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    public void RemoveFadeDeadBodiesCell(IgCoord cell)
    {
        IgUtils.ArrayRemove(ref fadeDeadBodiesCells, cell);
        UpdateFading(new IgCoord[] { cell });
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    /// <summary>
    /// Closer cells win, and equal distances fall back to the smaller direction angle.
    /// </summary>
    private class CellPriority
    {
        public IgCoord coord;
        public int sqrDistance;
        public float angle;

        public bool IsBetter(CellPriority other)
        {
            if (other == null)
                return true;
            if (sqrDistance < other.sqrDistance)
                return true;
            if (sqrDistance > other.sqrDistance)
                return false;
            return angle < other.angle;
        }
    }

    /// <summary>
    /// Bodies that can rise on a free cell form selected. The others must move first. Cells of
    /// selected bodies, living Team1 units and living bosses are reserved. Each unit that must move
    /// takes the nearest reachable free cell, or else a cell held by a non-boss Team2 unit, which
    /// is killed and buried. With neither it is skipped. All chosen units rise with full health and
    /// AP, and the last one is selected if no living ally is selected.
    /// </summary>
    private void ResurrectAllUnits(IgSkill skill)
    {
        List<IgUnit> selected = new List<IgUnit>();
        List<IgUnit> onlyPhoenix = new List<IgUnit>();
        foreach (IgUnit unit in IgUnit.units)
        {
            if (!unit.canResurrectByPhoenix)
                continue;

            if (unit.canResurrectNow && IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(unit.coord) == null)
                selected.Add(unit);
            else
                onlyPhoenix.Add(unit);
        }

        // busyNodes only limits the reachability search. blockedNodes holds cells already claimed
        // and grows as each unit is placed.
        HashSet<int> busyNodes = IgSingletonMonoBehaviour<IgGame>.i.MakeBlockedMovementNodes(false);
        HashSet<int> blockedNodes = new HashSet<int>();
        foreach (IgUnit sel in selected)
        {
            IgSingletonMonoBehaviour<IgGame>.i.AddUnitToBlockedNodes(blockedNodes, sel);
        }

        foreach (IgUnit unit in IgUnit.units)
        {
            if (!unit.alive)
                continue;
            if (!unit.isBoss)
                if (unit.side != IgUnit.Side.Team1)
                    continue;
            IgSingletonMonoBehaviour<IgGame>.i.AddUnitToBlockedNodes(blockedNodes, unit);
        }

        foreach (IgUnit phoenix in onlyPhoenix)
        {
            IgIntSet set = IgSingletonMonoBehaviour<IgGame>.i.graph.FindReachableNodes(phoenix.coord, 10000, id => busyNodes.Contains(id));
            CellPriority bestEmpty = null;
            CellPriority bestEnemy = null;
            foreach (int curNode in set)
            {
                if (blockedNodes.Contains(curNode))
                    continue;
                IgCoord coord = IgSingletonMonoBehaviour<IgGame>.i.graph[curNode].coord;

                var newPriority = new CellPriority();
                newPriority.coord = coord;
                newPriority.sqrDistance = coord.IntDistanceSqr(phoenix.coord);
                newPriority.angle = coord.DirectionAngle(phoenix.coord);
                IgUnit unit = IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(coord);
                if (unit == null)
                {
                    if (newPriority.IsBetter(bestEmpty))
                        bestEmpty = newPriority;
                }
                else
                if (unit.side == IgUnit.Side.Team2 && newPriority.IsBetter(bestEnemy))
                {
                    bestEnemy = newPriority;
                }
            }
            if (bestEmpty != null)
            {
                phoenix.SetupPositionCoord(bestEmpty.coord);
            }
            else
            if (bestEnemy != null)
            {
                phoenix.SetupPositionCoord(bestEnemy.coord);
                IgUnit enemyUnit = IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell(bestEnemy.coord);
                enemyUnit.Kill(IgUnit.DieReason.Phoenix, true);
                enemyUnit.CreateBloodSpot(false);
                enemyUnit.BuryDeadBody(phoenix, true, false);
                enemyUnit.SetRenderableRecursively(false);
            }
            else
                continue;

            IgSingletonMonoBehaviour<IgGame>.i.AddUnitToBlockedNodes(blockedNodes, phoenix);

            phoenix.SetResurrectPriority(1);
            selected.Add(phoenix);
        }

        IgUnit activeAlly = null;
        foreach (IgUnit unit in selected)
        {
            unit.Resurrect(unit.maxHealth, unit.fullAp, true);
            if (!string.IsNullOrEmpty(skill.raw.use_effect_target))
                unit.AddSkillFX(skill, skill.raw.use_effect_target);
            activeAlly = unit;
        }

        SendSkillUseEvents(skill, selected.ToArray(), false);

        if (this.activeAlly == null || !this.activeAlly.alive)
        {
            if (activeAlly != null)
                IgSingletonMonoBehaviour<IgGame>.i.SelectAlly(activeAlly, true);
        }
    }

    /// <summary>
    /// Clears the phoenix mark on every unit, but only while some player team member is alive.
    /// </summary>
    public void ClearResurrectByPhoenix()
    {
        if (!playerTeam.Any(x => x.alive))
            return;

        foreach (var x in IgUnit.units)
            x.resurrectByPhoenix = false;
    }
}

/*
 * Marks a spawn point in the scene and packs its inspector settings, transform pose and identifier
 * into a SpawnParameters snapshot through GetSpawnParameters. Each enabled instance is kept in a
 * static set that GetAllInstances returns as an array. Player spawns also share a static
 * three-entry array: Awake calls UpdatePlayerSlots, which compacts that array and then passes this
 * spawn to IgUtils.ArrayAppendUnique or ArrayRemove, and slot reports the spawn's resulting index.
 * The uuid property reads the id from a UniqueIdentifier component and caches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using LORROTEC.FendeTia.Ai.Units;
using Behaviours = LORROTEC.FendeTia.Ai.Units.Behaviours;

[RequireComponent(typeof(StoreInformation))]
[ExecuteInEditMode]
[SaveGameSerialize]
public class IgSpawn : MonoBehaviour
{
    /// <summary>
    /// Snapshot of one spawn's settings. Its underscore-prefixed fields mirror the IgSpawn members
    /// of the same name.
    /// </summary>
    [System.Serializable]
    [SaveGameSerialize]
    public class SpawnParameters
    {
        [Serialize]
        public bool _player;
        [Serialize]
        public bool _auto;
        [Serialize]
        public bool _toTeam = true;
        [Serialize]
        public int _slot;
        [Serialize]
        public string _statId;
        [Serialize]
        public string[] _statIdVariants = new string[] { };
        [Serialize]
        public IgMissionDifficulty _difficulty;
        [Serialize]
        public bool _dropChest = true;
        [Serialize]
        public bool _canIgnoreDropObjects;
        [Serialize]
        public string _uuid;
        [Serialize]
        public Behaviours.BehaviourType _behaviourType;
        [Serialize]
        public bool _dummyMode;
        [Serialize]
        public PerceptionState _perceptionState;
        [Serialize]
        public string _squad;
        [Serialize]
        public IgPatrolRoute _personalRoute;
        [Serialize]
        public IgDestinationPoints _destinationPoints;
        [Serialize]
        public float _angle;
        [Serialize]
        public Vector3 _position;
        [Serialize]
        public IgUnit.Side _side;
        [Serialize]
        public string _name;
        [Serialize]
        public bool _ignoreSpawnLimit;
        /// <summary> Not serialized </summary>
        [NonSerialized, Serialize, HideInInspector]
        public IgAutoSpawn parentAutoSpawn;
        /// <summary> Not serialized </summary>
        [NonSerialized, Serialize, HideInInspector] 
        public IgAutoSpawn.AutoSpawnParameters parentAutoSpawnParameters;

        /// <summary>
        /// Neither the copy constructor nor GetSpawnParameters assigns this field.
        /// </summary>
        [NonSerialized, HideInInspector, Serialize]
        public IgSpawn parentSpawn;
        [Serialize]
        public IgUnit.Class _priorityAttackClass = IgUnit.Class.Scout;
        /// <summary>
        /// The default of -1 matches the IgSpawn actionPriority default.
        /// </summary>
        [Serialize]
        public int _actionPriority = -1;

        public SpawnParameters() { }

        /// <summary>
        /// Copies every field except parentSpawn, which stays null. Reference-type fields such as
        /// the variants array, route and destination points are copied by reference, so both
        /// objects point to the same instances.
        /// </summary>
        public SpawnParameters(SpawnParameters cop)
        {
            _player = cop._player;
            _auto = cop._auto;
            _toTeam = cop._toTeam;
            _slot = cop._slot;
            _statId = cop._statId; /* Copy variants */ _statIdVariants = cop._statIdVariants;
            _difficulty = cop._difficulty;
            _dropChest = cop._dropChest;
            _canIgnoreDropObjects = cop._canIgnoreDropObjects;
            _uuid = cop._uuid;
            _behaviourType = cop._behaviourType;
            _dummyMode = cop._dummyMode;
            _perceptionState = cop._perceptionState;
            _squad = cop._squad;
            _personalRoute = cop._personalRoute;
            _destinationPoints = cop._destinationPoints;
            _angle = cop._angle;
            _position = cop._position;
            _side = cop._side;
            _name = cop._name;
            _ignoreSpawnLimit = cop._ignoreSpawnLimit;
            parentAutoSpawn = cop.parentAutoSpawn;
            parentAutoSpawnParameters = cop.parentAutoSpawnParameters;
            _priorityAttackClass = cop._priorityAttackClass;
            _actionPriority = cop._actionPriority;
        }
    }
    
    [Serialize] public  bool player = true;
    [Serialize] public  bool auto = true;
    [Serialize] public  bool toTeam = true;
    [Serialize] public string statId = "*";
    [Serialize]
    public bool ignoreSpawnLimit;
    [Serialize]
    public string[] ammunitions;
    [Serialize] public IgMissionDifficulty difficulty = IgMissionDifficultyLim.min;
    [Serialize] public bool dropChest = true;
    [Serialize]
    public string[] statIdVariants;
    [Serialize]
    public bool canIgnoreDropObjects;
    private string _uuid;

    [Serialize] public Behaviours.BehaviourType behaviourType;
    [Serialize] public bool dummyMode;
    [Serialize] public PerceptionState perceptionState;
    [Serialize] public string squad;
    [Serialize] public IgPatrolRoute personalRoute;
    [Serialize] public IgDestinationPoints destinationPoints;
    [Serialize] public IgUnit.Class priorityAttackClass = IgUnit.Class.Scout;
    [Serialize] public int actionPriority = -1;
    
    /// <summary>
    /// This array is shared by all spawns. An entry's index is the value that slot returns.
    /// </summary>
    [Serialize] private static IgSpawn[] playerSpawns = new IgSpawn[3];

    /// <summary>
    /// The class is marked ExecuteInEditMode, so this also runs in the editor. Non-player spawns
    /// never touch playerSpawns here.
    /// </summary>
    private void Awake()
    {
        if (player)
        {
            UpdatePlayerSlots();
        }
    }
    
    /// <summary>
    /// Holds spawns while they are enabled: OnEnable adds them and OnDisable removes them.
    /// </summary>
    [DoNotSerialize]
    private static readonly HashSet<IgSpawn> instances = new HashSet<IgSpawn>();

    private void OnEnable()
    {
        instances.Add(this);
    }

    private void OnDisable()
    {
        instances.Remove(this);
    }
    
    public static IgSpawn[] GetAllInstances()
    {
        // Returns a new array, so callers can iterate it even while spawns enable or disable.
        return instances.ToArray();
    }

    public SpawnParameters GetSpawnParameters()
    {
        SpawnParameters result = new SpawnParameters();
        result._player = player;
        result._auto = auto;
        result._toTeam = toTeam;
        result._slot = slot;
        result._statId = statId;
        result._statIdVariants = statIdVariants;
        // An unset difficulty of None is reported as the minimum difficulty instead.
        result._difficulty = difficulty == IgMissionDifficulty.None ? IgMissionDifficultyLim.min : difficulty;
        result._dropChest = dropChest;
        result._canIgnoreDropObjects = canIgnoreDropObjects;
        // This can be the empty-Guid string when the object has no UniqueIdentifier.
        result._uuid = uuid;
        result._behaviourType = behaviourType;
        result._dummyMode = dummyMode;
        result._perceptionState = perceptionState;
        result._squad = squad;
        result._personalRoute = personalRoute;
        result._destinationPoints = destinationPoints;
        result._angle = angle;
        result._position = position;
        result._side = side;
        result._name = gameObject.name;
        result._ignoreSpawnLimit = ignoreSpawnLimit;
        // Snapshots built here carry no auto-spawn parent.
        result.parentAutoSpawn = null;
        result.parentAutoSpawnParameters = null;
        result._priorityAttackClass = priorityAttackClass;
        result._actionPriority = actionPriority;

        return result;
    }
    
    public int slot
    {
        // Gives -1 for a non-player spawn, and also for a player spawn that is not in
        // playerSpawns, because IndexOf returns -1 when nothing matches.
        get { return player ?  Array.IndexOf(playerSpawns, this) : -1; }
    }

    [HideInInspector]
    public string uuid
    {
        get
        {
            // A found id is cached in _uuid. The empty-Guid fallback is not cached, so a
            // UniqueIdentifier added later is still picked up on the next read.
            if (string.IsNullOrEmpty(_uuid))
            {
                UniqueIdentifier uniqueIdentifier = GetComponent<UniqueIdentifier>();
                if (uniqueIdentifier != null)
                {
                    _uuid = uniqueIdentifier.Id;
                }
                else
                {
                    return Guid.Empty.ToString();
                }
            }
            return _uuid;
        }
    }
    
    public float angle
    {
        // Gives the yaw in degrees, as Unity reports it in the range 0 to 360.
        get { return this.transform.eulerAngles.y; }
    }

    public Vector3 position
    {
        get { return this.transform.position; }
    }

    [DoNotSerialize]
    public IgUnit.Side side
    {
        // The side depends only on the player flag: player spawns are Player, all others are
        // Enemy.
        get { return player ? IgUnit.Side.Player : IgUnit.Side.Enemy; }
    }

    // (indices = [0, 1, 2])
    public void UpdatePlayerSlots()
    {
        // Shifts non-null entries to the front in their original order, with j marking the next
        // free index. For example, [null, A, B]: at i=1, entries 0 and 1 swap to give [A, null, B]
        // and j becomes 1; at i=2, entries 1 and 2 swap to give [A, B, null].
        int i=0,j=0;
        for(; i<playerSpawns.Length; i++)
        {
            if( playerSpawns[i] != null)
            {
                if(i != j)
                {
                    IgUtils.Swap(ref playerSpawns[j], ref playerSpawns[i]);
                }

                j++;
            }
        }

        // A player spawn with toTeam cleared goes down the removal branch too, so clearing toTeam
        // and calling again takes the spawn out of playerSpawns.
        if (player && toTeam)
        {
            IgUtils.ArrayAppendUnique(ref playerSpawns, this);
        }
        else
        {
            IgUtils.ArrayRemove(ref playerSpawns, this);
        }
    }
}

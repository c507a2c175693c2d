/*
 * Runs enemy auto-spawn points. Each enabled component with automatic set joins a static registry
 * and holds spawn records (a template, delay, count and difficulty filter) plus a list of world
 * points. For a given turn, PrepareSpawnParameters gathers the due records of the registered
 * spawners into candidate parameters and filters them through IgCombat.SelectSpawnEnemies using a
 * cloned copy of the enemy limits. It then gives each candidate a grid cell from its spawner's
 * points and settles occupied, excluded or shared cells with UpdateSpawnParameters. SpawnCoroutine
 * then spawns the entries one by one, lowering record counts and the live enemy limits and nulling
 * each spawned entry. Start captures the base delays and counts, and SetBase restores them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.Xml.Serialization;

/// <summary>
/// Параметры точки автоматического спавна, представляет собой объект игрового мира
/// </summary>
[SaveGameSerialize]
[RequireComponent(typeof(StoreInformation))]
[ExecuteInEditMode]
public class IgAutoSpawn : MonoBehaviour {
    /// <summary>
    /// Параметры спавна
    /// </summary>
    [Serializable]
    [SaveGameSerialize]
    public class AutoSpawnParameters {
        /// <summary>
        /// Template for this record. Every candidate unit is created as new
        /// IgSpawn.SpawnParameters(spawnParameters), and per-unit fields are then set on that new
        /// object rather than on the template.
        /// </summary>
        [Serialize]
        public IgSpawn.SpawnParameters   spawnParameters     = new IgSpawn.SpawnParameters();

        /// <summary>
        /// Задержка спавна, по умолчанию = 1
        /// </summary>
        [Serialize]
        public int spawnDelay = 1;

        /// <summary>
        /// SaveBase stores spawnDelay here and SetBase copies it back. If SetBase runs before any
        /// SaveBase, spawnDelay is reset to the initializer value of 1.
        /// </summary>
        [Serialize]
        private int spawnDelayBase = 1;

        /// <summary>
        /// Кол-во спавнов, по умолчанию = 1
        /// </summary>
        [Serialize]
        public int spawnCount = 1;

        /// <summary>
        /// SaveBase stores spawnCount here and SetBase copies it back. SpawnCoroutine lowers
        /// spawnCount and nextSpawnTime may set it to zero, so this field is what restores the
        /// configured count.
        /// </summary>
        [Serialize]
        private int spawnCountBase = 1;

        /// <summary>
        /// Все очки действия юнита потратить сразу после его спавна,
        /// за исключением случая, когда юнит участвует в инициативе.
        /// </summary>
        [Serialize]
        public bool spentAllAP = false;

        /// <summary>
        /// When true, each unit of this record is counted only if spawnParameters._difficulty
        /// equals currentExclusiveDifficulty. isFinishedSpawn, nextSpawnTime and
        /// PrepareSpawnParameters all apply the same check.
        /// </summary>
        [Serialize]
        public bool exclusiveDifficulty = false;

        /// <summary>
        /// Restores the delay and count captured by the last SaveBase.
        /// </summary>
        public void SetBase() {
            spawnDelay = spawnDelayBase;
            spawnCount = spawnCountBase;
        }

        /// <summary>
        /// Captures the current delay and count as the values SetBase will restore. Start calls
        /// this for every record.
        /// </summary>
        public void SaveBase() {
            spawnDelayBase = spawnDelay;
            spawnCountBase = spawnCount;
        }
    }

    /// <summary>
    /// Spawn records of this point. The members below iterate it without a null check, so it is
    /// expected to be assigned.
    /// </summary>
    [Serialize]
    public AutoSpawnParameters[]   spawns;

    /// <summary>
    /// Sum of spawnCount over all records, counting difficulty-exclusive ones whatever the current
    /// difficulty. For example, counts 2, 0 and 3 give 5.
    /// </summary>
    public int enemySpawnCountSum {
        get {
            int ret = 0;
            foreach( var asp in spawns ) {
                ret += asp.spawnCount;
            }
            return ret;
        }
    }

    /// <summary>
    /// Turn compared against spawn delays in nextSpawnTime. Its default of -1 lets any delay of 0
    /// or more qualify.
    /// </summary>
    [Serialize]
    private int _turn = -1;

    /// <summary>
    /// World positions of the spawn cells, mapped to grid coordinates with grid.RemapToCoord where
    /// used. SortOrShuffle reorders this array in place, and PrepareSpawnParameters uses a clone of
    /// it, taking points from the end.
    /// </summary>
    [Serialize]
    [SerializeField]
    private Vector3[]   _points     = new Vector3[0];

    /// <summary>
    /// Сортировка юнитов по дистанции до позиции, самые далекие юниты могут спавнить в любой из ближайших точек спавна
    /// </summary>
    public enum SortParameters {
        /// <summary>
        /// Случайная сортировка
        /// </summary>
        RANDOM = 0,

        /// <summary>
        /// спавн близких юнитов(ближе к позиции) будет в первую очередь
        /// </summary>
        NEARTOFAR,

        /// <summary>
        /// Handled by Sort as descending Manhattan distance from the spawner, and by SortOrShuffle
        /// as the point order that puts the farthest points at the end of the array.
        /// </summary>
        FARTONEAR
    }

    /// <summary>
    /// Difficulty used by the exclusiveDifficulty filter. It equals the mission difficulty, except
    /// that the IgMissionDifficultyLim.min value is mapped to EASY.
    /// </summary>
    static private IgMissionDifficulty  currentExclusiveDifficulty {
        get {
            var diff = IgGame.instance.missionParams.difficulty;
            if( diff == IgMissionDifficultyLim.min ) { diff = IgMissionDifficulty.EASY; }
            return diff;
        }
    }
    
    /// <summary>
    /// True when every registered spawner reports isFinishedSpawn. It works on a snapshot of the
    /// registry, and an empty registry yields true.
    /// </summary>
    static public bool isFinishedSpawnAll {
        get {
            var assp = IgAutoSpawn.instances.ToArray();
            return assp.All( x => x.isFinishedSpawn );
        }
    }

    /// <summary>
    /// Builds one candidate per remaining unit that passes the difficulty filter. It returns true
    /// if there are none, or if SelectSpawnEnemies picks none under the current limits. The limits
    /// are cloned so this check does not use them up.
    /// </summary>
    public bool isFinishedSpawn {
        get {
            var diff = currentExclusiveDifficulty;

            var sparsl = new List<IgSpawn.SpawnParameters>();

            foreach( var asp in spawns ) {
                for( int i = 0; i < asp.spawnCount; ++i ) {
                    if( asp.exclusiveDifficulty && asp.spawnParameters._difficulty != diff ) {
                        continue;
                    }
                    sparsl.Add( new IgSpawn.SpawnParameters( asp.spawnParameters ) );
                }
            }

            if( sparsl.Count == 0 ) return true;

            var enemyLimits = IgGame.instance.enemyLimits.Clone() as int[];
            var ret = IgCombat.SelectSpawnEnemies( sparsl, (IgMissionDifficultyIndex)IgMissionDifficultyLim.max, enemyLimits, false );
            return ret.Count == 0;
        }
    }

    /// <summary>
    /// Smallest spawnDelay greater than _turn among records that still have selectable enemies, or
    /// -1 if there is none. With _turn 2 and delays 1, 4 and 3, it returns 3.
    /// </summary>
    public int nextSpawnTime {
        get {
            int ret = -1;
            var diff = currentExclusiveDifficulty;

            foreach( var asp in spawns ) {
                if( asp.spawnCount == 0 ) { continue; }

                List<IgSpawn.SpawnParameters> sparsl = new List<IgSpawn.SpawnParameters>();
                for( int i = 0; i < asp.spawnCount; ++i ) {
                    if( asp.exclusiveDifficulty && asp.spawnParameters._difficulty != diff ) {
                        continue;
                    }
                    var spars = new IgSpawn.SpawnParameters( asp.spawnParameters );
                    sparsl.Add( spars );
                }

                var enemyLimits = IgGame.instance.enemyLimits.Clone() as int[];
                var enemySel = IgCombat.SelectSpawnEnemies( sparsl, (IgMissionDifficultyIndex)IgMissionDifficulty.HARD, enemyLimits, false );
                // Side effect: a record for which no enemy can be selected has its spawnCount set
                // to zero. Later reads of this property, enemySpawnCountSum and
                // PrepareSpawnParameters then treat it as exhausted.
                if( enemySel.Count == 0 ) {
                    asp.spawnCount = 0;
                    continue;
                }

                {
                    int delay = asp.spawnDelay;
                    if( delay > _turn ) {
                        if( ret == -1 || delay < ret ) {
                            ret = delay;
                        }
                    }
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// Default colour is opaque magenta. This field is tagged both Serialize and DoNotSerialize.
    /// </summary>
    [Serialize]
    [DoNotSerialize]
    public Color dcolor = new Color32( 255, 0, 255, 255 );

    /// <summary>
    /// Указывает какой объект двери для спавна
    /// </summary>
    [Serialize]
    public IgDoor spawnDoorReference;

    /// <summary>
    /// Флаг автоматического добавления в массив и в мир
    /// </summary>
    [Serialize]
    public bool automatic   = true;

    /// <summary>
    /// Мешает сещению уже установленных точек при изменении позиции
    /// </summary>
    [HideInInspector]
    [DoNotSerialize]
    public bool blockMovingPoints;

    /// <summary>
    /// Static registry shared by all spawners. OnEnable and OnDisable change it only when automatic
    /// is true, and with ExecuteInEditMode those callbacks also run in the editor.
    /// </summary>
    [DoNotSerialize]
    static readonly HashSet<IgAutoSpawn> instances = new HashSet<IgAutoSpawn>();

    /// <summary>
    /// Returns the internal array itself, not a copy. Callers that use up points
    /// (PrepareSpawnParameters) clone it first.
    /// </summary>
    public Vector3[]    Points {
        get {
            return _points;
        }
    }

    /// <summary>
    /// Способ хитрой сортировки юнитов, внутренний параметр при использовании дополнительных алгоритмов
    /// </summary>
    [Serialize]
    [DoNotSerialize]
    public SortParameters   sort = SortParameters.RANDOM;

    /// <summary>
    /// Only automatic spawners join the registry, so non-automatic ones are reached only by passing
    /// them to the three-argument PrepareSpawnParameters.
    /// </summary>
    private void OnEnable() {
        if( automatic == false ) { return; }

        instances.Add( this );
    }

    /// <summary>
    /// Mirrors OnEnable. The automatic flag is read again at disable time.
    /// </summary>
    private void OnDisable() {
        if( automatic == false ) return;
                    
        instances.Remove( this );
    }

    /// <summary>
    /// Возвращает все экземпляры AutoSpawn на карте
    /// </summary>
    public static IgAutoSpawn[] GetAllInstances() {
        // Returns a snapshot, so callers may enable or disable spawners while iterating the
        // result.
        return instances.ToArray();
    }

    /// <summary>
    /// Orders the points by the sort mode, then captures each record's delay and count as its base.
    /// </summary>
    private void Start() {
        SortOrShuffle();

        // сохранение базовых параметров
        if( spawns != null && spawns.Length > 0 ) {
            for( int i = 0; i < spawns.Length; ++i ) {
                spawns[i].SaveBase();
            }
        }
    }

    /// <summary>
    /// Reorders the points again and resets every record to its saved base. It does nothing when
    /// there are no records.
    /// </summary>
    public void SetBase() {
        if( spawns == null || spawns.Length == 0 ) { return; }
        SortOrShuffle();
        for( int i = 0; i < spawns.Length; ++i ) {
            spawns[i].SetBase();
        }
    }

    /// <summary>
    /// Restores base parameters on every registered spawner. Non-automatic spawners are not in the
    /// registry and are skipped.
    /// </summary>
    public static void SetBaseParameters() {
        if( instances == null || instances.Count == 0 ) { return; }
        foreach( var aus in instances ) {
            aus.SetBase();
        }
    }

    /// <summary>
    /// Shuffles the points of every registered spawner, whatever its sort mode.
    /// </summary>
    public static void Shuffle() {
        foreach( var aus in instances ) {
            aus._points.ArrayShuffle();
        }
    }

    /// <summary>
    /// Uses no excluded cells and all registered spawners.
    /// </summary>
    static public PreparedSpawn[] PrepareSpawnParameters( int turn ) {
        return PrepareSpawnParameters( turn, null );
    }

    /// <summary>
    /// Uses all registered spawners.
    /// </summary>
    static public PreparedSpawn[] PrepareSpawnParameters( int turn, IgCoord[] excludes ) {
        return PrepareSpawnParameters( turn, excludes, instances );
    }

    /// <summary>
    /// Returns null when the game, grid or combat is not ready, or when no candidate is built.
    /// Otherwise it returns entries grouped by spawner, each with a chosen endPoint.
    /// </summary>
    static public PreparedSpawn[] PrepareSpawnParameters( int turn, IgCoord[] excludes, IEnumerable<IgAutoSpawn> autospawns ) {
        if( !IgGame.isInstantiated || IgGame.instance.grid == null ) return null;
        if( !IgCombat.isInstantiated ) { return null; }

        var diff = currentExclusiveDifficulty;

        var sparsl = new List<IgSpawn.SpawnParameters>();

        foreach( var aus in autospawns ) {
            // Inactive spawners and spawners without points add no candidates.
            if( aus == null || !aus.gameObject.IsActiveSafe() ) {
                continue;
            }
            var points = aus.Points;
            if( points == null || points.Length == 0 ) {
                continue;
            }

            foreach( var asp in aus.spawns ) {
                // Only records whose delay has been reached are used. At turn 3, a delay of 3 is
                // included and a delay of 4 is skipped.
                if( asp.spawnDelay > turn ) {
                    continue;
                }

                for( int i = 0; i < asp.spawnCount; ++i ) {
                    if( asp.exclusiveDifficulty && asp.spawnParameters._difficulty != diff ) {
                        continue;
                    }
                    // sparam
                    var spars = new IgSpawn.SpawnParameters( asp.spawnParameters );
                    // The back-references let SpawnCoroutine lower the record's count and let the
                    // placement code find the spawner's points and sort mode.
                    spars.parentAutoSpawn = aus;
                    spars.parentAutoSpawnParameters = asp;
                    spars._side = IgUnit.Side.Team2;
                    spars._name = aus.gameObject.name;
                    spars._angle = aus.gameObject.transform.eulerAngles.y;

                    sparsl.Add( spars );
                }
            }
        }

        if( sparsl == null || sparsl.Count == 0 ) { return null; }

        // выбираем кого можно спавнить
        var enemyLimits = IgGame.instance.enemyLimits.Clone() as int[];
        // The limits are cloned so choosing candidates does not use them up. The live counts drop
        // only in SpentEnemyCount, when a unit actually spawns.
        var selectedSparsList = IgCombat.SelectSpawnEnemies( sparsl, (IgMissionDifficultyIndex)IgMissionDifficultyLim.max, enemyLimits, false );
        if( selectedSparsList == null || sparsl.Count == 0 ) { return null; }

        // выборка точек
        var psps = new PreparedSpawn[selectedSparsList.Count];
        for( int i = 0; i < psps.Length; ++i ) {
            var spars = selectedSparsList[i];
            // _position is the spawner's own transform position. The target cell is stored
            // separately in endPoint below.
            spars._position = spars.parentAutoSpawn.gameObject.transform.position;
            psps[i] = new PreparedSpawn();
            psps[i].spars = spars;
        }

        // сортрировка по родителям
        IgUtils.ArrayClasser( psps, arg => arg.spars.parentAutoSpawn );

        // пронумеровать
        for( int i = 0; i < psps.Length; ++i ) {
            // sortIndex records the order after grouping. Sort falls back to it, which keeps
            // entries stable when cells tie or the mode is RANDOM.
            psps[i].sortIndex = i;
        }

        // случайное раскидывание спавнеров по выбранным точкам
        {
            // State for the current run of consecutive entries from one spawner: its cloned
            // points, how many points are still unused (all_i), and where the run begins
            // (start_i).
            IgAutoSpawn paspPrev    = null;
            Vector3[] allpoints     = null;
            int start_i             = 0;
            int all_i               = 0;

            for( int i = 0; i < psps.Length; ++i ) {

                // A new spawner starts here. The previous run is sorted by its spawner's mode
                // before the state resets for the new spawner.
                if( psps[i].spars.parentAutoSpawn != paspPrev ) {
                    if( paspPrev != null ) {
                        // sort
                        var startCoord = IgGame.instance.grid.RemapToCoord( paspPrev.gameObject.transform.position );
                        var comparer = new SortComparer( startCoord, paspPrev.sort );
                        Array.Sort( psps, start_i, i - start_i, comparer );
                    }

                    paspPrev    = psps[i].spars.parentAutoSpawn;
                    // Cloned so that using up points does not change the spawner's own order.
                    allpoints   = paspPrev.Points.ArrayClone();
                    all_i       = allpoints.Length;
                    start_i     = i;
                }

                if( all_i > 0 ) {
                    {
                        var good        = false;

                        var lastCoord   = IgCoord.invalid;

                        // Points are tried from the end of the clone backwards, skipping occupied
                        // or excluded cells. all_i is decremented even after a success, so the
                        // next unit starts one point earlier. With three points, unit A may take
                        // index 2 and unit B then checks index 1.
                        for( ; !good && all_i > 0; all_i-- ) {
                            var randomPoint = allpoints[all_i - 1];
                            lastCoord = IgGame.instance.grid.RemapToCoord( randomPoint );

                            var unit = IgGame.instance.FindUnitInCell( lastCoord );
                            if( unit != null ) {
                                continue;
                            }

                            if( excludes != null ) {
                                if( Array.FindIndex( excludes, delegate ( IgCoord obj ) { return obj == lastCoord; } ) != -1 ) {
                                    continue;
                                }
                            }
                        
                            good = true;
                        }

                        if( good ) {
                            psps[i].endPoint = lastCoord;
                        } else if( all_i == 0 ) {
                            // Every remaining point was rejected, so a random point of this
                            // spawner is used even if occupied. UpdateSpawnParameters relocates it
                            // afterwards.
                            psps[i].endPoint = IgGame.instance.grid.RemapToCoord( allpoints[(UnityEngine.Random.Range( 0, allpoints.Length ))] );
                        }
                    }
                } else {
                    // Once the clone is used up, later units of the same spawner get random points
                    // from it.
                    psps[i].endPoint = IgGame.instance.grid.RemapToCoord( allpoints[(UnityEngine.Random.Range( 0, allpoints.Length ))] );
                }
            }

            // Sorts the last run, which the loop above never closes.
            if( paspPrev != null ) {
                var startCoord = IgGame.instance.grid.RemapToCoord( paspPrev.gameObject.transform.position );
                var comparer = new SortComparer( startCoord, paspPrev.sort );
                Array.Sort( psps, start_i, psps.Length - start_i, comparer );
            }
        }

        // Moves entries off occupied, excluded or invalid cells.
        UpdateSpawnParameters( ref psps, excludes );

        return psps;
    }

    /// <summary>
    /// Comparer for one spawner's run. For non-random modes, equal endPoints are ordered by
    /// sortIndex. NEARTOFAR orders by rising Manhattan distance from s: with s at (0,0), (1,2) at
    /// distance 3 comes before (4,0) at distance 4. FARTONEAR reverses that order.
    /// </summary>
    static public int Sort( PreparedSpawn x, PreparedSpawn y, IgCoord s, SortParameters _sort ) {
        if( x.endPoint == y.endPoint && _sort != SortParameters.RANDOM ) {
            // чтобы после сортировки не гоняло спавнеры по площадке
            return x.sortIndex - y.sortIndex;
        }

        switch( _sort ) {
            case SortParameters.NEARTOFAR: return IgCoord.ManhattanDistance( s, x.endPoint ) - IgCoord.ManhattanDistance( s, y.endPoint );
            case SortParameters.FARTONEAR: return -(IgCoord.ManhattanDistance( s, x.endPoint ) - IgCoord.ManhattanDistance( s, y.endPoint ));
            // RANDOM keeps the numbering given before sorting; the randomness comes from the
            // shuffled points and random point choice.
            default: return x.sortIndex - y.sortIndex;
        }
    }

    /// <summary>
    /// Holds the spawner's start cell and sort mode so Array.Sort can apply Sort to a slice of the
    /// array.
    /// </summary>
    private class SortComparer : IComparer<PreparedSpawn> {
        private IgCoord _s;
        private SortParameters _sort;

        public SortComparer( IgCoord s, SortParameters sort ) {
            this._s = s;
            this._sort = sort;
        }

        public int Compare( PreparedSpawn x, PreparedSpawn y ) {
            return Sort( x, y, _s, _sort );
        }
    }

    /// <summary>
    /// Готовый спавн актора, точка спавна и спавн актора, точные
    /// параметры готовиться в IgAutoSpawn.PrepareSpawnParameter
    /// </summary>
    [SaveGameSerialize]
    public class PreparedSpawn {

        [Serialize]
        public IgSpawn.SpawnParameters spars;
        
        [Serialize]
        public IgCoord endPoint;

        /// <summary>
        /// Not serialized. It is rebuilt by the numbering passes in PrepareSpawnParameters and
        /// UpdateSpawnParameters.
        /// </summary>
        [DoNotSerialize]
        public int sortIndex;
    }

    /// <summary>
    /// For each cell used by more than one entry, moves every other entry sharing it to the nearest
    /// unlocked node. That node must be unused by the array and one of entry i's spawner points.
    /// Returns true if any entry moved.
    /// </summary>
    static public bool UpdateSpawnParametersDublicate( ref PreparedSpawn[] psps ) {
        if( psps == null || psps.Length == 0 ) { return false; }

        bool changed = false;
        var graph = IgGame.instance.graph;

        for( int i = 0; i < psps.Length; ++i ) {
            IgCoord endPoint = psps[i].endPoint;
            // Includes i itself, so one match means the cell is not shared.
            int[] byus = psps.ArrayFindAllIndexes( x => x.endPoint == endPoint );

            if( byus == null || byus.Length <= 1 ) {
                continue;
            }

            for( int j = 0; j < byus.Length; ++j ) {
                if( byus[j] == i ) { continue; }
                var mas    = psps;
                var start  = psps[byus[j]].endPoint;
                // Candidate cells come from the points of entry i's spawner, used for every entry
                // that shares the cell.
                var posits = psps[i].spars.parentAutoSpawn.Points.ArraySlice( v => true, v => IgGame.instance.grid.RemapToCoord( v ) );

                int graphIndex = graph.FindNearestAcceptableNode( graph.FindNodeIndexAt( start ),
                    node => Array.FindIndex( mas, obj => obj.endPoint == node.coord ) == -1 && Array.FindIndex( posits, obj => obj == node.coord ) != -1,
                   ind => !IgGame.instance.graph.IsNodeLocked( ind ), false );

                if( graphIndex != (-1) ) {
                    psps[byus[j]].endPoint = graph[graphIndex].coord;
                    changed = true;
                }
            }
        }

        return changed;
    }

    static public bool UpdateSpawnParameters( ref PreparedSpawn[] psps ) {
        return UpdateSpawnParameters( ref psps, null );
    }

    /// <summary>
    /// Keeps valid endPoints that are free and not excluded, and reassigns the rest. Entries from
    /// an auto-spawn search from their current cell for the nearest unlocked node that is free, not
    /// excluded, unused in the array and one of their spawner's points. Entries from a plain spawn
    /// use IgMissionScript.FindSpawnPoint. Returns whether any endPoint changed.
    /// </summary>
    static public bool UpdateSpawnParameters( ref PreparedSpawn[] psps, params IgCoord[] excludes ) {
        if( psps == null || psps.Length == 0 ) { return false; }

        var changed = false;
        var graph = IgGame.instance.graph;

        for( int i = 0; i < psps.Length; ++i ) {
            // Null entries, such as those nulled by SpawnCoroutine, are skipped here and removed
            // later only if something changed.
            if( psps[i] == null ) {
                continue;
            }

            var coord = psps[i].endPoint;
            // A valid end point is kept when it is not in excludes (or excludes is null) and the
            // cell is free. Only invalid, excluded or occupied cells are
            // reassigned below.
            if( coord.isValid == true ) {
                if( excludes == null || Array.FindIndex( excludes, delegate ( IgCoord obj ) { return obj == coord; } ) == -1 ) {
                    if( IgGame.instance.FindUnitInCell( psps[i].endPoint ) == null ) {
                        continue;
                    }
                }
            }

            // Local alias so the lambdas below can capture the array, which a ref parameter cannot
            // be.
            var mas = psps;
            int graphIndex = -1;

            if( psps[i].spars.parentAutoSpawn != null ) {
                var posits = psps[i].spars.parentAutoSpawn.Points.ArraySlice( v => true, v => IgGame.instance.grid.RemapToCoord( v ) );

                graphIndex = graph.FindNearestAcceptableNode( graph.FindNodeIndexAt( coord ),
                        node => (excludes == null    || Array.FindIndex( excludes, delegate ( IgCoord obj ) { return obj == node.coord; } ) == -1)
                                && IgGame.instance.FindUnitInCell( node.coord ) == null
                                && Array.FindIndex( mas, delegate ( PreparedSpawn obj ) { return obj != null && obj.endPoint == node.coord; } ) == -1
                                && Array.FindIndex( posits, delegate ( IgCoord obj ) { return obj == node.coord; } ) != -1,
                       ind => !IgGame.instance.graph.IsNodeLocked( ind ), false );
            } else if( psps[i].spars.parentSpawn != null ) {
                // The predicate marks a cell as unusable when it is occupied, already taken by an
                // entry, or excluded.
                var spawnCoord = IgMissionScript.FindSpawnPoint( new IgCoord( IgGrid.i.RemapToCellId( psps[i].spars.parentSpawn.position ) ), c =>
                           IgGame.i.FindUnitInCell( c ) != null
                        || mas.Any( p => p != null && c == p.endPoint ) 
                        || ((excludes != null   && Array.FindIndex( excludes, delegate ( IgCoord obj ) { return obj == c; } ) != (-1))));

                if( spawnCoord.isValid ) {
                    graphIndex = graph.FindNodeIndexAt( spawnCoord );
                }
            }

            // If no acceptable node is found, the entry keeps its old endPoint.
            if( graphIndex != (-1) ) {
                psps[i].endPoint = graph[graphIndex].coord;
                changed = true;
            }
        }

        // With no change, the array is returned untouched: nulls stay and no re-sort is done.
        if( !changed ) { return false; }

        // The array is passed by ref, so the caller's variable receives the compacted result.
        IgUtils.ArrayRemoveIf( ref psps, p => p == null );

        for( int i = 0; i < psps.Length; ++i ) {
            psps[i].sortIndex = i;
        }

        {
            // Re-sorts each run of consecutive entries that share a spawner, as in
            // PrepareSpawnParameters, because endPoints may have moved.
            IgAutoSpawn asPrev = null;
            int startIndex = 0;
            for( int i = 0; i < psps.Length; ++i ) {
                if( psps[i].spars.parentAutoSpawn != asPrev ) {
                    if( asPrev != null ) {
                        var startCoord = IgGame.instance.grid.RemapToCoord( asPrev.gameObject.transform.position );
                        var comparer = new SortComparer( startCoord, asPrev.sort );
                        Array.Sort( psps, startIndex, i - startIndex, comparer );
                    }
                    asPrev     = psps[i].spars.parentAutoSpawn;
                    startIndex = i;
                }
            }

            if( asPrev != null ) {
                var startCoord = IgGame.instance.grid.RemapToCoord( asPrev.gameObject.transform.position );
                var comparer = new SortComparer( startCoord, asPrev.sort );
                Array.Sort( psps, startIndex, psps.Length - startIndex, comparer );
            }
        }

        return true;
    }

    /// <summary>
    /// Spawns the entries in ps in order, optionally only those whose positions are listed in
    /// indexes. Each spawned entry is set to null in the caller's array, so StopSpawnCoroutine,
    /// which nulls entries in that same array, makes this loop skip them later.
    /// </summary>
    static public IEnumerator SpawnCoroutine(
            PreparedSpawn[] ps,
            System.Func<IgAutoSpawn, IgUnit, IgCoord, IEnumerator> spawnerAnimation, bool setIndication = false,
            int[] indexes = null
        ) {
        if( ps == null || ps.Length == 0 ) {
            yield break;
        }

        for( var i = 0; i < ps.Length; ++i ) {
            if( ps[i] == null ) {
                continue;
            }
            
            if( indexes != null ) {
                if( Array.FindIndex( indexes, delegate ( int obj ) { return obj == i; } ) == -1 ) {
                    continue;
                }
            }

            // An occupied target cell is skipped without nulling the entry, so it stays pending.
            if( IgGame.instance.FindUnitInCell( ps[i].endPoint ) != null ) {
                continue;
            }

            var unit = IgCombat.instance.SpawnEnemy( ps[i].spars, false );
            if( unit == null ) {
                continue;
            }

            // Uses up the live enemy limit for this unit's class.
            SpentEnemyCount( unit );

            var coord = ps[i].endPoint;
            var autospawn = ps[i].spars.parentAutoSpawn;
            // Lowering the record's count keeps the next PrepareSpawnParameters from producing
            // this unit again.
            ps[i].spars.parentAutoSpawnParameters.spawnCount--;

            var spentAP = ps[i].spars.parentAutoSpawnParameters.spentAllAP;

            // The entry is cleared before yielding, so indication updates and StopSpawnCoroutine
            // see it as done.
            ps[i] = null;

            // Without an animation, the unit is placed directly and one frame passes. Otherwise
            // the animation coroutine is given the spawner, unit and cell.
            if( spawnerAnimation == null ) {
                unit.SetupPositionCoord( coord );
                yield return null;
            } else {
                yield return spawnerAnimation( autospawn, unit, coord );
            }

            // Action points are zeroed only after placement or animation has finished.
            if( spentAP ) {
                unit.SetupActionPoints( 0 );
            }

            if( setIndication ) {
                IgGame.i.UpdateSpawnIndications( ps );
            }
        }
        yield break;
    }

    /// <summary>
    /// Decrements the live enemy limit for the unit's class, never below zero. With class index 2
    /// and limits [0,3,1], the limits become [0,3,0]. A class index outside the array is ignored.
    /// </summary>
    public static void SpentEnemyCount( IgUnit unit ) {
        if( IgGame.isInstantiated == false || unit == null ) {
            return;
        }

        int[] elimits = IgGame.instance.enemyLimits;
        if( elimits == null || elimits.Length == 0 ) {
            return;
        }

        int cind = (int)IgDatabase.instance.GetUnitClass( unit.statId );
        if( cind < 0 || cind >= IgGame.instance.enemyLimits.Length ) {
            return;
        }
        if( elimits[cind] > 0 ) {
            -- elimits[cind];
        }
    }

    /// <summary>
    /// Nulls every pending entry of the given spawner so a running SpawnCoroutine over the same
    /// array skips them.
    /// </summary>
    static public void StopSpawnCoroutine( PreparedSpawn[] ps, IgAutoSpawn asp ) {
        if( ps == null || ps.Length == 0 ) return;
        for( int i = 0; i < ps.Length; ++i ) {
            if( ps[i] != null && ps[i].spars.parentAutoSpawn == asp ) {
                ps[i] = null;
            }
        }
    }

    /// <summary>
    /// Reorders _points in place. PrepareSpawnParameters takes points from the end, so this order
    /// decides which cells are used first.
    /// </summary>
    public void SortOrShuffle() {
        switch( sort ) {
            case SortParameters.RANDOM:
                _points.ArrayShuffle();
                break;
            case SortParameters.FARTONEAR:
                // Sorts ascending by distance, scaled by 100 before rounding so close distances
                // still compare. 2.30 against 2.31 gives -1, while differences under 0.005 count
                // as equal. The farthest points end up at the end and are used first.
                Array.Sort( _points, ( x, y ) => Mathf.RoundToInt( 100f * (Vector3.Distance( x, transform.position ) - Vector3.Distance( y, transform.position )) ) );
                break;
            case SortParameters.NEARTOFAR:
                // The negated comparer sorts by descending distance, so the nearest points end up
                // at the end and are used first.
                Array.Sort( _points, ( x, y ) => -Mathf.RoundToInt( 100f * (Vector3.Distance( x, transform.position ) - Vector3.Distance( y, transform.position )) ) );
                break;
            default: break;
        }
    }

    public delegate bool CheckSpawnPosition( IgCoord c );
}

/// <summary>
/// Используйте этот класс если хотите сохранять но без компонента сохранения состояния
/// </summary>
public class IgAutoSpawnMini : IgAutoSpawn { }

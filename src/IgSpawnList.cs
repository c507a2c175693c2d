/*
 * Loads a mission's enemy spawn entries from a JSON resource, keeps only entries whose stats exist
 * and that pass a caller check, sorts them by wave, turn and spawn name, and preloads their unit
 * resources. During play, DoTurn moves through waves and appends the current wave's entries for
 * the next turn to a pending queue (turnSpawn). Coroutines then place queued units either at spawn
 * places matching an entry's name or at any enabled place, and keep entries that found no free
 * cell for a later retry. Spawn places open their door fences while checking paths or walking a
 * new unit to its cell, then close them again. Static helpers turn alive counts or distances into
 * round numbers for several mission types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using UnityEngine;
using Random = UnityEngine.Random;

[SaveGameSerialize]
public class IgSpawnList {
    [SaveGameSerialize]
    public class SpawnInfo {
        public int wave;
        /// <summary>
        /// Turn within the wave; currentWaveTurn starts at 0 and is incremented before use, so the
        /// first turn of a wave is 1.
        /// </summary>
        public int turn = 1;
        public string spawn;
        /// <summary>
        /// CreateTurnSpawns adds this same object to a list this many times, one copy per unit.
        /// </summary>
        public int count = 1;
        /// <summary>
        /// One id is picked at random for each spawned unit when several are listed.
        /// </summary>
        public string[] stats;
        public IgMissionDifficulty difficulty;
        /// <summary>
        /// When set, CheckDifficulty accepts only the exact difficulty instead of that difficulty
        /// and above.
        /// </summary>
        public bool exclusiveDifficulty;
        public BehaviourType behaviour = BehaviourType.Hunter;
        public IgUnit.Class attackClass = IgUnit.Class.Everyman;
        public PerceptionState perception = PerceptionState.ReadyToFight;
        public bool dummy;
        public string squad;
        public int actionPriority = -1;
        public bool aiAction = true;

        /// <summary>
        /// Rejects entries with no stats or with any stat id the database cannot find, and only
        /// then asks the caller's check about the spawn name.
        /// </summary>
        public bool Check(Func<string, bool> checkSpawn) {
            if (stats == null || stats.Length == 0)
                return false;
            foreach (var statId in stats) {
                if (IgSingletonClassic<IgDatabase>.i.GetStatById(statId) == null)
                    return false;
            }
            return checkSpawn(spawn);
        }

        /// <summary>
        /// Copies every public instance field by reflection; arrays such as stats are copied by
        /// reference, so the clone shares them.
        /// </summary>
        public SpawnInfo Clone() {
            var spawnInfo = new SpawnInfo();
            foreach (var field in typeof(SpawnInfo).GetFields()) {
                field.SetValue(spawnInfo, field.GetValue(this));
            }
            return spawnInfo;
        }

        /// <summary>
        /// A non-exclusive entry set to a given difficulty is used at that difficulty and at every
        /// higher one.
        /// </summary>
        public bool CheckDifficulty(IgMissionDifficulty d) {
            if (!exclusiveDifficulty)
                return d >= difficulty;
            return d == difficulty;
        }

        /// <summary>
        /// Joins stats with commas, for example ["a","b"] gives "a,b".
        /// </summary>
        public string statsList {
            get {
                var s = string.Empty;
                foreach (var stat in stats) {
                    if (s.Length != 0)
                        s += ',';
                    s += stat;
                }
                return s;
            }
        }
    }

    [Serialize]
    int currentWave;
    [Serialize]
    int currentWaveTurn;
    [Serialize]
    bool isMissionFinished;

    [Serialize]
    List<SpawnInfo> spawns = new List<SpawnInfo>();
    [Serialize]
    List<SpawnInfo> waveSpawns = new List<SpawnInfo>();
    [Serialize]
    List<SpawnInfo> turnSpawn = new List<SpawnInfo>();
    [Serialize]
    List<string> disabledSpawns = new List<string>();

    public IgSpawnList() {
    }

    /// <summary>
    /// The result of ReadList is ignored, so a file that fails partway leaves only the entries read
    /// before the failure, unsorted.
    /// </summary>
    public IgSpawnList(string assetName, SpawnInfo defaultParameters, Func<string, bool> checkSpawn) {
        ReadList(assetName, defaultParameters, checkSpawn);
        PreloadUnits();
    }

    public bool IsMissionFinished() {
        return isMissionFinished;
    }

    public void FinishMission() {
        isMissionFinished = true;
    }

    /// <summary>
    /// Expects a JSON array of objects. A non-object item or an unreadable field stops the whole
    /// read with false, while entries failing Check are skipped. Each item starts from a fresh
    /// clone of the defaults, so its missing keys keep the default values.
    /// </summary>
    bool ReadList(string assetName, SpawnInfo defaultParameters, Func<string, bool> checkSpawn) {
        spawns.Clear();
        var jsonText = IgUtils.LoadTextResource("Data/Missions/" + assetName + ".json");
        if (jsonText == null)
            return false;
        var data = MiniJSON.jsonDecode(jsonText) as System.Collections.ArrayList;
        if (data == null)
            return false;
        foreach (var item in data) {
            var hash = item as Hashtable;
            if (hash == null)
                return false;
            var spawnInfo = defaultParameters != null ? defaultParameters.Clone() : new SpawnInfo();
            if (!ReadObjectFields(spawnInfo, hash))
                return false;
            if (!spawnInfo.Check(checkSpawn))
                continue;
            spawns.Add(spawnInfo);
        }
        // Orders by wave, then turn, then spawn name; WavesNumber depends on this order.
        spawns.Sort((a, b) => {
            if (a.wave != b.wave)
                return a.wave - b.wave;
            if (a.turn != b.turn)
                return a.turn - b.turn;
            return a.spawn.CompareTo(b.spawn);
        });
        return true;
    }

    /// <summary>
    /// Collects distinct stat ids across all entries so that each one is preloaded only once.
    /// </summary>
    void PreloadUnits() {
        var statIds = new HashSet<string>();
        foreach (var spawnInfo in spawns) {
            if (spawnInfo.stats == null)
                continue;
            foreach (var statId in spawnInfo.stats) {
                if (!statIds.Contains(statId))
                    statIds.Add(statId);
            }
        }
        foreach (var statId in statIds) {
            IgUnitResources.PreloadUnitResources(statId);
        }
    }

    /// <summary>
    /// Matches dictionary keys to public field names and converts each value's trimmed text by
    /// field type. String arrays split on spaces, tabs, commas and newlines, so "a, b" becomes
    /// ["a","b"]. Enums parse case-insensitively. An unsupported non-enum type or bad enum text
    /// returns false, but fields already set stay set.
    /// </summary>
    public static bool ReadObjectFields(object obj, Hashtable dict) {
        foreach (var fieldInfo in obj.GetType().GetFields()) {
            if (!dict.ContainsKey(fieldInfo.Name))
                continue;
            var v = dict[fieldInfo.Name].ToString().Trim();
            switch (fieldInfo.FieldType.Name) {
                case "Int32":
                    fieldInfo.SetValue(obj, IgUtils.ParseInt(v));
                    break;
                case "Single":
                    fieldInfo.SetValue(obj, IgUtils.ParseFloat(v));
                    break;
                case "Boolean":
                    fieldInfo.SetValue(obj, IgUtils.ParseBool(v));
                    break;
                case "String":
                    fieldInfo.SetValue(obj, v);
                    break;
                case "String[]":
                    fieldInfo.SetValue(obj, v.Split(new[] {' ', '\t', ',', '\n'}, StringSplitOptions.RemoveEmptyEntries));
                    break;
                default:
                    if (!fieldInfo.FieldType.IsEnum)
                        return false;
                    try {
                        fieldInfo.SetValue(obj, Enum.Parse(fieldInfo.FieldType, v, true));
                    } catch (Exception) {
                        return false;
                    }
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// Highest wave number thanks to the sort, or 0 when nothing loaded.
    /// </summary>
    public int WavesNumber() {
        if (spawns.Count == 0)
            return 0;
        return spawns[spawns.Count - 1].wave;
    }

    /// <summary>
    /// With an empty list this is already true at wave 0, so DoTurn never advances.
    /// </summary>
    public bool IsFinalWave() {
        return currentWave >= WavesNumber();
    }

    /// <summary>
    /// Resets the turn counter so the next NextTurnSpawns uses turn 1. Difficulty falls back to
    /// EASY when there are no mission params or the value is negative. The UI counter is capped at
    /// the wave count.
    /// </summary>
    public void SetCurrentWave(int wave) {
        currentWave = wave;
        currentWaveTurn = 0;
        waveSpawns.Clear();
        var difficulty = IgMissionDifficulty.EASY;
        if (IgSingletonMonoBehaviour<IgGame>.i.missionParams != null)
            difficulty = IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty;
        if (difficulty < 0)
            difficulty = IgMissionDifficulty.EASY;
        foreach (var info in spawns) {
            if (info.wave != currentWave)
                continue;
            if (!info.CheckDifficulty(difficulty))
                continue;
            if (disabledSpawns.Contains(info.spawn))
                continue;
            waveSpawns.Add(info);
        }

        IgSingletonMonoBehaviour<IgCombatUI>.i.SetCounterPanelSkirmish(Mathf.Min(GetCurrentWave(), WavesNumber()));
    }

    public int GetCurrentWave() {
        return currentWave;
    }

    /// <summary>
    /// A wave ends only when all enemies are dead and the queue is empty; a wave with no entries
    /// never ends through this check.
    /// </summary>
    public bool CheckEndWave() {
        if (!IgMissionScript.AllEnemiesIsDead())
            return false;
        if (turnSpawn.Count > 0)
            return false;
        if (waveSpawns.Count == 0)
            return false;
        return true;
    }

    /// <summary>
    /// Appends to the queue without clearing it, so units not placed on earlier turns stay queued.
    /// </summary>
    void NextTurnSpawns() {
        currentWaveTurn++;
        CreateTurnSpawns(currentWaveTurn, turnSpawn);
    }

    // spawn turn == -1 - all turns
    public void CreateTurnSpawns(int turn, List<SpawnInfo> list) {
        // An entry with count 2 adds the same object twice.
        foreach (var info in waveSpawns) {
            if (info.turn == turn || turn < 0)
                for (int i = 0; i < info.count; i++)
                    list.Add(info);
        }
    }

    /// <summary>
    /// Every unit joins Team2 at the cell's centre with height. The movement graph is refreshed
    /// after each spawn, before any further cell check runs.
    /// </summary>
    static IgUnit SpawUnit(SpawnInfo info, IgCoord cell, float angle, Action<IgUnit> onSpawn) {
        if (info.stats == null || info.stats.Length == 0)
            return null;
        var p = new IgSpawn.SpawnParameters();
        // Random.Range with ints excludes the upper bound, so any index of stats can be chosen.
        p._statId = info.stats.Length == 1 ? info.stats[0] : info.stats[Random.Range(0, info.stats.Length)];
        p._behaviourType = info.behaviour;
        p._dummyMode = info.dummy;
        p._perceptionState = info.perception;
        p._squad = info.squad;
        p._angle = angle;
        p._position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(cell);
        p._side = IgUnit.Side.Team2;
        p._name = info.spawn;
        p._priorityAttackClass = info.attackClass;
        p._actionPriority = info.actionPriority;
        var unit = IgSingletonMonoBehaviour<IgCombat>.i.SpawnEnemy(p, false);
        if (onSpawn != null)
            onSpawn(unit);
        IgSingletonMonoBehaviour<IgGame>.i.UpdateMovementGraph();
        return unit;
    }

    /// <summary>
    /// Shuffles a copy so the caller's array order is kept. It returns the first place that is not
    /// disabled, has zone cells, has a free anchor node and has at least one free cell the anchor
    /// can reach.
    /// </summary>
    static SpawnPlace FindAnySpawnPlace(SpawnPlace[] spawnPlaces, List<string> disabledPlaces) {
        if (spawnPlaces == null)
            return null;
        var places = IgUtils.ArrayClone(spawnPlaces);
        IgUtils.ArrayShuffle(places);
        foreach (var place in places) {
            if (disabledPlaces.Contains(place.name))
                continue;
            if (place.spawnZone == null)
                continue;
            var cells = place.spawnZone.cells;
            if (cells == null)
                continue;
            if (!CheckSpawnPlaceCell(place))
                continue;
            var check = false;
            var placeCell = place.GetSpawnCell();
            // Fences are opened only while the reachability check runs, because paths from the
            // anchor pass through the door zone.
            if (placeCell.isValid)
                place.SetFencesState(false);
            foreach (var cell in cells) {
                if (CheckSpawnCell(placeCell, cell)) {
                    check = true;
                    break;
                }
            }
            if (placeCell.isValid)
                place.SetFencesState(true);
            if (check)
                return place;
        }
        return null;
    }

    /// <summary>
    /// Returns the first place whose name matches; a place's name falls back to its zone's name.
    /// </summary>
    public static SpawnPlace FindSpawnPlace(SpawnPlace[] spawnPlaces, string n) {
        if (spawnPlaces == null)
            return null;
        foreach (var place in spawnPlaces) {
            if (place.name == n)
                return place;
        }
        return null;
    }

    /// <summary>
    /// Tries the zone's cells in random order and takes the first free one reachable from the
    /// anchor, or returns invalid when none qualifies.
    /// </summary>
    static IgCoord FindSpawnCell(SpawnInfo info, SpawnPlace spawnPlace) {
        if (spawnPlace == null)
            return IgCoord.invalid;
        if (spawnPlace.spawnZone == null)
            return IgCoord.invalid;
        var cells = spawnPlace.spawnZone.cells;
        if (cells == null)
            return IgCoord.invalid;
        var placeCell = spawnPlace.GetSpawnCell();
        if (placeCell.isValid)
            spawnPlace.SetFencesState(false);
        var array = IgUtils.ArrayClone(cells);
        IgUtils.ArrayShuffle(array);
        var cell = IgCoord.invalid;
        foreach (var c in array) {
            if (CheckSpawnCell(placeCell, c)) {
                cell = c;
                break;
            }
        }
        if (placeCell.isValid)
            spawnPlace.SetFencesState(true);
        return cell;
    }


    /// <summary>
    /// Runs each place's zone check; the results are not used here.
    /// </summary>
    public static void CheckSpawnPlaces(SpawnPlace[] spawnPlaces) {
        if (spawnPlaces == null)
            return;
        foreach (var place in spawnPlaces) {
            place.CheckSpawnZone();
        }
    }

    public IEnumerator SpawnFromList(SpawnPlace[] spawnPlaces, object locker, Action<IgUnit> onSpawn = null) {
        // Works on the instance queue with no unit limit.
        return SpawnFromList(spawnPlaces, turnSpawn, int.MaxValue, IsMissionFinished, locker, onSpawn);
    }

    /// <summary>
    /// Compacts the list in place: pos is the write index, entries with no free cell move forward
    /// to be retried, and spawned entries are dropped. Entries whose named place is missing or
    /// whose zone check fails are dropped as well. Example: A spawns, B finds no cell, C spawns,
    /// leaving [B]. If the counter reaches zero or the mission finishes first, unvisited entries
    /// are removed too.
    /// </summary>
    public static IEnumerator SpawnFromList(SpawnPlace[] spawnPlaces, List<SpawnInfo> list, int maxCount, Func<bool> isFinished, object locker, Action<IgUnit> onSpawn) {
        var pos = 0;
        var spawnCounter = maxCount;
        for (int i = 0; i < list.Count && !isFinished() && spawnCounter != 0; i++) {
            var info = list[i];
            var place = FindSpawnPlace(spawnPlaces, info.spawn);
            if (place == null) {
                continue;
            }
            if (!place.CheckSpawnZone()) {
                continue;
            }
            IgCoord cell;
            if (CheckSpawnPlaceCell(place))
                cell = FindSpawnCell(info, place);
            else
                cell = IgCoord.invalid;
            if (!cell.isValid) {
                list[pos++] = info;
                continue;
            }
            yield return SpawnUnitToCell(info, place, cell, locker, onSpawn);
            spawnCounter--;
        }
        if (pos < list.Count)
            list.RemoveRange(pos, list.Count - pos);
    }

    /// <summary>
    /// A place without an anchor transform passes; otherwise the anchor must lie on a graph node
    /// that is not locked.
    /// </summary>
    static bool CheckSpawnPlaceCell(SpawnPlace place) {
        if (place.place == null)
            return true;
        var nodeID = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(place.place.position);
        if (nodeID < 0)
            return false;
        if (IgSingletonMonoBehaviour<IgGame>.i.graph.IsNodeLocked(nodeID))
            return false;
        return true;
    }


    /// <summary>
    /// Runs only when every enemy is dead and units are still queued, ignoring the entries' place
    /// names.
    /// </summary>
    public IEnumerator ForceSpawnFromList(SpawnPlace[] spawnPlaces, object locker, Action<IgUnit> onSpawn = null) {
        if (IgMissionScript.AllEnemiesIsDead() && turnSpawn.Count > 0)
            yield return ForceSpawnFromList(spawnPlaces, disabledSpawns, turnSpawn, int.MaxValue, IsMissionFinished, locker, onSpawn);
        yield break;
    }

    /// <summary>
    /// Same compaction as SpawnFromList, but each entry gets a fresh random enabled place. When no
    /// place is found, FindSpawnCell returns invalid and the entry is kept.
    /// </summary>
    public static IEnumerator ForceSpawnFromList(SpawnPlace[] spawnPlaces, List<string> disabledPlaces, List<SpawnInfo> list, int maxCount, Func<bool> isFinished, object locker, Action<IgUnit> onSpawn) {
        var pos = 0;
        var spawnCounter = maxCount;
        for (int i = 0; i < list.Count && !isFinished() && spawnCounter != 0; i++) {
            var info = list[i];
            var place = FindAnySpawnPlace(spawnPlaces, disabledPlaces);
            var cell = FindSpawnCell(info, place);

            if (!cell.isValid)
                list[pos++] = info;
            else {
                yield return SpawnUnitToCell(info, place, cell, locker, onSpawn);
                spawnCounter--;
            }
        }
        if (pos < list.Count)
            list.RemoveRange(pos, list.Count - pos);
    }

    /// <summary>
    /// Without an anchor the unit is created directly on the cell, facing the zone's yaw. With an
    /// anchor it is created on the anchor node with the anchor's yaw and then walks to the chosen
    /// cell. If the anchor is not on the graph, nothing spawns.
    /// </summary>
    static IEnumerator SpawnUnitToCell(SpawnInfo info, SpawnPlace place, IgCoord cell, object locker, Action<IgUnit> onSpawn) {
        var createCell = cell;
        var spawnAngle = place.spawnZone.transform.eulerAngles.y;
        if (place.place != null) {
            var nodeID = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(place.place.position);
            if (nodeID < 0)
                yield break;
            createCell = IgSingletonMonoBehaviour<IgGame>.i.graph[nodeID].coord;
            spawnAngle = place.place.eulerAngles.y;
        }

        var unit = SpawUnit(info, createCell, spawnAngle, onSpawn);
        if (unit == null)
            yield break;

        // The camera follows only outside turbo mode and when the unit does not block the AI
        // camera. Fences are opened for the walk and closed once the unit is no longer busy.
        if (createCell != cell) {
            if (!IgSingletonMonoBehaviour<IgCombat>.i.turboMode && !IgSingletonMonoBehaviour<IgGame>.i.IsBlockedAICamera(unit)) {
                var pos = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(cell);
                yield return IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraLookAt(pos, 1));
            }
            place.SetFencesState(false);
            var path = new IgCombat.PathDetails();
            // The static flag is set only around this one BuildPath call and reset right after.
            IgCombat.pathBuildIgnoreStepCost = true;
            IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(cell.id), path);
            IgCombat.pathBuildIgnoreStepCost = false;
            IgCombat.FollowPath(unit, path, true, true);
            yield return IgMissionScript.WaitUnitBusy(unit);
            place.SetFencesState(true);
        }

        if (info.aiAction)
            yield return IgMissionScript.SpawnAIAction(unit, locker);
    }

    /// <summary>
    /// The target must be a free graph node and, when fromCell is valid and different, reachable
    /// from it.
    /// </summary>
    static bool CheckSpawnCell(IgCoord fromCell, IgCoord moveCell) {
        var nodeID1 = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(moveCell);
        if (nodeID1 < 0)
            return false;
        if (IgSingletonMonoBehaviour<IgGame>.i.graph.IsNodeLocked(nodeID1))
            return false;
        if (fromCell.isValid)
            if (fromCell != moveCell && !CheckPath(fromCell, moveCell))
                return false;
        return true;
    }

    static bool CheckPath(IgCoord from, IgCoord to) {
        var graph = IgSingletonMonoBehaviour<IgGame>.i.graph;

        var nodeID1 = graph.FindNodeIndexAt(from);
        var nodeID2 = graph.FindNodeIndexAt(to);

        if (nodeID1 < 0 || nodeID2 < 0)
            return false;

        int[] path;
        // Only whether a path exists matters; the path itself is discarded.
        return IgSingletonMonoBehaviour<IgGame>.i.graph.FindPath(nodeID1, nodeID2, out path);
    }

    /// <summary>
    /// Wave 0 forces the first wave, and later waves advance when CheckEndWave passes, unless the
    /// final wave is already reached. Advancing queues the next turn even on Team2's turn;
    /// otherwise only Team1's turn queues units. Example: Team2 side, wave 2 not ended, nothing is
    /// queued.
    /// </summary>
    public void DoTurn(IgUnit.Side side) {
        var isFirst = GetCurrentWave() == 0;
        var isMyTurn = side == IgUnit.Side.Team1;

        if (!IsFinalWave()) {
            if (isFirst || CheckEndWave()) {
                SetCurrentWave(GetCurrentWave() + 1);
                isMyTurn = true;
                if (GetCurrentWave() == 6) {
                    IgMissionScript.SpecialMissionAward(1);
                }
            }
        }

        if (isMyTurn)
            NextTurnSpawns();
    }

    /// <summary>
    /// Repeated calls do nothing more. Removing the name from both lists stops current spawns, and
    /// SetCurrentWave and ForceSpawnFromList skip it later.
    /// </summary>
    public void DisableSpawn(string spawn) {
        if (disabledSpawns.Contains(spawn))
            return;
        disabledSpawns.Add(spawn);
        waveSpawns.RemoveAll(x => x.spawn == spawn);
        turnSpawn.RemoveAll(x => x.spawn == spawn);
    }

    /// <summary>
    /// Returns the live queue, so callers' changes affect spawning.
    /// </summary>
    public List<SpawnInfo> GetTurnSpawnList() {
        return turnSpawn;
    }

    /// <summary>
    /// Integer maths: with 8 starting enemies and 6 alive, 4-24/8=1; with 3 alive, 4-12/8=3; with
    /// none alive, 5. The result is never below the current wave.
    /// </summary>
    public int AssaultRoundNumber(IgUnit[] startEnemies) {
        var aliveCount = 0;
        foreach (var u in startEnemies) {
            if (u != null && u.alive)
                aliveCount++;
        }
        var number = 4 - aliveCount * 4 / startEnemies.Length;
        if (number <= 0)
            number = 1;
        if (aliveCount == 0)
            number = 5;
        if (number < GetCurrentWave())
            return GetCurrentWave();
        return number;
    }

    /// <summary>
    /// With a start distance of 20 and a current distance of 10, 4-40/20=2, clamped to 1..4.
    /// </summary>
    public static int BreakThroughRoundNumber(int distanceAtStart, IgZone destination, IgDoorControl[] doors = null) {
        var distance = BreakThroughDistance(destination, doors);
        return Mathf.Clamp(4 - distance * 4 / distanceAtStart, 1, 4);
    }

    /// <summary>
    /// Optionally swaps the grid's door fences for those of the given closed doors and restores the
    /// backup afterwards. Returns the smallest node count from any player unit to the destination,
    /// or int.MaxValue when none reaches it.
    /// </summary>
    public static int BreakThroughDistance(IgZone destination, IgDoorControl[] doors = null) {
        object fences = null;
        if (doors != null) {
            fences = IgSingletonMonoBehaviour<IgGrid>.i.BackupDoorFences();
            IgSingletonMonoBehaviour<IgGrid>.i.ClearDoorFences();
            foreach (var d in doors) {
                if (d.door.isOpen)
                    continue;
                d.door.AddFencesToGrid(new IgCoord[0], -1);
            }
            IgSingletonMonoBehaviour<IgGame>.i.OnUpdateFences();
        }
        var distance = int.MaxValue;
        foreach (var unit in IgSingletonMonoBehaviour<IgCombat>.instance.playerTeam) {
            int count;
            var p = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNearestNode(unit.coord, destination.cells, c => false, out count);
            if (!p.isValid)
                continue;
            IgMath.UpdateMin(ref distance, count);
        }
        if (doors != null) {
            IgSingletonMonoBehaviour<IgGrid>.i.RestoreDoorFences(fences);
            IgSingletonMonoBehaviour<IgGame>.i.OnUpdateFences();
        }
        return distance;
    }

    /// <summary>
    /// 3 targets alive gives 2; none alive gives 5, clamped to 4.
    /// </summary>
    public static int HeadHunterRoundNumber(IgUnit[] targets) {
        var aliveCount = 0;
        foreach (var u in targets) {
            if (u != null && u.alive)
                aliveCount++;
        }
        return Mathf.Clamp(5 - aliveCount, 1, 4);
    }

    /// <summary>
    /// Counts terminals whose state is false; 4 such terminals give 1.
    /// </summary>
    public static int SabotageRoundNumber(IgSwitch[] terminals) {
        var aliveCount = 0;
        foreach (var t in terminals) {
            if (t != null && !t.state)
                aliveCount++;
        }
        return Mathf.Clamp(5 - aliveCount, 1, 4);
    }

    /// <summary>
    /// A zone of spawn cells, an optional door zone whose fences are toggled, and an optional
    /// anchor transform that units appear on before walking in.
    /// </summary>
    [Serializable]
    public class SpawnPlace {
        public IgZone spawnZone;
        public IgZone doorZone;
        public Transform place;
        public string spawnName;

        public string name {
            get { return !string.IsNullOrEmpty(spawnName) ? spawnName : (spawnZone != null ? spawnZone.name : string.Empty); }
        }

        /// <summary>
        /// Every zone cell, and the anchor if set, must map to a graph node.
        /// </summary>
        public bool CheckSpawnZone() {
            if (spawnZone == null)
                return false;
            var spawnCells = spawnZone.cells;
            if (spawnCells == null)
                return false;
            foreach (var c in spawnCells) {
                if (IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(c) < 0)
                    return false;
            }
            if (place != null && IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(place.position) < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Indices of grid fences with either side inside the door zone. It returns null without a
        /// door zone, which makes SetFencesState do nothing.
        /// </summary>
        int[] FindFences() {
            if (doorZone == null)
                return null;
            var list = new int[0];
            var grid = IgGrid.instance;
            for (int i = 0; i < grid.fenceCount; i++) {
                if (CheckFence(grid.GetFence(i)))
                    IgUtils.ArrayAppendUnique(ref list, i);
            }
            return list;
        }

        bool CheckFence(IgGrid.Fence fence) {
            return doorZone.Check(new IgCoord(fence.cellCoord1)) || doorZone.Check(new IgCoord(fence.cellCoord2));
        }

        /// <summary>
        /// true enables (closes) the fences and false opens them; the game is told to update fences
        /// afterwards.
        /// </summary>
        public void SetFencesState(bool closeFence) {
            var fences = FindFences();
            if (fences == null)
                return;
            var grid = IgGrid.instance;
            foreach (var i in fences) {
                grid.EnableFence(i, closeFence);
            }
            IgSingletonMonoBehaviour<IgGame>.i.OnUpdateFences();
        }

        public IgCoord GetSpawnCell() {
            if (place == null)
                return IgCoord.invalid;
            var nodeId = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(place.position);
            if (nodeId < 0)
                return IgCoord.invalid;
            return IgSingletonMonoBehaviour<IgGame>.i.graph[nodeId].coord;
        }
    }

    /// <summary>
    /// First retries the queue up to the free enemy slots. If the round number changed, it
    /// force-spawns what is left anywhere, switches wave and fires the callback. It then spawns
    /// every entry of the wave for all turns and requeues unplaced ones up to the recomputed
    /// capacity. Finally it removes the locker from the game's pauseByMission.
    /// </summary>
    public IEnumerator SpawnFromListInfinity(SpawnPlace[] spawnPlaces, int maxEnemyUnits, object locker, System.Func<int> roundNumber, Action onChangeWave = null, Action<IgUnit> onSpawn = null) {
        yield return SpawnFromList(spawnPlaces, GetTurnSpawnList(), GetNumberUnitsToSpawnInfinity(maxEnemyUnits), IsMissionFinished, locker, onSpawn);
        var wave = roundNumber();
        if (wave != GetCurrentWave()) {
            yield return ForceSpawnFromList(spawnPlaces, disabledSpawns, GetTurnSpawnList(), GetNumberUnitsToSpawnInfinity(maxEnemyUnits), IsMissionFinished, locker, onSpawn);
            SetCurrentWave(wave);
            if (onChangeWave != null)
                onChangeWave();
        }

        var newSpawns = new List<SpawnInfo>();
        CreateTurnSpawns(-1, newSpawns);

        yield return SpawnFromList(spawnPlaces, newSpawns, GetNumberUnitsToSpawnInfinity(maxEnemyUnits), IsMissionFinished, locker, onSpawn);
        var n = Mathf.Min(GetNumberUnitsToSpawnInfinity(maxEnemyUnits), newSpawns.Count);
        for (int i = 0; i < n; i++) {
            GetTurnSpawnList().Add(newSpawns[i]);
        }

        IgSingletonMonoBehaviour<IgGame>.i.pauseByMission -= locker;
    }

    /// <summary>
    /// Free slots are the limit minus alive units originally on Team2, never negative; a limit of 6
    /// with 4 alive gives 2.
    /// </summary>
    static int GetNumberUnitsToSpawnInfinity(int maxEnemyUnits) {
        var count = Array.FindAll(IgUnit.units, u => u.originalSide == IgUnit.Side.Team2 && u.alive).Length;
        return Mathf.Max(maxEnemyUnits - count, 0);
    }
}

/*
 * Links an auto spawner to skirmish waves and modes. Start must run first, because it parses the
 * inspector's wave text into an inclusive range and caches the required IgAutoSpawn that the
 * instance methods use. Callers check a wave and mode with CheckForWave and CheckForMode and
 * switch the spawner with Activate. The static DoSpawn acts only on Team2 waves: it shuffles the
 * spawners, prepares spawn parameters for the wave's turn, and runs the shared spawn coroutine
 * with a camera animation for each unit.
 */
using System;
using System.Collections;
using UnityEngine;
[SaveGameSerialize]
[RequireComponent(typeof(IgAutoSpawn))]
[ExecuteInEditMode]
[RequireComponent(typeof(StoreInformation))]
public class IgSkirmishSpawn : MonoBehaviour {
    [DoNotSerialize]
    [SerializeField]
    SpawnMode spawnMode = SpawnMode.ALL;
    [DoNotSerialize]
    IgAutoSpawn autoSpawn;
    /// <summary>
    /// Inspector text giving one wave number, such as "4", or an inclusive range, such as "3-5".
    /// </summary>
    [SerializeField]
    [DoNotSerialize]
    string waves = "1";
    [DoNotSerialize]
    int waveStart = 1;
    [DoNotSerialize]
    int waveEnd = 1;
    public void Start() {
        ParseWaves();
        LoadAutoSpawnRef();
    }
    /// <summary>
    /// "3 - 5" is trimmed to 3 and 5, while "4" gives 4 to 4. A leading dash is at index 0, so "-2"
    /// is parsed as a single number. Text that fails to parse raises FormatException, which is
    /// caught, leaving the remaining values as they were (1 by default).
    /// </summary>
    void ParseWaves() {
        try {
            if (waves != null) {
                var dashIndex = waves.IndexOf('-');
                if (dashIndex > 0) {
                    var startText = waves.Substring(0, dashIndex).Trim(' ');
                    var endText = waves.Substring(dashIndex+1, waves.Length - dashIndex - 1).Trim(' ');
                    if (startText.Length > 0 && endText.Length > 0) {
                        waveStart = Int32.Parse(startText);
                        waveEnd = Int32.Parse(endText);
                        return;
                    }
                }
            }
            waveStart = waveEnd = Int32.Parse(waves);
        } catch (FormatException) {
        }
    }
    void LoadAutoSpawnRef() {
        autoSpawn = gameObject.GetComponent<IgAutoSpawn>();
    }
    public bool CheckForWave(IgSkirmishWave wave) {
        // Inclusive at both ends. With waves "3-5", waves 3, 4 and 5 pass.
        return wave.GetNumber() >= GetStartWave() && !(wave.GetNumber() > GetEndWave());
    }
    public bool CheckForMode(IgSkirmishScript.SkirmishMode skirmishMode) {
        // ALL matches every skirmish mode. ROUND and INFINITY match only the mode of the same
        // name.
        if (spawnMode == SpawnMode.ALL) {
            return true;
        }
        if (skirmishMode == IgSkirmishScript.SkirmishMode.ROUND && spawnMode == SpawnMode.ROUND) {
            return true;
        }
        if (skirmishMode == IgSkirmishScript.SkirmishMode.INFINITY && spawnMode == SpawnMode.INFINITY) {
            return true;
        }
        return false;
    }
    public int GetStartWave() {
        return waveStart;
    }
    public int GetEndWave() {
        return waveEnd;
    }
    public IgAutoSpawn GetAutoSpawn() {
        return autoSpawn;
    }
    public bool IsAllSpawnFinished() {
        return autoSpawn.isFinishedSpawn;
    }
    public bool CheckSpawnNextTurn(IgSkirmishWave wave) {
        // True when the spawner's next spawn time is exactly the turn after the wave's current
        // turn.
        return autoSpawn.nextSpawnTime == wave.GetTurn() + 1;
    }
    public void Activate(bool active) {
        autoSpawn.enabled = active;
    }
    public static void PrepareSpawn() {
        IgAutoSpawn.SetBaseParameters();
    }
    /// <summary>
    /// True as soon as any filtered spawner still has a positive enemy spawn count.
    /// </summary>
    public static bool PositiveSpawnCountLeft(IgSkirmishSpawnFilter spawnFilter) {
        foreach (IgSkirmishSpawn skirmishSpawn in spawnFilter.GetFilteredCollection()) {
            if (skirmishSpawn.GetAutoSpawn().enemySpawnCountSum > 0) {
                return true;
            }
        }
        return false;
    }
    public static IEnumerator DoSpawn(IgSkirmishWave wave) {
        if (wave.GetSide() == IgUnit.Side.Team2) {
            yield return Spawn(wave);
        }
    }
    private static IEnumerator Spawn(IgSkirmishWave wave) {
        int spawnTurn = wave.GetTurn();
        IgAutoSpawn.Shuffle();
        // When there are no parameters for this turn, nothing spawns and the coroutine ends.
        var ps = IgAutoSpawn.PrepareSpawnParameters(spawnTurn);
        if (ps != null && ps.Length > 0) {
            yield return IgAutoSpawn.SpawnCoroutine(ps, SpawnAnimation, false, null);
        }
    }
    /// <summary>
    /// Per-unit animation passed to SpawnCoroutine. It starts a camera thread that looks at the
    /// unit and sets up a wait that lasts the camera's motion time. After one frame, it focuses the
    /// camera on the unit's walk to the end cell and waits until the unit is no longer busy. It
    /// then waits for the camera wait before stopping the camera thread.
    /// </summary>
    private static IEnumerator SpawnAnimation(IgAutoSpawn aspawn, IgUnit unit, IgCoord endPoind) {
        var thr = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraTask[] { new IgCameraLookAt(unit, true) });
        var wait = new IgMissionScript.WaitForSeconds(IgSingletonMonoBehaviour<IgCamera>.i.motion.time);
        yield return null;
        IgSkirmishScript.FocusAtWalk(unit, endPoind, 2);        while (unit.IsBusy()) {
            yield return null;
        }
        yield return wait;
        if (thr != null) {
            thr.Stop();
        }
        yield return null;
    }
    public enum SpawnMode {
        ALL,
        ROUND,
        INFINITY
    }
}

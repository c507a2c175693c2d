/*
 * Runs one battle mission as a scene singleton. Awake wires input, the grid graphs and combat.
 * Start and PreInitMission load the mission parameters, pick a difficulty and hand control to the
 * mission script. Other code requests a new state by writing newGameState, and Update copies it
 * into gameState once per frame, which triggers pre-combat setup, post-combat rewards or
 * surrender. Turns pass through OnNextTurn, NextTurnImpl and StartTurnImpl, and an autosave is
 * attempted at the start of each player-controlled turn once everything is idle. Saving snapshots
 * the profile, camera and statistics into serialized fields before LevelSerializer writes the
 * level to prefs; loading reverses this in OnDeserialized and AfterDeserialized, with PlayerPrefs
 * counters tracking continue attempts that did not finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai;

/// <summary>
/// Scene singleton reached through IgSingletonMonoBehaviour&lt;IgGame&gt;.i. Fields tagged
/// Serialize make up the saved state, while DoNotSerialize fields are rebuilt in Awake or refilled
/// from the store* fields in OnDeserialized.
/// </summary>
[SaveGameCoroutineSerialize]
public class IgGame : IgSingletonMonoBehaviour<IgGame>
{
    /// <summary>
    /// Prefs key of the autosave slot. SaveMission writes it, CheckCanContinueGame and the
    /// ContinueGameLoad paths read it, and ClearContinueGame empties it when a mission ends or a
    /// load fails.
    /// </summary>
    [DoNotSerialize]
    public const string saveGameProperty = "_SAVE_GAME_";
    /// <summary>
    /// PlayerPrefs counter of continue attempts. ContinueGameLoadInit raises it by one before each
    /// load, and SuccessTryContinueGame sets it back to 0 after a successful save.
    /// </summary>
    [DoNotSerialize]
    private const string tryLoadGameProperty = "_TRY_LOAD_GAME_";
    /// <summary>
    /// PlayerPrefs flag set to 1 before a continue load starts and set to 0 when the load succeeds.
    /// If the value is still 1 afterwards, GetContinueGameTries reports -1 instead of the try
    /// count.
    /// </summary>
    [DoNotSerialize]
    private const string failLoadGameProperty = "_FAIL_LOAD_GAME_";
    [DoNotSerialize]
    private const int maxTryLoadGame = 5;
    /// <summary>
    /// Separate prefs slot for debug saves, so DebugSaveGame and DebugLoadGame never touch the
    /// autosave under saveGameProperty.
    /// </summary>
    [DoNotSerialize]
    private const string debugSaveGameProperty = "_DEBUG_SAVE_GAME_";
    /// <summary>
    /// Fixed key for the overlay pause, so the add and the remove in OnOverlayPause address the
    /// same holder in the pause locker.
    /// </summary>
    [DoNotSerialize]
    private const string overlayPauseBlocker = "overlayPauseBlocker";

    /// <summary>
    /// Money result of a finished mission: loot collected during the fight plus a bonus form the
    /// subtotal, and modFactor scales an extra amount on top. ApplyReward credits totalMoney to the
    /// profile.
    /// </summary>
    [SaveGameSerialize]
    public struct Reward
    {
        public int lootMoney;
        public int bonusMoney;
        public int rating;
        /// <summary>
        /// Fraction of the subtotal added as modMoney. The constant-reward path stores fractions
        /// from the general variables directly (for example -0.9 on defeat); the other path divides
        /// configured percentages by 100.
        /// </summary>
        public float modFactor;
        /// <summary>
        /// Set only for fixed-reward victories, so modMoney is rounded with step 1 there instead of
        /// 100.
        /// </summary>
        public bool noRoundStep;
        /// <summary>
        /// Id of the chest dropped during this mission. DropLoot drops a chest only while this is
        /// null, so a mission yields at most one chest.
        /// </summary>
        public string lootChest;
        /// <summary>
        /// Profile loot slot that ApplyReward stored the chest in, or -1 when there was no chest or
        /// no free slot.
        /// </summary>
        public int place;
        /// <summary>
        /// Copy of ConstantReward() taken when the reward is calculated.
        /// </summary>
        public bool constantReward;
        public int subtotalMoney { get { return lootMoney + bonusMoney; } }
        /// <summary>
        /// Subtotal times modFactor, passed through IgMath.RoundInt with step 100 (or 1), then
        /// floored at -subtotalMoney. With loot 350 and modFactor -1.0, the rounded product may
        /// fall below -350, and the floor holds it at -350, so totalMoney ends at exactly 0.
        /// </summary>
        public int modMoney { get { return Mathf.Max(IgMath.RoundInt(subtotalMoney * modFactor, noRoundStep ? 1 : 100), -subtotalMoney); } }
        public int totalMoney { get { return subtotalMoney + modMoney; } }
    }

    /// <summary>
    /// Made fresh in Start and sent as mission_uuid with the mission-end statistics events.
    /// </summary>
    [Serialize]
    private string gameUUID;
    /// <summary>
    /// Requested state. StartCombat, StopCombat and InitMission write it, and Update copies it into
    /// gameState at the start of its transition step, so a request made during a frame takes effect
    /// on the next Update.
    /// </summary>
    [DoNotSerialize]
    private IgGameState newGameState;

    /// <summary>
    /// Returns an empty string when no game instance exists, so statistics callers get a value even
    /// outside a mission.
    /// </summary>
    public static string GameUUID()
    {
        return (IgSingletonMonoBehaviour<IgGame>.isInstantiated) ? IgSingletonMonoBehaviour<IgGame>.i.gameUUID : "";
    }

    [DoNotSerialize]
    public IgGameState gameState { get; private set; }

    [DoNotSerialize]
    [HideInInspector]
    public IgGrid grid;
    [HideInInspector, DoNotSerialize]
    public IgGraph graph; // moveable cells linked between
    [HideInInspector, DoNotSerialize]
    public IgGraph visibility; // passable cells linked between
    [HideInInspector, DoNotSerialize]
    public IgCombat combat;

    /// <summary>
    /// Locker that counts as true while any holder is in it. Holders include this object, string
    /// keys and the overlay key. Every change calls OnPause, which forwards the state to the
    /// mission script.
    /// </summary>
    [DoNotSerialize]
    public IgLocker pause = new IgLocker();
    /// <summary>
    /// Second pause source, used by the mission script. isPaused checks it, but Update does not.
    /// </summary>
    [DoNotSerialize]
    public IgLocker pauseByMission = new IgLocker();
    /// <summary>
    /// Also true whenever gameState is not COMBAT, so taps are ignored during init and after the
    /// battle, and the AI watchdog uses its longer interval then.
    /// </summary>
    public bool isPaused
    {
        get
        {
            return pause || (bool)pauseByMission || gameState != IgGameState.COMBAT;
        }
    }
    /// <summary>
    /// While any holder is in it, the save-oriented idle check reports busy, which keeps autosave
    /// from running.
    /// </summary>
    [DoNotSerialize]
    public IgLocker lockSaveMission = new IgLocker();
    /// <summary>
    /// Serialized with the level. OnDeserialized calls UpdateGrid on it once the level is back.
    /// </summary>
    [Serialize]
    public IgShadowMap shadowmap = new IgShadowMap();

    [DoNotSerialize]
    public bool debugAI = false;
    [DoNotSerialize]
    public bool debugGrid = false;
    [DoNotSerialize]
    public bool debugGraph = false;
    [DoNotSerialize]
    public bool debugScript = false;

    /// <summary>
    /// One limit per IgUnit.Class value, so the array length follows the enum's size.
    /// </summary>
    [SerializeField, Serialize]
    public int[] enemyLimits = new int[IgUtils.EnumValuesCount<IgUnit.Class>()];

    [HideInInspector, DoNotSerialize]
    public IgCombatUI CombatUI;

    [DoNotSerialize]
    public IgUnit selectedAllyUnit;
    [DoNotSerialize]
    public IgUnit selectedEnemyUnit;

    /// <summary>
    /// True from StartTurn until StartTurnImpl has fired its turn-start events. While set, the
    /// save-oriented idle check fails, so no save captures a half-started turn.
    /// </summary>
    [DoNotSerialize]
    private bool processStartTurn = false;

    /// <summary>
    /// Guards OnNextTurn against a second end-turn request. It is cleared in NextTurnImpl right
    /// after combat.NextTurn.
    /// </summary>
    [DoNotSerialize]
    public bool awaitTurnEnd { get; private set; }

    [Serialize]
    public IgMissionParameters missionParams
    {
        get;
        private set;
    }

    [DoNotSerialize]
    public event Action<IgUnit.Side> TurnEndEvent;
    [DoNotSerialize]
    public event Action TurnNextEvent;
    [DoNotSerialize]
    public event Action<IgUnit.Side> TurnStartEvent;
    [DoNotSerialize]
    public event Action NeedUpdatePath;

    /// <summary>
    /// Raised after any graph lock delegate changes and after deserialization, so listeners can
    /// redraw what depends on the graphs.
    /// </summary>
    [DoNotSerialize]
    public event Action ChangeWorldEvent;

    [DoNotSerialize]
    public event Action OneOfUnitsChangeEvent;

    [Serialize]
    public Reward reward;
    /// <summary>
    /// Snapshot fields written by PrepareToSaveGame just before serialization. They carry camera,
    /// profile, statistics, challenges, focus unit and mission id through the save, and
    /// OnDeserialized reads them back.
    /// </summary>
    [Serialize]
    private IgCamera.State storeCameraState;
    [Serialize]
    private byte[] storeProfile;
    [Serialize]
    private bool storedTutorialProfile = false;
    [Serialize]
    private IgStats storeStatistics;
    [Serialize]
    private IgChallengesManager storeChallenges;
    [Serialize]
    private IgUnit storeUnitInFocus;
    [Serialize]
    private string storeMissionId;
    /// <summary>
    /// Set when a save is wanted. Update retries every frame until CanSaveGame passes, and
    /// SaveMission clears it only after a write, or when prefs saving is blocked.
    /// </summary>
    [DoNotSerialize]
    public bool needSaveMission { get; private set; }
    /// <summary>
    /// Records whether the save was made at turn start. On load this picks a camera that looks at
    /// the active ally first, instead of plain user control.
    /// </summary>
    [Serialize]
    private bool storeOnStartTurn;
    /// <summary>
    /// Last prepared spawns passed to UpdateSpawnIndications, serialized so OnDeserialized can
    /// redraw the markers.
    /// </summary>
    [Serialize]
    private IgAutoSpawn.PreparedSpawn[] spawnIndications;
    /// <summary>
    /// Kept so AfterDeserialized can hand the same cells to the scene UI after a load.
    /// </summary>
    [Serialize]
    private int[] bossAttackCells;
    /// <summary>
    /// True from the moment StopCombat accepts a finishing state until PostCombat ends. While it is
    /// set, StopCombat only lets a first DEFEAT replace the pending state.
    /// </summary>
    [DoNotSerialize]
    public bool postCombatDelay { get; private set; }

    /// <summary>
    /// Grows by one entry per AddToMissionLog call and is saved with the level.
    /// </summary>
    [Serialize]
    public MissionLogEntry[] missionLog = new MissionLogEntry[0];
    /// <summary>
    /// Lets only one SelectAllyDelayed body run at a time. While it is held, _IsIdle returns false.
    /// </summary>
    [DoNotSerialize]
    private readonly IgRunningCoroutine runningCoroutineSelectAlly = new IgRunningCoroutine();

    /// <summary>
    /// When set, ExitToMissionsList routes to the first mission of the MEX pack instead of the
    /// usual menu path.
    /// </summary>
    [HideInInspector, Serialize]
    public bool isFirstTutorialGame = false;
    /// <summary>
    /// Found in the scene or made from the default prefab in Awake. The mission hooks
    /// (OnMissionInit, OnMissionStart, OnTurnStart, OnMissionEnd) run through its Exec.
    /// </summary>
    [Serialize]
    private IgMissionScript missionScript = null;
    /// <summary>
    /// Set by RestartMission and consumed by the next Update, which acts on it only if gameState is
    /// COMBAT; otherwise the request is dropped.
    /// </summary>
    [DoNotSerialize]
    private bool doRestart = false;

    /// <summary>
    /// Returns false when the singleton, the parameters or the mission is absent, so it is usable
    /// before a mission is set up.
    /// </summary>
    public static bool isTutorialMode
    {
        get
        {
            if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated)
                return false;

            IgMissionParameters missionParameters = IgSingletonMonoBehaviour<IgGame>.i.missionParams;
            if (missionParameters == null)
                return false;

            if (missionParameters.mission == null)
                return false;

            return missionParameters.mission.isTutorial;
        }
    }

    /// <summary>
    /// Set by the idle watchdog and by SaveMission, and reset after every IsIdle call.
    /// </summary>
    public static bool traceIsIdle = false;
    /// <summary>
    /// Coroutine return value that finishes once the game is idle (camera included), the singleton
    /// is gone or the deadline has passed. It latches at the first true result and stops the
    /// IsIdleWatchdog repeat at that point.
    /// </summary>
    private class _WaitUnitsIdle : CoroutineReturn
    {
        public _WaitUnitsIdle(float _timeout)
        {
            _finished = false;
            _time = Time.time + _timeout;
        }
        /// <summary>
        /// Leaves _time at 0, so the timeout test passes on the first poll once Time.time is above
        /// zero.
        /// </summary>
        public _WaitUnitsIdle()
        {
        }
        public override bool finished
        {
            get
            {
                if (!_finished)
                {
                    // Uses IsIdle(false, false), which also waits for the camera but does not
                    // apply the stricter save checks.
                    _finished = !IgSingletonMonoBehaviour<IgGame>.isInstantiated || IgSingletonMonoBehaviour<IgGame>.i.IsIdle(false, false) || Time.time > _time;
                    if (_finished)
                        IgSingletonMonoBehaviour<IgGame>.i.CancelInvoke("IsIdleWatchdog");
                }
                return _finished;
            }
            // Writes are ignored; only the getter's own polling can finish the wait.
            set { }
        }

        private float _time;
        private bool _finished;
    }

    /// <summary>
    /// Arms the watchdog after 5 seconds and returns a waiter with a 10-second limit. If the battle
    /// never goes idle, the caller resumes after 10 seconds anyway.
    /// </summary>
    public CoroutineReturn WaitUnitsIdle()
    {
        Invoke("IsIdleWatchdog", 5.0f);
        return new _WaitUnitsIdle(10.0f);
    }

    /// <summary>
    /// Sets traceIsIdle and schedules itself again every second until a finishing _WaitUnitsIdle
    /// cancels it.
    /// </summary>
    private void IsIdleWatchdog()
    {
        traceIsIdle = true;
        IgSingletonMonoBehaviour<IgGame>.i.Invoke("IsIdleWatchdog", 1.0f);
    }

    /// <summary>
    /// Returns false when no game exists; otherwise it is true while blockStatistics holds any
    /// holder.
    /// </summary>
    public static bool isStatisticsBlocked
    {
        get
        {
            if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated)
                return false;
            return IgSingletonMonoBehaviour<IgGame>.i.blockStatistics;
        }
    }

    [DoNotSerialize]
    public IgLocker blockStatistics = new IgLocker();
    public static bool isMiniTutorialMode
    {
        get
        {
            if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated)
                return false;

            IgMissionParameters missionParameters = IgSingletonMonoBehaviour<IgGame>.i.missionParams;
            if (missionParameters == null)
                return false;

            if (missionParameters.mission == null)
                return false;

            return missionParameters.mission.isMiniTutorial;
        }
    }

    /// <summary>
    /// Sets up everything that does not depend on mission parameters: world origin, gravity, UI
    /// lookup, event handlers, graphs and the mission script.
    /// </summary>
    public override bool Awake()
    {
        // When base.Awake reports false, none of the wiring below runs.
        if (!base.Awake())
            return false;

        IgDebug.Timer("mission").Checkpoint("Awake");

        IgPlatform.Init();

        transform.position = Vector3.zero;
        // Gravity is set explicitly to 9.8 downward on Y for every mission scene.
        Physics.gravity = new Vector3(0.0f, -9.8f, 0.0f);
        CombatUI = IgPrefabRef.FindChild(gameObject, "CombatUI").GetComponent<IgCombatUI>();

        // Pause changes are forwarded to the mission script, every game event is routed back
        // through OnDispatchGameEvent, and field taps go to OnFieldTap.
        pause.onChange += OnPause;
        IgGameEvent.AddHandler(OnDispatchGameEvent);
        IgSingletonMonoBehaviour<IgInput>.instance.onTap += OnFieldTap;

        grid = IgSingletonMonoBehaviour<IgGrid>.instance;
        graph = new IgGraph();
        visibility = new IgGraph();
        combat = IgSingletonMonoBehaviour<IgCombat>.instance;
        reward = new Reward();
        reward.lootChest = null;
        shadowmap.shadowFactor = 1f;
        // Both graphs are built only when a grid singleton exists; without one they stay empty.
        if (grid != null)
        {
            graph.BuildMovementGraph(grid);
            visibility.BuildVisibilityGraph(grid);
        }

        // During deserialization the mission script comes from the save, so none is searched for
        // or created here.
        if (!LevelSerializer.IsDeserializing)
        {
            missionScript = FindObjectOfType(typeof(IgMissionScript)) as IgMissionScript;
            if (missionScript == null)
            {
                GameObject go = Instantiate(LoadDefaultMissionPrefab()) as GameObject;
                go.name = "_mission_";
                missionScript = go.GetComponent<IgMissionScript>();
            }
        }

        postCombatDelay = false;
        // Both states start at the enum default, which is below INIT, so Update does nothing until
        // InitMission runs.
        gameState = newGameState = default(IgGameState);
        return true;
    }

    /// <summary>
    /// Chooses how to start a fresh mission: if parameter fetching returns false and the mission
    /// names geometry, the geometry is streamed first and PreInitMission starts only after a
    /// successful load; otherwise PreInitMission starts at once.
    /// </summary>
    void Start()
    {
        if (!LevelSerializer.IsDeserializing)
        {
            bool initWithPreLoading = true;
            // Only when FetchMissionParameters returns false are loading tips and geometry
            // streaming considered.
            if (!IgMissionLoader.FetchMissionParameters(this, missionScript.GetMissionVariant()))
            {
                if (IgSingletonMonoBehaviour<IgLoadingUI>.isInstantiated)
                    IgSingletonMonoBehaviour<IgLoadingUI>.i.SetTips(IgGameTips.GetTipsForStartMission(missionParams));
                if (missionParams != null &&
                    missionParams.mission != null &&
                    missionParams.mission.geometry != null &&
                    missionParams.mission.geometry.Length > 0)
                {
                    initWithPreLoading = false;
                    // On a failed geometry load the callback does nothing, so PreInitMission is
                    // not started.
                    IgProgress progress = IgSingletonMonoBehaviourAuto<IgApp>.i.LoadLevelAsync(null, missionParams.mission.geometry, (bool success) =>
                    {
                        if (success)
                        {
                            StartCoroutine(PreInitMission());
                        }
                    });
                    IgSingletonMonoBehaviour<IgLoadingUI>.instance.Setup(progress);
                }
            }

            if (initWithPreLoading)
            {
                StartCoroutine(PreInitMission());
            }
        }

        // Assigned on every Start, including during deserialization.
        gameUUID = IgUtils.MakeUUID();

        IgSingletonMonoBehaviourAuto<IgAudioManager>.i.EnableSfxSounds();
        IgSingletonMonoBehaviourAuto<IgAudioManager>.i.Start();
    }

    /// <summary>
    /// Hands each fired game event to IgGameEvent.Dispatch with this game as the receiver.
    /// </summary>
    private void OnDispatchGameEvent(IgGameEvent e)
    {
        IgGameEvent.Dispatch(this, e);
    }

    /// <summary>
    /// Runs the mission-script init, seeds combat and starts the per-mission systems, then shows
    /// the right loading-screen choice. The choice calls InitMission, and dismissing the loading
    /// screen calls StartMission.
    /// </summary>
    private IEnumerator PreInitMission()
    {
        if (LevelSerializer.IsDeserializing)
            yield break;

        // Two empty frames let the freshly loaded scene finish its own setup before the mission
        // init runs.
        yield return null;
        yield return null;
        IgDebug.Timer("mission").Checkpoint("PreInit");

        // OnMissionInit runs with difficulty forced to IgMissionDifficultyLim.max. The saved value
        // comes back only on the restart branch; the other branches set difficulty through
        // InitMission or the skirmish HARD assignment.
        IgMissionDifficulty storedDiff = missionParams.difficulty;
        missionParams.difficulty = IgMissionDifficultyLim.max;
        missionScript.Exec("OnMissionInit");
        // A restart reuses the seed saved by PostMission, so the restarted level reproduces the
        // same level seed. A fresh start hashes the current time string instead.
        int seed = missionParams.onRestart ? missionParams.seed : (System.DateTimeOffset.Now.ToString().GetHashCode());
        combat.OnStart(missionParams.mission != null ? missionParams.mission.ident : null, seed);
        IgSingletonMonoBehaviour<IgAi>.instance.OnStart();
        IgSingletonClassic<IgStats>.i.OnStartMission();
        IgSingletonClassic<IgChallengesManager>.i.UpdateProfileChallengesList();
        IgSingletonClassic<IgChallengesManager>.i.OnStartMission();
        IgSingletonClassic<IgAchievementsManager>.i.OnStartMission();

        CombatUI.InitHandlers();
        HideUserPanels(false);
        CombatUI.Notification.Disable(this);

        yield return null;
        yield return null;
        IgDebug.Timer("mission").Checkpoint("TapToContinue");
        // A full tutorial (not a mini tutorial, not a restart) goes straight to EASY after a tap.
        // Skirmish runs HARD with no prompt. A restart restores the old difficulty after a tap.
        // Any other mission asks the player to choose.
        if (isTutorialMode && !isMiniTutorialMode && !missionParams.onRestart)
        {
            IgSingletonMonoBehaviour<IgLoadingUI>.instance.ShowTapToContinue(() =>
            {
                InitMission(IgMissionDifficulty.EASY);
            });
            IgSingletonMonoBehaviour<IgLoadingUI>.i.onDismissed += () =>
            {
                StartMission();
            };
        }
        else
        {
            // Skirmish starts immediately and dismisses the loading screen itself, so it never
            // subscribes to onDismissed.
            if (missionParams.mission != null && missionParams.mission.skirmish)
            {
                missionParams.difficulty = IgMissionDifficulty.HARD;
                InitMission(missionParams.difficulty);
                StartMission();
                IgSingletonMonoBehaviour<IgLoadingUI>.i.Dismiss();
            }
            else if (missionParams.onRestart)
            {
                // Cleared here so a later restart of this session goes through the same branch
                // only when PostMission sets it again.
                missionParams.onRestart = false;
                missionParams.difficulty = storedDiff;
                IgSingletonMonoBehaviour<IgLoadingUI>.instance.ShowTapToContinue(() =>
                {
                    InitMission(missionParams.difficulty);
                });

                IgSingletonMonoBehaviour<IgLoadingUI>.i.onDismissed += () =>
                {
                    StartMission();
                };
            }
            else
            {
                // The difficulty picked in the UI is passed straight to InitMission.
                IgSingletonMonoBehaviour<IgLoadingUI>.i.ShowDifficultySelection(missionParams, diff =>
                {
                    InitMission(diff);
                });

                IgSingletonMonoBehaviour<IgLoadingUI>.i.onDismissed += () =>
                {
                    StartMission();
                };
            }
        }
    }

    /// <summary>
    /// Moves the game into INIT with the chosen difficulty, which is applied to the parameters, the
    /// AI settings and combat. It then fires MissionStart, makes sure one ally and one enemy are
    /// selected, and sets up the camera and music. Combat does not begin until StartCombat is
    /// called.
    /// </summary>
    private void InitMission(IgMissionDifficulty difficulty)
    {
        if (LevelSerializer.IsDeserializing)
            return;

        // gameState and newGameState are set together, so the next Update sees no transition and
        // PreCombat does not run yet.
        gameState = newGameState = IgGameState.INIT;
        missionParams.difficulty = difficulty;
        LORROTEC.FendeTia.Ai.AiSettings.Instance.Difficulty = difficulty;
        combat.SetDifficulty(difficulty);

        if (missionParams.mission != null)
        {
            IgGameEvent.Fire(new IgGameEvent.MissionStart
            {
                mission = missionParams.mission,
                difficulty = missionParams.difficulty,
                team = IgSingletonMonoBehaviour<IgCombat>.i.playerTeam,
            });
        }

        // Keeps an earlier selection when it is still a valid ally; otherwise the first alive
        // Team1 unit that belongs to the player team is used.
        if (selectedAllyUnit == null || !combat.IsAlly(selectedAllyUnit))
        {
            selectedAllyUnit = Array.Find(IgUnit.units, arg => arg.alive && arg.includeToPlayerTeam && arg.side == IgUnit.Side.Team1);
        }
        if (selectedEnemyUnit == null || !combat.IsEnemy(selectedEnemyUnit))
        {
            // Falls back to the first alive Team2 unit; with no alive enemies the old value stays.
            if (IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length > 0)
                selectedEnemyUnit = IgUnit.FindAliveUnits(IgUnit.Side.Team2)[0];
        }

        IgSingletonMonoBehaviour<IgCamera>.instance.ResetState();
        IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads();

        // A camera task supplied by the mission script takes precedence over centring on the
        // selected ally.
        if (missionScript.missionStartCameraTask != null)
        {
            IgCamera.Script(missionScript.missionStartCameraTask);
        }
        else if (selectedAllyUnit != null)
        {
            IgCamera.Script(new IgCameraLookAt(selectedAllyUnit, 0f));
        }

        // Music is started only if nothing is playing, so a track already running from loading
        // continues.
        if (!IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.isPlaying)
        {
            if (missionParams.mission == null)
                IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.Play(IgAudioManager.TypeSound.Mission);
            else
                IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.Play(missionParams.mission.sound_type);
        }
    }

    /// <summary>
    /// Runs the script's OnMissionStart hook. The battle itself begins only when StartCombat is
    /// requested and Update sees the INIT to COMBAT step.
    /// </summary>
    public void StartMission()
    {
        missionScript.Exec("OnMissionStart");
    }

    /// <summary>
    /// Ignored outside COMBAT, so a defeat cannot be triggered during init or after the mission has
    /// ended.
    /// </summary>
    public void DefeatMission()
    {
        if (gameState != IgGameState.COMBAT)
            return;
        missionScript.DefeatMissionEnd();
    }

    /// <summary>
    /// Only a request; Update runs PreCombat when it sees INIT change to COMBAT.
    /// </summary>
    public void StartCombat()
    {
        newGameState = IgGameState.COMBAT;
    }

    /// <summary>
    /// Runs once on the INIT to COMBAT step. It initialises the selected units, then refreshes the
    /// graph locks so the first turn sees current blockers, shows the panels, marks the mission as
    /// played, applies secret skills and finally starts the first turn.
    /// </summary>
    private void PreCombat()
    {
        if (selectedAllyUnit != null && combat.IsAlly(selectedAllyUnit))
        {
            combat.InitAlly(selectedAllyUnit);
        }
        if (selectedEnemyUnit != null && combat.IsEnemy(selectedEnemyUnit))
        {
            combat.InitEnemy(selectedEnemyUnit);
        }

        // Both graphs are refreshed before StartTurn, because turn start and auto-select rely on
        // current locks.
        UpdateMovementGraph();
        UpdateVisibilityGraph();

        ShowUserPanels();
        CombatUI.OnChangeActiveTargets();

        if (missionParams.mission != null)
            IgSingletonClassic<IgPlayerProfile>.i.SetMissionPlayed(missionParams.mission.ident);

        SecretSkills();

        StartTurn();
    }

    /// <summary>
    /// Applies every skill listed in the game options' secretSkills to each unit that FindUnits
    /// returns for Team2. Skills that fail to build are skipped. Nothing is applied in tutorial
    /// mode.
    /// </summary>
    private void SecretSkills()
    {
        if (isTutorialMode)
            return;

        if (!IgSingletonClassic<IgGameOptions>.isInstantiated ||
            IgSingletonClassic<IgGameOptions>.instance.secretSkills == null ||
            IgSingletonClassic<IgGameOptions>.instance.secretSkills.Length == 0)
            return;

        // FindUnits is used rather than FindAliveUnits, so the loop covers whatever FindUnits
        // returns for Team2.
        IgUnit[] enemies = IgUnit.FindUnits(IgUnit.Side.Team2);
        if (enemies == null)
            return;

        var skills = IgSingletonClassic<IgGameOptions>.instance.secretSkills;
        for (int i = 0; i < enemies.Length; ++i)
        {
            for (int j = 0; j < skills.Length; ++j)
            {
                // Each skill is built with the enemy as its owner and then used on that same
                // enemy.
                var sk = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill(skills[j]), IgSkill.Type.Other, null, enemies[i]);
                if (sk == null)
                    continue;

                IgUnitParams.UpdateSkill(sk);
                IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(sk, enemies[i], false);
            }
        }
    }

    /// <summary>
    /// VICTORY, DEFEAT, SURRENDER and RESTART end a mission; INIT and COMBAT do not.
    /// </summary>
    private static bool IsFinishGameState(IgGameState state)
    {
        switch (state)
        {
            case IgGameState.VICTORY:
            case IgGameState.DEFEAT:
            case IgGameState.SURRENDER:
            case IgGameState.RESTART:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns true when the requested end state is accepted. The first accepted finishing state
    /// hides the panels, disables switches and starts postCombatDelay; the change itself is applied
    /// by the next Update.
    /// </summary>
    public bool StopCombat(IgGameState state)
    {
        // During the post-combat phase only a DEFEAT that is neither current nor already pending
        // is accepted; everything else is refused.
        if (postCombatDelay)
        {
            if (state == IgGameState.DEFEAT && gameState != IgGameState.DEFEAT && newGameState != IgGameState.DEFEAT)
            {
                newGameState = state;
                return true;
            }

            return false;
        }

        // From INIT or COMBAT only finishing states are accepted. From any finished state every
        // request is refused, so a second VICTORY or SURRENDER is ignored.
        switch (gameState)
        {
            case IgGameState.INIT:
            case IgGameState.COMBAT:
                if (IsFinishGameState(state))
                {
                    HideUserPanels(true);
                    // Adds this game as a holder of IgSwitch.disableSwitches; OnDestroy removes it
                    // again.
                    IgSwitch.disableSwitches += this;
                    newGameState = state;
                    postCombatDelay = true;
                    return true;
                }
                else
                {
                    return false;
                }

            default:
                return false;
        }
    }

    /// <summary>
    /// checkDefeat is passed through to HideItemsPanel, so the items panel can react to defeat when
    /// combat stops.
    /// </summary>
    private void HideUserPanels(bool checkDefeat)
    {
        CombatUI.HideMainPanel(this);
        CombatUI.HideUnitHUD(this);
        CombatUI.HideItemsPanel(this, checkDefeat);
        IgSingletonMonoBehaviour<IgInput>.instance.Disable(this);
    }

    private void ShowUserPanels()
    {
        CombatUI.ShowMainPanel(this);
        CombatUI.Notification.Enable(this);
    }

    /// <summary>
    /// Input, the unit HUD and (for Team1 only) the items panel are shown only when the current
    /// side is controlled by the player.
    /// </summary>
    private void ShowPlayerPanels()
    {
        if (combat.IsControledByPlayer(combat.side))
        {
            IgSingletonMonoBehaviour<IgInput>.instance.Enable(this);
            CombatUI.ShowUnitHUD(this);
            if (combat.side == IgUnit.Side.Team1)
                CombatUI.ShowItemsPanel(this);
        }
    }

    /// <summary>
    /// Wraps up a battle that Update has moved into VICTORY, DEFEAT, RESTART or SURRENDER. Order:
    /// wait for idle, turn a hollow victory into a defeat, fire MissionEnd, compute and commit the
    /// reward, clear the autosave, send statistics, bury the dead, then release postCombatDelay.
    /// </summary>
    private IEnumerator PostCombat()
    {
        // Each WaitUnitsIdle ends after at most 10 seconds even if units stay busy.
        yield return WaitUnitsIdle();

        // If every ally is dead after a victory, the defeat box is offered (for a phoenix
        // resurrection) regardless of side; only when all allies are still dead after it closes
        // does the victory become a defeat.
        if (gameState == IgGameState.VICTORY)
        {
            ShowDefeatBoxIfNeed(true);
            while (IgSingletonMonoBehaviour<IgCombatUI>.i.IsShownDefeatBox())
                yield return null;
            yield return WaitUnitsIdle();

            if (IgMissionScript.AllAlliesIsDead())
            {
                missionScript.DefeatMissionEnd();
                yield break;
            }
        }

        // Switches to the main profile before mission results are read from it and saved into it.
        IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();

        int enemies_count = IgUnit.FindUnits(IgUnit.Side.Team2).Length;
        int survivors_count = IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length;
        var wasVictory = false;
        var maxRound = 0;
        if (missionParams.mission != null)
        {
            // Both values are read before the MissionEnd event fires and before
            // CommitProfileChanges, and they feed the skirmish reward rules.
            wasVictory = IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(missionParams.mission.ident);
            maxRound = IgSingletonClassic<IgPlayerProfile>.i.MaxMissionRound(missionParams.mission.ident);
            IgGameEvent.Fire(new IgGameEvent.MissionEnd
            {
                mission = missionParams.mission,
                difficulty = missionParams.difficulty,
                missionResults = gameState == IgGameState.VICTORY ? missionScript.GetMissionResults() : null,
                victory = gameState == IgGameState.VICTORY,
                surrender = gameState == IgGameState.SURRENDER || gameState == IgGameState.RESTART,
                restart = gameState == IgGameState.RESTART,
                team = missionParams.team.Where(x => x != null && !string.IsNullOrEmpty(x.statId)).Count(),
                enemies = enemies_count,
                survivors = survivors_count,
                boss = IgUnit.units.Any(x => x.isMaxiBoss),
                perfect = (gameState == IgGameState.VICTORY ? missionScript.IsMissionPerfect() : false),
                mode = missionScript.GetMode(),
                skirmishRounds = missionScript.GetSkirmishRounds(),
            });
        }

        IgSingletonClassic<IgChallengesManager>.i.OnEndMission();
        IgSingletonClassic<IgAchievementsManager>.i.OnEndMission();

        // The reward is computed and committed to the profile before the autosave is cleared, so
        // the continue slot no longer holds a finished mission.
        CalculateReward(gameState, wasVictory, maxRound);
        CommitProfileChanges();
        ClearContinueGame();

        // Reports lootMoney, not totalMoney, to the mission-end statistics.
        IgStatistics.MissionEnd(missionParams.mission, missionParams.difficulty, reward.lootMoney, false);
        if (missionParams.mission != null)
        {
            // The status string is the lower-cased enum name, and it also names the second event,
            // for example "Mission victory".
            string status = gameState.ToString().ToLowerInvariant();
            int wounded = combat.playerTeam.Count(x => x.health < x.maxHealth);
            int dead = combat.playerTeam.Count(x => x.dead);

            // Survivors are sent as a percentage of all Team2 units; for example 2 alive out of 8
            // gives 25, and an enemy count of 0 gives 0 instead of dividing by zero.
            IgStatistics.Event("Mission End", new string[] {
                "mission", missionParams.mission.ident,
                "mission_uuid", IgGame.GameUUID(),
                "status", status,
                "rating", reward.rating.ToString(),
                "dead", dead.ToString(),
                "wounded", wounded.ToString(),
                "survivors", (enemies_count > 0 ? survivors_count * 100 / enemies_count : 0).ToString(),
                "time", IgSingletonClassic<IgStats>.i.mission.time.ToString("F0", CultureInfo.InvariantCulture),
            });

            IgStatistics.Event("Mission " + status, new string[] {
                "mission", missionParams.mission.ident,
                "mission_uuid", IgGame.GameUUID()
            });
        }

        // Corpses are buried between two idle waits, so burial starts only after other animations
        // end and postCombatDelay is cleared only after burial finishes.
        yield return WaitUnitsIdle();
        BuryAllDeadBodies(true);
        yield return WaitUnitsIdle();

        // Clearing this lets StopCombat refuse everything again, because gameState is now a
        // finished state.
        postCombatDelay = false;
    }

    /// <summary>
    /// A full tutorial skips results: it reports a surrender start-end event and leaves at once.
    /// Any other mission runs the normal PostCombat and then shows the mission-end screen.
    /// </summary>
    private IEnumerator Surrender()
    {
        IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();

        if (isTutorialMode && !isMiniTutorialMode)
        {
            if (missionParams != null && missionParams.mission != null)
                IgStatistics.MissionStartEnd(missionParams.mission, missionParams.difficulty, IgStatistics.MissionEvent.Surrender);
            ExitToMissionsList();
            yield break;
        }

        // StartExtendedCoroutine lets this coroutine wait for PostCombat to finish before
        // StopMission runs.
        yield return this.StartExtendedCoroutine(PostCombat());
        StopMission();
    }

    /// <summary>
    /// Shows the end screen only when gameState is a finishing state.
    /// </summary>
    public void StopMission()
    {
        if (!IsFinishGameState(gameState))
            return;
        CombatUI.ShowMissionEnd();
    }

    /// <summary>
    /// Continues after the end screen. RESTART reloads the same scene with onRestart and the
    /// current level seed, SURRENDER returns to the mission list, and other states run the script's
    /// OnMissionEnd.
    /// </summary>
    public void PostMission()
    {
        if (gameState == IgGameState.RESTART)
        {
            // onRestart and seed are read by PreInitMission in the reloaded scene to reuse the
            // seed and skip the difficulty prompt.
            missionParams.onRestart = true;
            missionParams.seed = combat.GetLevelSeed();
            IgMissionLoader.Parameters = missionParams;
            IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () =>
            {
                IgSingletonMonoBehaviour<IgLoadingUI>.instance.Setup(IgSingletonMonoBehaviourAuto<IgApp>.i.LoadLevelAsync(missionParams.mission.scene, missionParams.mission.geometry, null));
            };
            IgSingletonMonoBehaviour<IgLoadingUI>.instance.BringIn(IgGameTips.GetTipsForStartMission(IgMissionLoader.Parameters));
        }
        else if (gameState != IgGameState.SURRENDER)
        {
            // Reached for VICTORY and DEFEAT; the script's handler decides what follows.
            missionScript.Exec("OnMissionEnd");
        }
        else
        {
            IgSingletonMonoBehaviour<IgGame>.instance.ExitToMissionsList();
        }
    }

    /// <summary>
    /// Per-frame driver: handles a pending restart, retries a wanted save, reports unit changes,
    /// and applies the requested state, starting the coroutine or setup that matches the
    /// transition.
    /// </summary>
    public void Update()
    {
        if (LevelSerializer.IsDeserializing)
            return;

        // A restart sets gameState directly, without going through newGameState, and ends this
        // frame's work.
        if (doRestart)
        {
            doRestart = false;
            if (gameState == IgGameState.COMBAT)
            {
                gameState = IgGameState.RESTART;
                this.StartExtendedCoroutine(Restart());
                return;
            }
        }

        // Nothing else runs before InitMission has moved the game into INIT or later.
        if (gameState < IgGameState.INIT)
            return;

        // The save retry comes before the pause test, so a pending save can still be written while
        // the game is paused.
        if (needSaveMission && CanSaveGame(false))
        {
            SaveMission(true, saveGameProperty);
        }

        // Pausing freezes unit-change reports and state transitions until every holder is
        // released.
        if (pause)
            return;

        // Listeners are told at most once per frame that some unit changed.
        if (IgUnit.CheckOneOfUnitsChange())
        {
            if (OneOfUnitsChangeEvent != null)
                OneOfUnitsChangeEvent();
        }

        // The only point where a requested state becomes current; each transition starts at most
        // one follow-up action.
        var gameStateOld = gameState;
        gameState = newGameState;
        if (gameState != gameStateOld)
        {
            // Resends the pause state to the mission script on every transition; OnPause forces it
            // to true for SURRENDER.
            OnPause(pause);

            // PreCombat runs only for the INIT to COMBAT step, so a COMBAT reached in any other
            // way skips setup.
            if (gameStateOld == IgGameState.INIT && gameState == IgGameState.COMBAT)
            {
                PreCombat();
            }
            else if (gameState == IgGameState.DEFEAT || gameState == IgGameState.VICTORY)
            {
                this.StartExtendedCoroutine(PostCombat());
            }
            else if (gameState == IgGameState.SURRENDER)
            {
                this.StartExtendedCoroutine(Surrender());
            }
        }
    }

    /// <summary>
    /// Copies everything that lives outside the serialized level into the store* fields. It returns
    /// false when the profile cannot be written to binary, and SaveMission then abandons the save.
    /// </summary>
    private bool PrepareToSaveGame()
    {
        storeCameraState = IgSingletonMonoBehaviour<IgCamera>.i.state;
        storeStatistics = IgSingletonClassic<IgStats>.i;
        storeChallenges = IgSingletonClassic<IgChallengesManager>.i;
        storedTutorialProfile = IgSingletonClassic<IgPlayerProfile>.i.IsTutorialProfile();
        // The profile is saved as a binary blob inside the level save, so loading restores the
        // profile as it was at save time.
        storeProfile = IgSingletonClassic<IgPlayerProfile>.i.SaveBinary();
        storeUnitInFocus = CombatUI.GetUnitInFocus();
        storeMissionId = missionParams.mission != null ? missionParams.mission.ident : null;
        missionScript.PrepareToSaveGame();
        // The mission script has already prepared itself by this point, even when the method
        // returns false.
        if (storeProfile == null)
            return false;
        return true;
    }

    /// <summary>
    /// Runs after the level is recreated from a save. It holds the pause, restores the profile from
    /// the stored binary and rebuilds the systems that are not serialized. AfterDeserialized,
    /// called once loading finishes, releases the pause and shows the UI.
    /// </summary>
    private IEnumerator OnDeserialized()
    {
        IgDebug.Timer("mission").Checkpoint("OnDeserialized Bgn");

        // This pause holder stays in place until AfterDeserialized removes it, so no turn logic
        // runs between the two.
        pause += this;

        if (storedTutorialProfile)
        {
            IgSingletonClassic<IgPlayerProfile>.i.SwitchToTutorial();
        }
        else
        {
            IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();
        }
        bool anticheatError;
        // If the profile binary fails to load, the game falls back to the main profile, reports a
        // cheat when the anticheat check failed, and marks the whole deserialization as failed.
        if (!IgSingletonClassic<IgPlayerProfile>.i.LoadBinary(storeProfile, out anticheatError))
        {
            IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();
            if (anticheatError)
            {
                IgSingletonClassic<IgPlayerProfile>.i.ReportCheat(false);
            }
            // Stops here with the pause still held; the failure is reported through
            // LevelSerializer.successDeserializing.
            LevelSerializer.successDeserializing = false;
            yield break;
        }
        // The snapshot references are released once the profile is back.
        storeProfile = null;
        storeStatistics = null;
        storeChallenges = null;

        shadowmap.UpdateGrid();
        IgSingletonMonoBehaviour<IgAi>.instance.OnStart();
        IgSingletonClassic<IgChallengesManager>.i.OnDeserialized();

        CombatUI.InitHandlers();
        HideUserPanels(false);
        CombatUI.Notification.Disable(this);

        IgSkill.UpdateSkillsOnDeserialized();
        IgUnit.UpdateUnitsOnDeserialized();

        // A save is only written in COMBAT, so a restored game resumes straight in COMBAT with no
        // pending transition.
        gameState = newGameState = IgGameState.COMBAT;
        IgSingletonMonoBehaviour<IgCamera>.i.state = storeCameraState;
        // If the save was taken at turn start and an active ally exists, the camera first looks at
        // that ally, then hands control to the user.
        if (storeOnStartTurn && combat.activeAlly != null)
            IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(new IgCameraLookAt(combat.activeAlly.gameObject), new IgCameraUserControl());
        else
            IgCamera.Script(new IgCameraUserControl());

        // The mission reference is looked up again from its id, rather than taken from the
        // serialized parameters.
        missionParams.mission = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(storeMissionId);

        if (ChangeWorldEvent != null)
            ChangeWorldEvent();

        // Three empty frames pass before the graphs are rebuilt, giving the restored objects time
        // to settle.
        yield return null;
        yield return null;
        yield return null;

        // Lock sets depend on live units and skills, so they are rebuilt only after the objects
        // are back.
        UpdateMovementGraph();
        UpdateVisibilityGraph();

        IgSingletonClassic<IgStats>.i.OnDeserialized(missionParams);

        UpdateSpawnIndications(spawnIndications);
        ShowDefeatBoxIfNeed(false);

        IgDebug.Timer("mission").Checkpoint("OnDeserialized End");
    }

    /// <summary>
    /// Finishes a load: releases the pause taken in OnDeserialized, removes the panel auto-pull-in
    /// holds added in OnFinishContinueGameLoad, restores focus and boss cells, shows panels and
    /// starts music.
    /// </summary>
    private void AfterDeserialized()
    {
        pause -= this;

        // Removes the holds that OnFinishContinueGameLoad placed on the task and counter panels;
        // on other load paths nothing was added.
        IgSingletonMonoBehaviour<IgCombatUI>.i.TaskPanel.autoPullInDisabled -= this;
        IgSingletonMonoBehaviour<IgCombatUI>.i.CounterPanel.autoPullInDisabled -= this;

        ShowUserPanels();
        CombatUI.OnChangeActiveTargets();
        CombatUI.FocusOnUnit(storeUnitInFocus, false);
        IgSingletonMonoBehaviour<IgSceneUI>.i.SetBossAttackCells(bossAttackCells, graph);
        ShowPlayerPanels();
        CombatUI.NextTurnButton.HideSkipAiButton();

        if (!IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.isPlaying)
        {
            if (missionParams.mission == null)
                IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.Play(IgAudioManager.TypeSound.Mission);
            else
                IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.Play(missionParams.mission.sound_type);
        }
    }

    /// <summary>
    /// Detaches the mission from shared systems: challenges, the game-event handler, the input
    /// block, the switch block and every coroutine.
    /// </summary>
    public override void OnDestroy()
    {
        // Tells the challenges manager that the mission is being torn down.
        IgSingletonClassic<IgChallengesManager>.i.OnDestroyMission();
        IgGameEvent.RmHandler(OnDispatchGameEvent);
        IgSingletonMonoBehaviour<IgInput>.instance.Enable(this);
        IgSwitch.disableSwitches -= this;
        StopAllCoroutines();
        base.OnDestroy();
    }

    /// <summary>
    /// Credits the reward to the profile, marks fallen team members as dead when resurrection is
    /// enabled, and then saves the profile once.
    /// </summary>
    public void CommitProfileChanges()
    {
        string mid = (missionParams.mission == null) ? "" : missionParams.mission.ident;
        ApplyReward(gameState, mid);

        // Dead units are recorded in the profile only in resurrection mode.
        if (IgPlayerProfile.isResurrectionEnabled)
        {
            foreach (IgUnit u in combat.playerTeam)
            {
                if (u.dead)
                    IgSingletonClassic<IgPlayerProfile>.i.SetUnitDead(u.statId);
            }
        }

        IgSingletonClassic<IgPlayerProfile>.i.Save();
    }

    /// <summary>
    /// 3 stars need the whole team alive at full health plus the script's max-reward condition, 2
    /// stars need everyone alive, and any other victory gets 1. Full health with no special
    /// condition still counts as 2, because full health implies all alive.
    /// </summary>
    private int CalculateVictoryRating()
    {
        bool allAlive;
        bool fullHealth;
        bool specialCondition;
        CalculateVictoryResults(out allAlive, out fullHealth, out specialCondition);
        if (fullHealth && specialCondition)
        {
            return 3;
        }
        else if (allAlive)
        {
            return 2;
        }

        return 1;
    }

    public bool HasSpecialCondition()
    {
        return missionScript.HasSpecialConditions();
    }

    /// <summary>
    /// fullHealth requires every team member alive with health equal to maxHealth; specialCondition
    /// comes from the mission script.
    /// </summary>
    public void CalculateVictoryResults(out bool allAlive, out bool fullHealth, out bool specialCondition)
    {
        fullHealth = combat.playerTeam.All(x => x.alive && x.health == x.maxHealth);
        allAlive = combat.playerTeam.All(x => x.alive);
        specialCondition = missionScript.IsMaxReward();
    }

    /// <summary>
    /// A mission pays a fixed reward when its reward field is above 0 or it is a skirmish. Such
    /// missions get no money from kills, and a separate reward formula is used.
    /// </summary>
    public bool ConstantReward()
    {
        if (missionParams != null)
        {
            IgDatabase.Mission m = missionParams.mission;
            if (m != null)
            {
                if (m.reward > 0)
                    return true;
                if (m.skirmish)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fills the reward struct from the outcome. RESTART pays nothing. Fixed-reward missions use
    /// the mission's reward field, or the skirmish rules. Other missions keep the loot collected by
    /// DropLoot and add a difficulty bonus and a star or loss modifier.
    /// </summary>
    private void CalculateReward(IgGameState state, bool wasVictory, int maxRound)
    {

        // A restart replaces the whole struct, so loot collected during the fight is dropped too.
        if (state == IgGameState.RESTART)
        {
            reward = new Reward();
            reward.lootChest = null;
            return;
        }

        IgDatabase database = IgSingletonClassic<IgDatabase>.instance;
        IgDatabase.GeneralVariables generalVariables = database.GetGeneralVariables();
        string missionId = (missionParams == null || missionParams.mission == null) ? "" : missionParams.mission.ident;
        IgDatabase.MissionVariables missionVariables = database.GetMissionVariables(missionId);

        // Only modFactor, bonus and rating are reset; lootMoney keeps the money DropLoot collected
        // during the fight.
        reward.modFactor = 0f;
        reward.bonusMoney = 0;
        reward.rating = 0;

        // Fixed-reward missions return at the end of this block and never reach the
        // star-percentage rules below.
        reward.constantReward = ConstantReward();
        if (reward.constantReward)
        {
            // Skirmish fills lootMoney itself from wave and victory rewards.
            if (missionParams.mission.skirmish)
            {
                CalculateSkirmishReward(state, wasVictory, maxRound);
            }
            else
            {
                // Example: reward 1000 on HARD with reward_base_factor_hard 1.5 gives bonus 500
                // and subtotal 1500; a 2-star rating with reward_bonus_part_medium 0.2 adds 300,
                // for a total of 1800.
                int reward_total = missionParams.mission.reward;
                float reward_factor = 0;

                if (state == IgGameState.VICTORY)
                {
                    reward.rating = CalculateVictoryRating();
                    // Any difficulty other than NORMAL or HARD keeps factor 1.0, so the bonus is
                    // 0.
                    switch (missionParams.difficulty)
                    {
                        default:
                            reward_factor = 1.0f;
                            break;
                        case IgMissionDifficulty.NORMAL:
                            reward_factor = generalVariables.reward_base_factor_normal;
                            break;
                        case IgMissionDifficulty.HARD:
                            reward_factor = generalVariables.reward_base_factor_hard;
                            break;
                    }

                    // Fixed rewards are rounded to 1, not 100, so small bonus parts are not lost.
                    reward.noRoundStep = true;
                    switch (reward.rating)
                    {
                        case 3:
                            reward.modFactor = generalVariables.reward_bonus_part_maximum;
                            break;
                        case 2:
                            reward.modFactor = generalVariables.reward_bonus_part_medium;
                            break;
                        default:
                            reward.modFactor = generalVariables.reward_bonus_part_minimum;
                            break;
                    }

                    reward.lootMoney = reward_total;

                    // Stored as the difference, so lootMoney plus bonusMoney equals the reward
                    // scaled by the difficulty factor.
                    reward.bonusMoney = Mathf.RoundToInt(reward_total * reward_factor) - reward_total;
                }
                else
                {
                    // On a loss the full reward sits in lootMoney and modFactor removes part of
                    // it; any chest found is forfeited.
                    reward.lootChest = null;
                    reward.bonusMoney = 0;
                    reward.lootMoney = reward_total;

                    // DEFEAT keeps 10% (1000 becomes 100 before rounding); SURRENDER and other
                    // states keep nothing.
                    if (state == IgGameState.DEFEAT)
                    {
                        reward.modFactor = -0.9f;
                    }
                    else
                    {
                        reward.modFactor = -1.0f;
                    }
                }
            }
            return;
        }

        // Non-fixed missions: victory adds a per-difficulty bonus and a star-based percentage;
        // defeat and surrender apply a percentage, usually negative, to the collected loot.
        switch (state)
        {
            case IgGameState.VICTORY:
                reward.rating = CalculateVictoryRating();

                // The configured values are percentages; for example reward_mod_threestar 30
                // becomes a modFactor of 0.3.
                switch (reward.rating)
                {
                    case 3:
                        // A 3-star result on a difficulty below EASY in the enum order gets only
                        // the two-star percentage.
                        reward.modFactor = (missionParams.difficulty < IgMissionDifficulty.EASY ? generalVariables.reward_mod_twostar : generalVariables.reward_mod_threestar) * 0.01f;
                        break;
                    case 2:
                        reward.modFactor = generalVariables.reward_mod_twostar * 0.01f;
                        break;
                    default:
                        reward.modFactor = generalVariables.reward_mod_onestar * 0.01f;
                        break;
                }

                // Any difficulty not listed gets the casual bonus.
                switch (missionParams.difficulty)
                {
                    case IgMissionDifficulty.EASY:
                        reward.bonusMoney = (int)missionVariables.reward_bonus_easy;
                        break;
                    case IgMissionDifficulty.NORMAL:
                        reward.bonusMoney = (int)missionVariables.reward_bonus_normal;
                        break;
                    case IgMissionDifficulty.HARD:
                        reward.bonusMoney = (int)missionVariables.reward_bonus_hard;
                        break;
                    default:
                        reward.bonusMoney = (int)missionVariables.reward_bonus_casual;
                        break;
                }

                break;
            // Defeat and surrender leave bonusMoney at 0 and scale only the loot collected during
            // the fight.
            case IgGameState.DEFEAT:
                reward.modFactor = generalVariables.reward_mod_loose * 0.01f;
                break;
            case IgGameState.SURRENDER:
                reward.modFactor = generalVariables.reward_mod_surrender * 0.01f;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Skirmish pay comes from completed waves and the victory reward; loot from the fight is
    /// discarded by starting lootMoney at 0.
    /// </summary>
    private void CalculateSkirmishReward(IgGameState state, bool wasVictory, int maxRound)
    {
        // Resets any loot gathered during the fight, so only wave and victory rewards are paid.
        reward.lootMoney = 0;

        var missionMode = missionScript.GetMode();
        // Waves pay only in SkirmishRound mode.
        if (missionMode == IgStats.MissionMode.SkirmishRound)
        {
            var roundsCompleted = missionScript.GetSkirmishRounds();
            // Pays only for a new best. Example: best 2, rounds 4, five wave rewards gives
            // reward_wave[3]; rounds 2 or fewer, or more than the array length, pays nothing.
            if (roundsCompleted > maxRound && roundsCompleted > 0 && roundsCompleted <= missionParams.mission.reward_wave.Length)
                reward.lootMoney += missionParams.mission.reward_wave[roundsCompleted - 1];
        }

        if (state == IgGameState.VICTORY)
        {
            // A mission already completed earlier pays reward_next instead of the first-clear
            // reward.
            if (wasVictory)
            {
                reward.lootMoney += missionParams.mission.reward_next;
            }
            else
            {
                reward.lootMoney += missionParams.mission.reward;
            }
            reward.rating = CalculateVictoryRating();
        }
        else
        {
            reward.lootChest = null;
        }
    }

    /// <summary>
    /// Credits totalMoney and puts the chest, if any, into the first empty loot slot below
    /// LOOT_CAP. When every slot is taken, the chest is not stored and place stays -1.
    /// </summary>
    private void ApplyReward(IgGameState state, string mid)
    {
        IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.instance;

        // Money is added even when it is 0, and before the chest is placed.
        profile.AddMoney(reward.totalMoney);

        int place = -1;

        // Slots are scanned from index 0, so the chest lands in the lowest free slot.
        if (!string.IsNullOrEmpty(reward.lootChest))
        {
            for (int i = 0; i < IgPlayerProfile.LOOT_CAP; ++i)
            {
                if (String.IsNullOrEmpty(profile.loot(i)))
                {
                    place = i;
                    profile.SetLoot(place, reward.lootChest);
                    break;
                }
            }
        }

        // Recorded so the end screen can tell which slot got the chest.
        reward.place = place;
    }

    /// <summary>
    /// Debug drawing: a 16-segment circle of the given radius, 0.05 above the ground, at each unit
    /// the skill's splash would hit from that cell.
    /// </summary>
    private void HighlightSplashDamageTargets(IgSkill skill, IgUnit target, IgCoord cell, Color color, float radius)
    {
        if (skill != null && target != null)
        {
            IgUnit[] targets = combat.FindSplashDamageUnits(skill, target, cell);

            foreach (IgUnit t in targets)
            {
                Vector3 center = t.position + new Vector3(0f, 0.05f, 0f);
                IgDebugDraw.Circle(center, radius, 16, color);
            }
        }
    }

    /// <summary>
    /// Returns the first alive, non-hidden unit in IgUnit.units order that occupies the cell, so a
    /// cell inside a multi-cell unit's zone returns that unit. Null when none.
    /// </summary>
    public IgUnit FindUnitInCell(IgCoord cell)
    {
        foreach (IgUnit u in IgUnit.units)
        {
            if (u.alive && u.OccupyCell(cell))
            {
                // Hidden units are skipped so a tap or query can reach a visible unit in the same
                // cell.
                if (CheckHideUnit(u))
                    continue;
                return u;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects every dead unit occupying the cell; the list is empty, never null, when there are
    /// none.
    /// </summary>
    public List<IgUnit> FindDeadUnitsInCell(IgCoord cell)
    {
        List<IgUnit> dead_units = new List<IgUnit>();
        foreach (IgUnit u in IgUnit.units)
        {
            if (u.dead && u.OccupyCell(cell))
            {
                dead_units.Add(u);
            }
        }

        return dead_units;
    }

    /// <summary>
    /// First unit occupying the cell that can be resurrected right now, or null.
    /// </summary>
    public IgUnit FindResurrectUnitInCell(IgCoord cell)
    {
        foreach (IgUnit u in IgUnit.units)
        {
            if (u.canResurrectNow && u.OccupyCell(cell))
            {
                return u;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds the graph nodes a unit stands on. A single-cell unit adds its coord; a unit with a zone
    /// adds every zone cell. Cells that are not on the movement graph (index -1) are skipped.
    /// </summary>
    public void AddUnitToBlockedNodes(HashSet<int> blockedNodes, IgUnit u)
    {
        if (u.unitZone == null)
        {
            int k = graph.FindNodeIndexAt(u.coord);
            if (k != -1 && !blockedNodes.Contains(k))
            {
                blockedNodes.Add(k);
            }
        }
        else
        {
            foreach (IgCoord item in u.unitZone.cells)
            {
                int k = graph.FindNodeIndexAt(item);
                if (k != -1 && !blockedNodes.Contains(k))
                {
                    blockedNodes.Add(k);
                }
            }
        }
    }

    /// <summary>
    /// Union of the node sets that stop movement. Alive units and skill-blocked nodes are optional;
    /// disabled walkable nodes are always included.
    /// </summary>
    public HashSet<int> MakeBlockedMovementNodes(bool units, bool skills = true)
    {
        HashSet<int> blockedNodes = new HashSet<int>();

        if (units)
        {
            foreach (IgUnit u in IgUnit.aliveUnits)
            {
                AddUnitToBlockedNodes(blockedNodes, u);
            }
        }


        // Skill-created blockers can be left out when a query cares only about static obstacles,
        // as FindNearestOpenDoorCell does with units.
        if (skills)
        {
            foreach (int k in combat.GetBlockedWalkableNodes())
            {
                if (!blockedNodes.Contains(k))
                {
                    blockedNodes.Add(k);
                }
            }
        }

        foreach (int k in combat.GetDisabledWalkableNodes())
        {
            if (!blockedNodes.Contains(k))
            {
                blockedNodes.Add(k);
            }
        }

        return blockedNodes;
    }

    /// <summary>
    /// Locks movement nodes from a snapshot of units and skills taken now. The delegate checks that
    /// fixed set, so it must be called again whenever units move, die or skills change the field.
    /// </summary>
    public void UpdateMovementGraph()
    {
        HashSet<int> blockedNodes = MakeBlockedMovementNodes(true, true);

        // blockedNodes.Contains is bound as the lock test, so the graph checks this set rather
        // than recomputing blockers.
        graph.SetNodeLockDelegate(blockedNodes.Contains);

        if (ChangeWorldEvent != null)
            ChangeWorldEvent();
    }

    /// <summary>
    /// Unlike the movement graph, the visibility lock is a live combat query, so it reflects
    /// changes without another call.
    /// </summary>
    public void UpdateVisibilityGraph()
    {
        visibility.SetNodeLockDelegate(combat.IsNodeVisibilityBlocked);

        if (ChangeWorldEvent != null)
            ChangeWorldEvent();
    }

    /// <summary>
    /// Fences lock links between nodes rather than nodes, so both graphs are rebuilt after the link
    /// delegate is set.
    /// </summary>
    public void OnUpdateFences()
    {
        graph.SetNodeLinkLockDelegate(IgCombat.i.IsBlockedFenceWalkableNodes);
        graph.UpdateMovementGraph(grid);
        visibility.UpdateVisibilityGraph(grid);

        if (ChangeWorldEvent != null)
            ChangeWorldEvent();
    }

    /// <summary>
    /// Distance is measured to the unit's position, not to the hit point, and only units whose
    /// alive state matches the argument count. Hidden units and bodies without a collider are
    /// skipped.
    /// </summary>
    public IgUnit TraceUnit(Ray ray, bool alive = true)
    {
        IgUnit picked = null;
        // This picks the hit unit nearest to the ray origin. Units outside the game are checked
        // only when no game unit was hit.
        float bestDist = float.PositiveInfinity;
        RaycastHit hit;

        foreach (IgUnit u in IgUnit.units)
        {
            if (CheckHideUnit(u))
                continue;
            // Only the body collider is tested; the ray's hit details are not used.
            var collider = u.resources.bodyResources.GetComponent<Collider>();

            if (collider && collider.Raycast(ray, out hit, float.PositiveInfinity))
            {
                float dist = Vector3.Distance(ray.origin, u.position);

                if (u.alive == alive && dist < bestDist)
                {
                    picked = u;
                    bestDist = dist;
                }
            }
        }

        if (picked != null)
            return picked;

        // Units outside the game are searched with the same rules, but only after the game units
        // gave no match.
        foreach (IgUnit u in IgUnit.nongameUnits)
        {
            if (CheckHideUnit(u))
                continue;
            var collider = u.resources.bodyResources.GetComponent<Collider>();
            if (collider && collider.Raycast(ray, out hit, float.PositiveInfinity))
            {
                float dist = Vector3.Distance(ray.origin, u.position);

                if (u.alive == alive && dist < bestDist)
                {
                    picked = u;
                    bestDist = dist;
                }
            }
        }

        return picked;
    }

    /// <summary>
    /// True only when the unit is listed in IgUnit.hidedUnits; a null unit or an empty list gives
    /// false.
    /// </summary>
    public static bool CheckHideUnit(IgUnit unit)
    {
        if (unit == null)
            return false;

        if (IgUnit.hidedUnits == null || IgUnit.hidedUnits.Length == 0)
            return false;

        return Array.FindIndex(IgUnit.hidedUnits, obj => obj == unit) != -1;
    }

    /// <summary>
    /// Prepares combat for a new active ally. The old ally's walk is interrupted. If a different
    /// ally is picked while a living enemy is targeted, the target is kept and both allies are
    /// marked modified; otherwise the target and active cell are cleared and paths are
    /// recalculated.
    /// </summary>
    private void OnNewAllySelect(IgUnit ally)
    {
        // The UnityEngine.Object bool conversion also treats destroyed units as absent.
        if (combat.activeAlly != null && (ally && combat.activeAlly))
            combat.activeAlly.InterruptFollowPath();

        // Reselecting the current ally falls into the else branch and clears the target.
        if (ally != null && ally != combat.activeAlly && combat.targetEnemy != null && combat.targetEnemy.alive)
        {
            if (combat.activeAlly && combat.activeAlly.alive)
            {
                combat.activeAlly.Modified();
                ally.Modified();
            }
        }
        else
        {
            // Setting activeCell to -1 clears the selected cell, so the next path request starts
            // from nothing.
            combat.targetEnemy = null;
            combat.activeCell = -1;
            if (NeedUpdatePath != null)
                NeedUpdatePath();
        }
    }

    /// <summary>
    /// Clears the active cell when no enemy is targeted, and marks the active ally modified when
    /// the enemy selection is cleared.
    /// </summary>
    public void OnNewEnemySelect(IgUnit enemy)
    {
        if (combat.targetEnemy == null)
        {
            combat.activeCell = -1;
            if (NeedUpdatePath != null)
                NeedUpdatePath();
        }

        // Deselecting an enemy marks the active ally modified so its displays refresh.
        if (enemy == null && combat.activeAlly != null)
            combat.activeAlly.Modified();
    }

    /// <summary>
    /// Choosing a cell drops the enemy target, since the two selections exclude each other.
    /// </summary>
    public void OnNewCellSelect()
    {
        combat.targetEnemy = null;
        if (NeedUpdatePath != null)
            NeedUpdatePath();
    }

    /// <summary>
    /// Central death handler. It strips skill effects, drops loot for enemy deaths caused by the
    /// player or by no owner, fixes up the selection, refreshes movement locks, optionally plays a
    /// long death under pause, and fires the Death event.
    /// </summary>
    public void OnUnitDie(IgUnit unit, IgSkill skill, IgUnit.DieReason reason)
    {
        IgUnit killer = skill != null ? skill.owner : null;
        bool isGunlayerTarget = unit.IsGunlayerTarget();

        combat.RemoveSkillEffectsFromUnit(unit);

        // Team1 victims drop nothing, and neither do kills by owners from other sides;
        // IgTutorialHacks.blockLoot turns off all drops.
        if (unit.side != IgUnit.Side.Team1 && !IgTutorialHacks.blockLoot)
        {
            if (skill == null || skill.owner == null || skill.owner.side == IgUnit.Side.Team1)
            {
                DropLoot(unit, skill, reason);
            }
        }

        // True during the Team1 side's turn when the victim did not start on Team1; it makes the
        // next ally get selected before the death animation instead of after it.
        bool nextAllySelected = ImmediatelySwitchAllyUnit(unit);
        // The killer is not on the ally side; in that case a dead target is not cleared here.
        bool immediatelySwitch = skill != null && skill.owner != null && skill.owner.side != IgSingletonMonoBehaviour<IgCombat>.instance.allySide;

        // If the dead unit was the active ally, another playable unit of the current side, the
        // closest one, is selected after a delay; if none is found, nothing is selected.
        if (combat.targetEnemy == unit && !immediatelySwitch)
        {
            OnNewEnemySelect(null);
            combat.targetEnemy = null;
        }
        else if (combat.activeAlly == unit)
        {
            // If immediatelySwitch is set but nextAllySelected is not, no replacement is chosen
            // here.
            if (!immediatelySwitch || nextAllySelected)
            {
                combat.activeCell = -1;
                IgUnit ally_unit = combat.FindClosestUnit(IgUnit.FindPlayableUnits(combat.side), combat.activeAlly);
                if (ally_unit != null)
                {
                    this.StartExtendedCoroutine(SelectAllyDelayed(ally_unit, unit, nextAllySelected));
                }
            }
        }

        // The dead unit no longer blocks its cell, so the movement locks are rebuilt.
        UpdateMovementGraph();

        // For a long death the camera watches the body until the death animation stops, then waits
        // one second while the game is paused; ResumeAfterCameraTask releases the pause after that
        // wait.
        if (unit.needLongDeath && skill != null && !skill.noLongDeath)
        {
            IgCameraTask waitWhilePlayed = new IgCameraWait(1.0f);
            pause += this;
            IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
                new IgCameraLookAt(unit.gameObject),
                new IgCameraWaitEvent(() =>
                {
                    return !unit.animator.IsPlayingDead();
                }),
                waitWhilePlayed,
                new IgCameraUserControl());
            StartCoroutine(ResumeAfterCameraTask(waitWhilePlayed));
        }

        // distance is the Manhattan cell distance to the killer, or int.MaxValue when there is no
        // killer.
        IgGameEvent.Fire(new IgGameEvent.Death
        {
            victim = unit,
            killer = killer,
            mission = missionParams.mission,
            skill = skill,
            distance = killer != null ? unit.coord.ManhattanDistance(killer.coord) : int.MaxValue,
            isGunlayerTarget = isGunlayerTarget,
            reason = reason,
        });

        IgSingletonMonoBehaviour<IgCombatUI>.i.DeathCommentTooltips(unit, killer);
    }

    /// <summary>
    /// Polls the camera task once per frame and releases this object's pause hold when the task has
    /// finished.
    /// </summary>
    IEnumerator ResumeAfterCameraTask(IgCameraTask waitTask)
    {
        while (!waitTask.finished)
            yield return null;
        pause -= this;
    }

    /// <summary>
    /// Pauses the game for the given number of seconds, then releases the hold.
    /// </summary>
    public void StartWaitingCoroutine(float time)
    {
        StartCoroutine(WaitingCoroutine(time));
    }

    private IEnumerator WaitingCoroutine(float time)
    {
        string blocker = string.Empty;
        pause += blocker;
        yield return new WaitForSeconds(time);
        pause -= blocker;
    }

    /// <summary>
    /// When the active ally switches sides, the closest remaining ally becomes active; when the
    /// targeted enemy switches, the target is cleared.
    /// </summary>
    public void OnUnitChangeSide(IgUnit unit, IgUnit.Side side)
    {
        IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.instance;
        if (unit == combat.activeAlly)
        {
            IgUnit ally = combat.FindClosestUnit(combat.FindAllies(unit), unit);
            OnNewAllySelect(ally);
            combat.activeAlly = ally;
        }
        else if (unit == combat.targetEnemy)
        {
            OnNewEnemySelect(null);
            combat.targetEnemy = null;
        }
    }

    /// <summary>
    /// Checks only the primary skill, with no cell given, and succeeds only when combat reports
    /// CantUseSkill.None.
    /// </summary>
    public bool CanAttack(IgUnit attacker, IgUnit attackee)
    {
        return combat.CanUseSkill(attacker.parms.primary, attackee, IgCoord.invalid) == IgCombat.CantUseSkill.None;
    }

    /// <summary>
    /// Runs SelectAllyImpl with the tutorial ally and enemy select blocks forced on, then restores
    /// their earlier values.
    /// </summary>
    bool SelectAliveAllyImpl(IgUnit nextUnit)
    {
        bool blockAllySelect = IgTutorialHacks.blockAllySelect;
        bool blockEnemySelect = IgTutorialHacks.blockEnemySelect;
        IgTutorialHacks.blockAllySelect = true;
        IgTutorialHacks.blockEnemySelect = true;
        var result = SelectAllyImpl(nextUnit);
        IgTutorialHacks.blockAllySelect = blockAllySelect;
        IgTutorialHacks.blockEnemySelect = blockEnemySelect;
        return result;
    }

    /// <summary>
    /// True when the side taking its turn is Team1 and the given unit did not start on Team1.
    /// </summary>
    bool ImmediatelySwitchAllyUnit(IgUnit unit)
    {
        return unit != null && IgSingletonMonoBehaviour<IgCombat>.i.side == IgUnit.Side.Team1 && unit.originalSide != IgUnit.Side.Team1;
    }

    /// <summary>
    /// Selects the replacement ally either before or after the dead unit's death animation and a
    /// one-second pause, then centres the camera on the new ally. It stops early if the selection
    /// is refused.
    /// </summary>
    private IEnumerator SelectAllyDelayed(IgUnit _unit, IgUnit _dead, bool immediately)
    {
        // Waits until any earlier run has finished, then holds the lock for the whole body, so two
        // deaths in a row select allies one after the other.
        yield return runningCoroutineSelectAlly.Wait();
        using (runningCoroutineSelectAlly.Lock())
        {
            if (immediately)
            {
                if (!SelectAliveAllyImpl(_unit))
                    yield break;
            }

            // Waits for the die clip only if the body has one; the one-second pause follows in
            // every case.
            if (_dead.body.animation.GetClip(IgUnitAnimator.a_die) != null)
                yield return new WaitForAnimation(_dead.body.gameObject, IgUnitAnimator.a_die);
            yield return new WaitForSeconds(1.0f);

            if (!immediately)
            {
                if (!SelectAliveAllyImpl(_unit))
                    yield break;
            }

            // The camera is centred only after a successful selection.
            SelectAllyCameraImpl(_unit, true);
        }
    }

    /// <summary>
    /// Refuses null or non-ally units. Otherwise it clears the enemy target, prepares selection
    /// state through OnNewAllySelect, and only then sets the new active ally, since OnNewAllySelect
    /// compares against the previous one.
    /// </summary>
    public bool SelectAllyImpl(IgUnit _unit)
    {
        if (_unit == null)
        {
            return false;
        }

        if (!combat.IsAlly(_unit))
        {
            return false;
        }

        combat.targetEnemy = null;
        OnNewAllySelect(_unit);
        combat.activeAlly = _unit;
        return true;
    }
    
    /// <summary>
    /// In turbo mode the camera is left alone. Otherwise it either centres on the unit or frames
    /// it, then returns control to the user.
    /// </summary>
    public static void SelectAllyCameraImpl(IgUnit _unit, bool _cameraCenter)
    {
        if (!IgSingletonMonoBehaviour<IgCombat>.i.turboMode)
        {
            IgCameraTask task;
            if (_cameraCenter)
            {
                task = new IgCameraLookAt(_unit.gameObject);
            }
            else
            {
                task = new IgCameraFocusOnUnit(_unit);
            }

            IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(task, new IgCameraUserControl());
        }
    }

    /// <summary>
    /// Moves the camera only when the selection was accepted.
    /// </summary>
    public void SelectAlly(IgUnit _unit, bool _cameraCenter)
    {
        if (SelectAllyImpl(_unit))
            SelectAllyCameraImpl(_unit,  _cameraCenter);
    }

    /// <summary>
    /// A tap on the field, on the cell where the camera's ray meets the grid: a bonus object there
    /// answers it; the unit there is selected (an ally made active, an enemy targeted), else the
    /// cell; a double tap on the selected cell walks the active ally there if it can reach and pay
    /// for the whole path. A paused battle takes no tap. What the tutorial blocks is refused; where
    /// it names the cell or the unit to pick (selectableCell, selectableUnit), only that one is
    /// taken, the named unit even while the select blocks hold.
    /// </summary>
    void OnFieldTap(Vector2 point, bool doubleTap)
    {
        Ray ray = IgCamera.getCamera.ScreenPointToRay(point);
        // The grid cell comes from projecting the screen point onto the ground plane, while units
        // and drops are found by raycasting; -1 means the tap missed the grid.
        int index = grid.FindCellIndexAt(IgCameraUtils.ProjectScreenPointOnPlane(IgCamera.getCamera, point));
        if (isPaused || index == -1)
            return;

        IgCoord cell = grid[index].coord;
        // A drop hit by the ray wins over one lying in the tapped cell.
        IgCombat.DropObject drop = combat.TraceDropObject(ray) ?? combat.GetDropObjectAtCell(index);
        IgBonusObject bonus = drop != null && drop.model != null ? drop.model.GetComponentInChildren<IgBonusObject>() : null;
        if (bonus != null)
            bonus.OnTap();

        // A unit hit by the ray wins over the one standing in the tapped cell.
        IgUnit unit = TraceUnit(ray) ?? FindUnitInCell(cell);
        // True when the tutorial names no cell, or when the tapped cell is the named one.
        bool cellAllowed = IgTutorialHacks.selectableCell == null || IgTutorialHacks.selectableCell == cell;
        var path = new IgCombat.PathDetails();
        if (unit != null && (IgTutorialHacks.selectableUnit != null ? unit == IgTutorialHacks.selectableUnit :
            !IgTutorialHacks.blockUnitSelect && !(combat.IsAlly(unit) ? IgTutorialHacks.blockAllySelect : IgTutorialHacks.blockEnemySelect)))
            CombatUI.SelectUnit(unit);
        else if (doubleTap && index == combat.activeCell)
        {
            // Moves only along a full path to this exact cell. Example: a path of 4 nodes needs at
            // least 3 steps available; a path of a single node, or a goal on a different node, is
            // refused.
            if (!IgTutorialHacks.blockUnitMove && cellAllowed && combat.BuildPath(combat.activeAlly, index, path) &&
                path.goalNode == graph.FindNodeIndexAt(cell) && path.path.Length > 1 && path.stepsAvailable >= path.path.Length - 1 &&
                combat.TryFollowPath(combat.activeAlly, path))
                TrackUnitWhileFollowPath(combat.activeAlly);
        }
        else if (!IgTutorialHacks.blockCellSelect && cellAllowed)
            CombatUI.SelectCell(index);
    }

    /// <summary>
    /// Ends the current side's turn once: blocks input, hides the action UI, tells listeners, and
    /// starts NextTurnImpl. Calls made while the turn is already ending are ignored.
    /// </summary>
    public void OnNextTurn()
    {
        if (awaitTurnEnd)
            return;

        awaitTurnEnd = true;
        IgSingletonMonoBehaviour<IgInput>.instance.Disable(this);
        CombatUI.HideUnitActions(this);
        CombatUI.HideUnitArrows(this);
        CombatUI.HideItemsPanel(this);
        if (TurnEndEvent != null)
            TurnEndEvent(combat.side);

        this.StartExtendedCoroutine(NextTurnImpl());
    }

    /// <summary>
    /// After units go idle, processes pickups for human sides, advances combat to the next side,
    /// clears awaitTurnEnd, fires PreStartTurn, and runs the script's OnTurnStart hook.
    /// </summary>
    private IEnumerator NextTurnImpl()
    {
        yield return WaitUnitsIdle();

        // Drop objects already checked for the side that is ending are cleared before contacts are
        // processed again.
        IgUnit.RemoveChekedDropObjects(combat.side);
        if (!combat.IsAiTeam(combat.side))
        {
            foreach (IgUnit u in IgUnit.units)
            {
                if (u.alive)
                {
                    combat.ProcessDropObjectsContact(u, u.coord, false);
                }
            }
        }

        // combat.NextTurn changes combat.side and combat.turn, so everything after this line
        // already refers to the new turn.
        combat.NextTurn();
        if (TurnNextEvent != null)
            TurnNextEvent();

        // Cleared before the script hook, so the hook or a later turn can end the turn again.
        awaitTurnEnd = false;

        IgGameEvent.Fire(new IgGameEvent.PreStartTurn
        {
            turn = combat.turn,
            side = combat.side,
        });

        // Stops the AI watchdog chain armed in StartTurnImpl for an AI turn.
        CancelInvoke("AITurnWatchdog");
        missionScript.Exec("OnTurnStart", combat.turn, combat.side);
    }

    /// <summary>
    /// Reschedules itself every 5 seconds, or every 10 while paused. It keeps repeating until
    /// NextTurnImpl cancels it.
    /// </summary>
    void AITurnWatchdog()
    {
        if (!isPaused)
            Invoke("AITurnWatchdog", 5.0f);
        else
            Invoke("AITurnWatchdog", 10.0f);
    }

    /// <summary>
    /// processStartTurn is set before the coroutine starts, so no save can slip in before the first
    /// yield.
    /// </summary>
    public void StartTurn()
    {
        processStartTurn = true;
        StartCoroutine(StartTurnImpl());
    }

    /// <summary>
    /// Turn-start sequence. For a player side it ticks down death countdowns and buries expired
    /// bodies. It then moves the camera, arms the AI watchdog, fires the start events, autosaves
    /// and auto-selects an ally for a player side, and shows the panels.
    /// </summary>
    public IEnumerator StartTurnImpl()
    {
        if (combat.IsControledByPlayer(combat.side))
        {
            // Phoenix resurrection marks are cleared at the start of each player-controlled turn.
            combat.ClearResurrectByPhoenix();

            foreach (IgUnit u in IgUnit.FindDeadUnits(combat.side))
            {
                // Only counts above 0 tick. For example a count of 2 becomes 1 and the unit shows
                // a balloon; a count of 1 becomes 0 and the body is shown, marked with blood and
                // buried.
                if (u.deathCountdown > 0)
                {
                    --u.deathCountdown;
                    if (u.deathCountdown == 0)
                    {
                        yield return IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
                            new IgCameraLookAt(u.gameObject)
                        );

                        u.CreateBloodSpot(true);

                        yield return new WaitForSeconds(1.0f);

                        u.BuryDeadBody(null, true, false);

                        while (!u.isIdle)
                            yield return null;
                    }
                    else
                    {
                        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(u, new IgLocString(IgLocTag.TLP_DEAD_MAN_WHOOP));
                    }
                }
            }
        }

        // In turbo mode an AI turn first looks at Team1's active ally for a quarter second;
        // otherwise a single frame passes.
        if (!combat.IsControledByPlayer(combat.side) && combat.turboMode)
        {
            yield return IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
                new IgCameraLookAt(combat.ActiveAlly(IgUnit.Side.Team1))
            );

            yield return new WaitForSeconds(0.25f);
        }
        else
        {
            yield return null;
        }

        // The watchdog first fires 30 seconds into an AI turn and then keeps repeating.
        if (combat.IsAiTeam(combat.side))
        {
            Invoke("AITurnWatchdog", 30.0f);
        }

        IgGameEvent.Fire(new IgGameEvent.StartTurn
        {
            turn = combat.turn,
            side = combat.side,
        });

        IgSingletonClassic<IgStats>.i.OnStartTurn();

        if (TurnStartEvent != null)
            TurnStartEvent(combat.side);

        // From here on the save-oriented idle check no longer treats the turn start as in
        // progress.
        processStartTurn = false;

        if (combat.IsControledByPlayer(combat.side))
        {
            IgSingletonClassic<IgChallengesManager>.i.FlushEvents();

            // needSaveMission is set before the attempt, so if SaveMission cannot save yet, Update
            // keeps retrying each frame.
            if (gameState == IgGameState.COMBAT)
            {
                needSaveMission = true;
                if (!IgTutorialHacks.blockMissionSave)
                    SaveMission(true, saveGameProperty);
            }

            // The auto-select restores the camera zoom and centres on the active ally.
            if (!IgTutorialHacks.blockAutoSelectAlly)
            {
                IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraRestoreZoom());
                SelectAlly(combat.activeAlly, true);
            }
        }

        // Runs for every side; ShowPlayerPanels itself shows nothing for AI sides.
        ShowPlayerPanels();
        ShowDefeatBoxIfNeed(false);
        combat.ClearFastAIPermanents();
    }

    /// <summary>
    /// Offers the phoenix defeat box when every ally is dead, phoenix is enabled and the script
    /// says some ally can be resurrected. It shows on Team1's turn in COMBAT, or whenever
    /// forceAnySide is set.
    /// </summary>
    public void ShowDefeatBoxIfNeed(bool forceAnySide)
    {
        if (IgMissionScript.AllAlliesIsDead())
        {
            if (IgSingletonClassic<IgDatabase>.i.IsPhoenixEnabled() && missionScript.CanResurrectByPhoenixAnyAlly())
            {
                // Because && binds tighter than ||, forceAnySide alone is enough to show the box.
                if (IgSingletonMonoBehaviour<IgCombat>.i.side == IgUnit.Side.Team1 && gameState == IgGameState.COMBAT || forceAnySide)
                    IgSingletonMonoBehaviour<IgCombatUI>.i.ShowDefeatBox();
            }
        }
    }

    /// <summary>
    /// The camera follows the unit until the user pans or the unit has no follow-path task left,
    /// then returns control to the user.
    /// </summary>
    public void TrackUnitWhileFollowPath(IgUnit unit)
    {
        IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads()
            .AddThread(
                new IgCameraFocusOnUnit(unit, true) |
                new IgCameraWaitUserControl(IgCameraWaitUserControl.When.ON_PAN) |
                new IgCameraWaitEvent(() => unit.taskQueue.FindByType<IgAiTaskFollowPath>() == null))
            .AddThread(new IgCameraUserControl());
    }

    /// <summary>
    /// Same pattern as TrackUnitWhileFollowPath, but it waits for the special-move task to end and
    /// uses a look-at task instead of a focus task.
    /// </summary>
    public void TrackUnitWhileSpecialMove(IgUnit unit)
    {
        IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads()
            .AddThread(
                new IgCameraLookAt(unit, true) |
                new IgCameraWaitUserControl(IgCameraWaitUserControl.When.ON_PAN) |
                new IgCameraWaitEvent(() => unit.taskQueue.FindByType<IgAiTaskSpecialMove>() == null))
            .AddThread(new IgCameraUserControl());
    }

    /// <summary>
    /// Clears the autosave, then returns to the menu. A first tutorial game goes to the first MEX
    /// mission; a script with skipTutorialMode marks the tutorial skipped and targets the profile's
    /// next mission.
    /// </summary>
    public void ExitToMissionsList()
    {
        ClearContinueGame();
        if (isFirstTutorialGame)
        {
            ExitToFirstPackMission();
        }
        else
        {
            IgMissionParameters missionParameters = missionParams;
            // The tutorial skip is recorded in the profile before the next mission is asked for,
            // so the answer reflects the skip.
            if (missionScript != null && missionScript.skipTutorialMode)
            {
                IgSingletonClassic<IgPlayerProfile>.instance.SkipTutorial(missionParams != null ? missionParams.mission : null);
                missionParameters = IgSingletonClassic<IgPlayerProfile>.instance.SkipTutorialNextMission();
            }

            IgMissionLoader.LoadMainMenu(missionParameters, gameState);
        }
    }

    /// <summary>
    /// Points the parameters at the first mission of the MEX pack when that pack is available and
    /// has missions; otherwise the current parameters are passed on unchanged.
    /// </summary>
    private void ExitToFirstPackMission()
    {
        if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackAvailable(IgDatabase.MissionPack.Ident.MEX))
        {
            IgDatabase.MissionPack mp = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX);
            if (mp != null && mp.missions.Length > 0)
            {
                missionParams.mission = mp.missions[0];
            }
        }
        IgMissionLoader.LoadMainMenu(missionParams, gameState);
    }

    /// <summary>
    /// Only sets a flag; Update acts on it next frame, and only during COMBAT.
    /// </summary>
    public void RestartMission()
    {
        doRestart = true;
    }

    /// <summary>
    /// Picks the chained next mission if there is one. Otherwise it takes the first mission of the
    /// first later pack the profile can open. With neither, it clears the mission and exits to the
    /// list.
    /// </summary>
    public void NextMission()
    {
        IgDatabase.Mission currentMission = missionParams.mission;
        if (currentMission != null)
        {
            if (currentMission.next != null)
            {
                missionParams.mission = currentMission.next;
                IgMissionLoader.LoadMainMenu(missionParams, gameState);
                return;
            }

            if (currentMission.pack != null)
            {
                // Packs are walked through their next links, so unavailable packs are skipped in
                // order.
                for (IgDatabase.MissionPack mp = currentMission.pack.next; mp != null; mp = mp.next)
                {
                    if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackAvailable(mp.ident))
                    {
                        missionParams.mission = mp.missions[0];
                        IgMissionLoader.LoadMainMenu(missionParams, gameState);
                        return;
                    }
                }
            }
        }
        // With no mission left, ExitToMissionsList receives parameters without a mission.
        missionParams.mission = null;

        ExitToMissionsList();
    }

    /// <summary>
    /// Decides one drop per victim, in order: a chest, which can be claimed once per mission; else
    /// a bonus skill pickup drawn at a difficulty-based percent chance; else money. Phoenix deaths
    /// drop nothing, and a blockLootZone covering the victim's cell stops all three.
    /// </summary>
    private void DropLoot(IgUnit victim, IgSkill skill, IgUnit.DieReason dieReason)
    {
        // Phoenix deaths drop nothing at all.
        if (dieReason == IgUnit.DieReason.Phoenix)
            return;

        // Only one chest per mission; after the first, every other victim goes on to the bonus and
        // money rules.
        bool lootChestClaimed = reward.lootChest != null;
        // A loot-block zone on the victim's cell stops all three kinds of drop.
        bool blockLootZone = IgSingletonMonoBehaviour<IgGrid>.instance.blockLootZone != null && IgSingletonMonoBehaviour<IgGrid>.instance.blockLootZone.Check(victim.coord);

        bool needLootChest = false;
        string missionId = (missionParams != null && missionParams.mission != null) ? missionParams.mission.ident : "";
        IgDatabase.MissionVariables missionVariables = IgSingletonClassic<IgDatabase>.i.GetMissionVariables(missionId);
        // The chest chance is considered only for victims flagged dropChest, in missions whose
        // variables allow chests.
        if (!blockLootZone && !lootChestClaimed && victim.dropChest && missionVariables.drop_chest)
        {
            // Both counters cover the other chest-flagged units on the victim's side, and
            // deadUnitsCount is the part of them already dead.
            int aliveUnitsTotalCount = 0;
            int deadUnitsCount = 0;
            // check other units condition
            foreach (IgUnit u in IgUnit.units)
            {
                if (u == victim) continue;
                if (!u.dropChest) continue;
                if (u.side != victim.side) continue;

                aliveUnitsTotalCount++;
                if (u.dead) deadUnitsCount++;
            }

            needLootChest = true;
            // With at most one such unit left alive, the chest drops for sure. Otherwise, for
            // example 4 others with 1 dead gives 20 + 75 * 1 / 4 = 38.75, passed through
            // IgMath.RoundInt, which is roughly a 39% chance against Random.Range(0, 100).
            if (aliveUnitsTotalCount - deadUnitsCount > 1)
            {
                int percent = IgMath.RoundInt(20.0f + 75.0f * deadUnitsCount / aliveUnitsTotalCount, 2);
                needLootChest = percent > UnityEngine.Random.Range(0, 100);
            }
        }

        if (!blockLootZone && needLootChest)
        {
            IgDatabase.Loot[] chests = IgSingletonClassic<IgDatabase>.i.GetLootByType(IgDatabase.LootType.Chest);
            if (chests.Length > 0)
            {
                IgDatabase.Loot chest = null;
                // While the profile's stored, lost and opened chests together number fewer than 2,
                // the first chest that costs 0 Money to open is chosen.
                if (GetAllChests() < 2)
                {
                    int idx = Array.FindIndex(chests, obj => (obj.open_price == 0 && obj.open_currency == IgCurrency.Money));

                    if (idx != -1)
                    {
                        chest = chests[idx];
                    }
                }

                // Otherwise a chest is drawn at random, weighted by each chest's drop_chance.
                if (chest == null)
                    chest = chests[IgMath.RandomItem(chests, x => x.drop_chance)];

                int money = 0;

                // look, we only needs money in combat for boss victims
                if (victim.parms.clas == IgUnit.Class.Boss && !ConstantReward())
                {
                    money = LootRandomValue(victim.parms.lootBase);
                }

                // Chest money is added to lootMoney straight away, and the victim now carries the
                // chest as its loot.
                victim.loot = new IgLootChest(chest, money);
                reward.lootChest = chest.id;
                reward.lootMoney += money;
                return;
            }
        }

        // A bonus can drop only when the killing skill allows it, the victim can be buried, and
        // the tutorial does not block bonus loot.
        if (!blockLootZone && !IgTutorialHacks.blockBonusLoot && skill != null && skill.raw.drop_bonus && !victim.parms.raw.no_bury)
        {
            // The bonus comes from the killer's parameters and is chosen by the victim's threat
            // level.
            IgSkill bonus = skill.owner.parms.GetBonus(victim.parms.raw.threat_level);
            if (bonus != null && missionParams != null)
            {
                // The chance is a percentage from the mission variables: skirmish has its own
                // value, and otherwise it follows difficulty, with any difficulty not listed using
                // the hard value.
                int chance = 0;
                if (missionParams.mission != null && missionParams.mission.skirmish)
                {
                    chance = missionVariables.bonus_chance_skirmish;
                }
                else
                {
                    switch (missionParams.difficulty)
                    {
                        case IgMissionDifficulty.CASUAL:
                            chance = missionVariables.bonus_chance_casual;
                            break;
                        case IgMissionDifficulty.EASY:
                            chance = missionVariables.bonus_chance_easy;
                            break;
                        case IgMissionDifficulty.NORMAL:
                            chance = missionVariables.bonus_chance_normal;
                            break;
                        case IgMissionDifficulty.HARD:
                        default:
                            chance = missionVariables.bonus_chance_hard;
                            break;
                    }
                }

                // Random.Range(0, 100) returns 0 to 99, so a chance of 25 succeeds on 25 of the
                // 100 values.
                if (UnityEngine.Random.Range(0, 100) < chance)
                {
                    victim.loot = new IgLootBonus(bonus);
                    return;
                }
            }
        }

        int lootMoney = 0;

        // Fixed-reward missions still give the victim a money loot, but of 0.
        if (!ConstantReward())
        {
            // Deaths by tank or container pay a flat general value instead of the randomised base.
            if (dieReason == IgUnit.DieReason.Tank || dieReason == IgUnit.DieReason.Container)
            {
                lootMoney = IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().loot_tank_victims;
            }
            else
            {
                lootMoney = LootRandomValue(victim.parms.lootBase);
            }
        }

        // The money is also added to lootMoney at once, which CalculateReward keeps for missions
        // without a fixed reward.
        victim.loot = new IgLootMoney(lootMoney);
        reward.lootMoney += lootMoney;
    }

    /// <summary>
    /// Chests held in the profile plus chests lost and opened according to the statistics; DropLoot
    /// guarantees a free chest while this is below 2.
    /// </summary>
    private int GetAllChests()
    {
        return IgSingletonClassic<IgPlayerProfile>.i.GetLootCount() + IgSingletonClassic<IgStats>.i.GetAllLostChestCount() + IgSingletonClassic<IgStats>.i.GetAllOpenChestCount();
    }

    /// <summary>
    /// Spreads lootBase over loot_values evenly spaced amounts. Example: base 100, 5 values,
    /// loot_dev 20 gives 80, 90, 100, 110 or 120. It then applies the casual factor and rounds to
    /// loot_rounding, and the result is never below 0.
    /// </summary>
    public int LootRandomValue(int lootBase)
    {
        IgDatabase.GeneralVariables gv = IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables();
        int money = lootBase;
        // With loot_values of 1 or less the base is used unchanged, and no division by loot_values
        // - 1 happens.
        if (gv.loot_values > 1)
        {
            int index = UnityEngine.Random.Range(0, gv.loot_values);
            int dev = Mathf.Clamp(gv.loot_dev, 0, 100) * lootBase / 100;
            money = (lootBase - dev) + ((dev * 2 * index) / (gv.loot_values - 1));
        }

        // At CASUAL or below, loot is scaled by loot_casual_factor percent; 50 halves it.
        if (missionParams.difficulty <= IgMissionDifficulty.CASUAL)
        {
            money = money * gv.loot_casual_factor / 100;
        }

        // Rounds to the nearest multiple, with halves going up. Example with rounding 25: 110
        // gives (220 + 25) / 50 = 4, so 100; 90 gives (180 + 25) / 50 = 4, so also 100.
        if (gv.loot_rounding > 1)
        {
            money = ((money * 2 + gv.loot_rounding) / (2 * gv.loot_rounding)) * gv.loot_rounding;
        }

        // Negative results are raised to 0.
        return Mathf.Max(money, 0);
    }

    [SaveGameSerialize]
    public struct MissionLogEntry
    {
        public string character;
        public IgLocString locString;
    }

    /// <summary>
    /// Appends one entry with ArrayPush; the log is part of the saved state.
    /// </summary>
    public void AddToMissionLog(string character, IgLocString locString)
    {
        MissionLogEntry e = new MissionLogEntry();
        e.character = character;
        e.locString = locString;
        IgUtils.ArrayPush(ref missionLog, e);
    }

    /// <summary>
    /// Writes to the debug slot only when CanSaveGame passes; otherwise it shows the cannot-save
    /// message and returns false.
    /// </summary>
    public static bool DebugSaveGame()
    {
        if (!IgSingletonMonoBehaviour<IgGame>.i.CanSaveGame(false))
        {
            IgSingletonMonoBehaviour<IgMessageBox>.i.ShowMessageBoxYes(IgLocTag.GUI_CANT_SAVE_GAME_NOW, IgLocTag.GUI_ATTENTION, _ => { });
            return false;
        }
        return IgSingletonMonoBehaviour<IgGame>.i.SaveMission(false, debugSaveGameProperty);
    }

    /// <summary>
    /// Static entry point to request an autosave. It does nothing without a game instance or while
    /// the tutorial blocks saving; Update performs the save later.
    /// </summary>
    public static void NeedSaveMission()
    {
        if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated)
            return;

        if (IgTutorialHacks.blockMissionSave)
            return;

        IgSingletonMonoBehaviour<IgGame>.instance.needSaveMission = true;
    }
    /// <summary>
    /// Writes the whole level to the prefs slot named by property. It returns false when saving is
    /// not allowed now, when the snapshot fails, when serialization yields null or when an
    /// exception is thrown; in all those cases needSaveMission keeps its value, so Update retries.
    /// </summary>
    private bool SaveMission(bool onStartTurn, string property)
    {
        // Marks this check for idle tracing; the IsIdle call inside CanSaveGame resets the flag.
        traceIsIdle = true;
        
        if (!CanSaveGame(onStartTurn))
            return false;

        storeOnStartTurn = onStartTurn;
        if (!PrepareToSaveGame())
            return false;

        // With saving blocked in prefs, the request counts as done without writing anything.
        if (IgPrefs.IsBlockedSave())
        {
            needSaveMission = false;
            return true;
        }

        try
        {
            // The mission id is stored with the level so StartLoadGame can check it against the
            // scene name.
            LevelSerializer.missionName = null;
            if (missionParams.mission != null)
                LevelSerializer.missionName = missionParams.mission.ident;
            string data = LevelSerializer.SerializeLevel(false, IgSingletonMonoBehaviourAuto<IgApp>.i.loadedLevelName);
            if (data == null)
                return false;

            IgPrefs.OnSaveData();
            IgPrefs.SetString(property, data);
            IgPrefs.Flush();
            needSaveMission = false;
            IgPrefs.NeedSyncData();

            // A successful save resets the continue-attempt counters, so a new autosave starts
            // with a clean try count.
            SuccessTryContinueGame();

            return true;
        }
        catch (System.Exception)
        {
            // Any exception during serialization or the prefs write is caught and reported as a
            // failed save.
            return false;
        }
    }

    /// <summary>
    /// Loads from the debug slot; an empty slot does nothing.
    /// </summary>
    public static void DebugLoadGame()
    {
        LoadGame(IgPrefs.GetString(debugSaveGameProperty));
    }

    /// <summary>
    /// The default mission prefab, used in Awake when the scene has no mission script and
    /// registered with the save loader.
    /// </summary>
    private static GameObject LoadDefaultMissionPrefab()
    {
        return IgSingletonClassic<IgResources>.i.Load("Prefabs/_mission_", typeof(GameObject)) as GameObject;
    }

    /// <summary>
    /// Checks the save, then loads its scene and level objects. An empty save, unreadable data, an
    /// unknown mission or a scene name different from the mission's scene calls onFinish(false) and
    /// returns with both outputs null.
    /// </summary>
    private static void StartLoadGame(string saveData, Action<bool> onFinish, float initialLoadingProgress, out string _scene, out string mission)
    {
        _scene = null;
        mission = null;

        // onFinish may be null; each failure path checks before calling it.
        if (string.IsNullOrEmpty(saveData))
        {
            if (onFinish != null)
                onFinish(false);
            return;
        }

        LevelSerializer.LevelData levelData = LevelSerializer.DeserializeLevelData(saveData);
        if (levelData == null)
        {
            if (onFinish != null)
                onFinish(false);
            return;
        }

        // The save is accepted only for a known mission whose scene matches the level name inside
        // the save.
        IgDatabase.Mission m = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(levelData.Mission);
        if (m == null || m.scene != levelData.Name)
        {
            if (onFinish != null)
                onFinish(false);
            return;
        }

        // The loader recreates the saved objects. The character template, two unit prefabs and the
        // mission prefab are added as extra resource prefabs for it.
        LevelLoader loader = LevelSerializer.CreateSavedLevelLoader(levelData);

        loader.InitAllPrefabs();
        loader.AddResourcesPrefab(IgSingletonClassic<IgResources>.i.Load("Prefabs/CHA_Template", typeof(GameObject)));
        loader.AddResourcesPrefab(IgSingletonClassic<IgResources>.i.Load("Prefabs/Characters/BOS_Desperado_Unit", typeof(GameObject)));
        loader.AddResourcesPrefab(IgSingletonClassic<IgResources>.i.Load("Prefabs/Characters/KOR_FlameTurret_Unit", typeof(GameObject)));
        loader.AddResourcesPrefab(LoadDefaultMissionPrefab());

        _scene = m.scene;
        mission = loader.Data.Mission;
        // On success the loader finishes once the level is loaded; on failure deserialization is
        // marked failed, the loader is destroyed without its callback and onFinish(false) runs.
        IgProgress stageLoadProgress = IgSingletonMonoBehaviourAuto<IgApp>.i.LoadLevelAsync(m.scene, m.geometry, (bool success) => {
            if (success)
            {
                loader.OnLevelLoaded();
            }
            else
            {
                LevelSerializer.successDeserializing = false;
                loader.onFinish = null;
                DestroyImmediate(loader);
                if (onFinish != null)
                    onFinish(false);
            }
        });
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.Setup(stageLoadProgress, initialLoadingProgress);
        loader.onFinish = onFinish;
        IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.LoadingSceneMusic(stageLoadProgress, m.sound_type);
    }

    /// <summary>
    /// Starts a debug load once the loading screen is in; an empty save does nothing.
    /// </summary>
    private static void LoadGame(string saveData)
    {
        if (string.IsNullOrEmpty(saveData))
            return;

        string _scene = null;
        string mission = null;
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () =>
        {
            StartLoadGame(saveData, OnFinishGameLoad, 0.0f, out _scene, out mission);
        };
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.BringIn(IgGameTips.GetTipsForContinueMission(mission));
    }

    /// <summary>
    /// Dismisses the loading screen and runs AfterDeserialized.
    /// </summary>
    private static void OnFinishGameLoad(bool success)
    {
        IgSingletonMonoBehaviour<IgLoadingUI>.i.Dismiss();
        IgSingletonMonoBehaviour<IgGame>.i.AfterDeserialized();
    }

    /// <summary>
    /// True when the debug slot holds data that parses as level data.
    /// </summary>
    public static bool DebugCheckGame()
    {
        string data = IgPrefs.GetString(debugSaveGameProperty);
        if (!data.IsValuable())
            return false;
        return LevelSerializer.DeserializeLevelData(data) != null;
    }

    /// <summary>
    /// True when the autosave slot holds data that parses as level data; no scene or mission check
    /// is done here.
    /// </summary>
    public static bool CheckCanContinueGame()
    {
        string data = IgPrefs.GetString(saveGameProperty);
        if (!data.IsValuable())
            return false;
        return LevelSerializer.DeserializeLevelData(data) != null;
    }

    /// <summary>
    /// Returns -1 when the last continue attempt never reported success, otherwise the number of
    /// attempts since the last successful save.
    /// </summary>
    public static int GetContinueGameTries()
    {
        if (PlayerPrefs.GetInt(failLoadGameProperty, 0) == 1)
            return -1;
        return PlayerPrefs.GetInt(tryLoadGameProperty, 0);
    }

    /// <summary>
    /// Clears both continue counters and saves PlayerPrefs at once.
    /// </summary>
    public static void SuccessTryContinueGame()
    {
        PlayerPrefs.SetInt(failLoadGameProperty, 0);
        PlayerPrefs.SetInt(tryLoadGameProperty, 0);
        IgUtils.PlayerPrefsSave();
    }

    /// <summary>
    /// Sets the fail flag to 1 and raises the try count before loading, so if the load never
    /// finishes, the next launch sees both values.
    /// </summary>
    private static void ContinueGameLoadInit()
    {
        IgDebug.Timer("mission").Reset("ContinueGameLoad");
        PlayerPrefs.SetInt(failLoadGameProperty, 1);
        int tryCount = PlayerPrefs.GetInt(tryLoadGameProperty, 0);
        PlayerPrefs.SetInt(tryLoadGameProperty, tryCount + 1);
        IgUtils.PlayerPrefsSave();
    }

    /// <summary>
    /// Continue without bringing in the loading screen first; the caller provides the initial
    /// progress value.
    /// </summary>
    public static void ContinueGameLoad(float initialLoadingProgress, out string _scene, out string mission)
    {
        ContinueGameLoadInit();
        StartLoadGame(IgPrefs.GetString(saveGameProperty), OnFinishContinueGameLoad, initialLoadingProgress, out _scene, out mission);
    }

    /// <summary>
    /// Brings in the loading screen, then starts the continue load and sets tips for the mission
    /// named in the save.
    /// </summary>
    public static bool ContinueGameLoadWithUI()
    {
        ContinueGameLoadInit();
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () =>
        {
            string _scene;
            string mission;
            StartLoadGame(IgPrefs.GetString(saveGameProperty), OnFinishContinueGameLoad, 0.0f, out _scene, out mission);
            IgSingletonMonoBehaviour<IgLoadingUI>.instance.SetTips(IgGameTips.GetTipsForContinueMission(mission));
        };
        IgSingletonMonoBehaviour<IgLoadingUI>.instance.BringIn(null);
        return true;
    }

    /// <summary>
    /// Handles the end of a continue load. On success it clears the fail flag, holds the task and
    /// counter panels closed and waits for a tap; dismissing the screen runs AfterDeserialized. On
    /// failure it wipes the autosave and goes to the main menu.
    /// </summary>
    private static void OnFinishContinueGameLoad(bool success)
    {
        IgDebug.Timer("mission").Checkpoint("OnFinishContinueGameLoad");

        // The try count is left as is; only a later successful save resets it.
        if (success)
        {
            PlayerPrefs.SetInt(failLoadGameProperty, 0);
            IgUtils.PlayerPrefsSave();
            // These holds are removed again in AfterDeserialized.
            IgSingletonMonoBehaviour<IgCombatUI>.i.TaskPanel.autoPullInDisabled += IgSingletonMonoBehaviour<IgGame>.i;
            IgSingletonMonoBehaviour<IgCombatUI>.i.CounterPanel.autoPullInDisabled += IgSingletonMonoBehaviour<IgGame>.i;
            if(IgSingletonMonoBehaviour<IgGame>.i.missionParams != null && IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission != null)
            {
                IgSingletonMonoBehaviour<IgLoadingUI>.i.SetTips(IgGameTips.GetTipsForContinueMission(IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.ident));
            }
            IgSingletonMonoBehaviour<IgLoadingUI>.i.ShowTapToContinue(() =>
                {

                });

            IgSingletonMonoBehaviour<IgLoadingUI>.i.onDismissed += () =>
            {
                IgSingletonMonoBehaviour<IgLoadingUI>.i.SwitchArtMode(false);
                IgSingletonMonoBehaviour<IgGame>.i.AfterDeserialized();
            };
        }
        else
        {
            // The bad autosave is wiped, so the next launch does not offer it again.
            ClearContinueGame();
            if (!IgSingletonMonoBehaviour<IgLoadingUI>.i.isActive)
            {
                IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () =>
                {
                    IgMissionLoader.LoadMainMenuImmediately(0.0f);
                };
                IgSingletonMonoBehaviour<IgLoadingUI>.i.BringIn(null);
            }
            else
            {
                IgMissionLoader.LoadMainMenuImmediately(0.0f);
            }
        }
    }

    /// <summary>
    /// Empties the autosave slot and flushes prefs, so CheckCanContinueGame returns false
    /// afterwards.
    /// </summary>
    public static void ClearContinueGame()
    {
        IgPrefs.SetString(saveGameProperty, string.Empty);
        IgPrefs.Flush();
    }

    /// <summary>
    /// Restarts a mission that has a mission reference. A full tutorial clears the autosave and
    /// reports the restart, then stops. Any other mission runs PostCombat with the RESTART state
    /// and shows the end screen, from which PostMission reloads the scene.
    /// </summary>
    private IEnumerator Restart()
    {
        if (missionParams == null || missionParams.mission == null)
            yield break;

        IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();

        // A full tutorial does not run PostCombat, so no reward is calculated or committed.
        if (isTutorialMode && !isMiniTutorialMode)
        {
            ClearContinueGame();
            IgStatistics.MissionStartEnd(missionParams.mission, missionParams.difficulty, IgStatistics.MissionEvent.Restart);
            yield break;
        }

        yield return this.StartExtendedCoroutine(PostCombat());
        StopMission();
    }

    /// <summary>
    /// Tells the mission script about pause changes. The script sees a pause while a requested
    /// state is still waiting to be applied, and during SURRENDER.
    /// </summary>
    void OnPause(bool p)
    {
        // A pending transition also counts as paused, so the script does not act on a state that
        // is about to change.
        if (gameState != newGameState || gameState == IgGameState.SURRENDER)
            p = true;

        missionScript.OnPause(p);
    }

    /// <summary>
    /// Rejects null, so missionParams is set only with a real object.
    /// </summary>
    public void SetMissionParameters(IgMissionParameters p)
    {
        if (p == null)
            throw new ArgumentNullException("p");

        missionParams = p;
    }

    /// <summary>
    /// IsIdle() of the mission scripts waits for the battle, not for the camera: a script that has
    /// the camera follow a unit goes on when the walk ends.
    /// </summary>
    public bool IsIdle(bool canSaveMission = false, bool ignoreCamera = true)
    {
        // Resets traceIsIdle after each check, whatever the result.
        bool b = _IsIdle(canSaveMission, ignoreCamera);
        traceIsIdle = false;
        return b;
    }

    /// <summary>
    /// Passes only when combat, the camera (unless ignored), challenges, ally reselection and every
    /// unit are idle. canSaveMission adds the save lock and turn-start checks and uses each unit's
    /// stricter IsIdling in place of isIdle.
    /// </summary>
    private bool _IsIdle(bool canSaveMission, bool ignoreCamera)
    {
        if (!combat.IsIdle())
        {
            return false;
        }

        if (!ignoreCamera && !IgSingletonMonoBehaviour<IgCamera>.i.IsIdle())
        {
            return false;
        }

        if (!IgSingletonClassic<IgChallengesManager>.i.IsIdle())
        {
            return false;
        }

        // A delayed ally reselection counts as activity until its lock is released.
        if (runningCoroutineSelectAlly)
        {
            return false;
        }

        // These two checks apply only to save-oriented queries.
        if (canSaveMission)
        {
            if (lockSaveMission || processStartTurn)
            {
                return false;
            }
        }
        // One busy unit is enough to make the whole game not idle.
        foreach (IgUnit u in IgUnit.units)
        {
            if (canSaveMission)
            {
                if (!u.IsIdling())
                    return false;
            }
            else
            {
                if (!u.isIdle)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True if any unit still has a damage task in its queue.
    /// </summary>
    public bool HasAttackers()
    {
        foreach (IgUnit u in IgUnit.units)
        {
            if (u.taskQueue.FindByType<IgAiTaskDoDamage>() != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields frame by frame until the game is idle, camera included, with no timeout.
    /// </summary>
    private IEnumerator WaitForIdle()
    {
        while (!IsIdle(false, false))
        {
            yield return null;
        }
    }

    /// <summary>
    /// Saving needs a settled COMBAT with no pending transition, full save-level idleness, no turn
    /// ending, no tutorial block and a player-controlled side.
    /// </summary>
    public bool CanSaveGame(bool ignoreCamera)
    {
        if (gameState != IgGameState.COMBAT)
        {
            return false;
        }

        if (newGameState != gameState)
        {
            return false;
        }

        // The save variant of IsIdle is used, so the save lock and turn start also block saving.
        if (!IsIdle(true, ignoreCamera))
        {
            return false;
        }

        if (awaitTurnEnd)
        {
            return false;
        }

        if (IgTutorialHacks.blockMissionSave)
        {
            return false;
        }

        if (!combat.IsControledByPlayer(combat.side))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same gates as CanSaveGame, except the camera is ignored, the side's controller is not
    /// checked and the tutorial blocks unit info instead of saving.
    /// </summary>
    public bool CanShowUnitInfo()
    {
        if (gameState != IgGameState.COMBAT)
        {
            return false;
        }

        if (newGameState != gameState)
        {
            return false;
        }

        if (!IsIdle(true, true))
        {
            return false;
        }

        if (awaitTurnEnd)
        {
            return false;
        }

        if (IgTutorialHacks.blockUnitInfo)
        {
            return false;
        }

        return true;
    }

    #region AI skills

    /// <summary>
    /// Cells within range of center that have a clear line on the visibility graph, found by
    /// scanning the square around center and keeping cells that pass both tests.
    /// </summary>
    public IgIntSet BuildAttackZone(IgCoord center, int range)
    {
        IgIntSet cells = new IgIntSet();

        IgCoord c = new IgCoord();
        // The loops scan a square of side 2 * range + 1; IsCoordInRange trims it to the range
        // shape.
        for (c.col = center.col - range; c.col <= center.col + range; ++c.col)
        {
            for (c.row = center.row - range; c.row <= center.row + range; ++c.row)
            {
                if (center.IsCoordInRange(c, range) && visibility.CheckLine(center, c))
                {
                    cells.Add(visibility.FindNodeIndexAt(c));
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// Walkable cells from which the unit can hit at least one enemy; the search stops at the first
    /// target per cell.
    /// </summary>
    public IgIntSet BuildCanAttackCells(IgUnit unit)
    {
        IgIntSet cells = new IgIntSet();
        AttackCell[] attackCells = BuildCanAttackAttackCells(unit, false, true);
        if (attackCells == null)
            return cells;

        foreach (AttackCell attackCell in attackCells)
        {
            if (attackCell.targets == null || attackCell.targets.Length == 0)
                continue;
            cells.Add(attackCell.cellnumber);
        }

        return cells;
    }

    /// <summary>
    /// Attack positions for AI planning. Cells with no target are removed. Each kept cell gets its
    /// end point, the number of path nodes needed to reach it (0 when already standing there) and
    /// the path priority. Cells without a usable path are removed.
    /// </summary>
    public AttackCell[] BuildCanAttackTargets(IgUnit unit, bool maxap, IPathBuilder pathBuilder)
    {
        AttackCell[] cells = BuildCanAttackAttackCells(unit, maxap, false);
        if (cells == null || cells.Length == 0)
            return cells;
        // Removed in place, so only cells with at least one target reach the path step.
        IgUtils.ArrayRemoveIf(ref cells, (obj) =>
        {
            return  obj.targets == null || obj.targets.Length == 0;
        });

        // Sentinel step count for cells without a usable path; they are filtered out at the end.
        int maxstep = 10000;
        for (int i = 0; i < cells.Length; ++i)
        {
            IgCoord gridPoint = graph[cells[i].cellnumber].coord;
            cells[i].endPoint = gridPoint;

            // The unit's own cell needs no path, and its priority stays at 0.
            if (gridPoint == unit.coord)
            {
                cells[i].steps = 0;
            }
            else
            {
                var path = new IgCombat.PathDetails();
                int cell = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(gridPoint.id);

                if (pathBuilder == null)
                {
                    IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, cell, path);
                }
                else
                {
                    pathBuilder.CreatePath(unit, cell, ref path);
                }

                // A path of fewer than 2 nodes, or with no available steps, counts as unreachable.
                if (path.stepsAvailable < 1 || path.path == null || path.path.Length < 2)
                {
                    cells[i].steps = maxstep;
                }
                else
                {
                    // steps counts path nodes including the start, so a move of one cell gives 2.
                    cells[i].steps = path.path.Length;
                }
                cells[i].priority = path.priority;
            }
        }

        // Drops every cell marked unreachable.
        IgUtils.ArrayRemoveIf(ref cells, (obj) => obj.steps >= maxstep);

        return cells;
    }

    public struct AttackCell
    {
        public int cellnumber;
        public int steps;
        public int priority;
        public IgCoord endPoint;
        public IgUnit[] targets;
    }

    /// <summary>
    /// For each node combat reports as a possible attack position, records which enemies the attack
    /// skill can hit from there. Returns an empty array when there is no attack skill, it is
    /// blocked, or there are no enemies.
    /// </summary>
    private AttackCell[] BuildCanAttackAttackCells(IgUnit unit, bool maxap, bool anyTarget)
    {
        AttackCell[] cells = new AttackCell[0];

        IgSkill skillAttack = unit.realAttackSkill;
        if (skillAttack == null || skillAttack.isBlocked)
            return cells;

        IgUnit[] enemies = IgSingletonMonoBehaviour<IgCombat>.i.FindEnemies(unit);
        if (enemies == null || enemies.Length == 0)
            return cells;
        // With anyTarget, enemies are sorted nearest first by squared distance, so the single
        // target found per cell is the closest one in range and sight.
        if (anyTarget)
            Array.Sort(enemies, (a, b) => unit.coord.IntDistanceSqr(a.coord) - unit.coord.IntDistanceSqr(b.coord));

        IgIntSet walkableCells = IgSingletonMonoBehaviour<IgCombat>.i.getPossibleAttackNodes(unit, maxap);

        // One entry per candidate node, including nodes where no target is found.
        cells = new AttackCell[walkableCells.Count];
        int index = 0;

        foreach (int walkableCellNumber in walkableCells)
        {
            IgGraph.Node node = graph[walkableCellNumber];

            IgCoord firepos = node.coord;

            AttackCell item = new AttackCell();
            item.targets = CheckAttackTargetsFrom(unit, skillAttack, firepos, enemies, anyTarget);
            item.cellnumber = walkableCellNumber;
            cells[index++] = item;
        }

        return cells;
    }

    /// <summary>
    /// Enemies in skill range and in sight from firepos, in the order given; with anyTarget it
    /// stops after the first.
    /// </summary>
    public IgUnit[] CheckAttackTargetsFrom(IgUnit unit, IgSkill skill, IgCoord firepos, IgUnit[] enemies, bool anyTarget)
    {
        var blockDelegate = IgSingletonMonoBehaviour<IgGame>.i.visibility.GetNodeLockDelegate();
        // For skills that ignore smoke, no visibility node counts as locked while this block runs;
        // the previous delegate is restored when the using block ends.
        using (new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<IgGame>.i.visibility, id => skill.targetIgnoreSmoke ? false : blockDelegate(id)))
        {
            IgUnit[] targetsWithPurche = new IgUnit[0];

            for (int enemyIndex = 0; enemyIndex < enemies.Length; ++enemyIndex)
            {
                IgUnit enemy = enemies[enemyIndex];
                if (!IgSingletonMonoBehaviour<IgCombat>.i.CheckSkillRange(skill, firepos, enemy))
                {
                    continue;
                }

                if (!IgCombat.CheckVisibility(firepos, enemy))
                {
                    continue;
                }

                IgUtils.ArrayAppend(ref targetsWithPurche, enemy);
                // Stops after the first target when anyTarget is set.
                if (anyTarget)
                    break;
            }
            return targetsWithPurche;
        }
    }
    
    /// <summary>
    /// Walkable, unlocked cells that the unit can see within its visibility range, checking each
    /// cell's centre against the unit's position on the ground plane.
    /// </summary>
    public IgIntSet BuildCanSeeCells(IgUnit unit)
    {
        IgIntSet cells = new IgIntSet();
        float visibilityRange = Unit.CalculateVisibilityRange(unit);
        IgCoord unitCoord = unit.coord;
        // Example: range 7 with cellSize 2 gives rangeInt 4, so a 9 by 9 block of cells is scanned
        // before the circle test.
        int rangeInt = Mathf.CeilToInt(visibilityRange / IgSingletonMonoBehaviour<IgGrid>.i.cellSize);
        for (int r = -rangeInt; r <= rangeInt; ++r)
        {
            for (int c = -rangeInt; c <= rangeInt; ++c)
            {
                IgCoord cell = unitCoord + new IgCoord(c, r);
                Vector2 p = IgUtils.To2D(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(cell) - unit.position);
                // The 2D distance from the cell centre to the unit must be strictly below the
                // range.
                if (p.sqrMagnitude >= visibilityRange * visibilityRange)
                    continue;

                if (IgSingletonMonoBehaviour<IgGame>.i.visibility.FindNodeIndexAt(cell) < 0)
                    continue;

                int walkableIndex = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(cell);
                if (walkableIndex < 0)
                    continue;

                // Cells locked on the movement graph, such as cells occupied by units, are left
                // out.
                if (IgSingletonMonoBehaviour<IgGame>.i.graph.IsNodeLocked(walkableIndex))
                    continue;

                if (!IgCombat.CheckVisibility(unit, cell))
                    continue;

                cells.Add(walkableIndex);
            }
        }

        return cells;
    }

    #endregion

    #region fun

    /// <summary>
    /// Buries every unit that is not alive; forceForResurrectable is passed on to BuryDeadBody.
    /// </summary>
    public void BuryAllDeadBodies(bool forceForResurrectable = false)
    {
        foreach (IgUnit u in IgUnit.units)
        {
            if (u.alive) continue;

            u.BuryDeadBody(null, forceForResurrectable);
        }
    }

    /// <summary>
    /// Buries the dead, unburied units standing at coord that pass the optional check; a null check
    /// accepts all of them.
    /// </summary>
    public void BuryDeadBodyInCell(IgCoord coord, Func<IgUnit, bool> check = null)
    {
        foreach (IgUnit u in IgUnit.units)
        {
            if (u.coord != coord) continue;
            if (u.alive) continue;
            if (u.isBuried) continue;
            if (check != null && !check(u)) continue;

            u.BuryDeadBody(null);
        }
    }

    #endregion

    /// <summary>
    /// Stores the cells for the save and shows them at once; AfterDeserialized shows them again
    /// after a load.
    /// </summary>
    public void SetBossAttackCells(int[] cells)
    {
        bossAttackCells = cells;
        IgSingletonMonoBehaviour<IgSceneUI>.i.SetBossAttackCells(bossAttackCells, graph);
    }

    /// <summary>
    /// Ends the mission through the same script paths as a real defeat or victory; other states go
    /// to DefaultMissionEnd.
    /// </summary>
    public void DebugStopCombat(IgGameState state)
    {
        switch (state)
        {
            case IgGameState.DEFEAT:
                missionScript.DefeatMissionEnd();
                break;
            case IgGameState.VICTORY:
                missionScript.VictoryMissionEnd();
                break;
            default:
                missionScript.DefaultMissionEnd(state);
                break;
        }
    }

    /// <summary>
    /// False for a missing or dead ally, an ally without a primary skill, or a missing or dead
    /// enemy; otherwise the result of CanAttack.
    /// </summary>
    public bool CheckAllyAim(IgUnit ally, IgUnit enemy)
    {
        if (ally == null)
        {
            return false;
        }

        if (!ally.alive)
        {
            return false;
        }

        if (ally.parms.primary == null)
        {
            return false;
        }

        if (enemy == null)
        {
            return false;
        }

        if (!enemy.alive)
        {
            return false;
        }

        return CanAttack(ally, enemy);
    }

    /// <summary>
    /// Returns 0 for cells with no stored offset.
    /// </summary>
    public float GetLootOffset(IgCoord coord)
    {
        float offset;
        if (lootOffsets.TryGetValue(coord, out offset))
        {
            return offset;
        }

        return 0.0f;
    }

    public void SetLootOffset(IgCoord coord, float offset)
    {
        lootOffsets[coord] = offset;
    }

    /// <summary>
    /// Per-cell loot offsets held only in memory: DoNotSerialize, so they are empty again after a
    /// load.
    /// </summary>
    [DoNotSerialize]
    [HideInInspector]
    readonly private Dictionary<IgCoord, float> lootOffsets = new Dictionary<IgCoord, float>();

    /// <summary>
    /// Adds the overlay key to the pause locker while an overlay is shown and removes it when it
    /// closes.
    /// </summary>
    void OnOverlayPause(bool p)
    {
        if (p)
        {
            pause += overlayPauseBlocker;
        }
        else
        {
            pause -= overlayPauseBlocker;
        }
    }

    /// <summary>
    /// False when there are no parameters or no mission.
    /// </summary>
    public bool IsChallengesEnabled()
    {
        if (missionParams == null || missionParams.mission == null)
            return false;

        return missionParams.mission.challengesEnabled;
    }

    /// <summary>
    /// 0 when challenges are off or there is no mission script; otherwise the script's count.
    /// </summary>
    public int NumberEnabledChallenges()
    {
        if (!IsChallengesEnabled())
            return 0;

        return (missionScript != null) ? missionScript.NumberEnabledChallenges() : 0;
    }

    /// <summary>
    /// True only when a block zone is set and it covers the unit's cell.
    /// </summary>
    public bool IsBlockedAICamera(IgUnit unit)
    {
        if (unit == null)
            return false;
        if (blockAICameraZone == null)
            return false;
        if (blockAICameraZone.Check(unit.coord))
            return true;
        return false;
    }

    [DoNotSerialize]
    public IgZone blockAICameraZone;

    /// <summary>
    /// Finds, among the free neighbours of the door's cells, the one with the shortest graph path
    /// from cell. Units are ignored, but skill and disabled blocks count. If cell is one of those
    /// neighbours it is returned directly; if none can be reached, the result is IgCoord.invalid.
    /// </summary>
    public IgCoord FindNearestOpenDoorCell(IgCoord cell, IgDoor door)
    {
        // Units are ignored here, so a cell held only by a unit still counts as free.
        HashSet<int> blockedNodes = MakeBlockedMovementNodes(false, true);
        HashSet<int> visitedNodes = new HashSet<int>();

        foreach (IgCoord doorCell in door.zone.cells)
        {
            int doorNodeIndex = graph.FindNodeIndexAt(doorCell);
            if (doorNodeIndex < 0)
                continue;

            IgGraph.Node node = graph[doorNodeIndex];
            // The four IgSide values are used as direction indices; -1 means no neighbour in that
            // direction.
            for (int i = 0; i < 4; ++i)
            {
                int neighbourNodeIndex = node.Neighbour((IgSide)i);

                if (neighbourNodeIndex == -1)
                    continue;

                if (blockedNodes.Contains(neighbourNodeIndex))
                    continue;
                if (visitedNodes.Contains(neighbourNodeIndex))
                    continue;

                visitedNodes.Add(neighbourNodeIndex);
            }
        }

        // The path search starts from this index, which is not checked for -1.
        int cellNodeIndex = graph.FindNodeIndexAt(cell);

        int bestCellNodeIndex = -1;
        int minPathLength = int.MaxValue;

        foreach (int neighbourNodeIndex in visitedNodes)
        {
            // Returns at once when the caller's cell is already a free neighbour of the door.
            if (neighbourNodeIndex == cellNodeIndex)
                return cell;

            int[] neighbourPath = new int[0];
            if (!graph.FindPath(cellNodeIndex, neighbourNodeIndex, out neighbourPath))
                continue;

            if (neighbourPath.Length < minPathLength)
            {
                minPathLength = neighbourPath.Length;
                bestCellNodeIndex = neighbourNodeIndex;
            }
        }

        // Maps the winning node back to its grid coordinate.
        return bestCellNodeIndex < 0 ? IgCoord.invalid : graph[bestCellNodeIndex].coord;
    }

    #region Spawn indications

    /// <summary>
    /// Off while difficulty equals IgMissionDifficultyLim.max, which is the temporary value set for
    /// OnMissionInit, so no markers show before a difficulty is chosen.
    /// </summary>
    public bool EnableSpawnIndication { get { return missionParams != null && missionParams.difficulty < IgMissionDifficultyLim.max; } }

    /// <summary>
    /// Saves the spawn list and shows one marker per end cell. A second spawn on the same cell
    /// turns that marker's class to null; spawns whose stat id is unknown get no marker.
    /// </summary>
    public void UpdateSpawnIndications(IgAutoSpawn.PreparedSpawn[] ps)
    {
        if (!IgSingletonClassic<IgDatabase>.isInstantiated || !IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated)
            return;

        // Stored even when indications are off, so a later call or a load can use them.
        spawnIndications = ps;

        if (ps == null || ps.Length == 0 || !EnableSpawnIndication)
        {
            IgSingletonMonoBehaviour<IgSceneUI>.instance.SetEnemySpawnCells(null);
            return;
        }

        List<IgSceneUI.EnemySpawnInfo> cells = new List<IgSceneUI.EnemySpawnInfo>();

        for (int i = 0; i < ps.Length; ++i)
        {
            if (ps[i] == null)
                continue;

            int coordId = ps[i].endPoint.id;
            int index = cells.FindIndex(obj => obj.coordId == coordId);
            // Several spawns on one cell clear the class, so the marker shows a mixed spawn
            // instead of one class.
            if (index != -1)
            {
                cells[index].clas = null;
                continue;
            }

            IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(ps[i].spars._statId);
            // A spawn with an unknown stat is skipped and adds no marker.
            if (stat == null)
                continue;

            IgSceneUI.EnemySpawnInfo info = new IgSceneUI.EnemySpawnInfo();
            info.coordId = coordId;
            info.clas = stat.clas;
            cells.Add(info);
        }

        IgSingletonMonoBehaviour<IgSceneUI>.instance.SetEnemySpawnCells(cells);
    }
    #endregion Spawn indications
}

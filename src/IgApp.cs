/*
 * Runs as a persistent app object that provides build metadata, a game clock, periodic callbacks,
 * scene loading and lifecycle events. Build strings are read lazily from text resources and cached
 * in static fields. Update advances gameTimeCounter unless the level serializer is deserializing.
 * It then fires due pulses in one pass over a linked list, and it finishes async scene loads
 * started by LoadLevelAsync by calling the stored onLoadedLevel. Awake sets up the runtime and
 * reschedules any pulses added before it; Start then adds helper components and starts resource
 * loading once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public partial class IgApp
						: IgSingletonMonoBehaviourAuto<IgApp>
{
	/// <summary>
	/// One periodic callback: period is the interval in game-time seconds, and nextTime is the game
	/// time at which Update next calls action.
	/// </summary>
	class Pulse
	{
		public Action<float>	action = null;
		public float			period = 0;
		public Single	nextTime = 0;
	}


	public static readonly string BuildVersionAsset = "Data/BuildVersion";
	public static readonly string BuildStringAsset = "Data/BuildString";
	public static readonly string BuildVersionInfoAsset = "Data/BuildVersionInfo";
	public static readonly string BuildTagAsset = "Data/BuildTag";
	public static readonly string BundleVersionNumberAsset = "Data/BuildVersionNumber";
	public static readonly string DefinesAsset = "Data/Defines";

	public static string buildNumber
	{
		get
		{
			// A null field means the value has not been read yet. Each Read method returns a
			// fallback instead of null, so each property loads its resource once and then returns
			// the cached value.
			if (_buildNumber == null)
				_buildNumber = ReadBuildNumber();

			return _buildNumber;
		}
	}

	public static string bundleVersion
	{
		get
		{
			if (_bundleVersion == null)
				_bundleVersion = ReadBundleVersion();

			return _bundleVersion;
		}
	}

	public static int bundleVersionNumber
	{
		get
		{
			// -1 marks the value as unread. A failed parse stores 0, so a bad version string is
			// not parsed again on later calls.
			if (_bundleVersionNumber == -1 && !ParseBundleVersion(bundleVersion, ref _bundleVersionNumber))
				_bundleVersionNumber = 0;

			return _bundleVersionNumber;
		}
	}

	/// <summary>
	/// Turns a decimal version into an integer with two implied decimals: "1.25" gives
	/// RoundToInt(125.0) = 125, and "2.1" gives 210. The invariant culture makes '.' the decimal
	/// separator whatever the device locale. On failure ver is left unchanged and false is
	/// returned.
	/// </summary>
	public static bool ParseBundleVersion (string str, ref int ver)
	{
		float floatVersion;

		if (float.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out floatVersion)) {
			ver = Mathf.RoundToInt(floatVersion * 100);
			return true;
		} else {
			return false;
		}
	}

	public static string buildString
	{
		get
		{
			if (_buildString == null)
				_buildString = ReadBuildString();

			return _buildString;
		}
	}

	public static string buildVersionInfo
	{
		get
		{
			if (_buildVersionInfo == null)
				_buildVersionInfo = ReadBuildVersionInfo();

			return _buildVersionInfo;
		}
	}

	public static string buildTag
	{
		get
		{
			if (_buildTag == null)
				_buildTag = ReadBuildTag();

			return _buildTag;
		}
	}

	public static string[] buildDefines
	{
		get
		{
			if (_buildDefines == null)
				_buildDefines = IgAppStatic.ReadDefines(DefinesAsset);

			return _buildDefines;
		}
	}


	public string loadedLevelName
	{
		get
		{
			return lastLoadedLevel;
		}
	}

	public float gameTime
	{
		get
		{
			return (float)gameTimeCounter;
		}
	}

	/// <summary>
	/// Registers a callback or reschedules an existing one. Delegates compare by target and method,
	/// so adding the same method of the same object again only updates its period and restarts its
	/// schedule; it does not add a second entry.
	/// </summary>
	public void AddPulse (Action<float> action, float period)
	{
		if (period <= 0)
			throw new System.ArgumentException("period<=0");

		if (action == null)
			throw new System.ArgumentNullException("action");

		Pulse existingPulse = null;

		foreach (var pulse in pulses) {
			if (pulse.action == action) {
				existingPulse = pulse;
			}
		}

		if (existingPulse == null) {
			existingPulse = new Pulse();
			existingPulse.action = action;

			pulses.AddLast(existingPulse);
		}

		existingPulse.period = period;
		// The first run falls at a random point within one period, so callbacks added in the same
		// frame are spread out rather than all falling due together.
		existingPulse.nextTime = gameTime + UnityEngine.Random.Range(0, period);

		IgMath.UpdateMin(ref updateTime, existingPulse.nextTime);
	}

	/// <summary>
	/// Removes the first entry whose delegate equals action. It does nothing if none matches or the
	/// list is empty.
	/// </summary>
	public void RemovePulse (Action<float> action)
	{
		Pulse existingPulse = null;

		foreach (var pulse in pulses) {
			if (pulse.action == action) {
				existingPulse = pulse;
				break;
			}
		}

		if (existingPulse != null)
			pulses.Remove(existingPulse);
	}

	/// <summary>
	/// Returns false and skips the remaining setup if the base Awake or the platform start step
	/// fails. Otherwise it fixes a 60 fps target, keeps the screen awake and keeps this object
	/// alive across scene loads.
	/// </summary>
	public override bool Awake()
	{
		if (!base.Awake())
			return false;

		LevelSerializer.LevelData.saveGameVersion = IgUpdater.GetSaveGameVersion();

		IgDebugReport.Init();

		if (!IgAppStatic.StartSteam())
			return false;

		IgAppStatic.LogEncription();
		IgStatistics.StartSession();

		lastLoadedLevel = Application.loadedLevelName;
		Application.targetFrameRate = 60;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		Application.backgroundLoadingPriority = ThreadPriority.High;

		Util.DontDestroyOnLoad(gameObject);

		// Pulses added before Awake were scheduled against the gameTime of that moment. Here each
		// one gets a fresh random first run from the current clock, and updateTime is rebuilt from
		// them.
		var gt = this.gameTime;
		updateTime = float.MaxValue;

		foreach (var pulse in pulses) {
			pulse.nextTime = gt + UnityEngine.Random.Range(0, pulse.period);
			IgMath.UpdateMin(ref updateTime, pulse.nextTime);
		}

		IgAppStatic.EncriptionLevelSerializer();

		return true;
	}

	/// <summary>
	/// Adds the memory manager and creates an audio listener at the origin only when SetupListener
	/// has not already made one.
	/// </summary>
	void Start ()
	{
		this.gameObject.AddComponent<IgMemoryManager>();

		if (this.audioListener == null)
			SetupListener(Vector3.zero, Quaternion.identity);

		// needLoadResources is static and is never set back to true, so at most one Start per
		// process initializes resources. None does if SkipLoadResources ran first.
		if (needLoadResources) {
			needLoadResources = false;
			InitResources();
		}
	}

	public static void SkipLoadResources ()
	{
		needLoadResources = false;
	}

	public void InitResources ()
	{
		StartCoroutine(InitializeResources());
	}

	/// <summary>
	/// Bundles are fully initialized before DLC, and IgPreload is created only when IgResources
	/// reports no error after both.
	/// </summary>
	IEnumerator InitializeResources ()
	{
		yield return StartCoroutine(IgResources.i.InitializeBundles());
		yield return StartCoroutine(IgResources.i.InitializeDLC(this));

		if (!IgResources.i.isError)
			IgSingletonClassic<IgPreload>.Instantiate();
	}

	public void InvokeAction (Action a)
	{
		if (a == null)
			return;

		StartCoroutine(InvokeActionImpl(a));
	}

	/// <summary>
	/// Yielding null first delays the call to the next frame. The coroutine belongs to this
	/// component, so the action runs only if the component is still active then.
	/// </summary>
	static IEnumerator InvokeActionImpl (Action a)
	{
		yield return null;
		a();
	}

	void Update ()
	{
		// Load completion is checked before the deserializing return, so a finished load still
		// fires its callback during deserialization. The callback is cleared after one call.
		if (this.currentLoadingLevel != null && this.currentLoadingLevel.isDone) {
			this.currentLoadingLevel = null;
			if (this.onLoadedLevel != null) {
				this.onLoadedLevel();
				this.onLoadedLevel = null;
			}
		}

		// While deserializing, onUpdate is skipped and gameTimeCounter does not advance, so
		// gameTime and all pulse schedules are paused.
		if (LevelSerializer.IsDeserializing)
			return;

		if (onUpdate != null)
			onUpdate();

		// Time.deltaTime is scaled time, so gameTime follows Time.timeScale.
		gameTimeCounter += Time.deltaTime;

		float gameTime = this.gameTime;

		// Frames with gameTime below updateTime skip the list. The pass below resets updateTime to
		// float.MaxValue and rebuilds it through IgMath.UpdateMin from each surviving entry's
		// nextTime.
		if (gameTime >= updateTime) {
			updateTime = float.MaxValue;

			var iter = pulses.First;

			while (iter != null) {
				// next is read before the entry can be removed, because a removed node no longer
				// links to its successor.
				var next = iter.Next;
				var entry = iter.Value;

				// An entry whose delegate has a null Target is removed without being called.
				// Delegates to static methods also have a null Target.
				if (entry.action != null && entry.action.Target != null) {
					if (gameTime >= entry.nextTime) {
						// The argument is the time since the previous run: with period 2 and a run
						// due at 10 but made at 10.5, it receives 2.5, and the next is due at 12.5.
						Action(entry.action, entry.period + (gameTime - entry.nextTime));

						// The next run is due a period after this one, so a long frame gives one
						// call, not several catch-up calls, and no lateness is handed on twice.
						entry.nextTime = gameTime + entry.period;
					}

					IgMath.UpdateMin(ref updateTime, entry.nextTime);
				} else {
					pulses.Remove(iter);
				}

				iter = next;
			}
		}
	}

	static void Action (Action<float> _act, float _dt)
	{
		_act(_dt);
	}

	void OnApplicationPause (bool p)
	{
		if (onPause != null)
			onPause(p);
	}

	void OnApplicationFocus (bool f)
	{
		if (f)
			Util.RestoreFullscreenAfterOpenURL();

		if (onFocus != null)
			onFocus(f);
	}

	/// <summary>
	/// Cameras are disabled first. With the IgAppStatic shown, ProcessApplicationQuit returns false
	/// and leaves processQuitting unchanged, so quitting is never cancelled here and onQuit is
	/// always raised.
	/// </summary>
	void OnApplicationQuit ()
	{
		var cameras = Camera.allCameras;

		if (cameras != null && cameras.Length > 0) {
			for (int i = 0; i < cameras.Length; ++i) {
				if (cameras[i] == null || cameras[i].gameObject == null)
					continue;

				cameras[i].enabled = false;
			}
		}

		var oldProcessQuitting = processQuitting;
		var forceQuit = IgAppStatic.ProcessApplicationQuit(allowQuitting, ref processQuitting);

		if (oldProcessQuitting != processQuitting) { // Если во время обработки состояние изменилось
			Application.CancelQuit(); // Форсируем отмену выхода.
			StartCoroutine(DelayedQuit()); // Для нормальной работы требуется подождать средствами Unity перед повторным выходом.
		}

		if (forceQuit) // Когда выполняется критический процесс
			return;

		if (this.onQuit != null)
			this.onQuit();
	}

	IEnumerator DelayedQuit ()
	{
		yield return IgAppStatic.DelayedQuitImplementation();

		allowQuitting = true; // Разрешаем повтоный выход.
		Application.Quit(); // Выходим.
	}

	public static string ReadBuildNumber ()
	{
		var ver = IgUtils.LoadTextResource(BuildVersionAsset);
		return ver != null ? ver.Trim() : "<unknown>";
	}

	/// <summary>
	/// The raw bytes must pass IgSign.VerifyDataSign and the text must decrypt, with DefinesAsset
	/// passed as the second argument, before the trimmed result is returned.
	/// </summary>
	public static string ReadBundleVersion ()
	{
		var ver = Resources.Load(BundleVersionNumberAsset) as TextAsset;

		if (ver != null) {
			try {
				if (IgSign.VerifyDataSign(ver.bytes, "bundleversion")) {
					var dvr = IgEncrypt.DecryptString(ver.text, DefinesAsset);
					if (dvr != null) {
						return dvr.Trim();
					}
				}
				// Reached when verification fails or decryption yields null. Application.Quit does
				// not end this method, so the finally still unloads the asset and the caller gets
				// "1.0". A missing asset also gives "1.0", but without quitting.
				Application.Quit();
			} finally {
				Resources.UnloadAsset(ver);
			}
		}

		return "1.0";
	}

	public static string ReadBuildString ()
	{
		var ch = IgUtils.LoadTextResource(BuildStringAsset);
		return ch != null ? ch.Trim() : "For internal use";
	}

	public static string ReadBuildVersionInfo ()
	{
		var vi = IgUtils.LoadTextResource(BuildVersionInfoAsset);
		return vi != null ? vi.Trim() : string.Empty;
	}

	public static string ReadBuildTag ()
	{
		var tag = IgUtils.LoadTextResource(BuildTagAsset);
		return tag != null ? tag.Trim() : string.Empty;
	}

	/// <summary>
	/// Builds a chain of deferred steps. The chain is an unload of unused assets, then a
	/// single-mode load of name if name is non-null, then an additive load of each geometry scene.
	/// For name "A" and geometry ["g1","g2"], progressLength is 3 and the array holds unload, A, g1
	/// and g2. With no load steps at all, onFinish is never called.
	/// </summary>
	public IgProgress LoadLevelAsync (string name, string[] geometry, Action<bool> onFinish)
	{
		var fullLoadMode = name != null;

		var progressLength = geometry != null ? geometry.Length : 0;

		if (fullLoadMode)
			++progressLength;

		// The extra slot holds the unload step at index 0.
		Func<IgProgress>[] progresses = new Func<IgProgress>[progressLength + 1];

		int index = 0;
		progresses[index++] = () => {
			return new IgAsyncOperationProgress(Resources.UnloadUnusedAssets());
		};

		// Shared by all step lambdas. After one load returns null, onFinish(false) is called once,
		// and each later step returns null without loading.
		bool wasError = false;

		for (int i = 0; i < progressLength; ++i) {
			// newLevel, lastID and sceneName are declared inside the loop, so each lambda captures
			// its own values rather than those of the last iteration.
			bool newLevel = i == 0 && fullLoadMode;
			bool lastID = i == progressLength - 1;
			// In full mode the first step loads the named scene and the geometry scenes follow it,
			// shifted by one slot.
			string sceneName = newLevel ? name : geometry[fullLoadMode ? i - 1 : i];

			// Each load starts only when its lambda is invoked, not while the chain is built.
			progresses[index++] = () => {
				if (wasError)
					return null;

				AsyncOperation load = newLevel ? Application.LoadLevelAsync(sceneName) : Application.LoadLevelAdditiveAsync(sceneName);

				if (load == null) {
					wasError = true;
					if (onFinish != null)
						onFinish(false);
					return null;
				}

				currentLoadingLevel = load;

				// Only one load is tracked at a time. Update clears currentLoadingLevel and runs
				// onLoadedLevel once the operation reports isDone, so onFinish(true) fires only
				// after the last step's load completes.
				if (lastID && onFinish != null) {
					onLoadedLevel = () => {
						onFinish(true);
					};
				} else {
					onLoadedLevel = null;
				}

				// In full mode every step, the geometry steps included, records name as the loaded
				// level.
				if (fullLoadMode)
					lastLoadedLevel = name;

				return new IgAsyncOperationProgress(load);
			};
		}

		return new IgProgressCombine(progresses);
	}

	public static void Vibrate ()
	{
		IgAppStatic.Vibrate();
	}

	public static bool IsSocialAvailable (SocialType social)
	{
		return IgAppStatic.IsSocialAvailable(social);
	}

	public void EmergencyQuit ()
	{
		IgAppStatic.EmergencyQuit(ref this.onQuit, ref this.onPause, ref this.onFocus);
	}

	/// <summary>
	/// Each call adds callback to the event. Application.RegisterLogCallback holds a single
	/// handler, so registering HandleLog again does not duplicate delivery.
	/// </summary>
	public void RegisterLogCallback (Application.LogCallback callback)
	{
		logCallback += callback;
		Application.RegisterLogCallback(HandleLog);
	}

	void HandleLog (string logString, string stackTrace, LogType type)
	{
		if (logCallback != null)
			logCallback(logString, stackTrace, type);
	}

	/// <summary>
	/// Creates the listener once, as a DontSave child of this persistent object, so it survives
	/// scene loads. Later calls only move and rotate it.
	/// </summary>
	public void SetupListener (Vector3 position, Quaternion rotation)
	{
		if (this.audioListener == null) {
			this.audioListener = new GameObject("Listener");
			this.audioListener.hideFlags |= HideFlags.DontSave;

			this.audioListener.transform.parent = this.transform;
			this.audioListener.AddComponent<AudioListener>();
		}

		this.audioListener.transform.position = position;
		this.audioListener.transform.rotation = rotation;
	}
}


partial class IgApp
{
	static string _buildNumber;
	static string _bundleVersion;
	static int _bundleVersionNumber = -1;
	static string _buildString;
	static string _buildVersionInfo;
	static string _buildTag;
	static string[] _buildDefines;
	
	private event Application.LogCallback logCallback;
	public event Action<bool> onFocus = null;
	public event Action<bool> onPause = null;
	public event Action onQuit = null;
	public event Action onUpdate = null;
	
	private AsyncOperation currentLoadingLevel = null;
	private Action onLoadedLevel = null;
	private string lastLoadedLevel = string.Empty;
	/// <summary>
	/// A linked list, so Update can remove dead entries while walking it node by node.
	/// </summary>
	private LinkedList<Pulse> pulses = new LinkedList<Pulse>();
	
	/// <summary>
	/// Kept as a double. gameTime returns it as a float, so pulse times are compared at float
	/// precision.
	/// </summary>
	private double gameTimeCounter = 0;
	
	private GameObject audioListener = null;
	
	private bool allowQuitting = false; // Флаг нужен для корректном выходе приложения через Application.Quit() после пре-докета (зависят от состояния processQuitting)
	private bool processQuitting = false;
	
	private float updateTime = 0; // Таймер для пульсов

	private static bool needLoadResources = true;
}

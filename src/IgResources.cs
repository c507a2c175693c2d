using UnityEngine;
using System.Collections;

public class IgResources : IgSingletonClassic<IgResources>
{
	public const string scenesBundleName = "scenes_bundle.unity3d";
	public const string resourcesBundleName = "resources_bundle.unity3d";
	public const string versionFileName = "version.txt";

	private const string prefsCachedBundleVersion = "CachedBundleVersion";

	// OBB Internal
	bool obbReady = false;
	public bool isReady { get { return obbReady && dlcReady; } }
	bool obbLoaded;
	public bool isObbLoaded { get { return obbLoaded; } }
	/// <summary>
	/// An error only counts once loading has finished and bundles are in use, so the not-yet-ready
	/// state is not reported as failure.
	/// </summary>
	public bool isObbError { get { return obbReady && useBundles && (scenesBundle == null || resourcesBundle == null); } }

	/// <summary>
	/// Stores progress during the load process
	/// </summary>
	public IgProgress loadingProgress { get; private set; }

	/// <summary>
	/// OBB Bundles
	/// </summary>
	AssetBundle  scenesBundle;
	AssetBundle  resourcesBundle;

	/// <summary>
	/// DLC State
	/// </summary>
	bool dlcReady = false;
	bool dlcError = false;
	AssetBundle[] dlcBundle = new AssetBundle[0];
	public bool isError { get { return isObbError || dlcError;	} }

	/// <summary>
	/// Determines whether we are using bundles at all: on Android (the expansion file) and where
	/// GetBundlePath has a bundle folder; other desktops run on the built-in resources alone.
	/// </summary>
	public bool useBundles { get { return Application.platform == RuntimePlatform.Android || GetBundlePath() != null; } }

	/// <summary>
	/// Determines whether we should load the DLC
	/// </summary>
	public bool useDLC { get { return false; } }

	public static readonly string somaliBundleName = "somali.unity3d";

	/// <summary>
	/// Returns Path to bundles
	/// </summary>
	/// <returns>path to the bundles</returns>
	public string GetBundlePath()
	{
		// Returns null on platforms not listed, which callers treat as having no bundles.
		if (Application.isEditor)
			return "file://" + Application.streamingAssetsPath + "/";

		if (Application.platform == RuntimePlatform.WindowsPlayer)
			return "file://" + Application.streamingAssetsPath + "/";

		// The iOS prefix has a single slash after "file:", unlike the other platforms.
		if (Application.platform == RuntimePlatform.IPhonePlayer)
			return "file:/" + Application.streamingAssetsPath + "/";

		return null;
	}

	/// <summary>
	/// Initializes bundles
	/// </summary>
	public IEnumerator InitializeBundles()
	{
		loadingProgress = null;

		obbLoaded = false;
		obbReady = false;

		// Bundles from an earlier call are released first so a repeated initialization starts
		// clean.
		UnloadBundle(ref scenesBundle);
		UnloadBundle(ref resourcesBundle);

		if (!useBundles)
		{
			obbLoaded = true;
			obbReady = true;
			yield break;
		}

		// Get bundle path
		string bundlePath;

		if (Application.platform == RuntimePlatform.Android)
		{
			IgCoroutine fetchOBB = new IgCoroutine(FetchOBBBundlePath());
			while (fetchOBB.Process())
				yield return null;

			bundlePath = mainOBBPath;
		}
		else
		{
			bundlePath = GetBundlePath();
		}

		// obbLoaded marks that the path lookup finished; obbReady is still false until the bundles
		// are read or skipped.
		obbLoaded = true;

		// Every early exit still sets obbReady, so isReady turns true even when no bundles were
		// loaded.
		if (bundlePath == null)
		{
			obbReady = true;
			yield break;
		}

		// Read build version
		string buildVersion = IgApp.ReadBuildNumber();
		buildVersion = buildVersion.Trim(new char[] { '\n', '\r', ' ' });
		// The numeric prefix of the build string becomes the cache version; e.g. "123b" gives 123.
		int version = MakeVersionNumber(buildVersion);

		// Read obb version file
		WWW wwwVersion = new WWW(bundlePath + versionFileName);
		while (!wwwVersion.isDone)
			yield return null;

		if (!string.IsNullOrEmpty(wwwVersion.error)
		 || string.IsNullOrEmpty(wwwVersion.text))
		{
			obbReady = true;
			yield break;
		}

		// Compare versions
		string obbVersion = wwwVersion.text.Trim(new char[] { '\n', '\r', ' ' });
		// A version file that differs from the build leaves both bundles null, which isObbError
		// then reports.
		if (obbVersion != buildVersion)
		{
			obbReady = true;
			yield break;
		}

		// Clean cache when version is changed
		int lastVersion = PlayerPrefs.GetInt(IgResources.prefsCachedBundleVersion, -1);
		// The whole asset cache is cleared when the cached version changes, not only these
		// bundles.
		if (lastVersion != version)
			Caching.CleanCache();

		PlayerPrefs.SetInt(IgResources.prefsCachedBundleVersion, version);

		// Load bundles
		WWW wwwScenes = WWW.LoadFromCacheOrDownload(bundlePath + scenesBundleName, version);
		// Both downloads start at once; the combined progress only waits on them in order.
		WWW wwwResources = WWW.LoadFromCacheOrDownload(bundlePath + resourcesBundleName, version);

		// Wait for bundles to be loaded
		loadingProgress = new IgProgressCombine(
			() => { return new IgWWWProgress(wwwScenes); },
			() => { return new IgWWWProgress(wwwResources); }
		);

		while (!loadingProgress.isDone)
			yield return null;

		loadingProgress = null;

		scenesBundle = wwwScenes.assetBundle;
		resourcesBundle = wwwResources.assetBundle;

		obbReady = true;
	}

	/// <summary>
	/// Initializes DLC
	/// </summary>
	/// <param name="app">Active MonoBehaviour</param>
	public IEnumerator InitializeDLC(MonoBehaviour app)
	{
		if (!useDLC)
		{
			dlcReady = true;
			yield break;
		}

		if (IgDLC.IsDLC(10000000u) && IgDLC.CheckDLC(10000000u))
			yield return app.StartCoroutine(InitializeDLC(IgResources.somaliBundleName));

		dlcReady = true;
	}

	/// <summary>
	/// Leaves dlcReady untouched; the caller sets it after this completes.
	/// </summary>
	public IEnumerator InitializeDLC(string dlcName)
	{
		IgDebugTimer timer = IgDebug.Timer("Loading DLC '" + dlcName + "'");
		timer.Reset("Start");

		string bundlePath = GetBundlePath();
		if (bundlePath == null)
			yield break;

		WWW wwwDLC = new WWW(bundlePath + dlcName);

		loadingProgress = new IgWWWProgress(wwwDLC);
		while (!loadingProgress.isDone)
			yield return null;

		loadingProgress = null;

		AssetBundle dlc = wwwDLC.assetBundle;

		if (dlc != null)
			IgUtils.ArrayAppend(ref dlcBundle, dlc);
		else
			dlcError = true;

		timer.Checkpoint((dlc == null) ? "Failed" : "Loaded");
	}

	public static int MakeVersionNumber(string buildVersion)
	{
		// Null, empty, non-digit-leading or overflowing input all give version 1; e.g. "42.7"
		// gives 42.
		if (buildVersion == null)
			return 1;

		int n = 0;
		for (; n < buildVersion.Length; n++)
		{
			if (!char.IsDigit(buildVersion[n]))
				break;
		}

		if (n == 0)
			return 1;

		int ver;
		if (!int.TryParse(buildVersion.Substring(0, n), out ver))
			return 1;

		return ver;
	}

	static void UnloadBundle(ref AssetBundle bundle)
	{
		if (bundle == null)
			return;

		bundle.Unload(false);
		bundle = null;
	}

	#region Google Play OBB

	string mainOBBPath;

	/// <summary>
	/// Fetches the OBB path
	/// </summary>
	/// <returns>All the stuff :)</returns>
	IEnumerator FetchOBBBundlePath()
	{
		mainOBBPath = null;

		if (!GooglePlayDownloader.RunningOnAndroid())
			yield break;

		string expPath = GooglePlayDownloader.GetExpansionFilePath();

		if (expPath == null)
			yield break;

		// Remove patch OBB
		GooglePlayDownloader.RemoveOBB(false);

		string mainPath = GooglePlayDownloader.GetMainOBBPath(expPath);

		if (mainPath == null)
		{
			// The pause handler is attached only while the fetch runs and removed afterwards.
			IgApp.i.onPause += GooglePlayDownloader.OnPauseFetch;

			yield return GooglePlayDownloader.ProcessFetchOBB();

			IgApp.i.onPause -= GooglePlayDownloader.OnPauseFetch;

			mainPath = GooglePlayDownloader.GetMainOBBPath(expPath);
			if (mainPath == null)
				yield break;
		}

		// The jar URL form reads files from inside the expansion archive, whose path ends with
		// "!/".
		mainOBBPath = "jar:file://" + mainPath + "!/";
	}

	#endregion Google Play OBB

	#region Load Resource

	/// <summary>
	/// Load object from bundle or as legacy resource
	/// </summary>
	/// <param name="path">Path to the file.</param>
	/// <returns>Loaded object</returns>
	public Object Load(string path)
	{
		if (resourcesBundle == null)
			return Resources.Load(path);

		// Bundle names are matched with backslashes and lowercase; e.g. "UI/Icon" is looked up as
		// "ui\icon".
		string name = path.Replace('/', '\\').ToLowerInvariant();
		// Anything missing from the bundle falls back to the built-in Resources folder.
		if (!resourcesBundle.Contains(name))
			return Resources.Load(path);

		return resourcesBundle.Load(name);
	}

	/// <summary>
	/// Load object from bundle or as legacy resource
	/// </summary>
	/// <param name="path">Path to the file.</param>
	/// <param name="type">Type of the object</param>
	/// <returns>Loaded object</returns>
	public Object Load(string path, System.Type type)
	{
		if (resourcesBundle == null)
			return Resources.Load(path, type);

		string name = path.Replace('/', '\\').ToLowerInvariant();
		if (!resourcesBundle.Contains(name))
			return Resources.Load(path, type);

		return resourcesBundle.Load(name, type);
	}

	public void Unload(Object obj)
	{
		if (obj == null)
			return;

		Resources.UnloadAsset(obj);
	}

	/// <summary>
	/// Instantiate GameObject
	/// </summary>
	/// <param name="path">Path to the file.</param>
	/// <returns>Loaded GameObject</returns>
	public GameObject Instantiate(string path)
	{
		GameObject prefab = Load(path) as GameObject;
		if (prefab == null)
			return null;

		GameObject obj = Object.Instantiate(prefab) as GameObject;
		DestroyInstatiationResource(prefab);

		if (obj == null)
			return null;

		return obj;
	}

	/// <summary>
	/// Instantiate GameObject with initial position and rotation
	/// </summary>
	/// <param name="path">Path to the file.</param>
	/// <param name="position">Initial position</param>
	/// <param name="rotation">Initial rotation</param>
	/// <returns>Loaded GameObject</returns>
	public GameObject Instantiate(string path, Vector3 position, Quaternion rotation)
	{
		GameObject prefab = Load(path) as GameObject;
		if (prefab == null)
			return null;

		GameObject obj = Object.Instantiate(prefab, position, rotation) as GameObject;
		DestroyInstatiationResource(prefab);

		if (obj == null)
			return null;

		return obj;
	}

	private void DestroyInstatiationResource(GameObject obj)
	{
		if (obj == null) return;
	}

	#endregion
}

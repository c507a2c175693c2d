using UnityEngine;

/// <summary>
/// Null-safe shortcuts for game objects, URLs and logging.
/// </summary>
public static class Util
{
	/// <summary>
	/// Tag of the root objects that outlive a level change; IgMissionLoader leaves them in place
	/// when it clears the level.
	/// </summary>
	public const string dontDestroyOnLoadTag = "DontDestroyOnLoad";

	static bool restoreFullscreen = false;

	public static void DontDestroyOnLoad(Object obj)
	{
		if (obj == null)
			return;
		GameObject go = obj as GameObject;
		if (go == null && obj is Component)
			go = ((Component)obj).gameObject;
		if (go != null)
			go.tag = dontDestroyOnLoadTag;
		Object.DontDestroyOnLoad(obj);
	}

	public static bool IsActiveSafe(GameObject go)
	{
		return go.IsActiveSafe();
	}

	public static void SetActiveSafe(GameObject go, bool active)
	{
		if (go != null)
			go.SetActive(active);
	}

	public static void SetActiveRecursivelySafe(GameObject go, bool active)
	{
		go.SetActiveRecursivelySafe(active);
	}

	public static T GetComponentInChildrenSafe<T>(GameObject parent) where T : class
	{
		return parent.GetComponentInChildrenSafe<T>();
	}

	/// <summary>
	/// Leaving the app for the browser drops fullscreen on some platforms; it is put back when the
	/// app gets the focus again (RestoreFullscreenAfterOpenURL).
	/// </summary>
	public static void OpenURL(string url)
	{
		restoreFullscreen = Screen.fullScreen;
		Application.OpenURL(url);
	}

	public static void RestoreFullscreenAfterOpenURL()
	{
		if (!restoreFullscreen)
			return;
		restoreFullscreen = false;
		Screen.fullScreen = true;
	}

	public static void Log(string message)
	{
		Debug.Log(message);
	}

	public static void LogStackTrace()
	{
		Debug.Log(System.Environment.StackTrace);
	}
}

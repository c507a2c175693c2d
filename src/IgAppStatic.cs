/*
 * Supplies the platform hooks IgApp calls. Most return fixed values or do nothing.
 * EncriptionLevelSerializer installs IgEncrypt's store and restore functions on LevelSerializer,
 * and ReadDefines loads the build define list.
 */
using System;
using System.Collections;
using UnityEngine;
using Action = System.Action;



public static class IgAppStatic
{
	static public bool StartSteam ()
	{
		return true;
	}

	static public void LogEncription ()
	{
	}

	public static void EncriptionLevelSerializer ()
	{
		LevelSerializer.storeLevel = IgEncrypt.EncryptedLevelStore;
		LevelSerializer.restoreLevel = IgEncrypt.EncryptedLevelRestore;
	}

	/// <summary>
	/// Splits the asset on spaces, tabs and line breaks, drops empty entries, then appends
	/// "UNITY_ANDROID". A missing asset gives an empty array without that entry.
	/// </summary>
	static public string[] ReadDefines (string DefinesAsset)
	{
		var dev = IgUtils.LoadTextResource(DefinesAsset);
		if (dev != null) {
			var arr = dev.Split(new char[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
			IgUtils.ArrayAppend(ref arr, "UNITY_ANDROID");
			return arr;
		}
		return new string[0];
	}

	static public void Vibrate ()
	{
		if (IgGameOptions.instance.mustVibrate)
			Handheld.Vibrate();
	}

	static public bool IsSocialAvailable (SocialType social)
	{
		return true;
	}

	static public bool ProcessApplicationQuit (bool allowQuitting, ref bool processQuitting)
	{
		return false;
	}

	static public void EmergencyQuit (ref Action onQuit, ref Action<bool> onPause, ref Action<bool> onFocus)
	{
	}

	static public IEnumerator DelayedQuitImplementation ()
	{
		yield return null;
	}
}

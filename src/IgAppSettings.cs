/*
 * Loads an app settings table from a Base64 text resource, which is decrypted with
 * IgEncrypt.SimpleDecrypt and parsed as JSON. MakeSettings produces such a string by applying the
 * same steps in reverse.
 */
using System;
using System.Text;
using System.Collections;
using UnityEngine;



public static class IgAppSettings
{
	public static readonly string SettingsAsset = "Data/Settings";

	public static bool CheckSettingsString (string n)
	{
		if (settings == null)
			ReadSettings();

		return settings.Contains(n) && settings[n] as string != null;
	}

	public static string GetSettingsString (string n)
	{
		if (settings == null)
			ReadSettings();
		
		if (!settings.Contains(n))
			return null;
		
		var str = settings[n] as string;
		
		return str;
	}

	/// <summary>
	/// settings gets an empty table before anything can fail. A missing resource, bad Base64, a
	/// failed decryption or non-object JSON therefore leaves it empty but non-null, and loading is
	/// not retried until ReloadSettings clears it.
	/// </summary>
	static void ReadSettings ()
	{
		settings = new Hashtable();
		
		var text = IgUtils.LoadTextResource(SettingsAsset);
		
		if (text == null)
			return;
		
		try {
			var bytes = Convert.FromBase64String(text);
			
			bytes = IgEncrypt.SimpleDecrypt(bytes);
			
			var str = bytes.FromBytesArray();
			var table = MiniJSON.jsonDecode(str) as Hashtable;
			
			if (table == null)
				return;
			
			settings = table;
			
		} catch (Exception) {
		}
	}

	public static string MakeSettings (Hashtable table)
	{
		var str = MiniJSON.jsonEncode(table);
		return Convert.ToBase64String(IgEncrypt.SimpleCrypt(Encoding.UTF8.GetBytes(str)));
	}

	public static void ReloadSettings ()
	{
		settings = null;
	}
	
	static Hashtable settings;
}

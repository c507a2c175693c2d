using System;

public static class IgTools
{
	/// <summary>
	/// Creates the UID.
	/// </summary>
	/// <returns>The UID.</returns>
	public static string CreateUid()
	{
		// get UID
		try
		{
			var guid = IgTools.CreateGuid();
			// Gives 32 hex characters with the dashes removed.
			return guid.ToString().Replace("-", string.Empty);
		}
		catch (Exception)
		{
		}
		
		// create custom UID
		string uid = "" +
			UnityEngine.SystemInfo.deviceModel.ToString()        + " " +
			UnityEngine.SystemInfo.deviceType.ToString()         + " " +
			UnityEngine.SystemInfo.operatingSystem.ToString()    + " " +
			UnityEngine.SystemInfo.deviceName.ToString()         + " " +
			DateTime.UtcNow.ToString();
		uid = Convert.ToBase64String(uid.ToBytesArray());

		// return UID
		return uid;
	}

	/// <summary>
	/// Creates the GUID.
	/// </summary>
	/// <returns>The GUID.</returns>
	public static Guid CreateGuid()
	{
		return Guid.NewGuid();
	}
}

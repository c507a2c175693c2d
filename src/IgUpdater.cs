/*
 * Keeps a downloadable resource pack under Application.persistentDataPath whose entries take
 * precedence over bundled Resources text assets. Request throttles downloads to one per
 * updatePeriod minutes and advances RequestImpl through an IgApp pulse. RequestImpl writes the
 * response to the update file and stores the server's Last-Modified value in PlayerPrefs for the
 * next request. Replace checks every entry of the downloaded pack and, only if all pass, moves it
 * over the current pack. LoadTextResource uses the current pack only when its revision is not
 * below the app's build revision, and otherwise falls back to the bundled asset. A pack is a
 * little-endian header (version, revision, entry count), then offset, length, name and signature
 * per entry, with entry bytes verified against IgSign.rsaPublicKey.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

public class IgUpdater : IgSingletonClassic<IgUpdater>
{
	/// <summary>
	/// currentFile is the pack that LoadResource reads; updateFile is where downloads land until
	/// Replace promotes them.
	/// </summary>
	static readonly string currentFile = "CurrentData.res";
    static readonly string updateFile  = "UpdateData.res";
    /// <summary>
    /// A pack's first int must equal this value, or LoadContent rejects the whole file.
    /// </summary>
    static readonly int currentVersion = 0x20140723;
    /// <summary>
    /// PlayerPrefs key holding the Last-Modified header from the last successful download, passed
    /// back to IgWeb on the next request.
    /// </summary>
    static readonly string lastStoreKeyDate = "UPDATE_RESOURCES_DATE";
    /// <summary>
    /// Minimum minutes between two download attempts in Request.
    /// </summary>
    static readonly int updatePeriod = 60;
    public  static readonly string iosFile = "ios.res";
    public  static readonly string steamWindowsFile = "steam_windows.res";
    public  static readonly string steamMacFile = "steam_mac.res";
    public  static readonly string steamLinuxFile = "steam_linux.res";
    public  static readonly string androidGoogleFile = "android_google.res";
    public static readonly string androidAmazonFile = "android_amazon.res";
    public static readonly string androidWildtangentFile = "android_wildtangent.res";
    
    public static string platformFile
	{
	    get
	    {
	        // Always returns the Android Google file, so RequestImpl downloads that pack whatever
	        // platform is running.
	        return androidGoogleFile;
	    }
	}
	
	/// <summary>
	/// Case-sensitive exact lookup: "MAC" gives "steam_mac.res", while "mac" or any unlisted name
	/// gives "unknown_platform".
	/// </summary>
	public static string GetPlatformFile(string platform)
	{
	    var list = new string[,] 
	    {
	        {"AMAZON", androidAmazonFile},
	        {"ANDROID", androidGoogleFile},
	        {"WILDTANGENT", androidWildtangentFile},
	        {"IPHONE", iosFile},
	        {"WINDOWS", steamWindowsFile},
	        {"MAC",  steamMacFile},
	        {"LINUX", steamLinuxFile},
	    };
	    for (int i = 0; i < list.GetLength(0); i++)
	    {
	        if (list[i,0] == platform)
	        {
	            return list[i,1];
	        }
	    }
	    return "unknown_platform";
    }
    
    /// <summary>
	/// Gets the current update resources file path.
	/// </summary>
	/// <value>
    /// The current file path.
    /// </value>
	static string currentFilePath
	{
		get { return System.IO.Path.Combine(Application.persistentDataPath, currentFile); }
	}
	
	/// <summary>
	/// Gets the update resources file path.
	/// </summary>
	/// <value>
	/// The update file path.
	/// </value>
	static string updateFilePath
	{
		get { return System.IO.Path.Combine(Application.persistentDataPath, updateFile); }
	}
	
	/// <summary>
	/// Loads the text file.
	/// </summary>
	/// <param name="path">
	/// The file path in the resources.
	/// </param>
	/// <param name='signType'>
	/// Sign verification type.
	/// null value would prevent verification for bundled files.
	/// </param>
	/// <returns>The file.</returns>
	public string LoadTextResource(string path, string signType)
    {
        // Pack bytes win whenever LoadResource finds a readable, correctly signed entry; signType
        // is applied only on the bundled fallback path, since pack entries are always verified in
        // LoadFileEntry.
        byte[] data = LoadResource(path);
        if (data == null)
        {
            return LoadTextResourceDefault(path, signType);
        }
        try
        {
            return System.Text.Encoding.UTF8.GetString(data);
        }
        catch (Exception)
        {
        }
        return LoadTextResourceDefault(path, signType);
	}
	
	/// <summary>
	/// Loads the default file.
	/// </summary>
	/// <returns>The text resource default.</returns>
	/// <param name="path">Path.</param>
	/// <param name="signType">Sign type.</param>
	string LoadTextResourceDefault(string path, string signType)
	{
		TextAsset obj = Resources.Load(path) as TextAsset;
		if (obj == null)
        {
			return null;
		}
		try
		{
			// With a non-null signType, the bundled bytes must pass IgSign.VerifyDataSign or null
			// is returned; obj.text is read before the finally block unloads the asset.
			if (signType != null && IgSign.VerifyDataSign(obj.bytes, signType) == false)
				return null;
			return obj.text;
		}
		finally
		{
			Resources.UnloadAsset(obj);
		}
    }
    
    byte[] LoadResource(string path)
    {
		string filePath = currentFilePath;
        int revision;
        // The pack index is reopened and reparsed on every call; nothing is cached between loads.
        List<FileEntry> content = LoadContent(filePath, out revision);
        if (content == null)
        {
            return null;
        }
        int appRevision = GetAppRevision();
        // A pack older than the running build is ignored entirely, e.g. pack revision 120 with app
        // revision 125 returns null, so bundled assets are used.
        if (revision < appRevision)
        {
            return null;
        }
        foreach (FileEntry entry in content)
        {
            // Names are compared case-insensitively, the first matching entry wins, and entries
            // with a null name are skipped.
            if (entry.name != null && string.Compare(entry.name, path, true) == 0)
            {
                return LoadFileEntry(filePath, entry);
            }
        }
        return null;
    }
    
    static List<FileEntry> LoadContent(string filePath, out int revision)
    {
        // revision is 0 for a missing file but may hold a partly read value when parsing fails, so
        // callers must test the returned list rather than revision.
        revision = 0;
        if (System.IO.File.Exists(filePath) == false)
        {
            return null;
        }
        var entries = new List<FileEntry>();
        FileStream file = null;
        try
        {
            file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // Header order is version, revision, entry count, each as a 4-byte little-endian int.
            int version = ReadInt(file);
            if (version != currentVersion)
            {
                throw new Exception("Unknown version");
            }
            revision = ReadInt(file);
            int count = ReadInt(file);
            for (int i = 0; i < count; i++)
            {
                var entry = new FileEntry();
                entry.offset = ReadInt(file);
                entry.length = ReadInt(file);
                entry.name = ReadString(file);
                entry.sign = ReadString(file);
                entries.Add(entry);
            }
            return entries;
        }
        catch (System.Exception)
        {
            return null;
        }
        finally
        {
            if (file != null)
                file.Close();
        }
    }
    /// <summary>
    /// Seeks to entry.offset from the start of the file and reads exactly entry.length bytes. Any
    /// short seek or read, signature mismatch or I/O error returns null instead of throwing.
    /// </summary>
    byte[] LoadFileEntry(string filePath, FileEntry entry)
    {
        FileStream file = null;
        try
        {
            file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            if (file.Seek(entry.offset, SeekOrigin.Begin) != entry.offset)
            {
                throw new Exception("File offset seek");
            }
            byte[] bytes = new byte[entry.length];
            if (file.Read(bytes, 0, entry.length) != entry.length)
            {
                throw new EndOfStreamException();
            }
            if (!IgCryptography.VerifyDataSign(bytes, entry.sign, IgSign.rsaPublicKey))
                throw new System.Exception("Invalid sign");
            return bytes;
        }
        catch (System.Exception)
        {
            return null;
        }
        finally
        {
            if (file != null)
                file.Close();
        }
    }
    /// <summary>
    /// Reads two bytes low byte first, e.g. bytes 0x34 then 0x12 give 0x1234; end of file throws
    /// EndOfStreamException.
    /// </summary>
    static int ReadShort(FileStream file)
    {
        int a = file.ReadByte();
        if (a < 0)
        {
            throw new EndOfStreamException();
        }
        int b = file.ReadByte();
        if (b < 0)
        {
            throw new EndOfStreamException();
        }
        return a | (b << 8);
    }
    
    /// <summary>
    /// Reads the int.
    /// </summary>
    /// <returns>Readed int value.</returns>
    /// <param name="file">File.</param>
    /// <exception cref="EndOfStreamException"/>
    static int ReadInt(FileStream file)
    {
        // The low 16 bits are read first, making a little-endian int, e.g. bytes 01 00 00 00 give
        // 1.
        return ReadShort(file) | (ReadShort(file) << 16);
    }
    
    /// <summary>
    /// Reads the string.
    /// </summary>
    /// <returns>The string.</returns>
    /// <param name="file">File.</param>
    static string ReadString(FileStream file)
    {
        // Strings are length-prefixed UTF-8; a zero length reads as null, which LoadResource then
        // treats as an unnamed entry.
        int count = ReadInt(file);
        if (count == 0)
        {
            return null;
        }
        byte[] data = new byte[count];
        if (file.Read(data, 0, count) != count)
        {
            throw new EndOfStreamException();
        }
        return System.Text.Encoding.UTF8.GetString(data);
    }
    
    /// <summary>
    /// Updates the data resources.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the data resources is new, <c>false</c> otherwise.
    /// </returns>
	public bool Replace()
	{
		try
		{
			// A current pack that no longer parses is deleted first, so it is discarded even when
			// no update is waiting.
			if (System.IO.File.Exists(currentFilePath)) {
				int version;
				if (LoadContent(currentFilePath, out version) == null)
					System.IO.File.Delete(currentFilePath);
			}
			string src = updateFilePath;
			if (System.IO.File.Exists(src) == false)
			{
				return false;
			}
			int revision;
			List<FileEntry> content = LoadContent(src, out revision);
			if (content == null)
			{
				return false;
			}
			foreach (FileEntry entry in content)
			{
				// Every entry's bytes and signature are checked; a single bad entry deletes the
				// whole download and keeps the current pack.
				if (LoadFileEntry(src, entry) == null)
				{
					System.IO.File.Delete(src);
					return false;
				}
			}
			// The old pack is deleted first because File.Move fails when the destination exists.
			if (System.IO.File.Exists(currentFilePath))
			{
				System.IO.File.Delete(currentFilePath);
			}
			System.IO.File.Move(updateFilePath, currentFilePath);
			return true;
		}
		catch(System.Exception)
		{
			return false;
		}
    }
    
    public void LogRevision()
    {
        int revision;
        var content = LoadContent(currentFilePath, out revision);
        int appRevision = GetAppRevision();
        if (content == null || revision < appRevision)
        {
            return;
        }
    }
    
    /// <summary>
    /// Returns the data revision, or the app revision when the data is missing or older.
    /// </summary>
    /// <returns>The save game version.</returns>
    public static string GetSaveGameVersion()
    {
        int revision;
        var content = LoadContent(currentFilePath, out revision);
        int appRevision = GetAppRevision();
        // Example: pack revision 130 with app revision 125 gives "130"; a missing or unreadable
        // pack gives "125".
        if (content == null || revision < appRevision)
        {
            return appRevision.ToString();
        }
        return revision.ToString();
    }

    public static int GetUpdateRevision()
    {
        int revision;
        var content = LoadContent(currentFilePath, out revision);
        int appRevision = GetAppRevision();
        if (content == null || revision < appRevision)
            return -1;
        return revision;
    }

    public static int GetAppRevision()
    {
        string buildNumber = IgApp.ReadBuildNumber();
        // Surrounding newlines and spaces are stripped from the build number before
        // MakeVersionNumber converts it.
        buildNumber = buildNumber.Trim(new char[] {'\n', '\r', ' '});
        return IgResources.MakeVersionNumber(buildNumber);
	}
	
    /// <summary>
    /// processingRequest is non-null while a download coroutine is in flight. lastRequestTime
    /// starts at DateTime(0), so the first Request passes the throttle.
    /// </summary>
    IgCoroutine processingRequest;
    DateTime lastRequestTime = new DateTime(0);
    
    /// <summary>
	/// Request new data resource version.
	/// </summary>
	public void Request()
	{
		if (processingRequest != null)
		{
			return;
		}
		if ((DateTime.UtcNow - lastRequestTime).TotalMinutes < updatePeriod)
		{
			return;
		}
		// The time is recorded before the download starts, so a failed download still blocks
		// retries for updatePeriod minutes.
		lastRequestTime = DateTime.UtcNow;
		processingRequest = new IgCoroutine(RequestImpl());
		// Registers Process with IgApp's pulse so the coroutine is stepped from there rather than
		// from a MonoBehaviour.
		IgApp.i.AddPulse(Process, 1f);
	}
	
	/// <summary>
	/// Process the specified time.
	/// </summary>
	/// <param name='time'>
	/// Time.
	/// </param>
	void Process(float time)
	{
		// Each pulse advances the coroutine one step; once it finishes, or if none is set, the
		// request is cleared and the pulse removed.
		if (processingRequest != null && processingRequest.Process())
		{
			return;
		}
		processingRequest = null;
		IgApp.i.RemovePulse(Process);
	}
	
	/// <summary>
	/// Request coroutine.
	/// </summary>
	/// <returns>Unused</returns>
	static IEnumerator RequestImpl()
    {
        var resourcesURL = IgAppSettings.GetSettingsString("gameDataUpdateURL");
        // Without a configured gameDataUpdateURL no download is attempted.
        if (string.IsNullOrEmpty(resourcesURL)) {
            yield break;
        }
        string url = resourcesURL.AddSlashIfNeed() + platformFile;
        string modifiedDate = PlayerPrefs.GetString(lastStoreKeyDate);
        IgWeb request = new IgWeb(url, null, null, modifiedDate);
        yield return request.Wait();
        if (string.IsNullOrEmpty(request.error))
        {
            try
            {
                if (File.Exists(updateFilePath))
                {
                    File.Delete(updateFilePath);
                }
                // The download only lands in the update file; it takes effect after a later
                // successful Replace.
                File.WriteAllBytes(updateFilePath, request.bytes);
                if (request.responseHeaders != null)
                {
                    string date = request.responseHeaders.Get("LAST-MODIFIED");
                    if (date != null)
                    {
                        PlayerPrefs.SetString(lastStoreKeyDate, date);
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
        else if (request.errorCode != 304)
        {
        }
    }

    /// <summary>
    /// offset and length locate an entry's bytes in the pack file; sign is the signature string
    /// checked by IgCryptography.VerifyDataSign.
    /// </summary>
    struct FileEntry
    {
        public int offset;
        public int length;
        public string name;
        public string sign;
    }
}

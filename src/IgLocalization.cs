/*
 * Reads a JSON list of languages, loads the chosen language's table of tags and their texts, and
 * answers lookups of tags against that table. A tag can hold several texts separated by "|".
 * Construction runs Initialize, which reads the language list and then tries the language stored
 * in game options, falling back to defaultLanguage. SetLanguage swaps the shared tags dictionary
 * and records the language in options. SwitchLanguage also refreshes every IgLocalize component in
 * the scene. Lookups trim and upper-case the tag, so stored keys only match if they are upper
 * case.
 */
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System;

using UnityEngine;

using Serialization;

#pragma warning disable 162

/// <summary>
/// The constructor turns a single space into null, so `space` holds a null tag just like `empty`.
/// Comparing against space.tag therefore matches a null tag.
/// </summary>
public struct IgLocalizationTag
{
    public static IgLocalizationTag space = new IgLocalizationTag(" ");
    public static IgLocalizationTag empty = new IgLocalizationTag(null);
    public string tag;

    public override string ToString()
    {
        return tag;
    }
    
    public bool IsEmpty()
    {
        return string.IsNullOrEmpty(tag);
    }

    /// <summary>
    /// Unlike the constructor's check, this is also true for tags such as "  " or "\t", which keep
    /// their text.
    /// </summary>
    public bool EmptyOrSpace()
    {
        return IsEmpty() || tag.Trim().Length == 0;
    }

    public static implicit operator string(IgLocalizationTag tag)
    {
        return tag.tag;
    }

    public IgLocalizationTag(string tag)
    {
        // Only the exact one-space string is nulled; "  " is stored unchanged.
        if (tag == " ") tag = null;
        this.tag = tag;
    }
}

public class IgLocalization : IgSingletonClassic<IgLocalization>
{
    public class LangDesc
    {
        public string id;
        public string name;
    }

    public class Variants
    {
        public string[] variants;
        /// <summary>
        /// -1 means no variant has been handed out yet. The last index is passed to random
        /// selection as the one to avoid.
        /// </summary>
        public int lastVariant = -1;
    }

    public event Action<string> onLoadDictionary;//!<  event triggered when a new language is loaded
	public string defaultLanguage = "english"; //!< main language. used when the system language is unsupported.

    /// <summary>
    /// Stays null until LoadUnused runs; CheckUnusedTag tolerates null.
    /// </summary>
    private HashSet<string> unusedTags;
    private List<LangDesc> languages = new List<LangDesc>();//!< available languages on the current platform
    private Dictionary<string, Variants> tags = new Dictionary<string, Variants>(); //!< tags of the current language

    public IgLocalization()
    {
        Initialize();
    }

    public List<LangDesc> availableLanguages
    {
        get { return languages; }
    }

        
    /// <summary>current language id</summary>
    public string currentLanguage { get; private set; }
    
    /// <summary>get string value for the tag in current language.
    /// NOTE: return's value may change between calls
    /// </summary>
	public string GetString(IgLocalizationTag tag)
    {
		// Passes 0, which wraps to index 0, so this returns the first variant and records 0 as
		// lastVariant.
		return (GetString (tag, 0));
    }

	private void CheckUnusedTag (string tag)
	{
		if (unusedTags != null && unusedTags.Contains (tag)) {
		}
	}

	/// <summary>
	/// An empty tag yields "&lt;NO_TAG&gt;". An unknown tag yields the caller's text untrimmed, so
	/// missing entries show their tag on screen. A negative variant picks a random index other than
	/// the last one used. Example: variants ["Hi","Hello","Hey"] with variant 4 gives 4 % 3 = 1, so
	/// the result is "Hello".
	/// </summary>
	public string GetString(IgLocalizationTag tag, int variant)
	{
		string ret;
		if (string.IsNullOrEmpty (tag.tag)) {
			ret = "<NO_TAG>";
		} else {
			string itag = tag.tag.Trim ().ToUpper ();
			CheckUnusedTag (itag);
			Variants vars;
			if (tags.TryGetValue (itag, out vars)) {
				if (variant >= 0) {
					// The modulo wraps any non-negative index into range. Storing it makes later
					// random picks avoid this text.
					vars.lastVariant = variant % vars.variants.Length;
				} else {
					vars.lastVariant = SelectVariant (vars);
				}
				ret = vars.variants [vars.lastVariant];
			} else {
				ret = tag.tag;
			}
		}
		return ret;
	}

	/// <summary>
	/// Returns 1 for empty or unknown tags, matching the single fallback string GetString returns
	/// for them.
	/// </summary>
	public int NumberVariants (IgLocalizationTag tag)
	{
		if (string.IsNullOrEmpty (tag.tag)) {
			return 1;
		} else {
			string itag = tag.tag.Trim ().ToUpper ();
			CheckUnusedTag (itag);
			Variants vars;
			if (!tags.TryGetValue (itag, out vars)) {
				return 1;
            } 

			return vars.variants.Length;
		}
	}

	/// <summary>
	/// Unlike GetString, this does not store the picked index in lastVariant. It returns 0 for
	/// empty or unknown tags.
	/// </summary>
	public int SelectVariant (IgLocalizationTag tag)
	{
		if (string.IsNullOrEmpty (tag.tag)) {
			return 0;
		} else {
			string itag = tag.tag.Trim ().ToUpper ();
			CheckUnusedTag (itag);
			Variants vars;
			if (!tags.TryGetValue (itag, out vars)) {
				return 0;
			}
						
			return SelectVariant (vars);
		}
	}

	private int SelectVariant (Variants vars)
	{		
		// Hands the variant count and the last used index to IgMath.RandomExcept.
		return IgMath.RandomExcept (0, vars.variants.Length, vars.lastVariant);
	}

	public bool IsString (IgLocalizationTag tag)
	{
		if (string.IsNullOrEmpty (tag.tag)) {
			return false;
		} else {
			string itag = tag.tag.Trim ().ToUpper ();
			CheckUnusedTag (itag);
			if (tags.ContainsKey (itag))
				return true;
			return false;
		}
	}
    
    /// <summary>
    /// Language ids are upper-cased by LoadIni, so upper-casing here makes the match
    /// case-insensitive. The lookup is a linear scan that returns null when nothing matches.
    /// </summary>
    public LangDesc GetLanguage(string id)
    {
        id = id.ToUpper();
        foreach (var lang in languages)
            if (lang.id == id)
                return lang;
        return null;
    }
    /// <param name="id">language id (UPPER CASE required)</param>
    /// <returns>true if language switched successfullty</returns>
    public bool SwitchLanguage(string id)
    {
        if (SetLanguage(id))
        {
            // Only root objects are passed on; LocalizeRecursively reaches their children.
            var rootList = GameObject.FindSceneObjectsOfType(typeof(GameObject));
            foreach (var r in rootList)
            {
                var go = r as GameObject;
                if (go.transform.parent == null)
                    LocalizeRecursively(go.transform);
            }
            // Save current language to options
            IgSingletonClassic<IgGameOptions>.instance.language = currentLanguage;

            return true;
        }

        return false;
    }
    private void LocalizeRecursively(Transform tr)
    {
        // Passing true includes inactive objects, so hidden UI also gets the new text.
        var allComponents = tr.gameObject.GetComponentsInChildren<Component>(true); // not fast but enough for this situation
        for (int i = 0; i < allComponents.Length; ++i)
        {
            var loc = allComponents[i] as IgLocalize;
            if (loc != null)
                loc.Localize();
        }
    }
    
    /// <summary>
    /// MkPath builds a resource-relative path when full is false, and an absolute file path with
    /// ".txt" appended when it is true.
    /// </summary>
    static public string IniFile(bool full) { return MkPath("ini.json", full); }
    static public string UnusedFile(bool full) { return MkPath("unused", full); }
    static public string StringsFile(string lang, bool full) 
    { 
        // Example: StringsFile("english", true) gives Application.dataPath +
        // "/Resources/Data/Localization/ENGLISH/strings.json.txt". With full false it gives
        // "Data/Localization/ENGLISH/strings.json".
        lang = lang.ToUpper().Trim();
        return MkPath(lang + "/strings.json", full); 
    }

    static string MkPath(string file, bool full)
    {
        string f = string.Empty;
        if (full)
            f = Application.dataPath + "/Resources/";
        f += "Data/Localization/" + file;
        if (full)
            f += ".txt";
        return f;
    }

    /// <summary>reading language from disk and applying new dictionary</summary>
    /// <param name="id">language id (UPPER CASE required)</param>
    bool SetLanguage(string id)
    {
        // If loading fails, currentLanguage and the options keep their old values.
        LangDesc langToSet = GetLanguage(id);
        if (langToSet == null)
            return false;

        // If the language is already current, nothing is reloaded; Initialize clears
        // currentLanguage to force a reload.
        if (langToSet.id == currentLanguage)
            return true;

        if (!LoadLocalization(langToSet.id))
            return false;
        
        currentLanguage = langToSet.id;

        // OPTIONS
        IgSingletonClassic<IgGameOptions>.i.language = currentLanguage;

        return true;
    }

    /// <summary>
    /// Expects a JSON array of objects with "id" and "name". When fromFile is true the file is read
    /// from disk, otherwise it comes through IgUpdater by resource path. Any exception, including a
    /// bad cast or a missing id, returns false. The list is only cleared after decoding succeeds,
    /// but a failure partway through the loop leaves the entries added so far.
    /// </summary>
    static public bool LoadIni(List<LangDesc> languagesList, bool fromFile)
    {
        string dataFile = IniFile(fromFile);
        try
        {
			string data;
			if (fromFile) {
                data = File.ReadAllText(dataFile);
			} else {
				data = IgSingletonClassic<IgUpdater>.i.LoadTextResource (dataFile, null);
			}
            if (data == null)
                throw new Exception("can't load resource file");
            var langs = (ArrayList)MiniJSON.jsonDecode(data);
            languagesList.Clear();
            foreach (var l in langs)
            {
                var lang = (Hashtable)l;
                var desc = new LangDesc();
                desc.id = (lang["id"] as string).ToUpper();
                desc.name = lang["name"] as string;
                languagesList.Add(desc);
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

	private bool LoadUnused()
	{
		string fileName = UnusedFile (false);

		// The set is replaced before reading, so after a failed load it is empty rather than null.
		unusedTags = new HashSet<string>();
		try 
		{
			string text = IgUtils.LoadTextResource(fileName);			
			if (text == null)
				throw new Exception("can't load resource file");

			var tags = (ArrayList)MiniJSON.jsonDecode(text);

			foreach(object o in tags)
			{
				string tag = o as string;
				// Entries that are not strings, or are empty, are skipped.
				if(!string.IsNullOrEmpty(tag) && !unusedTags.Contains(tag))
					unusedTags.Add (tag);
			}			
		}		
		catch (Exception) 
		{	
			return false;
		}
		
		return true;
	}
    /// <summary>reading localization from file</summary>
    /// <param name="lang">language id (UPPER CASE required)</param>
    /// <returns>hashtable of tags for 'lang' and default language</returns>
    static public Hashtable LoadLocalizationHashtable(string lang)
    {
        // Returns null for an empty id or a missing resource. A non-object JSON root makes the
        // cast throw, which LoadLocalization catches.
        if (string.IsNullOrEmpty(lang))
            return null;
        string localeFile = StringsFile(lang, false);
		string json = IgSingletonClassic<IgUpdater>.i.LoadTextResource (localeFile, null);
		if (json == null)
            return null;
        return (Hashtable)MiniJSON.jsonDecode(json);
    }

    bool LoadLocalization(string lang)
    {
        try 
        {
            var textTags = LoadLocalizationHashtable(lang);
            if (textTags == null)
                return false;
            // Clearing is needed because GetTagsFromData only adds or overwrites keys; tags from
            // the previous language would otherwise remain.
            tags.Clear();
        	SetTags (textTags);
            // Subscribers get the language id only after the new tags are in place.
            if (onLoadDictionary != null)
                onLoadDictionary(lang);
        }
        catch (Exception)
        {            
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Merges into the current table without clearing, so calling it directly adds or overwrites
    /// tags.
    /// </summary>
    public void SetTags(Hashtable data)
    {
		GetTagsFromData (data, tags);
    }

    /// <summary>
    /// Each value must be a string, or the cast throws. Keys are stored exactly as given, not
    /// upper-cased.
    /// </summary>
    public static void GetTagsFromData(Hashtable data, Dictionary<string, Variants> tt)
    {
		foreach (DictionaryEntry pair in data)
        {

            var text = (string)pair.Value;
			var vars = new Variants();
			// "|"[0] is the char '|'; "Hi|Hello" becomes ["Hi","Hello"], and text with no
			// separator becomes a single variant.
			vars.variants = text.Split("|"[0]);					
			if (vars.variants == null || vars.variants.Length == 0)
                continue;
			vars.lastVariant = -1;
			tt[(string)pair.Key] = vars;
        }
    }
    
    public void Initialize()
    {
        LoadIni(languages, false);
        // Resetting to null makes SetLanguage reload even if the stored language is unchanged,
        // which matters when data files were replaced.
        currentLanguage = null;
        // set game language
        if (!SetLanguage(IgSingletonClassic<IgGameOptions>.instance.language))
            SetLanguage(defaultLanguage);
    }
}

#pragma warning restore 162

// Stand-in for the Unity engine: PlayerPrefs, kept in the file PlayerPrefs.json under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class PlayerPrefs
    {
        // Each value is kept as its type ("i", "f" or "s") and its text.
        static Dictionary<string, string[]> values;
        static string loadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, string[]> Values
        {
            get
            {
                string path = FilePath;
                if (values == null || loadedFrom != path)
                {
                    values = new Dictionary<string, string[]>();
                    loadedFrom = path;
                    if (File.Exists(path))
                    {
                        try { values = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path)) ?? values; }
                        catch (JsonException e) { Debug.LogWarning("PlayerPrefs file unreadable: " + e.Message); }
                    }
                }
                return values;
            }
        }

        internal static void Unload() { values = null; loadedFrom = null; }

        /// <summary>
        /// Every set writes the whole file at once here, and so does a DeleteKey that removes
        /// something, whereas Unity keeps changes in memory until Save or until the application
        /// quits.
        /// </summary>
        static void Set(string key, string type, string value)
        {
            Values[key] = new[] { type, value };
            Save();
        }

        static string Get(string key, string type)
        {
            string[] entry;
            if (key != null && Values.TryGetValue(key, out entry) && entry.Length == 2 && entry[0] == type) return entry[1];
            return null;
        }

        public static void SetInt(string key, int value) { Set(key, "i", value.ToString(CultureInfo.InvariantCulture)); }
        public static void SetFloat(string key, float value) { Set(key, "f", value.ToString("R", CultureInfo.InvariantCulture)); }
        public static void SetString(string key, string value) { Set(key, "s", value ?? ""); }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue)
        {
            string s = Get(key, "i");
            return s != null ? int.Parse(s, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue)
        {
            string s = Get(key, "f");
            return s != null ? float.Parse(s, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue)
        {
            return Get(key, "s") ?? defaultValue;
        }

        public static bool HasKey(string key) { return key != null && Values.ContainsKey(key); }

        public static void DeleteKey(string key)
        {
            if (key != null && Values.Remove(key)) Save();
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// A fresh game world for the data tests: the engine loop reset, an empty data folder (new prefs),
/// and the game's singletons forgotten, so each test starts as a first run of the game. The exceptions that the
/// game logs from then on are kept in Exceptions.
/// </summary>
static class DataWorld
{
    static string lastDir;

    /// <summary>The exceptions (text and stack) that the game logged since the world was made fresh.</summary>
    public static readonly List<string> Exceptions = new List<string>();

    public static string Fresh()
    {
        EngineLoop.Reset();
        // The folder of the test before is no longer needed.
        if (lastDir != null && Directory.Exists(lastDir)) Directory.Delete(lastDir, true);
        string dir = Path.Combine(Path.GetTempPath(), "datatest-" + Guid.NewGuid().ToString("N"));
        EngineLoop.PersistentDataPath = dir;
        lastDir = dir;
        ForgetSingletons();
        Exceptions.Clear();
        CatchExceptions();
        return dir;
    }

    /// <summary>Starts the game again on the same data folder (what was saved stays).</summary>
    public static void Restart()
    {
        EngineLoop.Reset();
        ForgetSingletons();
        CatchExceptions();
    }

    static void CatchExceptions()
    {
        Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) Exceptions.Add(text + "\n" + stack); };
    }

    static void ForgetSingletons()
    {
        const BindingFlags statics = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        foreach (Type type in typeof(IgDatabase).Assembly.GetTypes())
        {
            if (type.IsGenericTypeDefinition || type.BaseType == null || !type.BaseType.IsGenericType)
                continue;
            Type def = type.BaseType.GetGenericTypeDefinition();
            if (def != typeof(IgSingletonClassic<>) && def != typeof(IgSingletonMonoBehaviourAuto<>) && def != typeof(IgSingletonMonoBehaviour<>))
                continue;
            FieldInfo instance = type.BaseType.GetField("_instance", statics);
            if (instance != null) instance.SetValue(null, null);
            FieldInfo destroyed = type.BaseType.GetField("_destroyed", statics);
            if (destroyed != null) destroyed.SetValue(null, false);
        }
        var instances = (System.Collections.IDictionary)typeof(IgSingletonBase).GetField("instances", statics).GetValue(null);
        instances.Clear();
        IgAppSettings.ReloadSettings();
        typeof(IgPrefs).GetField("blockedSave", statics).SetValue(null, false);
        // The mission chosen in the menus is kept in a static of the game's, gone with the process.
        IgMissionLoader.Parameters = null;
        // So is a special reward being shown.
        typeof(IgSpecialReward).GetProperty("isShow").SetValue(null, false);
    }
}

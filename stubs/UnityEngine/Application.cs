// Stand-in for the Unity engine: Application (paths, platform, scene loading, quitting, log callbacks).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static LogCallback registeredCallback;
        public static event LogCallback logMessageReceived;

        internal static bool inLogCallback;

        internal static void CallLogCallbacks(string condition, string stackTrace, LogType type)
        {
            if (inLogCallback) return;
            inLogCallback = true;
            try
            {
                if (registeredCallback != null) registeredCallback(condition, stackTrace, type);
                if (logMessageReceived != null) logMessageReceived(condition, stackTrace, type);
            }
            finally { inLogCallback = false; }
        }

        public static void RegisterLogCallback(LogCallback handler) { registeredCallback = handler; }

        internal static void ResetCallbacks() { registeredCallback = null; logMessageReceived = null; }

        // ---- paths ----

        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
        public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }
        public static string persistentDataPath { get { return EngineLoop.PersistentDataPath; } }

        // ---- platform ----

        public static RuntimePlatform platform { get { return EngineLoop.Platform; } }
        /// <summary>
        /// These fixed values (not in the editor, always playing, no network, English, version
        /// "1.0") differ from Unity, which reports the real editor state, play state, network,
        /// system language and project version.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static NetworkReachability internetReachability { get { return NetworkReachability.NotReachable; } }
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
        public static string version { get { return "1.0"; } }
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        // ---- scenes ----

        public static string loadedLevelName { get; internal set; } = "";
        public static int loadedLevel { get; internal set; }

        public static AsyncOperation LoadLevelAsync(string name) { return EngineLoop.RequestLoad(name, false); }
        public static AsyncOperation LoadLevelAsync(int index) { return EngineLoop.RequestLoad(EngineLoop.SceneName(index), false); }
        public static AsyncOperation LoadLevelAdditiveAsync(string name) { return EngineLoop.RequestLoad(name, true); }
        public static AsyncOperation LoadLevelAdditiveAsync(int index) { return EngineLoop.RequestLoad(EngineLoop.SceneName(index), true); }

        // ---- quitting and the outside world ----

        public static void Quit() { EngineLoop.quitRequested = true; }
        public static void CancelQuit() { EngineLoop.quitCancelled = true; }
        /// <summary>
        /// Does nothing in this stub; Unity opens the URL with the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) { }
    }
}

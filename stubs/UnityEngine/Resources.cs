// Stand-in for the Unity engine: Resources loads text assets from the folder `Resources` beside the running
// assembly (src/Resources/ is copied there), and the prefabs that EngineLoop.Prefabs builds. A path names a file
// without its extension; a missing asset is null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Every file except .meta files is returned as a TextAsset, whatever its extension, whereas
    /// the engine imports images, audio and other assets as their own types. A matching prefab from
    /// EngineLoop.Prefabs is built once, cached, and returned ahead of any file.
    /// </summary>
    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() { data = new byte[0]; }

        internal TextAsset(string name, byte[] data)
        {
            this.name = name;
            this.data = data;
        }

        public byte[] bytes { get { return data; } }

        public string text
        {
            get
            {
                string s = Encoding.UTF8.GetString(data);
                return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
            }
        }

        public override string ToString() { return text; }
    }

    public sealed class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset { get { return loaded; } }
    }

    public sealed class Resources
    {
        static string Folder { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        static string Normalize(string path) { return path.Replace('\\', '/').Trim('/'); }

        static TextAsset Read(string file)
        {
            return new TextAsset(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file));
        }

        static bool Wanted(Type type) { return type == null || type.IsAssignableFrom(typeof(TextAsset)); }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        static readonly Dictionary<string, Object> prefabs = new Dictionary<string, Object>();

        /// <summary>The prefab that EngineLoop.Prefabs builds for the path, or null.</summary>
        static Object Prefab(string rel, Type type)
        {
            Func<Object> build;
            if (!EngineLoop.Prefabs.TryGetValue(rel, out build)) return null;
            Object made;
            if (!prefabs.TryGetValue(rel, out made) || made == null) prefabs[rel] = made = build();
            return type == null || type.IsInstanceOfType(made) ? made : null;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            string rel = Normalize(path);
            Object prefab = Prefab(rel, systemTypeInstance);
            if (prefab != null || !Wanted(systemTypeInstance)) return prefab;
            string dir = Path.Combine(Folder, Path.GetDirectoryName(rel) ?? "");
            string name = Path.GetFileName(rel);
            if (name.Length == 0 || !Directory.Exists(dir)) return null;
            string[] files = Directory.GetFiles(dir);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
                if (Path.GetFileNameWithoutExtension(file) == name && !file.EndsWith(".meta")) return Read(file);
            return null;
        }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }

        /// <summary>
        /// The request finishes at once, unlike the engine, which loads in the background.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            return new ResourceRequest { loaded = Load(path, type), done = true };
        }

        public static Object[] LoadAll(string path) { return LoadAll(path, typeof(Object)); }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            List<Object> list = new List<Object>();
            string dir = Path.Combine(Folder, Normalize(path ?? ""));
            if (Wanted(systemTypeInstance) && Directory.Exists(dir))
            {
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                    if (!file.EndsWith(".meta")) list.Add(Read(file));
            }
            return list.ToArray();
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            Object[] all = LoadAll(path, typeof(T));
            T[] result = new T[all.Length];
            for (int i = 0; i < all.Length; i++) result[i] = (T)all[i];
            return result;
        }

        /// <summary>
        /// Does nothing here, whereas the engine frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { done = true }; }
    }
}

// Replaces the save-game serializer's LevelSerializer as the game's continue-a-battle job uses it.
// SerializeLevel writes the objects of the scene that carry a UniqueIdentifier (StoreInformation is
// one): their place, active state and the marked members of their scripts (Attributes.cs), into a
// string through the storeLevel hook. DeserializeLevelData reads such a string back through
// restoreLevel, and CreateSavedLevelLoader gives the LevelLoader that puts it onto the loaded scene.
// Running coroutines are not saved.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;
using Serialization;
using UnityEngine;

public static class LevelSerializer
{
    const string Format = "LevelSerializer";

    public class LevelData
    {
        /// <summary>
        /// The version written into each save; a save of another version is refused by
        /// DeserializeLevelData (none set: every version is taken).
        /// </summary>
        public static string saveGameVersion;

        /// <summary>The scene that was saved.</summary>
        public string Name;
        /// <summary>The mission that was saved (missionName at the time).</summary>
        public string Mission;
        public string Version;

        internal JsonArray Objects;
    }

    /// <summary>Turns the bytes of a save into the string that is stored (default: Base64).</summary>
    public static Func<byte[], string> storeLevel;
    /// <summary>Turns a stored string back into the bytes of a save, or null (default: Base64).</summary>
    public static Func<string, byte[]> restoreLevel;

    /// <summary>True from CreateSavedLevelLoader until the loader has put the save onto the scene.</summary>
    public static bool IsDeserializing { get; internal set; }
    /// <summary>Set true when a load starts; whoever finds the load failed sets it false.</summary>
    public static bool successDeserializing = true;
    /// <summary>The mission written into the next save.</summary>
    public static string missionName;

    /// <summary>
    /// The saved objects of the scene as a string (storeLevel's), or null when storeLevel gives none.
    /// The first argument is taken as the callers give it and not used.
    /// </summary>
    public static string SerializeLevel(bool urgent, string levelName)
    {
        var saved = new Dictionary<GameObject, string>();
        var order = new List<GameObject>();
        foreach (UniqueIdentifier u in UniqueIdentifier.Live())
        {
            GameObject go = u.gameObject;
            if (go == null || saved.ContainsKey(go) || go.GetComponent<LevelLoader>() != null) continue;
            saved[go] = u.Id;
            order.Add(go);
        }

        var values = new Values(new References(saved, null));
        var objects = new JsonArray();
        foreach (GameObject go in order)
        {
            var o = new JsonObject();
            o["id"] = saved[go];
            o["name"] = go.name;
            UniqueIdentifier u = go.GetComponent<UniqueIdentifier>();
            o["prefab"] = u != null && u.prefabName != null ? u.prefabName : PrefabName(go.name);
            o["active"] = go.activeSelf;
            Transform parent = go.transform.parent;
            if (parent != null && saved.ContainsKey(parent.gameObject)) o["parent"] = saved[parent.gameObject];
            o["position"] = Floats(go.transform.localPosition.x, go.transform.localPosition.y, go.transform.localPosition.z);
            Quaternion r = go.transform.localRotation;
            o["rotation"] = Floats(r.x, r.y, r.z, r.w);
            o["scale"] = Floats(go.transform.localScale.x, go.transform.localScale.y, go.transform.localScale.z);
            var components = new JsonArray();
            foreach (MonoBehaviour c in SavedComponents(go))
            {
                var co = new JsonObject();
                co["type"] = Values.TypeName(c.GetType());
                co["index"] = IndexOf(c);
                co["enabled"] = c.enabled;
                co["fields"] = values.WriteMembers(c);
                components.Add(co);
            }
            o["components"] = components;
            objects.Add(o);
        }

        var root = new JsonObject();
        root["format"] = Format;
        root["version"] = LevelData.saveGameVersion;
        root["name"] = levelName;
        root["mission"] = missionName;
        root["objects"] = objects;
        byte[] bytes = Encoding.UTF8.GetBytes(root.ToJsonString());
        return storeLevel != null ? storeLevel(bytes) : Convert.ToBase64String(bytes);
    }

    /// <summary>The save that data holds, or null when data is not a save (or one of another version).</summary>
    public static LevelData DeserializeLevelData(string data)
    {
        if (string.IsNullOrEmpty(data)) return null;
        try
        {
            byte[] bytes = restoreLevel != null ? restoreLevel(data) : Convert.FromBase64String(data);
            if (bytes == null) return null;
            var root = JsonNode.Parse(Encoding.UTF8.GetString(bytes)) as JsonObject;
            if (root == null || (string)root["format"] != Format || !(root["objects"] is JsonArray)) return null;
            string version = (string)root["version"];
            if (LevelData.saveGameVersion != null && version != LevelData.saveGameVersion) return null;
            return new LevelData
            {
                Name = (string)root["name"],
                Mission = (string)root["mission"],
                Version = version,
                Objects = (JsonArray)root["objects"],
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A loader for data, on an object kept through the level change; IsDeserializing is true from here
    /// until the loader has finished.
    /// </summary>
    public static LevelLoader CreateSavedLevelLoader(LevelData data)
    {
        IsDeserializing = true;
        successDeserializing = true;
        var go = new GameObject("_LevelLoader_");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<SaveGameManager>();
        LevelLoader loader = go.AddComponent<LevelLoader>();
        loader.Data = data;
        return loader;
    }

    // ------------------------------------------------------------------ shared with LevelLoader

    internal static string PrefabName(string name)
    {
        const string clone = "(Clone)";
        while (name != null && name.EndsWith(clone)) name = name.Substring(0, name.Length - clone.Length).TrimEnd();
        return name;
    }

    /// <summary>The game's scripts on go (not the engine's, not the serializer's own).</summary>
    internal static List<MonoBehaviour> SavedComponents(GameObject go)
    {
        var list = new List<MonoBehaviour>();
        foreach (Component c in go.GetComponents(typeof(MonoBehaviour)))
        {
            var mb = c as MonoBehaviour;
            if (mb == null || mb is UniqueIdentifier || mb is SaveGameManager || mb is LevelLoader || mb is RadicalUnityTools.RadicalRoutineHelper) continue;
            if (mb.GetType().Assembly == typeof(MonoBehaviour).Assembly) continue;
            list.Add(mb);
        }
        return list;
    }

    /// <summary>The place of c among the components of its exact type on its object.</summary>
    internal static int IndexOf(Component c)
    {
        int index = 0;
        foreach (Component other in c.gameObject.GetComponents(c.GetType()))
        {
            if (ReferenceEquals(other, c)) return index;
            if (other.GetType() == c.GetType()) index++;
        }
        return index;
    }

    internal static Component ComponentAt(GameObject go, Type type, int index)
    {
        if (type == typeof(Transform)) return go.transform;
        int i = 0;
        foreach (Component c in go.GetComponents(type))
        {
            if (c.GetType() != type) continue;
            if (i++ == index) return c;
        }
        return null;
    }

    static JsonArray Floats(params float[] values)
    {
        var a = new JsonArray();
        foreach (float f in values) a.Add(f);
        return a;
    }

    /// <summary>References to the saved objects and their components, by Id.</summary>
    internal sealed class References : IObjectReferences
    {
        readonly Dictionary<GameObject, string> ids;
        readonly Dictionary<string, GameObject> objects;

        public References(Dictionary<GameObject, string> ids, Dictionary<string, GameObject> objects)
        {
            this.ids = ids;
            this.objects = objects;
        }

        public JsonNode Write(UnityEngine.Object obj)
        {
            GameObject go = obj as GameObject;
            Component c = obj as Component;
            if (go == null && c != null) go = c.gameObject;
            string id;
            if (go == null || ids == null || !ids.TryGetValue(go, out id)) return null;
            var o = new JsonObject();
            o["$ref"] = id;
            if (c != null)
            {
                o["$c"] = Values.TypeName(c.GetType());
                o["$i"] = c is Transform ? 0 : IndexOf(c);
            }
            return o;
        }

        public UnityEngine.Object Read(JsonObject reference, Type wanted)
        {
            GameObject go;
            if (objects == null || !objects.TryGetValue((string)reference["$ref"], out go) || go == null) return null;
            UnityEngine.Object found;
            if (reference.ContainsKey("$c"))
            {
                Type type = Values.FindType((string)reference["$c"]);
                found = type == null ? null : ComponentAt(go, type, (int)reference["$i"]);
            }
            else found = go;
            return found != null && wanted.IsInstanceOfType(found) ? found : null;
        }
    }
}

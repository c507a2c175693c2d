// Replaces the save-game serializer's LevelLoader: puts a save (LevelSerializer.LevelData) onto the
// scene that was loaded for it. Saved objects are found by their UniqueIdentifier Id; one that the
// scene lacks is made again from the prefab of its name (AddResourcesPrefab), and an identified
// object of the scene that the save lacks is destroyed. Then the marked members of the objects'
// scripts are set, with LevelSerializer.IsDeserializing true, and each restored script gets the
// OnDeserialized message (a coroutine one is started).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Nodes;
using Serialization;
using UnityEngine;

public class LevelLoader : MonoBehaviour
{
    public LevelSerializer.LevelData Data;
    /// <summary>Called with LevelSerializer.successDeserializing when the load has finished.</summary>
    public Action<bool> onFinish;

    readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    bool finished;

    /// <summary>Starts the table of prefabs that saved objects can be made again from.</summary>
    public void InitAllPrefabs()
    {
        prefabs.Clear();
    }

    /// <summary>Adds a prefab (a GameObject, or a component's object) to the table, by its name.</summary>
    public void AddResourcesPrefab(UnityEngine.Object prefab)
    {
        GameObject go = prefab as GameObject;
        if (go == null && prefab is Component) go = ((Component)prefab).gameObject;
        if (go != null) prefabs[go.name] = go;
    }

    /// <summary>Called once the saved scene has loaded: restores the save over the next frames.</summary>
    public void OnLevelLoaded()
    {
        StartCoroutine(Load());
    }

    IEnumerator Load()
    {
        // One frame first, so that the objects of the new scene have woken and started.
        yield return null;

        List<MonoBehaviour> restored = null;
        try
        {
            restored = Restore();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            LevelSerializer.successDeserializing = false;
        }
        LevelSerializer.IsDeserializing = false;

        if (restored != null)
            foreach (MonoBehaviour c in restored)
                if (c != null) SendDeserialized(c);

        yield return null;
        Finish();
    }

    void Finish()
    {
        if (finished) return;
        finished = true;
        LevelSerializer.IsDeserializing = false;
        Action<bool> callback = onFinish;
        onFinish = null;
        Destroy(gameObject);
        if (callback != null) callback(LevelSerializer.successDeserializing);
    }

    void OnDestroy()
    {
        // Destroyed before it finished (the load failed): the load is over all the same.
        if (finished) return;
        finished = true;
        LevelSerializer.IsDeserializing = false;
        if (gameObject != null) Destroy(gameObject);
    }

    List<MonoBehaviour> Restore()
    {
        var byId = new Dictionary<string, GameObject>();
        var ids = new Dictionary<GameObject, string>();
        var saved = new List<KeyValuePair<JsonObject, GameObject>>();
        var savedIds = new HashSet<string>();
        foreach (JsonNode n in Data.Objects)
        {
            var o = n as JsonObject;
            if (o != null && (string)o["id"] != null) savedIds.Add((string)o["id"]);
        }

        // The identified objects of the scene (not this loader, not the prefabs). A saved prefab
        // (one that was in the scene as the template of copies) is there already and is passed over.
        var prefabIds = new HashSet<string>();
        foreach (UniqueIdentifier u in UniqueIdentifier.Live())
            if (u.gameObject != null && IsPrefab(u.gameObject)) prefabIds.Add(u.Id);
        Dictionary<string, GameObject> live = LiveObjects();
        foreach (KeyValuePair<string, GameObject> pair in live)
        {
            if (savedIds.Contains(pair.Key)) continue;
            if (pair.Value != null) DestroyImmediate(pair.Value);
        }

        foreach (JsonNode n in Data.Objects)
        {
            var o = n as JsonObject;
            if (o == null) continue;
            string id = (string)o["id"];
            if (id == null || prefabIds.Contains(id)) continue;
            GameObject go;
            if (!live.TryGetValue(id, out go) || go == null)
            {
                // Children of an object made again just now have their Ids only now.
                live = LiveObjects();
                if (!live.TryGetValue(id, out go) || go == null) go = MakeAgain(o, id);
            }
            if (go == null)
            {
                Debug.LogWarning("LevelLoader: the saved object " + id + " is not in the scene and has no prefab");
                continue;
            }
            byId[id] = go;
            ids[go] = id;
            saved.Add(new KeyValuePair<JsonObject, GameObject>(o, go));
        }

        // Place and state first, then the components, then their members (which may refer to any of them).
        var fill = new List<KeyValuePair<JsonObject, MonoBehaviour>>();
        foreach (KeyValuePair<JsonObject, GameObject> pair in saved)
        {
            JsonObject o = pair.Key;
            GameObject go = pair.Value;
            GameObject parent;
            string parentId = (string)o["parent"];
            if (parentId != null && byId.TryGetValue(parentId, out parent) && go.transform.parent != parent.transform)
                go.transform.parent = parent.transform;
            float[] p = Floats(o["position"]), r = Floats(o["rotation"]), s = Floats(o["scale"]);
            if (p != null && p.Length == 3) go.transform.localPosition = new Vector3(p[0], p[1], p[2]);
            if (r != null && r.Length == 4) go.transform.localRotation = new Quaternion(r[0], r[1], r[2], r[3]);
            if (s != null && s.Length == 3) go.transform.localScale = new Vector3(s[0], s[1], s[2]);
            var components = o["components"] as JsonArray;
            if (components != null)
            {
                foreach (JsonNode cn in components)
                {
                    var co = cn as JsonObject;
                    if (co == null) continue;
                    Type type = Values.FindType((string)co["type"]);
                    if (type == null || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                    var c = LevelSerializer.ComponentAt(go, type, (int)co["index"]) as MonoBehaviour;
                    if (c == null) c = go.AddComponent(type) as MonoBehaviour;
                    if (c == null) continue;
                    JsonNode enabled = co["enabled"];
                    if (enabled != null) c.enabled = (bool)enabled;
                    var fields = co["fields"] as JsonObject;
                    if (fields != null) fill.Add(new KeyValuePair<JsonObject, MonoBehaviour>(fields, c));
                }
            }
        }

        var values = new Values(new LevelSerializer.References(ids, byId));
        var restored = new List<MonoBehaviour>();
        foreach (KeyValuePair<JsonObject, MonoBehaviour> pair in fill)
        {
            values.ReadMembers(pair.Key, pair.Value);
            restored.Add(pair.Value);
        }
        foreach (KeyValuePair<JsonObject, GameObject> pair in saved)
        {
            JsonNode active = pair.Key["active"];
            if (active != null && pair.Value.activeSelf != (bool)active) pair.Value.SetActive((bool)active);
        }
        return restored;
    }

    Dictionary<string, GameObject> LiveObjects()
    {
        var live = new Dictionary<string, GameObject>();
        foreach (UniqueIdentifier u in UniqueIdentifier.Live())
        {
            GameObject go = u.gameObject;
            if (go == null || go == gameObject || IsPrefab(go) || live.ContainsKey(u.Id)) continue;
            live[u.Id] = go;
        }
        return live;
    }

    bool IsPrefab(GameObject go)
    {
        for (Transform t = go.transform; t != null; t = t.parent)
            if (prefabs.ContainsValue(t.gameObject)) return true;
        return false;
    }

    GameObject MakeAgain(JsonObject o, string id)
    {
        GameObject prefab;
        string prefabName = (string)o["prefab"];
        if (prefabName == null || !prefabs.TryGetValue(prefabName, out prefab) || prefab == null) return null;
        var go = (GameObject)Instantiate(prefab);
        go.name = (string)o["name"];
        UniqueIdentifier u = go.GetComponent<UniqueIdentifier>();
        if (u == null) u = go.AddComponent<StoreInformation>();
        u.Id = id;
        return go;
    }

    static float[] Floats(JsonNode node)
    {
        var a = node as JsonArray;
        if (a == null) return null;
        var f = new float[a.Count];
        for (int i = 0; i < f.Length; i++) f[i] = (float)a[i];
        return f;
    }

    /// <summary>Calls c's OnDeserialized, if it has one; one that is a coroutine is started on c.</summary>
    static void SendDeserialized(MonoBehaviour c)
    {
        for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo m = t.GetMethod("OnDeserialized", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) continue;
            object result;
            try
            {
                result = m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return;
            }
            var routine = result as IEnumerator;
            if (routine != null) c.StartCoroutine(routine);
            return;
        }
    }
}

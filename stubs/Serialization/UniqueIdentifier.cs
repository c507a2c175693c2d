// Replaces the save-game serializer's UniqueIdentifier, StoreInformation and SaveGameManager
// components. An object that carries a UniqueIdentifier (StoreInformation is one) is saved by
// LevelSerializer with its scripts' marked members, and found again by its Id when a save is loaded
// (or made again from the prefab that it is a copy of).
using System;
using System.Collections.Generic;
using UnityEngine;

public class UniqueIdentifier : MonoBehaviour
{
    // Not copied by Instantiate: a copy gets an Id of its own.
    [NonSerialized]
    string id;

    // Every identifier made, in the order they were made; destroyed ones are dropped when read.
    static readonly List<UniqueIdentifier> all = new List<UniqueIdentifier>();

    /// <summary>The prefab that the object is a copy of (null for an object of the scene).</summary>
    [NonSerialized]
    internal string prefabName;

    // A copy of a prefab wakes under the prefab's name with "(Clone)", before the game renames it: it
    // keeps that prefab, and gets an Id of its own rather than its place in the scene (which an object
    // of the scene that is built again may have).
    void Awake()
    {
        if (prefabName != null || !gameObject.name.EndsWith("(Clone)")) return;
        prefabName = LevelSerializer.PrefabName(gameObject.name);
        if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString();
    }

    public UniqueIdentifier()
    {
        lock (all) all.Add(this);
    }

    /// <summary>
    /// The object's identity in a save. Unless it was set, it is the object's place in the hierarchy
    /// (the names of its parents and its own, with "#n" for the n-th child of the same name under one
    /// parent), so the same object of a scene that is built again has the same Id; where two objects
    /// would get the same Id the later one gets "~n" added.
    /// </summary>
    public string Id
    {
        get
        {
            if (string.IsNullOrEmpty(id)) AssignIds();
            return id;
        }
        set { id = value; }
    }

    /// <summary>The live identifiers, in the order they were made, each with its Id.</summary>
    internal static List<UniqueIdentifier> Live()
    {
        AssignIds();
        lock (all) return new List<UniqueIdentifier>(all);
    }

    static void AssignIds()
    {
        lock (all)
        {
            all.RemoveAll(u => u == null);
            var taken = new HashSet<string>();
            foreach (UniqueIdentifier u in all)
                if (!string.IsNullOrEmpty(u.id) && !taken.Add(u.id)) u.id = null;
            foreach (UniqueIdentifier u in all)
            {
                if (!string.IsNullOrEmpty(u.id)) continue;
                string baseId = u.gameObject != null ? PathOf(u.gameObject.transform) : Guid.NewGuid().ToString();
                string candidate = baseId;
                for (int n = 1; taken.Contains(candidate); n++) candidate = baseId + "~" + n;
                u.id = candidate;
                taken.Add(candidate);
            }
        }
    }

    static string PathOf(Transform t)
    {
        var parts = new List<string>();
        for (; t != null; t = t.parent)
        {
            string part = t.name;
            Transform parent = t.parent;
            if (parent != null)
            {
                int same = 0;
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform c = parent.GetChild(i);
                    if (c == t) break;
                    if (c.name == t.name) same++;
                }
                if (same > 0) part += "#" + same;
            }
            parts.Add(part);
        }
        parts.Reverse();
        return string.Join("/", parts);
    }
}

/// <summary>Marks an object whose scripts' marked members are saved with the level.</summary>
public class StoreInformation : UniqueIdentifier
{
    /// <summary>
    /// Makes sure that the object of the component is saved with the level: one without an identifier
    /// gets a StoreInformation.
    /// </summary>
    public static void CheckSerializationEnabled(MonoBehaviour component)
    {
        if (component == null) return;
        if (component.GetComponent<UniqueIdentifier>() == null)
            component.gameObject.AddComponent<StoreInformation>();
    }
}

/// <summary>
/// Carried by the object that loads a saved level (see LevelSerializer.CreateSavedLevelLoader), which
/// the game keeps when it clears a level.
/// </summary>
public class SaveGameManager : MonoBehaviour
{
}

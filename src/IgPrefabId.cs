/*
 * Each component gets a GUID when it is constructed. Awake adds the first live component per id to
 * a static registry, and OnDestroy removes the entry only when that same component goes. Prefab
 * copies keep the serialized id, so they all share one key.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[AddComponentMenu("IG/Prefab UUID")]
[ExecuteInEditMode]
public class IgPrefabId : MonoBehaviour {
	[HideInInspector]
	public string prefabId = Guid.NewGuid().ToString();

	private static readonly Dictionary<string, IgPrefabId> instances = new Dictionary<string, IgPrefabId>();
	void Awake() {
		if (!instances.ContainsKey(prefabId)) {
			instances.Add(prefabId, this);
		}
	}

	void OnDestroy() {
		if (!instances.ContainsKey(prefabId) || !ReferenceEquals(instances[prefabId], this)) {
			return;
		}

		instances.Remove(prefabId);
	}

	/// <summary>
	/// Returns default when no component is registered under obj's id. obj must carry an
	/// IgPrefabId.
	/// </summary>
	public static T GetInstance<T>(T obj) where T: Component {
		string prefabId = obj.GetComponent<IgPrefabId>().prefabId;
		IgPrefabId instance;
		if (!instances.TryGetValue(prefabId, out instance)) {
			return default(T);
		}
		return instance.GetComponent<T>();
	}
}

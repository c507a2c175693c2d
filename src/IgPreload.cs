/*
 * A lazily created singleton that preloads unit resources, skill effect prefabs and loot prefabs,
 * then warms all shaders. Each preloaded asset is kept persistent along with one inactive copy
 * under a persistent parent. The Instantiate methods reuse the most recently returned object of a
 * prefab or create a new one, and they mark objects from preloaded names with IgObjectFromPool.
 * ReturnPrefabToPool uses that mark to deactivate and store an object, and destroys any other
 * object.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class IgPreload: IgSingletonClassic<IgPreload> {
	public IgPreload() {
		resources = new Dictionary<string, Preloaded>();
		preloadParent = new GameObject("PreloadParent");
		Util.DontDestroyOnLoad(preloadParent);
		// Loading order is unit resources first, then four effect prefabs per skill under
		// Prefabs/FX/, then each loot prefab.
		foreach (string resource in IgUnit.GetResourcesForPreload()) {
			PreloadPrefab(resource);
		}
		foreach (IgDatabase.Skill skill in IgDatabase.i.Skills()) {
			PreloadPrefab("Prefabs/FX/" + skill.on_attack_effect);
			PreloadPrefab("Prefabs/FX/" + skill.use_effect_self);
			PreloadPrefab("Prefabs/FX/" + skill.use_effect_target);
			PreloadPrefab("Prefabs/FX/" + skill.use_effect_splash);
		}

		for (int i = 0; i < IgDatabase.i.GetLootCount(); i++) {
			PreloadPrefab(IgDatabase.i.GetLootByIndex(i).prefab);
		}
		Shader.WarmupAllShaders();
	}

	class Preloaded {
		public UnityEngine.Object loadedObject;
		public List<UnityEngine.Object> pool;
	}
	private readonly Dictionary<string, Preloaded> resources;

	private GameObject preloadParent;
	private void PreloadPrefab(string name) {
		// Empty names are skipped, and a name already present is loaded only once.
		if (string.IsNullOrEmpty(name)) {
			return;
		}
		if (resources.ContainsKey(name)) {
			return;
		}
		Preloaded prl = new Preloaded();
		prl.loadedObject = IgResources.i.Load(name);
		if (prl.loadedObject != null) {
			Util.DontDestroyOnLoad(prl.loadedObject);

			// One inactive copy is kept under PreloadParent. It is not added to the pool.
			GameObject go = UnityEngine.Object.Instantiate(prl.loadedObject) as GameObject;
			if (go != null) {
				Util.DontDestroyOnLoad(go);
				Util.SetActiveRecursivelySafe(go, false);
				go.transform.parent = preloadParent.transform;
			}
		}
		// The name is recorded even when loading failed. Later lookups then find a null asset and
		// return null without reloading.
		resources.Add(name, prl);
	}

	/// <summary>
	/// fromPool is true only for preloaded names. Other names are loaded again on each call and
	/// never cached, and their objects go unmarked, so returning them destroys them.
	/// </summary>
	private Preloaded FindPrefabPool(string prefab, out bool fromPool) {
		fromPool = true;

		Preloaded prl;
		if (!resources.TryGetValue(prefab, out prl)) {
			prl = new Preloaded();
			prl.loadedObject = IgResources.i.Load(prefab);
			fromPool = false;
		}

		if (prl.loadedObject == null) {
			return null;
		}

		if (prl.pool != null) {
			// Pooled objects destroyed elsewhere are dropped here, because Unity's == treats them
			// as null.
			prl.pool.RemoveAll(i => i == null);
		}

		return prl;
	}

	public GameObject InstantiatePoolPrefabAtPosition(string prefab, string name, Vector3 position, Quaternion rotation) {
		bool fromPool;
		Preloaded prl = FindPrefabPool(prefab, out fromPool);
		if (prl == null) {
			return null;
		}
		
		GameObject go;
		if (prl.pool == null || prl.pool.Count == 0) {
			go = UnityEngine.Object.Instantiate(prl.loadedObject, position, rotation) as GameObject;
			if (go == null) {
				return null;
			}
		} else {
			// Takes the most recently returned object from the end of the list.
			go = prl.pool[prl.pool.Count - 1] as GameObject;
			prl.pool.RemoveAt(prl.pool.Count - 1);

			go.transform.position = position;
			go.transform.rotation = rotation;

			Util.SetActiveRecursivelySafe(go, true);
		}
		// The mark lets ReturnPrefabToPool find this pool again.
		if (fromPool) {
			IgObjectFromPool.Add(go, prefab);
		}
		go.name = name;

		return go;
	}

	/// <summary>
	/// A new object starts at the prefab's own transform, while a reused one keeps its last
	/// transform. With a parent and resetLocal set, local position and rotation are zeroed.
	/// </summary>
	public GameObject InstantiatePoolPrefabWithParent(string prefab, string name, GameObject parent, bool resetLocal) {
		bool fromPool;
		Preloaded prl = FindPrefabPool(prefab, out fromPool);
		if (prl == null) {
			return null;
		}

		GameObject go;
		if (prl.pool == null || prl.pool.Count == 0) {
			go = UnityEngine.Object.Instantiate(prl.loadedObject) as GameObject;
			if (go == null) {
				return null;
			}
		} else {
			go = prl.pool[prl.pool.Count - 1] as GameObject;
			prl.pool.RemoveAt(prl.pool.Count - 1);

			Util.SetActiveRecursivelySafe(go, true);
		}
		if (fromPool) {
			IgObjectFromPool.Add(go, prefab);
		}
		go.name = name;
		// Unity's bool conversion also treats a destroyed parent as absent.
		if (parent) {
			Radical.SetParent(go, parent);
			if (resetLocal) {
				go.transform.localPosition = Vector3.zero;
				go.transform.localEulerAngles = Vector3.zero;
			}
		}

		return go;
	}

	public void ReturnPrefabToPool(GameObject go) {
		if (go == null) {
			return;
		}

		// Unmarked objects and names that were never preloaded are destroyed instead of pooled.
		string prefabName = IgObjectFromPool.PrefabName(go);
		if (prefabName == null) {
			UnityEngine.Object.Destroy(go);
			return;
		}

		Preloaded prl;
		if (!resources.TryGetValue(prefabName, out prl)) {
			UnityEngine.Object.Destroy(go);
			return;
		}

		// Pooled objects are deactivated in place, and their parent is left unchanged.
		Util.SetActiveRecursivelySafe(go, false);

		// The pool list is created on the first return.
		if (prl.pool == null) {
			prl.pool = new List<UnityEngine.Object>();
		}
		prl.pool.Add(go);
	}
}

/*
 * A placeholder that, on Awake, swaps itself for a new prefab instance, or simply removes itself
 * when its platform list includes ANDROID. The instance takes the placeholder's position, rotation
 * and name, its parent unless dontChangeParent is set, and optionally the prefab's local position.
 * The placeholder then receives OnInstantiate and is destroyed immediately, optionally together
 * with the source prefab.
 */
using UnityEngine;
using System;

[AddComponentMenu("IG/Prefab Reference")]
public class IgPrefabRef: MonoBehaviour {
	public enum PlatformTag {
		WIN, MAC, IOS, ANDROID, LINUX
	}

	public GameObject prefab;
	public bool dontChangeParent;
	public bool usePrefabPosition;
	public bool destroyPrefab;
	private bool instantiated = false;
	public PlatformTag[] destroyOnPlatforms;
	
	public static GameObject FindChild(GameObject root, string name) {
		Transform t = root.transform.Find(name);
		if (t == null)
			return null;
		// A child that still holds a placeholder is instantiated now, and the instance is returned
		// in its place.
		if (t.gameObject.GetComponent<IgPrefabRef>() != null)
			return t.gameObject.GetComponent<IgPrefabRef>().Instantiate();
		return t.gameObject;
	}

	void Awake() {
		if (!instantiated) {
			if (!DestroyOnPlatform()) {
				Instantiate();
			} else{
				DestroyObjects();	
			}
		}
	}

	bool DestroyOnPlatform() {
		// Only the ANDROID tag is tested; Application.platform is not read.
		PlatformTag tag = PlatformTag.ANDROID;
		return IgUtils.ArrayContains(destroyOnPlatforms, tag);
	}

	GameObject Instantiate() {
		instantiated = true;

		GameObject instance = null;
		try {
			instance = CreateInstance();

			if (instance != null) {
				if (!dontChangeParent) {
					instance.transform.parent = transform.parent;
				}

				instance.name = gameObject.name;

				if (usePrefabPosition && prefab != null) {
					instance.transform.localPosition = prefab.transform.localPosition;
				}

				// Sent to the placeholder's own components before it is destroyed. No receiver is
				// required.
				gameObject.SendMessage("OnInstantiate", instance, SendMessageOptions.DontRequireReceiver);
			}
		} catch (Exception) {
		}

		// This runs even when creation threw, so the placeholder is removed and null is returned
		// in that case.
		DestroyObjects();

		return instance;
	}

	private void DestroyObjects() {
		if (NeedDestroyPrefab()) {
			IgUtils.DestroyInstatiationSource(prefab);
		}

		DestroyImmediate(gameObject);
	}

	/// <summary>
	/// Subclasses override this to change where the instance comes from.
	/// </summary>
	protected virtual GameObject CreateInstance() {
		return Instantiate(prefab, transform.position, transform.rotation) as GameObject;
	}

	public virtual bool NeedDestroyPrefab() {
		return destroyPrefab;
	}
}

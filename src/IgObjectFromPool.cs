/*
 * Records on a GameObject which pool key it came from. Add reuses the first existing marker, and
 * PrefabName returns null when there is none, which IgPreload treats as not pooled.
 */
using UnityEngine;

public class IgObjectFromPool : MonoBehaviour {
	private string prefabName;

	public static void Add(GameObject obj, string prefab) {
		IgObjectFromPool[] comps = obj.GetComponents<IgObjectFromPool>();
		if (comps != null && comps.Length > 0) {
			comps[0].prefabName = prefab;
		} else {
			IgObjectFromPool comp = obj.AddComponent<IgObjectFromPool>();
			comp.prefabName = prefab;
		}
	}

	public static string PrefabName(GameObject obj) {
		IgObjectFromPool[] comps = obj.GetComponents<IgObjectFromPool>();
		if (comps != null && comps.Length > 0) {
			return comps[0].prefabName;
		}
		return null;
	}
}

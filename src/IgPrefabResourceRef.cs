/*
 * A placeholder variant that instantiates a prefab by resource path through IgResources instead of
 * holding a direct reference.
 */
using UnityEngine;

[AddComponentMenu("IG/Prefab Resource Reference")]
public class IgPrefabResourceRef: IgPrefabRef {
	public string prefabPath;

	protected override GameObject CreateInstance() {
		return IgResources.i.Instantiate(prefabPath, transform.position, transform.rotation);
	}
}

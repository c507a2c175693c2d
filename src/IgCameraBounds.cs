/*
 * Holds a convex polygon and a height map and hands both to the IgCamera on an instantiated
 * object, if it has one.
 */
using UnityEngine;

[RequireComponent(typeof(IgSingletonPrefabRef))]
public class IgCameraBounds : MonoBehaviour {
	[HideInInspector] public IgConvexPolygon convex = new IgConvexPolygon();
	[HideInInspector] public IgHeightMap heightMap = new IgHeightMap();

	void OnInstantiate(GameObject go) {
		IgCamera camera = go.GetComponent<IgCamera>();
		if (camera != null) {
			camera.SetBounds(convex);
			camera.SetHeightMap(heightMap);
		}
	}
};

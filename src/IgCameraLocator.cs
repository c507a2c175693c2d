/*
 * Exposes a locator transform, defaulting to its own transform.
 */
using UnityEngine;

public class IgCameraLocator : MonoBehaviour {
	public Transform						locator;

	void Awake () {
		if (locator == null)
			locator = transform;
	}
}

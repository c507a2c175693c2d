using UnityEngine;

public class IgPlatformGameObjectDestroyer : MonoBehaviour {
	public bool destroyOnWIN;
	public bool destroyOnMAC;
	public bool destroyOnIOS;
	public bool destroyOnANDROID;
	public bool destroyOnLINUX;

	// Use this for initialization
	public void Start() {
		// Only the Android flag is read here; DestroyImmediate removes the object at once.
		if (destroyOnANDROID)
			DestroyImmediate(gameObject);
	}
}

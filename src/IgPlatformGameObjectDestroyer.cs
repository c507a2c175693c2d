using UnityEngine;

public class IgPlatformGameObjectDestroyer : MonoBehaviour {
	public bool destroyOnWIN;
	public bool destroyOnMAC;
	public bool destroyOnIOS;
	public bool destroyOnANDROID;
	public bool destroyOnLINUX;

	// Use this for initialization
	public void Start() {
		// Each flag is read for its own platform's player; DestroyImmediate removes the object at once.
		RuntimePlatform platform = Application.platform;
		if ((destroyOnWIN && platform == RuntimePlatform.WindowsPlayer) || (destroyOnMAC && platform == RuntimePlatform.OSXPlayer)
			|| (destroyOnIOS && platform == RuntimePlatform.IPhonePlayer) || (destroyOnANDROID && platform == RuntimePlatform.Android)
			|| (destroyOnLINUX && platform == RuntimePlatform.LinuxPlayer))
			DestroyImmediate(gameObject);
	}
}

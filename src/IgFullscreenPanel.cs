using UnityEngine;

/// <summary>
/// A panel that covers the whole screen: its box collider is stretched over the view of the
/// camera drawing it, so while it is in nothing behind it can be tapped.
/// </summary>
public class IgFullscreenPanel : UIPanel
{
	public Camera renderCamera;

	void Start()
	{
		BoxCollider box = collider as BoxCollider;
		if (box == null)
			return;

		Camera cam = renderCamera != null ? renderCamera : Camera.main;
		if (cam != null && cam.orthographic)
		{
			float h = cam.orthographicSize * 2f;
			box.size = new Vector3(h * cam.aspect, h, box.size.z);
		}
		else
		{
			box.size = new Vector3(Screen.width, Screen.height, box.size.z);
		}
	}
}

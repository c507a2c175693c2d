/*
 * Sets an orthographic camera's size to half the screen height, giving one unit per pixel.
 */
using UnityEngine;

public class IgMainMenu_CameraScripts : MonoBehaviour 
{
	public bool useAutoSize = true;
	
	void Awake() 
	{
		if(!useAutoSize)
			return;

		Camera cam = gameObject.GetComponent<Camera>();
		if(cam == null || !cam.isOrthoGraphic)
			return;

		cam.orthographicSize = Screen.height / 2;
	}
}

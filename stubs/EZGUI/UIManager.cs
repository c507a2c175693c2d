// Replaces the outside GUI controls library (EZ GUI): UIManager, the one object that owns the UI cameras and the
// pointer input state (input lock, input filter, missed hits), and EZScreenPlacement, which places an object at a
// position on the screen. No pointer device is polled here: there is no pointer, so none is ever active.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIManager : MonoBehaviour
{
	/// <summary>Decides whether a pointer event may go on to the controls.</summary>
	public delegate bool InputFilter(POINTER_INFO ptr);

	public delegate void PointerInfoDelegate(POINTER_INFO ptr);

	static UIManager s_Instance;

	public EZCameraSettings[] uiCameras = new EZCameraSettings[0];
	/// <summary>The camera that pointer rays are cast from.</summary>
	public Camera rayCamera;
	/// <summary>Called with a pointer event that hit no control.</summary>
	[NonSerialized] public PointerInfoDelegate onMissUIHit;

	[NonSerialized] bool inputLocked;
	[NonSerialized] InputFilter inputFilter;
	[NonSerialized] readonly List<Camera> explicitCameras = new List<Camera>();

	/// <summary>The manager; made on its own object the first time it is asked for.</summary>
	public static UIManager instance
	{
		get
		{
			if (s_Instance == null)
			{
				s_Instance = FindObjectOfType<UIManager>();
				if (s_Instance == null)
					s_Instance = new GameObject("UIManager").AddComponent<UIManager>();
			}
			return s_Instance;
		}
	}

	public static bool IsInstantiated
	{
		get { return s_Instance != null; }
	}

	void Awake()
	{
		if (s_Instance == null)
			s_Instance = this;
	}

	// ---- input ----

	public bool blockInput
	{
		get { return inputLocked; }
	}

	public void LockInput()
	{
		inputLocked = true;
	}

	public void UnlockInput()
	{
		inputLocked = false;
	}

	public InputFilter GetInputFilter()
	{
		return inputFilter;
	}

	public void SetInputFilter(InputFilter filter)
	{
		inputFilter = filter;
	}

	public void RemoveInputFilter()
	{
		inputFilter = null;
	}

	/// <summary>Whether a pointer is down or moving; with no pointer device none is.</summary>
	public bool IsAnyPointerActive()
	{
		return false;
	}

	/// <summary>Makes the pointers let go of the object; with no pointer device none holds it.</summary>
	public void Detarget(GameObject obj)
	{
	}

	// ---- cameras ----

	public void AddCamera(Camera cam, int mask, float depth, int index)
	{
		if (cam == null)
			return;
		List<EZCameraSettings> l = new List<EZCameraSettings>(uiCameras ?? new EZCameraSettings[0]);
		l.RemoveAll(s => s == null || s.camera == cam);
		EZCameraSettings settings = new EZCameraSettings();
		settings.camera = cam;
		settings.mask = mask;
		settings.rayDepth = depth;
		l.Insert(Mathf.Clamp(index, 0, l.Count), settings);
		uiCameras = l.ToArray();
	}

	public void RemoveCamera(Camera cam)
	{
		if (uiCameras == null)
			return;
		List<EZCameraSettings> l = new List<EZCameraSettings>(uiCameras);
		l.RemoveAll(s => s == null || s.camera == cam);
		uiCameras = l.ToArray();
	}

	/// <summary>Marks a camera as one whose rays are cast even when another camera's hit would hide them.</summary>
	public void AddExplicitCamera(Camera cam)
	{
		if (cam != null && !explicitCameras.Contains(cam))
			explicitCameras.Add(cam);
	}

	public void RemoveExplicitCamera(Camera cam)
	{
		explicitCameras.Remove(cam);
	}

	public EZCameraSettings FindCameraSettings(Camera cam)
	{
		if (uiCameras == null)
			return null;
		foreach (EZCameraSettings s in uiCameras)
			if (s != null && s.camera == cam)
				return s;
		return null;
	}

	/// <summary>The UI camera that draws the object's layer, else the given default.</summary>
	public static Camera FindCamera(GameObject obj, Camera defaultCamera)
	{
		if (obj != null && IsInstantiated && s_Instance.uiCameras != null)
			foreach (EZCameraSettings s in s_Instance.uiCameras)
				if (s != null && s.camera != null && (s.camera.cullingMask & (1 << obj.layer)) != 0)
					return s.camera;
		return defaultCamera;
	}
}

/// <summary>Places its object at a position on the screen, seen through its camera.</summary>
public class EZScreenPlacement : MonoBehaviour, IUseCamera
{
	/// <summary>Pixels from the lower left corner of the screen; z is the distance from the camera.</summary>
	public Vector3 screenPos;
	public Camera renderCamera;

	public Camera RenderCamera
	{
		get { return renderCamera; }
		set { SetCamera(value); }
	}

	public void SetCamera() { SetCamera(renderCamera); }

	public void SetCamera(Camera c)
	{
		renderCamera = c;
	}

	public void Start()
	{
		if (renderCamera == null)
			renderCamera = Camera.main;
	}

	public void PositionOnScreen()
	{
		if (renderCamera != null)
			transform.position = renderCamera.ScreenToWorldPoint(screenPos);
	}

	/// <summary>Places this object, then the placements under it.</summary>
	public void PositionOnScreenRecursively()
	{
		PositionOnScreen();
		foreach (EZScreenPlacement p in GetComponentsInChildren<EZScreenPlacement>(true))
			if (p != this)
				p.PositionOnScreen();
	}
}

// Replaces the outside GUI controls library (EZ GUI): the pointer information that input delegates receive,
// the delegate types and the interfaces of controls. No device is read here; a script or a test makes the
// input by calling a control's OnInput, as the library's pointer polling would.
using System;
using UnityEngine;

/// <summary>What one pointer event carries to the controls and their input delegates.</summary>
public struct POINTER_INFO
{
	/// <summary>The kind of pointer event. SHADOWED_BY_ANOTHER is a flag added to an event that another
	/// object lies over.</summary>
	public enum INPUT_EVENT
	{
		NO_CHANGE,
		PRESS,
		RELEASE,
		TAP,
		MOVE,
		MOVE_OFF,
		RELEASE_OFF,
		DRAG,
		DRAG_BGN,
		DRAG_OUTGOING,
		BUMP,
		FREE,
		CANCEL,
		RIGHT_PRESS,
		RIGHT_RELEASE,
		RIGHT_RELEASE_OFF,
		SHADOWED_BY_ANOTHER = 0x100
	}

	public INPUT_EVENT evt;
	/// <summary>Pointer position in screen pixels.</summary>
	public Vector3 devicePos;
	/// <summary>Screen position where the pointer went down.</summary>
	public Vector3 origPos;
	/// <summary>Movement since the previous event, in screen pixels.</summary>
	public Vector3 inputDelta;
	public Ray ray;
	public RaycastHit hitInfo;
	public Camera camera;
	public int layerMask;
	public float rayDepth;
	/// <summary>The control the pointer went down on.</summary>
	public IUIObject pressObject;
	/// <summary>The control under the pointer now.</summary>
	public IUIObject targetObj;

	public void Copy(POINTER_INFO other)
	{
		evt = other.evt;
		devicePos = other.devicePos;
		origPos = other.origPos;
		inputDelta = other.inputDelta;
		ray = other.ray;
		hitInfo = other.hitInfo;
		camera = other.camera;
		layerMask = other.layerMask;
		rayDepth = other.rayDepth;
		pressObject = other.pressObject;
		targetObj = other.targetObj;
	}
}

public delegate void EZInputDelegate(ref POINTER_INFO ptr);

public delegate void EZValueChangedDelegate(IUIObject obj);

/// <summary>What a drag-and-drop delegate is told.</summary>
public struct EZDragDropParams
{
	public POINTER_INFO ptr;
}

public delegate void EZDragDropDelegate(EZDragDropParams parms);

/// <summary>A control that takes pointer input.</summary>
public interface IUIObject
{
	GameObject gameObject { get; }
	bool controlIsEnabled { get; set; }
	void OnInput(POINTER_INFO ptr);
	void AddInputDelegate(EZInputDelegate del);
	void RemoveInputDelegate(EZInputDelegate del);
	void AddValueChangedDelegate(EZValueChangedDelegate del);
	void RemoveValueChangedDelegate(EZValueChangedDelegate del);
}

/// <summary>A control that can be an item of a scroll list.</summary>
public interface IUIListObject : IUIObject
{
	int Index { get; set; }
	UIScrollList GetScrollList();
	void SetList(UIScrollList list);
}

/// <summary>A control that can be dragged.</summary>
public interface IEZDragDrop
{
	/// <summary>How far toward the camera the object is moved while dragged.</summary>
	float DragOffset { get; set; }
}

/// <summary>An object drawn by a camera that can be told which one.</summary>
public interface IUseCamera
{
	Camera RenderCamera { get; set; }
	void SetCamera();
	void SetCamera(Camera c);
}

/// <summary>A camera that the UI manager casts pointer rays through.</summary>
[Serializable]
public class EZCameraSettings
{
	public Camera camera;
	public int mask = -1;
	public float rayDepth = float.PositiveInfinity;
}

/// <summary>Shared helpers of the controls.</summary>
internal static class EZInput
{
	/// <summary>Runs the input delegates, then tells the nearest panel above the control (panels take the
	/// input of their controls).</summary>
	internal static void Deliver(Component control, EZInputDelegate del, ref POINTER_INFO ptr)
	{
		if (del != null)
			del(ref ptr);
		if (control == null || control.transform == null)
			return;
		for (Transform t = control.transform.parent; t != null; t = t.parent)
		{
			UIPanelBase panel = t.GetComponent<UIPanelBase>();
			if (panel != null)
			{
				panel.OnInput(ptr);
				return;
			}
		}
	}
}

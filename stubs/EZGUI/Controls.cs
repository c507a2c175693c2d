// Replaces the outside GUI controls library (EZ GUI): the controls (ControlBase, AutoSpriteControlBase, UIButton,
// UIStateToggleBtn, UISlider, UIProgressBar). A control keeps its state; input reaches it through OnInput (a call
// that the library's pointer polling would make, here made by a script or a test) and goes on to the input
// delegates, to the method the control is wired to (scriptWithMethodToInvoke.methodToInvoke at whenToInvoke),
// to the value-changed delegates and to the panel the control sits in.
using System;
using UnityEngine;

/// <summary>A control that is not a sprite itself (an invisible hit area, a list item container).</summary>
public class ControlBase : MonoBehaviour, IUIObject
{
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke = "";
	public POINTER_INFO.INPUT_EVENT whenToInvoke = POINTER_INFO.INPUT_EVENT.TAP;
	public float delay;

	[NonSerialized] protected EZInputDelegate inputDelegate;
	[NonSerialized] protected EZValueChangedDelegate changeDelegate;
	[NonSerialized] bool disabled;

	public virtual bool controlIsEnabled
	{
		get { return !disabled; }
		set { disabled = !value; }
	}

	public virtual void OnInput(POINTER_INFO ptr)
	{
		if (!controlIsEnabled)
			return;
		EZInput.Deliver(this, inputDelegate, ref ptr);
		if (ptr.evt == whenToInvoke)
		{
			if (scriptWithMethodToInvoke != null && !string.IsNullOrEmpty(methodToInvoke))
				scriptWithMethodToInvoke.Invoke(methodToInvoke, delay);
			if (changeDelegate != null)
				changeDelegate(this);
		}
	}

	public void AddInputDelegate(EZInputDelegate del) { inputDelegate += del; }
	public void RemoveInputDelegate(EZInputDelegate del) { inputDelegate -= del; }
	public void SetInputDelegate(EZInputDelegate del) { inputDelegate = del; }
	public void AddValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate += del; }
	public void RemoveValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate -= del; }
}

/// <summary>A control drawn as a sprite with one animation per control state.</summary>
public class AutoSpriteControlBase : AutoSpriteBase, IUIObject, IEZDragDrop
{
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke = "";
	public POINTER_INFO.INPUT_EVENT whenToInvoke = POINTER_INFO.INPUT_EVENT.TAP;
	public float delay;
	public float dragOffset = 1f;
	/// <summary>When set, a cancelled drag animates the control back; nothing is animated here.</summary>
	public bool UseDefaultCancelDragAnim = true;

	[NonSerialized] protected EZInputDelegate inputDelegate;
	[NonSerialized] protected EZValueChangedDelegate changeDelegate;
	[NonSerialized] protected EZDragDropDelegate dragDropDelegate;
	[NonSerialized] protected EZDragDropDelegate dragDropInternalDelegate;
	[NonSerialized] protected bool isDragging;
	[NonSerialized] bool disabled;
	[NonSerialized] bool notDetargetOnLockInput;

	public virtual bool controlIsEnabled
	{
		get { return !disabled; }
		set { disabled = !value; }
	}

	public float DragOffset
	{
		get { return dragOffset; }
		set { dragOffset = value; }
	}

	/// <summary>Keeps the control targeted when the UI manager locks input.</summary>
	public void NotDetargetOnLockInputImpl(bool value)
	{
		notDetargetOnLockInput = value;
	}

	public virtual void OnInput(POINTER_INFO ptr)
	{
		if (!controlIsEnabled)
			return;
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG_BGN)
			isDragging = true;
		EZInput.Deliver(this, inputDelegate, ref ptr);
		OnControlInput(ref ptr);
		if (ptr.evt == whenToInvoke)
		{
			if (scriptWithMethodToInvoke != null && !string.IsNullOrEmpty(methodToInvoke))
				scriptWithMethodToInvoke.Invoke(methodToInvoke, delay);
			if (changeDelegate != null)
				changeDelegate(this);
		}
	}

	/// <summary>What the control itself does with the event, after its delegates.</summary>
	protected virtual void OnControlInput(ref POINTER_INFO ptr)
	{
	}

	/// <summary>Ends a drag of the control.</summary>
	public void CancelDrag()
	{
		isDragging = false;
	}

	public void AddInputDelegate(EZInputDelegate del) { inputDelegate += del; }
	public void RemoveInputDelegate(EZInputDelegate del) { inputDelegate -= del; }
	public void SetInputDelegate(EZInputDelegate del) { inputDelegate = del; }
	public void AddValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate += del; }
	public void RemoveValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate -= del; }
	public void SetDragDropDelegate(EZDragDropDelegate del) { dragDropDelegate = del; }
	public void SetDragDropInternalDelegate(EZDragDropDelegate del) { dragDropInternalDelegate = del; }
}

/// <summary>A push button.</summary>
public class UIButton : AutoSpriteControlBase
{
	public enum CONTROL_STATE
	{
		NORMAL,
		OVER,
		ACTIVE,
		DISABLED
	}

	[NonSerialized] CONTROL_STATE state = CONTROL_STATE.NORMAL;

	public CONTROL_STATE controlState
	{
		get { return state; }
	}

	public override bool controlIsEnabled
	{
		get { return state != CONTROL_STATE.DISABLED; }
		set
		{
			if (value == controlIsEnabled)
				return;
			SetControlState(value ? CONTROL_STATE.NORMAL : CONTROL_STATE.DISABLED);
		}
	}

	public void SetControlState(CONTROL_STATE s)
	{
		state = s;
		PlayAnim((int)s);
	}

	protected override void OnControlInput(ref POINTER_INFO ptr)
	{
		switch (ptr.evt)
		{
			case POINTER_INFO.INPUT_EVENT.PRESS:
			case POINTER_INFO.INPUT_EVENT.DRAG:
				SetControlState(CONTROL_STATE.ACTIVE);
				break;
			case POINTER_INFO.INPUT_EVENT.MOVE:
				SetControlState(CONTROL_STATE.OVER);
				break;
			case POINTER_INFO.INPUT_EVENT.TAP:
			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
			case POINTER_INFO.INPUT_EVENT.MOVE_OFF:
				SetControlState(CONTROL_STATE.NORMAL);
				break;
		}
	}
}

/// <summary>A button that steps through named states, one per tap.</summary>
public class UIStateToggleBtn : AutoSpriteControlBase
{
	/// <summary>The states; each one's name is its label.</summary>
	public UVAnimation[] states = new UVAnimation[0];
	public int defaultState;
	/// <summary>When set, the event that invokes the control also moves it to its next state.</summary>
	public bool changeStateOnInvoke = true;

	[NonSerialized] int curStateIndex = -1;

	public override void Start()
	{
		base.Start();
		if (curStateIndex < 0 && states != null && defaultState >= 0 && defaultState < states.Length)
			curStateIndex = defaultState;
	}

	public int StateNum
	{
		get { return curStateIndex < 0 ? Mathf.Max(0, defaultState) : curStateIndex; }
	}

	public string StateName
	{
		get { return GetStateLabel(StateNum); }
	}

	public int GetStateIndex(string name)
	{
		if (states == null)
			return -1;
		for (int i = 0; i < states.Length; i++)
			if (states[i] != null && states[i].name == name)
				return i;
		return -1;
	}

	public string GetStateLabel(int index)
	{
		if (states == null || index < 0 || index >= states.Length || states[index] == null)
			return "";
		return states[index].name;
	}

	public void SetToggleState(int index)
	{
		if (states == null || index < 0 || index >= states.Length)
			return;
		curStateIndex = index;
		states[index].index = index;
	}

	public void SetToggleState(string name)
	{
		SetToggleState(GetStateIndex(name));
	}

	/// <summary>Moves to the next state, after the last to the first.</summary>
	public void ToggleState()
	{
		if (states == null || states.Length == 0)
			return;
		SetToggleState((StateNum + 1) % states.Length);
	}

	/// <summary>Stops the animation of the current state; the state itself stays.</summary>
	public void StopToggleAnimation()
	{
	}

	protected override void OnControlInput(ref POINTER_INFO ptr)
	{
		if (changeStateOnInvoke && ptr.evt == whenToInvoke)
			ToggleState();
	}
}

/// <summary>A slider with a value from 0 to 1.</summary>
public class UISlider : AutoSpriteControlBase
{
	[NonSerialized] float value;

	public float Value
	{
		get { return value; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (v == this.value)
				return;
			this.value = v;
			if (changeDelegate != null)
				changeDelegate(this);
		}
	}

	/// <summary>Sets the value without telling the value-changed delegates.</summary>
	internal void SetValueNoCallback(float v)
	{
		value = Mathf.Clamp01(v);
	}
}

/// <summary>A bar showing a value from 0 to 1.</summary>
public class UIProgressBar : AutoSpriteControlBase
{
	[NonSerialized] float value;

	public float Value
	{
		get { return value; }
		set { this.value = Mathf.Clamp01(value); }
	}
}

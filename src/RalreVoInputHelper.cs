/*
 * Wraps the EZ GUI control on the same GameObject and registers it with RalreVoManager, so a click
 * on the control runs Click, which plays a click sound and then calls the Clicked and
 * ClickedControl callbacks. Start is lazy: most properties and public methods call it first, and
 * it does nothing until RalreVoManager exists, so the control stays null until then. Tap and State
 * hold the toggle state and push it to a UIStateToggleBtn inside a TemporaryActivate scope. A back
 * press can also fire Click, and GetSelectionInfo builds selection data from the sprite or from a
 * mesh and a UI camera.
 */
using UnityEngine;
using System;

[AddComponentMenu("EZ GUI/Controls/Input Helper")]
public class RalreVoInputHelper : MonoBehaviour
{
	[HideInInspector]
	public bool enableClick = true;
	public string tagIdButton;
	[SerializeField]
	private bool backButton;
	public bool alwaysChangeTap = true;
	public bool alwaysChangeState = true;
	public RalreVoManager.CLICKS standartClick = RalreVoManager.CLICKS.CLICK1;


	private IUIObject control;

	/// <summary>
	/// Reading this runs the lazy Start, but the result is still null while RalreVoManager is not
	/// instantiated or there is no IUIObject.
	/// </summary>
	public IUIObject Control
	{
		get
		{
			if(!wasStarted)
			{
				Start();
			}

			return control;
		}
	}

	/// <summary>
	/// A locked helper still clicks, but SoundToClick plays lockClick instead of standartClick, and
	/// OnPressBack, can and SetWindowsSelection return early.
	/// </summary>
	private bool _lock = false;

	public bool Lock
	{
		get
		{
			return _lock;
		}
		set
		{
			_lock = value;
		}
	}

	private bool _blockSelection = false;
	public bool BlockSelection
	{
		get
		{
			return _blockSelection;
		}
		set
		{
			_blockSelection = value;
		}
	}

	public RalreVoInputHelper overrideSelectionControl;

	private bool blocked;
	/// <summary>
	/// Блокировка клика по кнопке
	/// </summary>
	public bool block
	{
		get
		{
			return blocked;
		}

		set
		{
			if(!wasStarted)
			{
				Start();
			}

			// If the control is not found yet, only the flag changes, and Start does not apply it
			// to the control later.
			blocked = value;
			if(control != null)
			{
				using(new TemporaryActivate(gameObject))
					control.controlIsEnabled = !blocked;
			}
		}
	}

	private bool _tap;
	public bool Tap
	{
		get
		{
			return _tap;
		}

		set
		{
			if(!wasStarted)
			{
				Start();
			}

			// With alwaysChangeTap off, setting the same value skips everything below, including
			// BringIn and the toggle update.
			if(!alwaysChangeTap && _tap == value)
				return;

			_tap = value;
			// When transitions are not started on press (see can), turning tap on brings the panel
			// in here instead.
			if(_tap && !ActiveTranzactionsOnPress && ActiveTransitions != null)
				ActiveTransitions.BringIn();

			if(control != null && control is UIStateToggleBtn)
			{
				using(new TemporaryActivate(control.gameObject))
				{
					// _state follows the tap labels only for toggle buttons, and other controls
					// leave State untouched.
					_state = _tap ? "tap" : "untap";
					((UIStateToggleBtn)control).SetToggleState(_state);
				}
			}
		}
	}

	private string _state;
	public string State
	{
		get
		{
			return _state;
		}

		set
		{
			if(!wasStarted)
			{
				Start();
			}

			if(!alwaysChangeState && _state == value)
				return;

			_state = value;
			if(control != null && control is UIStateToggleBtn)
			{
				using(new TemporaryActivate(control.gameObject))
				{
					((UIStateToggleBtn)control).SetToggleState(_state);
					if(changeSizeOnChangeState && RalreVoManager.isInstantiated)
					{
						RalreVoManager.instance.SetProporcionalSize((UIStateToggleBtn)control);
					}
				}
			}
		}
	}

	public int NState
	{
		get
		{
			if(!wasStarted)
			{
				Start();
			}

			// Returns -1 for a null or non-toggle control; otherwise it returns the index
			// GetStateIndex gives for the cached _state.
			if(control is UIStateToggleBtn)
				return ((UIStateToggleBtn)control).GetStateIndex(_state);

			return -1;
		}
		set
		{
			if(!wasStarted)
			{
				Start();
			}

			if(control != null && control is UIStateToggleBtn)
			{
				using(new TemporaryActivate(control.gameObject))
				{
					((UIStateToggleBtn)control).SetToggleState(value);
					// The label is read back from the control, so _state stays matched to the
					// index that was set.
					_state = ((UIStateToggleBtn)control).GetStateLabel(value);
				}
			}
			else
			{
				_state = string.Empty;
			}
		}
	}

	/// <summary>
	/// Unlike most members, this does not call Start, so before Start it reads NORMAL and ignores
	/// writes.
	/// </summary>
	public UIButton.CONTROL_STATE BState
	{
		get
		{
			if(control == null)
				return UIButton.CONTROL_STATE.NORMAL;

			UIButton b = control as UIButton;
			if(b == null)
				return UIButton.CONTROL_STATE.NORMAL;

			return b.controlState;
		}
		set
		{
			UIButton b = control as UIButton;
			if(b == null)
				return;

			b.SetControlState(value);
		}
	}


	public bool changeSizeOnChangeState;
	public RalreVoManager.CLICKS lockClick = RalreVoManager.CLICKS.NONE;

	public Action Clicked;
	public Action<RalreVoInputHelper> ClickedControl;

	public RalreVoSelection.SelectionType selectionType = RalreVoSelection.SelectionType.NONE;
	public RalreVoSelection.SelectionInversion selectionInverse = RalreVoSelection.SelectionInversion.NONE;
	public bool useNonControlSelection = false;

	/// <summary>
	/// Set only once the manager exists, so calls made earlier retry Start each time.
	/// </summary>
	private bool wasStarted = false;

	public UIPanel ActiveTransitions;
	/// <summary>
	/// Set by OnEnable or NeedStopTransitions and cleared by the next LateUpdate that runs after
	/// Start has found the control.
	/// </summary>
	private bool needStopTransitions = false;

	public Action onLateUpdate;

	public void SetClickedAction(Action cl)
	{
		if(!wasStarted)
		{
			Start();
		}

		Clicked = cl;
	}

	public void SetClickedControlAction(Action<RalreVoInputHelper> cl)
	{
		if(!wasStarted)
		{
			Start();
		}

		ClickedControl = cl;
	}

	protected virtual void Start()
	{
		if(wasStarted)
			return;

		// Returning before wasStarted is set lets the next property or method call try again.
		if(!RalreVoManager.isInstantiated)
			return;

		wasStarted = true;
		using(new TemporaryActivate(gameObject))
		{
			control = this.GetComponentIfExist<IUIObject>();
			if(control != null)
			{
				RalreVoManager.instance.AddInput(control, Click);

				// can is hooked only if ActiveTransitions is assigned when Start runs.
				if(ActiveTransitions != null)
					control.AddInputDelegate(can);

				UIStateToggleBtn uisb = control as UIStateToggleBtn;
				if(uisb != null)
				{
					// The initial tap flag is taken from the toggle's current state name, with no
					// setter call and no transition.
					if(uisb.StateName == "tap")
					{
						_tap = true;
					}
					else
					{
						_tap = false;
					}
				}
			}

			if(backButton)
			{
				// Removing first keeps a single subscription if SetBackButton already subscribed
				// before Start ran.
				RalreVoManager.i.OnPressBack -= OnPressBack;
				RalreVoManager.i.OnPressBack += OnPressBack;
			}
		}
	}

	private void OnDestroy()
	{
		if(RalreVoManager.isInstantiated)
		{
			if(backButton)
			{
				RalreVoManager.i.OnPressBack -= OnPressBack;
			}
		}

		if(RalreVoSelection.isAvailable)
			RalreVoSelection.i.HideSelectionImpl(GetSelectionInfo());
	}

	void OnDisable()
	{
		if(RalreVoSelection.isAvailable)
			RalreVoSelection.i.HideSelectionImpl(GetSelectionInfo());
	}

	public void SetBackButton(bool v = true)
	{
		// The early return on an unchanged value keeps a second += from doubling the handler. If
		// the manager does not exist yet, only the flag changes and Start subscribes later.
		if(v == backButton)
			return;

		backButton = v;
		if(!backButton)
		{
			if(RalreVoManager.isInstantiated)
				RalreVoManager.i.OnPressBack -= OnPressBack;
		}
		else
		{
			if(RalreVoManager.isInstantiated)
				RalreVoManager.i.OnPressBack += OnPressBack;
		}
	}

	public void SetSize(float w, float h)
	{
		if(!wasStarted)
		{
			Start();
		}

		if(control == null)
			return;

		// Only SpriteRoot controls can be resized; any other control is left as it is.
		var box = control as SpriteRoot;
		if(box != null)
		{
			box.SetSize(w, h);
		}
	}
	public void SetSize(Vector2 size)
	{
		SetSize(size.x, size.y);
	}

	public Vector2 GetSize()
	{
		if(!wasStarted)
		{
			Start();
		}

		if(control == null)
			return Vector2.zero;

		var box = control as SpriteRoot;
		if(box != null)
		{
			return new Vector2(box.width, box.height);
		}

		// Zero also stands for a control that is not a SpriteRoot.
		return Vector2.zero;
	}

	public void Click()
	{
		// With enableClick off, no sound plays and no callback runs. Otherwise the order is sound,
		// then Clicked, then ClickedControl.
		if(!enableClick)
			return;

		SoundToClick();

		if(Clicked != null)
			Clicked();

		if(ClickedControl != null)
			ClickedControl(this);
	}

	public void SoundToClick()
	{
		if(_lock)
		{
			// A CLICKS value of NONE plays nothing, and so does the absence of a manager.
			if(lockClick != RalreVoManager.CLICKS.NONE)
				if(RalreVoManager.isInstantiated)
					RalreVoManager.instance.PlaySoundClick(lockClick);
		}
		else
		{
			if(standartClick != RalreVoManager.CLICKS.NONE)
				if(RalreVoManager.isInstantiated)
					RalreVoManager.instance.PlaySoundClick(standartClick);
		}
	}

	public void EmulateInput(ref POINTER_INFO ptr)
	{
		if(!wasStarted)
		{
			Start();
		}

		if(control == null || control.gameObject == null || control.gameObject.collider == null)
			return;

		RaycastHit hit;
		// A copy of the pointer is raycast only against this control's collider. A miss gets an
		// empty RaycastHit, and press and target are forced to the control, so OnInput acts as if
		// the pointer hit it.
		POINTER_INFO emulateInfo = new POINTER_INFO();
		emulateInfo.Copy(ptr);
		if(control.gameObject.collider.Raycast(emulateInfo.ray, out hit, float.PositiveInfinity))
		{
			emulateInfo.hitInfo = hit;
		}
		else
		{
			emulateInfo.hitInfo = new RaycastHit();
		}
		emulateInfo.pressObject = control;
		emulateInfo.targetObj = control;
		control.OnInput(emulateInfo);
	}

	[SerializeField]
	private bool useBackCheckCenter = true;
	private void OnPressBack()
	{
		if(gameObject == null)
			return;

		if(!gameObject.IsActiveSafe())
			return;

		if(Lock)
			return;

		if(blocked)
			return;

		if(control != null)
		{
			if(!control.controlIsEnabled)
				return;
		}

		if(!UIManager.IsInstantiated)
			return;

		Vector3 posit = transform.position;
		BoxCollider box = collider as BoxCollider;
		if(box != null)
		{
			// For a box collider the check point is its world-space center, not the transform
			// origin.
			posit = transform.TransformPoint(box.center); 
		}

		foreach(var cam in UIManager.instance.uiCameras)
		{
			if(cam.camera == null)
				continue;

			if(!cam.camera.orthographic)
				continue;

			Vector3 o_pos = cam.camera.transform.position;
			Vector3 o_dir = cam.camera.transform.forward;
			// Projects posit onto the plane through the camera perpendicular to its forward.
			// Example: camera at (0,0,-10) looking along (0,0,1), posit (3,2,5): the dot product
			// is 15, so s_o = (3,2,-10), and the ray starts level with the camera in front of the
			// button.
			Vector3 s_o = posit - o_dir * Vector3.Dot(o_dir, posit - o_pos);

			Ray ray = new Ray(s_o, o_dir);
			RaycastHit hit;
			if(!Physics.Raycast(ray, out hit, cam.rayDepth, cam.mask))
				continue;

			// If another collider is hit first, the button counts as covered and no later camera
			// is tried.
			if(hit.collider != collider)
				return;

			if(useBackCheckCenter)
			{
				Vector3 v2 = cam.camera.WorldToViewportPoint(posit);
				// The center must lie inside the viewport and in front of the camera (z ≥ 0).
				if(v2.x < 0f || v2.x > 1f ||
				   v2.y < 0f || v2.y > 1f || v2.z < 0f)
					continue;
			}

			// Click runs once for each camera that passes, so several matching cameras give
			// several clicks.
			Click();
		}
	}


	void LateUpdate()
	{
		if(onLateUpdate != null)
		{
			onLateUpdate();
		}

		if(!needStopTransitions)
			return;

		if(control == null)
			return;

		if(!wasStarted)
			return;

		// The flag stays set until the control exists and Start has run, so snapping waits for
		// that. BringInImmediate and StopToggleAnimation then jump to the final states.
		needStopTransitions = false;
		if(ActiveTransitions != null)
			ActiveTransitions.BringInImmediate();

		UIStateToggleBtn st = control as UIStateToggleBtn;
		if(st == null)
			return;

		st.StopToggleAnimation();
	}

	private void OnEnable()
	{
		NeedStopTransitions();
	}

	public void NeedStopTransitions()
	{
		needStopTransitions = true;
	}

	public bool ActiveTranzactionsOnPress = true;
	private void can(ref POINTER_INFO ptr)
	{
		if(Lock)
			return;

		if(block)
			return;

		if(!ActiveTranzactionsOnPress)
			return;

		// Only presses aimed at this helper's own control bring the panel in.
		if(ptr.pressObject != control)
			return;

		if(ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS)
		{
			ActiveTransitions.BringIn();
		}
	}

	public void ControlToSprite()
	{
		if(!wasStarted)
		{
			Start();
		}

		// Clicks are switched off first, so this holds even when there is no control.
		enableClick = false;

		if(control == null)
			return;

		UIButton uib = control as UIButton;
		if(uib != null)
		{
			uib.SetInputDelegate(null);
			uib.SetDragDropDelegate(null);
			uib.SetDragDropInternalDelegate(null);
			var anims = uib.animations;
			if(anims != null && anims.Length > 0 && anims[0] != null && anims[anims.Length - 1] != null)
			{
				// The last animation slot becomes a clone of the first one. Afterwards, block =
				// true disables the control.
				anims[anims.Length - 1] = anims[0].Clone();
			}
		}
		block = true;
	}

	private void SetWindowsSelection(ref POINTER_INFO ptr)
	{
		if(block)
			return;

		if(Lock)
			return;

		if(BlockSelection)
			return;

		// The Unity object test is also true for a destroyed override, which then falls back to
		// this helper's own settings.
		if(!overrideSelectionControl)
		{
			RalreVoSelectionHelper.SetWindowsSelectionImpl(GetSelectionInfo(), selectionType, selectionInverse, ref ptr);
		}
		else
		{
			RalreVoSelectionHelper.SetWindowsSelectionImpl(overrideSelectionControl.GetSelectionInfo(), overrideSelectionControl.selectionType, overrideSelectionControl.selectionInverse, ref ptr);
		}
	}

	public RalreVoSelection.SelectionerInfo GetSelectionInfo()
	{
		if(!useNonControlSelection)
		{
			// By default, selection needs a SpriteRoot control, and null means nothing to select.
			if(control as SpriteRoot == null)
				return null;

			return new RalreVoSelection.SelectionerInfo(control as SpriteRoot);
		}
		else //try get mesh filter
		{
			MeshFilter mshfltr = gameObject.GetComponent<MeshFilter>();
			if(mshfltr == null || mshfltr.sharedMesh == null)
				return null;

			if(!UIManager.IsInstantiated || UIManager.instance.uiCameras == null)
				return null;

			// Takes the first UI camera that exists, is enabled, is active and is on this object's
			// layer. Null comes back if none matches or there is no usable mesh.
			int index = Array.FindIndex(UIManager.instance.uiCameras, obj => {
				if(obj == null)
					return false;

				if(obj.camera == null)
					return false;

				if(!obj.camera.enabled)
					return false;

				if(!obj.camera.gameObject.IsActiveSafe())
					return false;

				if(obj.camera.gameObject.layer != gameObject.layer)
					return false;

				return true;
			});

			if(index == -1)
				return null;

			return new RalreVoSelection.SelectionerInfo(mshfltr, UIManager.instance.uiCameras[index].camera);
		}
	}

	public static explicit operator UIButton(RalreVoInputHelper igih)
	{
		// Null unless the helper has a control of type UIButton.
		if(igih != null && igih.control != null && igih.control is UIButton)
		{
			return igih.control as UIButton;
		}

		return null;
	}

	public static implicit operator RalreVoInputHelper(UIButton uio)
	{
		if(uio != null && uio.gameObject != null)
		{
			// Returns null when the object has no RalreVoInputHelper component.
			return uio.gameObject.GetComponent<RalreVoInputHelper>();
		}

		return null;
	}

	public static explicit operator IgInvisibleControl(RalreVoInputHelper igih)
	{
		// Null unless the helper has a control of type IgInvisibleControl.
		if(igih != null && igih.control != null && igih.control is IgInvisibleControl)
		{
			return igih.control as IgInvisibleControl;
		}

		return null;
	}

	public static implicit operator RalreVoInputHelper(IgInvisibleControl ic)
	{
		if(ic != null && ic.gameObject != null)
		{
			// Null when the control's GameObject has no RalreVoInputHelper.
			return ic.gameObject.GetComponent<RalreVoInputHelper>();
		}

		return null;
	}
}

using System;
using UnityEngine;

public class IgUnitActionButton : MonoBehaviour
{
	public Sprite icon;
	public Sprite iconBack;
	public SpriteText ap;
	public PackedSprite apBack;
	public SpriteText cooldown;

	AutoSpriteControlBase	button;

	// in the scene there are sprite elements which can't have their parent changed
	// so we got a problem of toggling icon appearance (since in the hierarchy gray and normal icons are same level)
	// in this case we duplicate normal icon and store it's copy there (gray icons are as well)
	// then we just SetActive on 2 icons
	Sprite iconGray, iconBackGray;

	// if this is not null, when click/tap-down is detected, this panel become visible, and when mouse-up will be detected, this
	// panel disappears
	public UIPanel pressPanelTransition;

	// extended input handler
	readonly IgActionButtonInputHelper inputHelper = new IgActionButtonInputHelper();


	public Vector2 size
	{
		get { return new Vector2( button.width, button.height ); }
	}

	public void Start()
	{
		button = GetComponent<AutoSpriteControlBase>();
		// The gray copies are siblings at the same local transform, so toggling or truncating the
		// pair reads as one icon.
		iconGray = CreateGrayCopy( icon );

		if (iconBack != null)
			iconBackGray = CreateGrayCopy( iconBack );

		// Input delegates are only added here, so calling Start again would register the handler
		// twice.
		button.NotDetargetOnLockInputImpl( true );
		button.AddInputDelegate( InputHandler );
	}

	Sprite CreateGrayCopy( Sprite sp )
	{
		GameObject o = (GameObject)GameObject.Instantiate(sp.gameObject);
		Radical.SetParent( o.transform, sp.transform.parent );
		o.transform.localPosition = sp.transform.localPosition;
		o.transform.localRotation = sp.transform.localRotation;
		o.transform.localScale = sp.transform.localScale;
		Sprite g = o.GetComponent<Sprite>();
		g.Start();
		return g;
	}

	public void Show( bool _show )
	{
		Util.SetActiveRecursivelySafe( gameObject, _show );

		// Pending tap state is dropped on hide so a half-finished gesture does not fire when the
		// button shows again.
		if (!_show)
			inputHelper.Reset();
	}

	/// <summary>
	/// Call to register actions for this button
	/// </summary>
	public void SetupActions( Action tapAction, Action doubleTapAction, Func<Vector3, bool> swipeAction = null )
	{
		inputHelper.tapAction = tapAction;
		inputHelper.doubleTapAction = doubleTapAction;
		inputHelper.swipeAction = swipeAction;
		// Each overload clears the other tap kind, so only the last setup call applies.
		inputHelper.longTapAction = null;

		// can't have double-tap and long-tap on same button
		inputHelper.isDoubleNotLongTap = true;
	}

	public void SetupActions( Action tapAction, Action<bool> longTapAction, Func<Vector3, bool> swipeAction = null )
	{
		inputHelper.tapAction = tapAction;
		inputHelper.swipeAction = swipeAction;
		inputHelper.longTapAction = longTapAction;
		inputHelper.doubleTapAction = null;

		// can't have double-tap and long-tap on same button
		inputHelper.isDoubleNotLongTap = false;
	}

	void InputHandler( ref POINTER_INFO _ptr )
	{
		//	show panel needed for transition (if not passing pointer info which would be
		//	intercepted by this script)
		if (pressPanelTransition != null && _ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS)
		{
			if (Util.IsActiveSafe(gameObject))
			{
				// don't forget we need ANIMATION component on panel in order to bring it in/out
				pressPanelTransition.BringIn();
			}
		}

		// Release, bump and outgoing drag all stop the press panel, since not every path delivers
		// a release.
		if (pressPanelTransition != null)
		{
			// these 3 stop the transition, if in progress
			// in both cases this button never gets release event and bump event
			// therefore we have to stop the transition by hand
			if (_ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE || _ptr.evt == POINTER_INFO.INPUT_EVENT.BUMP || _ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG_OUTGOING)
				pressPanelTransition.StopSafeTransition();
		}

		// The helper runs after the panel handling, so gestures see the same events unchanged.
		inputHelper.InputHandler( ref _ptr );
	}

	void Update()
	{
		inputHelper.Update();
	}

	public void SetupIcon( IgIconDesc _desc )
	{
		IgIconsTools.SetupIcon( icon, _desc );
		IgIconsTools.SetupGrayscaleIcon( iconGray, _desc );

		// A single-icon setup hides the back so one left from an earlier three-icon setup does not
		// remain.
		if (iconBack != null)
		{
			iconBack.SetRenderableRecursively( false );
			if (iconBackGray != null)
				iconBackGray.SetRenderableRecursively( false );
		}
	}

	public void SetupIconColor( Color color )
	{
		// Alpha is kept per icon so fading done elsewhere survives a colour change.
		Color c = color;
		c.a = icon.color.a;
		icon.SetColor( c );

		c = color;
		c.a = iconGray.color.a;
		iconGray.SetColor( c );
	}

	public void SetupIcon( IgIconDesc _icon, IgIconDesc _back, IgIconDesc _backGray )
	{
		IgIconsTools.SetupIcon( icon, _icon );
		IgIconsTools.SetupGrayscaleIcon( iconGray, _icon );

		iconBack.SetRenderableRecursively( true );
		iconBackGray.SetRenderableRecursively( true );

		IgIconsTools.SetupIcon( iconBack, _back );
		IgIconsTools.SetupGrayscaleIcon( iconBackGray, _backGray );
	}

	public void SetupIconRatio( float _ratio )
	{
		// Near 0 or 1 the thin slice is hidden outright; between those both icons show, colour
		// above and gray below. A ratio of 0.3 keeps 30% of the colour icon and truncates 70% of
		// the gray one.
		Util.SetActiveSafe( icon.gameObject, _ratio > 0.01f );
		icon.TruncateTop( _ratio );

		Util.SetActiveSafe( iconGray.gameObject, _ratio < 0.99f );
		iconGray.TruncateBottom( 1.0f - _ratio );

		if (iconBack != null)
		{
			// hide back-icons if there is no icon
			Util.SetActiveSafe( iconBack.gameObject, _ratio > 0.01f );
			iconBack.TruncateTop( _ratio );

			// Needs iconBackGray, which only exists when iconBack was set at Start.
			Util.SetActiveSafe( iconBackGray.gameObject, _ratio < 0.99f );
			iconBackGray.TruncateBottom( 1.0f - _ratio );
		}
	}

	public void ShowAP( bool _show )
	{
		ap.SetActiveRecursivelySafe( _show );
		apBack.SetActiveRecursivelySafe( _show );
	}

	public void ShowCooldown( int v )
	{
		// A button without a cooldown text simply ignores cooldown updates.
		if (cooldown == null)   // handle special case in Incursion
			return;

		cooldown.SetActiveRecursivelySafe( v > 0 );
		cooldown.Text = v.ToString();
	}

	public void SetupAP( bool _show, int _ap, bool _gray )
	{
		if (!_show)
		{
			ShowAP( false );
			return;
		}

		// this is _show = true

		ShowAP( true );

		// A negative cost shows "X" at the larger size 36 instead of a number at 30.
		ap.Text = _ap >= 0 ? _ap.ToString() : "X";
		ap.SetCharacterSize( (_ap >= 0 ? 30 : 36) );

		if (_gray)
			apBack.PlayAnim( 0 );
		else
			apBack.PlayAnim( 1 );
	}

	public void SetupType( string type )
	{
		if (button is UIStateToggleBtn)
		{
			// An empty type falls back to the "Normal" toggle state; buttons that are not state
			// toggles ignore the type.
			if (string.IsNullOrEmpty( type ))
				type = "Normal";

			var b = (UIStateToggleBtn)button;
			b.SetToggleState( type );
		}
	}
}

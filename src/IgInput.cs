using System;
using UnityEngine;

/// <summary>
/// Pointer input over the battle scene: one finger (or the left mouse button) pans, the mouse
/// wheel zooms, and a press let go without a pan is a tap. The camera listens to the pan and zoom,
/// the game to the taps. Input is off while any disabler holds it (cutscenes, the unit info
/// screen, the end of a turn ...); a pan running when it is switched off is ended at once. What
/// the tutorial blocks, the game refuses where it takes the tap.
/// </summary>
public class IgInput : IgSingletonMonoBehaviour<IgInput>
{
	/// <summary>
	/// Seconds within which a second press makes a double tap.
	/// </summary>
	public static float doubleTapPeriod = 0.3f;

	/// <summary>
	/// Seconds a press is held to make a long tap.
	/// </summary>
	public static float longTapPeriod = 0.6f;

	public event Action<Vector2> onTouchStart;
	public event Action<Vector2> onTouchMove;
	public event Action<Vector2> onTouchEnd;
	public event Action<float> onScroll;
	/// <summary>
	/// A tap: the point, and whether it came within doubleTapPeriod of the tap before (a double tap).
	/// </summary>
	public event Action<Vector2, bool> onTap;

	readonly IgLocker disabled = new IgLocker();

	bool touching = false;
	bool panned;
	Vector2 lastPoint;
	float lastTapTime = float.NegativeInfinity;

	public bool IsEnabled
	{
		get { return !disabled; }
	}

	public void Disable(object disabler)
	{
		if (disabled.Lock(disabler))
			EndTouch();
	}

	public void Enable(object disabler)
	{
		disabled.Unlock(disabler);
	}

	void Update()
	{
		if (disabled)
			return;

		if (UIManager.IsInstantiated && UIManager.instance.blockInput)
		{
			EndTouch();
			return;
		}

		float wheel = Input.GetAxis("Mouse ScrollWheel");
		if (wheel != 0 && onScroll != null)
			onScroll(wheel);

		bool down;
		bool held;
		Vector2 point;

		if (Input.touchCount > 0)
		{
			Touch t = Input.GetTouch(0);
			point = t.position;
			down = t.phase == TouchPhase.Began;
			held = t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled;
		}
		else
		{
			point = Input.mousePosition;
			down = Input.GetMouseButtonDown(0);
			held = Input.GetMouseButton(0);
		}

		if (down || (held && !touching))
		{
			touching = true;
			panned = false;
			lastPoint = point;
			if (onTouchStart != null)
				onTouchStart(point);
		}
		else if (held)
		{
			if (point != lastPoint)
			{
				panned = true;
				lastPoint = point;
				if (onTouchMove != null)
					onTouchMove(point);
			}
		}
		else if (touching)
		{
			panned |= point != lastPoint;
			lastPoint = point;
			EndTouch();
			if (!panned)
				Tap(point);
		}
	}

	void Tap(Vector2 point)
	{
		bool doubleTap = Time.unscaledTime - lastTapTime < doubleTapPeriod;
		lastTapTime = Time.unscaledTime;
		if (onTap != null)
			onTap(point, doubleTap);
	}

	void EndTouch()
	{
		if (!touching)
			return;

		touching = false;
		if (onTouchEnd != null)
			onTouchEnd(lastPoint);
	}
}

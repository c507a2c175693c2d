using System;
using UnityEngine;

/// <summary>
/// One place of the team stand. In VISIBLE the place shows its "slide here" mark for an empty
/// slot; in HIDE the mark is hidden and the place takes no input; in HIDE_ACTIVE the mark is
/// hidden and the place (the unit standing on it) takes taps and swipes; DISABLED turns it all
/// off. A tap calls ClickCallBack with the place's index, a swipe up, left or right calls
/// DragCallBack with the direction.
/// </summary>
public class IgSlideHereElement : MonoBehaviour
{
	public enum State
	{
		DISABLED,
		HIDE,
		HIDE_ACTIVE,
		VISIBLE
	}

	public enum Line
	{
		UP,
		LEFT,
		RIGHT
	}

	public UIButton emptyBtn;
	public GameObject mark;
	/// <summary>How steep a swipe must be to count as up (the tangent of its angle).</summary>
	public float swipeTan = 1f;
	/// <summary>Screen pixels a swipe must cover.</summary>
	public float swipeLength = 20f;

	[HideInInspector]
	public int index = -1;
	public Action<int> ClickCallBack;
	public Action<Line, int> DragCallBack;

	State state = State.VISIBLE;
	bool wasStarted;
	bool swiped;

	public State CurrentState
	{
		get { return state; }
		set
		{
			Start();
			state = value;
			if (mark != null)
				mark.SetRenderableRecursively(state == State.VISIBLE);
			if (emptyBtn != null)
				emptyBtn.controlIsEnabled = state == State.VISIBLE || state == State.HIDE_ACTIVE;
		}
	}

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (emptyBtn != null)
			emptyBtn.AddInputDelegate(OnInput);
	}

	void OnInput(ref POINTER_INFO ptr)
	{
		if (state != State.VISIBLE && state != State.HIDE_ACTIVE)
			return;

		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.PRESS:
			swiped = false;
			break;

		case POINTER_INFO.INPUT_EVENT.TAP:
			if (!swiped && ClickCallBack != null)
				ClickCallBack(index);
			break;

		case POINTER_INFO.INPUT_EVENT.DRAG:
			if (swiped)
				break;
			Vector3 delta = ptr.devicePos - ptr.origPos;
			if (delta.magnitude < swipeLength || !RalreVoManager.isInstantiated)
				break;

			Line line;
			if (RalreVoManager.i.IsUp(delta, swipeTan))
				line = Line.UP;
			else if (RalreVoManager.i.IsRight(delta, swipeTan))
				line = Line.RIGHT;
			else if (delta.x < 0f && Mathf.Abs(delta.x) > Mathf.Abs(delta.y) * swipeTan)
				line = Line.LEFT;
			else
				break;

			swiped = true;
			if (DragCallBack != null)
				DragCallBack(line, index);
			break;
		}
	}
}

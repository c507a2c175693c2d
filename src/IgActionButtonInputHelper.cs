/*
 * Turns raw pointer events into tap, double-tap, long-tap and swipe callbacks, in one of two modes
 * chosen by isDoubleNotLongTap. InputHandler must receive each pointer event and Update must run
 * every frame; they share the timing fields. Update fires the callbacks that depend on elapsed
 * time: a single tap once the double-tap window passes with no second press, and the long-tap
 * state once a hold outlasts the long-tap period. While UIManager blocks input, both entry points
 * clear the timing state and return.
 */
using System;
using UnityEngine;

public class IgActionButtonInputHelper
{
	public bool isDoubleNotLongTap = true;
	
	public bool useMinimalTapPeriod = false;
	public Action tapAction = null;
	public Action<bool> longTapAction = null;
	public Action doubleTapAction = null;
	public Func<Vector3, bool> swipeAction = null;
	
	public float minimumTapPeriod = 0f;
	public float ownTimeToLongTap = 0.8f;
	public bool useOwnTimeToLongTap = false;
	
	
	private float timeBeginLong;
	private int startLong;
	
	private float pressTime = 0;
	private float tapTime = 0;
	private bool swiped;
	private Vector3 swipePos;
	
	private bool rightPressed;
	private bool longMode;
	
	/// <summary>
	/// Drops pending taps and any long press in progress; rightPressed, swiped and longMode keep
	/// their values.
	/// </summary>
	public void Reset()
	{
		pressTime = 0;
		tapTime = 0;
		startLong = 0;
	}
	
	public void InputHandler(ref POINTER_INFO _ptr)
	{
		if (UIManager.IsInstantiated && UIManager.instance.blockInput)
		{
			Reset();
			return;
		}
		
		if (isDoubleNotLongTap)
		{	
			switch(_ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.PRESS:
				pressTime = Time.realtimeSinceStartup;
				
				// A press within IgInput.doubleTapPeriod of the last recorded tap counts as a
				// double tap. For example, with a 0.3 s period, a tap at 10.0 and a press at 10.2
				// qualify. Clearing tapTime stops Update from also firing the single tap.
				if (tapTime>0 && pressTime - tapTime < IgInput.doubleTapPeriod)
				{
					tapTime = 0;
					
					if (doubleTapAction != null)
					{
						doubleTapAction();
						pressTime = 0;
					}
				}
				else
				{
					// A first press starts a candidate tap: its time is recorded and swipe
					// detection is armed from this position.
					tapTime = pressTime;
					swiped = false;
					swipePos = _ptr.devicePos;
				}
				Sound();
				break;
			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.TAP:
			case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
				// A zero pressTime tells Update the finger is up, so a pending single tap may fire
				// once the window passes.
				pressTime = 0;
				break;
			case POINTER_INFO.INPUT_EVENT.DRAG:			
				// A swipe is tried only while pressed and at most once per press. swipeAction gets
				// the offset from the press point and returns true if it took the gesture; the
				// pending tap is then cancelled.
				if (pressTime != 0 && swipeAction != null && !swiped && swipeAction(_ptr.devicePos - swipePos))
				{
					swiped = true;
					tapTime = 0;
				}
				break;
			// A right press acts as a double tap at once, with no timing window.
			case POINTER_INFO.INPUT_EVENT.RIGHT_PRESS:
				if (doubleTapAction != null)
				{
					doubleTapAction();
					pressTime = 0;
				}
				break;
			}
		}
		else
		{
			switch(_ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.RIGHT_PRESS:
				rightPressed = true;
				break;
			case POINTER_INFO.INPUT_EVENT.RIGHT_RELEASE:
			case POINTER_INFO.INPUT_EVENT.RIGHT_RELEASE_OFF:
				rightPressed = false;
				break;
			}
			
			// startLong stages: 0 idle, 1 pressed and timing, 2 held past the long-tap period
			// (Update advances 1 to 2).
			if (_ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS && startLong == 0)
			{
				startLong = 1;
				timeBeginLong = Time.realtimeSinceStartup;
			}
			if (startLong == 1)
			{
				if (_ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE || 
				    _ptr.evt == POINTER_INFO.INPUT_EVENT.TAP) 
				{
					startLong = 0;
					// With useMinimalTapPeriod, a release sooner than minimumTapPeriod is not a
					// tap. For example, with a minimum of 0.2 s, a release after 0.1 s is ignored.
					// No tap fires while the right button is held.
					if ((useMinimalTapPeriod && Time.realtimeSinceStartup - timeBeginLong >= minimumTapPeriod) ||
						!useMinimalTapPeriod)
					{
						if(tapAction != null && !rightPressed)
						{
							tapAction();
						}
					}
				}
			}
			// Releasing off the control cancels the press without a tap.
			if (startLong == 1 && 
			    _ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE_OFF)
			{
				startLong = 0;
			}
			
			// Ending a long press fires no tap; Update then reports long mode false through
			// longTapAction.
			if (startLong == 2)
			{
				if (_ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE || 
				    _ptr.evt == POINTER_INFO.INPUT_EVENT.TAP ||
				    _ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE_OFF)
				{
					startLong = 0;
				}
			}
		}
	}
	public void Update()
	{
		if (UIManager.IsInstantiated && UIManager.instance.blockInput)
		{
			Reset();
			return;
		}
		
		// The single tap fires only after the finger is up and the double-tap window since the
		// press has elapsed with no second press.
		if (isDoubleNotLongTap && tapTime>0 && pressTime == 0 && Time.realtimeSinceStartup - tapTime >= IgInput.doubleTapPeriod)
		{
			tapTime = 0;
			
			if(tapAction != null && !rightPressed)
			{
				tapAction();
			}
		}
		
		if (!isDoubleNotLongTap)
		{
			// ownTimeToLongTap replaces the shared period only when useOwnTimeToLongTap is set.
			float _longTime = IgInput.longTapPeriod;
			if (useOwnTimeToLongTap) _longTime = ownTimeToLongTap;
			
			if (startLong == 1 && 
			    Time.realtimeSinceStartup - timeBeginLong >= _longTime)
			{
				startLong = 2;
			}
			if (longTapAction!=null)
			{
				// longTapAction is called only on changes. It gets true when the hold reaches the
				// period or the right button goes down, and false when both have ended.
				bool mode = startLong == 2 || rightPressed;
				if (mode!=longMode)
				{
					longMode = mode;
					longTapAction(mode);
				}
				
			}
		}
	}
	/// <summary>
	/// Plays the click sound only if the sound manager exists.
	/// </summary>
	private void Sound()
	{
		if (RalreVoManager.isInstantiated)
			RalreVoManager.i.PlaySoundClick(RalreVoManager.CLICKS.CLICK2, true);
	}
};

/*
 * Waits for a screen hit outside the UI or a back-button press, then finishes and invokes the
 * optional callback. Handlers are added in OnStart and removed in both OnFinish and OnCancel. The
 * event handler only sets a flag, and the finish happens on the next OnExecute.
 */
using System;
using UnityEngine;

public class IgCameraWaitTapScreen : IgCameraTask
{
	private bool tap = false;
	private Action onTap = null;

	public IgCameraWaitTapScreen()
	{
	}

	public IgCameraWaitTapScreen(Action _onTap)
	{
		onTap = _onTap;
	}
	
	public override void OnStart()
	{
		UIManager.instance.onMissUIHit += OnTap;
		RalreVoManager.i.OnPressBack += OnTap;
	}

	public override void OnExecute(float dt)
	{
		if (tap)
		{
			Finish();
            if (null != onTap)
			    onTap();
		}
	}

	public override void OnFinish()
	{
		UIManager.instance.onMissUIHit -= OnTap;
		RalreVoManager.i.OnPressBack -= OnTap;
	}

	public override void OnCancel()
	{
		UIManager.instance.onMissUIHit -= OnTap;
		RalreVoManager.i.OnPressBack -= OnTap;
	}

	/// <summary>
	/// Drag start, tap and free events all count as a tap; any other pointer event is ignored.
	/// </summary>
	void OnTap(POINTER_INFO ptr)
	{
		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.DRAG_BGN:
		case POINTER_INFO.INPUT_EVENT.TAP:
		case POINTER_INFO.INPUT_EVENT.FREE:
			OnTap();
			break;
		}
	}

	void OnTap()
	{
		tap = true;
	}
}

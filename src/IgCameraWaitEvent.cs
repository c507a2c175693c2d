/*
 * Calls the predicate every frame and finishes the first time it returns true.
 */
using UnityEngine;

public class IgCameraWaitEvent : IgCameraTask
{
	private IgCameraWaitFn fn;

	public IgCameraWaitEvent(IgCameraWaitFn fn)
	{
		this.fn = fn;
	}

	public override void OnExecute(float dt)
	{
		if (fn())
		{
			Finish();
		}
	}
}

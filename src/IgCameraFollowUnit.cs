/*
 * Idle task that works out each frame where Focus would put the camera, restores the current
 * state, and then moves the target only part of the way there, so the camera trails the unit.
 */
using UnityEngine;

public class IgCameraFollowUnit : IgCameraTask
{
	private IgUnit unit;
	
	public IgCameraFollowUnit(IgUnit unit)
	{
		this.unit = unit;
	}

	public override bool IsIdle()
	{
		return true;
	}

	public override void OnExecute(float dt)
	{
		IgCamera.State srcState = camera.state;
		IgCameraFocusOnUnit.Focus(unit, camera, camera.focus.area);
		IgCamera.State dstState = camera.state;
		
		camera.state = srcState;
		
		// The gap closes by 30% per frame whatever dt is, e.g. 1.0 to 0.7 to 0.49.
		float k = 0.3f;
		
		camera.state.target = Vector3.Lerp(srcState.target, dstState.target, k);
	}
}

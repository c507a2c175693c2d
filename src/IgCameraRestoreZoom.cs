/*
 * Eases the camera zoom from its value at start back to the user's saved zoom, over a duration
 * that defaults to the camera motion time, then finishes.
 */
using UnityEngine;

public class IgCameraRestoreZoom : IgCameraTask
{
	private float time;
	private IgCamera.State bgnState;
	private float duration = -1;
	
	public IgCameraRestoreZoom()
	{
		
	}
	
	public IgCameraRestoreZoom(float duration)
	{
		this.duration = duration;
	}

	public override void OnStart()
	{
		if (duration == -1)
		{
			duration = camera.motion.time;
		}
		
		bgnState = camera.state;
	}
	
	public override void OnExecute(float dt)
	{
		time += dt;
		
		float t = TimeFactor(time, duration);

		// userZoom is read every frame, so a change made during the blend is followed.
		camera.state.zoom = Mathf.Lerp(bgnState.zoom, camera.common.userZoom, camera.motion.zoomFn.Evaluate(t));
		
		if (t >= 1)
		{
			Finish();
		}
	}
}

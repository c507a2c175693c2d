/*
 * Drives the camera zoom along an animation curve that starts from the current zoom, because
 * OnStart overwrites the first key's value. Time is clamped to the duration and multiplied by
 * timeFactor, so the curve can be stretched to fit a chosen duration. The task finishes once the
 * duration is reached.
 */
using UnityEngine;

public class IgCameraZoomFn : IgCameraTask
{
	private AnimationCurve zoomFn;
	private float duration;
	private float time;
	private float timeFactor = 1;
	
	public IgCameraZoomFn(AnimationCurve zoomFn)
	{
		this.zoomFn = zoomFn;
		// With no duration given, the run lasts until the last key, or zero for an empty curve.
		this.duration = zoomFn.length > 0 ? zoomFn.keys[zoomFn.keys.Length - 1].time : 0;
	}
	
	public IgCameraZoomFn(AnimationCurve zoomFn, float duration)
	{
		this.zoomFn = zoomFn;
		this.duration = duration;
		
		if (this.duration > 0)
		{
			float fnLast = zoomFn.length > 0 ? zoomFn.keys[zoomFn.keys.Length - 1].time : 0;
			// E.g. a last key at 2 s and a duration of 4 give 0.5, so at time 4 the curve is
			// sampled at 2. A duration of zero or less leaves the factor at 1.
			timeFactor = fnLast / duration;
		}
	}

	/// <summary>
	/// Builds one evenly spaced key per value, after a leading key at time 0 whose value OnStart
	/// replaces. E.g. three values over 1.5 s give keys at 0, 0.5, 1.0 and 1.5.
	/// </summary>
	public IgCameraZoomFn(float[] vals, float duration)
	{
		this.duration = duration;
		
		Keyframe[] keyframes = new Keyframe[vals.Length + 1];
		float timePace = this.duration / vals.Length;

		keyframes[0].time = 0;

		for (int i = 0, j = 1; i < vals.Length; i++, j++)
		{
			keyframes[j].time = timePace * j;
			keyframes[j].value = vals[i];
		}
		
		zoomFn = new AnimationCurve(keyframes);
		
		for (int i = 0; i < zoomFn.length; i++)
		{
			zoomFn.SmoothTangents(i, 0.5f);
		}
		
		timeFactor = 1;
	}

	public override void OnStart()
	{
		if (zoomFn.keys.Length > 0)
		{
			zoomFn.MoveKey(0, new Keyframe
			{
				time = zoomFn[0].time,
				value = camera.state.zoom
			});
		}
	}

	public override void OnExecute(float dt)
	{
		time = Mathf.Clamp(time + dt, 0, duration);

		camera.state.zoom = zoomFn.Evaluate(time * timeFactor);
		
		if (time >= duration)
		{
			Finish();
		}
	}
}

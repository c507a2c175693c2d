/*
 * Adds a per-frame shift to the camera along a direction, sized by a curve sample times an
 * amplitude, and ends once time passes the curve's last key. CreateSpringCurve builds such curves
 * by simulating a damped spring with optional repeated impulses.
 */
using System;
using UnityEngine;

public class IgCameraRecoil : IgCameraTask
{
	[Serializable]
	public class Desc
	{
		public AnimationCurve motion = AnimationCurve.EaseInOut(0, 0, 1, 1);
		public float ampScale = .15f;
	}
	
	public readonly Desc desc;
	public readonly Vector3 dir;

	private float time;
	private float duration;
	
	public IgCameraRecoil(Desc desc, Vector3 dir)
	{
		this.dir = dir;
		this.desc = desc;
	}

	public override void OnStart()
	{
		// The run length is the time of the curve's last key.
		duration = desc.motion.keys[desc.motion.length - 1].time;
		time = 0;
	}

	public override void OnExecute(float dt)
	{
		time += dt;
		
		float c = desc.motion.Evaluate(time) * desc.ampScale;

		// The offset is added to shift each frame, not assigned.
		camera.state.shift += dir * c;
		
		if (time >= duration)
		{
			Finish();
		}
	}
	
	/// <summary>
	/// Integrates x'' = -resistance*x - dumper*v using trapezoidal steps of dt and adds one key per
	/// step, for at most 10 seconds. The impulse is added to velocity again each time more than
	/// repeatPeriod elapses, up to repeat times. After that, the loop stops as soon as x drops to
	/// zero or below. A dt of zero or less returns an empty curve.
	/// </summary>
	public static AnimationCurve CreateSpringCurve(float impulse, float resistance, float dumper, int repeat, float repeatPeriod, float dt)
	{
		AnimationCurve curve = new AnimationCurve();
		
		if (dt <= 0)
		{
			return curve;
		}
		
		float velocity = impulse;
		float prevAccel = 0;
		float x = 0;
		
		float t = 0;
		int periodic = 0;
		float periodicRest = 0;
		
		while (t < 10)
		{
			t += dt;
			periodicRest += dt;
			
			float accel = -x * resistance - velocity * dumper;
			float invelocity = velocity + (prevAccel + accel) * .5f * dt;

			x += (velocity + invelocity) * .5f * dt;
			curve.AddKey(t, x);
			
			velocity = invelocity;
			prevAccel = accel;
			
			if (periodic < repeat)
			{
				if (periodicRest > repeatPeriod)
				{
					velocity += impulse;
					periodic++;
					periodicRest = 0;
				}
			}
			else
			{
				if (x <= 0)
				{
					break;
				}
			}
		}
		
		return curve;
	}
}

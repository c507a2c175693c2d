/*
 * Camera state-change task that animates only the pitch toward a given value, with an optional
 * duration.
 */
using UnityEngine;

public class IgCameraPitch : IgCameraChangeState
{
	public IgCameraPitch(float pitch)
	{
		endState.pitch = pitch;
		affected = Param.PITCH;
	}
	
	public IgCameraPitch(float pitch, float duration)
	{
		endState.pitch = pitch;
		affected = Param.PITCH;
		this.duration = duration;
	}
}

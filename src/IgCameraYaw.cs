/*
 * Camera state-change task that animates only the yaw toward a given value, with an optional
 * duration.
 */
using UnityEngine;

public class IgCameraYaw : IgCameraChangeState
{
	public IgCameraYaw(float yaw)
	{
		endState.yaw = yaw;
		affected = Param.YAW;
	}
	
	public IgCameraYaw(float yaw, float duration)
	{
		endState.yaw = yaw;
		affected = Param.YAW;
		this.duration = duration;
	}
}

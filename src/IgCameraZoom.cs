/*
 * Camera state-change task that animates only the zoom toward a given value, with an optional
 * duration.
 */
using UnityEngine;

public class IgCameraZoom : IgCameraChangeState
{
	public IgCameraZoom(float zoom)
	{
		endState.zoom = zoom;
		affected = Param.ZOOM;
	}
	
	public IgCameraZoom(float zoom, float duration)
	{
		endState.zoom = zoom;
		affected = Param.ZOOM;
		this.duration = duration;
	}
}

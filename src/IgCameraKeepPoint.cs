/*
 * Pins the world point that lay under a given screen point at start under that same screen point,
 * correcting the target by the mismatch every frame.
 */
using UnityEngine;

public class IgCameraKeepPoint : IgCameraTask
{
	private Vector3 point;
	private Vector2 screenPoint;

	public IgCameraKeepPoint(Vector2 point)
	{
		this.screenPoint = point;
	}

	public override bool IsIdle()
	{
		return true;
	}

	public override void OnStart()
	{
		// The ground-plane point is captured once, here, against the camera as it is at start.
		point = IgCameraUtils.ProjectScreenPointOnPlane(camera.camera, screenPoint);
	}

	public override void OnExecute(float dt)
	{
		camera.state.target += IgCameraUtils.ScrnWorldMatch(camera.camera, screenPoint, point);
	}
}

/*
 * Counts the given seconds down by each frame's dt and finishes at zero or below.
 */
using UnityEngine;

public class IgCameraWait : IgCameraTask
{
	private float time;

	public IgCameraWait(float time)
	{
		this.time = time;
	}

	public override void OnExecute(float dt)
	{
		time -= dt;
		
		if (time <= 0)
		{
			Finish();
		}
	}
}

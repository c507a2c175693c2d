/*
 * Turns pan and zoom input into camera motion each frame. During a drag, the target chases a pan
 * target taken from the grab point, with each step capped in speed and recorded. On release, the
 * recent steps are averaged into a fling velocity that then decays linearly. Zoom input builds up
 * a pending delta that is spent at zoomSpeed per second and written back as the user's zoom.
 * Tutorial and combat UI flags can block movement.
 */
using System.Collections.Generic;
using UnityEngine;

public class IgCameraUserControl : IgCameraTask
{
	private Vector3 speedMove = Vector3.zero;
	
	private Vector3 panAnchor;
	private bool hasPanAnchor = false;
	private Vector3 panTarget;
	
	private float zoomDelta;

	/// <summary>
	/// One frame's applied step and its dt, kept so the release velocity can be estimated.
	/// </summary>
	private struct MoveStep
	{
		public Vector3 step;
		public float time;
	}
	
	private readonly List<MoveStep> moveSteps = new List<MoveStep>();

	public IgCameraUserControl()
	{
	}

	public override bool IsIdle()
	{
		return true;
	}

	public override void OnStart()
	{
	}

	private bool IsMovingEnabled()
	{
		if (IgTutorialHacks.blockCameraMove)
		{
			return false;
		}

		if (IgCombatUI.isInstantiated
			&& ! IgCombatUI.i.IsCameraMoveEnabled())
		{
			return false;
		}
		
		return true;
	}
	
	public override void OnExecute(float dt)
	{
		if (!IsMovingEnabled())
		{
			// Only the fling velocity is cleared here; a drag already under way still follows
			// panTarget.
			speedMove = Vector3.zero;
		}

		if (hasPanAnchor)
		{
			camera.dragMode = true;
		}

		bool touch = false;
		
		if (dt > 0)
		{
			if (hasPanAnchor || speedMove.magnitude > 0)
			{
				Vector3 step = hasPanAnchor ? panTarget - camera.state.target : speedMove * dt;

				// Steps of 0.01 or less are not applied and are recorded as zero.
				if (step.magnitude > 0.01f)
				{
					// Caps the step per frame, e.g. moveSpeed 10, factor 2 and dt 0.02 allow 0.4,
					// so a step of 1.0 is scaled down to 0.4.
					float safeMove = camera.userControl.moveSpeed 
						* camera.userControl.panMaxSpeedFactor * dt;

					if (step.magnitude > safeMove)
					{
						step *= safeMove / step.magnitude;
					}
					
					camera.state.target += step;
				}
				else
				{
					step = Vector3.zero;
				}
				
				if (hasPanAnchor || touch)
				{
					moveSteps.Add(new MoveStep { step = step, time = dt });
				}
				else
				{
					// Fling speed drops by speedMoveDecelerate per second, ten times faster
					// outside bounds; e.g. a magnitude of 5 with deceleration 20 and dt 0.1 falls
					// to 3.
					float speed = dt * camera.userControl.speedMoveDecelerate 
						* (camera.outsideBounds ? 10 : 1);
					
					if (speed >= speedMove.magnitude)
					{
						speedMove = Vector3.zero;
					}
					else
					{
						speedMove *= 1f - speed / speedMove.magnitude;
					}
				}
			}
		}
		
		if (Mathf.Abs(zoomDelta) > 0.001f)
		{
			// Spends at most zoomSpeed*dt of the pending delta, with its sign kept; e.g. delta
			// 0.3, speed 2 and dt 0.05 apply 0.1 and leave 0.2.
			float zoom = Mathf.Clamp(camera.userControl.zoomSpeed * dt, 0, Mathf.Abs(zoomDelta))
				* Mathf.Sign(zoomDelta);

			zoomDelta -= zoom;
			
			camera.state.zoom += zoom;
			camera.state.zoom = Mathf.Clamp(camera.state.zoom, 0, camera.state.zoomLimit);
			camera.common.userZoom = camera.state.zoom;
		}
	}
	
	public override void OnZoom(float amount)
	{
		if (IgTutorialHacks.blockCameraZoom)
		{
			return;
		}
		
		zoomDelta += amount;
		// Keeps current zoom plus pending delta within 0..1.
		zoomDelta = Mathf.Clamp(zoomDelta, -camera.state.zoom, 1 - camera.state.zoom);
	}
	
	public override void OnPanStart(Vector2 pt)
	{
		if (!IsMovingEnabled())
		{
			return;
		}
		
		// Projects with zoomLimit forced to 1; UpdateCamera afterwards applies camera.state to the
		// camera again.
		IgCamera.State tmp = camera.state;
		tmp.zoomLimit = 1;
		
		IgCameraUtils.SetupCamera(camera.camera, camera.common, tmp);

		panAnchor = IgCameraUtils.ProjectScreenPointOnPlane(camera.camera, pt);
		panTarget = camera.state.target;

		hasPanAnchor = true;
		
		speedMove = Vector3.zero;

		camera.UpdateCamera();
	}
	
	public override void OnPanMove(Vector2 pt)
	{
		if (!hasPanAnchor)
		{
			OnPanStart(pt);
			return;
		}
		
		IgCamera.State tmp = camera.state;
		tmp.zoomLimit = 1;
		
		IgCameraUtils.SetupCamera(camera.camera, camera.common, tmp);
		
		Vector3 p0 = IgCameraUtils.ProjectScreenPointOnPlane(camera.camera, IgUtils.GetScreenCenter());
		Vector3 p1 = IgCameraUtils.ProjectScreenPointOnPlane(camera.camera, pt);

		// Offsets the grabbed ground point by the finger's distance from the screen centre, so
		// that point stays under the finger.
		panTarget = panAnchor - (p1 - p0);

		camera.UpdateCamera();
	}
	
	public override void OnPanEnd(Vector2 pt)
	{
		if (hasPanAnchor)
		{
			float time = 0;
			float K = 0;
			speedMove = Vector3.zero;

			// Weighted average of step velocities over the last speedMovePeriod seconds, newest
			// first, with weight 1 - elapsed/period; e.g. period 0.1 and two steps of 0.05 s get
			// weights 1 and 0.5.
			for (int i = moveSteps.Count - 1; i >= 0 && time < camera.userControl.speedMovePeriod; i--)
			{
				float k = 1 - time / camera.userControl.speedMovePeriod;
				speedMove += moveSteps[i].step / moveSteps[i].time * k;
				K += k;
				time += moveSteps[i].time;
			}

			speedMove *= 1 / K;
			moveSteps.Clear();
		}

		hasPanAnchor = false;
	}
}

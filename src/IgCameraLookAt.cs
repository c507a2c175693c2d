/*
 * Eases the camera target toward an anchor using the motion curve over a duration. The anchor can
 * be a GameObject, a Component, a Vector3 or a grid coordinate. Objects are stored as delegates,
 * so they are sampled again every frame and the end target is recomputed. The end target either
 * centres the point or, when a screen point is given, places the point under that screen point.
 * The task finishes when the blend completes unless it is continuous, and also whenever sampling
 * the anchor throws.
 */
using System;
using UnityEngine;

public class IgCameraLookAt : IgCameraTask
{
	private Func<Vector3> point;
	private Vector2? scrnPoint;
	private float? duration;
	private Vector3 bgnTarget;
	private Vector3 endTarget;
	private float time;

	private bool continous;

	public IgCameraLookAt(object obj)
	{
		SetAnchor(obj);
	}
	
	public IgCameraLookAt(object obj, bool continous)
	{
		SetAnchor(obj);
		this.continous = continous;
	}
	
	public IgCameraLookAt(object obj, float duration)
	{
		SetAnchor(obj);
		this.duration = duration;
	}

	public IgCameraLookAt(object obj, float duration, bool continous)
	{
		SetAnchor(obj);
		this.duration = duration;
		this.continous = continous;
	}

	public IgCameraLookAt(object obj, Vector2 scrnPoint, float duration)
	{
		SetAnchor(obj);
		this.scrnPoint = scrnPoint;
		this.duration = duration;
	}
	
	public IgCameraLookAt(object obj, Vector2 scrnPoint, float duration, bool continous)
	{
		SetAnchor(obj);
		this.scrnPoint = scrnPoint;
		this.duration = duration;
		this.continous = continous;
	}

	/// <summary>
	/// A null argument throws ArgumentNullException and any unlisted type throws ArgumentException.
	/// Vector3 and IgCoord values are resolved once into a fixed point.
	/// </summary>
	private void SetAnchor(object obj)
	{
		if (obj == null)
		{
			throw new ArgumentNullException("obj");
		}
		
		if (obj is GameObject)
		{
			SetObjectAnchor((GameObject)obj);
		}
		else if (obj is Component)
		{
			SetObjectAnchor(((Component)obj).gameObject);
		}
		else if (obj is Vector3)
		{
			Vector3 pt = (Vector3)obj;
			point = () => pt;
		}
		else if (obj is IgCoord)
		{
			Vector3 pt = IgGrid.i.CalcCellCenter((IgCoord)obj);
			point = () => pt;
		}
		else
		{
			throw new ArgumentException();
		}
	}

	/// <summary>
	/// Anchor priority is the unit's camera anchor, then the IgCameraLocator's locator transform,
	/// then the object's own position.
	/// </summary>
	private void SetObjectAnchor(GameObject obj)
	{
		IgUnit unit = obj.GetComponent<IgUnit>();
		
		if (unit != null)
		{
			point = () => unit.GetAnchorPosition(IgUnitResources.Anchor.Camera);
		}
		else
		{
			IgCameraLocator locator = obj.GetComponent<IgCameraLocator>();

			if (locator != null)
			{
				point = () => locator.locator.position;
			}
			else
			{
				point = () => obj.transform.position;
			}
		}
	}

	public override void OnStart()
	{
		bgnTarget = camera.state.target;
		// No duration given means the camera's default motion time.
		if (!duration.HasValue) duration = camera.motion.time;
	}

	public override void OnExecute(float dt)
	{
		time += dt;
		
		float t = TimeFactor(time, duration.Value);

		Vector3 pt;

		try
		{
			pt = point();
		}
		catch (Exception)
		{
			Finish();
			return;
		}

		if (scrnPoint != null)
		{
			// Adds the offset needed to bring pt under the screen point to the current target, not
			// to bgnTarget.
			endTarget = camera.state.target + IgCameraUtils.ScrnWorldMatch(camera.camera, scrnPoint.Value, pt);
		}
		else
		{
			endTarget = IgCameraUtils.CalculateTarget(camera.camera, pt);
		}
		
		endTarget = camera.ClampInBounds(endTarget);
		
		camera.state.target = Vector3.Lerp(bgnTarget, endTarget, camera.motion.moveFn.Evaluate(t));
		
		// A continuous task stays at full blend after t reaches 1, so it keeps tracking the moving
		// anchor.
		if (t >= 1 && !continous)
		{
			Finish();
		}
	}
}

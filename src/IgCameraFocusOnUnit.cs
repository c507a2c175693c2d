/*
 * Moves the camera so a unit's on-screen bounds fit inside the camera's focus area, blending from
 * the starting state to a computed end state over a duration. OnStart records the start state and,
 * unless following, computes the end state once by focusing the live camera, storing the result
 * and putting the saved state back. If that focus needed no move, the task finishes at once. In
 * follow mode the end state is recomputed every frame during the blend, and after it Focus is
 * applied directly each frame. Focus shifts the target first along the area's longitudinal axis,
 * then along its lateral axis, with up to ten corrections per axis.
 */
using UnityEngine;

public class IgCameraFocusOnUnit : IgCameraTask
{
	private IgUnit unit;
	
	private IgCamera.State bgnState;
	private IgCamera.State endState;
	private float time;
	/// <summary>
	/// -1 means "not given": duration then falls back to camera.motion.time in OnStart, and zoom
	/// falls back to the user's zoom in UpdateEndState.
	/// </summary>
	private float duration = -1;
	private float zoom = -1;
	private bool follow;

	public IgCameraFocusOnUnit(IgUnit unit)
	{
		this.unit = unit;
	}
	
	public IgCameraFocusOnUnit(IgUnit unit, float duration)
	{
		this.unit = unit;
		this.duration = duration;
	}

	public IgCameraFocusOnUnit(IgUnit unit, float zoom, float duration)
	{
		this.unit = unit;
		this.duration = duration;
		this.zoom = zoom;
	}

	public IgCameraFocusOnUnit(IgUnit unit, bool follow)
	{
		this.unit = unit;
		this.follow = follow;
	}

	public IgCameraFocusOnUnit(IgUnit unit, bool follow, float duration)
	{
		this.unit = unit;
		this.follow = follow;
		this.duration = duration;
	}

	public override void OnStart()
	{
		bgnState = camera.state;

		if (duration == -1)
		{
			duration = camera.motion.time;
		}

		// Follow mode skips this one-off computation because OnExecute recomputes the end state
		// every frame.
		if (!follow && !UpdateEndState())
		{
			Finish();
		}
	}

	public override void OnExecute(float dt)
	{
		time += dt;
		
		float t = TimeFactor(time, duration);

		if (follow)
		{
			if (t < 1)
			{
				UpdateEndState();
				UpdateCamera(t);
			}
			else
			{
				// Once the blend is complete, this branch keeps snapping the camera onto the unit
				// every frame and never calls Finish.
				Focus(unit, camera, camera.focus.area);
			}
		}
		else
		{
			UpdateCamera(t);

			if (t >= 1)
			{
				Finish();
			}
        }
	}

	private void UpdateCamera(float t)
	{
		camera.state.target = Vector3.Lerp(bgnState.target, endState.target, camera.motion.moveFn.Evaluate(t));
		camera.state.zoom = Mathf.Lerp(bgnState.zoom, endState.zoom, camera.motion.zoomFn.Evaluate(t));
	}
	
	private bool UpdateEndState()
	{
		// The live camera serves as a scratch pad: the target zoom is applied, Focus runs on it,
		// the result becomes endState, and then the saved state is assigned back and the camera
		// rebuilt.
		IgCamera.State tmp = camera.state;
		camera.state.zoom = zoom != -1 ? zoom : camera.common.userZoom;
		camera.state.zoomLimit = 1;

		camera.UpdateCamera();

		// True only if Focus had to move the target at least once.
		bool result = Focus(unit, camera, camera.focus.area);

		endState = camera.state;
		// Clamps the end target to the camera bounds so the blend never aims outside them.
		endState.target = camera.ClampInBounds(endState.target);

		camera.state = tmp;
		camera.UpdateCamera();

		return result;
	}

	/// <summary>
	/// Returns true if the target was moved at least once. The camera is changed in place, and
	/// UpdateCamera runs after each shift so the next projection sees the new view.
	/// </summary>
	public static bool Focus(IgUnit unit, IgCamera camera, Rect area)
	{
		const int maxMove = 10;
		
		bool moved = false;
		int safe = maxMove;

		do
		{
			IgLine projLng = IgCameraUtils.RectProjectionLng(camera.camera, area, 0);

			IgLine bndLng;
			IgLine bndLat;
			IgCameraUtils.UnitScreenBoundsProjection(camera.camera, unit, out bndLng, out bndLat);

			float pcBgn = projLng.Projection(bndLng.bgn);
			float pcEnd = projLng.Projection(bndLng.end);

			if (pcBgn > pcEnd)
			{
				IgUtils.Swap(ref pcBgn, ref pcEnd);
			}

			float bndTranslation = 0;

			// Projections are fractions along the area's axis, where 0..1 means inside. If the
			// unit spans 0.2..1.3, then pcEnd > 1 and the translation is (1.3 - 1) * 0.5 = 0.15 of
			// the axis length. The low side is tested first, so when both ends overflow only that
			// side drives the shift.
			if (pcBgn < 0)
			{
				bndTranslation = pcBgn * 0.5f;
			}
			else if (pcEnd > 1)
			{
				bndTranslation = (pcEnd - 1) * 0.5f;
			}
			else
			{
				// The unit already fits on this axis, so the pass stops.
				break;
			}

			camera.state.target = camera.ClampInBounds(camera.state.target + projLng.direction * (projLng.length * bndTranslation));
			camera.UpdateCamera();

			moved = true;
			safe--;
		} while (safe > 0);

		// Resets the counter so the lateral pass gets its own ten corrections.
		safe = maxMove;

		do
		{
			IgLine projLng = IgCameraUtils.RectProjectionLng(camera.camera, area, 0);
			
			IgLine bndLng;
			IgLine bndLat;
			IgCameraUtils.UnitScreenBoundsProjection(camera.camera, unit, out bndLng, out bndLat);
			
			// The lateral axis is taken at the unit's centre position along the longitudinal axis.
			IgLine projLat = IgCameraUtils.RectProjectionLat(camera.camera, area, 0, projLng.Projection(bndLng.center));

			float pcBgn = projLat.Projection(bndLat.bgn);
			float pcEnd = projLat.Projection(bndLat.end);
			
			if (pcBgn > pcEnd)
			{
				IgUtils.Swap(ref pcBgn, ref pcEnd);
			}

			float bndTranslation = 0;

			if (pcBgn < 0)
			{
				bndTranslation = pcBgn * 0.5f;
			}
			else if (pcEnd > 1)
			{
				bndTranslation = (pcEnd - 1) * 0.5f;
			}
			else
			{
				break;
			}

			camera.state.target = camera.ClampInBounds(camera.state.target + projLat.direction * (projLat.length * bndTranslation));
			camera.UpdateCamera();

			moved = true;
			safe--;
		} while (safe > 0);

		return moved;
	}
}

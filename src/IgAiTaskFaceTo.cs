using UnityEngine;

/// <summary>
/// Turns the unit about its vertical axis to the given yaw at a fixed turn speed (scaled by the
/// game speed). In turbo mode, or when asked to, it turns at once.
/// </summary>
public class IgAiTaskFaceTo : IgAiTask
{
	/// <summary>
	/// Degrees per second.
	/// </summary>
	private const float turnSpeed = 540f;

	private readonly float yaw;
	private readonly bool immediately;

	public IgAiTaskFaceTo(IgUnit unit, float yaw, bool immediately)
		: base(unit)
	{
		this.yaw = yaw;
		this.immediately = immediately;
	}

	public override void OnExecute(float dt)
	{
		base.OnExecute(dt);

		if (unit.turboMode || immediately || !unit.gameObject.activeInHierarchy)
		{
			SetYaw(yaw);
			ChangeState(State.Finished);
			return;
		}

		float current = unit.transform.eulerAngles.y;
		float step = turnSpeed * dt * IgSingletonClassic<IgGameOptions>.instance.runSpeed;
		float next = Mathf.MoveTowardsAngle(current, yaw, step);
		SetYaw(next);
		if (Mathf.Abs(Mathf.DeltaAngle(next, yaw)) < 0.5f)
		{
			SetYaw(yaw);
			ChangeState(State.Finished);
		}
	}

	private void SetYaw(float value)
	{
		Vector3 e = unit.transform.eulerAngles;
		unit.transform.eulerAngles = new Vector3(e.x, value, e.z);
	}
}

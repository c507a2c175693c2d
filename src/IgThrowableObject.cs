using UnityEngine;

/// <summary>
/// Something a unit throws (a grenade). The damage task throws it: it flies in an arc from the
/// thrower's hand to the target point, fires on arrival (OnFire, where it lets the task apply the
/// hit), and finishes (OnFinish) once the time it asked for with SetTimeToFinish has passed.
/// </summary>
public class IgThrowableObject : MonoBehaviour
{
	/// <summary>
	/// The damage task that threw it.
	/// </summary>
	[HideInInspector]
	public IgAiTaskDoDamage task;

	/// <summary>
	/// Height of the arc above the straight line, per metre of distance.
	/// </summary>
	public float arcHeight = 0.25f;

	private Vector3 from;
	private Vector3 to;
	private float flightTime;
	private float time;
	private float timeToFinish;
	private bool flying;
	private bool fired;

	/// <summary>
	/// Fired and finished.
	/// </summary>
	public bool finished { get; private set; }

	/// <summary>
	/// Sends it from one point to the other in flightTime seconds (0 lands it at once).
	/// </summary>
	public void Throw(IgAiTaskDoDamage task, Vector3 from, Vector3 to, float flightTime)
	{
		this.task = task;
		this.from = from;
		this.to = to;
		this.flightTime = Mathf.Max(flightTime, 0f);
		time = 0f;
		flying = true;
		fired = false;
		finished = false;
		transform.position = from;
		OnStart();
		if (this.flightTime <= 0f)
			Land();
	}

	void Update()
	{
		if (finished)
			return;

		if (flying)
		{
			time += Time.deltaTime;
			float k = flightTime > 0f ? Mathf.Clamp01(time / flightTime) : 1f;
			Vector3 p = Vector3.Lerp(from, to, k);
			p.y += 4f * k * (1f - k) * arcHeight * Vector3.Distance(from, to);
			transform.position = p;
			if (k >= 1f)
				Land();
			return;
		}

		if (fired)
		{
			timeToFinish -= Time.deltaTime;
			if (timeToFinish <= 0f)
				Finish();
		}
	}

	private void Land()
	{
		flying = false;
		transform.position = to;
		fired = true;
		timeToFinish = 0f;
		OnFire();
	}

	private void Finish()
	{
		if (finished)
			return;
		finished = true;
		OnFinish();
	}

	/// <summary>
	/// After firing, the object lasts this many seconds more (its explosion) before OnFinish.
	/// </summary>
	protected void SetTimeToFinish(float seconds)
	{
		timeToFinish = seconds;
	}

	public virtual void OnStart()
	{
	}

	public virtual void OnFire()
	{
		if (task != null)
		{
			task.EventFire();
			task.PlayHitAnimations();
			task.PlaySkillEffects();
		}
	}

	public virtual void OnFinish()
	{
		Destroy(gameObject);
	}
}

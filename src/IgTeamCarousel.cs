using System;
using UnityEngine;

/// <summary>
/// The stand of the team screen with the three unit models, a third of a turn apart. RotateLeft
/// brings the next model to the front, RotateRight the previous one, each over rotation_time
/// seconds. onBegin is called when a turn starts and onEnd when it ends; both are forgotten once
/// called.
/// </summary>
public class IgTeamCarousel : MonoBehaviour
{
	public Transform rotor;
	public float rotation_time = 0.5f;
	public float step = 120f;

	public Action onBegin;
	public Action onEnd;

	bool rotating;
	float time;
	Quaternion from;
	Quaternion to;

	public bool IsRotating
	{
		get { return rotating; }
	}

	Transform Rotor
	{
		get { return rotor != null ? rotor : transform; }
	}

	public void RotateLeft()
	{
		Rotate(step);
	}

	public void RotateRight()
	{
		Rotate(-step);
	}

	public void ImmediateRotateRight()
	{
		if (rotating)
			Finish();
		Rotor.localRotation = Rotor.localRotation * Quaternion.Euler(0f, -step, 0f);
	}

	void Rotate(float angle)
	{
		if (rotating)
			Finish();

		from = Rotor.localRotation;
		to = from * Quaternion.Euler(0f, angle, 0f);
		time = 0f;
		rotating = true;

		Fire(ref onBegin);

		if (rotation_time <= 0f)
			Finish();
	}

	void Update()
	{
		if (!rotating)
			return;

		time += Time.deltaTime;
		if (time >= rotation_time)
		{
			Finish();
			return;
		}
		Rotor.localRotation = Quaternion.Slerp(from, to, time / rotation_time);
	}

	void Finish()
	{
		Rotor.localRotation = to;
		rotating = false;
		Fire(ref onEnd);
	}

	static void Fire(ref Action handlers)
	{
		Action h = handlers;
		handlers = null;
		if (h != null)
			h();
	}
}

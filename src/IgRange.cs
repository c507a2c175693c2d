using System;
using UnityEngine;

/// <summary>
/// Range structure
/// </summary>
public struct IgRange
{
	/// <summary>
	/// Lower range value
	/// </summary>
	public float min;
	/// <summary>
	/// Upper range value
	/// </summary>
	public float max;
	/// <summary>
	/// Length of range (max - min)
	/// </summary>
	public float length { get { return (max - min); } }

	public IgRange(float _min, float _max)
	{
		this.min = _min;
		this.max = _max;
	}

	/// <summary>
	/// t is clamped to [0, 1] by Mathf.Lerp, so values outside the range are never returned.
	/// </summary>
	public float Lerp(float t)
	{
		return Mathf.Lerp(min, max, t);
	}

	/// <summary>
	/// Takes a value in the range and returns its 0..1 position, clamped.
	/// </summary>
	public float InverseLerp(float value)
	{
		return Mathf.InverseLerp(min, max, value);
	}
}

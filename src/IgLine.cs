using UnityEngine;

/// <summary>
/// A segment from bgn to end. Positions along it are given as t, 0 at bgn and 1 at end.
/// </summary>
public struct IgLine
{
	public Vector3 bgn;
	public Vector3 end;

	public IgLine(Vector3 bgn, Vector3 end)
	{
		this.bgn = bgn;
		this.end = end;
	}

	public Vector3 center
	{
		get { return (bgn + end) * 0.5f; }
	}

	public float length
	{
		get { return (end - bgn).magnitude; }
	}

	/// <summary>
	/// Unit vector from bgn toward end.
	/// </summary>
	public Vector3 direction
	{
		get { return (end - bgn).normalized; }
	}

	public Vector3 Point(float t)
	{
		return bgn + (end - bgn) * t;
	}

	/// <summary>
	/// t of the point's projection on the line; below 0 lies before bgn, above 1 past end. A
	/// segment of zero length gives 0.
	/// </summary>
	public float Projection(Vector3 point)
	{
		Vector3 d = end - bgn;
		float sqrLength = d.sqrMagnitude;
		if (sqrLength <= 0f)
			return 0f;
		return Vector3.Dot(point - bgn, d) / sqrLength;
	}
}

using System;
using UnityEngine;

/// <summary>
/// A convex polygon on the ground plane (x, z as 2D x, y), with its corners in order, either way
/// round. Fewer than three corners bound nothing.
/// </summary>
[Serializable]
public class IgConvexPolygon
{
	public Vector2[] points = new Vector2[0];

	/// <summary>
	/// True when the point lies outside; nearest is then the closest point of the border. For a
	/// point inside or on the border nearest is the point itself.
	/// </summary>
	public bool IsPointOutside(Vector2 point, out Vector2 nearest)
	{
		nearest = point;
		if (points == null || points.Length < 3)
			return false;

		int n = points.Length;
		bool hasLeft = false;
		bool hasRight = false;
		for (int i = 0; i < n; ++i)
		{
			Vector2 a = points[i];
			Vector2 b = points[(i + 1) % n];
			float cross = IgMath.CrossProduct2D(b - a, point - a);
			if (cross > 0f)
				hasLeft = true;
			else if (cross < 0f)
				hasRight = true;
		}
		if (!(hasLeft && hasRight))
			return false;

		float best = float.MaxValue;
		for (int i = 0; i < n; ++i)
		{
			Vector2 a = points[i];
			Vector2 b = points[(i + 1) % n];
			Vector2 ab = b - a;
			float sqr = ab.sqrMagnitude;
			float t = sqr > 0f ? Mathf.Clamp01(Vector2.Dot(point - a, ab) / sqr) : 0f;
			Vector2 p = a + ab * t;
			float d = (point - p).sqrMagnitude;
			if (d < best)
			{
				best = d;
				nearest = p;
			}
		}
		return true;
	}
}

using UnityEngine;

/// <summary>
/// Debug line drawing for development views (splash radius, camera focus areas, AI run zones).
/// Shapes are broken into line segments and passed to the engine's debug lines; the 2D shapes lie
/// in the screen plane (z = 0).
/// </summary>
public static class IgDebugDraw
{
	public static void Line(Vector3 bgn, Vector3 end, Color color)
	{
		Debug.DrawLine(bgn, end, color);
	}

	public static void PolyLine(Vector3[] points, Color color)
	{
		if (points == null)
			return;

		for (int i = 1; i < points.Length; ++i)
			Line(points[i - 1], points[i], color);
	}

	/// <summary>
	/// A circle lying flat (in the XZ plane) around center.
	/// </summary>
	public static void Circle(Vector3 center, float radius, int segments, Color color)
	{
		segments = Mathf.Max(segments, 3);
		Vector3 prev = center + new Vector3(radius, 0, 0);
		for (int i = 1; i <= segments; ++i)
		{
			float a = 2 * Mathf.PI * i / segments;
			Vector3 next = center + new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius);
			Line(prev, next, color);
			prev = next;
		}
	}

	/// <summary>
	/// A circle in screen coordinates.
	/// </summary>
	public static void Circle2D(Vector2 center, float radius, int segments, Color color)
	{
		segments = Mathf.Max(segments, 3);
		Vector3 prev = new Vector3(center.x + radius, center.y, 0);
		for (int i = 1; i <= segments; ++i)
		{
			float a = 2 * Mathf.PI * i / segments;
			Vector3 next = new Vector3(center.x + Mathf.Cos(a) * radius, center.y + Mathf.Sin(a) * radius, 0);
			Line(prev, next, color);
			prev = next;
		}
	}

	/// <summary>
	/// The outline of a rectangle in screen coordinates.
	/// </summary>
	public static void Rect(Rect rect, Color color)
	{
		Vector3 a = new Vector3(rect.xMin, rect.yMin, 0);
		Vector3 b = new Vector3(rect.xMax, rect.yMin, 0);
		Vector3 c = new Vector3(rect.xMax, rect.yMax, 0);
		Vector3 d = new Vector3(rect.xMin, rect.yMax, 0);
		Line(a, b, color);
		Line(b, c, color);
		Line(c, d, color);
		Line(d, a, color);
	}
}

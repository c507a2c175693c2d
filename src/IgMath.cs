/*
 * Stateless helpers for 2D geometry, angle wrapping, yaw conversion on the XZ plane, tolerance
 * comparisons, linear remapping, in-place min/max updates, integer rounding, and plain and
 * weighted random picks. Line distances are signed by a clockwise normal, and the sweep routines
 * use that sign to find the fraction of a move at which a circle reaches an edge. The Update
 * helpers report whether they changed their target, and TruncByRect combines those results. Random
 * picks use UnityEngine.Random's shared state.
 */
using UnityEngine;

public static class IgMath {
	/// <summary>
	/// This is the z component of the 3D cross product. It is positive when b lies counterclockwise
	/// from a.
	/// </summary>
	public static float CrossProduct2D(Vector2 a, Vector2 b) {
		return a.x * b.y - a.y * b.x;
	}

	public static Vector2 VectorRotate90_CCW( Vector2 u ) {
		return new Vector2( -u.y, u.x );
	}

	public static Vector2 VectorRotate90_CW( Vector2 u ) {
		return new Vector2( u.y, -u.x );
	}

	/// <summary>
	/// The normal is p1→p2 rotated clockwise. For p1=(0,0) and p2=(1,0) it is (0,-1).
	/// </summary>
	public static Vector2 LineNormal(Vector2 p1, Vector2 p2) {
		return VectorRotate90_CW(p2 - p1).normalized;
	}

	/// <summary>
	/// The result is signed. With the line above, point (0,-2) gives 2 and point (0,2) gives -2.
	/// </summary>
	public static float DistanceToLine(Vector2 p1, Vector2 p2, Vector2 point) {
		Vector2 n = LineNormal(p1, p2);

		return Vector2.Dot(point - p1, n);
	}

	/// <summary>
	/// dir is not normalized, so the result is scaled by dir's length. Only a unit dir gives the
	/// true signed distance.
	/// </summary>
	public static float DistanceToLine2(Vector2 p1, Vector2 dir, Vector2 point) {
		Vector2 n = VectorRotate90_CW(dir);

		return Vector2.Dot(point - p1, n);
	}

	public static float DistanceToSegment(Vector2 p1, Vector2 p2, Vector2 point) {
		Vector2 e = p2 - p1;
		Vector2 d = point - p1;

		float dp = Vector2.Dot(d, e);

		// The projection falls before p1, so p1 is the nearest point.
		if (dp <= 0) {
			return Vector2.Distance(p1, point);
		}

		// Comparing against the squared length avoids a division. A value at or past it means the
		// projection lies beyond p2.
		if (dp >= e.sqrMagnitude) {
			return Vector2.Distance(p2, point);
		}

		return Mathf.Abs(DistanceToLine(p1, p2, point));
	}

	/// <summary>
	/// This matches the segment version, except the ray is unbounded beyond p2.
	/// </summary>
	public static float DistanceToRay(Vector2 p1, Vector2 p2, Vector2 point) {
		Vector2 e = p2 - p1;
		Vector2 d = point - p1;

		float dp = Vector2.Dot(d, e);

		if (dp <= 0) {
			return Vector2.Distance(p1, point);
		}

		return Mathf.Abs(DistanceToLine(p1, p2, point));
	}

	/// <summary>
	/// The point is projected onto the infinite line, so p1 and p2 must differ or the divisor is
	/// zero.
	/// </summary>
	public static Vector2 ProjectToLine(Vector2 p1, Vector2 p2, Vector2 point) {
		Vector2 e = p2 - p1;
		Vector2 d = point - p1;

		float dp = Vector2.Dot(d, e) / e.sqrMagnitude;

		return p1 + dp * e;
	}

	public static Vector2 LineLineIntersection(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4) {
		Vector2 d1 = p2 - p1;
		Vector2 d2 = p4 - p3;
		float d = CrossProduct2D(d1, d2);
		// Parallel or degenerate direction pairs return Vector2.zero.
		if (d == 0) {
			return Vector2.zero;
		}
		Vector2 d3 = p3 - p1;
		// t is the parameter along p1→p2 and is not limited to [0,1], so this intersects lines,
		// not segments.
		float t = CrossProduct2D(d3, d2) / d;
		return p1 + t * d1;
	}

	public static bool SweepCircleLine(Vector2 start, Vector2 end, float radius, Vector2 p1, Vector2 p2, out float t) {
		float d1 = DistanceToLine(p1, p2, start);
		float d2 = DistanceToLine(p1, p2, end);

		// A hit occurs when either end lies within radius on the signed side. t is the fraction of
		// start→end at which the signed distance equals radius; for example, d1=3, d2=1 and radius
		// 2 give t=(2-3)/(1-3)=0.5.
		if (d1 < radius || d2 < radius) {
			t = (radius - d1) / (d2 - d1);
			return true;
		}
		else {
			t = 1f;
			return false;
		}
	}

	public static bool SweepCircleContour(Vector2 start, Vector2 end, float radius, Vector2[] contour, out float t, out int segment) {
		bool passed = false;
		t = float.MaxValue;
		segment = -1;

		for (int i = 0; i < contour.Length; i++) {
			Vector2 p1 = contour[i];
			// The modulo wraps the last vertex back to the first, which closes the contour.
			Vector2 p2 = contour[(i + 1) % contour.Length];

			float tt;
			// The edge endpoints are passed reversed, which flips which side counts as positive.
			// Using tt <= t keeps the earliest hit, and on a tie the later segment wins. An empty
			// contour returns false with segment -1.
			if (SweepCircleLine(start, end, radius, p2, p1, out tt) && tt <= t) {
				t = tt;
				segment = i;
				passed = true;
			}
		}

		return passed;
	}

	public static bool CircleContains(Vector2 circleCenter, float circleRadius, Vector2 point) {
		return Vector2.Distance(circleCenter, point) <= circleRadius;
	}

	/// <summary>
	/// The result lies in [-180, 180]. The loops step by 360, so inputs far outside that range take
	/// many iterations.
	/// </summary>
	public static float AngleNormalize(float a) {
		while (a < -180f) a += 360f;
		while (a > 180f) a -= 360f;
		return a;
	}

	public static float AngleNormalize_360(float a) {
		while (a < 0f) a += 360f;
		while (a > 360f) a -= 360f;
		return a;
	}

	public static float AngleNormalizeRad(float a) {
		while (a < -Mathf.PI) a += Mathf.PI * 2f;
		while (a > Mathf.PI) a -= Mathf.PI * 2f;
		return a;
	}

	public static float AngleNormalizeRad_2PI(float a) {
		while (a < 0f) a += Mathf.PI * 2f;
		while (a > Mathf.PI * 2f) a -= Mathf.PI * 2f;
		return a;
	}

	/// <summary>
	/// This is the signed shortest turn from a to b. For a=170 and b=-170, -340 is normalized to
	/// 20.
	/// </summary>
	public static float AngleDiff(float a, float b) {
		return AngleNormalize(b - a);
	}

	/// <summary>
	/// Yaw 0 faces +Z and yaw 90 faces +X, and y is ignored. YawToDirection inverts this and
	/// returns a flat unit vector.
	/// </summary>
	public static float DirectionToYaw(Vector3 d) {
		return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
	}

	public static Vector3 YawToDirection(float yaw) {
		float rad = yaw * Mathf.Deg2Rad;
		return new Vector3(Mathf.Sin(rad), 0, Mathf.Cos(rad));
	}

	public static bool CompareFloats(float a, float b, float epsilon = 0.001f) {
		return Mathf.Abs(b - a) < epsilon;
	}

	/// <summary>
	/// AngleDiff wraps, so 179 and -179 are 2 degrees apart.
	/// </summary>
	public static bool CompareAngles(float a, float b, float epsilon) {
		return Mathf.Abs(AngleDiff(b, a)) < epsilon;
	}

	public static bool CompareVectors(Vector2 a, Vector2 b, float epsilon) {
		return Mathf.Abs(b.x - a.x) < epsilon && Mathf.Abs(b.y - a.y) < epsilon;
	}

	public static bool CompareVectors(Vector3 a, Vector3 b, float epsilon = 0.01f) {
		return Mathf.Abs(b.x - a.x) < epsilon && Mathf.Abs(b.y - a.y) < epsilon && Mathf.Abs(b.z - a.z) < epsilon;
	}

	/// <summary>
	/// Maps _v from [_x1,_x2] onto [_y1,_y2] and extrapolates outside that range; for example, v=5
	/// from [0,10] onto [100,200] gives 150. Equal _x1 and _x2 make the divisor zero.
	/// </summary>
	public static float Linear(float _v, float _x1, float _x2, float _y1, float _y2) {
		return ((_y2 - _y1) * (_v - _x1) / (_x2 - _x1)) + _y1;
	}

	/// <summary>
	/// The position is clamped first, so v=15 in the same mapping gives 200.
	/// </summary>
	public static float LinearClamp(float _v, float _x1, float _x2, float _y1, float _y2) {
		return ((_y2 - _y1) * Mathf.Clamp01((_v - _x1) / (_x2 - _x1))) + _y1;
	}

	/// <summary>
	/// The return value tells whether _v changed, which TruncByRect depends on.
	/// </summary>
	public static bool UpdateMin(ref float _v, float _x) {
		if (_x < _v) {
			_v = _x;
			return true;
		}
		return false;
	}

	public static bool UpdateMax(ref float _v, float _x) {
		if (_x > _v) {
			_v = _x;
			return true;
		}
		return false;
	}

	public static bool UpdateMin(ref int _v, int _x) {
		if (_x < _v) {
			_v = _x;
			return true;
		}
		return false;
	}

	public static bool UpdateMax(ref int _v, int _x) {
		if (_x > _v) {
			_v = _x;
			return true;
		}
		return false;
	}

	public static bool Update(ref Vector3 _v, Vector3 _x) {
		if (_x != _v) {
			_v = _x;
			return true;
		}
		return false;
	}

	public static bool Update(ref Quaternion _v, Quaternion _x) {
		if (_x != _v) {
			_v = _x;
			return true;
		}
		return false;
	}

	public static bool TruncByRect(ref Vector2 pt, Rect rect) {
		bool modified = false;

		// The || short-circuits, so once x is raised to xMin the xMax check is skipped.
		modified = IgMath.UpdateMax(ref pt.x, rect.xMin) || IgMath.UpdateMin(ref pt.x, rect.xMax);
		// modified is placed last so the y checks still run when x has already changed.
		modified = IgMath.UpdateMax(ref pt.y, rect.yMin) || IgMath.UpdateMin(ref pt.y, rect.yMax) || modified;

		return modified;
	}

	public static Rect CombineRects(Rect r1, Rect r2) {
		return Rect.MinMaxRect(Mathf.Min(r1.xMin, r2.xMin), Mathf.Min(r1.yMin, r2.yMin), Mathf.Max(r1.xMax, r2.xMax), Mathf.Max(r1.yMax, r2.yMax));
	}

	/// <summary>
	/// Returns -1 for null or empty input. The int overload of Random.Range excludes its upper
	/// bound.
	/// </summary>
	public static int RandomItem<T>(T[] items) {
		if (items == null || items.Length == 0) {
			return -1;
		}

		if (items.Length == 1) {
			return 0;
		}

		return UnityEngine.Random.Range(0, items.Length);
	}

	public static int RandomItem<T>(T[] items, System.Func<T, int> probability) {
		return RandomItem(items, items.Length, probability);
	}

	/// <summary>
	/// length is clamped to items.Length, and only the first length items take part.
	/// </summary>
	public static int RandomItem<T>(T[] items, int length, System.Func<T, int> probability) {
		IgMath.UpdateMin(ref length, items.Length);

		if (length == 0) {
			return -1;
		}

		int sum = 0;

		for (int i = 0; i < length; i++) {
			sum += probability(items[i]);
		}

		// If every weight is zero or the total is negative, index 0 is returned.
		if (sum <= 0) {
			return 0;
		}

		// This is a cumulative walk. With weights 1 and 3 the sum is 4: rnd 0 picks index 0, and
		// rnd 1 to 3 picks index 1.
		int rnd = UnityEngine.Random.Range(0, sum);
		sum = 0;

		for (int i = 0; i < length; i++) {
			sum += probability(items[i]);

			if (rnd < sum) {
				return i;
			}
		}
		return -1;
	}

	public static int RandomItem(System.Collections.Generic.List<int> probabilities) {
		if (probabilities.Count == 0) {
			return -1;
		}

		int sum = 0;

		for (int i = 0; i < probabilities.Count; i++) {
			sum += probabilities[i];
		}

		if (sum <= 0) {
			return 0;
		}

		int rnd = UnityEngine.Random.Range(0, sum);
		sum = 0;

		for (int i = 0; i < probabilities.Count; i++) {
			sum += probabilities[i];

			if (rnd < sum) {
				return i;
			}
		}
		// The fallback here is 0, while the array version returns -1.
		return 0;
	}

	/// <summary>
	/// Math.Round sends halves to the even value. For example, RoundInt(25, 10) gives 2.5 → 2 → 20.
	/// </summary>
	public static int RoundInt(float val, int step) {
		return (int)(System.Math.Round(val / step)) * step;
	}

	/// <summary>
	/// Ceiling division for non-negative val: (7, 3) gives 9/3 = 3. Any d ≤ 0 returns 0.
	/// </summary>
	public static int DivideIntUp(int val, int d) {
		if (d <= 0) {
			return 0;
		}
		return (val + d - 1) / d;
	}

	/// <summary>
	/// For example, (7, 3) gives 9. Any d ≤ 1 returns val unchanged.
	/// </summary>
	public static int RoundIntUp(int val, int d) {
		if (d <= 1) {
			return val;
		} else {
			return DivideIntUp(val, d) * d;
		}
	}

	/// <summary>
	/// Returns a value in [min, max) other than except. It draws from one fewer value and maps a
	/// hit on except to max-1; for example, with min 0, max 5 and except 2, r is 0..3 and r=2
	/// becomes 4. A single-value range returns min even when it equals except.
	/// </summary>
	public static int RandomExcept(int min, int max, int except) {
		if (min >= max - 1) {
			return min;
		}

		if (except < min || except >= max) {
			return UnityEngine.Random.Range(min, max);
		}

		int r = UnityEngine.Random.Range(min, max - 1);
		return r != except ? r : max - 1;
	}

	/// <summary>
	/// Each component is divided by the 4D length, so a zero quaternion yields non-finite
	/// components.
	/// </summary>
	public static Quaternion Normalized(this Quaternion q) {
		float invNorm = 1f/Mathf.Sqrt(q.x*q.x + q.y*q.y + q.z*q.z + q.w*q.w);
		return new Quaternion(q.x*invNorm, q.y*invNorm, q.z*invNorm, q.w*invNorm);
	}

	/// <summary>
	/// Returns 0 for zero and also for NaN.
	/// </summary>
	public static int Sign(float a) {
		return a > 0 ? 1 : a < 0 ? -1 : 0;
	}
}

// Stand-in for the Unity engine: colliders, rigidbodies and Physics. There is no physics world:
// Physics queries hit nothing. A collider's own Raycast tests the ray against its box or
// capsule in the collider's transform.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Rigidbody attachedRigidbody { get { return gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null; } }

        // The shape's box in local space.
        internal virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.zero); } }

        // The first hit of the local ray o + t*d (t >= 0) with the shape, and the shape's normal there.
        internal virtual bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            return false;
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 w = transform.localToWorldMatrix;
                Vector3 lo = local.min, hi = local.max;
                Bounds b = new Bounds(w.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(w.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float distance)
        {
            hitInfo = new RaycastHit();
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            float t;
            Vector3 n;
            if (!LocalRaycast(o, d, out t, out n) || t > distance) return false;
            hitInfo.point = ray.GetPoint(t);
            hitInfo.normal = transform.TransformDirection(n).normalized;
            hitInfo.distance = t;
            hitInfo.collider = this;
            return true;
        }

        // Ray against a sphere; t is the nearer hit in front of the origin.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float a = Vector3.Dot(d, d);
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (a <= 0f || cc <= 0f) return false; // no direction, or the origin lies inside
            float disc = b * b - a * cc;
            if (disc < 0f) return false;
            t = (-b - (float)Math.Sqrt(disc)) / a;
            return t >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }

        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
            }
            if (axis < 0 || tmax < tmin || tmin < 0f) return false; // missed, or the origin lies inside
            t = tmin;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            normal = n;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1; // 0 = x, 1 = y, 2 = z

        Vector3 Axis
        {
            get
            {
                Vector3 a = Vector3.zero;
                a[Mathf.Clamp(direction, 0, 2)] = 1f;
                return a;
            }
        }

        float HalfSegment { get { return Math.Max(0f, height * 0.5f - radius); } }

        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 s = Vector3.one * (radius * 2f);
                s[Mathf.Clamp(direction, 0, 2)] = Math.Max(height, radius * 2f);
                return new Bounds(center, s);
            }
        }

        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 axis = Axis;
            float h = HalfSegment;
            Vector3 p0 = center - axis * h, p1 = center + axis * h;
            // Origin inside the capsule: no hit.
            float along = Mathf.Clamp(Vector3.Dot(o - center, axis), -h, h);
            if ((o - (center + axis * along)).sqrMagnitude <= radius * radius) return false;

            float best = float.PositiveInfinity;
            // Side: the infinite cylinder, kept where it lies between the caps.
            Vector3 dp = d - axis * Vector3.Dot(d, axis);
            Vector3 mp = (o - center) - axis * Vector3.Dot(o - center, axis);
            float a = Vector3.Dot(dp, dp), b = Vector3.Dot(mp, dp), c = Vector3.Dot(mp, mp) - radius * radius;
            if (a > 1E-12f)
            {
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    float tc = (-b - (float)Math.Sqrt(disc)) / a;
                    if (tc >= 0f && Math.Abs(Vector3.Dot(o + d * tc - center, axis)) <= h) best = tc;
                }
            }
            float ts;
            if (RaySphere(o, d, p0, radius, out ts) && ts < best) best = ts;
            if (RaySphere(o, d, p1, radius, out ts) && ts < best) best = ts;
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            Vector3 hit = o + d * t;
            float k = Mathf.Clamp(Vector3.Dot(hit - center, axis), -h, h);
            normal = (hit - (center + axis * k)).normalized;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool isKinematic;
        public RigidbodyInterpolation interpolation;

        /// <summary>
        /// Setting position moves the transform at once here, whereas Unity's Rigidbody.position
        /// moves the body and updates the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(float x, float y, float z) { AddForce(new Vector3(x, y, z), ForceMode.Force); }
        /// <summary>
        /// The velocity changes at once here, with no physics step to wait for, whereas Unity
        /// applies the force during the next simulation step; Force divides by mass and scales by
        /// Time.fixedDeltaTime, so a Force of (0, 10, 0) on mass 2 with a 0.02 s step adds 0.1 to
        /// velocity.y.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                default: velocity += force / mass * Time.fixedDeltaTime; break;
            }
        }
        public void AddTorque(Vector3 torque) { AddTorque(torque, ForceMode.Force); }
        /// <summary>
        /// Torque is dropped in this stub and no angular velocity is kept, whereas Unity turns the
        /// body.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) { }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Every OverlapSphere call returns this one shared empty array, whereas Unity allocates a
        /// new array for each call.
        /// </summary>
        static readonly Collider[] NoColliders = new Collider[0];

        public static bool Raycast(Vector3 origin, Vector3 direction) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float distance) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float distance, int layerMask) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float distance) { hitInfo = new RaycastHit(); return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float distance, int layerMask) { hitInfo = new RaycastHit(); return false; }
        public static bool Raycast(Ray ray) { return false; }
        public static bool Raycast(Ray ray, float distance) { return false; }
        public static bool Raycast(Ray ray, float distance, int layerMask) { return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance) { hitInfo = new RaycastHit(); return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance, int layerMask) { hitInfo = new RaycastHit(); return false; }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float distance) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float distance, int layerMask) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Ray ray, float radius) { return false; }
        public static bool SphereCast(Ray ray, float radius, float distance) { return false; }
        public static bool SphereCast(Ray ray, float radius, float distance, int layerMask) { return false; }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float distance) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float distance, int layerMask) { hitInfo = new RaycastHit(); return false; }

        public static Collider[] OverlapSphere(Vector3 position, float radius) { return NoColliders; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return NoColliders; }
    }
}

// Stand-in for Unity 4's colliders: UnityEngine.Collider, SphereCollider, BoxCollider, CapsuleCollider,
// CharacterController and CollisionFlags (engine not available here).
// Every shape is reduced to a "core": round shapes (sphere, capsule, character controller) are a segment swollen by a radius,
// boxes are an oriented box from the transform (rotation, lossy scale); a plain Collider is a point at its transform.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
		public Rigidbody attachedRigidbody {
			get {
				for (Transform t = transform; t != null; t = t.parent) {
					Rigidbody r = t.GetComponent<Rigidbody>();
					if (r != null) return r;
				}
				return null;
			}
		}
		public Bounds bounds { get { return shape.bounds; } }
		internal virtual Shape shape { get { return Shape.Box(transform.position, Vector3.right, Vector3.up, Vector3.forward, Vector3.zero); } }
		public Vector3 ClosestPointOnBounds(Vector3 p) {
			Bounds b = bounds;
			return Vector3.Min(Vector3.Max(p, b.min), b.max);
		}
		// scale of a radius: the largest absolute axis of the lossy scale
		internal static float MaxScale(Vector3 s) { return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
	}

	public class SphereCollider : Collider
	{
		public float radius = 0.5f;
		public Vector3 center;
		internal override Shape shape {
			get { Vector3 c = transform.TransformPoint(center); return Shape.Round(c, c, radius * MaxScale(transform.lossyScale)); }
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 size = Vector3.one;
		public Vector3 center;
		internal override Shape shape {
			get {
				Quaternion q = transform.rotation;
				Vector3 h = Vector3.Scale(size, transform.lossyScale) * 0.5f;
				return Shape.Box(transform.TransformPoint(center), q * Vector3.right, q * Vector3.up, q * Vector3.forward, new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z)));
			}
		}
	}

	public class CapsuleCollider : Collider
	{
		public float radius = 0.5f;
		public float height = 2f;
		public int direction = 1;	// 0 = X, 1 = Y, 2 = Z
		public Vector3 center;
		internal override Shape shape { get { return Shape.Capsule(transform, center, radius, height, direction); } }
	}

	public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

	// A Y capsule moved by Move/SimpleMove and pushed out of solid (non-trigger) colliders; no steps or slope limit.
	public class CharacterController : Collider
	{
		public float radius = 0.5f;
		public float height = 2f;
		public Vector3 center;
		public CollisionFlags collisionFlags;
		public bool isGrounded { get { return (collisionFlags & CollisionFlags.Below) != 0; } }
		public Vector3 velocity;
		float fallSpeed;
		internal override Shape shape { get { return Shape.Capsule(transform, center, radius, height, 1); } }

		public CollisionFlags Move(Vector3 motion) {
			Vector3 start = transform.position;
			transform.position = start + motion;
			collisionFlags = CollisionFlags.None;
			Object[] all = FindObjectsOfType(typeof(Collider));
			for (int iter = 0; iter < 3; iter++) {
				bool pushed = false;
				foreach (Collider c in all) {
					if (!c.enabled || c.isTrigger || Own(c)) continue;
					Vector3 p, n; float depth;
					if (!Physics.Contact(shape, c.shape, Physics.ContactOffset, out p, out n, out depth)) continue;
					collisionFlags |= n.y > 0.7f ? CollisionFlags.Below : n.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
					if (depth <= 0) continue;	// touching
					transform.position += n * depth;
					pushed = true;
				}
				if (!pushed) break;
			}
			velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
			return collisionFlags;
		}

		bool Own(Collider c) {	// this object's and its children's colliders
			for (Transform t = c.transform; t != null; t = t.parent) if (t == transform) return true;
			return false;
		}

		// speed in m/s on the ground plane (y ignored), gravity added while not grounded
	}

	// World-space core of a collider, see the top of this file.
	internal struct Shape
	{
		public bool round;
		public Vector3 a, b;	// round: segment ends
		public float r;		// round: radius
		public Vector3 c, h;	// box: centre, half sizes along x, y, z
		public Vector3 x, y, z;	// box: axes

		public static Shape Round(Vector3 a, Vector3 b, float r) { Shape s = new Shape(); s.round = true; s.a = a; s.b = b; s.r = r; return s; }
		public static Shape Box(Vector3 c, Vector3 x, Vector3 y, Vector3 z, Vector3 h) { Shape s = new Shape(); s.c = c; s.x = x; s.y = y; s.z = z; s.h = h; return s; }
		public static Shape Capsule(Transform t, Vector3 center, float radius, float height, int dir) {
			Vector3 axis = dir == 0 ? Vector3.right : dir == 2 ? Vector3.forward : Vector3.up;
			Vector3 sc = t.lossyScale;
			float sa = Mathf.Abs(dir == 0 ? sc.x : dir == 2 ? sc.z : sc.y);
			float sr = dir == 0 ? Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z)) : dir == 2 ? Mathf.Max(Mathf.Abs(sc.x), Mathf.Abs(sc.y)) : Mathf.Max(Mathf.Abs(sc.x), Mathf.Abs(sc.z));
			float r = radius * sr;
			float half = Mathf.Max(0, height * sa * 0.5f - r);
			Vector3 c = t.TransformPoint(center), w = t.rotation * axis * half;
			return Round(c - w, c + w, r);
		}

		public Bounds bounds {
			get {
				if (round) { Vector3 e = new Vector3(r, r, r); return new Bounds((a + b) * 0.5f, Vector3.Max(a, b) - Vector3.Min(a, b) + e * 2); }
				Vector3 ext = Abs(x) * h.x + Abs(y) * h.y + Abs(z) * h.z;
				return new Bounds(c, ext * 2);
			}
		}
		static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }

		// closest point of the core (segment, or solid box) to p
		public Vector3 Core(Vector3 p) {
			if (round) return OnSegment(a, b, p);
			Vector3 d = p - c;
			return c + x * Mathf.Clamp(Vector3.Dot(d, x), -h.x, h.x) + y * Mathf.Clamp(Vector3.Dot(d, y), -h.y, h.y) + z * Mathf.Clamp(Vector3.Dot(d, z), -h.z, h.z);
		}
		public float radius { get { return round ? r : 0; } }
		public Vector3 centre { get { return round ? (a + b) * 0.5f : c; } }

		public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) {
			Vector3 ab = b - a;
			float l = Vector3.Dot(ab, ab);
			return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
		}

		// outward normal and depth to push point p (inside the box) out through the nearest face
		public Vector3 BoxOut(Vector3 p, out float depth) {
			Vector3 d = p - c;
			float px = Vector3.Dot(d, x), py = Vector3.Dot(d, y), pz = Vector3.Dot(d, z);
			float ox = h.x - Mathf.Abs(px), oy = h.y - Mathf.Abs(py), oz = h.z - Mathf.Abs(pz);
			if (ox <= oy && ox <= oz) { depth = ox; return px < 0 ? -x : x; }
			if (oy <= oz) { depth = oy; return py < 0 ? -y : y; }
			depth = oz; return pz < 0 ? -z : z;
		}

		// first hit of the ray (d normalized) from outside; a ray starting inside the shape does not hit it
		public bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n) {
			t = 0; n = Vector3.zero;
			if (round) {
				if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
				float best = float.PositiveInfinity, ts;
				if (Sphere(o, d, a, r, out ts)) best = ts;
				if (Sphere(o, d, b, r, out ts) && ts < best) best = ts;
				Vector3 ba = b - a, oa = o - a;
				float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
				float A = baba - bard * bard, B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
				float disc = B * B - A * C;
				if (A > 1e-9f && disc >= 0) {
					ts = (-B - Mathf.Sqrt(disc)) / A;
					float along = baoa + ts * bard;
					if (ts >= 0 && along > 0 && along < baba && ts < best) best = ts;
				}
				if (float.IsPositiveInfinity(best)) return false;
				t = best;
				Vector3 p = o + d * t;
				n = (p - OnSegment(a, b, p)).normalized;
				return true;
			}
			Vector3 lo = o - c;
			float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
			Vector3 nmin = Vector3.zero;
			for (int i = 0; i < 3; i++) {
				Vector3 ax = i == 0 ? x : i == 1 ? y : z;
				float he = i == 0 ? h.x : i == 1 ? h.y : h.z;
				float po = Vector3.Dot(lo, ax), dd = Vector3.Dot(d, ax);
				if (Mathf.Abs(dd) < 1e-9f) { if (Mathf.Abs(po) > he) return false; continue; }
				float t1 = (-he - po) / dd, t2 = (he - po) / dd;
				Vector3 n1 = -ax;
				if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; n1 = ax; }
				if (t1 > tmin) { tmin = t1; nmin = n1; }
				if (t2 < tmax) tmax = t2;
				if (tmin > tmax) return false;
			}
			if (tmin < 0) return false;
			t = tmin; n = nmin;
			return true;
		}

		static bool Sphere(Vector3 o, Vector3 d, Vector3 s, float r, out float t) {
			Vector3 m = o - s;
			float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - r * r, disc = b * b - c;
			t = -b - Mathf.Sqrt(Mathf.Max(0, disc));
			return disc >= 0 && t >= 0;
		}
	}
}

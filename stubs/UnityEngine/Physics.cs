// Stand-in for Unity 4's UnityEngine.Physics, RaycastHit, Collision, ContactPoint and Terrain (engine not available here).
// Simulate (one fixed step, called by the Engine loop): rigidbodies move by velocity, gravity and drag; overlapping colliders are found
// (shapes as in Collider.cs; box against box compares world bounds only), solid pairs with a moving body are pushed apart (no bounce,
// friction 0.6), and OnTriggerEnter/Stay/Exit(Collider) and OnCollisionEnter(Collision) are sent, pairs being tracked across steps.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider;
		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	public struct ContactPoint
	{
		public Vector3 point, normal;
		public Collider thisCollider, otherCollider;
	}

	public class Collision
	{
		public Collider collider;
		public Vector3 relativeVelocity;
		public ContactPoint[] contacts;
		public GameObject gameObject { get { return collider.gameObject; } }
	}

	// No height map in this port: a terrain is flat at its transform's height.
	public class Terrain : Behaviour
	{
		public float SampleHeight(Vector3 worldPosition) { return transform.position.y; }	// a flat terrain at its transform's height
	}

	public static class Physics
	{
		public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = -1;
		public static Vector3 gravity = new Vector3(0, -9.81f, 0);
		static HashSet<(Collider, Collider)> triggerPairs = new HashSet<(Collider, Collider)>(), collisionPairs = new HashSet<(Collider, Collider)>();
		static Physics() { Engine.OnReset += () => { triggerPairs.Clear(); collisionPairs.Clear(); gravity = new Vector3(0, -9.81f, 0); }; }

		// ---- queries ----
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit) { return Raycast(origin, direction, out hit, Mathf.Infinity, DefaultRaycastLayers); }
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance) { return Raycast(origin, direction, out hit, distance, DefaultRaycastLayers); }
		public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int layerMask) { return Raycast(ray.origin, ray.direction, out hit, distance, layerMask); }
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int layerMask) {
			List<RaycastHit> all = Cast(origin, direction, distance, layerMask);
			hit = all.Count > 0 ? all[0] : new RaycastHit();
			return all.Count > 0;
		}

		// every enabled collider (triggers too) on a layer in the mask that the ray enters within distance, nearest first
		static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float distance, int layerMask) {
			List<RaycastHit> hits = new List<RaycastHit>();
			Vector3 d = direction.normalized;
			if (d == Vector3.zero) return hits;
			foreach (Collider c in Colliders()) {
				if (((1 << c.gameObject.layer) & layerMask) == 0) continue;
				float t; Vector3 n;
				if (!c.shape.Ray(origin, d, out t, out n) || t > distance) continue;
				RaycastHit h = new RaycastHit();
				h.point = origin + d * t; h.normal = n; h.distance = t; h.collider = c;
				hits.Add(h);
			}
			hits.Sort((x, y) => x.distance.CompareTo(y.distance));
			return hits;
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, AllLayers); }
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) {
			List<Collider> found = new List<Collider>();
			Shape s = Shape.Round(position, position, radius);
			foreach (Collider c in Colliders()) {
				Vector3 p, n; float depth;
				if (((1 << c.gameObject.layer) & layerMask) != 0 && Contact(s, c.shape, 0, out p, out n, out depth)) found.Add(c);
			}
			return found.ToArray();
		}

		static List<Collider> Colliders() {
			List<Collider> list = new List<Collider>();
			foreach (Object o in Object.FindObjectsOfType(typeof(Collider))) {
				Collider c = (Collider)o;
				if (c.enabled) list.Add(c);
			}
			return list;
		}

		internal const float ContactOffset = 0.01f;	// shapes this close count as touching (Unity's default contact offset)
		// Do shapes A and B touch (within slop)? normal points from B towards A; depth = how far A must move along it to separate.
		// Closest points of the two convex cores by alternating projection; box against box by world bounds.
		internal static bool Contact(Shape A, Shape B, float slop, out Vector3 point, out Vector3 normal, out float depth) {
			point = normal = Vector3.zero; depth = 0;
			if (!A.round && !B.round) {
				Bounds a = A.bounds, b = B.bounds;
				Vector3 lo = Vector3.Max(a.min, b.min), hi = Vector3.Min(a.max, b.max), o = hi - lo;
				if (o.x < -slop || o.y < -slop || o.z < -slop) return false;
				Vector3 d = a.center - b.center;
				if (o.x <= o.y && o.x <= o.z) { depth = o.x; normal = d.x < 0 ? Vector3.left : Vector3.right; }
				else if (o.y <= o.z) { depth = o.y; normal = d.y < 0 ? Vector3.down : Vector3.up; }
				else { depth = o.z; normal = d.z < 0 ? Vector3.back : Vector3.forward; }
				point = (lo + hi) * 0.5f;
				return true;
			}
			Vector3 pa = A.centre, pb = B.Core(pa);
			for (int i = 0; i < 16; i++) {
				Vector3 na = A.Core(pb), nb = B.Core(na);
				bool done = (na - pa).sqrMagnitude < 1e-10f && (nb - pb).sqrMagnitude < 1e-10f;
				pa = na; pb = nb;
				if (done) break;
			}
			Vector3 diff = pa - pb;
			float dist = diff.magnitude, ra = A.radius, rb = B.radius;
			if (dist > ra + rb + slop) return false;
			if (dist > 1e-4f) { normal = diff / dist; depth = ra + rb - dist; }
			else if (!B.round) { float pen; normal = B.BoxOut(pa, out pen); depth = pen + ra; }
			else if (!A.round) { float pen; normal = -A.BoxOut(pb, out pen); depth = pen + rb; }
			else { normal = (A.centre - B.centre).normalized; if (normal == Vector3.zero) normal = Vector3.up; depth = ra + rb; }
			point = pb + normal * rb;
			return true;
		}

		// ---- simulation ----
		class Body { public Rigidbody rb; public bool dynamic, mover; }

		static Body BodyOf(Collider c) {
			Body b = new Body();
			b.rb = c.attachedRigidbody;
			b.dynamic = b.rb != null && !b.rb.isKinematic;
			b.mover = b.rb != null || c is CharacterController;
			return b;
		}

		internal static void Simulate(float dt) {
			foreach (Object o in Object.FindObjectsOfType(typeof(Rigidbody))) ((Rigidbody)o).Integrate(dt);
			List<Collider> cols = Colliders();
			int n = cols.Count;
			Body[] bodies = new Body[n];
			Bounds[] bounds = new Bounds[n];
			for (int i = 0; i < n; i++) { bodies[i] = BodyOf(cols[i]); bounds[i] = cols[i].bounds; bounds[i].extents += Vector3.one * ContactOffset; }
			HashSet<(Collider, Collider)> triggers = new HashSet<(Collider, Collider)>(), collisions = new HashSet<(Collider, Collider)>();
			List<(int, int)> solid = new List<(int, int)>();
			List<(Collider, Collider, Collision, Collision)> entered = new List<(Collider, Collider, Collision, Collision)>();
			for (int i = 0; i < n; i++) {
				for (int j = i + 1; j < n; j++) {
					Collider a = cols[i], b = cols[j];
					Body ba = bodies[i], bb = bodies[j];
					if (!ba.mover && !bb.mover) continue;
					if (ba.rb != null && ba.rb == bb.rb) continue;	// parts of one body
					if (!bounds[i].Intersects(bounds[j])) continue;
					if ((ba.rb != null && !ba.rb.detectCollisions) || (bb.rb != null && !bb.rb.detectCollisions)) continue;
					Vector3 p, nrm; float depth;
					if (!Contact(a.shape, b.shape, ContactOffset, out p, out nrm, out depth)) continue;
					if (a.isTrigger || b.isTrigger) { triggers.Add((a, b)); continue; }
					if (!ba.dynamic && !bb.dynamic) continue;
					Vector3 va = ba.rb != null ? ba.rb.velocity : Vector3.zero, vb = bb.rb != null ? bb.rb.velocity : Vector3.zero;
					Resolve(ba, bb, nrm, depth);
					solid.Add((i, j));
					collisions.Add((a, b));
					if (!Has(collisionPairs, a, b)) entered.Add((a, b, MakeCollision(a, b, p, nrm, va - vb), MakeCollision(b, a, p, -nrm, vb - va)));
				}
			}
			// a few more passes over the solid contacts, so that stacks settle (one pass depends on the pair order)
			for (int k = 0; k < 4; k++)
				foreach (var s in solid) {
					Vector3 p, nrm; float depth;
					if (Contact(cols[s.Item1].shape, cols[s.Item2].shape, ContactOffset, out p, out nrm, out depth)) Resolve(bodies[s.Item1], bodies[s.Item2], nrm, depth);
				}
			foreach (Object o in Object.FindObjectsOfType(typeof(Rigidbody))) ((Rigidbody)o).CheckSleep();

			// messages after all pairs are known; a side that went inactive meanwhile gets none
			HashSet<Collider> live = new HashSet<Collider>(cols);
			foreach (var pr in triggers) {
				string msg = Has(triggerPairs, pr.Item1, pr.Item2) ? "OnTriggerStay" : "OnTriggerEnter";
				Send(pr.Item1, msg, pr.Item2); Send(pr.Item2, msg, pr.Item1);
			}
			foreach (var pr in triggerPairs) {
				// like Unity, no Exit for a collider that was disabled, deactivated or destroyed
				if (Has(triggers, pr.Item1, pr.Item2) || !live.Contains(pr.Item1) || !live.Contains(pr.Item2)) continue;
				Send(pr.Item1, "OnTriggerExit", pr.Item2); Send(pr.Item2, "OnTriggerExit", pr.Item1);
			}
			foreach (var e in entered) { Send(e.Item1, "OnCollisionEnter", e.Item3); Send(e.Item2, "OnCollisionEnter", e.Item4); }
			triggerPairs = triggers;
			collisionPairs = collisions;
		}

		static bool Has(HashSet<(Collider, Collider)> set, Collider a, Collider b) { return set.Contains((a, b)) || set.Contains((b, a)); }

		static Collision MakeCollision(Collider self, Collider other, Vector3 p, Vector3 normal, Vector3 relative) {
			Collision c = new Collision();
			c.collider = other; c.relativeVelocity = relative;
			ContactPoint cp = new ContactPoint();
			cp.point = p; cp.normal = normal; cp.thisCollider = self; cp.otherCollider = other;
			c.contacts = new ContactPoint[] { cp };
			return c;
		}

		// to the collider's object and, if different, its rigidbody's object
		static void Send(Collider c, string msg, object arg) {
			if (c == null || !c.gameObject.activeInHierarchy) return;
			c.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
			Rigidbody r = c.attachedRigidbody;
			if (r != null && r.gameObject != c.gameObject && r.gameObject.activeInHierarchy) r.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
		}

		// push the moving side(s) apart along n (from b to a), cancel the approaching speed, friction on the rest
		static void Resolve(Body a, Body b, Vector3 n, float depth) {
			float wa = a.dynamic ? 1 / a.rb.mass : 0, wb = b.dynamic ? 1 / b.rb.mass : 0, w = wa + wb;
			if (depth > 0) {
				if (a.dynamic) a.rb.transform.position += n * (depth * wa / w);
				if (b.dynamic) b.rb.transform.position -= n * (depth * wb / w);
			}
			Vector3 va = a.rb != null ? a.rb.velocity : Vector3.zero, vb = b.rb != null ? b.rb.velocity : Vector3.zero;
			Vector3 rel = va - vb;
			float vn = Vector3.Dot(rel, n);
			if (a.dynamic) a.rb.touched = true;
			if (b.dynamic) b.rb.touched = true;
			if (vn >= 0) return;
			Vector3 tangent = rel - n * vn;
			float tl = tangent.magnitude, fr = tl > 1e-6f ? Mathf.Min(1, 0.6f * -vn / tl) : 0;
			Vector3 dv = -(n * vn + tangent * fr) / w;	// velocity change per unit inverse mass
			if (a.dynamic) { a.rb.velocity = va + dv * wa; a.rb.angularVelocity *= 1 - fr; }
			if (b.dynamic) { b.rb.velocity = vb - dv * wb; b.rb.angularVelocity *= 1 - fr; }
		}
	}
}

// Stand-in for Unity 4's UnityEngine.Camera and Light (engine not available here).
// Nothing is rendered; the projection maths (transform, fieldOfView, Screen size) are real.
// Camera space: +z is the camera's forward; viewport (0,0) bottom-left to (1,1) top-right; screen in pixels, origin bottom-left.
using System.Collections.Generic;

namespace UnityEngine {
	public class Camera : Behaviour {
		public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f, depth;
		public bool orthographic;
		public Rect rect = new Rect(0, 0, 1, 1);
		float aspectSet = -1f;

		// the enabled camera tagged "MainCamera"
		public static Camera main {
			get {
				foreach (GameObject g in GameObject.FindGameObjectsWithTag("MainCamera")) { Camera c = g.GetComponent<Camera>(); if (c != null && c.enabled) return c; }
				return null;
			}
		}
		// enabled cameras on active objects, by depth
		public static Camera[] allCameras {
			get {
				var list = new List<Camera>();
				foreach (Object o in FindObjectsOfType(typeof(Camera))) { Camera c = (Camera)o; if (c.enabled) list.Add(c); }
				list.Sort((a, b) => a.depth.CompareTo(b.depth));
				return list.ToArray();
			}
		}
		public float pixelWidth { get { return Screen.width * rect.width; } }
		public float pixelHeight { get { return Screen.height * rect.height; } }
		public Rect pixelRect { get { return new Rect(Screen.width * rect.x, Screen.height * rect.y, pixelWidth, pixelHeight); } }
		public float aspect { get { return aspectSet > 0 ? aspectSet : pixelHeight > 0 ? pixelWidth / pixelHeight : 1f; } set { aspectSet = value; } }

		// half extents of the view at distance z (perspective) or of the orthographic box
		Vector2 Half(float z) {
			float hy = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
			return new Vector2(hy * aspect, hy);
		}
		public Vector3 WorldToViewportPoint(Vector3 p) {
			Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
			Vector2 half = Half(orthographic ? 1f : l.z);
			if (half.y == 0f) half = new Vector2(1e-7f, 1e-7f);
			return new Vector3(l.x / half.x * 0.5f + 0.5f, l.y / half.y * 0.5f + 0.5f, l.z);
		}
		public Vector3 ViewportToWorldPoint(Vector3 v) {
			Vector2 half = Half(v.z);
			Vector3 l = new Vector3((v.x - 0.5f) * 2f * half.x, (v.y - 0.5f) * 2f * half.y, v.z);
			return transform.position + transform.rotation * l;
		}
		public Vector3 ViewportToScreenPoint(Vector3 v) { Rect r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
		public Vector3 ScreenToViewportPoint(Vector3 s) { Rect r = pixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }
		public Vector3 WorldToScreenPoint(Vector3 p) { return ViewportToScreenPoint(WorldToViewportPoint(p)); }
		// from the near plane through the point
		public Ray ViewportPointToRay(Vector3 v) {
			Vector3 near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
			return new Ray(near, orthographic ? transform.rotation * Vector3.forward : near - transform.position);
		}
		public Ray ScreenPointToRay(Vector3 s) { return ViewportPointToRay(ScreenToViewportPoint(s)); }
		internal bool Sees(Vector3 p) {
			Vector3 v = WorldToViewportPoint(p);
			return v.z >= nearClipPlane && v.z <= farClipPlane && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
		}
	}

	public class Light : Behaviour {
	}
}

// Stand-in for Unity 4's renderers, materials, shaders, textures, fonts, TextMesh, Gizmos, Graphics and Cursor
// (engine not available here). Nothing is drawn: components keep the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public class Renderer : Component {
		bool _enabled = true;
		Material[] _shared = new Material[0];
		[NonSerialized] Material[] instanced;
		public bool enabled { get { return _enabled; } set { _enabled = value; } }
		public Material sharedMaterial {
			get { return _shared.Length > 0 ? _shared[0] : null; }
			set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; instanced = null; }
		}
		public Material[] sharedMaterials { get { return (Material[])_shared.Clone(); } set { _shared = (Material[])(value ?? new Material[0]).Clone(); instanced = null; } }
		// like Unity, the first access gives this renderer its own copies of the shared materials
		public Material[] materials {
			get {
				if (instanced == null) {
					if (_shared.Length == 0) _shared = new Material[] { new Material((Shader)null) };
					instanced = new Material[_shared.Length];
					for (int i = 0; i < _shared.Length; i++) instanced[i] = _shared[i] != null ? new Material(_shared[i]) : null;
					_shared = (Material[])instanced.Clone();
				}
				return (Material[])instanced.Clone();
			}
			set { sharedMaterials = value; instanced = (Material[])_shared.Clone(); }
		}
		public Material material {
			get { return materials[0]; }
			set { sharedMaterial = value; instanced = (Material[])_shared.Clone(); }
		}
		// seen when enabled, active and inside the view of an enabled camera
		public bool isVisible {
			get {
				// Only the transform's position is tested against each camera, not the renderer's
				// bounds, and the answer is worked out on every read, unlike Unity, which reports
				// whether the renderer was drawn in the last frame.
				if (!_enabled || !gameObject.activeInHierarchy) return false;
				foreach (Camera c in Camera.allCameras) if (c.Sees(transform.position)) return true;
				return false;
			}
		}
	}

	public class MeshRenderer : Renderer { }
	public class SkinnedMeshRenderer : Renderer { }
	public class ParticleRenderer : Renderer { }

	public class LineRenderer : Renderer {
		List<Vector3> points = new List<Vector3> { Vector3.zero, Vector3.forward };	// a new line has two points, as in Unity
		public float startWidth = 1f, endWidth = 1f;
		public void SetVertexCount(int count) {
			while (points.Count > count) points.RemoveAt(points.Count - 1);
			while (points.Count < count) points.Add(Vector3.zero);
		}
		public void SetPosition(int index, Vector3 position) {
			if (index < 0 || index >= points.Count) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds");
			points[index] = position;
		}
		public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
	}

	public class TrailRenderer : Renderer {
		public float time = 5f;
	}

	public class Shader : Object {
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
		static Shader() { Engine.OnReset += globals.Clear; }
		// any shader name is known; the same name gives the same shader
		public static Shader Find(string name) {
			Shader s;
			// Unity returns null for a name it cannot find; this stub never does.
			if (!found.TryGetValue(name, out s)) { s = new Shader(); s.name = name; found[name] = s; }
			return s;
		}
		public static void SetGlobalTexture(string prop, Texture tex) { globals[prop] = tex; }
		public static void SetGlobalFloat(string prop, float value) { globals[prop] = value; }
	}

	public class Material : Object {
		public Shader shader;
		Dictionary<string, object> props = new Dictionary<string, object>();
		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Default-Material"; }
		public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }
		internal override Object CloneAsset() { Material m = (Material)base.CloneAsset(); m.props = new Dictionary<string, object>(props); return m; }
		public void CopyPropertiesFromMaterial(Material m) { shader = m.shader; props = new Dictionary<string, object>(m.props); }
		T Get<T>(string prop, T dflt) { object v; return props.TryGetValue(prop, out v) && v is T ? (T)v : dflt; }
		/// <summary>
		/// Only properties set on this material count, unlike Unity, which answers from the
		/// properties its shader declares.
		/// </summary>
		public bool HasProperty(string prop) { return props.ContainsKey(prop) || props.ContainsKey(prop + "#offset"); }
		public void SetColor(string prop, Color c) { props[prop] = c; }
		public Color GetColor(string prop) { return Get(prop, Color.white); }
		public void SetFloat(string prop, float f) { props[prop] = f; }
		public float GetFloat(string prop) { return Get(prop, 0f); }
		public void SetTexture(string prop, Texture t) { props[prop] = t; }
		public Texture GetTexture(string prop) { return Get<Texture>(prop, null); }
		public void SetTextureOffset(string prop, Vector2 o) { props[prop + "#offset"] = o; }
		public Vector2 GetTextureOffset(string prop) { return Get(prop + "#offset", Vector2.zero); }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
	}

	public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12 }

	// art is a blank placeholder: a size and, once set, pixels
	public class Texture : Object {
		protected int w = 1, h = 1;
		public virtual int width { get { return w; } set { w = value; } }
		public virtual int height { get { return h; } set { h = value; } }
	}

	public class Texture2D : Texture {
		public TextureFormat format = TextureFormat.ARGB32;
		Color[] pixels;
		public Texture2D(int width, int height) { w = width; h = height; }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height) { this.format = format; }
		Color[] Pixels() { if (pixels == null || pixels.Length != w * h) pixels = new Color[w * h]; return pixels; }
		public void SetPixels(Color[] colors) {
			// like Unity, too few pixels is an error; a longer array gives its first width * height
			if (colors.Length < w * h) throw new ArgumentException("Texture2D.SetPixels: invalid number of pixels in the array");
			pixels = new Color[w * h];
			Array.Copy(colors, pixels, pixels.Length);
		}
		// uploads to the graphics card in Unity; nothing to upload here
		public void Apply(bool updateMipmaps) { Pixels(); }
	}

	public class Cubemap : Texture { }

	public class Font : Object { }

	[RequireComponent(typeof(MeshRenderer))]
	public class TextMesh : Component {
		public string text = "";
		public Font font;
	}

	// gizmos show only in Unity's editor; the colour is kept and shapes are only counted
	public static class Gizmos {
		public static Color color = Color.white;
		internal static int shapes;
		public static void DrawLine(Vector3 from, Vector3 to) { shapes++; }
		public static void DrawRay(Vector3 from, Vector3 direction) { DrawLine(from, from + direction); }
		public static void DrawRay(Ray r) { DrawLine(r.origin, r.origin + r.direction); }
		public static void DrawSphere(Vector3 center, float radius) { shapes++; }
		public static void DrawWireSphere(Vector3 center, float radius) { shapes++; }
		public static void DrawCube(Vector3 center, Vector3 size) { shapes++; }
		public static void DrawWireCube(Vector3 center, Vector3 size) { shapes++; }
	}

	public static class Graphics {
		// in OnGUI this draws like GUI.DrawTexture, so it is recorded the same way
		public static void DrawTexture(Rect r, Texture t) { GUI.DrawTexture(r, t); }
		/// <summary>
		/// The material is ignored, unlike Unity, which draws the texture with it.
		/// </summary>
		public static void DrawTexture(Rect r, Texture t, Material mat) { GUI.DrawTexture(r, t); }
	}

	public enum CursorMode { Auto, ForceSoftware }

	public static class Cursor {
		internal static Texture2D texture;
		internal static Vector2 hotspot;
		internal static CursorMode mode;
		static Cursor() { Engine.OnReset += () => texture = null; }
		public static void SetCursor(Texture2D tex, Vector2 hot, CursorMode cursorMode) { texture = tex; hotspot = hot; mode = cursorMode; }
	}
}

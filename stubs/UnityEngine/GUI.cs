// Stand-in for Unity 4's UnityEngine.GUI and GUIUtility (engine not available here).
// Immediate-mode controls are not drawn: each is recorded into Engine.drawn with its screen rect
// (GUI.matrix applied). Clicks: a fed click is taken by the first clickable control
// (Button, TextField, PasswordField) drawn that frame whose screen rect holds the point.
// Focus: the text field last clicked or named by FocusControl; typed text goes to it, or to the
// next text field drawn when none is focused.
using System.Collections.Generic;

namespace UnityEngine {
	public static class GUI {
		static GUISkin _skin, defaultSkin;
		static string nextName, focused;
		static int fieldCount;
		static bool focusSeen;
		// the frame's pending click in GUI coords, and text typed but not yet taken by a field
		static Vector2? click;
		static string pendingText = "";

		public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
		public static bool enabled = true, changed;
		public static int depth;
		public static Matrix4x4 matrix = Matrix4x4.identity;

		static GUI() { Engine.OnReset += Clear; }

		static void Clear() {
			_skin = defaultSkin = null;
			click = null; pendingText = ""; focused = null; focusSeen = false;
			depth = 0;
			BeginOnGUI();
			Engine.drawn = new List<Engine.Drawn>();
		}

		public static GUISkin skin {
			get {
				if (_skin != null) return _skin;
				if (defaultSkin == null) defaultSkin = new GUISkin();
				return defaultSkin;
			}
			set { _skin = value; }
		}

		// state Unity resets before each script's OnGUI
		internal static void BeginOnGUI() {
			matrix = Matrix4x4.identity;
			color = backgroundColor = contentColor = Color.white;
			enabled = true; changed = false;
			_skin = null; nextName = null;
		}

		internal static void BeginFrame() {
			Engine.drawn = new List<Engine.Drawn>();
			BeginOnGUI();
			fieldCount = 0;
			focusSeen = false;
			if (Input.clickFrame) click = Input.guiMouse;
			pendingText += Input.typedThisFrame;
			Event.current.Begin();
		}

		// the click is used once; a focused field not drawn this frame loses focus
		internal static void EndFrame() {
			click = null;
			if (!focusSeen) focused = null;
		}

		internal static void UseClick() { click = null; }

		// GUI point to the screen (top-left origin)
		static Vector2 ToScreen(Vector2 p) { return matrix.MultiplyPoint3x4(p); }

		internal static Vector2 ToLocal(Vector2 screen) {
			return matrix.inverse.MultiplyPoint3x4(screen);
		}

		static Rect ScreenRect(Rect r) {
			Vector2 a = ToScreen(new Vector2(r.xMin, r.yMin)), b = ToScreen(new Vector2(r.xMax, r.yMin));
			Vector2 c = ToScreen(new Vector2(r.xMin, r.yMax)), d = ToScreen(new Vector2(r.xMax, r.yMax));
			return Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
				Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
		}

		static string Text(GUIContent c) {
			if (c == null) return "";
			if (!string.IsNullOrEmpty(c.text)) return c.text;
			return c.image != null ? c.image.name : "";
		}

		// records the control; returns its screen rect
		static Rect Record(string kind, Rect r, string text) {
			Rect s = ScreenRect(r);
			Engine.drawn.Add(new Engine.Drawn { kind = kind, rect = s, text = text ?? "" });
			return s;
		}

		// a control name from SetNextControlName, used once
		static string TakeName() { string n = nextName; nextName = null; return n; }

		// true when this frame's click falls in the control; the click is then used up
		static bool Hit(Rect screen) {
			if (!enabled || click == null || !screen.Contains(click.Value)) return false;
			click = null;
			Event.current.Use();
			return true;
		}

		public static void Label(Rect r, string text) { Label(r, new GUIContent(text), skin.label); }
		public static void Label(Rect r, Texture image) { Label(r, new GUIContent(image), skin.label); }
		public static void Label(Rect r, GUIContent content) { Label(r, content, skin.label); }
		public static void Label(Rect r, string text, GUIStyle style) { Label(r, new GUIContent(text), style); }
		public static void Label(Rect r, Texture image, GUIStyle style) { Label(r, new GUIContent(image), style); }
		public static void Label(Rect r, GUIContent content, GUIStyle style) { TakeName(); Record("Label", r, Text(content)); }

		public static void Box(Rect r, string text) { Box(r, new GUIContent(text), skin.box); }
		public static void Box(Rect r, Texture image) { Box(r, new GUIContent(image), skin.box); }
		public static void Box(Rect r, GUIContent content) { Box(r, content, skin.box); }
		public static void Box(Rect r, string text, GUIStyle style) { Box(r, new GUIContent(text), style); }
		public static void Box(Rect r, GUIContent content, GUIStyle style) { TakeName(); Record("Box", r, Text(content)); }

		public static bool Button(Rect r, string text) { return Button(r, new GUIContent(text), skin.button); }
		public static bool Button(Rect r, Texture image) { return Button(r, new GUIContent(image), skin.button); }
		public static bool Button(Rect r, GUIContent content) { return Button(r, content, skin.button); }
		public static bool Button(Rect r, string text, GUIStyle style) { return Button(r, new GUIContent(text), style); }
		public static bool Button(Rect r, Texture image, GUIStyle style) { return Button(r, new GUIContent(image), style); }
		public static bool Button(Rect r, GUIContent content, GUIStyle style) { TakeName(); return Hit(Record("Button", r, Text(content))); }

		// held: true every frame the mouse button is down over it

		public static string TextField(Rect r, string text) { return Field("TextField", r, text, -1, skin.textField, false, '\0'); }
		public static string PasswordField(Rect r, string password, char mask) { return Field("PasswordField", r, password, -1, skin.textField, false, mask); }

		// unnamed fields are known by their order among the frame's fields (prefix \u0001)
		static string Field(string kind, Rect r, string text, int maxLength, GUIStyle style, bool multiline, char mask) {
			text = text ?? "";
			string id = TakeName() ?? "\u0001" + fieldCount;
			fieldCount++;
			Rect s = ScreenRect(r);
			if (Hit(s)) focused = id;
			// while a click is pending it may still move the focus: typed text waits
			if (focused == null && pendingText.Length > 0 && enabled && click == null) focused = id;
			if (focused == id) {
				focusSeen = true;
				if (pendingText.Length > 0 && click == null) {
					foreach (char ch in pendingText) {
						if (ch == '\b') { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
						else if (ch == '\n' || ch == '\r') { if (multiline) text += '\n'; }
						else text += ch;
					}
					pendingText = "";
					if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
					changed = true;
				}
			}
			Engine.drawn.Add(new Engine.Drawn { kind = kind, rect = s, text = mask != '\0' ? new string(mask, text.Length) : text });
			return text;
		}

		public static void SetNextControlName(string name) { nextName = name; }
		public static void FocusControl(string name) { focused = name; focusSeen = true; }

		public static void DrawTexture(Rect r, Texture image) { DrawTexture(r, image, ScaleMode.StretchToFill, true, 0f); }
		public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode) { DrawTexture(r, image, scaleMode, true, 0f); }
		public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(r, image, scaleMode, alphaBlend, 0f); }
		public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) {
			Record("Texture", r, image != null ? image.name : "");
		}
		public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { DrawTextureWithTexCoords(r, image, texCoords, true); }
		public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) {
			Record("Texture", r, image != null ? image.name : "");
		}

	}

	public static class GUIUtility {
		// pivot in GUI space (GUI.matrix not applied)
		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) {
			Vector3 p = pivot;
			GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
		}
		public static void RotateAroundPivot(float angle, Vector2 pivot) {
			Vector3 p = pivot;
			GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
		}
	}
}

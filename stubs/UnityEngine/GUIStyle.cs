// Stand-in for Unity 4's GUIStyle, GUIStyleState, GUISkin, GUIContent and the GUI enums (engine not available here).
// Styles keep what is set on them; sizes are estimated from the character count and font size.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
	public enum TextClipping { Overflow, Clip }
	public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

	public class GUIContent {
		public string text = "", tooltip = "";
		public Texture image;
		public GUIContent() { }
		public GUIContent(string text) { this.text = text ?? ""; }
		public GUIContent(Texture image) { this.image = image; }
		public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
		public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
		public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
	}

	public class GUIStyleState {
		public Color textColor = Color.black;
		public Texture2D background;
	}

	public class GUIStyle {
		public string name = "";
		public Font font;
		public int fontSize;
		public FontStyle fontStyle;
		public TextAnchor alignment;
		public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
		public TextClipping clipping;
		public ImagePosition imagePosition;
		public float fixedWidth, fixedHeight;
		public Vector2 contentOffset;
		public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
		public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
			onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

		public GUIStyle() { }
		/// <summary>
		/// Unity's copy constructor copies the whole style, including border, margin, padding and
		/// overflow; here those four are not copied, so the copy keeps the zero RectOffsets its own
		/// field initializers made.
		/// </summary>
		public GUIStyle(GUIStyle other) {
			name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
			wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
			clipping = other.clipping; imagePosition = other.imagePosition; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
			contentOffset = other.contentOffset;
			normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
			onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
		}
		static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }

		public static implicit operator GUIStyle(string name) { return GUI.skin.GetStyle(name); }

		// estimate: a character is 0.6 of the font size wide, a line 1.2 of it high (font size 0 = 13)
		int size { get { return fontSize > 0 ? fontSize : 13; } }

		public override string ToString() { return name; }
	}

	/// <summary>
	/// Unity's GUISkin is a ScriptableObject that also carries scroll view and scrollbar styles;
	/// here it derives straight from Object, and its built-in styles are bare styles with only a
	/// name set.
	/// </summary>
	public class GUISkin : Object {
		public Font font;
		public GUIStyle box = Named("box"), button = Named("button"), toggle = Named("toggle"), label = Named("label"),
			textField = Named("textfield"), textArea = Named("textarea"), window = Named("window"),
			horizontalSlider = Named("horizontalslider"), horizontalSliderThumb = Named("horizontalsliderthumb"),
			verticalSlider = Named("verticalslider"), verticalSliderThumb = Named("verticalsliderthumb");
		public GUIStyle[] customStyles = new GUIStyle[0];

		static GUIStyle Named(string n) { return new GUIStyle { name = n }; }

		// by name, case-insensitive, built-in styles first; null when unknown (as Unity)
		public GUIStyle FindStyle(string styleName) {
			foreach (GUIStyle s in new[] { box, button, toggle, label, textField, textArea, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb })
				if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
			if (customStyles != null)
				foreach (GUIStyle s in customStyles)
					if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
			return null;
		}

		// unknown names give a plain default style of that name
		public GUIStyle GetStyle(string styleName) { return FindStyle(styleName) ?? new GUIStyle { name = styleName }; }
	}
}

namespace UnityEngine {
	public class RectOffset {
		public int left, right, top, bottom;
	}
}

// Stand-in's own surface (no Unity counterpart): feeding input and reading what OnGUI drew.
using System.Collections.Generic;

namespace UnityEngine {
	public static partial class Engine {
		public class Drawn { public string kind; public Rect rect; public string text; }

		// controls OnGUI drew in the last frame, in drawing order, rects in screen coordinates (top-left origin)
		public static List<Drawn> drawn = new List<Drawn>();

		// left click at GUI coordinates (top-left origin): down next frame, up the frame after
		public static void Click(float x, float y) { Input.FeedClick(new Vector2(x, y)); }
		// move the pointer to GUI coordinates without a press, next frame
		public static void Move(float x, float y) { Input.FeedMove(new Vector2(x, y)); }
		// turn the scroll wheel (Unity's "Mouse ScrollWheel" axis: + away from the player) for the next frame
		public static void Scroll(float delta) { Input.FeedScroll(delta); }
		// a finger down at GUI coordinates next frame, lifted after that many frames
		public static void Touch(float x, float y, int frames = 1) { Input.FeedTouch(new Vector2(x, y), frames); }
		// press a key (KeyCode name, e.g. "Escape", "E") next frame, release it the frame after
		public static void Key(string keyCodeName) { Input.FeedKey(Input.KeyOf(keyCodeName)); }
		// hold a key down for that many frames (GetKeyDown only in the first)
		public static void Key(string keyCodeName, int frames) { Input.FeedKey(Input.KeyOf(keyCodeName), frames); }
		// text for the focused GUI text field (or the next one drawn); '\b' deletes a character
		public static void Type(string text) { Input.FeedText(text ?? ""); }
	}
}

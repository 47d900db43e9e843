// Stand-in for Unity 4's UnityEngine.Input, Touch and TouchPhase (engine not available here).
// No devices: input is fed through Engine.Click/Move/Scroll/Touch/Key/Type and applied at the start of a frame
// (Input.BeginFrame): a fed key or click is down that frame and released the next (a key may be held for more frames); clicks and
// moves move the mouse; a wheel turn counts for one frame; a touch begins, stays for its frames, ends the frame after, and the GUI
// takes its start as a click.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch {
		public int fingerId;
		public Vector2 position;
		public TouchPhase phase;
	}

	public static class Input {
		// pressed this frame (held until the next frame), released this frame
		static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
		static readonly Queue<Vector2> clicks = new Queue<Vector2>();
		static readonly Queue<KeyCode> keys = new Queue<KeyCode>();
		static readonly Queue<int> keyFrames = new Queue<int>();
		static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();	// keys held past their first frame: frames left
		static string typed = "";
		static Vector2 lastMouse;
		static Vector2? moveTo;
		static float wheel, wheelNow;
		static readonly Queue<KeyValuePair<Vector2, int>> taps = new Queue<KeyValuePair<Vector2, int>>();
		static Touch[] touching = new Touch[0];
		static int touchFrames;	// frames the touch stays down
		internal static bool clickFrame;
		internal static Vector2 guiMouse;
		internal static string typedThisFrame = "";
		internal static KeyCode firstKeyDown, firstKeyUp;

		static Input() { Engine.OnReset += Clear; }

		static void Clear() {
			down.Clear(); up.Clear(); clicks.Clear(); keys.Clear(); keyFrames.Clear(); held.Clear();
			typed = typedThisFrame = "";
			clickFrame = false; guiMouse = lastMouse = Vector2.zero; moveTo = null; wheel = wheelNow = 0f;
			taps.Clear(); touching = new Touch[0];
			firstKeyDown = firstKeyUp = KeyCode.None;
		}

		internal static void FeedClick(Vector2 p) { clicks.Enqueue(p); }
		internal static void FeedKey(KeyCode k, int frames = 1) { keys.Enqueue(k); keyFrames.Enqueue(frames); }
		internal static void FeedText(string t) { typed += t; }
		internal static void FeedMove(Vector2 p) { moveTo = p; }
		internal static void FeedScroll(float delta) { wheel += delta; }
		internal static void FeedTouch(Vector2 p, int frames) { taps.Enqueue(new KeyValuePair<Vector2, int>(p, frames)); }

		internal static void BeginFrame() {
			up.Clear();
			up.UnionWith(down);
			down.Clear();
			foreach (KeyCode k in new List<KeyCode>(held.Keys))
				if (held[k]-- > 0) up.Remove(k);
				else { held.Remove(k); up.Add(k); }
			firstKeyUp = firstKeyDown = KeyCode.None;
			foreach (KeyCode k in up) if (k != KeyCode.Mouse0) { firstKeyUp = k; break; }
			lastMouse = guiMouse;
			if (moveTo != null) { guiMouse = moveTo.Value; moveTo = null; }
			wheelNow = wheel; wheel = 0f;
			clickFrame = false;
			// a new click waits for the previous release
			if (clicks.Count > 0 && !up.Contains(KeyCode.Mouse0)) {
				guiMouse = clicks.Dequeue();
				down.Add(KeyCode.Mouse0);
				clickFrame = true;
			}
			while (keys.Count > 0 && !up.Contains(keys.Peek()) && !down.Contains(keys.Peek()) && !held.ContainsKey(keys.Peek())) {
				KeyCode k = keys.Dequeue();
				int frames = keyFrames.Dequeue();
				if (frames > 1) held[k] = frames - 1;
				down.Add(k);
				if (firstKeyDown == KeyCode.None) firstKeyDown = k;
			}
			typedThisFrame = typed;
			typed = "";
			// one finger: Began, Stationary while held, Ended the frame after; the next touch waits for it to end
			if (touching.Length > 0) touching = touching[0].phase == TouchPhase.Ended ? new Touch[0]
				: new[] { new Touch { position = touching[0].position, phase = --touchFrames > 0 ? TouchPhase.Stationary : TouchPhase.Ended } };
			if (touching.Length == 0 && taps.Count > 0) {
				KeyValuePair<Vector2, int> tap = taps.Dequeue();
				touchFrames = tap.Value;
				touching = new[] { new Touch { position = new Vector2(tap.Key.x, Screen.height - tap.Key.y), phase = TouchPhase.Began } };
				guiMouse = tap.Key; clickFrame = true;
			}
		}

		// a key by KeyCode name ("Escape", "E", "F12") or Unity's key names ("escape", "left shift", "up", "1")
		internal static KeyCode KeyOf(string name) {
			string n = (name ?? "").Replace(" ", "").ToLowerInvariant().Replace("ctrl", "control");
			if (n.Length == 1 && char.IsDigit(n[0])) return KeyCode.Alpha0 + (n[0] - '0');
			if (n == "up" || n == "down" || n == "left" || n == "right") n += "arrow";
			if (n == "enter") n = "return";
			KeyCode k;
			if (n.Length > 0 && !char.IsDigit(n[0]) && Enum.TryParse(n, true, out k)) return k;
			throw new ArgumentException("Input Key named: " + name + " is unknown");
		}

		internal static char CharOf(KeyCode k) {
			if (k >= KeyCode.A && k <= KeyCode.Z || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space) return (char)k;
			return '\0';
		}

		public static bool GetKey(KeyCode k) { return down.Contains(k) || held.ContainsKey(k); }
		public static bool GetKeyDown(KeyCode k) { return down.Contains(k); }
		public static bool GetKeyUp(KeyCode k) { return up.Contains(k); }
		public static bool GetKeyUp(string name) { return GetKeyUp(KeyOf(name)); }

		// virtual buttons from the project's input settings (button -> key name)
		static KeyCode ButtonKey(string button) {
			string key;
			if (!ProjectSettings.buttons.TryGetValue(button, out key)) throw new ArgumentException("Input Button " + button + " is not setup.");
			return KeyOf(key);
		}
		public static bool GetButtonDown(string button) { return GetKeyDown(ButtonKey(button)); }

		public static bool GetMouseButton(int b) { return GetKey(KeyCode.Mouse0 + b); }
		public static bool GetMouseButtonDown(int b) { return GetKeyDown(KeyCode.Mouse0 + b); }
		public static bool GetMouseButtonUp(int b) { return GetKeyUp(KeyCode.Mouse0 + b); }

		// screen pixels, bottom-left origin
		public static Vector3 mousePosition { get { return new Vector3(guiMouse.x, Screen.height - guiMouse.y, 0f); } }

		public static float GetAxisRaw(string axis) {
			switch (axis) {
				case "Horizontal": return Dir(KeyCode.RightArrow, KeyCode.D) - Dir(KeyCode.LeftArrow, KeyCode.A);
				case "Vertical": return Dir(KeyCode.UpArrow, KeyCode.W) - Dir(KeyCode.DownArrow, KeyCode.S);
				case "Mouse X": return (guiMouse.x - lastMouse.x) * 0.1f;
				case "Mouse Y": return (lastMouse.y - guiMouse.y) * 0.1f;
				case "Mouse ScrollWheel": return wheelNow;
			}
			throw new ArgumentException("Input Axis " + axis + " is not setup.");
		}
		public static float GetAxis(string axis) { return GetAxisRaw(axis); }
		static float Dir(KeyCode a, KeyCode b) { return GetKey(a) || GetKey(b) ? 1f : 0f; }

		public static Touch[] touches { get { return (Touch[])touching.Clone(); } }
		public static int touchCount { get { return touching.Length; } }
	}
}

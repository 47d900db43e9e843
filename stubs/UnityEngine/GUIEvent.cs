// Stand-in for Unity 4's UnityEngine.Event and EventType (engine not available here).
// OnGUI runs once a frame, so Event.current is that frame's one event: MouseDown in a fed click's
// frame, MouseUp the frame after, KeyDown/KeyUp for a fed key, else Repaint.
namespace UnityEngine {
	public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used, Ignore }

	public class Event {
		static readonly Event _current = new Event();
		public static Event current { get { return _current; } }

		public EventType type = EventType.Repaint;
		public int button, clickCount;
		public KeyCode keyCode;
		public char character;
		public Vector2 delta;
		// in the GUI space of the control being drawn (GUI.matrix undone)
		public Vector2 mousePosition { get { return GUI.ToLocal(Input.guiMouse); } }

		// a used event no longer reaches other controls: the frame's click is gone
		public void Use() { type = EventType.Used; GUI.UseClick(); }

		internal void Begin() {
			button = 0; clickCount = 0; keyCode = KeyCode.None; character = '\0'; delta = Vector2.zero;
			if (Input.clickFrame) { type = EventType.MouseDown; clickCount = 1; }
			else if (Input.firstKeyDown != KeyCode.None) { type = EventType.KeyDown; keyCode = Input.firstKeyDown; character = Input.CharOf(keyCode); }
			else if (Input.GetMouseButtonUp(0)) type = EventType.MouseUp;
			else if (Input.firstKeyUp != KeyCode.None) { type = EventType.KeyUp; keyCode = Input.firstKeyUp; }
			else type = EventType.Repaint;
		}
	}
}

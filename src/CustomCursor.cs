/*
 * Swaps the hardware cursor image by mode and, in fullscreen, keeps the cursor inside the window
 * through the Win32 ClipCursor call. Other code sets `mode` (directly or through Interact) during
 * the frame. LateUpdate applies the new image only when the mode differs from the last frame's,
 * then resets the mode to NORMAL. So any non-normal cursor has to be requested again every frame.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public class CustomCursor : MonoBehaviour {
	public enum CustomCursorMode {
		NORMAL,
		INTERACT,
		ATTACK,
		INTERACT_INACTIVE
	};

	//	We'll use the below windows-only dlls to keep the player's cursor
	// from leaving the game window.
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int Left, Top, Right, Bottom;
	}
	[DllImport("user32.dll")]
	private static extern bool ClipCursor(ref RECT lpRect);
	[DllImport("user32.dll")]
	private static extern bool ClipCursor(System.IntPtr lpRect);


	/// <summary>
	/// Cached singleton, set in Awake; the getter falls back to a scene search when it is unset or
	/// the object was destroyed.
	/// </summary>
	public static CustomCursor _instance;

	public Texture2D cursor;
	public Texture2D interact;
	public Texture2D interactInactive;
	public Texture2D attack;
	public float width;
	public float height;
	
	private CustomCursorMode lastMode;
	public CustomCursorMode mode;
	
	private bool hiding;
	private bool trapped;
	
	public static CustomCursor
	instance {
		get {
			if (!_instance) {
				_instance = GameObject.FindObjectOfType (typeof(CustomCursor)) as CustomCursor;
			}
			return _instance;
		}
	}

	void Awake () {
		_instance = this;
		// Only do the cursor trap when fullscreen.
		if (Screen.fullScreen) {
			RECT windowRect;
			windowRect.Left = 0;
			windowRect.Top = 0;
			// The clip rectangle spans from the origin to one pixel short of the screen size in
			// each direction, e.g. 0..1919 for a 1920-wide screen.
			windowRect.Right = Screen.width - 1;
			windowRect.Bottom = Screen.height - 1;
			// Records whether clipping succeeded, so OnDestroy only releases a clip that was
			// actually applied.
			trapped = ClipCursor(ref windowRect);
		}
	}

	void OnDestroy () {
		// let the cursor go again
		if (trapped) ClipCursor(System.IntPtr.Zero);
	}

	public void Interact (bool inRange) {
		mode = inRange ? CustomCursorMode.INTERACT : CustomCursorMode.INTERACT_INACTIVE;
	}
	
	public void HideCursor () {
	}
	
	public void ShowCursor () {
	}
	
	void LateUpdate () {
		// Setting the cursor only on a change avoids a SetCursor call on every frame where the
		// mode stays the same.
		if (mode != lastMode) {
			Vector2 hotspot = Vector2.zero;
			Texture2D cur = cursor;
			switch (mode) {
			case CustomCursorMode.ATTACK:
				cur = attack;
				// Only the attack cursor gets a centred hotspot. Every other image keeps its
				// hotspot at the top-left corner.
				hotspot.x = attack.width/2;
				hotspot.y = attack.height/2;
				break;
			case CustomCursorMode.INTERACT:
				cur = interact;
				break;
			case CustomCursorMode.INTERACT_INACTIVE:
				cur = interactInactive;
				break;
			}
			Cursor.SetCursor(cur, hotspot, CursorMode.Auto);
		}
		lastMode = mode;
		// Example: Interact(true) is called on two frames and then stops. The first frame switches
		// to the interact image. The second frame makes no call. The frame after that sees NORMAL
		// against INTERACT and restores the default image.
		mode = CustomCursorMode.NORMAL;
	}
}

/*
 * Wraps GUI buttons so mouse input uses Unity's click result, while other input types report a
 * touch beginning inside the rect. Also mirrors rects across the screen and scales them by one
 * shared static factor.
 */
using UnityEngine;

public class XGUI : MonoBehaviour {
	
	
	public static float gscale = 1.0f;
	public static float targetWidth = 1024;
	public static float xoffset =0;
	
	public static bool Button(Rect rect, string text)
	{
		CheckInGUI(rect);	
		bool result = GUI.Button(rect, text);
		// GUI.Button always runs so the button is drawn; without mouse input, its result is
		// replaced by Tools.GUITouchBegan on the same rect.
		return XInput.inputType == XInput.InputType.MOUSE ? result : Tools.GUITouchBegan(rect);
	}	
	
	public static void CheckInGUI(Rect rect)
	{
		// Only ever sets the flag, and only while the mouse is over the rect.
		if (XInput.inputType == XInput.InputType.MOUSE && rect.Contains(Event.current.mousePosition))
			Interaction.isInGUI = true;
	}
	public static bool Button(Rect rect, Texture image)
	{
		CheckInGUI(rect);	
		bool result =  GUI.Button(rect, image);
		return XInput.inputType == XInput.InputType.MOUSE ? result : Tools.GUITouchBegan(rect);
	}
	public static bool Button(Rect rect, Texture image, GUIStyle style)
	{
		return Button(rect, image, style, false);
	}
	public static bool Button(Rect rect, string text, GUIStyle style)
	{	
		return Button(rect, text, style, false);
	}
	public static bool Button(Rect rect, string text, GUIStyle style, bool hover)
	{
		CheckInGUI(rect);	
		bool result =  GUI.Button(rect, text, style);
		return XInput.inputType == XInput.InputType.MOUSE ? result : Tools.GUITouchBegan(rect);
	}	
	
	public static bool Button(Rect rect, Texture image, GUIStyle style, bool active)
	{
		CheckInGUI(rect);	
		bool result =  GUI.Button(rect, image, style);
		return XInput.inputType == XInput.InputType.MOUSE ? result : Tools.GUITouchBegan(rect);
	}

	public static Rect FlipY(Rect r)
	{
		// Mirrors vertically, e.g. screen height 768, y 100, height 50 gives y 618.
		return new Rect(r.x, Screen.height - r.y - r.height, r.width, r.height);
	}
	
	public static Rect FlipX(Rect r)
	{
		return new Rect(Screen.width - (r.width + r.x), r.y, r.width, r.height);
	}
	
	public static Rect GScale(Rect r, bool absolute)
	{
		// With absolute, xoffset is added after scaling: x 100, gscale 2, xoffset 10 gives 210.
		return new Rect(r.x * gscale + (absolute ? xoffset : 0), r.y * gscale, r.width * gscale, r.height * gscale);
	}
	
	public static Rect GScale(Rect r)
	{
		return GScale(r, false);
	}
}

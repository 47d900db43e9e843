using UnityEngine;

//one view of the pointer for mouse and touch play
public static class XInput
{
	public enum InputType
	{
		MOUSE,
		TOUCH
	}

	public static InputType inputType { get { return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer ? InputType.TOUCH : InputType.MOUSE; } }

	//touch movement stick (set by Interaction)
	public static Vector2 input;

	//a touch went down this frame (set by Interaction)
	public static bool fireDown;

	//the pointer in screen pixels: the mouse, or the first touch
	public static Vector3 mousePosition
	{
		get
		{
			if (inputType == InputType.TOUCH && Input.touchCount > 0)
			{
				Vector2 p = Input.touches[0].position;
				return new Vector3(p.x, p.y, 0);
			}
			return Input.mousePosition;
		}
	}

	//button n is the n-th finger on a touch screen
	public static bool GetMouseButton(int button)
	{
		if (inputType == InputType.MOUSE)
		{
			return Input.GetMouseButton(button);
		}
		if (button >= Input.touchCount)
		{
			return false;
		}
		TouchPhase phase = Input.touches[button].phase;
		return phase != TouchPhase.Ended && phase != TouchPhase.Canceled;
	}

	public static bool GetMouseButtonDown(int button)
	{
		if (inputType == InputType.MOUSE)
		{
			return Input.GetMouseButtonDown(button);
		}
		return button < Input.touchCount && Input.touches[button].phase == TouchPhase.Began;
	}

	public static bool GetMouseButtonUp(int button)
	{
		if (inputType == InputType.MOUSE)
		{
			return Input.GetMouseButtonUp(button);
		}
		if (button >= Input.touchCount)
		{
			return false;
		}
		TouchPhase phase = Input.touches[button].phase;
		return phase == TouchPhase.Ended || phase == TouchPhase.Canceled;
	}
}

using UnityEngine;

public static class Tools
{
	//turn from one rotation towards another by at most maxDegrees
	public static Quaternion RotateBy(Quaternion from, Quaternion to, float maxDegrees)
	{
		return Quaternion.RotateTowards(from, to, maxDegrees);
	}

	//a random point on the unit circle, flat on the ground (xz) plane
	public static Vector3 OnUnitCircle()
	{
		float a = Random.value * Mathf.PI * 2;
		return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
	}

	//the signed turn towards targetAngle, no bigger than turnSpeed, the short way round
	public static float ShortestTurn(float currentAngle, float targetAngle, float turnSpeed)
	{
		float smallestAngleBetween = WrapAngle(targetAngle - currentAngle);
		float absSmallestAngleBetween = Mathf.Abs(smallestAngleBetween);
		if (turnSpeed > absSmallestAngleBetween)
		{
			turnSpeed = absSmallestAngleBetween;
		}
		return turnSpeed * Mathf.Sign(smallestAngleBetween);
	}

	//an angle in -180..180
	public static float WrapAngle(float angle)
	{
		angle %= 360;
		if (angle > 180)
		{
			angle -= 360;
		}
		else if (angle < -180)
		{
			angle += 360;
		}
		return angle;
	}

	//world position to GUI space (origin top left); z is the depth in front of the camera
	public static Vector3 WorldToGUIPos(Vector3 pos)
	{
		Camera cam = Camera.main;
		if (!cam)
		{
			return new Vector3(-Screen.width, -Screen.height, -1);
		}
		Vector3 p = cam.WorldToScreenPoint(pos);
		p.y = Screen.height - p.y;
		return p;
	}

	public static Rect WorldToGUIRect(Vector3 pos, float width, float height)
	{
		return WorldToGUIRect(pos, width, height, AnchorPosition.Center);
	}

	public static Rect WorldToGUIRect(Vector3 pos, float width, float height, AnchorPosition anchor)
	{
		Vector3 p = WorldToGUIPos(pos);
		if (p.z < 0)
		{
			//behind the camera: nowhere on screen
			p.x = -Screen.width - width;
			p.y = -Screen.height - height;
		}
		return Anchor(p, width, height, anchor);
	}

	//like WorldToGUIRect, but kept on screen at the edge nearest to where the point is
	public static Rect WorldToGUIRectAnchored(Vector3 pos, float width, float height, AnchorPosition anchor)
	{
		Vector3 p = WorldToGUIPos(pos);
		if (p.z < 0)
		{
			//behind the camera the projection is mirrored; flip it and push it out to the edge
			float cx = Screen.width / 2f;
			float cy = Screen.height / 2f;
			float dx = cx - p.x;
			float dy = cy - p.y;
			if (Mathf.Abs(dx) < 0.001f && Mathf.Abs(dy) < 0.001f)
			{
				dy = 1;
			}
			float k = Mathf.Max(Mathf.Abs(dx) / cx, Mathf.Abs(dy) / cy);
			p.x = cx + dx / k;
			p.y = cy + dy / k;
		}
		Rect r = Anchor(p, width, height, anchor);
		r.x = Mathf.Clamp(r.x, 0, Mathf.Max(0, Screen.width - width));
		r.y = Mathf.Clamp(r.y, 0, Mathf.Max(0, Screen.height - height));
		return r;
	}

	static Rect Anchor(Vector3 p, float width, float height, AnchorPosition anchor)
	{
		Rect r = new Rect(p.x - width / 2, p.y - height / 2, width, height);
		if (anchor == AnchorPosition.Above)
		{
			r.y = p.y - height;
		}
		else if (anchor == AnchorPosition.Below)
		{
			r.y = p.y;
		}
		return r;
	}

	//a touch began inside this GUI rect this frame
	public static bool GUITouchBegan(Rect rect)
	{
		for (int i = 0; i < Input.touchCount; i++)
		{
			Touch t = Input.touches[i];
			if (t.phase == TouchPhase.Began)
			{
				Vector2 p = t.position;
				p.y = Screen.height - p.y;
				if (rect.Contains(p))
				{
					return true;
				}
			}
		}
		return false;
	}
}

/*
 * Tilts the object toward the pointer while it is dragged after a press on it. Once the button is
 * released, it eases back to its starting rotation.
 */
using UnityEngine;

public class WobblyPlanet : MonoBehaviour {
	
	public float maxAngle = 5.0f;
	
	float baseYRot;
	float baseXRot;
	float baseZRot;
	
	float lerpY;
	float lerpX;

	bool clicked = false;
	Vector2 clickPoint;
	
	// Use this for initialization
	void Start () {
		
		baseYRot = transform.localEulerAngles.y;
		baseXRot = transform.localEulerAngles.x;
		baseZRot = transform.localEulerAngles.z;

		lerpY = baseYRot;
		lerpX = baseXRot;
	}
	
	// Update is called once per frame
	void Update () {
		
		if ( clicked && XInput.GetMouseButton(0) ) 
		{
		
			Vector2 delta = MechanicalGUIManager.instance.lastTouchPoint - clickPoint;
			
			// Lerping by deltaTime closes that fraction of the gap each frame. For example, with
			// maxAngle 5, dragging half the screen width to the right gives a target of baseYRot -
			// 5 degrees.
			lerpY = Mathf.Lerp(lerpY, baseYRot - (maxAngle) * delta.x * 2.0f / Screen.width, Time.deltaTime);
			lerpX = Mathf.Lerp(lerpX, baseXRot - (maxAngle) * delta.y * 2.0f / Screen.height, Time.deltaTime);
		}
		else
		{
			clicked = false;
			lerpY = Mathf.Lerp(lerpY, baseYRot, Time.deltaTime);
			lerpX = Mathf.Lerp(lerpX, baseXRot, Time.deltaTime);
		}
		
		transform.localRotation = Quaternion.Euler(lerpX, lerpY, baseZRot);
	}
	
	public void XOnMouseDown()
	{
		clicked = true;
		clickPoint = MechanicalGUIManager.instance.lastTouchPoint;
	}
}

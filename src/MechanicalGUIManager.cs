/*
 * Once per frame, after updates, casts a ray from the camera through the current pointer position
 * against the chosen layers. It turns what the ray hits into enter, exit, down and up messages
 * sent to the hit rigidbody. The last pointer position is kept in lastTouchPoint, which other
 * scripts read. The static instance property finds the scene's manager on first use.
 */
using UnityEngine;

public class MechanicalGUIManager : MonoBehaviour {
	
	public static MechanicalGUIManager _instance;
	
	public Camera useCamera;
	
	public LayerMask mechanicalGUIMask;
	
	internal Rigidbody targetRigidbody;
	
	internal Vector2 lastTouchPoint;
	
	// Use this for initialization
	void Start () {
		
		if ( !useCamera ) useCamera = Camera.main;
		
	}
	
	public static MechanicalGUIManager instance {
		get {
			if ( !_instance ) {
				_instance = FindObjectOfType(typeof(MechanicalGUIManager)) as MechanicalGUIManager;
			}
			
			return _instance;
		}
	}
	
	// Update is called once per frame
	void LateUpdate () {
		
		if ( !useCamera ) useCamera = Camera.main;
			
		if ( !useCamera ) return;
			
		if ( XInput.inputType == XInput.InputType.MOUSE )
		{
			lastTouchPoint = Input.mousePosition;
		}
		else if ( Input.touchCount > 0 )
		{
			lastTouchPoint = Input.touches[0].position;
		}
		
		RaycastHit hit;
		Ray ray = useCamera.ScreenPointToRay(new Vector3(lastTouchPoint.x, lastTouchPoint.y, 0.0f));
		Debug.DrawRay(ray.origin, ray.direction * 5);
		
		Rigidbody lastRigidbody = targetRigidbody;
		
		// Only hits within 10 units on mechanicalGUIMask count.
		if ( Physics.Raycast(ray, out hit, 10, mechanicalGUIMask) )
		{
			targetRigidbody = hit.collider.attachedRigidbody;
			
			if ( !targetRigidbody ) targetRigidbody = hit.collider.rigidbody;
			
			// Exit is sent to the old target before enter is sent to the new one. If the hit
			// collider has no rigidbody, the target stays null, so only the exit is sent.
			if ( targetRigidbody != lastRigidbody )
			{
				if ( lastRigidbody ) 
				{
					lastRigidbody.SendMessage("XOnMouseExit", SendMessageOptions.DontRequireReceiver);
				}
				if ( targetRigidbody )
				{
					targetRigidbody.SendMessage("XOnMouseEnter", SendMessageOptions.DontRequireReceiver);
				}
			}
			
			if (targetRigidbody)
			{
				if ( XInput.GetMouseButtonDown(0) )
				{
					targetRigidbody.SendMessage("XOnMouseDown", SendMessageOptions.DontRequireReceiver);
				}
				
				if ( XInput.GetMouseButtonUp(0) )
				{
					targetRigidbody.SendMessage("XOnMouseUp", SendMessageOptions.DontRequireReceiver);
				}
			}
			
		}
		else if ( targetRigidbody )
		{
			// the pointer left the button for empty space
			targetRigidbody.SendMessage("XOnMouseExit", SendMessageOptions.DontRequireReceiver);
			targetRigidbody = null;
		}

	}
}

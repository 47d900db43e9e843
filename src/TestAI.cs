/*
 * Click-driven test harness. OnGUI draws a "shoot" button and a prompt label. On a left click,
 * Update raycasts from the main camera. In SHOOT mode, the hit rigidbody's transform becomes the
 * actor and is sent a "Damage" message with player as its argument.
 */
using UnityEngine;

public class TestAI : MonoBehaviour
{
	enum TestType {
		SHOOT
	}
	
	public Transform player;
	/// <summary>
	/// SHOOT is the only member, so this field already holds SHOOT before the button is pressed.
	/// </summary>
	TestType testType;
	Transform actor;
	NavMeshAgent agent;
	
	void Awake () {
		useGUILayout = false;
	}
	
	void OnGUI () {
		Rect r = new Rect (0, 0, 100, 50);
		if (GUI.Button (r, "shoot")) {
			testType = TestType.SHOOT;
			// Clearing actor switches the label below back to the "Chose actor" prompt.
			actor = null;
		}
		r.y += 50;
		
		
		if (!actor) {
			GUI.Label (r, "Chose actor");
		} else {
			GUI.Label (r, "Chose target");
		}
	}
	
	void Update () {
		if (Input.GetMouseButtonDown (0)) {
			Ray ray = Camera.main.ScreenPointToRay (Input.mousePosition);
			RaycastHit hit;
			if (Physics.Raycast (ray.origin, ray.direction, out hit)) {
				Transform target = null;
				// Clicks on colliders without an attached rigidbody do nothing.
				if (hit.collider.attachedRigidbody) {
					target = hit.collider.attachedRigidbody.transform;
					switch (testType) {
						case TestType.SHOOT: 	actor = target; 
												// DontRequireReceiver avoids an error when the hit
												// object has no Damage method.
												actor.SendMessage ("Damage", player, SendMessageOptions.DontRequireReceiver);
												break;                 	
					}
				} else {
					
				}
			}
		}
	}
}

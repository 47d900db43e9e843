/*
 * Draws a magenta label over every non-kinematic rigidbody in the scene on each GUI pass, showing
 * whether it sleeps and its linear and angular speeds.
 */
using UnityEngine;

public class PhysicsDebug : MonoBehaviour {
	void OnGUI() {
		GUI.color = Color.magenta;
		Rigidbody[] rigidbodies = FindObjectsOfType(typeof(Rigidbody)) as Rigidbody[];
		foreach (Rigidbody r in rigidbodies) {
			if (r.isKinematic)
				continue;
			Rect rect = Tools.WorldToGUIRect (r.transform.position, 150, 20);
			GUI.Label (rect, r.IsSleeping ().ToString () + " " + r.velocity.magnitude.ToString () + " " + r.angularVelocity.magnitude.ToString ());
		}
	}
}

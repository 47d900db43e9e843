/*
 * Runs a pooled Shuriken particle effect on a timed life cycle, handing the object to
 * RecycleManager after destroyIn seconds and dropping collisionPlane onto the GROUND layer found
 * by a straight-down raycast. Recycling detaches it, stops and deactivates child particle systems
 * and parks it 1000 units below the origin; revival reverses that, re-snaps the plane and re-arms
 * the timer.
 */
using UnityEngine;

public class ParticleControllerShuriken : MonoBehaviour {
	public Transform collisionPlane;
	public float destroyIn = 3f;

	// Use this for initialization
	void Start () {
		if(destroyIn > 0f) {
			Invoke("Recycle", destroyIn);
		}
	
		RaycastHit hit;
		if (collisionPlane && Physics.Raycast (transform.position, -Vector3.up, out hit, Mathf.Infinity, 1 << LayerMask.NameToLayer ("GROUND")) ) {
			collisionPlane.position = hit.point;
		}
	}

	void OnExploding() {
		transform.parent = null;
		// Negative destroyIn is clamped to zero, so exploding always schedules recycling, unlike
		// Start and revival.
		Invoke ("Recycle", Mathf.Max (0f, destroyIn));
	}

	public void OnRecycling() {
		transform.parent = null;
		foreach (ParticleSystem s in GetComponentsInChildren<ParticleSystem>()) {
			s.enableEmission = false;
			s.gameObject.SetActive (false);
		}
		transform.position = Vector3.up * -1000f;
	}

	void OnReviveRecycled() {
		// Passing true includes inactive children, which OnRecycling switched off.
		foreach (ParticleSystem s in GetComponentsInChildren<ParticleSystem>(true)) {
			s.enableEmission = true;
			s.gameObject.SetActive (true);
		}
	
		RaycastHit hit;
		if (collisionPlane && Physics.Raycast (transform.position, -Vector3.up, out hit, Mathf.Infinity, 1 << LayerMask.NameToLayer ("GROUND")) ) {
			collisionPlane.position = hit.point;
		}

		if(destroyIn > 0f) {
			Invoke("Recycle", destroyIn);
		}
	}

	void Recycle() {
		RecycleManager.instance.Recycle (gameObject);
	}
}

/*
 * Forwards trigger entries and exits to point, adding or removing the PickupCollector found on the
 * collider's attached rigidbody, or else on its own rigidbody. Colliders with neither are ignored.
 */
using UnityEngine;

public class PickupCollectionPointTrigger : MonoBehaviour {
	public PickupCollectionPoint point;
	public void OnTriggerEnter(Collider col) {
		Rigidbody r = col.attachedRigidbody;
		if (!r) r = col.rigidbody;
		if (r) {
			PickupCollector collector = r.GetComponent<PickupCollector>();
			if (collector != null) {
				point.AddCollector(collector);
			}
		}
	}

	public void OnTriggerExit(Collider col) {
		Rigidbody r = col.attachedRigidbody;
		if (!r) r = col.rigidbody;
		if (r) {
			PickupCollector collector = r.GetComponent<PickupCollector>();
			if (collector != null) {
				point.RemoveCollector(collector);
			}
		}
	}
}

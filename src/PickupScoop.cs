/*
 * On the master, a trigger scoop moves non-seed pickups that are not shuttle components into the
 * owning PickupCollector's fruit store and consumes them. When the store is full, the pickup
 * jitters instead.
 */
using UnityEngine;

public class PickupScoop : MonoBehaviour {
	private PickupCollector pickups;
	
	private int pickupLayer;
	private int seedLayer;
	
	private bool activated = true;
	
	void Start() {
		// Requires the collider to sit on a rigidbody that carries a PickupCollector.
		pickups = collider.attachedRigidbody.GetComponent<PickupCollector>();
		gameObject.layer = 0;
		pickupLayer = LayerMask.NameToLayer("PICKUP");
		seedLayer = LayerMask.NameToLayer("SEED");
	}
	
	void Update() {
		if(!activated && !pickups.isFruitStoreFull) {
			collider.enabled = true;
			activated = true;
		}
	}
	
	public void OnTriggerEnter(Collider coll) {
		if (!NetworkManager.isMaster)
			return;
		GameObject go = null;
		if (coll.attachedRigidbody) {
			go = coll.attachedRigidbody.gameObject;
			if (go.layer == pickupLayer || go.layer == seedLayer) {
				Pickup s = go.GetComponent<Pickup> ();
				if(s && !s.isSeed && s.pickupType != Pickup.PickupType.SHUTTLECOMPONENT) {
					if(!pickups.isFruitStoreFull) {
						pickups.AddFruit(s);
						s.Consume();
						activated = false;
						// The scoop stays off until Update sees room in the store again.
						collider.enabled = false;
					} else {
						s.Jitter();
					}
				}
				
			}
		}
	}
}

/*
 * Forwards trigger entries of colliders that have rigidbodies to the Portal on this collider's
 * attached rigidbody.
 */
using UnityEngine;

public class PortalTrigger : MonoBehaviour {

    private Portal portal;

	// Use this for initialization
	void Start() {
        portal = collider.attachedRigidbody.GetComponent<Portal>();
	}

    public void OnTriggerEnter(Collider coll) {

        if (coll.attachedRigidbody) portal.TriggerHit(coll.attachedRigidbody.transform);

    }

}

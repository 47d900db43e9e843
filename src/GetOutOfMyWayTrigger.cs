/*
 * On the master only, anything with a rigidbody entering this trigger makes the owning AISoldier
 * try an attack of opportunity, as long as its weapon is not already attacking and can attack.
 */
using UnityEngine;

public class GetOutOfMyWayTrigger : MonoBehaviour {
    private AISoldier _ai;

	void Start () {
		gameObject.layer = LayerMask.NameToLayer("Default");
		collider.isTrigger = true;
	}


    internal AISoldier ai
    {
        get
        {
            // The AISoldier is found through the attached rigidbody, so it must be on that
            // rigidbody's object; a miss logs an error and is retried on the next access.
            if (!_ai && collider && collider.attachedRigidbody)
            {
                _ai = collider.attachedRigidbody.GetComponent<AISoldier>();
                if (!_ai)
                    Debug.LogError(Utils.GetFullPath(transform) + " is not inside an AISoldier, or there's a rigidbody between it and the AISoldier.");
            }
            return _ai;
        }
        set { _ai = value; }
    }


    public void OnTriggerEnter(Collider coll)
    {
        if (NetworkManager.isMaster)
        {
            Rigidbody rb = coll.rigidbody;
            if (!rb)
                rb = coll.attachedRigidbody;
            if (coll && rb && ai && !ai.weapon.isAttacking && ai.weapon.CanAttack())
            {
                ai.AttackOfOpportunity(coll);
            }
        }		
	}
}

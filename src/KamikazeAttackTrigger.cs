/*
 * Relays solid colliders entering this trigger to the attack.
 */
using UnityEngine;

public class KamikazeAttackTrigger : MonoBehaviour {
	public KamikazeAttack attack;
	
	public void OnTriggerEnter(Collider coll)
	{
		// Other trigger volumes are ignored.
		if (coll.isTrigger)
			return;
		attack.TriggerMe(coll);
	}
}

/*
 * Relays a target to every listed AISoldier, which attacks the given collider when one is passed
 * and otherwise walks to the position.
 */
using UnityEngine;

public class MonsterController : MonoBehaviour {
	public AISoldier[] minions;
	
	void Awake () {
		for (int i = 0; i<minions.Length; i++){
			// unparent to facilitate recycle manager.
			if (minions[i].transform.parent == transform) minions[i].transform.parent = null;
		}
	}
	
	public void Target (Vector3 position, Collider col) {
		foreach (AISoldier minion in minions){
			if (col) minion.CommandAttack(col);
			else minion.GotoPosition(position);
		}
	}
}

/*
 * Sends a Damage message to a target, with this component as the argument.
 */
using UnityEngine;

public class Shooter : MonoBehaviour {
	
	private void Shoot(Transform target) {
		target.SendMessage("Damage", this);
	}
	
}

/*
 * Switches the legacy particle emitters in this object's children off or on as it explodes, is
 * recycled or is revived; exploding also unparents them.
 */
using UnityEngine;

public class ParticleControllerLegacy : MonoBehaviour {
	void OnExploding() {
		foreach (ParticleEmitter e in GetComponentsInChildren<ParticleEmitter>()) {
			e.transform.parent = null;
			e.emit = false;
		}
	}

	void OnRecycling() {
		foreach (ParticleEmitter e in GetComponentsInChildren<ParticleEmitter>()) {
			e.emit = false;
		}
	}

	void OnReviveRecycled() {
		foreach (ParticleEmitter e in GetComponentsInChildren<ParticleEmitter>()) {
			e.emit = true;
		}
	}
}

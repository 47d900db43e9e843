/*
 * Turns emission of child legacy particle emitters off or on in answer to explode, recycle and
 * revive messages.
 */
using UnityEngine;

public class LegacyParticleController : MonoBehaviour {

	void OnExploding () {
		ParticleEmitter[] emitters = GetComponentsInChildren<ParticleEmitter>();
		foreach (ParticleEmitter emitter in emitters) {
			// Unparented emitters are no longer children, so later recycle and revive calls leave
			// them alone.
			emitter.transform.parent = null;
			emitter.emit = false;
		}
	}

	void OnRecycling () {
		ParticleEmitter[] emitters = GetComponentsInChildren<ParticleEmitter>();
		foreach (ParticleEmitter emitter in emitters) {
			emitter.emit = false;
		}
	}
	
	void OnReviveRecycled () {
		ParticleEmitter[] emitters = GetComponentsInChildren<ParticleEmitter>();
		foreach (ParticleEmitter emitter in emitters) {
			emitter.emit = true;
		}
	}
}

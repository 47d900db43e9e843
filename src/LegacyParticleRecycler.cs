/*
 * Runs a pooled legacy particle effect: Start takes over its animators' autodestruct, and Update
 * hands the object to RecycleManager once each such emitter has waited its minEnergy and emptied;
 * recycle and revive messages stop or restart emitters and sounds.
 */
using UnityEngine;
using System.Collections.Generic;

public class LegacyParticleRecycler : MonoBehaviour {
	
	ParticleAnimator autoDestructor;
	ParticleEmitter emitter;
	float startTime;
	
	/// <summary>
	/// Each emitter whose animator had autodestruct, mapped to the seconds to wait before it may be
	/// treated as finished.
	/// </summary>
	IDictionary<ParticleEmitter, float> autoDestructors = new Dictionary<ParticleEmitter, float>();
	ParticleEmitter[] emitters;
	AudioSource[] sounds;
	
	bool activated;
	
	void Start () {
		emitters = GetComponentsInChildren<ParticleEmitter>();
		sounds = GetComponentsInChildren<AudioSource>();
		startTime = NetworkManager.time;
		activated = true;
		
		ParticleAnimator[] animators = GetComponentsInChildren<ParticleAnimator>();
		foreach (ParticleAnimator animator in animators) {
			if (animator.autodestruct) {
				// Turning autodestruct off leaves the pool, not Unity, to end the object.
				autoDestructors[animator.particleEmitter] = animator.particleEmitter.minEnergy;
				animator.autodestruct = false;
			}
		}
	}
	
	void Update () {
		// With no auto-destructing emitters the object never recycles itself.
		if (activated && autoDestructors.Count > 0) {
			bool all = true;
			foreach (KeyValuePair<ParticleEmitter, float> pair in autoDestructors) {
				float t = pair.Value;
				ParticleEmitter em = pair.Key;
				// With minEnergy 2, an emitter counts as done only after 2 seconds and once it is
				// off or has no particles; otherwise all stays false.
				if (NetworkManager.time - startTime > t) {
					if (em.emit) {
						if (em.particleCount == 0) {
							em.emit = false;
						} else {
							all = false;
						}
					}
				} else {
					all = false;
				}
			}
			if (all) {
				// Cleared first so Recycle is requested once until the next revive.
				activated = false;
				Recycle ();
			}
		}
	}
	
	void OnRecycling() {
		foreach (ParticleEmitter emitter in emitters) {
			emitter.emit = false;
		}
		foreach (AudioSource source in sounds) {
			if (source) {
				source.Stop ();
				source.enabled = false;
			}
		}
	}
	
	
	void OnReviveRecycled () {
		foreach (ParticleEmitter emitter in emitters) {
			// Old particles are cleared and startTime is reset below, restarting each emitter's
			// wait.
			emitter.ClearParticles ();
			emitter.emit = true;
		}
		
		startTime = NetworkManager.time;
		activated = true;
		foreach (AudioSource source in sounds) {
			if (source) {
				source.enabled = true;
				if (source.playOnAwake) {
					source.Play ();
				}
			}
		}
	}
	
	void Recycle () {
		RecycleManager.instance.Recycle (gameObject);
	}
}

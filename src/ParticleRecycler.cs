/*
 * Lets a pooled particle effect fade out: recycling stops emission at once and deactivates the
 * child particle objects only after cleanupTime seconds, so existing particles can finish.
 */
using UnityEngine;
using System.Collections;

public class ParticleRecycler : MonoBehaviour {
	public float cleanupTime = 3f;

	public void OnRecycling() {
		foreach (ParticleSystem s in GetComponentsInChildren<ParticleSystem>()) {
			s.enableEmission = false;
		}
		StartCoroutine (CleanUp ());
	}

	IEnumerator CleanUp() {
		yield return new WaitForSeconds(cleanupTime);
		foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) {
			p.gameObject.SetActive(false); // prevents bug where loop particle systems restart looping if their object gets reparented.
		}
	}

	void OnReviveRecycled() {
		// Cancels a pending CleanUp so an object reused within cleanupTime is not switched off
		// after revival.
		StopAllCoroutines ();
		foreach (ParticleSystem s in GetComponentsInChildren<ParticleSystem>(true)) {
			s.enableEmission = true;
			s.gameObject.SetActive(true);
		}
	}
}

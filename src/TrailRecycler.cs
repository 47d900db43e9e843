/*
 * When recycled while active, waits for the trail's lifetime so it can fade, then deactivates the
 * object; revival cancels that pending deactivation.
 */
using UnityEngine;
using System.Collections;

public class TrailRecycler : MonoBehaviour {
	TrailRenderer trail;
	
	void Start() {
		trail = GetComponent<TrailRenderer>();
	}
	
	void OnRecycling() {
		// StartCoroutine fails on an inactive object, so the wait is skipped then.
		if (gameObject.activeInHierarchy)
			StartCoroutine(DisableTrail());
	}
	
	void OnReviveRecycled() {
		StopAllCoroutines();
		
	}
	
	IEnumerator DisableTrail() {
		yield return new WaitForSeconds(trail.time);
		gameObject.SetActive(false);
	}
}

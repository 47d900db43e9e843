/*
 * Spawner that disables itself on Awake; enabling waits up to 3 random seconds, shatters the
 * glass, plays the break sound and calls Enable, while disabling restores the glass.
 */
using System.Collections;
using UnityEngine;

public class MonsterTube : Spawner {

	public GameObject glass;
	public GameObject brokenGlass;

	// resetup in editor, never activate.
	void Awake () {
		enabled = false;
	}

	void OnDisable () {
		if (glass)  glass.SetActive(true);
		if (brokenGlass) brokenGlass.SetActive(false);
	}

	void OnEnable () {
		StartCoroutine(Break());
	}

	IEnumerator Break () {
		yield return new WaitForSeconds (Random.value*3f);
		glass.SetActive(false);
		brokenGlass.SetActive(true);
		GetComponent<SoundController>().Play("break");
		Enable();
	}
}

/*
 * Animates a highlight that spins and grows while shown and shrinks away after hiding. Show and
 * Hide only set the phase; Update moves showTime up or down, derives scale from it, and disables
 * the renderer once showTime drops below zero.
 */
using UnityEngine;

public class TurretControlHighlight : MonoBehaviour {
	float scale;
	float showTime;
	bool showing = false;

	public Renderer targetRenderer;
	
	float rotateSpeed = 100;
	
	void Awake () {
		targetRenderer.enabled = false;
	}

	void Update () {
		if (showing) {
			showTime += Time.deltaTime;
			
			transform.Rotate(Vector3.up, rotateSpeed * Time.deltaTime);
			
			scale = Mathf.Lerp(0.01f, 1, showTime * 4);
			transform.localScale = Vector3.one * scale;
		} else {
			if (targetRenderer.enabled) {
			showTime -= Time.deltaTime;
			if (showTime < 0) {
				targetRenderer.enabled = false;
			} else {
				transform.Rotate(Vector3.up, rotateSpeed * Time.deltaTime);
				
				scale = Mathf.Lerp(0.01f, 1, showTime * 4);
				transform.localScale = Vector3.one * scale;
			}
			}
		}
	}

	public void Show (Player p) {
		if (showTime < 0) {
			showTime = 0;
		}
		scale = Mathf.Lerp(0.01f, 1, showTime * 4);
		transform.localScale = Vector3.one * scale;
		showing = true;
		targetRenderer.enabled = true;
		targetRenderer.material.SetColor("_TintColor", p.skinColour);
	}

	public void Hide () {
		// Scale is full once showTime reaches 0.25 (0.25 * 4 = 1), so this clamp makes the shrink
		// start from full size and last a quarter second.
		if (showTime > 0.25f) {
			showTime = 0.25f;
		}
		scale = Mathf.Lerp(0.01f, 1, showTime * 4);
		transform.localScale = Vector3.one * scale;
		
		showing = false;
	}
}

/*
 * Draws a sagging line between two transforms with a LineRenderer, rebuilding its points each
 * LateUpdate while enabled and disabling itself when either end is missing. Start fetches the
 * renderer, so Enable relies on Start having run first.
 */
using UnityEngine;

public class CableLine : MonoBehaviour {
	
	public int segments = 8;
	public float arcHeight = -2.0f;
	public float tautLength = -1;
	public float beamTextureChangeSpeed;
	LineRenderer arcBeam;

	public Transform beamEnd;
	public Transform beamStart;

	public void Enable () {
		arcBeam.enabled = true;
		UpdateBeam ();
	}
	
	public void Disable () {
		arcBeam.enabled = false;
	}

	// Use this for initialization
	void Start () {
		arcBeam = GetComponent<LineRenderer>();
		arcBeam.SetVertexCount(segments);
	}
	
	// Update is called once per frame
	void LateUpdate () {
		if (arcBeam.enabled) {
			UpdateBeam ();
		}
	}

	void UpdateBeam () {

		if (!beamEnd || !beamStart) {
			Disable();
			return;
		}


		Vector3 difference = beamEnd.position - beamStart.position;

		float taut = 1;
		if (tautLength > 0) {
			// The sag shrinks as the ends separate, e.g. tautLength 10 and distance 4 give taut
			// 0.6, so arcHeight -2 becomes -1.2; at or beyond tautLength it is zero.
			taut = (tautLength-difference.magnitude)/tautLength;
			if (taut < 0) {
				taut = 0;
			}
		}

		float thisArcHeight = arcHeight * taut;

		for (int i=0;i<segments;i++) {
			float lerp = (1.0f*i) / (segments - 1);
			// Parabola that is zero at both ends and the full height at the midpoint, e.g. lerp 0
			// gives 4*0.25=1, so height ends at 0.
			float height = thisArcHeight*(4f*Mathf.Pow (lerp - 0.5f, 2));
			height = thisArcHeight - height;
			arcBeam.SetPosition(i, beamStart.position + difference*lerp + height * Vector3.up);
		}

		// Scrolls the texture horizontally over time.
		arcBeam.material.mainTextureOffset = new Vector2 (beamTextureChangeSpeed * NetworkManager.time, 0);
	}
}

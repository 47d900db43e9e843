/*
 * Draws a LineRenderer between beamStart and beamEnd as a wobbling arc, with the end points pinned
 * to the transforms.
 */
using UnityEngine;

public class CableWobble : MonoBehaviour {
	
	public int segments = 8;
	public float amplitude = -2.0f;
	public float speed = 2.0f;
	public float density = 3.0f;
	public float beamTextureChangeSpeed;
	float timeOffset = 0;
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
		timeOffset = NetworkManager.time;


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
		
		// The offset direction is horizontal and perpendicular to the span.
		Vector3 up = Vector3.Cross (difference, Vector3.up).normalized;

		
		for (int i=0;i<segments;i++) {
			float lerp = (1.0f*i) / (segments - 1);
			// Distance in segments from the nearer end: with 8 segments, i 0 gives 0 and i 3 gives
			// 3, so the wobble is zero at the ends and largest in the middle.
			float taut = (segments-1)*0.5f - Mathf.Abs(i-(segments-1)*0.5f);
			float height = amplitude*Mathf.Sin (density*lerp + NetworkManager.time * speed + timeOffset)*taut;
			// Adds a fixed bow of amplitude to every inner point.
			height = amplitude*Mathf.Min(taut, 1) - height; // the ends stay on their transforms
			arcBeam.SetPosition(i, beamStart.position + difference*lerp + height * up);
		}
	}
}

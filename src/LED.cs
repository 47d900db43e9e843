/*
 * Each frame recolours the renderer from the material colour captured at Start: full when on,
 * curve-scaled when pulsing, otherwise multiplied by offAlpha.
 */
using UnityEngine;

public class LED : MonoBehaviour {
	
	Color baseColor;
	
	public AnimationCurve flashCurve;
	
	public bool on;
	public bool pulse;
	public float offAlpha = 0.1f;

	// Use this for initialization
	void Start () {
		baseColor = renderer.material.color;
	}
	
	// Update is called once per frame
	void Update () {

		if(on){
			renderer.material.color = baseColor;
		} else if(pulse){
			Color c = baseColor;
			// Uses real time, so pulsing continues even when Time.timeScale is zero.
			float f = flashCurve.Evaluate(Time.realtimeSinceStartup);
			c = f * c;
		   	renderer.material.color = c;
		} else {
			renderer.material.color = baseColor*offAlpha;		
		}
		
	}
}

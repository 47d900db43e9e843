/*
 * Drives a map marker button that shows one of four renderers (normal or complete, each with a
 * survival variant) and animates its scale and alpha on the NetworkManager.time clock. Pulse
 * stores a scale curve, an alpha curve and a start time, and Update re-evaluates them every frame.
 * Once a highlighted button's scale curve has passed its last key, a sine wobble takes over. The
 * renderer picked by SetComplete or SetNormal is the one whose tint alpha is animated and whose
 * visibility decides whether the button turns to face the main camera.
 */
using UnityEngine;

public class MapButton : MechanicalButton
{
	public Renderer foreground;
	public Renderer complete;

	Vector3 baseScale;

	public bool highlighted = false;
	public bool survival = false;
	public Color normal;
	public Color highlight;

	Renderer currentRenderer;

	AnimationCurve pulseCurve;
	AnimationCurve alphaCurve;
	float startPulseTime;

	Camera cam;

	public Renderer survivalForeground;
	public Renderer survivalComplete;

	void Awake()
	{
		if ( Application.isPlaying )
		{
			// A zero alpha is taken to mean no normal colour was set, so the material's current
			// tint is used instead.
			if (normal.a == 0.0f)
			{
				normal = foreground.renderer.material.GetColor("_TintColor");
			}

			// Every scale change multiplies this captured scale, so a localScale set elsewhere is
			// overwritten on the next Update.
			baseScale = transform.localScale;
			
			currentRenderer = foreground;
		}
	}
	
	public void SetComplete()
	{
		// Only one of the four renderers stays enabled, and it becomes currentRenderer for the
		// alpha and visibility checks.
		if (survival)
		{
			currentRenderer = survivalComplete;
			survivalComplete.enabled = true;
			survivalForeground.enabled = false;
			complete.enabled = false;
			foreground.enabled = false;
		}
		else
		{
			survivalComplete.enabled = false;
			survivalForeground.enabled = false;
			
			currentRenderer = complete;
			complete.enabled = true;
			foreground.enabled = false;
		}
	}
	
	public void SetNormal()
	{
		if (survival)
		{
			survivalComplete.enabled = false;
			currentRenderer = survivalForeground;
			survivalForeground.enabled = true;
			complete.enabled = false;
			foreground.enabled = false;
		}
		else
		{
			survivalComplete.enabled = false;
			survivalForeground.enabled = false;
			complete.enabled = false;
			currentRenderer = foreground;
			foreground.enabled = true;
		}

	}
	
	public void Pulse(AnimationCurve curve, AnimationCurve acurve, float offset)
	{
		pulseCurve = curve;
		alphaCurve = acurve;
		// A positive offset delays the pulse, so both curves are first evaluated at negative
		// times.
		startPulseTime = NetworkManager.time + offset;
		SetScaleFromCurve();
		SetAlphaFromCurve();
	}
	
	void SetScaleFromCurve()
	{
		float curveScale = pulseCurve.Evaluate(NetworkManager.time - startPulseTime);
		
		// The wobble's phase counts from the curve's last key. Example: 0.5 s past it, scale is 1
		// + 0.25·sin(1.5) ≈ 1.25.
		if (highlighted && (NetworkManager.time - startPulseTime) > pulseCurve.keys[pulseCurve.length - 1].time && highlighted)
		{
			float offset = NetworkManager.time - (startPulseTime + pulseCurve.keys[pulseCurve.length - 1].time);
			curveScale = 1.0f + 0.25f * Mathf.Sin(offset*3);
		}
		
		transform.localScale = curveScale * baseScale;
				
		
	}
	
	void SetAlphaFromCurve()
	{
		Color c = currentRenderer.material.GetColor("_TintColor");
		c.a = alphaCurve.Evaluate(NetworkManager.time - startPulseTime);
		currentRenderer.material.SetColor("_TintColor", c);
	}
	
	public void Update()
	{
	
		if (pulseCurve != null)
		{
			SetScaleFromCurve();
		}
		else if (highlighted)
		{
			// The scale swings between 0.75 and 1.25 of base, with a period of about 2.1 s.
			transform.localScale = (1.0f + 0.25f * Mathf.Sin(NetworkManager.time*3)) * baseScale;
		}
		else
		{
			transform.localScale = baseScale;
		}
		
		if (alphaCurve != null)
		{
			SetAlphaFromCurve();
		}
	
		// The main camera is looked up once and cached, and the button only turns to face it while
		// it is visible.
		if (currentRenderer.isVisible)
		{
			if (!cam)
			{
				cam = Camera.main;
			}
			
			transform.LookAt(cam.transform);
		}
	}	
}

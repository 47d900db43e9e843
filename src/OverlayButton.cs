/*
 * A button that turns to face a camera, with an icon that is tinted and swapped between four
 * display states: complete, locked (optionally shown as an unknown shape), expensive and normal.
 * Each Set method chooses the current renderer, which renderers are enabled, and which _TintColor
 * they get. While playing, Update turns the button toward a camera and scales it from an optional
 * pulse curve, but only while the current renderer is visible.
 */
using UnityEngine;

public class OverlayButton : MechanicalButton {
	
	public Renderer background;
	public Renderer foreground;
	public Renderer unknownGeom;
	Renderer currentRenderer;
	
	Vector3 baseScale;
	
	public Color locked;
	public Color expensive;
	public Color normal;
	public Color bg;
	
	public Texture2D icon;
	
	bool _expensive = false;
	bool _unknown = false;
	
	public Camera faceCamera;
	
	Camera cam;
	
	AnimationCurve pulseCurve;
	float startPulseTime;
	
	void Awake()
	{
		// The foreground material's starting tint becomes the normal colour, which SetComplete and
		// SetNormal restore later.
		normal = foreground.renderer.material.GetColor("_TintColor");
		if ( Application.isPlaying )
		{
			foreground.renderer.material.mainTexture = icon;

			// baseScale is only captured in play mode. SetScaleFromCurve scales from it, and
			// Update returns early outside play mode.
			baseScale = transform.localScale;
		}
		
		if ( unknownGeom ) unknownGeom.enabled = false;
		currentRenderer = foreground;
		
		if ( !cam )
		{
			cam = faceCamera;
			
			if ( !cam )
			{
				cam = Camera.main;
			}
		}
		
		if ( cam )
		{
			transform.LookAt(cam.transform);
		}
		
		if ( background )
		{
			background.material.SetColor("_TintColor", bg);
		}
	}
	
	public void SetComplete() 
	{
		// SetComplete and SetLocked clear any running pulse, while SetExpensive and SetNormal
		// leave it running.
		pulseCurve = null;
		_unknown = false;
		_expensive = false;
		
		currentRenderer = foreground;
		
		foreground.enabled = true;
		if ( background ) background.enabled = false;
		if ( unknownGeom ) unknownGeom.enabled = false;

		foreground.renderer.material.SetColor("_TintColor", normal);

	}
	
	public void SetLocked(bool unknown) 
	{
		pulseCurve = null;
		_unknown = unknown;
		_expensive = false;
		
		if ( background ) background.enabled = false;
		
		if ( unknown && unknownGeom ) 
		{ 
			if ( background ) background.enabled = false;
			currentRenderer = unknownGeom;

			unknownGeom.enabled = true;
			unknownGeom.material.SetColor("_TintColor", locked);
			foreground.enabled = false;
		}
		else
		{
			currentRenderer = foreground;

			foreground.enabled = true;
			if ( unknownGeom ) unknownGeom.enabled = false;
			foreground.material.SetColor("_TintColor", locked);
		}
		
		
		if ( background )
		{
			background.material.SetColor("_TintColor", bg);
		}
	}
	
	public void SetExpensive() 
	{
		_unknown = false;
		_expensive = true;
		
		currentRenderer = foreground;

		foreground.enabled = true;
		if ( background ) background.enabled = true;
		if ( unknownGeom ) unknownGeom.enabled = false;
		
		foreground.material.SetColor("_TintColor", expensive);
		if ( background )
		{
			background.material.SetColor("_TintColor", expensive);
		}
		
	}
	
	public void SetNormal() 
	{
		_unknown = false;
		_expensive = false;

		currentRenderer = foreground;

		foreground.enabled = true;
		if ( background ) background.enabled = true;
		if ( unknownGeom ) unknownGeom.enabled = false;

		foreground.material.SetColor("_TintColor", normal);
		if ( background )
		{
			background.material.SetColor("_TintColor", bg);
		}

	}
	
	public bool IsExpensive() 
	{
		return _expensive;
	}
	
	public bool IsUnknown() 
	{
		return _unknown;
	}
	
	public void SetBackgroundColor(Color c)
	{
		// This only stores the colour. It reaches the background material at the next SetLocked or
		// SetNormal call.
		bg = c;
	}
	
	public void SetIcon(Texture2D icon)
	{
		this.icon = icon;
		foreground.renderer.material.mainTexture = icon;
	}
	
	public void Update() 
	{
		if ( !Application.isPlaying ) return;
		
		SetScaleFromCurve();
		
		if ( currentRenderer.isVisible ) 
		{
			if ( !cam )
			{
				cam = faceCamera;
				if ( !cam )
				{
					cam = Camera.main;
				}
			}

			
			if ( cam ) transform.LookAt(cam.transform);
		}

	}
	
	public void Pulse(AnimationCurve curve)
	{
		pulseCurve = curve;
		startPulseTime = Time.realtimeSinceStartup;
		SetScaleFromCurve();
	}
	
	void SetScaleFromCurve()
	{
		if ( currentRenderer && currentRenderer.isVisible )
		{
			if (pulseCurve != null)
			{

				// The time since Pulse was called selects the curve value. For example, a value of
				// 1.2 at 0.1 seconds turns a base scale of (1,1,1) into (1.2,1.2,1.2). Real time
				// is used, so the pulse ignores Time.timeScale.
				float curveScale = pulseCurve.Evaluate(Time.realtimeSinceStartup - startPulseTime);
				
				transform.localScale = curveScale * baseScale;
			}
			else
			{
				transform.localScale = baseScale;
			}
		}
		
	}

}

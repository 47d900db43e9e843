/*
 * Sets a shop item button to one of four looks: purchased, locked (optionally shown as unknown),
 * expensive or normal. Each look is made by enabling or disabling the optional geometry renderers
 * and recolouring the foreground tint and the name and cost text. Each state method resets the
 * _expensive and _unknown flags that IsExpensive and IsUnknown report. Only the expensive look
 * animates: Pulse stores a curve, and Update rescales expensiveGeom from it on unscaled real time.
 * SetIcon and SetBackgroundColor only store values, so they take effect on a later Awake or state
 * call.
 */
using UnityEngine;

public class PurchaseButton : MechanicalButton {
	
	public Renderer background;
	public Renderer foreground;
	public Renderer unknownGeom;
	public Renderer expensiveGeom;
	public Renderer purchasedGeom;
	public Renderer lockedGeom;
	
	public TextMesh nameMesh;
	public TextMesh costMesh;
	Renderer currentRenderer;
	
	Vector3 baseScale;
	
	public Color locked;
	public Color expensiveColour;
	public Color unknownColour;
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
		// This runs before the play-mode check, so the inspector's normal colour is always
		// replaced by the material tint.
		normal = foreground.renderer.material.GetColor("_TintColor");
		if ( Application.isPlaying )
		{
			foreground.renderer.material.mainTexture = icon;
			// Pulse scales expensiveGeom relative to this captured scale.
			if ( expensiveGeom ) baseScale = expensiveGeom.transform.localScale;
		}
		
		if ( unknownGeom ) unknownGeom.enabled = false;
		currentRenderer = foreground;
		
		if ( background )
		{
			background.material.SetColor("_TintColor", bg);
		}
	}
	
	public void SetPurchased() 
	{
		// Clearing the curve makes a later expensive look show expensiveGeom at its base scale
		// until Pulse is called again.
		pulseCurve = null;
		_unknown = false;
		_expensive = false;
		
		currentRenderer = foreground;
		
		foreground.enabled = true;
		if ( background ) background.enabled = false;
		if ( unknownGeom ) unknownGeom.enabled = false;
		if ( expensiveGeom ) expensiveGeom.enabled = false;
		if ( purchasedGeom ) purchasedGeom.enabled = true;
		if ( lockedGeom ) lockedGeom.enabled = false;
		if ( costMesh ) costMesh.renderer.enabled = false;
		// The name of a purchased item is drawn in the locked colour, and its cost text is hidden.
		if ( nameMesh ) nameMesh.renderer.material.color = locked;

		foreground.renderer.material.SetColor("_TintColor", normal);

	}
	
	public void SetLocked(bool unknown) 
	{
		pulseCurve = null;
		_unknown = unknown;
		_expensive = false;
		
		if ( background ) background.enabled = false;
		
		// The unknown look needs unknownGeom. Without it the locked look is shown, but _unknown
		// still reports true.
		if ( unknown && unknownGeom ) 
		{ 
			if ( background ) background.enabled = false;
			unknownGeom.enabled = true;
			if ( lockedGeom ) lockedGeom.enabled = false;
			foreground.material.SetColor("_TintColor", unknownColour);
			
			if ( costMesh ) costMesh.renderer.material.color = unknownColour;
			if ( nameMesh ) nameMesh.renderer.material.color = unknownColour;
		}
		else
		{
			
			currentRenderer = foreground;

			foreground.enabled = true;
			if ( unknownGeom ) unknownGeom.enabled = false;
			if ( lockedGeom ) lockedGeom.enabled = true;
			foreground.material.SetColor("_TintColor", locked);
			
			if ( costMesh ) costMesh.renderer.material.color = locked;
			if ( nameMesh ) nameMesh.renderer.material.color = locked;
		}
		
		if ( purchasedGeom ) purchasedGeom.enabled = false;
		if ( expensiveGeom ) expensiveGeom.enabled = false;
		
		if ( background )
		{
			background.material.SetColor("_TintColor", bg);
		}
		
		// Both locked variants keep the cost text visible.
		if ( costMesh ) costMesh.renderer.enabled = true;
	}
	
	public void SetExpensive() 
	{
		_unknown = false;
		_expensive = true;
		
		currentRenderer = foreground;

		foreground.enabled = true;
		if ( background ) background.enabled = false;
		if ( unknownGeom ) unknownGeom.enabled = false;
		if ( expensiveGeom ) expensiveGeom.enabled = true;
		if ( purchasedGeom ) purchasedGeom.enabled = false;
		if ( lockedGeom ) lockedGeom.enabled = false;
		
		// The foreground takes the locked tint, while the text uses expensiveColour.
		foreground.material.SetColor("_TintColor", locked);
		
		if ( costMesh ) costMesh.renderer.material.color = expensiveColour;
		if ( nameMesh ) nameMesh.renderer.material.color = expensiveColour;
		
		if ( costMesh ) costMesh.renderer.enabled = true;
	}
	
	public void SetNormal() 
	{
		_unknown = false;
		_expensive = false;

		currentRenderer = foreground;

		foreground.enabled = true;
		if ( background ) background.enabled = false;
		if ( unknownGeom ) unknownGeom.enabled = false;
		if ( expensiveGeom ) expensiveGeom.enabled = false;
		if ( purchasedGeom ) purchasedGeom.enabled = false;
		if ( lockedGeom ) lockedGeom.enabled = false;

		foreground.material.SetColor("_TintColor", normal);
		if ( background )
		{
			background.material.SetColor("_TintColor", bg);
		}
		
		if ( costMesh ) costMesh.renderer.material.color = normal;
		if ( nameMesh ) nameMesh.renderer.material.color = normal;
		
		if ( costMesh ) costMesh.renderer.enabled = true;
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
		// The colour only reaches the background material on the next SetLocked or SetNormal call.
		bg = c;
	}
	
	public void SetIcon(Texture2D icon)
	{
		// The icon is applied to the foreground texture only in Awake.
		this.icon = icon;
	}
	
	public void Update() 
	{
		if ( !Application.isPlaying ) return;
		
		SetScaleFromCurve();
	}
	
	public void Pulse(AnimationCurve curve)
	{
		pulseCurve = curve;
		// Time.realtimeSinceStartup is not affected by Time.timeScale, so the pulse keeps running
		// while game time is paused.
		startPulseTime = Time.realtimeSinceStartup;
		SetScaleFromCurve();
	}
	
	void SetScaleFromCurve()
	{
		// The scale is only written while the button is visible and in the expensive state.
		// Example: a curve value of 1.2 makes expensiveGeom 1.2 × baseScale.
		if ( currentRenderer && currentRenderer.isVisible && expensiveGeom && _expensive )
		{
			if (pulseCurve != null)
			{

				float curveScale = pulseCurve.Evaluate(Time.realtimeSinceStartup - startPulseTime);
				
				expensiveGeom.transform.localScale = curveScale * baseScale;
			}
			else
			{
				expensiveGeom.transform.localScale = baseScale;
			}
		}
		
	}

}

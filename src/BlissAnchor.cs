/*
 * Shows a ground-hugging disc for a Booster's area: Enable grows it from zero to the booster's
 * range over the "on" animation length, Disable shrinks it over the "off" animation, and Update
 * rescales it each frame from NetworkManager.time. The tint tells negative boost amounts from the
 * rest.
 */
using UnityEngine;

public class BlissAnchor : MonoBehaviour
{
	public Booster booster;
	public Color badBlissColour, goodBlissColour;
	public Renderer effect;
	
	float animationStart;
	float range;
	
	public LayerMask layerGround;
	
	public void MoveToGround()
	{
		// Casting from one unit above finds the ground even when the object already rests on it.
		Ray ray = new Ray(transform.position + Vector3.up, -Vector3.up);
		RaycastHit hit = new RaycastHit();
		if(Physics.Raycast(ray, out hit, 10, layerGround))
		{
			transform.position = hit.point + Vector3.up * 0.02f;
		}
	}
	
	bool animating;
	float animationTime;
	
	public void Enable()
	{
		if(!booster)
			return;
		range = booster.range;
		this.MoveToGround();
		transform.localScale = new Vector3(0f, height, 0);
		gameObject.SetActive(true);
		disable = false;
		animation.Play("on");
		animationTime = animation["on"].length;
		animationStart = NetworkManager.time;
		animating = true;
		if(booster.boostAmount < 0)
		{
			effect.material.SetColor("_TintColor", badBlissColour);
		}
		else
		{
			effect.material.SetColor("_TintColor", goodBlissColour);
		}
	}
	
	bool disable;
	
	public void Disable()
	{
		if(this)
		{
			this.MoveToGround();
			transform.localScale = new Vector3(range, height, range);
			gameObject.SetActive(true);
			disable = true;
			animation.Play("off");
			animationTime = animation["off"].length;
			animationStart = NetworkManager.time;
			animating = true;
		}
	}
	
	float height = 0.1f;
	
	public void Awake()
	{
		animation.Stop();
		gameObject.SetActive(false);
	}
	
	public void Update()
	{
		if(animating)
		{
			// t runs 0 to 1 through the animation; Disable reverses it so scale falls from range
			// to 0, e.g. halfway gives range/2.
			float t = (NetworkManager.time - animationStart) / animationTime;
			if(t > 1)
			{
				
				gameObject.SetActive(false);
			}
			if(this.disable)
				t = 1 - t;
			float val = range * t;
			transform.localScale = new Vector3(val, height, val);
		}
	}
}

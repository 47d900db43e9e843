/*
 * A clickable 3D button that keeps an on/off state, shows or hides its renderers and collider,
 * plays sounds and animations when its state changes, and notifies a target object through
 * SendMessage. Pointer events arrive through the XOnMouse methods, which route into ToggleOn and
 * ToggleOff. ForceOn and ForceOff change the state without notifying anyone. The public on field
 * is set to match the private _on flag on every change.
 */
using UnityEngine;

public class MechanicalButton : MonoBehaviour {
	
	private bool _showing = true;
	
	// Let's keep some programmatic access here.
	public bool on = false;
	public Renderer[] geometry;
	public Renderer overEffect;
	public Renderer onEffect;
	public Animation anim;
	public Collider buttonCollider;
	bool _on = false;
	bool _over = false;
	
	public bool allowRepeatClick = false;
	public bool canClickOff = false;
	
	public string onAnimationName = "down";
	public string offAnimationName = "up";
	public string pressAnimationName = "down";
	
	float flickerStartTime;
	
	internal float lastClickTime;
	
	public AudioClip pressSound;
	public AudioClip activateSound;
	public AudioClip deactivateSound;
	
	public string callback;
	public string callbackParameterString;
	
	public GameObject target;
	internal object callbackParameter;
	
	// Use this for initialization
	void Start () {
		mute = true;
		
		// _on is first set to the opposite value so the guard in ForceOn or ForceOff passes. That
		// way the effect, the flag and the animation are applied at least once at startup.
		if ( on ) 
		{
			_on = false;
			ForceOn();
		}
		else 
		{
			_on = true;
			ForceOff();
		}
	
		mute = false;
		
		// The AudioSource is added only after the forced state change. This is fine because mute
		// is true during that call, so no sound code touches audio before the component exists.
		if (pressSound != null || activateSound != null || deactivateSound != null)
		{
			if (audio == null)
			{
				gameObject.AddComponent<AudioSource>();
			}
		}
	}
	
	public void Show() {
		if ( !_showing ) 
		{
			_showing = true;
			buttonCollider.enabled = true;
			
			for ( int i = 0; i < geometry.Length; i++ )
			{
				geometry[i].enabled = true;
			}
			
		}
	}
	
	public void Hide() {
		if ( _showing )
		{
			_showing = false;
			buttonCollider.enabled = false;
			
			for ( int i = 0; i < geometry.Length; i++ ) 
			{
				geometry[i].enabled = false;
			}
		}
	}
	
	bool mute = false;
	
	public void ForceOn() 
	{
		if (!_on)
		{
			if (!mute && activateSound)
			{
				audio.clip = activateSound;
				audio.Play();
			}
			if ( onEffect ) 
			{
				onEffect.enabled = true;
			}
			on = _on = true;
			if ( anim ) 
			{
				anim.Play(onAnimationName);
			}
		}
	}
	
	public void ForceOff() 
	{
		if (_on)
		{
			if (!mute && deactivateSound)
			{
				audio.clip = deactivateSound;
				audio.Play();
			}
			if ( onEffect ) 
			{
				onEffect.enabled = false;
			}
			on = _on = false;
			if ( anim ) 
			{
				anim.Play(offAnimationName);
			}
		}
	}
	
	public void ToggleOn() 
	{
		if ( !_showing ) return;
		lastClickTime = NetworkManager.time;
		
		// With allowRepeatClick set, a button that is already on still replays the press sound,
		// the callback and the animation.
		if ( !_on || allowRepeatClick )
		{
			if (pressSound) 
			{
				audio.clip = pressSound;
				audio.Play();
			}
			if ( onEffect ) 
			{
				onEffect.enabled = true;
			}
			on = _on = true;
			
			if ( target )
			{
				target.SendMessage(callback, this);
			}
			
			if ( anim ) 
			{
				anim.Play(pressAnimationName);
			}
		}
	}
	
	public void ToggleOff() 
	{
		lastClickTime = NetworkManager.time;
		if ( _on ) 
		{
			if ( onEffect ) 
			{
				onEffect.enabled = false;
			}
			on = _on = false;
			if ( target )
			{
				target.SendMessage(callback, this);
			}
			if ( anim ) 
			{
				anim.Play(offAnimationName);
			}
		}
	}
	
	public void XOnMouseEnter() 
	{
		ToggleOver();
	}
	
	public void XOnMouseExit() 
	{
		ToggleOut();
	}
	
	public void XOnMouseDown() 
	{
		// If the button is already on and both allowRepeatClick and canClickOff are set, ToggleOn
		// runs and then ToggleOff. The target then receives two callbacks, and the button ends up
		// off.
		if ( _on ) 
		{
			if ( allowRepeatClick )
			{
				ToggleOn();
			}
			if ( canClickOff ) 
			{
				ToggleOff();
			}
		}
		else 
		{
			ToggleOn();
		}
	}
	
	public void ToggleOver() 
	{
		if ( overEffect && !_over ) 
		{
			_over = true;
			overEffect.enabled = true;
		}
	}
	
	public void ToggleOut() 
	{
		if ( overEffect && _over ) 
		{
			_over = false;
			overEffect.enabled = false;
		}
	}
	

}

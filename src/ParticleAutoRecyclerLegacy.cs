/*
 * Returns a legacy particle effect to the RecycleManager once it has finished, instead of letting
 * its ParticleAnimators destroy it. Start takes over their autodestruct flags, Update recycles
 * when every tracked emitter is done, and the recycle callbacks stop, then restart, emission and
 * sound so the same object can be reused.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ParticleAutoRecyclerLegacy : MonoBehaviour
{	
	IDictionary <ParticleEmitter, float> autoDestructors = new Dictionary<ParticleEmitter, float>();
	ParticleAnimator autoDestructor;
	ParticleEmitter emitter;
		
	float startTime;
	
	private ParticleEmitter[] emitters;
	private AudioSource[] sounds;
	
	bool activated = false;
	
	void Start() 
	{
		emitters = GetComponentsInChildren<ParticleEmitter>();
		sounds = GetComponentsInChildren<AudioSource>();
		startTime = NetworkManager.time;

		activated = true;
		foreach (ParticleAnimator animation in GetComponentsInChildren<ParticleAnimator>())
		{
			if (animation.autodestruct)
			{
				// Keyed by emitter; minEnergy serves as the number of seconds after start before
				// that emitter may be shut off.
				autoDestructors[animation.particleEmitter] = animation.particleEmitter.minEnergy;
				animation.autodestruct = false;
			}
		}
	}

	// Update is called once per frame
	void Update ()
	{
		if (activated && autoDestructors.Count > 0)
		{
			int emitterCount = 0;
			foreach (KeyValuePair<ParticleEmitter, float> keyVal in autoDestructors)
			{
				float energy = keyVal.Value;
				ParticleEmitter emitter = keyVal.Key;
				
				// Example: minEnergy 2 and 2.5 seconds elapsed with no live particles turns
				// emission off; an emitter already off counts as finished.
				if (NetworkManager.time - startTime > energy)
				{
					// shut off emitter
					if (emitter.emit)
					{
						if (emitter.particleCount == 0)
							emitter.emit = false;
						else
							emitterCount++;
					}
				}
				else
					emitterCount++;
			}
			
			if (emitterCount == 0)
			{
				// nothing left to do, begone!
				activated = false;
				Recycle();
			}
		}
	}
	
	void OnExploding ()
	{
		foreach(ParticleEmitter emit in emitters)
		{
			emit.transform.parent = null;
			emit.emit = false;
		}
		if (audio) audio.Stop();
		// move it way way away
		transform.position = Vector3.up * -1000;
	}
	
	void OnRecycling ()
	{
		foreach (ParticleEmitter emit in emitters)
			emit.emit = false;
		
		if(audio)
		{
			audio.Stop();
			audio.enabled = false;
			
		}
	}
	
	void OnReviveRecycled ()
	{
		foreach (ParticleEmitter emit in emitters)
		{
			// Clearing first removes particles left over from the previous use before emission
			// restarts.
			emit.ClearParticles();
			emit.emit = true;
		}
		startTime = NetworkManager.time;
		activated = true;
		
		foreach (AudioSource source in sounds)
		{
			if(source)
			{
				source.enabled = true;
				if (source.playOnAwake)
					source.Play();
			}
		}
	}
	
	void Recycle ()
	{
		RecycleManager.instance.Recycle(gameObject);
	}
}

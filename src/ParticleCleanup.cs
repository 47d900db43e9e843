/*
 * Recycles a ParticleSystem effect after its longest child has finished, and resets and replays
 * the children when the object is revived.
 */
using UnityEngine;

public class ParticleCleanup : MonoBehaviour
{	
	ParticleSystem[] systems;
	
	float lifeTime;
	
	void Start() 
	{
		systems = GetComponentsInChildren<ParticleSystem>();
	
		foreach (ParticleSystem system in systems)
		{
			// Example: duration 2, start lifetime 1.5 and delay 0.5 give 4 seconds; the largest
			// over all children wins.
			float sysLife = system.duration + system.startLifetime + system.startDelay;
			if (sysLife > lifeTime)
				lifeTime = sysLife;
		}
		
		Invoke("Recycle", lifeTime);
	}
	
	void Recycle(){
		RecycleManager.instance.Recycle(gameObject);		
	}

	void OnRecycling () {
		transform.parent = null;
		transform.position = Vector3.up*-1000;		// move way away
		
		foreach (ParticleSystem system in systems) {
			system.enableEmission = false;
			system.gameObject.SetActive(false);
		}
	}
	
	void OnReviveRecycled()
	{
		// Reuses the lifetime measured in Start rather than recomputing it.
		Invoke("Recycle", lifeTime);
		foreach (ParticleSystem system in systems)
		{
			system.enableEmission = true;
			system.gameObject.SetActive(true);
			system.Clear ();
			system.Play();
		}
	}
}

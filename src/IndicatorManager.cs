/*
 * Draws short-lived markers as particles that the code places directly. ShowBlissIndicator queues
 * an entry; Update turns it into one particle at its anchor and then discards it, so a caller must
 * queue it again every frame to keep it visible. Burn decals carry over between frames in a second
 * particle system until NetworkManager.time passes their expiry or their anchor is destroyed.
 * Scorch-mark objects are only tracked so the oldest can be recycled.
 */
using UnityEngine;
using System.Collections.Generic;

public class IndicatorManager : MonoBehaviour {

	public float scaleFudge = 0.2f;
	public static IndicatorManager _instance;
	public static IndicatorManager instance {
		get {
			if(!_instance){
				_instance = FindObjectOfType(typeof(IndicatorManager)) as IndicatorManager;				
			}		
			return _instance;
		}
	}
	ParticleSystem particleSystem;
	public List<Indication> indications = new List<Indication>();
	[System.Serializable]
	public class Indication {
		public Transform anchor;
		public Color color;		
		public float size = 1;
		public Indication(float _size, Transform _anchor, Color _color){
			size = _size;
			anchor = _anchor;
			color = _color;
		}
	}
	[System.Serializable]
	public class BurnDecal {
		public Vector3 position;
		public Quaternion rotation;
		public float expires;
		public Transform anchor;
	}
	
	public Color burnDecalColour;
	public float burnDecalSize;
	
	public ParticleSystem burnParticleSystem;
	public float burnDecalLifetime = 0.2f;
	List<BurnDecal> decals = new List<BurnDecal>();
	
	void Start () {
		particleSystem = GetComponent<ParticleSystem>();
	}
	
	public void ShowBlissIndicator(float size, Transform anchor, Color color){
		indications.Add(new Indication(size, anchor, color));
	}
	
	public void AddBurnDecal(Transform t, Vector3 pos, Quaternion rot){		
		BurnDecal b = new BurnDecal();
		b.position = pos;
		b.rotation = rot;
		b.anchor = t;
		// Expiry uses the network clock: with the default lifetime, a decal added at time 10.0 is
		// dropped by the first Update at or after 10.2.
		b.expires = NetworkManager.time + burnDecalLifetime;
		decals.Add(b);
	}
	
	
	List<GameObject> scorchMarks = new List<GameObject>();
	public void AddScorchMark(GameObject ob){
		scorchMarks.Add(ob);
		// At most 100 marks are kept. Adding the 101st drops the oldest from the list, and that
		// object is recycled only if it still exists and is active.
		if(scorchMarks.Count > 100){
			GameObject g = scorchMarks[0];			
			scorchMarks.RemoveAt(0);
			if(g && g.activeInHierarchy) RecycleManager.instance.Recycle(g);
		}
		
	}
	
	void Update () {
		List<ParticleSystem.Particle> particles = new List<ParticleSystem.Particle>();
		for(int i = 0; i < indications.Count; i++){
			ParticleSystem.Particle p;
			p = new ParticleSystem.Particle();
			if(indications[i].anchor != null){
				p.position = indications[i].anchor.position;
				p.color = indications[i].color;
				// scaleFudge turns caller sizes into particle sizes; a size of 2 with the default
				// 0.2 gives a 0.4 particle.
				p.size = indications[i].size * scaleFudge;
				p.lifetime = 1;
				p.startLifetime = 1;
				particles.Add(p);
			}
		}
		// SetParticles replaces everything the system held, so an indication that was not queued
		// again since the last frame disappears.
		particleSystem.SetParticles(particles.ToArray(), particles.Count);
		indications.Clear();
		
		// Decals
		particles = new List<ParticleSystem.Particle>();
		List<BurnDecal> newdecals = new List<BurnDecal>();
		for(int i = 0; i < decals.Count; i++){
			if(decals[i].anchor != null && decals[i].expires > NetworkManager.time){
				newdecals.Add(decals[i]);
				ParticleSystem.Particle p;
				p = new ParticleSystem.Particle();
				p.position = decals[i].position;
				p.color = burnDecalColour;
				p.size = burnDecalSize;
				p.lifetime = 1;
				p.startLifetime = 1;
				particles.Add(p);
			}
		}
		burnParticleSystem.SetParticles(particles.ToArray(), particles.Count);
		decals = newdecals;
		
	}
}

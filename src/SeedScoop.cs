/*
 * Scoops seeds that touch this trigger into the SeedCollector on the attached rigidbody, and only
 * on the master. After each scoop the trigger is switched off, and Update switches it back on once
 * the store has room, so nothing is scooped while the store is full.
 */
using UnityEngine;

public class SeedScoop : MonoBehaviour {
	
	private SeedCollector seeds;
	
	
	private int seedLayer;
	
	private bool activated = true;
	
	// Use this for initialization
	void Start () {
		seeds = collider.attachedRigidbody.GetComponent<SeedCollector>();
		gameObject.layer = 0;
	
		seedLayer = LayerMask.NameToLayer("SEED");

	}
	
	// Update is called once per frame
	void Update () {
		if(!activated) {
			if(!seeds.isSeedStoreFull) {	
				collider.enabled = true;			
				activated = true;
			}
		}
	}

	
	public void OnTriggerEnter(Collider coll) {

		if(!NetworkManager.isMaster) return;
				
		GameObject go = null;
		if(coll.attachedRigidbody) {
			go = coll.attachedRigidbody.gameObject;
			if(go.layer == seedLayer) {
				
				Pickup s = go.GetComponent<Pickup>();
				
				if(s && s.isSeed) {
					if(!seeds.isSeedStoreFull) {
						
						seeds.AddSeed(s);
						s.Consume();
						activated = false;
						collider.enabled = false;						
					} else {
						// A full store leaves the seed where it is and only jitters it.
						s.Jitter();
					}
					
				}
				
			}
		}
		
	}
}

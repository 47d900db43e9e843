/*
 * Stores one seed per full 100 health read at start, so 250 health gives 2, and spawns all of them
 * at its position when destroyed.
 */
using UnityEngine;

public class SeedStorage : MonoBehaviour {
	
	public int seeds = 0;
	private Object seed;
	
	// Use this for initialization
	void Start () {
		seed = ObjectManager.instance.seedObject;
		seeds = GetComponent<Health>().health /100;
	}
	
	
	private void ReleaseSeed(int seedsToRelease) {
		// spawn seeds
		
		for(int i = 0;i< Mathf.Min(seedsToRelease, seeds);i++) {		
			RecycleManager.instance.InstantiateGameObject(seed as GameObject, transform.position, Quaternion.identity);
		}
		
		seeds -= seedsToRelease;
	}
	
	void OnDestroy() {
		ReleaseSeed(9000);
	}
	
}

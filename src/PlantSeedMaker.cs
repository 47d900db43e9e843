/*
 * A plant that, once mature, builds a boost-scaled harvest timer, grows its mature geometry along
 * a curve, and scatters fruit pickups once the timer passes seedGrowTime. Each frame
 * BehaviourUpdate resets and pauses while the shuttle moves, checks for negative bliss, and
 * returns early on frozen fields. Only the master spawns fruit and mirrors each spawn to other
 * clients by RPC. The tracking list caps live fruit at three, and PickupDestroyed frees slots.
 * UpdateLook picks one of three visual states: frozen, bad bliss or normal.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlantSeedMaker : Plant {
	
	public GameObject matureGeometry;
	public GameObject badBlissGeometry;
	
	private Pickup seed; 				// The seed object
	public bool seedsAvailable;			// are we able to harvest seeds yet?
	private float harvestTimer;
	public float seedDuration = 1f;		// how long it takes before more bliss
	public float seedGrowTime = 20f;	// the amount of time it takes for the plant to produce seeds
	
	public GameObject fruitPrefab;		// for harvested bliss
	
	public int fruitProduced = 1;
	public bool forceSeed;
	public AnimationCurve fruitGrowthCurve = AnimationCurve.Linear(0, 0.2f, 1, 1);
	
	private bool haveShuttle;
	
	private List<GameObject> tracking = new List<GameObject>();
	
	public override void Startup() {
		base.Startup();
		seedsAvailable = false;
		harvestTimer = 0f;
		
		baseMatureScale = matureGeometry.transform.localScale;
		
		haveShuttle = Shuttle.instance ? true : false;
		
		matureGeometry.transform.localScale = baseMatureScale * fruitGrowthCurve.Evaluate(0);
	}
	
	private bool badBliss;
	
	/// <summary>
	/// Negative boost zeroes the harvest timer every frame, but the look change and coroutine stop
	/// happen only on the transition into bad bliss; leaving it refreshes the look once.
	/// </summary>
	private void CheckBliss() {
		if (boostAmount < 0) {
			harvestTimer = 0f;
			if (!badBliss) {
				badBliss = true;
				if (seedsAvailable) {
					seedsAvailable = false;
					StopAllCoroutines();
				}
				UpdateLook();
			} 
		} else if (badBliss) {
			badBliss = false;
			UpdateLook();
		}
	}
		
	private bool frozen;
	public Renderer frozenGeom;
	
	public override void BehaviourUpdate() {
		if (haveShuttle && Shuttle.instance.moving) {
			harvestTimer = 0;
			return;
		}
		CheckBliss();
		if (Level.instance.fieldsFrozen) {
			frozen = true;
			UpdateLook();
			return;	
		}
		
		if (!badBliss && mature && !seedsAvailable) {
			badBliss = false;
			// The timer runs on boosted time, so with boostMultiplier 2 and seedGrowTime 20, seeds
			// arrive after 10 seconds.
			harvestTimer += Time.deltaTime * boostMultiplier;
			if (forceSeed || harvestTimer > seedGrowTime) {
				seedsAvailable = true;
				forceSeed = false;
				UpdateLook();
				// Harvest clears seedsAvailable and the timer again, so the next cycle starts on
				// the following frame.
				Harvest();
				matureGeometry.transform.localScale = baseMatureScale;
			} else {
				float progress = harvestTimer / seedGrowTime;
				matureGeometry.transform.localScale = baseMatureScale * fruitGrowthCurve.Evaluate(progress);
			}
			
		}
	}
	
	public void ScatterFruit(int s) {
		// Removes at most one null entry per call, freeing a slot held by a destroyed fruit.
		tracking.Remove(null);
		if (!NetworkManager.isMaster) {
			return;	
		}
		// Stops once three fruit are tracked, so a request for 5 with two already tracked spawns
		// only one.
		for (int i = 0; i < s && tracking.Count < 3; i++) {
			float r = Random.value * 360 * Mathf.Deg2Rad;
			float x = Mathf.Sin(r);
			float z = Mathf.Cos(r);
			
			// A random horizontal unit direction with an upward part of 2, doubled as a velocity
			// change below.
			Vector3 dir = new Vector3(x, 2, z);
			
			GameObject n = RecycleManager.instance.InstantiateGameObject(fruitPrefab, transform.position + Vector3.up, Quaternion.identity);
			n.rigidbody.isKinematic = false;
			n.rigidbody.useGravity = true;
			n.rigidbody.AddForce(2 * dir, ForceMode.VelocityChange);
			tracking.Add(n);
			
			Pickup ps = n.GetComponent<Pickup>();
			ps.spawnedBy = gameObject;
			
			if (NetworkManager.connected && photonView) {
				photonView.RPC("RPCScatterFruit", PhotonTargets.OthersBuffered, ps.photonView.viewID, dir);	
			}
			
			totalFruitProduced ++;
			AudioSource.PlayClipAtPoint(ObjectManager.instance.dropSeed, transform.position);
			GameEventManager.instance.OnSpawnFruit(ps);
		}
	}
	
	[RPC] public void RPCScatterFruit(PhotonViewID id, Vector3 force) {
		// Clients create the fruit under the master's view ID and launch it in the same direction,
		// so every copy matches.
		GameObject n = RecycleManager.instance.InstantiateGameObject(fruitPrefab, transform.position + Vector3.up, Quaternion.identity, id);
		n.rigidbody.isKinematic = false;
		n.rigidbody.useGravity = true;
		n.rigidbody.AddForce(2 * force, ForceMode.VelocityChange);
		tracking.Add(n);
		Pickup ps = n.GetComponent<Pickup>();
		ps.spawnedBy = gameObject;
		totalFruitProduced ++;
		AudioSource.PlayClipAtPoint(ObjectManager.instance.dropSeed, transform.position);
	}
	
	public void PickupDestroyed(GameObject ob) {
		tracking.Remove(ob);	
	}
	
	private void Harvest() {
		harvestTimer = 0f;
		seedsAvailable = false;
		
		if (badBliss) {
			return;	
		}

		ScatterFruit(fruitProduced);
		
		sound.Play("growing");
		UpdateLook();
	}

	private Vector3 baseMatureScale;
	
	public override void UpdateLook() {
		if (frozen) {
			frozenGeom.enabled = true;
			growing.SetActive(false);
			grownColliders.gameObject.SetActive(false);
			badBlissGeometry.SetActive(false);
			grown.SetActive(false);
			matureGeometry.SetActive(false);	
		} else if (badBliss) {
			frozenGeom.enabled = false;
			growing.SetActive(false);
			grownColliders.gameObject.SetActive(true);
			badBlissGeometry.SetActive(true);
			grown.SetActive(false);
			matureGeometry.SetActive(false);	
		} else {
			base.UpdateLook();
			frozenGeom.enabled = false;
			badBlissGeometry.SetActive(false);
			// The grown model shows only while the plant is mature and still building seeds.
			grown.SetActive(mature && !seedsAvailable);
			matureGeometry.SetActive(mature);
		}
	}
	
	public Transform lockTransform;

	public bool locked {
		get {
			// A lock target that is inactive in the hierarchy counts as unlocked.
			return lockTransform != null && lockTransform.gameObject.activeInHierarchy;
		}
	}
	
	public void Lock(Transform t) {
		lockTransform = t;
	}
	
	public void Unlock() {
		lockTransform = null;		
	}
	
	/// <summary>
	/// Clears lock and seed state before pooling; Startup sets harvestTimer back to zero on revive.
	/// </summary>
	public override void PlantOnRecycling() {
		Unlock();
		seedsAvailable = false;
		harvestTimer = NetworkManager.time;
	}
}

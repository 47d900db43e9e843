/*
 * Sells stored fruit from nearby collectors on the master and shows a collection beam. Awake
 * builds a child sphere trigger whose PickupCollectionPointTrigger registers collectors that enter
 * it. Update then sells from at most one in-range collector per fruitSellDelay, and tracks the
 * resulting PickupGFX objects in collecting to keep lastCollectTime current.
 */
using UnityEngine;
using System.Collections.Generic;

public class PickupCollectionPoint : MonoBehaviour {
	public float fruitSellDelay = 0.5f;
	public float fruitSellReach = 8f;
	float lastFruitSell;
	public Transform antenna;
	public Transform beamOrigin;
	SphereCollider collectionTrigger;
	internal List<PickupGFX> collecting = new List<PickupGFX>();
	internal float lastCollectTime;
	internal HashSet<PickupCollector> collectors = new HashSet<PickupCollector>();
	PhotonView photonView;
	void Awake() {
		photonView = GetComponent<PhotonView>();
		GameObject colTrigGO = new GameObject();
		colTrigGO.transform.parent = transform;
		colTrigGO.transform.position = transform.position;
		colTrigGO.name = "Collection Trigger";
		collectionTrigger = colTrigGO.AddComponent<SphereCollider>();
		collectionTrigger.isTrigger = true;
		// The radius is copied once, so changing fruitSellReach later does not resize the trigger.
		collectionTrigger.radius = fruitSellReach;
		PickupCollectionPointTrigger trigger = colTrigGO.AddComponent<PickupCollectionPointTrigger>();
		trigger.point = this;
	}
	
	public void OnBeamUp(PickupGFX gfx) {
		if (antenna) Shop.instance.CollectionBeam (antenna, Shuttle.instance.fruitCollectionPoint.beamOrigin);
		else Shop.instance.CollectionBeam(beamOrigin);
		// Other peers replay the beam through RPCOnBeamUp.
		if(NetworkManager.isMaster && NetworkManager.connected) {
			photonView.RPC("RPCOnBeamUp", PhotonTargets.Others);
		}
	}
	[RPC]
	void RPCOnBeamUp() {
		if (antenna) Shop.instance.CollectionBeam (antenna, Shuttle.instance.fruitCollectionPoint.beamOrigin);
		else Shop.instance.CollectionBeam(beamOrigin);
	}
	
	void Update() {
		if (NetworkManager.isMaster) {
			// Only one null is dropped per frame, and while any collected effect remains,
			// lastCollectTime keeps following the clock.
			collecting.Remove (null);
			if (collecting.Count > 0) lastCollectTime = NetworkManager.time;
			if (NetworkManager.time - lastFruitSell > fruitSellDelay) {
				foreach (PickupCollector collector in collectors) {
					if (collector && collector.transform) {
						// The distance is rechecked against fruitSellReach, and the loop stops
						// after the first sale, so a 0.5 delay allows at most two sales per
						// second.
						if ((collector.transform.position - transform.position).magnitude <= fruitSellReach) {
							if(CheckSell(collector)) break;
						}
					}
				}
				// Pruning runs after the loop because changing the set while enumerating it
				// throws.
				collectors.Remove(null);
			}
		}
	}

	void LateUpdate() {
		if (antenna) antenna.LookAt (Shuttle.instance.transform.position);
	}

	public bool CheckSell(PickupCollector collector) {
		if (collector && collector.fruitStored > 0) {
			lastFruitSell = NetworkManager.time;
			PickupGFX gfx = collector.SellFruit (this);
			collecting.Add (gfx);
			return true;
		}
		return false;
	}
	
	public void AddCollector(PickupCollector collector) {
		collectors.Add (collector);
	}
	
	public void RemoveCollector(PickupCollector collector) {
		collectors.Remove (collector);
	}
}

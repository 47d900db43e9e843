/*
 * Moves a pickup visual to a target and then settles it there, consumes it, or beams it up for
 * rewards. A Collect overload sets start point, end point, start time and a distance factor;
 * Update then interpolates each frame, optionally with an upward arc, until the flight time ends.
 * Pooled objects are reset on recycling.
 */
using UnityEngine;

public class PickupGFX : Item {
	public Pickup.PickupType type;
	public bool recycleable;
	Transform collecting;
	float collectTime;
	float collectSpeed = 0.5f;
	float distance = 1f;
	
	Vector3 collectStartPoint;
	Vector3 collectEndPoint;
	Quaternion collectEndRotation;
	public bool arc = true;
	internal int giveGold;
	internal PickupCollectionPoint collectionPoint;
	
	bool isCollecting;
	internal bool destroyOnCollect = true;
	
	public bool isSeed {
		get { return type == Pickup.PickupType.SEED; }
	}
	public bool isFruit {
		get { return !isSeed && !isResource; }
	}
	public bool isResource {
		get { return type == Pickup.PickupType.RESOURCE; }
	}
	
	public void Collect(Transform t) {
		isCollecting = true;
		collecting = t;
		collectStartPoint = transform.position;
		collectTime = NetworkManager.time;
		collectEndPoint = t.position;
		if (t) {
			// The flight factor grows with the square root of the distance: 16 units gives 2, so
			// the flight lasts 2 × collectSpeed = 1 second.
			distance = Mathf.Sqrt((t.position - collectStartPoint).magnitude) / 2f;
		} else {
			distance = 1f;
		}
	}
	
	public void Collect(Vector3 vec) {
		isCollecting = true;
		collectEndPoint = vec;
		collectStartPoint = transform.position;
		// A fixed point has no transform to follow, so the end point never moves.
		collecting = null;
		collectTime = NetworkManager.time;
		distance = Mathf.Sqrt((vec - collectStartPoint).magnitude) / 2f;
	}
	
	public void Collect(PickupCollectionPoint point) {
		collectionPoint = point;
		// Collection points always consume the visual, overriding any earlier settle-in-socket
		// setting.
		destroyOnCollect = true;
		Collect (point.transform);
	}
	
	public void CollectImmediately() {
		// Only the master adds gold, score and resources, so rewards are not counted once per
		// client.
		if (NetworkManager.isMaster) {
			if (isResource) {
				ResearchResourceManager.instance.AddResource(1);
				Level.instance.score += 50;
			} else if (giveGold > 0) {
				Level.instance.gold += giveGold;
				Level.instance.score += giveGold / 2;
			}
		}
		GameEventManager.instance.OnShuttleCollect(this, Shuttle.instance.fruitCollectionPoint.transform);
		Consume ();
	}
	
	public void Consume() {
		// Non-master clients only hide the object, leaving the pool to the master.
		if (NetworkManager.isMaster) {
			RecycleManager.instance.Recycle(gameObject);
		} else {
			gameObject.SetActive(false);
		}
	}
	
	public void OnRecycling() {
		collecting = null;
		isCollecting = false;
		destroyOnCollect = true;
		collectTime = 0f;
		giveGold = 0;
		collectionPoint = null;
		gameObject.SetActive (false);
	}
	
	public void OnReviveRecycled() {
		gameObject.SetActive (true);
	}
	
	public void BeamUp(Transform t) {
		if (NetworkManager.isMaster) {
			SendMessage("OnBeamUp", SendMessageOptions.DontRequireReceiver);
			collectionPoint.OnBeamUp (this);
			if (isResource) {
				Level.instance.AddResource(t.position);
				Level.instance.AddScore(50, t.position);
			} else if (giveGold > 0) {
				Level.instance.AddScore(giveGold / 2, t.position);
				Level.instance.AddGold(giveGold, t.position);
			}
		}
		Consume ();
	}
	
	void Update () {
		if (Level.instance == null)
			return;
		if (isCollecting) {
			if (collecting) {
				collectEndPoint = collecting.position;
			}
			// Lerp clamps its fraction to one, so the visual rests on the end point once the time
			// is up.
			transform.position = Vector3.Lerp(collectStartPoint, collectEndPoint, (NetworkManager.time - collectTime) / (distance * collectSpeed));
			if (NetworkManager.time - collectTime > collectSpeed * distance) {
				AudioSource.PlayClipAtPoint (ObjectManager.instance.sellFruitSound, transform.position);
				// A collection point takes precedence, then destroyOnCollect; otherwise the visual
				// is parented to the target and the flight stops.
				if (collectionPoint) {
					GameEventManager.instance.OnShuttleCollect(this, collecting);
					BeamUp (collecting);
				} else if (destroyOnCollect) {
					Consume ();
				} else {
					GameEventManager.instance.OnPlayerCollect(this, collecting);
					transform.position = collectEndPoint;
					if (collecting) {
						transform.parent = collecting;
					}
					collecting = null;
					isCollecting = false;
				}
			} else if (arc) {
				// The sine runs from 0 to π over the flight, so the lift peaks at 2 units halfway;
				// the Lerp above resets the position each frame, so it never accumulates.
				float lift = Mathf.Sin((NetworkManager.time - collectTime)*Mathf.PI / (distance * collectSpeed));
				transform.position += 2f * Vector3.up * lift;
			}
		}
	}
}

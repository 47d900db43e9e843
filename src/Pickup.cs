/*
 * Runs a collectable item through its life. On the master, Update rots it, blinks it through a
 * warning window, then swaps it for rottedPrefab, and a curve-driven jitter can shake it in place.
 * Peers receive the rot timer and physics state through OnPhotonSerializeView, and they spawn the
 * rotted copy through RPCRot. Instances are reused: OnRecycling resets rot, jitter and physics
 * state and deactivates the object, and OnReviveRecycled reactivates it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Pickup : Item {
	public enum PickupType {
		SEED,
		STRAWBERRY,
		GRAPE,
		LEMON,
		WATERMELON,
		RESOURCE,
		SHUTTLECOMPONENT
	}
	public static int healthRestore = 5;
	public bool recycleable;
	public GameObject gfxPrefab;
	public bool noRotThisInstance;
	public int goldValue;
	public PickupType pickupType;
	
	IDictionary<Renderer, Color> baseColours;
	IDictionary<Renderer, float> baseRim;
	public float rotTime;
	float rotBlissModifier = 1f;
	public GameObject rottedPrefab;
	float rotCount;
	int groundLayer;
	bool hitGround;
	float alpha = 1f;
	
	public static List<Pickup> allGems = new List<Pickup> ();
	Renderer[] renderers;
	internal GameObject spawnedBy;
	
	public bool isSeed {
		get { return pickupType == PickupType.SEED; }
	}
	public bool isFruit {
		// Anything that is neither a seed nor a resource counts here, including SHUTTLECOMPONENT.
		get { return !isSeed && !isResource; }
	}
	public bool isResource {
		get { return pickupType == PickupType.RESOURCE; }
	}

	/// <summary>
	/// Writes six values in a fixed order, and the reading branch consumes exactly six in that same
	/// order.
	/// </summary>
	public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
		if(stream.isWriting) {
			stream.SendNext(rotTime);
			stream.SendNext(rigidbody.isKinematic);
			stream.SendNext(rigidbody.velocity);
			stream.SendNext(rigidbody.angularVelocity);
			stream.SendNext(rigidbody.transform.position);
			stream.SendNext(rigidbody.transform.rotation);
		} else {
			rotTime = (float)stream.ReceiveNext();
			rigidbody.isKinematic = (bool)stream.ReceiveNext();
			if(!rigidbody.isKinematic) {
				rigidbody.velocity = (Vector3)stream.ReceiveNext();
				rigidbody.angularVelocity = (Vector3)stream.ReceiveNext();
			} else {
				// Velocities are dropped for a kinematic body but still read, so the position and
				// rotation that follow line up.
				stream.ReceiveNext();
				stream.ReceiveNext();
			}
			rigidbody.position = (Vector3)stream.ReceiveNext();
			rigidbody.rotation = (Quaternion)stream.ReceiveNext();
		}
	}

	internal PhotonView photonView;
	
	
	public void Awake() {
		name += "-" + Random.Range (1, 1000);
		photonView = GetComponent<PhotonView> ();
		// Includes inactive children. Reading material below gives each renderer its own instance,
		// so later tint and rim changes affect only this pickup.
		renderers = GetComponentsInChildren<Renderer> (true);
		baseColours = new Dictionary<Renderer, Color> ();
		baseRim = new Dictionary<Renderer, float> ();
		for (int i = 0; i < renderers.Length; i++) {
			if (renderers [i].material.HasProperty ("_TintColor"))
				baseColours [renderers[i]] = renderers[i].material.GetColor ("_TintColor");
			if (renderers [i].material.HasProperty ("_RimPower"))
				baseRim [renderers[i]] = renderers[i].material.GetFloat ("_RimPower");
		}
		// Once Destroy takes effect, the photonView checks in Update read as false, so no rot RPC
		// is sent while an IntroScene instance exists.
		if (IntroScene.instance) {
			Destroy (photonView);
		}
		if (isResource) {
			// List.Remove drops at most one null entry per call.
			allGems.Remove (null);
			allGems.Add (this);
		}
	}
	
	public void OnCollisionEnter(Collision c) {
		if (!hitGround && c.collider.gameObject.layer == groundLayer) {
			hitGround = true;
		}
	}
	
	public PickupGFX CreateGFX() {
		GameObject gfxGO = RecycleManager.instance.InstantiateGameObject (gfxPrefab, transform.position, transform.rotation);
		PickupGFX gfx = gfxGO.GetComponent<PickupGFX> ();
		gfx.giveGold = goldValue;
		// Lets other components on this object adjust the new effect; having no receiver is not an
		// error.
		SendMessage ("OnPickupGFXCreated", gfx, SendMessageOptions.DontRequireReceiver);
		return gfx;
	}
	
	public void Consume() {
		if (NetworkManager.isMaster) {
			RecycleManager.instance.Recycle (gameObject);
		}
	}
	
	public void OnRecycling() {
		if (spawnedBy) {
			spawnedBy.SendMessage("PickupDestroyed", gameObject, SendMessageOptions.DontRequireReceiver);
		}
		rotCount = 0f;
		noRotThisInstance = false;
		jittering = false;
		lastBlissCheck = 0f;
		rigidbody.isKinematic = false;
		rigidbody.velocity = Vector3.zero;
		
		hitGround = false;
		if (alpha < 0f) {
			alpha = 1f;
			UpdateAlpha ();
		}
		gameObject.SetActive (false);
	}

	void UpdateAlpha() {
		for(int i = 0; i < renderers.Length; i++) {
			if(baseColours.ContainsKey(renderers[i])) {
				Color c = baseColours[renderers[i]];
				// Scaling the cached base value rather than the current one keeps repeated calls
				// from compounding, and alpha 0 hides the tint and zeroes rim power.
				c.a *= alpha;
				renderers[i].material.SetColor("_TintColor", c);
			}
			if(baseRim.ContainsKey(renderers[i])) {
				float f = baseRim[renderers[i]];
				f*=alpha;
				renderers[i].material.SetFloat("_RimPower", f);
			}
		}
	}
	
	public void OnReviveRecycled() {
		gameObject.SetActive (true);
	}
	
	float lastBlissCheck;
	float jitterSpeed = 0.5f;

	void Start() {
		groundLayer = LayerMask.NameToLayer ("GROUND");
		
		// jitterSpeed becomes the largest last-key time of the three fail curves, so the jitter
		// lasts as long as the longest curve. For example, 0.3, 0.5 and 0.4 give 0.5.
		float maxTime = ObjectManager.instance.pickupFailCurveY.keys [ObjectManager.instance.pickupFailCurveY.length - 1].time;
		jitterSpeed = maxTime;
		maxTime = ObjectManager.instance.pickupFailCurveX.keys [ObjectManager.instance.pickupFailCurveX.length - 1].time;
		if (jitterSpeed < maxTime) jitterSpeed = maxTime;
		maxTime = ObjectManager.instance.pickupFailCurveZ.keys [ObjectManager.instance.pickupFailCurveZ.length - 1].time;
		if (jitterSpeed < maxTime) jitterSpeed = maxTime;

	}
	
	public void Update() {
		// The master recycles pickups that fall below y = -20.
		if (transform.position.y < -20f && NetworkManager.isMaster) {
			Consume();
		}

		if (jittering && NetworkManager.time - jitterStartTime < jitterSpeed) {
			float timeSinceStart = NetworkManager.time - jitterStartTime;
			// Curve values are offsets added to the position recorded when the jitter began, and
			// afterwards the pickup snaps back there.
			transform.position = jitterStartPos + new Vector3 (ObjectManager.instance.pickupFailCurveX.Evaluate(timeSinceStart), ObjectManager.instance.pickupFailCurveY.Evaluate(timeSinceStart), ObjectManager.instance.pickupFailCurveZ.Evaluate(timeSinceStart));
		} else if (jittering) {
			transform.position = jitterStartPos;
			jittering = false;
		}

		if (rotTime > 0f && !noRotThisInstance && NetworkManager.isMaster) {
			// The bliss boost is sampled at most once per second: a positive boost halves the rot
			// rate, a negative one doubles it, and zero keeps it at 1.
			if (NetworkManager.time - lastBlissCheck > 1f) {
				lastBlissCheck = NetworkManager.time;
				int bliss = BlissManager.instance.GetBoost(transform.position);
				rotBlissModifier = 1f;
				if(bliss > 0) {
					rotBlissModifier = 0.5f;
				} else if (bliss < 0) {
					rotBlissModifier = 2f;
				}
			}
			rotCount += rotBlissModifier * Time.deltaTime;
			// For example, rotTime 50 gives warnTime clamp(5, 3, 10) = 5, so blinking starts once
			// rotCount passes 45.
			float warnTime = Mathf.Clamp(rotTime * 0.1f, 3f, 10f);
			// Mathf.Sign yields 1 or -1, so the blink sets alpha to 1 or 0. Rot therefore
			// completes only after rotTime, during an off phase of the blink.
			if (rotCount > rotTime && alpha <= 0.1f) {
				if (rottedPrefab) {
					GameObject mutated = RecycleManager.instance.InstantiateGameObject(rottedPrefab, transform.position, transform.rotation);
					GameEventManager.instance.OnMutate (this, mutated.GetComponent<Item>());
					if(NetworkManager.connected && photonView) {
						PhotonView otherView = mutated.GetComponent<PhotonView>();
						// OthersBuffered also delivers the call to peers that join later, passing
						// the new object's view ID, or null if it has none.
						photonView.RPC("RPCRot", PhotonTargets.OthersBuffered, otherView ? otherView.viewID : null);
					}
				}
				Consume ();
			} else if (rotCount > rotTime - warnTime) {
				alpha = 0.5f + 0.5f * Mathf.Sign(Mathf.Sin(8f * (rotCount - (rotTime - warnTime))));
				UpdateAlpha();
			} else if (alpha != 1f) {
				alpha = 1f;
				UpdateAlpha();
			}
		}
		// Once grounded and asleep, the body is frozen as kinematic, and OnRecycling clears this
		// again.
		if (hitGround && !rigidbody.isKinematic && rigidbody.IsSleeping()) rigidbody.isKinematic = true;
	}
	
	[RPC]
	void RPCRot(PhotonViewID viewID) {
		GameObject mutated = RecycleManager.instance.InstantiateGameObject(rottedPrefab, transform.position, transform.rotation, viewID);
		GameEventManager.instance.OnMutate (this, mutated.GetComponent<Item>());
	}

	public void Jitter() {
		// Calls made while a jitter is running do not restart it.
		if (!jittering) {
			jitterStartPos = transform.position;
			jitterStartTime = NetworkManager.time;
			jittering = true;
		}
	}

	bool jittering;
	float jitterStartTime;
	Vector3 jitterStartPos;

}

/*
 * Holds up to maxFruitStored fruit visuals in fruitSockets, one per socket, with fruitStored as
 * the count and the index of the next free socket. Adding and selling run locally and are mirrored
 * to other clients by buffered Photon RPCs, so the stacks stay in step. The full flag switches the
 * bag animation and sound only when the store fills or first empties.
 */
using UnityEngine;

public class PickupCollector : MonoBehaviour {
	public int maxFruitStored = 10;
	public int fruitStored = 0;
	public Transform[] fruitSockets;
	SoundController sound;
	AnimationQueue animationQueue;
	
	void Start() {
		sound = GetComponent<SoundController>();
		animationQueue = GetComponent<AnimationQueue>();
		photonView = GetComponent<PhotonView>();
		// Each stored fruit needs its own socket, so socket count must equal capacity.
		if (maxFruitStored != fruitSockets.Length) {
			Debug.LogError("number of sockets doesn't match maxSeedStored in " + name);
		}
	}

	public void SellFruitImmediately() {
		while (fruitStored > 0) {
			// Pre-decrement makes removal last in, first out: with three stored, sockets 2, 1 and
			// 0 are emptied in that order.
			PickupGFX fruit = RemoveFruitGFX(--fruitStored);
			fruit.CollectImmediately();
		}
	}
	internal PhotonView photonView;
	public PickupGFX SellFruit(PickupCollectionPoint point) {
		if (fruitStored > 0) {
			if(point && NetworkManager.connected) {
				// OthersBuffered also replays the sale to players who join later, keeping their
				// stacks equal.
				photonView.RPC ("RPCSellFruit", PhotonTargets.OthersBuffered, point.transform.position);
			}
			PickupGFX fruit = RemoveFruitGFX (--fruitStored);
			if (point) fruit.Collect (point);
			return fruit;
		}
		return null;
	}

	[RPC]
	public void RPCSellFruit(Vector3 pos) {
		if (fruitStored > 0) {
			PickupGFX fruit = RemoveFruitGFX (--fruitStored);
			fruit.destroyOnCollect = true;
			fruit.Collect (pos);
		}
	}
	
	/// <summary>
	/// Remembers whether the full effects have played, so they fire once per fill rather than on
	/// every add.
	/// </summary>
	bool full = false;
	
	public bool isFruitStoreFull {
		get { return fruitStored >= maxFruitStored; }
	}

	public bool AddFruit(Pickup s) {
		if (isFruitStoreFull)
			return false;
		if(NetworkManager.connected) {
			PhotonView view = s.photonView;
			photonView.RPC ("RPCAddFruit", PhotonTargets.OthersBuffered, view ? view.viewID : null);
		}
		fruitStored++;
		AddFruitGFX (fruitStored - 1, s);
		return true;
	}

	[RPC]
	void RPCAddFruit(PhotonViewID viewID) {
		// If the pickup's view is no longer found, the add is ignored on this client.
		PhotonView view = PhotonView.Find (viewID.ID);
		if(view) {
			Pickup p = view.GetComponent<Pickup>();
			if(!p) {
				Debug.LogError("Received RPCAddFruit with viewID: " + viewID + " but no Pickup on that object.");
			} else {
				fruitStored ++;
				AddFruitGFX (fruitStored - 1,p);
			}
		}
	}
	
	private void AddFruitGFX(int i, Pickup s) {
		Transform trans = fruitSockets [i];
		PickupGFX fruit = s.CreateGFX ();
		fruit.transform.parent = trans;
		fruit.destroyOnCollect = false;
		// With destroyOnCollect false, the visual flies to the socket and stays parented there
		// instead of being consumed.
		fruit.Collect (trans);
		if (sound) {
			sound.Play ("grabfruit");
		}
		if (isFruitStoreFull && !full) {
			full = true;
			if (animationQueue) {
				animationQueue.Stop ("bag reset");
				animationQueue.Play ("bag full");
			}
			if(sound) {
				sound.Play("bag full");
			}
		}
	}
	
	PickupGFX RemoveFruitGFX(int i) {
		Transform trans = fruitSockets [i];
		if (full) {
			full = false;
			if (animationQueue) {
				animationQueue.Stop ("bag full");
				animationQueue.Play ("bag reset");
			}
			if(sound) {
				sound.Play ("bag reset");
			}
		}
		if (trans) {
			// Takes the socket's first child, so each socket is expected to hold exactly one
			// fruit.
			GameObject child = trans.GetChild (0).gameObject;
			
			child.transform.parent = null;
			return child.GetComponent<PickupGFX> ();
		}
		return null;
	}
	void OnDrawGizmos() {
		foreach (Transform trans in fruitSockets) {
			Gizmos.DrawRay(trans.position, trans.up);
		}
	}
	void OnDestroy() {
		while (fruitStored > 0) {
			PickupGFX fruit = RemoveFruitGFX(--fruitStored);
			if (fruit) Destroy (fruit.gameObject);
		}
	}
	public void InstantCollect() {
		PickupGFX fruit;
		// Passing null sells without an RPC or flight; the loop ends when SellFruit returns null
		// at zero stored.
		while ((fruit = SellFruit(null)) != null) {
			fruit.CollectImmediately();
		}
	}
}

/*
 * Holds seeds as a stack, showing each as a pickup graphic parked at a socket and keeping the
 * count in step across the network. seedStored is both the count and the next free slot: adding
 * fills stored[seedStored] and increments, and removing decrements and empties that slot. AddSeed
 * and GiveSeedTo send buffered RPCs, so other players, late joiners included, replay the same
 * changes.
 */
using UnityEngine;

public class SeedCollector : MonoBehaviour
{
	public int maxSeedStored = 9;
	public int seedHealAmount = 10;
	internal int seedStored = 0;
	public Transform[] seedSockets;
	PickupGFX[] stored;
	SoundController sound;
	PhotonView photonView;

	// Use this for initialization
	void Awake ()
	{		
		photonView = GetComponent<PhotonView>();
		sound = GetComponent<SoundController>();	
		if(maxSeedStored != seedSockets.Length) {
			Debug.LogError("number of sockets doesn't match maxSeedStored in "+name);
		}
		stored = new PickupGFX[seedSockets.Length];
	}
	
	
	public bool isSeedStoreFull {
		get {
			return seedStored >= maxSeedStored;
		}
	}
	
	/// <summary>
	/// Expects at least one stored seed, since it decrements before indexing; it returns the top
	/// graphic, which flies in an arc to t and is destroyed on arrival.
	/// </summary>
	public PickupGFX GiveSeedTo(Transform t) {
		seedStored--;
		sound.Play("dropseed");
		PickupGFX gfx = stored[seedStored];
		if(gfx) {
			gfx.transform.parent = null;	
			gfx.arc = true;
			gfx.destroyOnCollect = true;
			gfx.Collect(t);
		}
		stored[seedStored] = null;
		if(NetworkManager.isMaster && NetworkManager.connected) {
			photonView.RPC("RPCGiveSeedTo", PhotonTargets.OthersBuffered, t.position);
		}
		return gfx;
	}
	
	[RPC]
	public void RPCGiveSeedTo(Vector3 pos) {
		// The owner already ran GiveSeedTo locally, so only the copies apply it.
		if(photonView.isMine) return;
		if(seedStored>0) {
			seedStored--;
			sound.Play("dropseed");
			PickupGFX gfx = RemoveGFXSeed(seedStored);
			if(gfx) {
				gfx.transform.parent = null;	
				gfx.arc = true;
				gfx.destroyOnCollect = true;
				gfx.Collect(pos);
			}
		}
	}
	public void ClientGiveSeedTo(Transform t) {
		if(seedStored>0) {
			seedStored--;
			sound.Play("dropseed");
			// spawn seed and send to rabbit
			PickupGFX gfx = RemoveGFXSeed(seedStored);
			if(gfx) {
				gfx.transform.parent = null;	
				gfx.arc = true;
				gfx.destroyOnCollect = true;
				gfx.Collect(t);
			}
		}
	}
	
	public bool AddSeed(Pickup s) {
		if(isSeedStoreFull) {
			return false;
		}
		
		if(NetworkManager.connected) {
			PhotonView pv = s.photonView;
			// Sent before the local increment, so each receiver writes to the same slot index as
			// this side.
			photonView.RPC("RPCAddSeed", PhotonTargets.OthersBuffered, pv? pv.viewID : null);
		}
		
		seedStored++;
		AddGFXSeed(seedStored-1, s);
		return true;
	}
	
	[RPC]
	void RPCAddSeed(PhotonViewID viewID) {
		if(!isSeedStoreFull) {
			PhotonView pv = viewID != null ? PhotonView.Find(viewID.ID) : null;	//a seed with no view is sent as null
			if(pv) {
				Pickup p = pv.GetComponent<Pickup>();
				AddGFXSeed(seedStored, p);
			}
			seedStored++;	//counted as the sender counts it, shown or not
		}
	}
	
	private void AddGFXSeed(int i, Pickup s) {
		Transform t = seedSockets[i];
		PickupGFX gfx = s.CreateGFX();
		gfx.destroyOnCollect = false;
		gfx.Collect(t);			
		stored[i] = gfx;	
		sound.Play("grabfruit");
		gfx.gameObject.layer = 0; // ignore dynamic layer
		gfx.gameObject.tag = "Untagged";
		sound.Play("grabseed");	
	}
	
	public bool ConsumeNSeeds(int count) {
		// All or nothing: with 3 stored, count 2 consumes slots 2 and 1 and returns true, while
		// count 4 changes nothing and returns false.
		if(count <= seedStored) {
			while(seedStored >0 && count > 0) {
				seedStored--;
				PickupGFX gfx = RemoveGFXSeed(seedStored);
				if(gfx) gfx.Consume();
				count --;
			}
			return true;
		}
		return false;
	}
	
	private PickupGFX RemoveGFXSeed(int i) {
		PickupGFX res = stored[i];
		stored[i] = null;
		return res;
	}
	
	
	void OnDrawGizmos() {
		foreach(Transform t in seedSockets) {
			Gizmos.DrawRay(t.position, t.up);
		}
	}
	
}

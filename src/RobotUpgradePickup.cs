/*
 * A floating pickup that, on the master client, gives the first player to touch it healing, rail,
 * armour or a deployable, then recycles itself. Other clients get a buffered RPC that plays the
 * effects and recycles their copy too.
 */
using UnityEngine;

public class RobotUpgradePickup : MonoBehaviour {

	public GameObject effects;
	public int healAmount = 200;
	private bool triggered = false;
	
	public string deployable = string.Empty;
	public int multiTurretLevel = 0;
	public int armourLevel = 0;
	
	private float movement = 0.25f;
	private float moveSpeed = 4f;
	public bool rotate = true;
	
	private Vector3 pos;
	private float startTime;
	
	private PhotonView photonView;

	// Use this for initialization
	void Start () {
		pos = transform.position;
		startTime = NetworkManager.time;	
		photonView = GetComponent<PhotonView>();	
	}
	
	// Update is called once per frame
	void Update () {
		if(rotate) {
			// Bobs up to movement units around the start position; with moveSpeed 4 one full cycle
			// takes about 1.57 seconds.
			transform.position = pos + Mathf.Sin((NetworkManager.time-startTime) * moveSpeed) * movement * Vector3.up;
			transform.Rotate(Vector3.one);
		}	
	}
	
	
	void OnTriggerEnter(Collider col) {
		// Only the first player to touch it collects; later touches are ignored.
		if(triggered) return;
		if(NetworkManager.isMaster && col.attachedRigidbody) {
			if(col.gameObject.layer == LayerMask.NameToLayer("PLAYER")) {
				Player p = col.attachedRigidbody.GetComponent<Player>();
				if(p) {
					triggered = true;
					if(healAmount>0) p.Heal(healAmount);
					if(multiTurretLevel > 0) {
						Shop.instance.CollectRail(multiTurretLevel, p);
					}
					if(armourLevel > 0) {
						Shop.instance.CollectSpiderArmour(armourLevel, p);
					}
					if(effects) {
						RecycleManager.instance.InstantiateGameObject(effects, transform.position, transform.rotation);
					}
					if(deployable != null && deployable != string.Empty) {
						Shop.instance.CollectDeployable(deployable, transform, p);
					}
					if(NetworkManager.connected) {
						// OthersBuffered means clients that join later also run RPCCollect, so the
						// pickup is gone for them as well.
						photonView.RPC("RPCCollect", PhotonTargets.OthersBuffered);
					}
					RecycleManager.instance.Recycle(gameObject, true);
				}
			} else {
				Debug.Log("Collided with: "+col.attachedRigidbody.name);
			}
		}		
		
	}
	
	
	[RPC]
	public void RPCCollect() {
		if(effects) {
			RecycleManager.instance.InstantiateGameObject(effects, transform.position, transform.rotation);
		}
		RecycleManager.instance.Recycle(gameObject, true);	
	}

}

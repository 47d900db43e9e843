/*
 * Drives a cocoon from landing to hatching. On the master, it starts bursting when it touches the
 * GROUND layer or after a 3-second fallback countdown. It then plays the open animation, then a
 * one-time "hit the ground" animation, and finally spawns the monster prefab on a nearby navmesh
 * point and recycles itself. When connected, other clients get the spawned monsters and the hatch
 * effect through buffered Photon RPCs. While counted as an enemy it is reported to Level on start,
 * on recycle and on disable, and the enemyCounted flag keeps these reports paired.
 */
using UnityEngine;

public class Cocoon : Item {
	public Animation anim;
	public GameObject monster;
	public GameObject hatchEffect;
	[HideInInspector]
	public Transform target;

	private bool _waveSpawn = false;
	/// <summary>
	/// A change re-registers the cocoon with Level only while it is counted, so changes before
	/// Start or after a disable are not reported; the value is also copied onto each hatched AI.
	/// </summary>
	public bool waveSpawn {
		get {
			return _waveSpawn;
		}
		set {
			if (_waveSpawn != value) {
				_waveSpawn = value;
				if (enemyCounted) Level.instance.UpdateSpawn(this);
			}
		}
	}


	[HideInInspector]
	public AIMother mother;
	public float hatchTime = 5.0f;
	public int numberSpawned = 1;
	public bool isEnemy = true;
	public string openAnimation = string.Empty;

	/// <summary>
	/// True between a LogSpawn and its matching LogDisabled; OnDisable clears it so a second
	/// disable is not logged again.
	/// </summary>
	bool enemyCounted = false;
	GameObject spawnedBy;
	bool tethered = false;

	/// <summary>
	/// Fallback in seconds, counted down in Update before a burst so a cocoon that never touches
	/// ground still hatches; OnRecycling restores it.
	/// </summary>
	float hatchWithoutCollisionTimer = 3.0f;

	SoundController sound;
	Stats stats;
	int groundLayer;

	public void OnDisable () {
		if (enemyCounted) {
			if (Level.instance) Level.instance.LogDisabled(this);
			enemyCounted = false;
		}
	}

	/// <summary>
	/// Remembers the creator for hatch and death messages; if it is a Spawner whose spawns die with
	/// it, Update consumes this cocoon once the creator is destroyed or inactive.
	/// </summary>
	public void SpawnedBy (GameObject go) {
		Spawner spawner = go.GetComponent<Spawner>();
		if (spawner && spawner.spawnsDieWhenThisDoes) {
			tethered = true;
		}		
		spawnedBy = go;
	}

	void OnCollisionEnter (Collision col) {
		if (col.gameObject.layer == groundLayer && gameObject.activeInHierarchy) {
			StartBurst();
		}
	}

	public void XOnMouseDown () {
		Debug.Log("CLICK ON COCOON");
		Interaction.instance.CommandAttack(GetComponent<Stats>());
	}

	void Awake () {
		groundLayer = LayerMask.NameToLayer("GROUND");
	}

	void Start () {
		// Playing, sampling and stopping poses the model on the open animation's first frame
		// without letting it run.
		if (anim && openAnimation != string.Empty) {
			anim.Play(openAnimation);
			anim.Sample();
			anim.Stop();
		}
		stats = GetComponent<Stats>();
		sound = GetComponent<SoundController>();
		// Fills whichever name is empty from the other, so the inherited name and the Stats name
		// agree.
		if (baseName == string.Empty) baseName = stats.baseName;
		if (stats.baseName == string.Empty) stats.baseName = baseName;
		if (isEnemy && Level.instance) {
			enemyCounted = true;
			Level.instance.LogSpawn(this);
		}
	}


	void Update () {
		if (NetworkManager.isMaster) {
			// Just an extra step to make sure cocoons of enemies that put cocoons down get removed
			if (tethered && (!spawnedBy || !spawnedBy.activeInHierarchy)) {
				Consume();
				return;
			}
		}

		if (NetworkManager.isMaster) {
			if (burst) {
				if (NetworkManager.time > timeToHatch) {
					// After the hatch time the first pass sets timeToExplode to the end of "hit
					// the ground", which makes it later than timeToHatch so that branch never
					// repeats. E.g. hatch at 10.0 with a 0.8 s clip: at 10.02 timeToExplode
					// becomes 10.82, and BurstOpen runs on the first frame after 10.82.
					if (timeToExplode > timeToHatch && NetworkManager.time > timeToExplode) {
						BurstOpen();
					} else if (timeToExplode <= timeToHatch) {	// the ground animation starts once
						timeToExplode = NetworkManager.time + anim["hit the ground"].length;
						if (anim) anim.Play("hit the ground");
					}
				}
			} else {
				if (hatchWithoutCollisionTimer < 0.0f) {
					StartBurst();
				} else {
					hatchWithoutCollisionTimer -= Time.deltaTime;
				}
			}
		}
	}

	float timeToHatch;
	float timeToExplode;

	bool burst = false;

	void StartBurst () {
		if (NetworkManager.isMaster) {
			// The burst guard makes repeated ground contacts harmless; with an open animation, its
			// length replaces hatchTime, so the inspector value applies only without one.
			if (burst) return;
			if (sound) sound.Play("start burst");
			burst = true;
			if (openAnimation != string.Empty) {
				anim.Play(openAnimation);
				hatchTime = anim[openAnimation].length;
			}
			timeToHatch = NetworkManager.time + hatchTime;
		}
	}

	[RPC]
	void RPCStartBurst () {
		if (burst) return;
		if (sound) sound.Play("start burst");
		burst = true;
		if (openAnimation != string.Empty) {
			anim.Play(openAnimation);
			hatchTime = anim[openAnimation].length;
		}
		timeToHatch = NetworkManager.time + hatchTime;
	}

	

	void BurstOpen () {
		if (NetworkManager.isMaster) {
			if (sound) sound.Play("burst open");
			if (monster) {
				NavMeshAgent agent = monster.GetComponent<NavMeshAgent>();
				if (agent != null) {
					NavMeshHit navMeshHit;
					// Looks within 10 units for a point on the monster's walkable areas; an
					// infinite x is treated as no point found, so nothing spawns but the cocoon is
					// still consumed.
					NavMesh.SamplePosition(transform.position, out navMeshHit, 10.0f, agent.walkableMask);
					if (float.IsInfinity(navMeshHit.position.x)) {
						Debug.LogError("UNABLE TO SPAWN, NO WALKABLE NAVMESH: "+transform.position);
					} else {

						for (int i=0;i<numberSpawned;i++) {
							GameObject newMonster = RecycleManager.instance.InstantiateGameObject(monster, navMeshHit.position, transform.rotation);

							// You shouldn't need to check for master here, the cocoon will already be fore the networkmanager
							if (spawnedBy != null) spawnedBy.SendMessage("SpawnHatched", newMonster, SendMessageOptions.DontRequireReceiver);

							
							AI ai = newMonster.GetComponent<AI>();
							if (ai) {
								if (target != null) ai.AttackTransform(target);
								// Scales the child's starting health by the cocoon's remaining
								// health, e.g. 100 * 30 / 60 gives 50.
								if (stats) ai.startingHealthPercentage = Mathf.RoundToInt(ai.startingHealthPercentage * stats.health / stats.maxHealth);
								ai.waveSpawn = waveSpawn;
								if (spawnedBy) ai.spawnedBy = spawnedBy;

								GameEventManager.instance.OnSpawn(ai);

								ai.PlayBirthAnimation();
							}
							if (mother) newMonster.SendMessage("SetMother", mother, SendMessageOptions.DontRequireReceiver);

							if (NetworkManager.connected == true && stats && stats.photonView) {
								
								// Remote copies are built with this view ID via RPCCocoonSpawn; a
								// monster without a PhotonView stays local and only the error is
								// logged.
								PhotonView mPhotonView = newMonster.GetComponent<PhotonView>();
								if (!mPhotonView) {
									Debug.LogError("NO photon view on "+monster.name);
									continue;
								}
								
								// HACK, sending the position from the cocoon in case the photonview hasn't caught up.
								stats.photonView.RPC("RPCCocoonSpawn", PhotonTargets.OthersBuffered, navMeshHit.position, transform.rotation, mPhotonView.viewID);
							}
						}

						if (NetworkManager.connected == true && stats && stats.photonView) {
							stats.photonView.RPC("RPCCocoonBurst", PhotonTargets.OthersBuffered, navMeshHit.position, transform.rotation);
						}
						

						if (hatchEffect) RecycleManager.instance.InstantiateGameObject(hatchEffect, navMeshHit.position, transform.rotation);
					}
				}
					
			}
			Consume();
		}
	}

	[RPC]
	void RPCCocoonSpawn (Vector3 pos, Quaternion rot, PhotonViewID viewID) {
		RecycleManager.instance.InstantiateGameObject(monster, pos, rot, viewID);
	}

	[RPC]
	void RPCCocoonBurst (Vector3 pos, Quaternion rot) {
		if (sound) sound.Play("burst open");
		if (hatchEffect) RecycleManager.instance.InstantiateGameObject(hatchEffect, pos, rot);
	}


	void Consume () {
		enabled = false;
		RecycleManager.instance.Recycle(gameObject);
	}

	/// <summary>
	/// Readies the cocoon for reuse: notifies the creator, restores timer and tether state, counts
	/// it as an enemy again and leaves it inactive until revived.
	/// </summary>
	public void OnRecycling () {
		if (spawnedBy) spawnedBy.SendMessage("SpawnKilled", gameObject, SendMessageOptions.DontRequireReceiver);
		
		hatchWithoutCollisionTimer = 3.0f;
		burst = false;
		tethered = false;
		spawnedBy = null;
		if (isEnemy && Level.instance) {
			enemyCounted = true;
			Level.instance.LogSpawn(this);
		}
		enabled = true;		
		gameObject.SetActive(false);
	}

	public void OnReviveRecycled() {
		if (anim && openAnimation != string.Empty) {
			anim.Play(openAnimation);
			anim.Sample();
			anim.Stop();
		}
	}
}

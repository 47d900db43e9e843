/*
 * Creates creatures from the spawns prefabs on the master client and keeps them tethered to this
 * object. Each Update either waits out spawnDelay and starts the giving birth animation, or, once
 * animationDelay has passed, picks a prefab, places it near spawnPoint, creates it directly or
 * through a SpawnBubble, and sends a buffered RPC so other clients build the same object. The
 * spawned list caps live creatures at spawnLimit, minions holds the tethered AIs that Target
 * commands, and allSpawners is a shared registry kept by Start and the recycle handlers.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Spawner : MonoBehaviour 
{
	public static List<Spawner> allSpawners = new List<Spawner>();
	
	public int spawnLimit = 4;
	public float spawnDelay = 3;
	/// <summary>
	/// When true, Start turns spawns into per-type quotas: spawns [A, A, B] allows at most two A
	/// and one B alive, sets spawnLimit to 3 and forces spawnInOrder.
	/// </summary>
	public bool exactSpawns = false;
	private Stats stats;
	public GameObject[] spawns = new GameObject[0];
	private AnimationQueue anim;
	private TurretAI turret;
	public Transform spawnPoint;
	public Transform tetherPoint;
	public float minRadius = 0;
	public float spawnRadius = 2;
	public float tetherRange = 20;
	public float tetherPointDistance = 10; // How far in front of the spawner the tether point is placed.
	public float animationDelay = 0;
	private SoundController sound;
	private IDictionary<string, int> exactSpawnLimits;
	public bool spawnsDieWhenThisDoes = true;

	public bool spawnInOrder = false;
	internal bool isEnemy = true;
	public bool isSpawning = true;
	private bool spawnAnimation = false;
	
	
	public SpawnBubble spawnBubblePrefab;
	
	private int spawnIndex = 0;
	private float spawnAnimationTime;
	private float lastSpawnTime;
	
	/// <summary>
	/// Set when a check finds the list full; the first check after room frees up only clears it, so
	/// the spawn starts on the following frame, since lastSpawnTime is unchanged.
	/// </summary>
	private bool spawnsFull;
	
	private List<GameObject> spawned = new List<GameObject>();
	
	private List<AI> minions = new List<AI>();
	
	/// <summary>
	/// Takes over a creature from another spawner (see UpgradeSpawner): it is tethered here and
	/// counts against this spawnLimit.
	/// </summary>
	public void SpawnHatched(GameObject newSpawn) // The spawn is hatching from a spawner upgrade
	{
		ApplyTether(newSpawn);
		spawned.Add(newSpawn);
	}
	
	public virtual void Startup(){}
	
	void Start()
	{
		// Startup is called before the play-mode check, so the subclass hook runs even when the
		// rest of Start returns early.
		Startup();
		if (!Application.isPlaying)
			return;	
		
		anim = GetComponent<AnimationQueue>();
		sound = GetComponent<SoundController>();
		
		stats = GetComponent<Stats>();
		turret = GetComponent<TurretAI>();
		lastSpawnTime = NetworkManager.time;
			
			
		// Set the wait time dependent on animation, if the animation is set to a bigger number
		if (anim)
		{
			float animLength = anim.GetLength("giving birth");
			// A zero animationDelay takes the length of the giving birth clip, so the creature
			// appears as that animation ends.
			if (animationDelay == 0 && animLength > 0) 
				animationDelay = animLength;
		}
		// set up the debug visuals for the tether range
		if (tetherPoint)
		{
			tetherPoint.localScale = tetherRange * Vector3.one;
			tetherPoint.renderer.enabled = false;
		}
		
		allSpawners.Add(this);
		
		this.isEnemy = true; // default is Wizards
		AI ai = GetComponent<AI>();
		if (ai && ai.isEnemy == false)
			this.isEnemy = false;
		
		if (exactSpawns)
		{
			spawnInOrder = true;
			exactSpawnLimits = new Dictionary<string, int>();
			
			foreach (GameObject monster in spawns)
			{
				string baseName = GetBaseName(monster);
				
				if (exactSpawnLimits.ContainsKey(baseName))
					exactSpawnLimits[baseName]++;
				else
					exactSpawnLimits[baseName] = 1;
			}
			
			spawnLimit = spawns.Length;
		}
	}
	
	public void Enable()
	{
		// Restarting resets lastSpawnTime, so a full spawnDelay passes before the first new spawn;
		// calling it while already spawning changes nothing.
		if (isSpawning == false)
		{
			lastSpawnTime = NetworkManager.time;
			isSpawning = true;
		}
	}
	private void OnGateOpen()
	{
		Enable();
	}
	
	public void OnUpgradeFrom(TurretAI ai)
	{
		// Sends this spawner's soldiers toward the old turret's tether point after a two-frame
		// wait; with no collider, Target moves them only when the turret is player-mounted.
		if (ai.spawner.tetherPoint)
			StartCoroutine(SetTetherPoint(ai.spawner.tetherPoint.position));
	}
	
	IEnumerator SetTetherPoint(Vector3 point)
	{
		yield return null;
		yield return null;
		
		Target(point, null);
	}
	
	public void Disable()
	{
		isSpawning = false;
		if (tetherPoint)
			tetherPoint.position = transform.position;
		transform.localRotation = Quaternion.identity;
	}
	
	public void SpawnKilled(GameObject ob)
	{
		AI ai = ob.GetComponent<AI>();
		if (ai)
			minions.Remove(ai);
		spawned.Remove(ob);
	}
		
	public void OnSpawnBubblePop(GameObject ob)
	{
		// Bubble spawns are tethered and counted here when they pop, not when the bubble is
		// created.
		ApplyTether(ob);
		spawned.Add(ob);
	}

	void Update()
	{
		if (!Application.isPlaying)
			return;	
		
		if (Level.instance && Level.instance.Ended())
			return;
		
		
		if (NetworkManager.isMaster == false) // only do spawning on master client
			return;
		
		
		if (spawnAnimation && isSpawning)
		{
			// Second phase: the birth animation has run for animationDelay, so the creature is
			// made now, and lastSpawnTime restarts the delay from this moment.
			if (NetworkManager.time > spawnAnimationTime)
			{
				spawnAnimation = false;
				lastSpawnTime = NetworkManager.time;
				
				spawned.Remove(null);
				if (anim)
					anim.Play("finished giving birth");
				
				if (spawned.Count < spawnLimit)
				{
					Vector3 pos = (spawnPoint ? spawnPoint.position : transform.position);
					Vector3 offset = Tools.OnUnitCircle();
					// The offset is scaled by a factor between minRadius and spawnRadius:
					// minRadius 1, spawnRadius 3 and Random.value 0.5 give 2.
					offset *= minRadius + (spawnRadius - minRadius) * Random.value;
					pos += offset;
					
					GameObject spawnMe;
					int spawnNum = 0;
					if (spawnInOrder)
					{
						spawnNum = spawnIndex;
						spawnMe = spawns[spawnNum];
						spawnIndex++;
						if (spawnIndex >= spawns.Length)
							spawnIndex = 0;
					}
					else
					{
						spawnNum = Random.Range(0, spawns.Length);
						spawnMe = spawns[spawnNum];
					}
					
					if (spawnMe != null)
					{
						if (!exactSpawns || CheckExactSpawn(spawnMe))
						{
							NavMeshAgent nav = spawnMe.GetComponent<NavMeshAgent>();
							// Creatures without a NavMeshAgent ignore the random offset and appear
							// exactly at the spawn point.
							if (!nav)
								pos = (spawnPoint ? spawnPoint.position : transform.position);
							else
							{
								NavMeshHit hit;
								// Snaps to walkable navmesh within 10 units; when the sample fails
								// its position is infinite, an error is logged and the unsnapped
								// position is kept.
								NavMesh.SamplePosition(pos, out hit, 10, nav.walkableMask);
								if (float.IsInfinity(hit.position.x))
								{
									Debug.LogError("UNABLE TO SPAWN, NO WALKABLE NAVMESH: " + pos);
									Debug.DrawRay(pos, Vector3.up);
								}
								else
									pos = hit.position;
							}
							
							
							if (spawnBubblePrefab)
							{
								GameObject bubble = RecycleManager.instance.InstantiateGameObject(spawnBubblePrefab.gameObject, pos, Quaternion.identity);
								
								SpawnBubble sb = bubble.GetComponent<SpawnBubble>();
								sb.autopop = true;
								sb.spawnedBy = gameObject;
								// The bubble is told which prefab to release; the creature is
								// tethered and added to spawned later, in OnSpawnBubblePop.
								sb.SetSpawn(spawnMe, 2);
								
								if (NetworkManager.connected)
								{
									PhotonView pv = bubble.GetComponent<PhotonView>();
									// The spawns index is sent, not the prefab, so every client
									// must hold the same spawns array in the same order;
									// OthersBuffered also replays the call to players who join
									// later.
									stats.photonView.RPC("RPCSpawnerBubble", PhotonTargets.OthersBuffered, new object[]{pv.viewID, pos, spawnNum});
								}
							}
							else
							{
								GameObject newSpawn = RecycleManager.instance.InstantiateGameObject(spawnMe, pos, Quaternion.identity);

								newSpawn.SendMessage("SpawnedBy", gameObject, SendMessageOptions.DontRequireReceiver); 
								
								ApplyTether(newSpawn);
								
								Cocoon cocoon = newSpawn.GetComponent<Cocoon>();
								if (cocoon)
								{
									// A cocoon is launched along the spawner's forward direction
									// with its vertical speed set to 1, and its physics is
									// switched on.
									Vector3 vel = transform.forward * 1.0f;
									vel.y = 1.0f;
									newSpawn.rigidbody.isKinematic = false;
									newSpawn.rigidbody.velocity = vel;
								}
								
								spawned.Add(newSpawn);
								
								if (NetworkManager.connected)
								{
									PhotonView pv = newSpawn.GetComponent<PhotonView>();								
									stats.photonView.RPC("RPCSpawnerFinished", PhotonTargets.OthersBuffered, new object[]{pv.viewID, pos, spawnNum});
								}
							}
						}
					}
				}
			}
		}
		else if (isSpawning)
		{
			// Boost shortens the wait: a delay of 3 with boostMultiplier 1.5 becomes 2 seconds.
			float spawnDelay = this.spawnDelay;
			if (stats)
				spawnDelay /= stats.boostMultiplier;
			if (NetworkManager.time - lastSpawnTime > spawnDelay)
			{
				spawned.Remove(null);
				
				if (spawned.Count < spawnLimit)
				{
					if (spawnsFull == true)
						spawnsFull = false;
					else
					{
						bool doSpawn = true;
				
						if (exactSpawns)
						{
							// fast forward to the creature we can make
							bool reachEnd = false;
							doSpawn = false;
							// Advances spawnIndex to the next type still under its quota, scanning
							// from the current slot to the end and then once through the whole
							// array; if none qualifies, doSpawn stays false and no animation
							// starts.
							while (doSpawn == false) // check each creature type
							{
								doSpawn = CheckExactSpawn(spawns[spawnIndex]);
								
								if (doSpawn == false)
								{
									spawnIndex ++;
									if (spawnIndex > spawns.Length - 1)
									{
										if (reachEnd == true)
											break;
											
										spawnIndex = 0;
										reachEnd = true;
									}
								}
							}
						}
						
						
						if (doSpawn)
						{
							if (anim)
								anim.Play("giving birth");
							
							if (sound)
								sound.Play("giving birth");
							
							spawnAnimation = true;
							spawnAnimationTime = NetworkManager.time + animationDelay;
							
							if (NetworkManager.connected)
								stats.photonView.RPC("RPCSpawnerStart", PhotonTargets.OthersBuffered, new object[0]);
						}
					}
				}
				else
					spawnsFull = true;
			}
		}
	}
	
	public void UpgradeSpawner(GameObject upgraded)
	{
		// Hands every current spawn to the upgraded object's SpawnHatched; this spawner's own list
		// is left as it is.
		foreach (GameObject spawn in spawned)
			upgraded.SendMessage("SpawnHatched", spawn, SendMessageOptions.DontRequireReceiver);
	}
	
	string GetBaseName(GameObject ob)
	{
		// Item.baseName overrides the object name, and a cocoon takes its monster's Item.baseName,
		// so a cocoon counts under its monster's quota.
		string baseName = ob.name;
		
		Item item = ob.GetComponent<Item>();
		if (item)
		{
			baseName = item.baseName;
		}
		
		Cocoon cocoon = ob.GetComponent<Cocoon>();
		if (cocoon)
		{
			Item cocoonItem = cocoon.monster.GetComponent<Item>();
			if (cocoonItem)
			{
				baseName = cocoonItem.baseName;
			}
		}
		
		return baseName;
	}
	
	private bool CheckExactSpawn(GameObject spawnMe)
	{
		// Check the number of spawns allowed
		int exactLimit = 0;
		// With quotas {A: 2}, one live A returns true and two return false; a type missing from
		// the quotas always returns false.
		string s = GetBaseName(spawnMe);
		if (exactSpawnLimits.ContainsKey(s))
			exactLimit = exactSpawnLimits[s];
		
		// make sure this type of spawn has a limit >0
		if (exactLimit < 1)
			return false;
			
		
		// Check how many of this monster have been spawned
		IDictionary<string, int> exactSpawnCount = new Dictionary<string, int>();
		
		foreach (GameObject spawn in spawned)
		{
			if (spawn)
			{
				string baseName = GetBaseName(spawn);
				if (exactSpawnCount.ContainsKey(baseName))
					exactSpawnCount[baseName]++;
				else
					exactSpawnCount[baseName] = 1;
			}
		}
		
		// if we have not spawned more monsters than allowed, spawn the monster, otherwise pass this monster
		if (exactSpawnCount.ContainsKey(s) == false || exactSpawnCount[s] < exactLimit)
			return true;

		return false;
	}
	
	[RPC]
	void RPCSpawnerStart()
	{
		if (anim)
			anim.Play("giving birth");
	}
	
	[RPC]
	void RPCSpawnerFinished(PhotonViewID viewID, Vector3 pos, int spawnNum)
	{
		// Client copy of a direct spawn, reusing the master's view ID, position and spawns index
		// so the same object is tethered and tracked here.
		GameObject newSpawn = RecycleManager.instance.InstantiateGameObject(spawns[spawnNum], pos, Quaternion.identity, viewID);
		newSpawn.SendMessage("SpawnedBy", gameObject, SendMessageOptions.DontRequireReceiver);
		

		ApplyTether(newSpawn);
		
		Cocoon cocoon = newSpawn.GetComponent<Cocoon>();
		if (cocoon)
		{
			Vector3 vel = transform.forward * 1.0f; // Launch the cocoon in front of the spawner
			vel.y = 1.0f;
			newSpawn.rigidbody.isKinematic = false;
			newSpawn.rigidbody.velocity = vel;
		
		}
		
		spawned.Add(newSpawn);
	}
	
	[RPC]
	public void RPCSpawnerBubble(PhotonViewID viewID, Vector3 pos, int spawnNum)
	{
		GameObject bubble = RecycleManager.instance.InstantiateGameObject(spawnBubblePrefab.gameObject, pos, Quaternion.identity, viewID);
		SpawnBubble sb = bubble.GetComponent<SpawnBubble>();
		sb.autopop = true;
		sb.spawnedBy = gameObject;
		sb.SetSpawn(spawns[spawnNum], 2);
	}

	private void ApplyTether(GameObject go)
	{
		// tether the wizards to this spawner
		if (tetherRange == -1)
			return;

		AI creature = go.GetComponent<AI>();
		if (creature)
		{
			if (tetherPoint)
				creature.tether = tetherPoint;
			else
				creature.tether = transform;
			
			creature.sellPoint = GetComponent<PickupCollectionPoint>();
			
			creature.tetherRange = tetherRange;
			creature.tethered = true;
			
			creature.explodeOnLoseTether = spawnsDieWhenThisDoes;
			
			minions.Add(creature);
		}
	}
	
	public void Target(Vector3 position, Collider col) // WIZARDS ONLY!
	{
		minions.Remove(null); // clear the list of ones that have been destroyed
		
		// Only AISoldier minions are commanded: they attack the collider when one is given, and
		// otherwise walk to the position, which happens only when the turret is player-mounted.
		if (col || turret.playerMounted) // we only target when the spawner has a target though
		{
			foreach (AI minion in minions)
			{
				if (minion is AISoldier == false) // only wizards can have commands
					continue;		
				AISoldier guy = (minion as AISoldier);
				
				if (col)
					guy.CommandAttack(col);
				else
					guy.GotoPosition(position);
			}
		}
	}
	
	void OnDrawGizmosSelected()
    {   
        Gizmos.color = Color.red;

        if (minRadius > 0)
            Gizmos.DrawWireSphere(spawnPoint ? spawnPoint.position : transform.position, minRadius);
        Gizmos.DrawWireSphere(spawnPoint ? spawnPoint.position : transform.position, spawnRadius);
		
		Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(tetherPoint ? tetherPoint.position : transform.position, tetherRange);
    }

	public void OnRecycling()
	{
		StopAllCoroutines();
		
		// A fresh list forgets existing spawns without destroying them, so they stop counting
		// against spawnLimit; minions is kept.
		spawned = new List<GameObject>(); // Do not remove cocoons this spawner has laid, nor spawns it has spawned
		
		allSpawners.Remove(this);
	}
	
	public void OnReviveRecycled()
	{
		allSpawners.Add(this);
	}
}

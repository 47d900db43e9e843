/*
 * Drives a two-phase boss. It starts with weapon1, controller1 and their colliders and renderers.
 * Once health falls below transitionHealthLevel of maxHealth, it plays a transform animation and
 * swaps everything to the second set. ResetBoss sets up phase one and, on the master, builds one
 * spawner per attachment point, which RPCAttachSpawner mirrors on other peers. AIUpdateFrame turns
 * the spawners on after emerging ends. The master runs the transform, its completion and the death
 * cocoons, and other peers replay them through buffered RPCs.
 */
using UnityEngine;
using System.Collections;

public class AIBoss : AISoldier
{
	/// <summary>
	/// weapon1 is the phase-one weapon and weapon2 the phase-two weapon; ResetBoss and the
	/// transform swap the inherited weapon field between them.
	/// </summary>
	public Weapon weapon1;
	public Weapon weapon2;

	public AnimationQueue controller1;
	public AnimationQueue controller2;
	
	/// <summary>
	/// These arrays are toggled as sets: the *1 arrays are on in phase one and turned off when the
	/// transform starts, while the *2 arrays only come on when the transform completes with the
	/// boss still alive.
	/// </summary>
	public Collider[] autoAttackTriggers1;
	public Collider[] autoAttackTriggers2;
	public Collider[] weapon1Colliders;
	public Collider[] weapon2Colliders;
	
	public GameObject[] spawnOnDeath;
	
	public Renderer[] weapon1Renderers;
	public Renderer[] weapon2Renderers;
	
	public Spawner spawnerPrefab;

	public float transitionHealthLevel = 0.5f;

	public Transform[] spawnerAttachments;
	/// <summary>
	/// Slots match spawnerAttachments by index; ResetBoss fills them on the master and
	/// RPCAttachSpawner fills them on other peers.
	/// </summary>
	Spawner[] spawners;

	/// <summary>
	/// Set before StartTransform runs, so further damage below the threshold triggers the transform
	/// only once per life; ResetBoss clears it.
	/// </summary>
	bool transformed;

	public GameObject transformEffect;
	public Transform transformEffectLocation;

	/// <summary>
	/// Latches once AIUpdateFrame has switched the spawners on, so that happens a single time after
	/// emerging.
	/// </summary>
	bool spawnersActivated;
	
	public override void Startup ()
	{
		base.Startup ();
		ResetBoss ();
	}

	public override void AIOnRecycling ()
	{
		// Only the master created the spawners, so it hands each live one back to the pool before
		// the base recycling runs.
		if(NetworkManager.isMaster)
		{
			for(int i = 0; i < spawners.Length; i++)
			{
				if(spawners[i] != null && spawners[i].gameObject != null && spawners[i].gameObject.activeInHierarchy)
					RecycleManager.instance.Recycle(spawners[i].gameObject);			
			}		
		}
		base.AIOnRecycling ();
	}

	public override void AIOnReviveRecycled ()
	{
		// The reset runs before the base revive, so the boss comes back in phase one with fresh
		// spawners.
		ResetBoss ();
		base.AIOnReviveRecycled ();
	}

	public void ResetBoss ()
	{
		// In phase one, animQueue and weapon.animQueue both point at controller1, which is enabled
		// while controller2 is stopped and disabled.
		weapon = weapon1;

		weapon1.StopAttack();
		weapon1.enabled = true;
		weapon2.StopAttack();
		weapon2.enabled = false;

		controller1.Stop ();
		controller1.enabled = true;
		animQueue = controller1;
		weapon.animQueue = controller1;

		controller2.Stop ();
		controller2.enabled = false;

		for(int j = 0; j < weapon1Renderers.Length; j++)
		{
			weapon1Renderers[j].enabled = true;
		}

		for(int j = 0; j < weapon2Renderers.Length; j++)
		{
			weapon2Renderers[j].enabled = false;
		}

		// Reallocated on every peer; only the master fills it here, and other peers fill slots as
		// RPCAttachSpawner calls arrive.
		spawners = new Spawner[spawnerAttachments.Length];
		
		if(NetworkManager.isMaster)
		{	
			for(int i = 0; i < spawnerAttachments.Length; i++)
			{
				GameObject g = RecycleManager.instance.InstantiateGameObject(spawnerPrefab.gameObject, spawnerAttachments[i].position, spawnerAttachments[i].rotation);
				spawners[i] = g.GetComponent<Spawner>();
				// Spawners start idle, parented to their attachment so they move with the boss,
				// marked immobile and with any Booster disabled; AIUpdateFrame enables spawning
				// later.
				spawners[i].isSpawning = false;
				
				spawners[i].transform.parent = spawnerAttachments[i];
				Stats stat = spawners[i].GetComponent<Stats>();
				if(stat != null)
					stat.immobile = true;
				Booster booster = g.GetComponent<Booster>();
				if(booster != null) 
					booster.Disable();
				if(NetworkManager.connected)
				{
					PhotonViewID ID = spawners[i].GetComponent<PhotonView>().viewID;
					// Buffered to others with the slot index and view ID, so every peer, including
					// later joiners, builds the same spawner in the same slot under the same
					// network identity.
					photonView.RPC("RPCAttachSpawner", PhotonTargets.OthersBuffered, i, ID);
				}
			}
		}

		for(int i = 0; i < autoAttackTriggers1.Length; i++)
		{
			autoAttackTriggers1[i].enabled = true;
		}	

		for(int i = 0; i < autoAttackTriggers2.Length; i++)
		{
			autoAttackTriggers2[i].enabled = false;
		}	

		for(int i = 0; i < weapon1Colliders.Length; i++)
		{
			weapon1Colliders[i].enabled = true;
		}		

		for(int i = 0; i < weapon2Colliders.Length; i++)
		{
			weapon2Colliders[i].enabled = false;
		}

		spawnersActivated = false;
		transformed = false;
	}

	/// <summary>
	/// Forwards networked attacks to whichever weapon is current, so after the transform, remote
	/// attacks go through weapon2.
	/// </summary>
	[RPC]
	void RPCWeaponAttack (Vector3 pos, PhotonViewID viewID, int index, float fastFire)
	{
		if(weapon != null)
		{
			weapon.NetworkWeaponAttack(pos, viewID, index, fastFire);
		}
	}

	[RPC]
	public void RPCAttachSpawner (int i, PhotonViewID viewID)
	{
		if(spawners.Length < spawnerAttachments.Length) //assume that if this is the case, they are troubleshooting and resetting, thus requiring a full reset of spawners
		{
			spawners = new Spawner[spawnerAttachments.Length];
		}
		// Mirrors the master's setup in ResetBoss but passes the received view ID, so the local
		// copy shares the master's network identity.
		GameObject g = RecycleManager.instance.InstantiateGameObject(spawnerPrefab.gameObject, spawnerAttachments[i].position, spawnerAttachments[i].rotation, viewID);
		spawners[i] = g.GetComponent<Spawner>();
		Stats stat = spawners[i].GetComponent<Stats>();
		if(stat != null)
			stat.immobile = true;
		
		spawners[i].isSpawning = false;
		spawners[i].transform.parent = spawnerAttachments[i];
		Booster booster = g.GetComponent<Booster>();
		if(booster != null) 
			booster.Disable();
	}

	public override void OnDamaged (Transform attacker, float amount)
	{
		base.OnDamaged (attacker, amount);
		// Checked after the base damage, so health is already reduced; with maxHealth 800 and
		// transitionHealthLevel 0.5, the first hit that leaves health under 400 starts the
		// transform.
		if(!transformed && health < maxHealth * transitionHealthLevel)
		{
			transformed = true;
			StartTransform();
		}
	}

	public void StartTransform ()
	{
		// Buffered, so peers that join later also replay the transform start.
		if(photonView != null)
			photonView.RPC("RPCStartTransform", PhotonTargets.OthersBuffered);
		RecycleManager.instance.InstantiateGameObject(transformEffect, transformEffectLocation.position, transformEffectLocation.rotation);

		for(int j = 0; j < weapon1Renderers.Length; j++)
		{
			weapon1Renderers[j].enabled = false;
		}
		
		for(int j = 0; j < weapon2Renderers.Length; j++)
		{
			weapon2Renderers[j].enabled = true;
		}

		// Sampling frame zero before Play poses the model at once; weapon1 and its triggers and
		// colliders shut off right away, but weapon2 is only enabled in CompleteTransform.
		animQueue.SampleFirstFrame ("transform");
		weapon1.StopAttack();
		weapon1.enabled = false;
		weapon = weapon2;
		for(int i = 0; i < autoAttackTriggers1.Length; i++)
		{
			autoAttackTriggers1[i].enabled = false;
		}
		for(int i = 0; i < weapon1Colliders.Length; i++)
		{
			weapon1Colliders[i].enabled = false;
		}

		float delay = animQueue.Play("transform", 1.0f, false);

		StopMovement ();
		// Holds the AI for twice the clip length; CompleteTransform calls Think(0) after one
		// length to release it early.
		Think(delay * 2);
		Debug.Log("TRANSFORMED!");
		StartCoroutine(CompleteTransform(delay));
	}

	/// <summary>
	/// Waits one clip length, then hands animation to controller2 and enables weapon2. It
	/// re-enables the phase-two triggers and colliders only if the boss survived the wait, and then
	/// tells other peers to do the same.
	/// </summary>
	IEnumerator CompleteTransform (float delay)
	{
		yield return new WaitForSeconds(delay);
		Debug.Log("TRANSFORM COMPLETED!");
		controller1.enabled = false;
		animQueue = controller2;
		weapon.animQueue = controller2;
		controller2.enabled = true;
		weapon.StopAttack();
		weapon.enabled = true;

		Think (0);
		if(!dead)
		{
			for(int i = 0; i < autoAttackTriggers2.Length; i++)
			{
				autoAttackTriggers2[i].enabled = true;
			}
			for(int i = 0; i < weapon2Colliders.Length; i++)
			{
				weapon2Colliders[i].enabled = true;
			}
		}
		if(photonView != null)
			photonView.RPC("RPCEndTransform", PhotonTargets.OthersBuffered);
	}

	[RPC]
	void RPCStartTransform ()
	{
		RecycleManager.instance.InstantiateGameObject(transformEffect, transformEffectLocation.position, transformEffectLocation.rotation);

		for(int j = 0; j < weapon1Renderers.Length; j++)
		{
			weapon1Renderers[j].enabled = false;
		}
		
		for(int j = 0; j < weapon2Renderers.Length; j++)
		{
			weapon2Renderers[j].enabled = true;
		}

		animQueue.SampleFirstFrame ("transform");
		weapon1.enabled = false;
		weapon = weapon2;
		for(int i = 0; i < autoAttackTriggers1.Length; i++)
		{
			autoAttackTriggers1[i].enabled = false;
		}
		for(int i = 0; i < weapon1Colliders.Length; i++)
		{
			weapon1Colliders[i].enabled = false;
		}
		
		animQueue.Play("transform", 1.0f, false);
	}

	[RPC]
	void RPCEndTransform ()
	{
		Debug.Log("TRANSFORM COMPLETED!");
		controller1.enabled = false;
		animQueue = controller2;
		weapon.animQueue = controller2;
		controller2.enabled = true;
		weapon.enabled = true;
		if(!dead)
		{
			for(int i = 0; i < autoAttackTriggers2.Length; i++)
			{
				autoAttackTriggers2[i].enabled = true;
			}
			
			for(int i = 0; i < weapon2Colliders.Length; i++)
			{
				weapon2Colliders[i].enabled = true;
			}
		}
	}

	public override void AIUpdateFrame ()
	{
		base.AIUpdateFrame ();
		// Master-only and latched by spawnersActivated, so spawning starts once, on the first
		// frame in which emerging is false.
		if(NetworkManager.isMaster && !spawnersActivated && !emerging)
		{
			spawnersActivated = true;
			for(int i = 0; i < spawners.Length; i++)
			{
				spawners[i].isSpawning = true;
			}
		}

	}

	public override void OnExplodeStart ()
	{
		// Every live spawner that is not yet dead explodes with the boss; this runs on every peer,
		// not just the master.
		for(int i = 0; i < spawners.Length; i++)
		{
			if(spawners[i] != null && spawners[i].gameObject != null && spawners[i].gameObject.activeInHierarchy)
			{
				Stats s = spawners[i].GetComponent<Stats>();
				if(s != null && !s.dead)
					s.Explode ();
			}
		}

		if(NetworkManager.isMaster)
		{
			PhotonViewID[] viewIDs = new PhotonViewID[spawnOnDeath.Length];
			Vector3[] forces = new Vector3[spawnOnDeath.Length];
			for(int j = 0; j < spawnOnDeath.Length; j++)
			{
				// Each cocoon spawns up to 0.5 units off centre in x and z and 1 unit up. The y
				// part is then scaled by 5 for the launch, so offset (0.2, 1, -0.3) launches with
				// velocity change (0.2, 5, -0.3).
				forces[j] = new Vector3(0.5f - Random.value, 1f, 0.5f - Random.value);
				
				GameObject g = RecycleManager.instance.InstantiateGameObject(spawnOnDeath[j], transform.position + forces[j], transform.rotation);
				Cocoon c = g.GetComponent<Cocoon>();
				forces[j].y *= 5.0f;
				if(c != null)
				{
					c.waveSpawn = waveSpawn;
					c.rigidbody.isKinematic = false;
					c.rigidbody.AddForce(forces[j], ForceMode.VelocityChange);
				}
				AI ai = g.GetComponent<AI>();
				if(ai != null)
				{
					ai.waveSpawn = waveSpawn;
				}
				if(NetworkManager.connected)
				{
					PhotonView pv = g.GetComponent<PhotonView>();
					if(pv != null)
					{
						viewIDs[j] = pv.viewID;
					}
				}
			}
			
			if(NetworkManager.connected)
			{
				// Sends the already scaled forces; RPCSpawnCocoons divides y by 5 to rebuild the
				// spawn offset and applies the scaled force unchanged. Slots whose object had no
				// PhotonView keep a default ID.
				photonView.RPC("RPCSpawnCocoons", PhotonTargets.OthersBuffered, viewIDs, forces);		
			}
		}
	}

	[RPC]
	void RPCSpawnCocoons (PhotonViewID[] viewIDs, Vector3[] forces)
	{
		// Bounded by both arrays, so a length mismatch only spawns the common part.
		for(int j = 0; j < viewIDs.Length && j < spawnOnDeath.Length; j++)
		{
			Vector3 force = forces[j];
			force.y /= 5.0f;
			GameObject g = RecycleManager.instance.InstantiateGameObject(spawnOnDeath[j], transform.position + force, transform.rotation, viewIDs[j]);
			Cocoon c = g.GetComponent<Cocoon>();
			if(c != null)
			{
				c.waveSpawn = waveSpawn;
				c.rigidbody.isKinematic = false;
				c.rigidbody.AddForce(forces[j], ForceMode.VelocityChange);
			}
			AI ai = g.GetComponent<AI>();
			if(ai != null)
			{
				ai.waveSpawn = waveSpawn;
			}
		}
	}

	public override void Damage (Transform attacker, float amount, Vector3 location, DamageType type, Collider colliderHit)
	{
		// A hit on any phase-one weapon collider takes a third of the damage, so 30 becomes 10;
		// other colliders take full damage.
		for(int i = 0; i < weapon1Colliders.Length; i++)
		{
			if(weapon1Colliders[i] == colliderHit)
			{
				amount /= 3.0f;
				break;
			}
		}
		base.Damage (attacker, amount, location, type, colliderHit);
	}
}

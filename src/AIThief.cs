/*
 * Drives a seed-stealing creature: on the network master, AIUpdate runs a mode-based state machine
 * that harvests plants, wanders, sells stored fruit, stays inside an optional tether, and chases
 * seeds to eat. Eating a seed starts a three-step evolution across successive AIUpdate calls
 * (GrabSeed → EvolvingAction → EvolvingBloat → EvolvingComplete), which spawns the prefab matched
 * to the eaten pickup type. Other peers do not run the loop; they copy the grab, bloat and
 * evolution through buffered RPCs. Those RPCs rely on consumedFruit, which RPCGrabSeed sets, so
 * the grab RPC must arrive before RPCEvolvingComplete.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class AIThief : AI
{
	/// <summary>
	/// Maps an eaten pickup type to the prefab spawned on evolution; the first entry is the
	/// fallback when no type matches.
	/// </summary>
	public List<Evolved> evolutions;

	/// <summary>
	/// Seed copied from seedTarget when the thief gets within 1 unit, so GRABBING_SEED still has it
	/// even if seedTarget is cleared first.
	/// </summary>
	Pickup seedToGrab;
	/// <summary>
	/// Told about this thief's destruction; set from outside through SetMother.
	/// </summary>
	AIMother mother;
	
	[System.Serializable]
	public class Evolved
	{
		public Pickup.PickupType type;
		public GameObject evolvedPrefab;
	}
	
	/// <summary>
	/// Current state of the AIUpdate machine. EVOLVING_EAT and EVOLVING are the middle steps of
	/// evolution and skip every other check while set.
	/// </summary>
	enum Mode
	{
		IDLE,
		TO_HARVEST,
		TO_SEED,
		ONWAY_TO_SEED,
		GRABBING_SEED,
		TO_WANDER,
		WANDERING,
		RETREATING,
		EVOLVING,
		EVOLVING_EAT,
		RETURN_HOME,
		SELL_FRUIT,
		TETHER_STOP,
		TETHER_STOP_ANGRY
	}
	
	Pickup seedTarget;
	/// <summary>
	/// Pickup type of the last eaten seed; EvolvingComplete and RPCEvolvingComplete use it to
	/// choose the evolution prefab.
	/// </summary>
	Pickup.PickupType consumedFruit;
	public LayerMask seed;
	public LayerMask harvestable;
	public LayerMask mom;
	public LayerMask defenders;
	public bool collectResource;
	
	public float safeRange = 20f;
	public float callForHelpRange = 15f;
	
	public bool collectFruit = true;
	public bool collectSeed = true;
	
	public bool dieOnMutate = true;
	
	public Transform spawnPosition;
	
	[SerializeField]
	Mode mode;
	
	/// <summary>
	/// Eaten seed kept deactivated until evolution finishes, then recycled and cleared.
	/// </summary>
	Pickup eatingSeed;
	
	public void SetMother(AIMother mom)
	{
		mother = mom;
	}
	
	/// <summary>
	/// Runs the base teardown, then tells the mother, if one is set, that this thief is gone.
	/// </summary>
	public override void OnDestroyStats()
	{
		base.OnDestroyStats();
		
		if(mother)
		{
			mother.ThiefDestroyed();
		}
	}
	
	/// <summary>
	/// Picks a wander point, moves there and returns to IDLE. Tethered: a point 0.25–0.5 ×
	/// tetherRange from the tether, e.g. 5–10 units for a range of 20. Untethered: up to 10 units
	/// from the thief horizontally.
	/// </summary>
	void WanderingAction()
	{
		Vector3 pos;
		
		if(tethered)
		{
			pos = (Tools.OnUnitCircle()*tetherRange*(0.25f+Random.value*0.25f));
			pos.y = 0;
			pos = tether.position + pos;
		}
		else
		{
			pos = 10*Random.insideUnitSphere;
			pos.y = 0;
			pos = transform.position+pos;
		}
		
		// An untethered thief more than 20 units from the shuttle walks back toward the shuttle
		// instead of wandering.
		if(!tethered && Shuttle.instance)
		{
			if((transform.position - Shuttle.instance.transform.position).magnitude > 20)
			{
				MoveTo(Shuttle.instance.transform.position);
				mode = Mode.IDLE;
				Think(1f+Random.value);
				return;
			}
		}
		
		MoveTo(pos);
		Think(1f+Random.value);
		mode = Mode.IDLE;
	}
	
	/// <summary>
	/// First evolution step: stops, plays "eat" and waits for that clip's length before AIUpdate
	/// moves on to EvolvingBloat.
	/// </summary>
	void EvolvingAction()
	{
		StopMovement();
		
		animQueue.Play("eat");
		mode = Mode.EVOLVING_EAT;
		Think(animQueue.anim["eat"].length);
	}
	
	void EvolvingBloat()
	{
		// Only the connected master broadcasts; buffering lets peers who join later replay the
		// bloat.
		if(NetworkManager.isMaster && NetworkManager.connected)
		{
			photonView.RPC("RPCEvolvingBloat", PhotonTargets.OthersBuffered);
		}
		if(!dead)
		{
			animQueue.Play("bloat");
			Think(animQueue.GetLength("bloat"));
		}
		mode = Mode.EVOLVING;
	}
	
	[RPC]
	void RPCEvolvingBloat()
	{
		if(!dead)
		{
			animQueue.Play("bloat");
			Think(animQueue.GetLength("bloat"));
		}
		mode = Mode.EVOLVING;
	}
	
	/// <summary>
	/// Final evolution step on the master. It spawns a splatter and the evolved prefab at
	/// spawnPosition (or the thief), hands over waveSpawn, then either ends the thief or pushes the
	/// new creature away and resumes.
	/// </summary>
	void EvolvingComplete()
	{
		if(!dead)
		{
			GameObject evolvingInto = null;
			
			for(int i = 0; i < evolutions.Count; i++)
			{
				if(evolutions[i].type == consumedFruit)
				{
					evolvingInto = evolutions[i].evolvedPrefab;
					break;
				}
			}
			
			// Falls back to the first evolution when none matches consumedFruit.
			if(evolvingInto == null)
			{
				if(evolutions.Count < 1)
				{
					Debug.LogError(name + " cannot evolve - no evolutions set ");
				}
				
				evolvingInto = evolutions[0].evolvedPrefab;
			}
			
			Transform spawnTransform = 
				(spawnPosition) ? spawnPosition : transform;
			
			RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.splatterEffects, spawnTransform.position, spawnTransform.rotation);
			GameObject newAI = RecycleManager.instance.InstantiateGameObject(
				evolvingInto, 
				spawnTransform.position, 
				spawnTransform.rotation);
				
			PhotonView newAIPV = newAI.GetComponent<PhotonView>();
			if(!newAIPV)
			{
				Debug.LogError("NO PHOTON VIEW FOUND ON: "+evolvingInto.name);
			}
			
			// A Cocoon takes waveSpawn directly; any other spawn takes it through its AI
			// component, if it has one.
			if(newAI.GetComponent<Cocoon>())
			{
				newAI.GetComponent<Cocoon>().waveSpawn = waveSpawn;
			}else
			{
				AI newAIBase = newAI.GetComponent<AI>();
				if(newAIBase)
				{
					newAIBase.waveSpawn = waveSpawn;
				}
			}
				
			
			if(dieOnMutate)
			{
				// Marks the thief dead without counting a kill before raising the mutate event;
				// Consume follows after the RPC and seed cleanup.
				noKillDeath = true;
				dead = true;
			
				GameEventManager.instance.OnMutate(this, newAI.GetComponent<Item>());
			}
			else
			{
				GameEventManager.instance.OnSpawn(newAI.GetComponent<Item>());
			
				// Default push is 2 units/s backward and 10 up; a set spawnPosition replaces it
				// with 10 units/s along that transform's forward.
				Vector3 kickAwayForce = transform.forward * -2f;
				kickAwayForce.y = 10f;
			
				if(spawnPosition)
				{
					kickAwayForce = spawnPosition.forward * 10f;
				}
			
				newAI.rigidbody.isKinematic = false;
				newAI.rigidbody.AddForce(kickAwayForce, ForceMode.VelocityChange);
			}
			
			if(NetworkManager.connected && photonView && newAIPV)
			{
				// Sends the new object's view ID so peers create their copy with the same network
				// identity.
				photonView.RPC("RPCEvolvingComplete", PhotonTargets.OthersBuffered, newAIPV.viewID);
			}
			
			if(eatingSeed)
			{
				RecycleManager.instance.Recycle(eatingSeed.gameObject);
				eatingSeed = null;
			}
			
			if(dieOnMutate)
			{
				Consume();
			}else
			{
				mode = Mode.IDLE;
				
				ResumeMovement();
		
				Think(0.1f);
			}
		}
	}
	
	[RPC]
	void RPCEvolvingComplete(PhotonViewID viewID)
	{
		GameObject evolvingInto = null;
			
		for(int i = 0; i < evolutions.Count; i++)
		{
			if(evolutions[i].type == consumedFruit)
			{
				evolvingInto = evolutions[i].evolvedPrefab;
				break;
			}
		}
		
		if(evolvingInto == null)
		{
			if(evolutions.Count < 1)
			{
				Debug.LogError(name + " cannot evolve - no evolutions set ");
			}
			
			evolvingInto = evolutions[0].evolvedPrefab;
		}
		
		RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.splatterEffects, transform.position, transform.rotation);
		GameObject newAI = RecycleManager.instance.InstantiateGameObject(evolvingInto, transform.position, transform.rotation, viewID);
		
		Debug.Log(name+" ("+photonView.viewID+") evolved into "+ newAI.name+" ("+viewID+")");
		
		if(dieOnMutate)
			GameEventManager.instance.OnMutate(this, newAI.GetComponent<Item>());
		else
			GameEventManager.instance.OnSpawn(newAI.GetComponent<Item>());
	}
	
	public override void AIUpdate()
	{
		// Only the master, or an object with no photonView, runs the decision loop.
		if(!NetworkManager.isMaster && photonView)
		{
			return;
		}
		
		if(debugThinking)
		{
			Debug.Log(name+" run AI loop: "+mode);
		}

		// Drops a seed target that has been deactivated.
		if(seedTarget && !seedTarget.gameObject.activeInHierarchy)
		{
			seedTarget = null;
		}
		
		// Evolution steps take priority over everything else, including tether checks.
		if(mode == Mode.EVOLVING)
		{
			EvolvingComplete();
			return;
		}
		else if(mode == Mode.EVOLVING_EAT)
		{
			EvolvingBloat();
			return;
		}
		
		if(tethered)
		{
			if(tether == null || !tether.gameObject.activeInHierarchy)
			{
				tether = null;
				
				if(explodeOnLoseTether)
				{
					Explode();
					return;
				}
				
				tethered = false;
				
				if(debugThinking)
				{
					Debug.Log(name+" lost tether");
				}
				
				mode = Mode.IDLE;
				return;
			}
			else
			{
				// Tether limits are not enforced while returning home, stopping, evolving,
				// grabbing a seed or selling fruit.
				if(mode != Mode.RETURN_HOME && 
					mode != Mode.TETHER_STOP &&
					mode != Mode.TETHER_STOP_ANGRY &&
					mode != Mode.EVOLVING &&
					mode != Mode.EVOLVING_EAT &&
					mode != Mode.GRABBING_SEED &&
					mode != Mode.SELL_FRUIT)
				{
					Vector3 tetDist = (transform.position - tether.position);
					tetDist.y = 0;
					
					float tetheringRange = tetherRange;
					// Idle and wandering thieves must stay within half the tether range, e.g. 10
					// for a tetherRange of 20.
					if(mode == Mode.IDLE || mode == Mode.TO_WANDER || mode == Mode.WANDERING)
					{
						//don't roam as far
						tetheringRange = tetherRange/2f;
					}
					
					if(tetDist.magnitude > tetheringRange)
					{
						bool ignoreTether = false;
					
						// Outside the range, a seed target (when ONWAY_TO_SEED) or an enemy target
						// still within tethering range of the tether lets the chase go on; idle
						// and wandering modes never get this exception.
						if(mode != Mode.IDLE && mode != Mode.TO_WANDER && mode != Mode.WANDERING)
						{
							if(mode == Mode.ONWAY_TO_SEED && seedTarget)
							{
								Vector3 seedTargetThiefVec = (seedTarget.transform.position - tether.position);
								seedTargetThiefVec.y = 0;
							
								if(seedTargetThiefVec.magnitude < tetheringRange)
								{
									//it's okay to go after that seed because it is within tethering range
									ignoreTether = true;
								}
							}
							else if(target)
							{
								Vector3 enemyTargetThiefVec = (target.position - tether.position);
								enemyTargetThiefVec.y = 0;
								
								if(enemyTargetThiefVec.magnitude < tetheringRange)
								{
									ignoreTether = true;
								}
							}
						}
						
						if(!ignoreTether)
						{
							StopMovement();
							
	
							SetAgentVelocity(Vector3.zero);
							
							if(debugThinking)
							{
								Debug.Log(name+" tether triggered, mode: "+mode+" range: "+tetheringRange+" distance: "+tetDist.magnitude);
							}
							
							// An interrupted seed chase plays the angry variant; both stop modes
							// then lead to RETURN_HOME.
							if(seedTarget)
							{
								mode = Mode.TETHER_STOP_ANGRY;
							}
							else
							{
								mode = Mode.TETHER_STOP;
							}
							
							target = null;
							seedTarget = null;
							
							Think(0);
						}
					}
				}
			}
		}
		
		// A full fruit store forces selling ahead of any seed search below.
		if(mode != Mode.SELL_FRUIT &&
			fruitCollector && fruitCollector.fruitStored == fruitCollector.maxFruitStored)
		{
			mode = Mode.SELL_FRUIT;
		}
		
		if(mode != Mode.TO_SEED && 
			mode != Mode.RETURN_HOME && 
			mode != Mode.TETHER_STOP &&
			mode != Mode.TETHER_STOP_ANGRY &&
			mode != Mode.ONWAY_TO_SEED &&
			mode != Mode.GRABBING_SEED &&
			mode != Mode.SELL_FRUIT)
		{
			// Looks for seeds only while there is room in the seed or fruit store. The search
			// centres on the tether within tetherRange, or on the thief within 100.
			if((seeds && seeds.seedStored < seeds.maxSeedStored) || 
				(fruitCollector && fruitCollector.fruitStored < fruitCollector.maxFruitStored))
			{
				seedTarget = FindClosestUnlockedSeed((tethered) ? 
					tether : transform, 
					seed, 
					(tethered) ? 
						tetherRange : 
						100,
					collectFruit,
					collectSeed,
					collectResource, 
					isEnemy);
					
				if(seedTarget)
				{
					
					if(debugThinking)
					{
						Debug.Log(name+" found a seed "+seedTarget);
					}
					
					AttackTransform(seedTarget.transform);
					
					ResumeMovement();
					
					threatLevel = ThreatLevel.AGGRESSIVE;
					mode = Mode.TO_SEED;
				}
				else
				{
									
					seedTarget = null;
				}
			}
		}
		
		
		
		if(!stopped)
		{
			CheckPathDestination();
		}
		
		// Mode handlers; most set the next mode and pass a delay to Think for the following pass.
		switch(mode)
		{
			
			case Mode.TETHER_STOP:
				animQueue.Play("tethered");
				Think(animQueue.GetLength("tethered"));
				
				if(debugThinking)
				{
					Debug.Log(name+" Tethered");
				}
				
				mode = Mode.RETURN_HOME;
				break;
				
			case Mode.TETHER_STOP_ANGRY:
				animQueue.Play("tethered angry");
				Think(animQueue.GetLength("tethered angry"));
				
				if(debugThinking)
				{
					Debug.Log(name+" Tethered angry");
				}
				
				mode = Mode.RETURN_HOME;
				break;
				
			case Mode.IDLE:
				
				// Stored fruit is sold first; a missing sell point defaults to the shuttle's
				// collection point.
				if(fruitCollector != null && fruitCollector.fruitStored > 0)
				{
					if(sellPoint == null)
					{
						sellPoint = Shuttle.instance.fruitCollectionPoint;
					}
					mode = Mode.SELL_FRUIT;
				}
				else
				{
					// The search radius is tetherRange when tethered, otherwise 30*30. A target 4
					// units away or closer leads to wandering instead.
					SetTarget(FindClosestTarget((tethered) ? 
						tether : transform, harvestable, (tethered) ? tetherRange : 30*30));
				
					if(target && (target.position - transform.position).magnitude > 4)
					{
						mode = Mode.TO_HARVEST;
						
						ResumeMovement();
						
						MoveTo(target.position);
						Think(1f+Random.value);
					}
					else
					{
						mode = Mode.TO_WANDER;
						Think(1f+Random.value);
					}
				}
				
				break;
				
			case Mode.RETURN_HOME:
				// Home means within half the tether range. Otherwise it heads to a point a quarter
				// of the range from the tether on its own side, e.g. 5 units out for a range of
				// 20.
				if((transform.position - tether.position).magnitude < tetherRange/2f)
				{	
					mode = Mode.IDLE;
					
					if(debugThinking)
					{
						Debug.Log(name+" returned home");
					}
					ResumeMovement();
					MoveTo(transform.position);
					
					Think(0.5f);
					
					threatLevel = ThreatLevel.SAFE;
				}
				else
				{
					threatLevel = ThreatLevel.AGGRESSIVE;
					ResumeMovement();
					MoveTo(tether.position+(transform.position-tether.position).normalized * tetherRange * 0.25f);
					Think(0.5f);
				}
				break;
				
			case Mode.SELL_FRUIT:
				if(sellPoint == null)
				{
					mode = Mode.IDLE;
				}
				else
				{
					// Selling stops once the store is empty or no sell point exists.
					if(fruitCollector.fruitStored == 0)
					{
						mode = Mode.IDLE;
					}
					else
					{
						if(debugThinking)
						{
							Debug.Log(name+" moving to sell fruit at "+sellPoint);
						}
					
						ResumeMovement();
					
						MoveTo(sellPoint.transform.position);
						Think(0.5f);
					}
				}
				break;
				
			case Mode.TO_HARVEST:
				// Within 2 units the harvest trip ends. An unreachable plant is excluded so the
				// next IDLE search skips it.
				if(target && (target.position - transform.position).magnitude > 2)
				{
					if(!CheckPathToTarget(2))
					{
						if(debugThinking)
						{
							Debug.Log(name+" cannot path to plant at "+target.position);
						}
						
						ExcludeTarget(target);
						target = null;
						mode = Mode.IDLE;
					}
					else
					{
						ResumeMovement();
					
						MoveTo(target.position);
					}
				}
				else
				{
					ResumeMovement();
					MoveTo(transform.position);
					
					mode = Mode.IDLE;
				}
				Think(1f+Random.value);
				break;
				
			case Mode.TO_SEED:
				if(seedTarget == null)
				{
					mode = Mode.IDLE;
				}
				else
				{
					ResumeMovement();
					
					MoveTo(seedTarget.transform.position);
					mode = Mode.ONWAY_TO_SEED;
					Think(0.5f);
				}
				break;
				
			case Mode.ONWAY_TO_SEED:
				Think(0.5f);
				
				if(seedTarget == null)
				{
					if(debugThinking)
					{
						Debug.Log(name+" lost seed target");
					}
					mode = Mode.IDLE;
				}
				else if(!CheckPathToTarget(1))
				{
					if(debugThinking)
					{
						Debug.Log(name+" cannot path to seed");
					}
				
					ExcludeTarget(seedTarget.transform);
					seedTarget = null;
					target = null;
					mode = Mode.IDLE;
				
					if(debugThinking)
					{
						Debug.Log(name+" lost seedTarget, finding a new one");
					}
				}
				else
				{
					ResumeMovement();
					
					MoveTo(seedTarget.transform.position);
				
					// Within 1 unit it halts and grabs on the next pass, since Think(0) gives no
					// delay.
					if((seedTarget.transform.position - transform.position).magnitude < 1)
					{
						if(debugThinking)
						{
							Debug.Log(name+" is in range to grab seed");
						}
						mode = Mode.GRABBING_SEED;
						
	
						SetAgentVelocity(Vector3.zero);
						StopMovement();
						
						seedToGrab = seedTarget;
						Think(0);
					}
				}
				break;
				
			case Mode.GRABBING_SEED:
				// The seed may have been deactivated during the halt; the thief then plays "lost
				// him" and goes idle.
				if(seedToGrab && seedToGrab.gameObject.activeInHierarchy)
				{
					GrabSeed(seedToGrab);
				}
				else
				{
					//could not grab seed, it's gone!
					animQueue.Play("lost him");
					mode = Mode.IDLE;
					ResumeMovement();
				}
				break;
				
			
			case Mode.TO_WANDER:
				// WanderingAction sets the mode back to IDLE itself.
				mode = Mode.WANDERING;
				WanderingAction();
				break;
				
			case Mode.WANDERING:
				//nothing...
				break;
		}
	}
	
	/// <summary>
	/// Editor line from the thief to its seed target.
	/// </summary>
	public void OnDrawGizmos()
	{
		if(seedTarget)
		{
			Gizmos.DrawLine(transform.position, seedTarget.transform.position);
		}
	}
	
	/// <summary>
	/// Shows the tether range as a yellow wire sphere when selected.
	/// </summary>
	public void OnDrawGizmosSelected()
	{
		if(tethered && tether != null)
		{
			Gizmos.color = Color.yellow;
			Gizmos.DrawWireSphere(tether.position, tetherRange);
		}
	}
	
	/// <summary>
	/// Clears seed, target, mode and threat state so a recycled thief starts fresh in IDLE.
	/// </summary>
	public override void AIOnRecycling()
	{
		base.AIOnRecycling();
		
		eatingSeed = null;
		seedTarget = null;
		
		target = null;
		
		mode = Mode.IDLE;
		
		threatLevel = ThreatLevel.SAFE;
	}
	
	/// <summary>
	/// With evolutions defined, it records the seed type, hides the seed and starts evolving; when
	/// connected it first tells peers with the seed's view ID. Without evolutions, it excludes the
	/// seed and goes idle.
	/// </summary>
	void GrabSeed(Pickup _seed)
	{
		if(evolutions.Count > 0)
		{
			if(NetworkManager.connected)
			{
				photonView.RPC("RPCGrabSeed", PhotonTargets.OthersBuffered, _seed.photonView.viewID);
				
				GameEventManager.instance.OnEat(this, _seed);
				
				consumedFruit = _seed.pickupType;
				_seed.gameObject.SetActive(false);
	
				eatingSeed = _seed;
				
				EvolvingAction();
			}
			else
			{
				GameEventManager.instance.OnEat(this, _seed);
				
				consumedFruit = _seed.pickupType;
				_seed.gameObject.SetActive(false);
	
				eatingSeed = _seed;
				
				EvolvingAction();
			}
		}
		else
		{
			//nothing to evolve into: leave the seed be
			ExcludeTarget(_seed.transform);
			mode = Mode.IDLE;
			ResumeMovement();
		}
	}
	
	[RPC]
	void RPCGrabSeed(PhotonViewID viewID)
	{
		PhotonView pv = PhotonView.Find(viewID.ID);
				
		if(pv)
		{
			Pickup seed = pv.GetComponent<Pickup>();
			
			GameEventManager.instance.OnEat(this, seed);
			seed.gameObject.SetActive(false);
			
	    	consumedFruit = seed.pickupType;
			eatingSeed = seed;
			
			EvolvingAction();
		}
	}
	
	public override void GUIStuff()
	{
		base.GUIStuff();
	}
}

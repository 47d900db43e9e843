/*
 * Runs a creature that finds others of its kind on the wormlings layers, walks to them and absorbs
 * them, growing with each merge until it has absorbed enough to be swapped for the evolveInto
 * prefab. On the master client, AIUpdate runs a three-mode state machine. IDLE looks for a target
 * or wanders, GO_TO_TARGET walks closer and calls TryToMutate once in reach, and EVOLVING finishes
 * the merge on the next update. A child trigger made in Wakeup can also start a merge on contact.
 * Merge stages and the final swap reach other clients as buffered RPCs, and AIOnRecycling resets
 * the counters and scale.
 */
using UnityEngine;
using System;
using System.Linq;

public class AIWormling : AI
{
	[SerializeField]
	private Mode mode;
	
	public LayerMask wormlings;
	
	public GameObject evolveInto;
	
	/// <summary>
	/// EvolvingComplete swaps this wormling out once evolveCount reaches this value; from the
	/// starting count of 1 and the default of 3, the second merge triggers the swap.
	/// </summary>
	public int wormlingsNeeded = 3;
	/// <summary>
	/// Number of wormlings this one is made of; a wormling may only absorb another whose count is
	/// equal or smaller.
	/// </summary>
	internal int evolveCount = 1;
	/// <summary>
	/// True from EvolvingAction until the merge finishes, and while set no other wormling can
	/// absorb this one.
	/// </summary>
	internal bool evolving = false;
	
	Vector3 baseScale;
	float mergeTime;
	/// <summary>
	/// Cumulative growth multiplier, which AIAlwaysUpdate uses together with mergeTime to animate
	/// the size change.
	/// </summary>
	float bloatScale = 1;
	
	public float bloatScalePerWorm = 1.5f;
	public float seekDistance = 10;
	
	
	public override void Attack (Collider _target)
	{
		base.Attack (_target);
		
		if(this.target != null)
			this.mode = Mode.GO_TO_TARGET;
		else
			mode = Mode.IDLE;
	}
	
	void WanderingAction()
	{
		// don't wander on the spot
		Vector3 wander = 10 * UnityEngine.Random.insideUnitSphere;
		// Zeroing y keeps the wander point on the ground plane.
		wander.y = 0;
		MoveTo(transform.position + wander);
		Think(3);
		// Back to IDLE, so the next AIUpdate searches for a target again.
		mode = Mode.IDLE;
		ResumeMovement();
	}
	
	void EvolvingAction()
	{
		// Dont evolve on end screen
		if(Level.instance && Level.instance.Ended())
			return;
		
		evolving = true;
		StopMovement();
		// The bloat animation plays only while alive, but mode still becomes EVOLVING, and
		// EvolvingComplete does nothing for a dead wormling.
		if(!dead)
		{
			animQueue.Play("bloat");
			Think(animQueue.anim["bloat"].length);
		}
		if(NetworkManager.connected)
		{
			// OthersBuffered makes clients that join later replay the bloat as well.
			photonView.RPC ("RPCEvolvingAction", PhotonTargets.OthersBuffered);
		}
		mode = Mode.EVOLVING;
	}
	
	[RPC]
	void RPCEvolvingAction()
	{
		animQueue.Play("bloat");
	}
	
	public override void Startup ()
	{
		base.Startup ();
		baseScale = transform.localScale;
	}

	void EvolvingComplete()
	{
		if(!dead)
		{
			evolveCount++;
			// Trace with defaults: the first merge raises evolveCount from 1 to 2 and takes the
			// else branch to bloat; the second raises it to 3 and spawns evolveInto.
			if(evolveCount >= wormlingsNeeded)
			{
				RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.splatterEffects, transform.position, transform.rotation);
				Vector3 spawnPos = transform.position;
				NavMeshHit hit;
				// The spawn point snaps to the nav mesh within 10 units only when the evolved
				// prefab has a NavMeshAgent; otherwise the current position is used.
				if(evolveInto.GetComponent<NavMeshAgent>() != null && NavMesh.SamplePosition(spawnPos, out hit, 10f, -1))
				{
					spawnPos = hit.position;
				}
				GameObject newWorm = RecycleManager.instance.InstantiateGameObject(evolveInto, spawnPos, transform.rotation);
				AI ai = newWorm.GetComponent<AI>();
				if(ai)
				{
					ai.PlayBirthAnimation();
					ai.waveSpawn = waveSpawn;
				}
				this.noKillDeath = true;
				// Marking this wormling dead makes later TryToMutate and EvolvingComplete calls on
				// it return early.
				dead = true;

				GameEventManager.instance.OnMutate(this, newWorm.GetComponent<Item>());
				
				if(NetworkManager.connected && photonView)
				{
					var worm_view = newWorm.GetComponent<PhotonView>();
					// The new worm's view ID is sent so clients create their copy with the same
					// network identity.
					photonView.RPC("RPCEvolvingComplete", PhotonTargets.OthersBuffered, worm_view.viewID, spawnPos, transform.rotation);
				}
				
				// destroy me last
				CombineWormling();
			}
			else
			{
				// With the default 1.5, bloatScale goes from 1 to 1.5 on the first stage.
				bloatScale *= bloatScalePerWorm;
				if(NetworkManager.connected && photonView)
				{
					photonView.RPC ("RPCEvolvingStage", PhotonTargets.OthersBuffered);
				}
				this.mergeTime = NetworkManager.time;
				mode = Mode.IDLE;
				evolving = false;
				Think(1);
				
				GameEventManager.instance.OnMutate(this, this);
			}
		}
	}
	
	[RPC]
	void RPCEvolvingStage()
	{
		bloatScale *= bloatScalePerWorm;
		mergeTime = NetworkManager.time;
		// Clients also increment evolveCount so their count stays in step with the master's.
		evolveCount++;
		GameEventManager.instance.OnMutate(this, this);
	}
	
	[RPC]
	void RPCEvolvingComplete(PhotonViewID viewID, Vector3 position, Quaternion rotation)
	{
		var newWorm = RecycleManager.instance.InstantiateGameObject(evolveInto, position, rotation, viewID);
		AI ai = newWorm.GetComponent<AI>();
		if(ai)
		{
			ai.PlayBirthAnimation();
		}
		GameEventManager.instance.OnMutate(this, newWorm.GetComponent<Item>());
	}
	
	public override void AIAlwaysUpdate()
	{
		base.AIAlwaysUpdate();
		if(bloatScale > 1)
			this.transform.localScale = Vector3.Lerp(baseScale * bloatScale / bloatScalePerWorm, baseScale * bloatScale, NetworkManager.time - mergeTime);
	}
	
	public void WormlingTriggerHit(Collider col)
	{
		// A destroyed Unity object compares false here.
		if(!this)
			return;
		
		if(!this.gameObject.activeInHierarchy)
			return;
		
		if(mode == Mode.EVOLVING)
			return;

		// Only the master decides merges, and clients follow through the RPCs.
		if(!NetworkManager.isMaster)
			return;
		
		// same sex
		if(col.gameObject.layer == this.gameObject.layer)
		{
			Rigidbody rb = col.rigidbody;
			// Falls back to the rigidbody the collider is attached to, which may sit on a parent.
			if(rb == false)
				rb = col.attachedRigidbody;
			if(rb)
			{
				AIWormling wormling = rb.GetComponent<AIWormling>();
				if(wormling && !wormling.evolving && wormling.evolveCount <= this.evolveCount)
				{
					wormling.CombineWormling();
					this.EvolvingAction();
				}
			}	
		}
	}
	
	public override void Wakeup ()
	{
		base.Wakeup ();
		// Builds a child trigger of radius 0.5 whose WormlingTrigger component holds a reference
		// back to this wormling.
		GameObject colinfo = new GameObject();
		colinfo.name = "wormling trigger";
		colinfo.transform.parent = transform;
		colinfo.transform.position = transform.position;
		colinfo.transform.rotation = transform.rotation;
		SphereCollider scol = colinfo.AddComponent<SphereCollider>();
		scol.isTrigger = true;
		scol.radius = 0.5f;
		var worm = colinfo.AddComponent<WormlingTrigger>();
		worm.wormling = this;
	}
	
	public override void AIUpdate()
	{
		base.AIUpdate();
		
		if(!NetworkManager.isMaster)
			return;
		
		// Don't do anything from here on in if the level has ended
		if(Level.instance && Level.instance.Ended())
			return;
		
		// EVOLVING is handled one update after EvolvingAction, before the switch runs.
		if(mode == Mode.EVOLVING)
		{
			EvolvingComplete();
			return;
		}
		switch(mode)
		{
		case Mode.IDLE:
			// Excluding its own transform keeps FindClosestTarget from returning this wormling.
			ExcludeTarget(this.transform, true);
			SetTarget(FindClosestTarget(wormlings, seekDistance, 0, typeof(AIWormling)));
			if(target)
			{
				mode = Mode.GO_TO_TARGET;
				break;
			}
			WanderingAction();
			break;
		
		case Mode.GO_TO_TARGET:
			if(!target)
			{
				mode = Mode.IDLE;
			}
			else
			{
				Debug.DrawLine(transform.position, target.position, Color.green);
				// Reach grows with size: 0.5 units at count 1 and 1.0 at count 2.
				if((target.transform.position - transform.position).magnitude < 0.5f * evolveCount)
				{
					this.TryToMutate();
				}
				else
				{
					MoveTo(target.transform.position);
					Think(1);
				}
			}
			break;
		}
	}
	
	public void CombineWormling()
	{
		this.noKillDeath = true;
		this.Consume();
	}
	
	public void TryToMutate()
	{
		if(target)
		{
			AIWormling wormling = target.GetComponent<AIWormling>();
			if(wormling)
			{

				if(wormling.dead)
					return;		
				if(wormling.evolving)
					return;
				
				if(dead)
					return;
				// A larger wormling can't be absorbed; it will absorb this one instead.
				if(wormling.evolveCount > this.evolveCount)
					return;

				wormling.CombineWormling();
				this.EvolvingAction();
			}
		}
	}
	
	public void OnDrawGizmos()
	{
		if(target)
		{
			Gizmos.DrawLine(transform.position, target.position);
		}
	}
	
	public override void AIOnRecycling()
	{
		base.AIOnRecycling();
		
		mode = Mode.IDLE;
		this.target = null;
		this.evolving = false;
		noKillDeath = false;
		bloatScale = 1;
		evolveCount = 1;
		// baseScale was captured in Startup, so the recycled object returns to its unbloated size.
		transform.localScale = baseScale;	
	}

	public override void GUIStuff ()
	{
		base.GUIStuff ();
	}
	
	private enum Mode
	{
		IDLE,
		GO_TO_TARGET,
		EVOLVING
	}
}

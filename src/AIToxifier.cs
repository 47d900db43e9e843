/*
 * Runs a toxifier enemy whose master client moves it through a small state machine: idle wandering
 * and target seeking, then an activation animation, then a stationary spawning phase. Timing hangs
 * on toxifierSpawnTime, which is reset at startup, at recycling and whenever no target is held.
 * Once enough time has passed, the unit stops its nav agent, doubles its booster range and turns
 * its spawner on. Other clients copy each stage through RPCs, and Wakeup captures the range and
 * avoidance values that recycling puts back.
 */
using UnityEngine;
using System.Collections.Generic;

public class AIToxifier : AI
{
	public List<GameObject> spawns;
	public LayerMask helpers;
	
	enum Mode
	{
		IDLE,
		GET_IN_RANGE,
		SPAWNING,
		TOXIFYING,
	}
	
	[SerializeField]
	Mode mode;
	
	public Booster booster;
	
	public float autoToxifyTime;
	public LayerMask attractor;
	
	float toxifierSpawnTime;
	int baseRange;
	
	ObstacleAvoidanceType baseAvoidance;
	
	Spawner spawner;
	
	float lastHelpCall;

    float callForHelpRange = 15f;
    public float getWithinRange = 25.0f;
    public float spawnDelay = 10.0f;
	
	void Wander()
	{
		// The random offset is flattened onto the ground plane, so the unit wanders up to 10 units
		// horizontally.
		Vector3 pos = 10*Random.insideUnitSphere;
		pos.y = 0;
		MoveTo(transform.position+pos);
		
		Think(3.0f);
		
		mode = Mode.IDLE;
	}
	
	void FindTarget()
	{
		// Once autoToxifyTime has passed since the last reset, the unit toxifies wherever it
		// stands.
		if(NetworkManager.time > (toxifierSpawnTime + autoToxifyTime))
		{
			Debug.Log("Bored, toxifying");
			//start toxifying
			StartToxify();
		}else
		{
			Collider targ = FindClosestTarget(attractor, 100);
			if(targ)
			{
				if(targ != targetCollider)
				{
					SetTarget(targ);
				}
				else if(!CheckPathToTarget(getWithinRange))
				{
					//reset spawn time because we can't path to this target
					toxifierSpawnTime = NetworkManager.time;
				}
				
				ResumeMovement();
			}
			
			if(target)
			{
				if((target.transform.position - transform.position).magnitude < getWithinRange)
				{
					// Near a target the unit waits a quarter of autoToxifyTime: with
					// autoToxifyTime 40 it toxifies after 10 seconds and wanders before then.
					if(NetworkManager.time > (toxifierSpawnTime + (autoToxifyTime/4.0f)))
					{
						//start toxifying
						StartToxify();
					}
					else
					{
						//boredom
						Wander();
					}
				
				}
				else
				{
					MoveTo(target.transform.position);
									
					Think(1.0f);
				}	
			}
			else
			{
				// With no target the timer keeps resetting, so the wait only builds while a target
				// is held.
				toxifierSpawnTime = NetworkManager.time;
				
				Wander();
				Think(3.0f);
			}
		}
	}
	
	void StartToxify()
	{
		StopMovement();
		
		agent.velocity = Vector3.zero;
		agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
		
		
		// The agent is turned off so the unit stays put while it spawns; recycling turns it back
		// on.
		agent.enabled = false;
		
		sound.Play("startup");
		
		if(!dead)
		{
			animQueue.Play("activate");
			
			sound.Play("activate");
			
			// The wait matches the activate clip, so CompleteToxify runs through AIUpdate only
			// after the animation.
			Think(animQueue.GetLength("activate"));
			
			mode = Mode.TOXIFYING;
			
			if(NetworkManager.instance)
			{
				photonView.RPC("RPCStartToxify", PhotonTargets.Others);
			}
		}
	}
	
	[RPC]
	void RPCStartToxify()
	{
		sound.Play("startup");
		
		if(!dead)
		{
			animQueue.Play("activate");
			
			sound.Play("activate");
			
			mode = Mode.TOXIFYING;

			Think(animQueue.GetLength("activate"));
		}
	}
	
	void CompleteToxify()
	{	
		if(!dead)
		{	
			animQueue.Play("toxifying");
			
			sound.Play("toxifying");
			
			booster.range = baseRange * 2;
			
			spawner.isSpawning = true;
			
			mode = Mode.SPAWNING;
			
			// The RPC is buffered so clients that join later also see the unit spawning.
			photonView.RPC("RPCCompleteToxify", PhotonTargets.OthersBuffered);
		}
	}
	
	[RPC]
	void RPCCompleteToxify()
	{	
		
		animQueue.Play("toxifying");
		
		sound.Play("toxifying");
		
		booster.range = baseRange * 2;
		
		spawner.isSpawning = true;
		
		mode = Mode.SPAWNING;
	}
	
	public override void Wakeup ()
	{
		base.Wakeup ();

		baseAvoidance = agent.obstacleAvoidanceType;
		// These baselines let AIOnRecycling undo the doubled range and the cleared avoidance.
		baseRange = booster.range;
		
		spawner = GetComponent<Spawner>();
		
		spawner.isSpawning = false;
	}
	
	public override void Startup ()
	{
		toxifierSpawnTime = NetworkManager.time;
		
		base.Startup ();
		
		booster.Enable();
	}

    public float GetSpawnTime()
    {
        return spawnDelay;
    }

	public override void IAmBeingAttackedBy (Transform _attacker, float amount)
	{
		base.IAmBeingAttackedBy (_attacker, amount);
		
		// Help calls are limited to one every 3 seconds, and they reach every other AI within
		// callForHelpRange.
		if(NetworkManager.time - lastHelpCall > 3.0f)
		{
			AI[] allAI = FindObjectsOfType(typeof(AI)) as AI[];
			foreach(AI ai in allAI)
			{
				if(ai != this)
				{
					if((ai.transform.position - transform.position).magnitude < callForHelpRange)
					{
						ai.HelpDefendAgainst(_attacker, amount);
					}
				}
			}
			
			lastHelpCall = NetworkManager.time;
		}
		
		threatLevel = ThreatLevel.THREATENED;	
		forgetTimer = NetworkManager.time+forgetDelay;	
	}
	
	public override void AIUpdate ()
	{
		base.AIUpdate ();
		
		if(!NetworkManager.isMaster) 
		{
			return;
		}
		
		switch(mode)
		{
			// Spawning is a final state; only recycling puts the unit back to idle.
			case Mode.SPAWNING:
				break;
			
			case Mode.TOXIFYING:
				
				CompleteToxify();
				
				break;
				
			case Mode.IDLE:
				
				FindTarget();
				
				break;
		}
	}
	
	public override void AIOnRecycling ()
	{
		base.AIOnRecycling ();
		
		StopAllCoroutines();
		
		mode = Mode.IDLE;
		
		if(booster)
		{
			booster.range = baseRange;
		}
		
		if(agent)
		{
			agent.enabled = true;
			agent.obstacleAvoidanceType = baseAvoidance;
		}
		
		toxifierSpawnTime = NetworkManager.time;
		
		if(spawner)
		{
			spawner.isSpawning = false;
		}
	}

	public override void GUIStuff ()
	{
		base.GUIStuff ();
	}
	
	public override void AIOnMasterClientSwitched (PhotonPlayer newMaster)
	{
		// The RPC handlers don't turn off the agent, so a client that becomes master while
		// spawning freezes it here.
		if(mode == Mode.SPAWNING)
		{
			StopMovement();
			
			agent.velocity = Vector3.zero;
			agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
			
			
			agent.enabled = false;
		}
	}
}

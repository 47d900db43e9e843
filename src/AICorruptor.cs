/*
 * Runs a plant-corrupting enemy as a three-mode state machine on the master. In IDLE it looks for
 * an uncorrupted plant whose fruit type matches an entry in corruptions; in GET_IN_RANGE it walks
 * to the plant and turns to face it. In CORRUPTING it waits out the corrupt animation, then
 * replaces the field's plant with the matching corrupted prefab. Other peers replay the animation,
 * effect and plant swap through buffered RPCs keyed by field view ID and corruption index. When
 * attacked, it asks nearby AIs for help at most once every three seconds.
 */
using UnityEngine;

public class AICorruptor : AI
{
	/// <summary>
	/// Each entry maps a fruit pickup type to its corrupted prefab and spawn effect; the chosen
	/// index is sent over the network, so the list order must match on every peer.
	/// </summary>
	public System.Collections.Generic.List<Corrupted> corruptions;
	public LayerMask corruptable;
	public LayerMask helpers;

	[SerializeField]
	Mode mode;

	PlantSeedMaker targetPlant;

	/// <summary>
	/// Index into corruptions for the current target, set by FindTarget.
	/// </summary>
	int corruption;
	public GameObject corruptionEffect;
	GameObject activeCorruptionEffect;
	/// <summary>
	/// NetworkManager.time of the last call for help, used to space calls more than three seconds
	/// apart.
	/// </summary>
	float lastHelpCall;
	public float callForHelpRange = 15;

	public float corruptRange = 2f;

	public float corruptionEffectDelay = 0.5f;

	void Wander ()
	{
		// More than 20 units from the shuttle, it walks back toward the shuttle and thinks 1 to 2
		// seconds; otherwise it picks a random point up to 10 units away on the horizontal plane
		// and thinks 3 seconds.
		if(Shuttle.instance != null)
		{
			if((transform.position - Shuttle.instance.transform.position).magnitude > 20)
			{
				MoveTo(Shuttle.instance.transform.position);
				Think(1 + Random.value);
				mode = Mode.IDLE;
				return;
			}
		}
		Vector3 pos = 10 * Random.insideUnitSphere;
		pos.y = 0;
		MoveTo(transform.position + pos);
		Think (3);
		mode = Mode.IDLE;
	}

	void FindTarget ()
	{
		// A plant is only taken when its fruit prefab has a Pickup whose type matches a corruption
		// entry; the first match wins, locks the plant and sets GET_IN_RANGE. Any failure clears
		// targetPlant and target, which sends AIUpdate to Wander.
		targetPlant = FindClosestUncorruptedPlant(corruptable);
		if(targetPlant != null)
		{
			target = targetPlant.transform;
			if(targetPlant.fruitPrefab != null)
			{		
				Pickup pickup = targetPlant.fruitPrefab.GetComponent<Pickup>();
				if(pickup != null)
				{
					for(int i = 0; i < corruptions.Count; i++)
					{
						Corrupted c = corruptions[i];
						if(c.type == pickup.pickupType)
						{
							corruption = i;
							targetPlant.Lock (transform);
							mode = Mode.GET_IN_RANGE;
							sound.Play("found corruptible");
							return;
						}
					}
				}
			}

		}
		targetPlant = null;
		target = null;
	}

	void StartCorruption ()
	{
		StopMovement();
		sound.Play("corrupting");
		if(!dead)
		{
			if(target == null)
			{				
				mode = Mode.IDLE;
			}
			else
			{
				// The effect appears corruptionEffectDelay seconds into the animation, and Think
				// holds the AI for the clip's length, so the next AIUpdate in CORRUPTING completes
				// the corruption.
				Invoke("ActivateCorruptionEffect", corruptionEffectDelay);
				animQueue.Play("corrupt");
				Think(animQueue.GetLength("corrupt"));
				mode = Mode.CORRUPTING;
				if(NetworkManager.connected)
				{
					Field field = targetPlant.field;
					// Identifies the plant by its field's view ID, since peers look the plant up
					// through the field.
					photonView.RPC ("RPCStartCorruption", PhotonTargets.OthersBuffered, field.photonView.viewID);
				}
			}
		}
	}

	[RPC]
	void RPCStartCorruption (PhotonViewID fieldID)
	{
		PhotonView p = PhotonView.Find(fieldID.ID);
		if(p != null)
		{
			Field field = p.GetComponent<Field>();
			if(field != null)
			{
				targetPlant = field.plant as PlantSeedMaker;
				if(targetPlant != null)
				{
					target = targetPlant.transform;
					Invoke("ActivateCorruptionEffect", corruptionEffectDelay);
					animQueue.Play("corrupt");
				}
			}
		}
	}

	void ActivateCorruptionEffect ()
	{
		// Placed at the target's position at the moment the delayed call fires.
		if(gameObject != null)
			activeCorruptionEffect = RecycleManager.instance.InstantiateGameObject(corruptionEffect, target.position, Quaternion.identity);
	}

	void CompleteCorruption ()
	{
		// Skipped if the corruptor died or lost its target during the animation; the mode returns
		// to IDLE either way.
		if(!dead && target != null && targetPlant != null)
		{	
			Corrupted corruptedPlant = corruptions[corruption]; //create a plant of the corruption family
			RecycleManager.instance.InstantiateGameObject(corruptedPlant.effects, target.position, target.rotation);
			GameObject g = RecycleManager.instance.InstantiateGameObject(corruptedPlant.corruptedPrefab, target.position, target.rotation);
			
			if(activeCorruptionEffect != null)
			{
				RecycleManager.instance.Recycle(activeCorruptionEffect);
				activeCorruptionEffect = null;
			}

			Field f = targetPlant.field;
			if(f != null)
			{
				// The field points at the new plant before the event fires, and peers get the new
				// plant's view ID, the field's view ID and the corruption index to rebuild the
				// same swap.
				Plant p = g.GetComponent<Plant>();
				f.plant = p;
				GameEventManager.instance.OnPlantMutated(f, targetPlant, p);
				if(NetworkManager.connected)
					photonView.RPC("RPCCompleteCorruption", PhotonTargets.OthersBuffered, p.photonView.viewID, f.photonView.viewID, corruption);
			}
	
			if(sound != null)
			{
				sound.Play("complete corruption");
			}
			// The old plant is recycled only after the swap is recorded.
			RecycleManager.instance.Recycle(target.gameObject, true);
		}
		mode = Mode.IDLE;
	}

	[RPC]
	void RPCCompleteCorruption (PhotonViewID obID, PhotonViewID fieldID, int corruption)
	{
		Corrupted corruptedPlant = corruptions[corruption]; //create a plant of the corruption family
		PhotonView fieldPV = PhotonView.Find(fieldID.ID);
		if(fieldPV != null)
		{
			Field f = fieldPV.GetComponent<Field>();
			if(f != null)
			{
				Plant p = f.plant;
				if(p != null)
				{
					RecycleManager.instance.InstantiateGameObject(corruptedPlant.effects, p.transform.position, p.transform.rotation);
				}
		
				// Falls back to the corruptor's own transform when the field has no local plant;
				// the master's view ID gives the new plant the same network identity.
				GameObject g = RecycleManager.instance.InstantiateGameObject(corruptedPlant.corruptedPrefab, (p ? p.transform : transform).position, (p ? p.transform : transform).rotation, obID);
				Plant newPlant = g.GetComponent<Plant>();
				f.plant = newPlant;
				GameEventManager.instance.OnPlantMutated(f, p, newPlant);
			
				if(p != null)
				{
					RecycleManager.instance.Recycle(p.gameObject, true);
				}
			
				if(sound != null)
				{
					sound.Play("complete corruption");
				}	
			}
			else
			{
				Debug.Log("Object with photon view ID: " + fieldID.ID + " does not have a Field");
			}
		}
		else
		{
			Debug.Log("COULD NOT FIND TARGET FIELD: " + fieldID.ID);
		}
	}

	public override void IAmBeingAttackedBy (Transform _attacker, float amount)
	{
		base.IAmBeingAttackedBy(_attacker, amount);
		// Help goes to every other AI within callForHelpRange at most once per three seconds,
		// while the threat state and forget timer refresh on every hit.
		if(NetworkManager.time - lastHelpCall > 3)
		{
			AI[] ais = GameObject.FindObjectsOfType(typeof(AI)) as AI[];
			foreach(AI ai in ais)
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
		forgetTimer = NetworkManager.time + forgetDelay;
	}

	public override void TurnToTarget ()
	{
		// While approaching and within corruptRange, it turns toward the plant on the horizontal
		// plane itself instead of using the base turning. Offsets under 0.01 are skipped, and NaN
		// rotations are logged rather than applied.
		if(mode == Mode.GET_IN_RANGE && target != null)
		{
			float dist = (target.position - transform.position).magnitude;
			if(dist < corruptRange)
			{
				facePosition = target.position;
				Vector3 dir = facePosition - transform.position;
				dir.y = 0;
				if(dir.magnitude > 0.01f)
				{
					Quaternion targetRotation = Quaternion.LookRotation(dir);
					Quaternion rot = Tools.RotateBy(transform.rotation, targetRotation, turnDelay * agent.angularSpeed);
					if(float.IsNaN(rot.w) || float.IsNaN(rot.x) || float.IsNaN(rot.y) || float.IsNaN(rot.z))
					{
						Debug.LogError (name + " had a NaN rotation vector: " + rot + " pos: " + transform.position + " dest: " + agent.destination + " dir: " + dir + " delta: " + Time.deltaTime);
					}
					else
					{
						transform.rotation = rot;
						agent.updateRotation = true;
					}
				}
				return;
			}
		}
		
		base.TurnToTarget ();
	}

	public override void AIUpdate ()
	{	
		base.AIUpdate ();
		if(!NetworkManager.isMaster) return;

		switch(mode)
		{
		case Mode.GET_IN_RANGE:
			if(target == null)
			{
				mode = Mode.IDLE;
				
			}
			else
			{
				float distance = (target.position - transform.position).magnitude;
				
				if(distance > corruptRange)
				{
					MoveTo(target.position);	
					Think(1.0f);
				}
				else
				{
					Vector3 dir = target.transform.position - transform.position;
					dir.y = 0;
					// Corruption only starts once the corruptor faces within 1 degree of the
					// plant; until then, TurnToTarget and AIAlwaysUpdate close the gap.
					float angle = Mathf.Abs(Quaternion.Angle(transform.rotation, Quaternion.LookRotation(dir, Vector3.up)));
					if(angle <= 1.0f)
					{
						StartCorruption ();
					}
				}
			}
			break;
			
		case Mode.CORRUPTING:
			CompleteCorruption ();
			break;
		
		case Mode.IDLE:
			FindTarget();
			// No plant was found, so movement resumes and Wander picks a new destination.
			if(target == null)
			{
				ResumeMovement();
				Wander();
			}
			break;
		}
	}

	public override void AIAlwaysUpdate ()
	{
		base.AIAlwaysUpdate ();
		if(!NetworkManager.isMaster) return;

		if(mode == Mode.GET_IN_RANGE && target != null)
		{
			Vector3 dir = target.transform.position - transform.position;
			dir.y = 0;
			
			// The zero-length check keeps LookRotation from getting an empty direction.
			// Quaternion.Lerp clamps its factor to 1, so with angularSpeed 120 and a 0.02-second
			// frame (factor 2.4) the rotation snaps straight to the plant.
			if(dir.magnitude <= corruptRange && dir.magnitude > 0)
			{
				Quaternion newRot = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(dir, Vector3.up), agent.angularSpeed * Time.deltaTime);
				if(float.IsNaN(newRot.w) || float.IsNaN(newRot.x) || float.IsNaN(newRot.y) || float.IsNaN(newRot.z))
				{
					Debug.LogError (name + " had a NaN rotation vector: " + newRot + " pos: " + transform.position + " dest: " + agent.destination + " dir: " + dir + " delta: " + Time.deltaTime);
				}
				else
				{
					transform.rotation = newRot;
					agent.updateRotation = true;
				}
			}
		}
	}

	public override void GUIStuff()
	{
		base.GUIStuff();
	}

	public void OnDrawGizmos ()//DEBUG
	{
		if(targetPlant)
		{
			Gizmos.DrawLine(transform.position, targetPlant.transform.position);
		}
	}

	public override void AIOnRecycling()
	{
		base.AIOnRecycling ();

		// Releases the plant lock taken in FindTarget so the plant can be targeted again, and the
		// corruptor restarts in IDLE.
		StopAllCoroutines();

		if(targetPlant)
		{
			targetPlant.Unlock();
			targetPlant = null;
		}

		mode = Mode.IDLE; //reset back to idle, when spawned again, bam!
		if(activeCorruptionEffect && RecycleManager.instance)
		{
			RecycleManager.instance.Recycle(activeCorruptionEffect);
			activeCorruptionEffect = null;
		}
	}

	public override void OnDestroyStats()
	{
		base.OnDestroyStats();
		// Releases the plant lock the same way on destruction, but destroys the effect directly
		// instead of recycling it.
		if(targetPlant)
		{
			targetPlant.Unlock();
			targetPlant = null;
		}
		if(activeCorruptionEffect)
			Destroy(activeCorruptionEffect);
	}

	[System.Serializable]
	public class Corrupted
	{
		public Pickup.PickupType type;
		public GameObject corruptedPrefab;
		public GameObject effects;
	}

	/// <summary>
	/// IDLE searches or wanders, GET_IN_RANGE approaches and faces the plant, and CORRUPTING
	/// completes on the next master AIUpdate.
	/// </summary>
	enum Mode
	{
		IDLE,
		GET_IN_RANGE,
		CORRUPTING
	}
}

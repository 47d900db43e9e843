using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class AISoldier : AI {

	public AudioClip[] attackSounds;

	public bool siegeMode;
	private bool siegeOn;

	/// <summary>
	///  If set to true this enemy will ignore attacks (from players or other enemies)
	/// </summary>
	public bool ignoreAggro;
	
	/// <summary>
	/// If false this enemy will have unlimited detection range, if true it will use the detectionRange setting below
	/// </summary>
	public bool useDetectionRange;
	/// <summary>
	/// Determines how far away this enemy can detect enemies that do not have priority (point defense will target detectes enemies) 
	/// Radius
	/// </summary>
	public float detectionRange = 10f;
	public bool turnWhileAttacking = true;
	public Vector3 lastKnown; // where the enemy is currently moving to
	public LayerMask defendMe; // things I am supposed to protect
	public LayerMask attackMe; // things that have priority and will engage in range 
	public LayerMask attackIfNothingElse; // things that will be attacked only if nothing else is available, someone attacked will be attacked as well as things in spot angle
	[SerializeField]
	private Mode
		mode;
	private Mode lastMode;
	private float sentryTime;
	public float spotAngle = 90f; // angle in front of enemy that an enemy can detect other objects in (cone attack/detection range)
	public bool patrol = true; // if set to true this turret will acquire a new target to go and defend if it has no targets in range
	private float lastSeen; // last time the enemy saw the visible target
	public bool seekRevenge = true; // if set to true this turret will seek revenge to the objects that attack it  
	public float patience = 10; // how long an enemy will give chase after the enemy before returning to defense position scan
	public float enemyRange; // the current range to the target
	public LayerMask priorityTarget; // enemies with this layer are attacked using the point defense mode 
	private TurretGimbal gimbal; // the gimbal to control aiming
	private Booster booster; // the booster for boosting nearby enemies
	private int normalBoosterRange;
	private int siegeBoosterRange;
	private Vector3 lastTargetPosition;
	private float fastTargetTrackDistance = 5f;
	private float lastSeekTime; // the last time the enemy looked for new targets
	private Collider turretBaseCollider; // the turret base collider for melee attacks on a turret/target
	private Collider commandCollider; // the command target collider if it's not a transform
	private Collider revengeCollider;  // the revenge target collider if it's not a transform
	public bool needLineOfSight = false; // some monsters won't be able to shoot something if they don't have line of sight
	public float selfHealingDelay = 5f;
	private float selfHealingTimer = 0f;
	
	// orders
	internal Transform commandTarget; // when commanded to attack something specific 
	internal Vector3 gotoTarget; // when sent to a location
	
	public LayerMask seed; // attack seeds for fruit collector enemies

	private Vector3 lastGoodPos;
	private float timeAtEndOfPath;
	private bool cannotReachTarget;
	private float targetAggro;
	private Transform revengeTarget;

	public class Aggro {
		public Transform transform;
		public float amount;
	}

	private enum Mode {
		IDLE = 0,
		TO_GOTO_TARGET = 1,
		GOTO_TARGET = 2,
		TO_ATTACK_TARGET = 3,
		ATTACK_TARGET = 4,
		WANDERING = 5,
		TO_DEFEND_TARGET = 6,
		DEFEND_TARGET = 7,
		ATTACK_TIMER = 8,
		RETURN_HOME = 9,
		GOTO_ORDER = 10,
		SELL_FRUIT = 11,
		SENTRY = 12,
		TETHER_STOP = 13,
		TETHER_STOP_ANGRY = 14,
		TO_SEED = 15,
		RETURN_SENTRY = 16,
		ATTACK_OF_OPPORTUNITY = 17,
		SIEGE_OFF = 18
	}
	
	private IDictionary<Transform, Aggro> aggroLookup = new Dictionary<Transform, Aggro>();
	
	bool crazydebug = false;
	
	public override void Attack (Collider _col)	{
		// This must be computed before base.Attack, which replaces target and targetCollider.
		bool firstAttack = (!target || targetCollider != _col);
		base.Attack (_col);
		if (debugThinking) {
			Debug.Log (name + " attack: " + _col + " r? " + _col.attachedRigidbody);
		}
		if (target != null) {
			if (firstAttack) {
				sound.Play("foundyou");
				animQueue.Play("alert");
			}
			lastKnown = target.position;
			// Re-attacking the same collider leaves a running chase or attack in its mode. Only a
			// new target or an idle AI restarts at TO_GOTO_TARGET.
			if (firstAttack || mode == Mode.IDLE) {				
				mode = Mode.TO_GOTO_TARGET; //  target acquired
			}
			if (gimbal) {
				gimbal.Target(targetCollider);
			}
			lastSeen = NetworkManager.time;
		}
		// A new target invalidates any cached turret base collider.
		turretBaseCollider = null;
	}

	/// <summary>
	/// Strikes a collider that came into reach without changing the current target. It needs a
	/// ready weapon and a layer in attackMe, attackIfNothingElse or priorityTarget.
	/// </summary>
	public void AttackOfOpportunity(Collider col) {
		if (Level.instance && Level.instance.Ended()) return;
		if (!dead && gameObject.activeInHierarchy && weapon && weapon.CanAttack() && (1 << col.gameObject.layer & ((int)attackMe | (int)attackIfNothingElse | (int)priorityTarget)) != 0) { 
			Rigidbody r = col.rigidbody;
			if (!r) r = col.attachedRigidbody;	
			if (r) {
				Stats s = r.GetComponent<Stats>();
				if (s && !s.dead) {
					float attackWait = weapon.GetAttackAnimationLockTime();
					Vector3 position = col.bounds.center;
					weapon.WeaponAttack(position, col);
					if (NetworkManager.connected) {
						PhotonViewID viewID = null;
						int index = 0;
						if (s.photonView) {
							viewID = s.photonView.viewID;
							index = s.GetColliderIndex(col);
						}
						photonView.RPC("RPCWeaponAttack", PhotonTargets.Others, position, viewID, index, weapon.fastFireModifier);
					}
					if (debugThinking) {
						Debug.Log (name + " made an attack of opportunity, waiting " + attackWait);
					}
					// Holding the think loop for the animation lock means the next AIUpdate runs
					// after the swing, and it then returns to lastMode.
					Think(attackWait);
					MeleeAttack ma = weapon as MeleeAttack;
					if (!ma || !ma.attackWhileMoving) {
						StopMovement();
						SetAgentVelocity(Vector3.zero);
					}
					// Back-to-back opportunity attacks keep the mode from before the first one. If
					// lastMode were set to ATTACK_OF_OPPORTUNITY, AIUpdate would restore that same
					// mode every time.
					if (mode != Mode.ATTACK_OF_OPPORTUNITY) lastMode = mode;
					mode = Mode.ATTACK_OF_OPPORTUNITY;
				}
			}
		}
	}
	
	public override void Wakeup () {
		base.Wakeup ();
		gimbal = GetComponent<TurretGimbal>();
		booster = GetComponent<Booster>();
		// Siege doubles the booster range, e.g. 6 becomes 12. Both values are only recorded when
		// siegeMode is set and a booster exists.
		if (siegeMode && booster) {
			normalBoosterRange = booster.range;
			siegeBoosterRange = booster.range * 2;
		}
	}
	
	private void CheckTargetTurretBase() {
		// check to see if melee attack should go for the turret base
		TurretAI ai = target.GetComponent<TurretAI>();
		// Requires a non-null target. For a turret target, melee aims at the first solid collider
		// on the "TURRET BASE" layer. That collider is cached until Attack picks a new target.
		// Non-turret targets leave the cache unchanged.
		if (ai) {
			// it is a turret, try to grab the turret base collider
			if (ai.turretBase) {
				if (!turretBaseCollider) { // no need to track it anymore if we already have it
					Collider[] cs = ai.turretBase.GetComponentsInChildren<Collider>();
					int turretBaseLayer = LayerMask.NameToLayer("TURRET BASE");
					for (int i = 0; i < cs.Length; i++) {
						if (!cs[i].isTrigger && cs[i].gameObject.layer == turretBaseLayer) {
							turretBaseCollider = cs[i];
							break;
						}
					}
				}
			}
			else {
				turretBaseCollider = null;
			}
		}
	}
	
	private void FindAction() {
		// stop in front of the target and attack it, the two modes use different layers for test prev state
		if (target == null || targetCollider == null || !target.gameObject.activeInHierarchy || !targetCollider.gameObject.activeInHierarchy || (1 << targetCollider.gameObject.layer & (int)(weapon?weapon.affect:(LayerMask)(attackMe | attackIfNothingElse | priorityTarget))) == 0) { // got a null target somewhere, stop the madness!
			// The target is dropped when it is gone, inactive, or on a layer outside the weapon's
			// affect mask (all three attack masks when unarmed). 1 << layer & mask parses as (1 <<
			// layer) & mask.
			target = null;
			targetCollider = null;
			if (debugThinking) {
				Debug.Log (name + " no target");
			}
			mode = Mode.IDLE;
			return;
		}
		
		Transform faceTransform = transform;
		float minRange = 0f;
		float maxRange = 0f;
		Collider col = targetCollider;
		if (weapon) { 
			if (weapon.endOfBarrel) {
				faceTransform = weapon.endOfBarrel;
			}
			maxRange = weapon.attackRange;
			minRange = weapon.minRange;
			if (weapon is MeleeAttack) {
				CheckTargetTurretBase();
				if (turretBaseCollider) col = turretBaseCollider;
			}
		}		
		// Range is horizontal, from the barrel or body to the nearest point of the target's
		// bounds, so large targets come into range before their center does.
		Vector3 targetPosition = col.ClosestPointOnBounds(faceTransform.position);
		Vector3 center = col.bounds.center;
		lastTargetPosition = targetPosition;
		Vector3 vectorToTarget = (targetPosition - faceTransform.position);
		vectorToTarget.y = 0; // doesn't matter what the target's y is
		
		enemyRange = vectorToTarget.magnitude;
		
		// 900 stands in for unlimited detection.
		float detection = useDetectionRange ? detectionRange : 900; // unlimited unless told to use the detection range
		
		// if this is a player revenge target and it has been 20 seconds since it hit us, go back to detecting other targets
		if (revengeTarget && revengeTarget.GetComponent<Player>() && weapon && weapon is MeleeAttack && NetworkManager.time - lastDamageTime > 20) {
			// A player revenge target chased with melee is dropped 20 seconds after the last hit
			// taken.
			revengeTarget = null;
			revengeCollider = null;
		}
		
		// keep checking for targets
		if (!revengeTarget && !commandTarget && NetworkManager.time - lastSeekTime > 10) {
			// Without a revenge or command target, a better target is sought at most every 10
			// seconds.
			lastSeekTime = NetworkManager.time;
			if (debugThinking) {
				Debug.Log (name + ": checking for closer targets");
			}
			AcquireNewTarget();
		}
		
		if (needLineOfSight && maxRange > 0) {
			if (!HasLineOfSight(faceTransform.position, center - faceTransform.position, target.rigidbody, maxRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore, weapon.affect)) {
				if (debugThinking) {
					Debug.Log (name + ": no los " + target + " rigid: " + target.rigidbody + " move to last known: " + targetPosition + " eye position: " + faceTransform.position + " range: " + maxRange + " layer: " + weapon.affect);
				}
				lastKnown = targetPosition;
				lastSeen = NetworkManager.time;
				if (mode == Mode.TO_GOTO_TARGET) {
					mode = Mode.GOTO_TARGET;
				}
				else {
					CheckPathToTarget();
				}
				float distToTarget = (lastKnown - transform.position).magnitude;
				// Without line of sight the unit closes to a quarter of the band between min and
				// max range, but no more than half the remaining distance. Example: min 2, max 10,
				// lastKnown 6 away gives min(4, 3) = 3.
				SetStoppingDistance(Mathf.Min(minRange + (maxRange - minRange) / 4, distToTarget / 2f));
				ResumeMovement();
				MoveTo(lastKnown);
				if (weapon is MeleeAttack || weapon is FlamethrowerAttack || weapon is KamikazeAttack) {
					// Short-range weapons re-think every 0.5 s within 5 units of the target.
					if (vectorToTarget.magnitude <= fastTargetTrackDistance) {
						Think(0.5f);
					}
					else {
						Think (1.0f);
					}
				}
				else {
					Think (1.0f);
				}
				return;
			}
		}

		if (enemyRange < minRange) { 
			if (debugThinking) {
				Debug.Log (name + " back off from enemy, range: " + enemyRange + " min: " + minRange);
			}

			// back off first
			Vector3 direction = (targetPosition - transform.position);
			direction.y = 0;
			if (direction.magnitude > 0) {
				direction = direction.normalized;
			}
			else {
				direction = transform.forward;
			}
			// The unit backs off to the middle of the range band along the line from the target
			// toward itself, e.g. 7 units for min 4 and max 10. It uses its facing when standing
			// on the target.
			float dist = minRange + (maxRange - minRange) / 2f;
			Vector3 dest = targetPosition - dist * direction;
			if (minRange < 2f) {
				Think (0.1f);
			}
			else {
				Think (1.0f);
			}
			SetStoppingDistance(0);
			ResumeMovement();
			MoveTo(dest);
		}
		else if (enemyRange <= maxRange) {
			if (debugThinking) {
				Debug.Log (name + " IN RANGE " + target + " stop and attack");
			} 
			// turn to face the target and stop the moving thingie
			
			SetAgentVelocity(Vector3.zero);
			StopMovement();
			// Siege deploys on first reaching attack range. SiegeOn holds the think loop for the
			// animation.
			if (siegeMode && !siegeOn) SiegeOn();
			mode = Mode.TO_ATTACK_TARGET; // now attack it
			
			lastSeen = NetworkManager.time;
		}
		else if (enemyRange < detection) { // move closer
			if (mode == Mode.TO_GOTO_TARGET) {
				mode = Mode.GOTO_TARGET;
			}
			else {
				CheckPathToTarget();
			}
			lastKnown = targetPosition;
			lastSeen = NetworkManager.time;
			if (debugThinking) {
				Debug.Log (name + " move towards target, in detection range: " + enemyRange + " target: " + targetPosition);
			}
			// It stops halfway through the range band, e.g. 6 for min 2 and max 10.
			float stopDist = minRange + (maxRange - minRange) / 2f;
			if (debugThinking) {
				Debug.Log (name + " setting stopping distance: " + stopDist);
			}
			SetStoppingDistance(stopDist);
			ResumeMovement();
			MoveTo(lastKnown);
			// It re-thinks every second within twice the attack range, otherwise every 2 seconds.
			if (weapon && enemyRange <= weapon.attackRange * 2f) {
				Think (1);
			}
			else {
				Think (2); // check every couple seconds
			}
		}
		else { // out of range, move towards last known position
			if (mode == Mode.TO_GOTO_TARGET) { 
				mode = Mode.GOTO_TARGET;
			}
			// It keeps heading to the last seen spot for patience seconds after the last sighting.
			if (NetworkManager.time - lastSeen < patience) {
				if (debugThinking) {
					Debug.Log (name + " moving to last known " + lastKnown);
				}
				ResumeMovement();
				MoveTo(lastKnown);
				// check if the target is still there
				SetStoppingDistance(0);
				Think(1);
			}
			else { // been too long since we've seen the target
				if (debugThinking) {
					Debug.Log (name + " lost patience " + target);
				}
				animQueue.Play("lost him");
				mode = Mode.IDLE; // try to attack something else?
			}
		}
	}
	
	private void DefendAction() {
		// Stay around near the target/area
		Vector3 vectorToTarget = target.position - transform.position;
		if (debugThinking) {
			Debug.Log (name + " defending");
		}
		// Example with detectionRange 10: between 5 and 40 units away the unit walks to 3 units
		// short of the defended target and re-thinks from IDLE after 3 seconds. Closer or farther,
		// it wanders.
		if (vectorToTarget.magnitude < detectionRange * 4f && vectorToTarget.magnitude > detectionRange / 2f) {
			ResumeMovement();
			MoveTo(target.position - vectorToTarget.normalized * 3f);
			Think (3); // check again in three seconds
			mode = Mode.IDLE;
		}
		else {
			mode = Mode.WANDERING;
			WanderingAction();
		}
	}
	
	public void CommandAttack(Transform t) {
		if (debugThinking) {
			Debug.Log(name + " Command attack: " + t);
		}
		if (t != target) {
			StopAttack();
			mode = Mode.IDLE;
		}
		revengeTarget = null;
		revengeCollider = null;
		cannotReachTarget = false;
		commandTarget = t;
		
		// AttackTransform sets targetCollider, so commandCollider and revengeCollider are read
		// after it.
		AttackTransform(t);
		commandCollider = targetCollider;
		threatLevel = ThreatLevel.AGGRESSIVE;
		revengeTarget = t;
		revengeCollider = targetCollider;
		
		lastCommandTime = NetworkManager.time;
		
		animQueue.Play("acknowledge", 1, false);
		if (sound) {
			sound.Play("acknowledge");
		}
		
		Think(0);
	}
	
	public void CommandAttack(Collider c) {
		if (debugThinking) {
			Debug.Log(name + " Command attack: " + c);
		}

		Rigidbody r = c.rigidbody;
		if (!r) r = c.attachedRigidbody;
		// Only a different rigidbody resets the current attack. A collider without a rigidbody
		// resets nothing.
		if (r && r.transform != target) {
			StopAttack();
			mode = Mode.IDLE;
		}
		
		revengeTarget = null;
		revengeCollider = null;
		cannotReachTarget = false;
		commandCollider = c;
		
		Attack(c);
		threatLevel = ThreatLevel.AGGRESSIVE;
		// commandTarget becomes whatever transform Attack chose for this collider.
		commandTarget = target;

		revengeTarget = target;
		revengeCollider = c;

		lastCommandTime = NetworkManager.time;
		
		animQueue.Play("acknowledge", 1, false);
		if (sound) {
			sound.Play("acknowledge");
		}
		Think(0);
	}
	
	public override void TurnToTarget () {
		// While attacking, it turns toward the collider center only if turning mid-attack is
		// allowed or the weapon is ready. Otherwise the base turning applies.
		if ((mode == Mode.ATTACK_TARGET || mode == Mode.ATTACK_OF_OPPORTUNITY) && targetCollider && (turnWhileAttacking || weapon.TimeToNextAttack() <= 0)) {
			lastTargetPosition = targetCollider.bounds.center;
			facePosition = lastTargetPosition;
			Vector3 vectorToTarget = facePosition - transform.position;
			vectorToTarget.y = 0;
			if (vectorToTarget.magnitude > 0.01f) {
				Quaternion toRotation = Quaternion.LookRotation(vectorToTarget);
				// Tiny vectors and differences under one degree are skipped.
				if (Quaternion.Angle(toRotation, transform.rotation) > 1) {
					animQueue.Play("turn");
					Quaternion rot = Tools.RotateBy(transform.rotation, toRotation, Time.deltaTime * agent.angularSpeed);
					// A NaN rotation is logged and not applied.
					if (float.IsNaN(rot.w) || float.IsNaN(rot.x) || float.IsNaN(rot.y) || float.IsNaN(rot.z)) { 
						Debug.LogError(name + " had a NaN rotation vector: " + rot + " pos: " + transform.position + " dest: " + agent.destination + " dir: " + vectorToTarget + " delta: " + Time.deltaTime);
					} else transform.rotation = rot;
				}
			}
		}
		else {
			base.TurnToTarget();
		}
	}
	
	private void AttackAction() { // attack a target
		// stop in front of the target and attack it, the two modes use different layers for test prev state
		timeAtEndOfPath = 0;
		// This is set on every pass so TO_ATTACK_TARGET becomes ATTACK_TARGET. The early exits
		// below overwrite it.
		mode = Mode.ATTACK_TARGET;
		
		if (target == null || targetCollider == null || !target.gameObject.activeInHierarchy || !targetCollider.gameObject.activeInHierarchy || (1 << targetCollider.gameObject.layer & (int)(weapon?weapon.affect:(LayerMask)(attackMe | attackIfNothingElse | priorityTarget))) == 0) { // got a null target somewhere, stop the madness!
			if (debugThinking) {
				Debug.Log (name + " target null");
			}
			target = null;
			targetCollider = null;
			mode = Mode.IDLE;
			StopAttack();
			ResumeMovement();
			return;
		}
		
		Stats s = target.GetComponent<Stats>();
		if (s != null && s.dead) {
			if (debugThinking) {
				Debug.Log (name + " target dead " + target);
			}
			target = null;
			StopAttack();
			mode = Mode.IDLE;
			ResumeMovement();
			return;
		}
		
		Transform faceTransform = transform;
		if (weapon.endOfBarrel) {
			faceTransform = weapon.endOfBarrel;
		}
		
		Collider col = targetCollider;
		if (weapon is MeleeAttack) {
			CheckTargetTurretBase();
			if (turretBaseCollider) col = turretBaseCollider;
		}		

		Vector3 targetPosition = col.ClosestPointOnBounds(faceTransform.position);
		Vector3 center = col.bounds.center;
		lastTargetPosition = center;
		Vector3 vectorToTarget = (targetPosition - faceTransform.position);
		vectorToTarget.y = 0; // doesn't matter what the target's y is
		Vector3 vTC = (center - faceTransform.position);
		vTC.y = 0;
		Quaternion toRotation = transform.rotation;
		float angle = 0f;
		// This avoids LookRotation on a near-zero vector. The angle stays 0, so a target directly
		// on top counts as in front.
		if (vTC.magnitude > 0.1f) {
			toRotation = Quaternion.LookRotation(vTC);
			angle = Quaternion.Angle(toRotation, transform.rotation);
		}
		
		enemyRange = vectorToTarget.magnitude;
		
		// Leaving the band between minRange and attackRange hands control back to FindAction
		// through TO_GOTO_TARGET.
		if (enemyRange < weapon.minRange) { // stop whatever we're doing.
			if (debugThinking) {
				Debug.Log (name + " too close " + target);
			}
			StopAttack();
			mode = Mode.TO_GOTO_TARGET;
			ResumeMovement();
			return;
		}
		else if (enemyRange > weapon.attackRange) { // stop whatever we're doing.
			if (debugThinking) {
				Debug.Log (name + " too far " + target);
			}
			StopAttack();
			mode = Mode.TO_GOTO_TARGET;
			ResumeMovement();
			return;
		}
		
		// Quaternion.Angle yields 0 to 180, so for attackAngle up to 180 this reduces to angle >
		// attackAngle.
		if (angle > weapon.attackAngle && angle < 360-weapon.attackAngle) {
			// can't shoot at the target as it's behind or to the side
			if (debugThinking) {
				Debug.Log (name + " wrong angle " + target + " angle: " + angle);
			}
			SetAgentVelocity(Vector3.zero);
			StopMovement();
			Think(0.1f);
		}
		else {
			if (needLineOfSight) { // check to see if we have line of sight to the target, if not we don't want to try to shoot it because the shots might not hit because of friendly geometry we don't care much about, like trees
				if (!HasLineOfSight(faceTransform.position, center - faceTransform.position, target.rigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore, weapon.affect)) {
					if (debugThinking) {
						Debug.Log (name + " no los " + target);
					}
					StopAttack();
					mode = Mode.TO_GOTO_TARGET;
					ResumeMovement();
					return;				
				}
			}
			if (weapon.CanAttack()) {
				if (debugThinking) {
					Debug.Log (name + " firing at " + target);
				}

				SetAgentVelocity(Vector3.zero);
				// if projectile let it know it hit the target and where
				float attackWait = weapon.GetAttackAnimationLockTime();
				// The attack runs locally first, then is sent to others with the view ID and
				// collider index so they resolve the same collider. The ID is null and the index 0
				// when the target has no Stats photonView.
				weapon.WeaponAttack(center, col);
				if (NetworkManager.connected) { 
					// sync it
					int index = 0;
					PhotonViewID viewID = null;
					if (col) {
						Rigidbody r = col.rigidbody;
						if (!r) r = col.attachedRigidbody;
						if (r) {
							Stats s2 = r.GetComponent<Stats>();
							if (s2 && s2.photonView) {
								viewID = s2.photonView.viewID;
								index = s2.GetColliderIndex(col);
							}
						}
					}
					photonView.RPC("RPCWeaponAttack", PhotonTargets.Others, center, viewID, index, weapon.fastFireModifier);
				}
				if (debugThinking) {
					Debug.Log (name + " attacked, waiting " + attackWait);
				}
				Think(attackWait);
				StopMovement();
			}
			else { // can't attack now, just clump up here instead
				if (debugThinking) {
					Debug.Log (name + " waiting for weapon cycle");
				}
				StopMovement();
				// It wakes when the weapon is ready, or after half a second at most.
				Think(Mathf.Min (0.5f, weapon.TimeToNextAttack())); // check again when it's ready to fire or in 0.5 seconds
			}
		}	
	}
	
	/// <summary>
	/// Other clients replay the master's attack on their copy.
	/// </summary>
	[RPC]
	private void RPCWeaponAttack(Vector3 pos, PhotonViewID viewID, int index, float fastFire) {
		if (weapon) {
			weapon.NetworkWeaponAttack(pos, viewID, index, fastFire);
		}
	}

	[RPC]
	private void RPCWeaponMultiAttack(Vector3[] positions, PhotonViewID[] ids, int[] colliderIndices) {
		if (weapon) {
			weapon.NetworkWeaponMultiAttack(positions, ids, colliderIndices);
		}
	}

	/// <summary>
	/// The stop is mirrored to other clients.
	/// </summary>
	private void StopAttack() {
		if (weapon) {
			weapon.StopAttack();
			if (NetworkManager.connected) {
				photonView.RPC("RPCStopAttack", PhotonTargets.Others);
			}
		}
	}
	
	[RPC]
	private void RPCStopAttack() {
		if (weapon) {
			weapon.StopAttack();
		}
	}
	
	public void GotoPosition(Vector3 position) { // let's go partner
		if (debugThinking) {
			Debug.Log (name + " - GO TO: " + position);
		}
		gotoTarget = position;
		// The mode is set before ResumeMovement because, when sieged, ResumeMovement stores it in
		// lastMode, and only GOTO_ORDER survives SIEGE_OFF.
		mode = Mode.GOTO_ORDER; // set to go to (order) mode

		MoveTo (gotoTarget);
	
		ResumeMovement();
		
		target = null;
		targetCollider = null;
		revengeTarget = null;
		revengeCollider = null;
		commandTarget = null;
		commandCollider = null;
		cannotReachTarget = false;
		StopAttack();
		Think(0);
		
		animQueue.Play("acknowledge", 1, false);
	}
	
	/// <summary>
	/// Search order: the tether's command target, priorityTarget, attackMe, seeds,
	/// attackIfNothingElse, defendMe, then wandering.
	/// </summary>
	public void AcquireNewTarget() {
		if (debugThinking) {
			Debug.Log (name + " acquire new target");
		}
		Vector3 tetherPosition;
		if (tether) {
			tetherPosition = tether.position;
		}
		else {
			tetherPosition = transform.position;
		}

		float range = detectionRange;
		if (tethered) {
			// When tethered, the search is centred on the tether, e.g. tetherRange 15 +
			// attackRange 5 = 20.
			range = tetherRange + (weapon ? weapon.attackRange : 0f);
		}
		else if (!useDetectionRange) {
			range = 900;
		}
		
		// if this is a tethered object, check if the source has something to attack
		if (tethered) {
			TurretAI ai = tether.GetComponent<TurretAI>();
			if (ai && ai.commandTarget && ai.commandTarget != commandTarget) {
				CommandAttack(ai.commandTarget);
			}
		}
		
		if (commandTarget && tethered) {
			Vector3 diffToCommand = commandTarget.transform.position - tether.position;
			diffToCommand.y = 0;
			if (diffToCommand.magnitude < range) {
				if (debugThinking) {
					Debug.Log (name + " attacking command target: " + commandTarget );
				}
				AttackTransform(commandTarget);
				if (target) return;
			}
		}
		
		Collider col = FindClosestTargetInAngle(priorityTarget, range, 0, spotAngle, tetherPosition);
		if (col) {
			// The starting aggro per tier (20, 10, 0) is the bar AddAggro compares against.
			targetAggro = 20;
			Attack (col);
			if (debugThinking) {
				Debug.Log (name + " new priority target: " + col + " (" + (col.rigidbody ? col.rigidbody : col.attachedRigidbody) + ")");
			}
			return;
		}
		col = FindClosestTargetInAngle(attackMe, range, 0, spotAngle, tetherPosition);
		if (col) {
			targetAggro = 10;
			Attack (col);
			if (debugThinking) {
				Debug.Log (name + " new normal target: " + col + " (" + (col.rigidbody ? col.rigidbody : col.attachedRigidbody) + ")");
			}
			return;
		}

		if (fruitCollector) {
			Pickup p = FindClosestUnlockedSeed(tethered ? tether : transform, seed, tethered ? tetherRange : range, true, false, !isEnemy, isEnemy);
			if (p) {
				threatLevel = ThreatLevel.AGGRESSIVE;
				AttackTransform (p.transform);
				mode = Mode.TO_SEED;
				if (debugThinking) {
					Debug.Log (name + " going to seed " + target);
				}
				return;
			}
		}
		
		col = FindClosestTargetInAngle (attackIfNothingElse, range, 0f, spotAngle, tetherPosition);
		if (col) {
			if (debugThinking) {
				Debug.Log (name + " new other target: " + col + " (" + (col.rigidbody ? col.rigidbody : col.attachedRigidbody) + ")");
			}
			Attack(col);
			targetAggro = 0;
			return;
		}
		// no battle targets in range
		if (patrol && mode != Mode.SENTRY) { // patrol only if we aren't hovering in sentry mode
			col = FindClosestTarget(defendMe);
			if (col) {
				if (debugThinking) {
					Debug.Log (name + " going to patrol to " + col + " (" + (col.rigidbody ? col.rigidbody : col.attachedRigidbody) + ")");
				}
				SetTarget(col);
				mode = Mode.TO_DEFEND_TARGET;
				return;
			}
			
			// finally move about wandering
			if (debugThinking) {
				Debug.Log (name + " no targets in range");
			}
			mode = Mode.WANDERING;
			WanderingAction();
		}
		else {
			if (debugThinking) {
				Debug.Log (name + " no targets in range");
			}
			Think(1);
		}
	}
	
	
	public override void StatsSerializeView (PhotonStream stream, PhotonMessageInfo info) {
		base.StatsSerializeView (stream, info);
		if (weapon) {
			weapon.WeaponSerializeView(stream, info);
		}
	}
	
	
	/// <summary>
	/// Fires one volley at the command collider and another at the revenge collider when each is in
	/// range. The revenge collider is dropped when it equals the command one, so it is not fired on
	/// twice. Only when neither fires are shots spread over nearby attackMe colliders, or
	/// attackIfNothingElse colliders if there are none. It runs every AIUpdate in any mode and
	/// paces itself on TimeToNextAttack.
	/// </summary>
	public void FireMultiAttack() {
		if (weapon.TimeToNextAttack() <= 0) {
			bool targeted = false;
			// This loop variable hides the targetCollider field, and enemyRange below hides the
			// field of that name.
			foreach (Collider targetCollider in new Collider[] {commandCollider, revengeCollider != commandCollider ? revengeCollider : null}) {
				if (targetCollider && targetCollider.attachedRigidbody) {
					Vector3 eyePosition = transform.position;
					Vector3 targetPosition = targetCollider.bounds.center;
					Vector3 vectorToTarget = targetPosition - eyePosition;
					vectorToTarget.y = 0; // doesn't matter what the target's y is
					float enemyRange = vectorToTarget.magnitude;
					// check if game object has multiple colliders
					if (enemyRange <= weapon.attackRange && enemyRange >= weapon.minRange && (!needLineOfSight || HasLineOfSight(eyePosition, targetPosition - eyePosition, targetCollider.attachedRigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore))) {
						// Shots are spread over every solid collider of the target's rigidbody;
						// trigger sensors are excluded.
						Collider[] colliders = targetCollider.attachedRigidbody.GetComponentsInChildren<Collider>();
						List<Collider> cols = new List<Collider>();
						for (int i = 0; i < colliders.Length; i++) {
							if (!colliders[i].isTrigger) {
								cols.Add(colliders[i]); // ignore sensors!
							}
						}
						if (cols.Count > 0) {
							Vector3[] positions = new Vector3[weapon.shotsPerAttack];
							Collider[] cs = new Collider[weapon.shotsPerAttack];
							PhotonViewID[] ids = new PhotonViewID[weapon.shotsPerAttack];
							int[] indices = new int[weapon.shotsPerAttack];
							for (int i = 0; i < weapon.shotsPerAttack; i++) {
								// Shots go round robin: 5 shots over 2 colliders hit 0, 1, 0, 1,
								// 0.
								cs[i] = cols[i % cols.Count];
								positions[i] = cs[i].bounds.center;
								if (NetworkManager.connected) {
									Rigidbody r = cs[i].rigidbody;
									if (!r) r = cs[i].attachedRigidbody;
									if (r) {
										Stats s = r.GetComponent<Stats>();
										if (s && s.photonView) {
											ids[i] = s.photonView.viewID;
											indices[i] = s.GetColliderIndex(cs[i]);
										}
									}
								}
							}
							Debug.Log (name + " firing at: " + targetCollider.attachedRigidbody.name + " - " + cs);
							weapon.WeaponMultiAttack(positions, cs);
							if (NetworkManager.connected) {
								photonView.RPC("RPCWeaponMultiAttack", PhotonTargets.Others, positions, ids, indices);
							}
							targeted = true;
						}
					}
				}
			}
			if (!targeted) {
				List<Collider> c1 = FindAllNearby(attackMe, weapon.attackRange);
				if (c1.Count == 0) {
					c1 = FindAllNearby (attackIfNothingElse, weapon.attackRange);
				}
				if (c1.Count > 0) {
					Vector3[] positions = new Vector3[weapon.shotsPerAttack];
					Collider[] cs = new Collider[weapon.shotsPerAttack];
					PhotonViewID[] ids = new PhotonViewID[weapon.shotsPerAttack];
					int[] indices = new int[weapon.shotsPerAttack];
					int numGuys = 0;
					for (int i = 0; i < weapon.shotsPerAttack; i++) {
						if (c1.Count > 0) {
							// Targets are picked at random without repeats while any remain, then
							// the picked ones repeat in order: 5 shots over 3 found gives a, b, c,
							// a, b. numGuys is at least 1 once the else runs, because c1 held
							// something at i = 0.
							cs[i] = c1[UnityEngine.Random.Range(0, c1.Count)];
							c1.Remove(cs[i]);
							numGuys = i + 1;
						}
						else {
							cs[i] = cs[i % numGuys];
						}
						positions[i] = cs[i].bounds.center;
						if (NetworkManager.connected) {
							Rigidbody r = cs[i].rigidbody;
							if (!r) r = cs[i].attachedRigidbody;
							if (r) {
								Stats s = r.GetComponent<Stats>();
								if (s && s.photonView) {
									ids[i] = s.photonView.viewID;
									indices[i] = s.GetColliderIndex(cs[i]);
								}
							}
						}
					}
					weapon.WeaponMultiAttack(positions, cs);
					if (NetworkManager.connected) {
						photonView.RPC("RPCWeaponMultiAttack", PhotonTargets.Others, positions, ids, indices);
					}
				}
			}
		}
	}
	
	public override void AIUpdate () {

		// Without a photonView the AI runs locally. With one, only the master decides.
		if (!NetworkManager.isMaster && photonView) {
			return; // only masters should run around making decisions about what to attack
		}
		
		if (debugThinking) {
			Debug.Log (name + " run AI loop: " + mode);
		}
		
		if (revengeTarget && !revengeTarget.gameObject.activeInHierarchy) { // the revenge target is invisible or dead
			revengeTarget = null;
			revengeCollider = null;
		}
		
		if (crazydebug) Debug.Log (name + " aiupdate");

		// A NaN position is put back to the last finite one. The check repeats after the state
		// machine, so NaN from this tick never becomes lastGoodPos.
		if (float.IsNaN(transform.position.x) || float.IsNaN (transform.position.y) || float.IsNaN (transform.position.z)) {
			Debug.LogError(name + " before update at NaN position: " + transform.position + " been around: " + (NetworkManager.time - creationTime) + " last good: " + lastGoodPos);
			if (!float.IsNaN(lastGoodPos.x) && !float.IsNaN(lastGoodPos.y) && !float.IsNaN(lastGoodPos.z)) {
				transform.position = lastGoodPos;
			}
		}
		else {
			lastGoodPos = transform.position;
		}

		if (weapon && weapon.multiAttack) {
			FireMultiAttack();
		}

		switch (mode) {
		case Mode.ATTACK_OF_OPPORTUNITY:
			// The opportunity attack's wait has passed, so the interrupted mode resumes.
			mode = lastMode;
			break;
		case Mode.TETHER_STOP:
			// just stop for a few seconds
			animQueue.Play("tethered");
			Think(animQueue.GetLength("tethered"));
			StopMovement();
			SetAgentVelocity(Vector3.zero);
			if (debugThinking) {
				Debug.Log (name + " Tethered");
			}
			// After the stop animation it heads back inside the tether.
			mode = Mode.RETURN_SENTRY;
			break;
		case Mode.TETHER_STOP_ANGRY:
			// just stop for a few seconds
			animQueue.Play("tethered angry");
			Think(animQueue.GetLength("tethered angry"));
			StopMovement();
			SetAgentVelocity(Vector3.zero);
			if (debugThinking) {
				Debug.Log (name + " Tethered angry");
			}
			mode = Mode.RETURN_SENTRY;
			break;
		case Mode.GOTO_ORDER:
			Vector3 destination = gotoTarget;
			// Once the path is computed, arrival is judged against the path end, so an unreachable
			// order point counts as reached at the nearest reachable spot.
			if (!agent.pathPending) {
				destination = agent.pathEndPosition; // tracking path destination 
			}
			float distFromOrder = (transform.position - destination).magnitude;
			// Example: an agent radius of 0.5 means arrival within 1.5 units. Beyond 2 units the
			// unit travels as aggressive.
			if (distFromOrder > 1 + agent.radius) {
				if (distFromOrder > 2) { 
					threatLevel = ThreatLevel.AGGRESSIVE; 
				} 
				else { 
					threatLevel = ThreatLevel.SAFE;
				}
				MoveTo (gotoTarget); // keep moving towards it, there could be obstacles
				ResumeMovement();
				Think(1); // check every second
			}
			else { // we got there
				if (debugThinking) {
					Debug.Log (name + " reached ordered point");
				}
				SetAgentVelocity(Vector3.zero);
				StopMovement();
				mode = Mode.SENTRY;
				sentryTime = NetworkManager.time;
			}
			break;
		case Mode.RETURN_HOME: // run away back to spawn point
			// Home counts as reached within half of tetherRange. Until then it heads for a point a
			// quarter of tetherRange out from the tether on its current side, e.g. 5 units for a
			// range of 20.
			if ((transform.position - tether.position).magnitude < tetherRange / 2) {
				mode = Mode.IDLE;
				if (debugThinking) {
					Debug.Log (name + " returned home");
				}
				ResumeMovement();
				MoveTo(transform.position);
				Think (0.5f);
				threatLevel = ThreatLevel.SAFE;
				
			}
			else {
				threatLevel = ThreatLevel.AGGRESSIVE;
				ResumeMovement();
				MoveTo (tether.position + (transform.position - tether.position).normalized * tetherRange * 0.25f);
				Think (0.5f);
			}
			break;
		case Mode.SIEGE_OFF:
			mode = lastMode == Mode.GOTO_ORDER ? Mode.GOTO_ORDER : Mode.IDLE;	// a move order outlasts the siege
			// siegeOn must be cleared before ResumeMovement below. Otherwise the override would
			// enter SIEGE_OFF again instead of moving.
			siegeOn = false;
			emerging = false;
			ResumeMovement();
			break;
		case Mode.RETURN_SENTRY: // run away back to spawn point
			// Sentry return is looser: anywhere inside tetherRange counts, and the aim point is 75
			// percent of it.
			if ((transform.position - tether.position).magnitude < tetherRange) {
				mode = Mode.SENTRY;
				sentryTime = NetworkManager.time;
				if (debugThinking) {
					Debug.Log (name + " returned home (sentry)");
				}
				MoveTo (transform.position);
				Think(0.5f);
				threatLevel = ThreatLevel.SAFE;
			}
			else {
				threatLevel = ThreatLevel.AGGRESSIVE;
				ResumeMovement();
				MoveTo (tether.position + (transform.position - tether.position).normalized * tetherRange * 0.75f);
				Think(0.5f);
			}
			break;
		case Mode.TO_SEED:
			if (target == null) {
				mode = Mode.IDLE;
			}
			else if (fruitCollector.fruitStored >= fruitCollector.maxFruitStored) {
				mode = Mode.IDLE; // time to go sell what we've got or look for a new seed to no longer be full
			}
			else {
				ResumeMovement();
				SetStoppingDistance(0);
				MoveTo(target.position);
				Think(1);
			}
			break;
		case Mode.SELL_FRUIT:
			if (sellPoint == null) {
				sellPoint = Shuttle.instance.fruitCollectionPoint;
			}
			if (sellPoint == null) {
				if (debugThinking) {
					Debug.Log (name + " no sell point");
				}
				mode = Mode.IDLE;
			}
			else if (fruitCollector.fruitStored == 0) {
				if (debugThinking) {
					Debug.Log (name + " no fruit to sell");
				}
				mode = Mode.IDLE;
			}
			else {
				// try to get there
				if (debugThinking) {
					Debug.Log (name + " moving to selling point");
				}
				ResumeMovement();
				SetStoppingDistance(sellPoint.fruitSellReach / 2);
				MoveTo(sellPoint.transform.position);
				Think(0.5f);
			}
			break;
		case Mode.IDLE:	
			threatLevel = ThreatLevel.SAFE;
			// Stored fruit is sold before any new target or seed is sought.
			if (fruitCollector != null) {
				if (fruitCollector.fruitStored > 0) {
					mode = Mode.SELL_FRUIT;
					threatLevel = ThreatLevel.AGGRESSIVE;
				}
				else {
					AcquireNewTarget();
				}
			}
			else {
				AcquireNewTarget();
			}
			break;
		case Mode.SENTRY:
			// A sentry scans for at most 10 seconds, then goes IDLE, where patrol and wandering
			// are allowed again.
			if (NetworkManager.time - sentryTime > 10) {
				mode = Mode.IDLE;
			}
			else {
				AcquireNewTarget();
			}
			break;
		case Mode.WANDERING:
			WanderingAction();
			break;
		case Mode.TO_GOTO_TARGET:
			threatLevel = ThreatLevel.AGGRESSIVE;
			FindAction();
			break;
		case Mode.GOTO_TARGET:
			FindAction();
			break;
		case Mode.TO_DEFEND_TARGET:
			threatLevel = ThreatLevel.SAFE;
			DefendAction();
			break;
		case Mode.TO_ATTACK_TARGET:
			threatLevel = ThreatLevel.AGGRESSIVE;
			AttackAction();
			break;
		case Mode.ATTACK_TARGET:
			AttackAction();
			break;
		}

		if (float.IsNaN(transform.position.x) || float.IsNaN (transform.position.y) || float.IsNaN (transform.position.z)) {
			Debug.LogError(name + " after update at NaN position: " + transform.position + " been around: " + (NetworkManager.time - creationTime) + " last good: " + lastGoodPos);
			if (!float.IsNaN(lastGoodPos.x) && !float.IsNaN(lastGoodPos.y) && !float.IsNaN(lastGoodPos.z)) {
				transform.position = lastGoodPos;
			}
		}
		else {
			lastGoodPos = transform.position;
		}

		if (crazydebug) Debug.Log (name + " aiupdate end");
	}
	
	private void CheckPathToTarget() {
		if (!agent) {
			return;
		}
		float destinationDistance = agent.stoppingDistance;
		if (needLineOfSight) {
			// With line of sight required, the path check uses at most 0.1, so the agent must
			// nearly reach the point instead of stopping at the stopping distance.
			destinationDistance = Mathf.Min (0.1f, destinationDistance);
		}
		cannotReachTarget = false;
		if (debugThinking) {
			Debug.Log (name + " checking path to target: " + destinationDistance);
		}
		// An unreachable target is excluded and replaced at once.
		if (!CheckPathToTarget(destinationDistance)) {
			if (debugThinking) {
				Debug.Log (name + " excluding target: " + targetCollider.name + " (" + target + ") can't reach");
			}
			bool isPlayer = targetCollider.gameObject.layer == Player.playerLayer;
			ExcludeTarget (target, isPlayer);
			AcquireNewTarget();
		}
		else if (agent.velocity.magnitude < walkSpeed / 100 && agent.remainingDistance < 0.5f) { // reached destination but did not get to target
			// 0 means no stall is being timed. AttackAction resets it.
			if (timeAtEndOfPath == 0) {
				timeAtEndOfPath = NetworkManager.time;
			}
			float weaponTime = weapon ? weapon.attackDelay : 1;
			// Stalling at the path end for longer than one attack delay (1 s when unarmed) marks
			// the target unreachable. IAmBeingAttackedBy then lets another attacker become the
			// revenge target.
			if (NetworkManager.time - timeAtEndOfPath > weaponTime) {
				cannotReachTarget = true; // the monster should look for another target
			}
		}
	}
	
	/// <summary>
	/// Runs every frame on the master, unlike AIUpdate, which is throttled by Think.
	/// </summary>
	public override void AIAlwaysUpdate () {
		if (crazydebug) Debug.Log (name + " aialwaysupdate");
		base.AIAlwaysUpdate ();
		if (!NetworkManager.isMaster) {
			return;
		}
		if (tethered) {
			// destroy tether and figure out what to do if the monster has wandered too far from the source
			
			// if it's in one of the modes above where the monster is intentionally heading away from it does not matter
			// tether range is at least the monster's weapons range
			if (!tether || (!tether.gameObject.activeInHierarchy && tether.gameObject.layer != Player.playerLayer)) {
				tether = null;
				if (debugThinking) {
					Debug.Log (name + " tethered but lost tether");
				}
				if (explodeOnLoseTether) {
					Explode();
				}
				else {
					tethered = false;
					if (debugThinking) {
						Debug.Log (name + " lost tether");
					}
					mode = Mode.IDLE;
				}
				return;
			}

			// In these modes the unit is already returning, stopped by the tether, selling, or mid
			// opportunity attack, so the leash check is skipped.
			if (mode != Mode.RETURN_HOME && mode != Mode.RETURN_SENTRY && mode != Mode.TETHER_STOP && mode != Mode.TETHER_STOP_ANGRY && mode != Mode.SELL_FRUIT && mode != Mode.ATTACK_OF_OPPORTUNITY) {
				Vector3 distToTetherVector = transform.position - tether.position;
				distToTetherVector.y = 0;
				float closeRange = tetherRange;
				if (mode == Mode.IDLE || mode == Mode.WANDERING) {
					// Idle and wandering units get a shorter leash: with tetherRange 20 they are
					// pulled back beyond 10.
					closeRange /= 2;
				}
				
				if (distToTetherVector.magnitude > closeRange) {
					if (debugThinking) {
						Debug.Log (name + " out of tether range: " + closeRange + " (" + distToTetherVector.magnitude + ") mode: " + mode);
					}
					// if our target is within shooting distance then we should still attack it?
					bool stayAndFight = false;
					if (mode == Mode.GOTO_ORDER) {
						// if we are close to our destination
						Vector3 distToOrder = gotoTarget - tether.position;
						distToOrder.y = 0;
						// Being past the leash is tolerated while the order point or the chased
						// target lies within closeRange of the tether.
						if (distToOrder.magnitude < closeRange) {
							stayAndFight = true;
						}
					}
					else if (target) {
						if (mode == Mode.GOTO_TARGET || mode == Mode.TO_GOTO_TARGET || mode == Mode.TO_SEED) {
							Vector3 distToTargetVector = target.position - tether.position;
							distToTargetVector.y = 0;
							if (distToTargetVector.magnitude < closeRange) {
								stayAndFight = true;
							}
						}
					}
					if (!stayAndFight) {
						// go back to player!! (keeps monsters from wandering quite as far)
						StopMovement();
						SetAgentVelocity(Vector3.zero);
						if (debugThinking) {
							Debug.Log (name + " tether triggered, mode: " + mode + " range: " + closeRange + " distance: " + distToTetherVector.magnitude);
						}
						if (revengeTarget) {
							revengeTarget = null;
							revengeCollider = null;
						}
						// Units with nothing to do walk home. Units that had a target play the
						// angry stop first.
						if (mode == Mode.IDLE || mode == Mode.WANDERING || mode == Mode.SENTRY) {
							mode = Mode.RETURN_HOME;
						}
						else if (target) {
							mode = Mode.TETHER_STOP_ANGRY;
						}
						else {
							mode = Mode.TETHER_STOP;
						}
						target = null;
						Think(0);
					}
				}
			}
		}
		if (!stopped) CheckPathDestination();
		if (mode == Mode.GOTO_TARGET) { // always check target path
			CheckPathToTarget();
		}
		if (mode == Mode.ATTACK_TARGET || mode == Mode.GOTO_TARGET || mode == Mode.TO_ATTACK_TARGET || mode == Mode.TO_GOTO_TARGET || mode == Mode.ATTACK_OF_OPPORTUNITY) {
			if (targetCollider != null && weapon) {
				Vector3 center = targetCollider.bounds.center;
				Vector3 toEnemy = center - transform.position;
				toEnemy.y = 0; // doesn't matter what the target's y is
				float enemyRange = toEnemy.magnitude;
				Stats s = target.GetComponent<Stats>();
				if (mode == Mode.ATTACK_TARGET && weapon && s && s.invulnerable) { // kamikaze enemy is dead, stop wasting time attacking!
					ExcludeTarget(target);
					AcquireNewTarget();
				}
				if (weapon) {
					if (mode == Mode.ATTACK_TARGET || mode == Mode.ATTACK_OF_OPPORTUNITY) {
						if (weapon is MeleeAttack && (weapon as MeleeAttack).attackWhileMoving) {
							if (enemyRange > weapon.attackRange) {
								// A melee unit that attacks while moving re-paths at most every
								// 0.2 seconds.
								if (NetworkManager.time - lastDestinationSetTime > 0.2f) MoveTo(target.position);
							}
							else {
								SetAgentVelocity(Vector3.zero);
								StopMovement();
							}
						}
					}
				}
				
				if (weapon && enemyRange < weapon.minRange && !siegeMode) {
					// to close!! back off
					Vector3 dest = center - toEnemy.normalized * weapon.minRange;
					// The back-off writes transform.position directly instead of pathing. It
					// happens only for melee or a minRange under 1, and never with siegeMode.
					// Example: with minRange 1.5 and the target center 1 unit away, the unit is
					// placed 1.5 units from the center on the same side.
					if (weapon is MeleeAttack || weapon.minRange < 1) {
						dest.y = transform.position.y;
						if (float.IsNaN(dest.x) || float.IsNaN(dest.y) || float.IsNaN(dest.z)) {
							Debug.LogError (name + " NaN back off : " + dest);
						}
						else {
							transform.position = dest;
							if (debugThinking) {
								Debug.Log (name + " back off");
							}
							SetAgentVelocity(Vector3.zero);
							StopMovement();
						}
					}
				}
			}
		}
		if (crazydebug) Debug.Log (name + " aialwaysupdate end");
	}

	private void RemoveAggro(Transform t) {
		aggroLookup.Remove(t);
	}
	
	private void AddAggro(Transform t, float amount) {
		if (ignoreAggro) {
			return;
		}
		if (weapon == null) { // let't not attack if we are unarmed!
			return;
		}
		// Attackers on layers the weapon cannot affect build no aggro.
		if ((weapon.affect & (1 << t.gameObject.layer)) == 0) {
			return;
		}
		Aggro a;
		if (aggroLookup.ContainsKey(t)) {
			a = aggroLookup[t];
			a.amount += amount;
		} else {
			a = new Aggro();
			a.transform = t;
			a.amount = amount;
			aggroLookup[t] = a;
		}
		
		if (!target) { // not attacking anything, pick on this guy!
			AttackTransform (t);
			// On a switch the new target's aggro becomes double plus 10, which raises the bar a
			// rival must pass. Example: the current target sits at 10 and an attacker reaches 12,
			// so it is chosen and the bar becomes 12 * 2 + 10 = 34.
			a.amount = a.amount * 2 + 10;
			targetAggro = a.amount;
		}
		else if (t == target) {
			targetAggro = a.amount;
		}
		else if (a.amount > targetAggro) { // attacking something much less than the current target, swap!
			a.amount = a.amount * 2 + 10;
			targetAggro = a.amount;
			AttackTransform(a.transform);
		}
	}
	
	public override void IAmBeingAttackedBy (Transform _attacker, float amount) {
		if (!_attacker) return;
		if (debugThinking) {
			Debug.Log (name + " attacked by :" + _attacker);
		}
		if (mode == Mode.GOTO_ORDER || mode == Mode.RETURN_HOME || mode == Mode.RETURN_SENTRY || (mode == Mode.ATTACK_OF_OPPORTUNITY && (lastMode == Mode.GOTO_ORDER || lastMode == Mode.RETURN_HOME || lastMode == Mode.RETURN_SENTRY))) return; // can't stop to retaliate, too important to do something else!
		// Retaliation never overrides an explicit attack order.
		if (!commandTarget) {
			// self-defense - retaliate against whatever has attacked us
			if (!revengeTarget || !revengeTarget.gameObject.activeInHierarchy || (_attacker != revengeTarget && cannotReachTarget)) {
				// The revenge target is only replaced if there is none, it has gone inactive, or
				// it could not be reached and someone else is attacking.
				if (tethered && target) {
					// When tethered with a target already held, an attacker is ignored if its
					// distance to the tether minus the weapon range exceeds tetherRange. Example:
					// 30 - 5 = 25 > 20.
					float distToTether = (_attacker.position - tether.position).magnitude - (weapon ? weapon.attackRange : 0);
					if (distToTether > tetherRange) {
						return;
					}
				}
				if (debugThinking) {
					Debug.Log (name + " SETTING REVENGE TARGET TO: " + _attacker);
				}
				revengeTarget = _attacker;
				AttackTransform(revengeTarget);
				// AttackTransform picks targetCollider, so it is read after the call.
				revengeCollider = targetCollider;
				sound.Play("foundyou");
				animQueue.Play("alert", 1, false);
				cannotReachTarget = false;
				Think(0);				
			}
		}
	}
	
	public override void HelpDefendAgainst (Transform t, float amount) {
	}
	
	private void WanderingAction() { // move around randomly, checking for interesting things as you go, keep moving to find new and interesting things
		if (debugThinking) {
			Debug.Log (name + " wandering");
		}
		Vector3 pos;
		if (tethered) {
			// Tethered wandering picks a random point 25 to 50 percent of tetherRange from the
			// tether, e.g. 5 to 10 units for 20.
			pos = Tools.OnUnitCircle() * tetherRange * (0.25f + UnityEngine.Random.value * 0.25f);
			pos.y = 0;
			pos = tether.position + pos;
		}else
		{
			// Untethered wandering stays within 10 units horizontally.
			pos = 10.0f * UnityEngine.Random.insideUnitSphere;
			pos.y = 0; // don't be making new targets up in the air, please
			pos = transform.position + pos;
		}
		pos.y = transform.position.y; // don't be making new targets up in the air, please
		MoveTo(pos);
		Think(3);
		// IDLE makes it look for targets again after the 3 second wait.
		mode = Mode.IDLE;
	}
	
	public override void GUIStuff () {
		base.GUIStuff();
	}
	
        private void OnDrawGizmosSelected() {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position, detectionRange);
            Gizmos.color = Color.black;
            Vector3 rangePos = transform.position; rangePos.y = 0;
            Gizmos.DrawWireSphere(rangePos, monsterSize);
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(lastTargetPosition, 0.2f);
            if (targetCollider) {
                Gizmos.DrawWireCube(targetCollider.bounds.center, targetCollider.bounds.size);
            }
            if (turretBaseCollider) {
                Gizmos.DrawWireCube (turretBaseCollider.bounds.center, turretBaseCollider.bounds.size);
            }
            
            if (needLineOfSight && target && weapon) {
                Transform eyeTransform = transform;
                float maxRange = weapon.attackRange;
                if (weapon.endOfBarrel) {
                    eyeTransform = weapon.endOfBarrel;
                }
                drawingGizmos = true;
                HasLineOfSight(eyeTransform.position, target.position - eyeTransform.position, target.rigidbody, maxRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore, weapon.affect);
                drawingGizmos = false;
            }
            
            if (tethered && tether != null) {
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireSphere(tether.position, tetherRange);
            }
            
            if (agent != null && agent.path != null) {
                Gizmos.color = Color.black;
                Vector3 current = transform.position;
                for (int i = 0; i < agent.path.corners.Length; i++) {
                    Gizmos.DrawWireSphere(agent.path.corners[i], 0.1f);
                    Gizmos.DrawLine(current, agent.path.corners[i]);
                    current = agent.path.corners[i];
                }
                Gizmos.color = Color.magenta;
                if (agent.stoppingDistance > 0) {
                    Gizmos.DrawWireSphere(transform.position, agent.stoppingDistance);
                }
            }
            
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(transform.position, lastMoveTarget);
            
            if (sellPoint) {
                Gizmos.DrawWireSphere(sellPoint.transform.position, sellPoint.fruitSellReach);
            }
        }
	
	/// <summary>
	/// Clears orders, targets and timers so a reused instance starts idle.
	/// </summary>
	public override void AIOnRecycling () {
		base.AIOnRecycling ();
		target = null;
		targetCollider = null;
		commandTarget = null;
		commandCollider = null;
		revengeTarget = null;
		revengeCollider = null;
		lastKnown = Vector3.zero;
		mode = Mode.IDLE;
		lastSeen = 0f;
		sentryTime = 0f;
		lastSeekTime = 0f;
		threatLevel = ThreatLevel.SAFE;
	}

	public void SiegeOn() {
		siegeOn = true;
		emerging = true;
		Debug.Log ("PLAYING SIEGE ON");
		animQueue.Play("siege on");
		Think(animQueue.GetLength("siege on"));
		if (booster) {
			booster.range = siegeBoosterRange;
		}
	}

	/// <summary>
	/// While sieged this does not move. It starts the siege-off animation, stores the current mode
	/// in lastMode and switches to SIEGE_OFF. Movement only resumes when AIUpdate handles
	/// SIEGE_OFF. So a mode a caller sets just before calling this is lost unless it is GOTO_ORDER.
	/// </summary>
	internal override void ResumeMovement() {
		if (siegeOn) {
			if (mode != Mode.SIEGE_OFF) {
				animQueue.Play("siege off");
				lastMode = mode;
				mode = Mode.SIEGE_OFF;
				if (booster) {
					booster.range = normalBoosterRange;
				}
				Think(animQueue.GetLength("siege off"));
			}
		}
		else {
			base.ResumeMovement();
		}
	}
}

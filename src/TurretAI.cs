/*
 * Runs a placeable turret: it picks and fires at targets, animates being picked up and placed,
 * prices itself for selling, upgrades itself into another turret prefab, and can be fired by a
 * player who mounts it or takes direct control, with Photon RPCs keeping peers in step. AIUpdate
 * runs the Mode state machine on the master only: IDLE finds a target, TURNING waits for the
 * gimbal to line up, and TO_ATTACK and ATTACK_TARGET hand off to AttackAction. AIAlwaysUpdate
 * moves upgrade progress forward and retargets mounted turrets, and AIUpdateFrame reads local
 * input and sends manual shots. Upgrades run StartUpgrade, then timer growth, then DoUpgrade,
 * which swaps this object for the upgrade prefab and passes on cost, mount and base. The base AI's
 * target and targetCollider are shared with commandTarget, revengeTarget and mode, and every one
 * of these paths reads or clears them.
 */
using UnityEngine;
using System.Collections.Generic;

public class TurretAI : AI 
{
	/// <summary>
	/// TO_TURN is a request set by retargeting code such as IAmBeingAttackedBy and CommandAttack.
	/// The next AIUpdate pass turns it into TURNING, and AttackAction moves TURNING and TO_ATTACK
	/// on to ATTACK_TARGET.
	/// </summary>
	public enum Mode
	{
		IDLE,
		ACQUIRING,
		TO_TURN,
		TURNING,
		TO_ATTACK,
		ATTACK_TARGET
	};
	
	/// <summary>
	/// Current state of the targeting machine. AIOnRecycling and ClearTarget put it back to IDLE.
	/// </summary>
	public Mode mode;
	public TurretBase turretBase;
	public Texture icon;
	
	/// <summary>
	/// Cleared when its object goes inactive (AIUpdate), when its Stats report dead or invulnerable
	/// (AttackAction), by ClearTarget, and by CommandAttack with a null collider.
	/// </summary>
	internal Collider commandTarget; // The user has manually selected this person to kill
	
	/// <summary>
	/// When true, AIUpdateFrame skips glow, interaction registration and repair or upgrade arm
	/// requests, so the player can't interact with the turret.
	/// </summary>
	public bool cannotPickup;
	
	/// <summary>
	/// CanUpgrade checks this on the upgrade prefab against ResearchResourceManager, and
	/// OnExplodeFinish appends it to the analytics death event.
	/// </summary>
	public string researchName = string.Empty;
	
	TurretGimbal gimbal;
	
	/// <summary>
	/// While true, AIAlwaysUpdate, AIUpdateFrame and AIUpdate return early, DirectControl refuses,
	/// and StatsLateUpdate animates the move toward pickupEndPoint.
	/// </summary>
	internal bool pickingUp;
	
	Vector3 pickupStartPoint;
	Quaternion pickupStartRot;
	Transform pickupEndPoint;
	float pickupStartTime;
	/// <summary>
	/// Arc peak in world units. PickupTurret overwrites this default for each move.
	/// </summary>
	float pickupHeight = 2.0f;
	/// <summary>
	/// The move's duration in seconds, not a rate. PickupTurret sets it to a quarter of
	/// pickupHeight.
	/// </summary>
	float pickupSpeed = 0.5f;
	
	/// <summary>
	/// When the pickup move ends, or its end point disappears, a selling turret is recycled instead
	/// of connecting.
	/// </summary>
	internal bool selling;
	
	/// <summary>
	/// DoUpgrade adds this turret's parentCost + cost to the new turret's parentCost, so the sum
	/// builds up along a chain. For example, a 100 turret upgraded to a 150 one gives the new
	/// turret parentCost 100 and totalCost 250.
	/// </summary>
	internal int parentCost; // The amount that was spent to put this turret in place cumulatively
	public int cost = 100; // The amount that was spent on this turret alone
	
	/// <summary>
	/// Layers searched for normal targets. lowPriority layers are only searched when no enemy layer
	/// target is found.
	/// </summary>
	public LayerMask enemy;
	public LayerMask lowPriority;
	
	/// <summary>
	/// TURNING starts attacking only once gimbal.panDistance drops below the smaller of this and
	/// weapon.attackAngle.
	/// </summary>
	public float fireAngleThreshold = 2.0f;
	
	public Transform eyeTransform;
	public Transform transportLookTarget;
	
	[HideInInspector]
	public bool playerControlled;

	internal Booster booster;
	internal Portal portal;
	internal Spawner spawner;
	internal PickupCollectionPoint fruitCollectionPoint;
	
	internal MonsterController monsterController;
	
	/// <summary>
	/// TURNING stamps this each think. AttackAction compares it and weapon.lastHitTime against now
	/// to spot a target it has stopped making progress on.
	/// </summary>
	internal float lastMoveTime;
	
	/// <summary>
	/// Mini turrets carried on a player mount. They skip voice lines, pay
	/// Shop.miniTurretCostModifier on upgrades, and upgrade through UpgradeMiniTurret.
	/// </summary>
	internal bool spiderMountTurret;
	internal Player playerMounted;
	TurretControlHighlight controlHighlight;
	RepairArm repairArm;
	/// <summary>
	/// Time of the last idle look. AIUpdate only picks a new random look direction when more than 2
	/// seconds have passed.
	/// </summary>
	float lastIdleChange;
	Vector3 menuAnchorOffset;
	
	public bool noTurretStand;
	internal bool inInteractionRange;
	internal bool inRepairRange;
	
	/// <summary>
	/// Prefab that DoUpgrade instantiates, and whose cost StartUpgrade charges. upgradeAlternate is
	/// only checked by CanUpgradeAlternate and supplies the bar icon when upgradingAlternate is
	/// set.
	/// </summary>
	public TurretAI upgrade;
	public TurretAI upgradeAlternate;
	
	public bool debugTurretTarget;
	/// <summary>
	/// When false, target searches use FindClosestTarget and attacks skip every HasLineOfSight
	/// raycast.
	/// </summary>
	public bool needLineOfSight = true;
	/// <summary>
	/// Enables the random idle looking done in AIUpdate when no target is found.
	/// </summary>
	public bool idleTargetting = true;


	public TurretAI ()
	{
	}


	public Texture GetIcon ()
	{
		return icon;
	}


	/// <summary>
	/// Caches sibling components. Voice is kept from playing on awake so turrets already in the
	/// scene stay silent at load.
	/// </summary>
	public override void Wakeup ()
	{
		gimbal = GetComponent<TurretGimbal>();
		booster = GetComponent<Booster>();
		portal = GetComponent<Portal>();
		spawner = GetComponent<Spawner>();
		monsterController = GetComponent<MonsterController>();
		fruitCollectionPoint = GetComponent<PickupCollectionPoint>();

		if(voiceAudio)
		{
			voiceAudio.playOnAwake = false; // Ensures the voice doesn't play on turrets that are placed in the scene beforehand
		}
	}
	
	
	/// <summary>
	/// Fills in any component Wakeup didn't cache. CheckTurretBase runs 0.1 seconds later through
	/// Invoke, not straight away.
	/// </summary>
	public override void Startup ()
	{
		base.Startup();
		if(!gimbal) gimbal = GetComponent<TurretGimbal>();
		if(!booster) booster = GetComponent<Booster>();
		if(!portal) portal = GetComponent<Portal>();
		if(!spawner) spawner = GetComponent<Spawner>();
		if(!monsterController) monsterController = GetComponent<MonsterController>();
		if(!fruitCollectionPoint) fruitCollectionPoint = GetComponent<PickupCollectionPoint>();
		Invoke("CheckTurretBase", 0.1f);
	}
	
	
	/// <summary>
	/// Starts an arced move to target, with height sqrt(distance) but at least 2 and duration
	/// height/4. A 16-unit move arcs 4 high over 1 second. A 1-unit move gets height 2 over 0.5
	/// seconds. Moves under 0.1 units snap at once and never set pickingUp.
	/// </summary>
	public void PickupTurret (Transform target)
	{
		if((target.position - transform.position).magnitude > 0.1f)
		{
			pickingUp = true;
			pickupEndPoint = target;
			pickupStartPoint = transform.position;
			pickupStartTime = NetworkManager.time;
			pickupStartRot = transform.rotation;
			
			pickupHeight = Mathf.Max(2, Mathf.Sqrt((pickupEndPoint.position - pickupStartPoint).magnitude));
			pickupSpeed = pickupHeight / 4;
		}
		else
		{
			transform.position = target.position; // Snap to position if we're already close enough
			transform.rotation = target.rotation;
		}
	}
	
	
	public int GetSellValue ()
	{
		return GetSellValue(false);
	}
	
	
	/// <summary>
	/// Starts from parentCost + cost and, unless ignoreHealth is set, scales by 0.5 + 0.5 *
	/// health/maxHealth, floored. A 250 total is worth 250 at full health and 125 at zero health.
	/// While upgrading, the already paid upgrade cost (times the mini-turret modifier for spider
	/// mounts) is added back unscaled.
	/// </summary>
	public int GetSellValue (bool ignoreHealth)
	{

		int result = parentCost + cost;
		
		if(!ignoreHealth)
		{
			result = Mathf.FloorToInt(result * (0.5f + 0.5f *(health / maxHealth)));
		}
		
		if(upgrading)
		{
			result += Mathf.FloorToInt(upgrade.cost * (spiderMountTurret ? Shop.instance.miniTurretCostModifier : 1));
		}
		
		return result;
	}
	
	
	/// <summary>
	/// Registers with turretBase only when that base has no placedTransform, then starts the idle
	/// animation if an animQueue exists.
	/// </summary>
	public void CheckTurretBase ()
	{
		if(turretBase != null && turretBase.placedTransform == null)
		{
			turretBase.turret = this;
		}
		
		if(animQueue)
		{
			animQueue.Play("idle");
		}
	}
	
	
	/// <summary>
	/// Picks the mounted player's position first, then the turret base's, then the turret's own.
	/// </summary>
	public override Vector3 boostPosition
	{
		get
		{
			return playerMounted ? playerMounted.transform.position : (turretBase ? turretBase.transform.position : transform.position);
		}
	}
	
	public void StopVoice ()
	{
		speakingTime = 0;
		voiceAudio.Stop();
	}



	/// <summary>
	/// Alert throttle: -999 means the first alert can play almost at once. After that,
	/// minimumAlertDelay forces 300 seconds between alerts.
	/// </summary>
	float lastAlertSoundTime = -999;
	float minimumAlertDelay = 300.0f;
	/// <summary>
	/// Plays a random alert clip when more than 10 colliders on the enemy layers are within 15
	/// units. It is skipped with no voice pack, when mounted, on spider mounts, and when timeScale
	/// is under 0.1. speakingTime is set to 4 seconds each time a clip plays.
	/// </summary>
	void AlertManyEnemies ()
	{
		if(voicePack == null) return;
		if(playerMounted) return;
		if(NetworkManager.timeScale < 0.1f) return;
		if(spiderMountTurret) return;
		
		if(voicePack.alertSounds.Length > 0 && voiceAudio)
		{
			if(lastAlertSoundTime == 0 || NetworkManager.time > lastAlertSoundTime + minimumAlertDelay)
			{
				List<Collider> allEnemies = this.FindAllNearby(enemy, 15);
				if(allEnemies.Count > 10)
				{
					voiceAudio.clip = voicePack.alertSounds[Mathf.FloorToInt(voicePack.alertSounds.Length*Random.value)];
					voiceAudio.Play();
					lastAlertSoundTime = NetworkManager.time;
					speakingTime = 4.0f;
				}
			}
		}
	}
	
	
	float lastRepairSoundTime = -999;
	float minimumRepairAlertDelay = 10.0f;
	/// <summary>
	/// Repair voice line, limited to one every 10 seconds through lastRepairSoundTime. It needs
	/// voiceAudio to exist and be enabled.
	/// </summary>
	public override void FinishedRepair ()
	{
		if(voicePack == null) return;
		if(NetworkManager.timeScale < 0.1f) return;
		if(spiderMountTurret) return;
		
		if(voicePack.repairSounds.Length > 0 && voiceAudio && voiceAudio.enabled && NetworkManager.time > lastRepairSoundTime + minimumRepairAlertDelay)
		{
			voiceAudio.clip = voicePack.repairSounds[Mathf.FloorToInt(voicePack.repairSounds.Length*Random.value)];
			voiceAudio.Play();
			speakingTime = 4.0f;
			lastRepairSoundTime = NetworkManager.time;
		}
	}


	float lastPickupSoundTime = -999;
	float lastPlaceSoundTime = -999;
	float minimumPickupAlertDelay = 10.0f;
	/// <summary>
	/// Direct control is force released before any early return, so even spider mounts and paused
	/// games lose their controller when picked up. The voice line then follows the same 10-second
	/// throttle as repairs.
	/// </summary>
	public void ReactToPickup ()
	{
		if(playerDirectControl)
		{
			playerDirectControl.ForceReleaseControl(this);
		}
		if(spiderMountTurret) return;
		if(NetworkManager.timeScale < 0.1f) return;
		
		if(voicePack == null) return;
		if(voicePack.pickupSounds.Length > 0 && voiceAudio && voiceAudio.enabled && NetworkManager.time > lastPickupSoundTime + minimumPickupAlertDelay)
		{
			voiceAudio.clip = voicePack.pickupSounds[Mathf.FloorToInt(voicePack.pickupSounds.Length*Random.value)];
			voiceAudio.Play();
			speakingTime = 4.0f;
			lastPickupSoundTime = NetworkManager.time;
		}
	}


	/// <summary>
	/// OnTurretPlaced is sent before the pause and voice-pack checks, so receivers hear of a
	/// placement even when no sound plays. It shares minimumPickupAlertDelay but keeps its own
	/// timestamp.
	/// </summary>
	public void ReactToPlace ()
	{
		SendMessage("OnTurretPlaced", SendMessageOptions.DontRequireReceiver);
		if(NetworkManager.timeScale < 0.1f) return;
		
		if(voicePack == null) return;
		if(voicePack.placementSounds.Length > 0 && voiceAudio && voiceAudio.enabled && NetworkManager.time > lastPlaceSoundTime + minimumPickupAlertDelay)
		{
			voiceAudio.clip = voicePack.placementSounds[Mathf.FloorToInt(voicePack.placementSounds.Length*Random.value)];
			voiceAudio.Play();
			speakingTime = 4.0f;
			lastPlaceSoundTime = NetworkManager.time;
		}
	}


	/// <summary>
	/// The same sum GetSellValue starts from, without health or upgrade adjustments.
	/// </summary>
	internal int totalCost
	{
		get
		{
			return parentCost + cost;
		}
	}
	
	/// <summary>
	/// Only the master broadcasts. RPCStopAttack on the others calls back into here, but their
	/// non-master status stops a second broadcast.
	/// </summary>
	public void StopAttack ()
	{
		if(weapon)
		{
			weapon.StopAttack();
		}
		if(NetworkManager.connected && NetworkManager.isMaster)
		{
			photonView.RPC("RPCStopAttack", PhotonTargets.Others);
		}
	}


	[RPC]
	void RPCStopAttack ()
	{
		if(weapon)
		{
			StopAttack();
		}
	}
	

	internal bool networkPlayerControlled;

	bool networkClientLocked;
	
	public Player playerDirectControl;
	GlowHighlight glowHighlight;
	/// <summary>
	/// Grants control only to a free, living, armed, non-enemy turret that is not being picked up,
	/// player controlled or mounted, and returns whether it worked. The RPC is buffered so players
	/// who join later see the controller. The highlight sits one unit below the parent (or the
	/// turret itself) and is parented to transform.parent.
	/// </summary>
	public bool DirectControl (Player p)
	{
		if((playerDirectControl == null && !pickingUp && !isEnemy && !dead && weapon && !playerControlled && !playerMounted))
		{
			playerDirectControl = p;
			if(gimbal) gimbal.followMouse = true;
			
			if(NetworkManager.connected)
			{
				photonView.RPC("RPCDirectControl", PhotonTargets.OthersBuffered, p.photonView.viewID);
			}
			
			Transform anchor = transform.parent ? transform.parent : transform;
			if(controlHighlight)
			{
				controlHighlight.Show(p);
				controlHighlight.transform.position = anchor.position - Vector3.up;
				controlHighlight.transform.parent = transform.parent;
			}
			else
			{
				controlHighlight = Instantiate(ObjectManager.instance.turretControlHighlight, anchor.position - Vector3.up, transform.rotation) as TurretControlHighlight;
				controlHighlight.transform.parent = transform.parent;
				controlHighlight.Show(p);
			}
			return true;
		}
		return false;
	}
	
	
	[RPC]
	public void RPCDirectControl (PhotonViewID viewID)
	{
		PhotonView pv = PhotonView.Find(viewID.ID);
		if(pv)
		{
			Player p = pv.GetComponent<Player>();
			if(p)
			{
				playerDirectControl = p;
				networkPlayerControlled = true;


				Transform anchor = transform.parent ? transform.parent : transform;
				if(controlHighlight)
				{
					controlHighlight.Show(p);
					controlHighlight.transform.position = anchor.position - Vector3.up;
					controlHighlight.transform.parent = anchor;
				}
				else
				{
					controlHighlight = Instantiate(ObjectManager.instance.turretControlHighlight, anchor.position - Vector3.up, transform.rotation) as TurretControlHighlight;
					controlHighlight.transform.position = anchor.position;
					controlHighlight.transform.parent = anchor;
					controlHighlight.Show(p);
				}
			}
		}
	}
	
	
	/// <summary>
	/// Only the current controller can release. Think(0) passes a zero delay so the AI picks up
	/// again straight after, then the highlight hides and other peers are told through a buffered
	/// RPC.
	/// </summary>
	public void ReleaseControl (Player p)
	{
		if(playerDirectControl == p)
		{
			playerDirectControl = null;
			
			Think(0);
			
			if(controlHighlight) controlHighlight.Hide();
			
			if(NetworkManager.connected)
			{
				photonView.RPC("RPCReleaseControl", PhotonTargets.OthersBuffered, p.photonView.viewID);
			}
		}
	}
	
	
	[RPC]
	public void RPCReleaseControl (PhotonViewID viewID)
	{
		PhotonView pv = PhotonView.Find(viewID.ID);
		if(pv)
		{
			Player p = pv.GetComponent<Player>();
			if(p && p == playerDirectControl)
			{
				playerDirectControl = null;
				
				networkPlayerControlled = false;
				
				if(controlHighlight) controlHighlight.Hide();
			}
		}
	}
	
	
	/// <summary>
	/// Master only, and paused while the turret is being picked up. Upgrade progress grows only
	/// while the arm is extended and past its extendedTime, scaled by the bliss boost at the arm's
	/// position, and DoUpgrade fires once progress passes timeToUpgrade.
	/// </summary>
	public override void AIAlwaysUpdate ()
	{
		if(!NetworkManager.isMaster) return;
		if(pickingUp) return;
		
		base.AIAlwaysUpdate();

		if(blissBoostedUpgrade)
		{
			boostUpgradeDisplayTime -= Time.deltaTime;
			if(boostUpgradeDisplayTime < 0)
			{
				blissBoostedUpgrade = false;
				boostUpgradeDisplayTime = 0;
			}
		}

		if(upgrading && upgradeArm)
		{
			if(!upgradeArm.retracted && NetworkManager.time > upgradeArm.extendedTime)
			{
				upgradeTimer += alwaysUpdateDelta * BlissManager.instance.GetBoostMultiplier(upgradeArm.transform.position, false);
			}
			if(upgradeTimer > timeToUpgrade)
			{
				DoUpgrade();
			}
		}

		// An upgrading turret never fires. Returning here also skips the mounted retargeting
		// below.
		if(upgrading)
		{
			if(weapon) weapon.StopAttack();
			return;
		}
		
		if(playerMounted && playerMounted.dead)
		{
			if(weapon) weapon.StopAttack();
			return;
		}
		
		// For a locally driven mounted turret this retargets every tick instead of waiting for
		// AIUpdate thinks. A commandTarget within horizontal range wins. Because playerMounted is
		// always set in this block, the minRange check never rejects it.
		if(playerMounted && weapon && !networkPlayerControlled)
		{
			if(playerMounted.dead)
			{
				StopAttack();
			}
			else
			{
				bool hasCommandTarget = false;
				if(commandTarget)
				{
					// Check the command target isn't too far away
					Vector3 pos = eyeTransform ? eyeTransform.position : transform.position;
					Vector3 target = commandTarget.bounds.center;
					Vector3 diff = target - pos;
					// Height is zeroed so range is measured on the ground plane only.
					diff.y = 0;
					float dist = diff.magnitude;
					
					if(dist <= weapon.attackRange)
					{
						if(playerMounted || dist >= weapon.minRange)
						{
							if(targetCollider != commandTarget)
							{
								SetTarget(commandTarget);
								
								if(gimbal)
								{
									gimbal.Target(commandTarget);
								}
							}
							
							hasCommandTarget = true;
						}
					}
				}
				
				// With no usable command target, a single-target weapon switches to the closest
				// enemy, searched from zero range, whenever its rigidbody differs from the current
				// target.
				if(!hasCommandTarget)
				{
					if(weapon && !weapon.multiAttack)
					{
						Collider c;
						if(needLineOfSight)
						{
							c = FindClosestVisibleTarget(enemy, weapon.attackRange, 0, eyeTransform == null ? transform.position : eyeTransform.position, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore);
						}
						else
						{
							c = FindClosestTarget(enemy, weapon.attackRange, 0);
						}
						if(c)
						{
							Rigidbody r = c.rigidbody;
							if(!r) r  = c.attachedRigidbody;
							if(r.transform != target)
							{
								if(debugThinking) Debug.Log(name + " attacking closer target: " + c + " of " + r);
								SetTarget(c);
								mode = Mode.TO_TURN;
								if(gimbal)
								{
									gimbal.Target(c);
								}
							}
						}
					}
				}
			}
		}
		
	}

	/// <summary>
	/// Write and read order must match: upgrading, upgradeTimer, then gimbal data, then weapon
	/// data. clientUpgrade keeps upgrading true on a client that asked for an upgrade, whatever the
	/// master sends, until RPCCancelUpgradeClient or recycling clears it.
	/// </summary>
	public override void StatsSerializeView (PhotonStream stream, PhotonMessageInfo info)
	{
		if(stream.isWriting)
		{
			stream.SendNext(upgrading);
			stream.SendNext(upgradeTimer);
		}
		else
		{
			bool tupgrading = (bool)stream.ReceiveNext();
			if(clientUpgrade)
			{
				upgrading = true;
			}
			else
			{
				upgrading = tupgrading;
			}
			upgradeTimer = (float)stream.ReceiveNext();
		}
		
		if(gimbal)
		{
			gimbal.GimbalSerializeView(stream, info);
		}
		
		if(weapon)
		{
			weapon.WeaponSerializeView(stream, info);
		}
	}

	public override void UpdatePositionFromNetwork ()
	{
		// No need for position syncing, attached to other mounts
	}
	
	/// <summary>
	/// Drives the pickup move. If the end point is destroyed, the move stops, and a selling turret
	/// is recycled along with any scaffold. Otherwise position and rotation are interpolated by
	/// elapsed/pickupSpeed, which Lerp clamps to 0..1.
	/// </summary>
	public override void StatsLateUpdate ()
	{
		if(pickingUp)
		{
			if(!pickupEndPoint)
			{
				pickingUp = false;
				if(selling)
				{
					if(scaffolding)
					{
						RecycleManager.instance.Recycle(scaffolding.gameObject);
						scaffolding = null;
					}
					RecycleManager.instance.Recycle(gameObject);
				}
			}
			else
			{
				transform.position = Vector3.Lerp(pickupStartPoint, pickupEndPoint.position, (NetworkManager.time - pickupStartTime) / pickupSpeed);
				
				transform.rotation = Quaternion.Lerp(pickupStartRot, pickupEndPoint.rotation, (NetworkManager.time - pickupStartTime) / pickupSpeed);
				
				// On the frame past the duration no arc is added, so the turret ends exactly on
				// the end point. Then it either recycles with the purchase effect (selling) or
				// plays the connect sound.
				if(NetworkManager.time - pickupStartTime > pickupSpeed)
				{
					pickingUp = false;
					if(selling)
					{
						if(Shop.instance.purchaseSpawnEffect)
						{
							RecycleManager.instance.InstantiateGameObject(Shop.instance.purchaseSpawnEffect, transform.position, Quaternion.identity);
						}
						RecycleManager.instance.Recycle(gameObject, true);
						if(scaffolding)
						{
							RecycleManager.instance.Recycle(scaffolding.gameObject);
							scaffolding = null;
						}
					}
					else
					{
						AudioSource.PlayClipAtPoint(ObjectManager.instance.turretConnectSound, transform.position);
					}
				}
				else
				{
					// The arc lift is sin(pi * t) * pickupHeight with t = elapsed/duration. It is
					// zero at both ends and peaks at t = 0.5: a 1-second move with height 4 is 4
					// units above the straight line at 0.5 seconds.
					float s = Mathf.Sin((NetworkManager.time - pickupStartTime) * Mathf.PI / pickupSpeed);
					transform.position = transform.position + pickupHeight * Vector3.up * s;
				}
			}
			return;
		}
	}
	
	/// <summary>
	/// Runs on every peer each frame. Arms that were deactivated are dropped so new ones can be
	/// requested, then the local player's interaction state and manual firing are handled.
	/// </summary>
	public override void AIUpdateFrame ()
	{
		if(playerMounted && playerMounted.dead)
		{
			if(weapon) weapon.StopAttack();
			return;
		}
		
		if(upgradeArm && !upgradeArm.gameObject.activeInHierarchy)
		{
			upgradeArm = null;
		}
		if(repairArm && !repairArm.gameObject.activeInHierarchy) repairArm = null;
		if(pickingUp) return;
		
		inInteractionRange = Interaction.instance.CanInteract(transform);
		
		// Only for the local player's own, pickable, unsold turrets. The glow component is added
		// the first time it is needed, and hidden while mounted.
		if(!isEnemy && !cannotPickup && !selling)
		{
			inRepairRange = (Player.me.armPosition.position - transform.position).magnitude <= Interaction.instance.repairDistance;
			
			if(!glowHighlight)
			{
				glowHighlight = gameObject.AddComponent<GlowHighlight>();
			}
			if(playerMounted)
			{
				glowHighlight.HideGlow();
			}
			else
			{
				bool cursorOver = (Interaction.instance.mouseOverTarget == rigidbody) || (turretBase && Interaction.instance.mouseOverTarget == turretBase.rigidbody);
				glowHighlight.SetGlow(inInteractionRange, cursorOver);
				if(cursorOver)
				{
					CustomCursor.instance.Interact(inInteractionRange);
				}
				if(inInteractionRange) Interaction.instance.AddInteractable(this);
			}
			
			// Upgrade range uses the UI distance and repair range uses repairDistance. An upgrade
			// in progress takes the arm before any repair request.
			bool inUpgradeRange = (Player.me.armPosition.position - transform.position).magnitude <= Interaction.instance.UIInteractDistance;
			if(inUpgradeRange && upgrading && !upgradeArm)
			{
				upgradeArm = Player.me.Upgrading(this);
			}
			else if(inRepairRange && !repairArm && health < maxHealth)
			{
				// Request player go and repair this
				repairArm = Player.me.Repairing(this);
			}
		}
		
		// Manual control applies when not upgrading and the mounting or controlling player is
		// local, with offline play counting as local.
		if(!upgrading && ((playerMounted && (!NetworkManager.connected || playerMounted.photonView.isMine)) || (playerDirectControl && (!NetworkManager.connected || playerDirectControl.photonView.isMine))))
		{
			// Ground attack fires at the mouse hit point. The master fires and broadcasts with no
			// view ID and index 0, and a client goes through DoNetworkClientAttack instead.
			// Monster controllers and spawners get a move command on the press frame unless
			// commandAttackDown is also set.
			if(Interaction.instance.attackGround)
			{
				if(gimbal) gimbal.instantTurn = true;
				if(weapon)
				{
					if(gimbal) gimbal.followMouse = true;
					if(weapon.CanAttack(true))
					{
						if(NetworkManager.isMaster)
						{
							weapon.WeaponAttack(Interaction.instance.targetHit.point, Interaction.instance.targetCollider, true);
							if(NetworkManager.connected)
							{
								photonView.RPC ("RPCWeaponAttack", PhotonTargets.Others,
									Interaction.instance.targetHit.point, null, 0, weapon.fastFireModifier, false);
							}
						}
						else
						{
							DoNetworkClientAttack(Interaction.instance.targetHit.point, Interaction.instance.targetCollider);
						}
						Highlight.instance.Attack(Interaction.instance.targetHit.point);
					}
					else if(Interaction.instance.attackGroundDown)
					{
						Highlight.instance.Action(Interaction.instance.targetHit.point);
					}
					
				}
				
				if(monsterController || spawner)
				{
					if(Interaction.instance.attackGroundDown && !Interaction.instance.commandAttackDown)
					{
						Highlight.instance.Action(Interaction.instance.targetHit.point);
						CommandAttack(null, Interaction.instance.targetHit.point);
					}
				}
			}
			else if(Interaction.instance.forceAttack && commandTarget)
			{
				if(gimbal) gimbal.instantTurn = true;
				if(weapon && weapon.CanAttack(true))
				{
					if(NetworkManager.isMaster)
					{
						weapon.WeaponAttack(commandTarget.bounds.center, commandTarget, true);
						if(NetworkManager.connected)
						{
							photonView.RPC ("RPCWeaponAttack", PhotonTargets.Others,
								commandTarget.bounds.center, null, 0, weapon.fastFireModifier, false);
						}
					}
					else
					{
						DoNetworkClientAttack(commandTarget.bounds.center, commandTarget);
					}
				}
			}
			else
			{
				if(gimbal && gimbal.followMouse) gimbal.followMouse = false;
				if(networkClientLocked)
				{
					networkClientLocked = false;
					NetworkClientRelease();
					StopAttack();
				}
			}
		}
		else if(gimbal && gimbal.followMouse)
		{
			gimbal.followMouse = false;
			if(!NetworkManager.isMaster && NetworkManager.connected)
			{
				NetworkClientRelease();
				StopAttack();
			}
		}
	}


	/// <summary>
	/// Turns the hit collider into a PhotonView plus its index in that object's Stats so the master
	/// can find the same collider. The index stays -1 when none is found. The client snaps its
	/// gimbal and fires locally at once, then takes the lock and sends the shot to the master.
	/// </summary>
	public void DoNetworkClientAttack (Vector3 pos, Collider c)
	{
		if(!weapon) return;
		PhotonView pv = null;
		int index = -1;
		if(c)
		{
			Rigidbody r = c.rigidbody;
			if(!r) r = c.attachedRigidbody;
			if(r)
			{
				pv = r.GetComponent<PhotonView>();
				Stats s = r.GetComponent<Stats>();
				if(s)
				{
					index = s.GetColliderIndex(c);
				}
			}
		}
		if(weapon.gimbal)
		{
			weapon.gimbal.SnapTo(pos);
		}
		weapon.NetworkClientWeaponAttack(pos, pv ? pv.viewID : null, index);
		networkClientLocked = true;
		photonView.RPC("RPCNetworkWeaponAttack", PhotonTargets.MasterClient, pos, pv ? pv.viewID : null, index);
	}
	
	
	/// <summary>
	/// Tells the master to clear networkPlayerControlled so its AI resumes thinking.
	/// </summary>
	public void NetworkClientRelease ()
	{
		photonView.RPC("RPCNetworkClientRelease", PhotonTargets.MasterClient);
	}
	
	[RPC]
	public void RPCNetworkClientRelease ()
	{
		networkPlayerControlled = false;
	}


	[RPC]
	public void RPCNetworkWeaponAttack (Vector3 pos, PhotonViewID id, int index)
	{
		Collider target = null;
		if(id != null)
		{
			PhotonView pv = PhotonView.Find(id.ID);
			if(pv && index != -1)
			{
				Stats s = pv.GetComponent<Stats>();
				target = s.GetCollider(index);
			}
		}
		if(weapon.gimbal)
		{
			weapon.gimbal.NetworkLook(pos);
		}
		networkPlayerControlled = true;
		weapon.WeaponAttack(pos, target, true);
		photonView.RPC ("RPCWeaponAttack", PhotonTargets.Others,
			pos, id, index, weapon.fastFireModifier, true);
	}


	[RPC]
	void RPCWeaponAttack (Vector3 pos, PhotonViewID viewID, int index, float fastFire, bool notOwner)
	{
		if(notOwner && playerMounted && playerMounted.photonView.isMine) return; // client prediction
		if(weapon)
		{
			if(weapon.gimbal)
			{
				weapon.gimbal.NetworkLook(pos);
			}
			weapon.NetworkWeaponAttack(pos, viewID, index, fastFire);
		}
	}


	[RPC]
	void RPCWeaponMultiAttack (Vector3[] positions, PhotonViewID[] ids, int[] colliderIndices)
	{
		if(weapon)
		{
			weapon.NetworkWeaponMultiAttack(positions, ids, colliderIndices);
		}
	}






	/// <summary>
	/// Only takes revenge when no revenge target is set and the current target isn't the command
	/// target. AttackTransform chooses the collider, which becomes revengeTarget. Multi-attack
	/// weapons don't use the turn states, so mode only changes for the others.
	/// </summary>
	public override void IAmBeingAttackedBy (Transform _attacker, float amount)
	{
		if(!revengeTarget)
		{
			if(!commandTarget || targetCollider != commandTarget)
			{
				if(debugThinking) Debug.Log(name + " taking revenge on " + _attacker);
				AttackTransform(_attacker);
				revengeTarget = targetCollider;
				
				if(gimbal)
				{
					gimbal.Target(targetCollider);
				}
				
				if(!weapon || !weapon.multiAttack) mode = Mode.TO_TURN;
				
				Think(0);
			}
		}
	}


	/// <summary>
	/// Cleared in AIUpdate when its object goes inactive, goes out of range, or has no line of
	/// sight.
	/// </summary>
	Collider revengeTarget; // The last collider that attacked this turret
	/// <summary>
	/// Skips thinking while picked up, upgrading or on a dead mount. Booster state updates on every
	/// peer, but targeting, spawner and portal run only on the master and only while no remote
	/// player is driving.
	/// </summary>
	public override void AIUpdate ()
	{
		if(pickingUp) return;
		if(upgrading) return;
		if(playerMounted && playerMounted.dead) return;
		
		base.AIUpdate();
		
		if(debugThinking) Debug.Log(name+ " AIUpdate " + mode);
		
		if(revengeTarget && !revengeTarget.gameObject.activeInHierarchy) revengeTarget = null;
		if(commandTarget && !commandTarget.gameObject.activeInHierarchy) commandTarget = null;
		
		if(booster)
		{
			if(playerMounted)
			{
				booster.checkTransform = playerMounted.transform;
			}
			else
			{
				booster.checkTransform = null;
			}
			booster.Enable();
		}
		
		if(!NetworkManager.isMaster) return; // Don't think for ourselves on the client
		if(networkPlayerControlled) return;

        if (spawner)
        {
            spawner.Enable();
        }
		if(portal)
		{
			if(playerMounted)
			{
				portal.Disable();
			}
			else
			{
				portal.Enable();
			}
		}
		
		// The state machine runs unless some controller exists and ground attack is held at the
		// same time.
		if (!(playerControlled || playerMounted || playerDirectControl) || !Interaction.instance.attackGround)
		{
			if(gimbal) gimbal.followMouse = false;
			
			switch (mode)
			{
				case Mode.TO_TURN:
				{
					mode = Mode.TURNING;
					break;
				}

				case Mode.IDLE:
				{
					StopAttack();
					if(weapon)
					{
						// AI ALERT

						AlertManyEnemies();
						
						// Multi-attack weapons skip the turn states and fire volleys from IDLE.
						// The command target and then the revenge target are each checked for
						// horizontal range, min range (ignored when mounted) and line of sight.
						// Each target that passes gets a volley of its own, and both can fire in
						// the same pass since the loop doesn't stop after the first.
						if(weapon.multiAttack)
						{
							if(weapon.TimeToNextAttack() <= 0)
							{
								// Do all nearby in one attack
								
								Think(0.5f);
								
								bool doneAttack = false;
								Collider[] targets = new Collider[2];
								targets[0] = commandTarget;
								targets[1] = revengeTarget;
								
								foreach(Collider tc in targets)
								{
									if(tc)
									{
										Vector3 pos = eyeTransform ? eyeTransform.position : transform.position;
										Vector3 target = tc.bounds.center;
										Vector3 diff = target - pos;
										diff.y = 0;
										float dist = diff.magnitude;
										
										if(dist <= weapon.attackRange)
										{
											if(playerMounted || dist >= weapon.minRange)
											{
												if(needLineOfSight)
												{
													if(!HasLineOfSight(pos, target - pos, tc.attachedRigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore))
													{
														continue;
													}
												}
												
												Collider[] tcols = tc.attachedRigidbody.GetComponentsInChildren<Collider>();
												List<Collider> returnableColliders = new List<Collider>();
												for(int i=0; i<tcols.Length; i++)
												{
													if(!tcols[i].isTrigger)
													{
														returnableColliders.Add(tcols[i]);
													}
												}
												// Shots are spread round-robin over the target's
												// non-trigger colliders. With shotsPerAttack 5 and
												// two colliders, shots hit colliders 0, 1, 0, 1, 0.
												// View IDs and collider indices are only filled in
												// when connected.
												if(returnableColliders.Count > 0)
												{
													Vector3[] attackPositions = new Vector3[weapon.shotsPerAttack];
													Collider[] attackTargets = new Collider[weapon.shotsPerAttack];
													PhotonViewID[] attackViewIDs = new PhotonViewID[weapon.shotsPerAttack];
													int[] attackTargetIndex = new int[weapon.shotsPerAttack];
													for(int i=0; i<weapon.shotsPerAttack; i++)
													{
														attackTargets[i] = returnableColliders[i % returnableColliders.Count];
														attackPositions[i] = attackTargets[i].bounds.center;
														if(NetworkManager.connected)
														{
															Rigidbody r = attackTargets[i].rigidbody;
															if(!r) r = attackTargets[i].attachedRigidbody;
															if(r)
															{
																Stats s = r.GetComponent<Stats>();
																if(s && s.photonView)
																{
																	attackViewIDs[i] = s.photonView.viewID;
																	attackTargetIndex[i] = s.GetColliderIndex(attackTargets[i]);
																}
															}
														}
													}
													weapon.WeaponMultiAttack(attackPositions, attackTargets);
													if(NetworkManager.connected)
													{
														photonView.RPC("RPCWeaponMultiAttack", 
											               			PhotonTargets.Others, attackPositions,
											               			attackViewIDs, attackTargetIndex);
													}
													doneAttack = true;
													Think(weapon.TimeToNextAttack());
												}
											}
										}
									}
								}
								// With no command or revenge volley, shots go to random nearby
								// enemies, or to lowPriority colliders when no enemy is near. Each
								// collider is drawn once without replacement, and then earlier
								// picks repeat. With 4 shots and 2 colliders, shots 0 and 1 are
								// random distinct picks, shot 2 repeats shot 0 and shot 3 repeats
								// shot 1.
								if(!doneAttack)
								{
									List<Collider> targetsNearby = this.FindAllNearby(enemy, weapon.attackRange);
									if(targetsNearby.Count == 0)
									{
										targetsNearby = this.FindAllNearby(lowPriority, weapon.attackRange);
									}
									if(targetsNearby.Count > 0)
									{
										Vector3[] attackPositions = new Vector3[weapon.shotsPerAttack];
										Collider[] attackTargets = new Collider[weapon.shotsPerAttack];
										PhotonViewID[] attackViewIDs = new PhotonViewID[weapon.shotsPerAttack];
										int[] attackTargetIndex = new int[weapon.shotsPerAttack];
										int returnableColliderCount = 0;
										for(int i=0; i<weapon.shotsPerAttack; i++)
										{
											if(targetsNearby.Count > 0)
											{
												attackTargets[i] = targetsNearby[Mathf.FloorToInt(targetsNearby.Count * Random.value)];
												targetsNearby.Remove(attackTargets[i]);
												returnableColliderCount = i+1;
											}
											else
											{
												attackTargets[i] = attackTargets[i % returnableColliderCount];
											}
											attackPositions[i] = attackTargets[i].bounds.center;
											if(NetworkManager.connected)
											{
												Rigidbody r = attackTargets[i].rigidbody;
												if(!r) r = attackTargets[i].attachedRigidbody;
												if(r)
												{
													Stats s = r.GetComponent<Stats>();
													if(s && s.photonView)
													{
														attackViewIDs[i] = s.photonView.viewID;
														attackTargetIndex[i] = s.GetColliderIndex(attackTargets[i]);
													}
												}
											}
										}
										weapon.WeaponMultiAttack(attackPositions, attackTargets);
										if(NetworkManager.connected)
										{
											photonView.RPC("RPCWeaponMultiAttack", 
								               			PhotonTargets.Others, attackPositions,
								               			attackViewIDs, attackTargetIndex);
										}
										Think(weapon.TimeToNextAttack());
									}
								}
							}
							else
							{
								// The next attack isn't ready, so the turret waits for it but
								// never more than 1 second before checking again.
								Think(Mathf.Min(1, weapon.TimeToNextAttack()));
							}
							break;
						}
						else
						{
							// Single-target weapons with no target try the command target first,
							// then the revenge target, using full 3D distance unlike the
							// horizontal multi-attack check. A valid revenge target overrides the
							// command target because it is set second, and an invalid one is
							// dropped.
							if(!target)
							{
								if(commandTarget)
								{
									Vector3 pos = eyeTransform ? eyeTransform.position : transform.position;
									Vector3 target = commandTarget.bounds.center;
									float dist = (target - pos).magnitude;
									if(dist <= weapon.attackRange)
									{
										if(playerMounted || dist >= weapon.minRange)
										{
											if(!needLineOfSight || HasLineOfSight(pos, target - pos, commandTarget.attachedRigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore))
											{
												SetTarget(commandTarget);
											if(debugThinking) Debug.Log(name + " attacking command target");
											}
										}
									}
								}
								if(revengeTarget)
								{
									Vector3 pos = eyeTransform ? eyeTransform.position : transform.position;
									Vector3 target = revengeTarget.bounds.center;
									float dist = (target - pos).magnitude;
									bool inRange = false;
									if(dist <= weapon.attackRange)
									{
										if(playerMounted || dist >= weapon.minRange)
										{
											inRange = true;
											if(!needLineOfSight || HasLineOfSight(pos, target - pos, revengeTarget.attachedRigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore))
											{
												SetTarget(revengeTarget);
												if(debugThinking) Debug.Log(name + " attacking revenge target");
											}
											else
											{
												revengeTarget = null;
											}
										}
									}
									// Out of range
									if(!inRange) revengeTarget = null;
								}
								
								// Falls back to the closest enemy and then the closest lowPriority
								// collider, honouring minRange unless mounted.
								if(!target)
								{
									if(needLineOfSight)
									{
										SetTarget(FindClosestVisibleTarget(enemy, weapon.attackRange, playerMounted ? 0 : weapon.minRange, eyeTransform == null ? transform.position : eyeTransform.position, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore));
									}
									else
									{
										SetTarget(FindClosestTarget(enemy, weapon.attackRange, playerMounted ? 0 : weapon.minRange));
									}
									
									if(!target)
									{
										if(needLineOfSight)
										{
											SetTarget(FindClosestVisibleTarget(lowPriority, weapon.attackRange, playerMounted ? 0 : weapon.minRange, eyeTransform == null ? transform.position : eyeTransform.position, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore));
										}
										else
										{
											SetTarget(FindClosestTarget(lowPriority, weapon.attackRange, playerMounted ? 0 : weapon.minRange));
										}
									}
									
									if(debugThinking) Debug.Log(name + " looking for target, got: " + target);
								}
							}
						}
					}
					// No target: the next think is in 1 second. At most every 2 seconds the gimbal
					// drops its target and looks at a point twice Tools.OnUnitCircle() away, with
					// vertical jitter between -0.5 and 0.5.
					if(!target)
					{
						Think(1.0f);
						if(gimbal && NetworkManager.time - lastIdleChange > 2.0f && idleTargetting)
						{
							// Turn around randomly
							if(debugThinking) Debug.Log(name + " look around idly");
							lastIdleChange = NetworkManager.time;
							gimbal.instantTurn = false;
							gimbal.Target(null);
							gimbal.LookAt(transform.position + 2 * Tools.OnUnitCircle() + (Random.value - 0.5f) * Vector3.up);
						}
					}
					else
					{
						if(gimbal)
						{
							gimbal.Target(targetCollider);
						}
						if(debugThinking) Debug.Log(name + " turning to target");
						// A target found while idle goes straight to TURNING; only outside
						// requests pass through TO_TURN.
						mode = Mode.TURNING;
					}
					break;
				}
				
				// Mounted turrets turn instantly. The range check uses the bounds centre in 3D.
				// Without a gimbal the turret counts as aimed at once; otherwise it stops firing
				// and stays in TURNING until the pan error is small enough.
				case Mode.TURNING:
					if(gimbal)
					{
						gimbal.instantTurn = playerMounted;
					}
					lastMoveTime = NetworkManager.time;
					lastIdleChange = NetworkManager.time;
					
					if(!target || !weapon)
					{
						StopAttack();
						mode = Mode.IDLE;
					}
					else
					{
						Vector3 pos = eyeTransform ? eyeTransform.position : transform.position;
						Vector3 modTarget = targetCollider.bounds.center;
						
						float dist = (modTarget - pos).magnitude;
						
						if(dist > weapon.attackRange)
						{
							if(debugThinking) Debug.Log(name + " out of range");
							target = null;
							mode = Mode.IDLE;
							StopAttack();
						}
						else if(dist < weapon.minRange && !playerMounted)
						{
							if(debugThinking) Debug.Log(name + " inside min range");
							target = null;
							mode = Mode.IDLE;
							StopAttack();
						}
						else if(!gimbal || gimbal.panDistance < Mathf.Min(weapon.attackAngle, fireAngleThreshold))
						{
							if(debugThinking) Debug.Log(name + " in angle - attacking");
							mode = Mode.TO_ATTACK;
							lastIdleChange = NetworkManager.time;
							AttackAction();
						}
						else
						{
							if(debugThinking) Debug.Log(name + " not in angle - stopping attack");
							StopAttack();
						}
					}
					break;
				
				// TO_ATTACK and ATTACK_TARGET both defer to AttackAction, which sets ATTACK_TARGET
				// and decides range, angle and line of sight.
				case Mode.TO_ATTACK:
					if(gimbal)
					{
						gimbal.instantTurn = playerMounted;
					}
					lastIdleChange = NetworkManager.time;
					if(!target)
					{
						mode = Mode.IDLE;
					}
					else
					{
						AttackAction();
					}
					break;
				
				case Mode.ATTACK_TARGET:
					if(gimbal)
					{
						gimbal.instantTurn = playerMounted;
					}
					lastIdleChange = NetworkManager.time;
					AttackAction();
					break;
			}
		}
	}
	
	
	/// <summary>
	/// A click in interaction range on a friendly turret that isn't already moving asks the local
	/// player to pick it up. interactLock is then set on Interaction.
	/// </summary>
	public override void XOnMouseUp ()
	{
		base.XOnMouseUp();
		if(inInteractionRange)
		{
			if(!isEnemy && !pickingUp)
			{
				Player.me.Pickup(this);
				
				Interaction.instance.interactLock = true;
			}
		}
	}
	
	
	/// <summary>
	/// With a collider this becomes the command target, and the turret, spawner, portal and monster
	/// controller all aim at it, with an immediate think. With no collider the command target is
	/// cleared, and only the spawner, portal and monster controller get the ground position.
	/// </summary>
	public void CommandAttack (Collider c, Vector3 pos)
	{
		if(upgrading) return;
		if(playerMounted && playerMounted.dead) return;
		if(c)
		{
			SetTarget(c);
			commandTarget = c;
			if(gimbal)
			{
				gimbal.Target(c);
			}
			if(spawner)
			{
				spawner.Target(c.bounds.center, c);
			}
			if(portal)
			{
				portal.Target(c.bounds.center);
			}
			if(monsterController)
			{
                monsterController.Target(pos, c);
            }
			if(!weapon || !weapon.multiAttack) mode = Mode.TO_TURN;
			lastCommandTime = NetworkManager.time;
			Think(0);
		}
		else
		{
			commandTarget = null;
			if(spawner)
			{
				spawner.Target(pos, c);
			}
			if(portal)
			{
				portal.Target(pos);
			}
			if(monsterController)
			{
				monsterController.Target(pos, c);
			}
		}
	}
	
	
	/// <summary>
	/// Drops dead or invulnerable targets, clearing the command target if it was that one, and
	/// excludes them from later searches. Then it checks aim, range and line of sight and fires
	/// when the weapon is ready, scheduling the next think for the next possible attack.
	/// </summary>
	void AttackAction()
	{
		if(target == null)
		{
			mode = Mode.IDLE;
			StopAttack();
		}
		else
		{
			Stats ts = target.GetComponent<Stats>();
			if(ts != null)
			{
				if(ts.dead || ts.invulnerable)
				{
					if(targetCollider == commandTarget) commandTarget = null;
					ExcludeTarget(target);
					target = null;
					mode = Mode.IDLE;
					StopAttack();
					return;
				}
			}
		
			// Stall check for AI-driven turrets. If neither turning nor a hit happened for more
			// than max(2 * attackDelay, 3) seconds, the target is excluded and the closest visible
			// enemy is chosen. attackDelay 1 gives 3 seconds and attackDelay 2.5 gives 5.
			if(mode == Mode.ATTACK_TARGET && !playerControlled)
			{
				if((ts != null && ts.invulnerable) || NetworkManager.time - Mathf.Max(lastMoveTime, weapon.lastHitTime) > Mathf.Max(weapon.attackDelay * 2, 3))
				{
					ExcludeTarget(target);
					Collider closestVisibleTarget;
					if(needLineOfSight)
					{
						closestVisibleTarget = FindClosestVisibleTarget(enemy, weapon.attackRange, eyeTransform == null ? transform.position : eyeTransform.position, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore);
					}
					else
					{
						closestVisibleTarget = FindClosestTarget(enemy, weapon.attackRange);
					}
					if(closestVisibleTarget)
					{
						if(debugThinking)
							Debug.Log (name + " found a better target " + closestVisibleTarget);
						SetTarget(closestVisibleTarget);
						if(gimbal)
						{
							gimbal.Target(closestVisibleTarget);
						}
						StopAttack();
						mode = Mode.TURNING;
						return;
					}
				}
			}
			mode = Mode.ATTACK_TARGET;
			
			float angle = 0;
			if(gimbal)
			{
				angle = gimbal.panDistance;
			}
			Vector3 pos = eyeTransform ? eyeTransform.position : transform.position;
			// The shot aims at the collider point nearest the eye. Line of sight is tested to that
			// point and to the bounds centre, and the target is only given up when both rays are
			// blocked.
			Vector3 hitTarget = targetCollider.ClosestPointOnBounds(pos);
			Vector3 modTarget = targetCollider.bounds.center;
			
			Vector3 diff = modTarget - pos;
			diff.y = 0;
			// panDistance is read as degrees in 0..360, so being within attackAngle of either 0 or
			// 360 counts as aimed. With attackAngle 10, a pan of 355 passes and 180 fails.
			if(angle > weapon.attackAngle && angle < 360 - weapon.attackAngle)
			{
				if(debugThinking) Debug.Log(name + " cannot hit the target, angle");
				StopAttack();
				SetTarget(null);
				mode = Mode.IDLE;
			}
			else if(diff.magnitude > weapon.attackRange || (!playerMounted && diff.magnitude < weapon.minRange))
			{
				if(debugThinking) Debug.Log(name + " cannot hit target, bad range");
				StopAttack();
				SetTarget(null);
				mode = Mode.IDLE;
			}
			else 
			{
				if(needLineOfSight)
				{
					if (!HasLineOfSight(pos, hitTarget - pos, target.rigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore, enemy) 
					 && !HasLineOfSight(pos, modTarget - pos, target.rigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore, enemy))
					{
						if(debugThinking) Debug.Log(name + " cannot hit target, no LOS");
						StopAttack();
						SetTarget(null);
						mode = Mode.IDLE;
					}
					else if(weapon.CanAttack())
					{
						if(debugThinking) Debug.Log(name + " attacking");
						weapon.WeaponAttack(hitTarget, targetCollider);
						if(NetworkManager.connected)
						{
							// Remote peers get the target's view ID and collider index only when
							// it has Stats with a PhotonView; otherwise null and 0 are sent.
							PhotonViewID viewID = null;
							int viewIndex = 0;
							if(ts && ts.photonView)
							{
								viewID = ts.photonView.viewID;
								viewIndex = ts.GetColliderIndex(targetCollider);
							}
							photonView.RPC ("RPCWeaponAttack", PhotonTargets.Others,
								hitTarget, viewID, viewIndex, weapon.fastFireModifier, false);
						}
						
						Think(weapon.TimeToNextAttack());
					}
					else
					{
						if(debugThinking) Debug.Log(name + " waitiing for attack");
						Think(weapon.TimeToNextAttack());
					}
				}
				else
				{
					if(weapon.CanAttack())
					{
						if(debugThinking) Debug.Log(name + " attacking");
						weapon.WeaponAttack(hitTarget, targetCollider);
						if(NetworkManager.connected)
						{
							PhotonViewID viewID = null;
							int viewIndex = 0;
							if(ts && ts.photonView)
							{
								viewID = ts.photonView.viewID;
								viewIndex = ts.GetColliderIndex(targetCollider);
							}
							photonView.RPC ("RPCWeaponAttack", PhotonTargets.Others,
								hitTarget, viewID, viewIndex, weapon.fastFireModifier, false);
						}
						
						Think(weapon.TimeToNextAttack());
					}
					else
					{
						if(debugThinking) Debug.Log(name + " waitiing for attack");
						Think(weapon.TimeToNextAttack());
					}
				}
			} 
		}
	}
	
	public override void GUIStuff ()
	{
		base.GUIStuff();
	}


	public void TurretGUIMenu()
	{
	}


	/// <summary>
	/// True only when an upgrade prefab exists and its researchName has been researched.
	/// </summary>
	public bool CanUpgrade ()
	{
		if(upgrade != null && ResearchResourceManager.instance.IsResearched(upgrade.researchName))
		{
			return true;
		}
		
		return false;
	}
	
	
	public bool CanUpgradeAlternate ()
	{
		if(upgradeAlternate != null && ResearchResourceManager.instance.IsResearched(upgradeAlternate.researchName))
		{
			return true;
		}
		
		return false;
	}


	public Transform scaffoldingConnection;
	/// <summary>
	/// Progress in the same units as timeToUpgrade. It grows from the arm in AIAlwaysUpdate or from
	/// ContinueUpgrade, and StatsSerializeView copies it to clients.
	/// </summary>
	internal float upgradeTimer;
	UpgradeScaffold scaffolding;
	public Vector3 scaffoldingScale = Vector3.one;
	public float timeToUpgrade = 10.0f;
	internal bool upgrading;
	bool blissBoostedUpgrade;
	float boostUpgradeDisplayTime;
	/// <summary>
	/// Set on a client that asked the master to upgrade. It keeps upgrading true against incoming
	/// sync until a cancel or recycle.
	/// </summary>
	bool clientUpgrade;

	RepairArm upgradeArm;

	public void StartUpgrade ()
	{
		StartUpgrade(1.0f);
	}

	bool upgradingAlternate;
	/// <summary>
	/// Booster, spawning and fruit collection are switched off first on every caller. A client
	/// marks itself upgrading at once and asks the master. The master builds the scaffold, charges
	/// floor(upgrade.cost * costModifier) gold and tells the other peers. Both then request the
	/// local player's upgrade arm.
	/// </summary>
	public void StartUpgrade (float costModifier)
	{
		if(booster)
		{
			booster.Disable();
		}
		if(spawner)
		{
			spawner.isSpawning = false;
		}
		if(fruitCollectionPoint)
		{
			fruitCollectionPoint.enabled = false;
		}
		
		if(!NetworkManager.isMaster)
		{
			upgrading = true;
			upgradeTimer = 0;
			clientUpgrade = true;
			photonView.RPC("RPCStartUpgrade", PhotonTargets.MasterClient, costModifier);
		}
		else
		{
			StopAttack();
			GameObject ob = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.upgradeScaffold.gameObject);
			scaffolding = ob.GetComponent<UpgradeScaffold>();
			scaffolding.StartUpgrade(this);

			upgrading = true;
			upgradeTimer = 0;
			Level.instance.gold -= Mathf.FloorToInt(upgrade.cost * costModifier);

			if(NetworkManager.connected)
			{
				photonView.RPC ("RPCStartUpgradeClient", PhotonTargets.Others);
			}
		}
		
		upgradeArm = Player.me.Upgrading(this);
	}
	
	
	[RPC]
	public void RPCStartUpgrade (float costModifier, PhotonMessageInfo info)
	{
		int upgradeCost = Mathf.FloorToInt(upgrade.cost * (spiderMountTurret ? Shop.instance.miniTurretCostModifier : 1));
		if(Level.instance.gold >= upgradeCost)
		{
			photonView.RPC("RPCStartUpgradeClient", PhotonTargets.OthersBuffered);
			
			scaffolding = Instantiate(ObjectManager.instance.upgradeScaffold) as UpgradeScaffold;
			scaffolding.StartUpgrade(this);

			upgrading = true;
			upgradeTimer = 0;
			Level.instance.gold -= upgradeCost;
		}
		else
		{
			photonView.RPC("RPCCancelUpgradeClient", info.sender);
		}
	}
	
	
	[RPC]
	public void RPCCancelUpgradeClient ()
	{
		clientUpgrade = false;
		upgrading = false;
		upgradeTimer = 0;
		if(booster) booster.Enable();	//what StartUpgrade switched off
		if(spawner) spawner.Enable();
		if(fruitCollectionPoint) fruitCollectionPoint.enabled = true;
	}
	
	
	[RPC]
	public void RPCStartUpgradeClient ()
	{
		StopAttack();
		scaffolding = Instantiate(ObjectManager.instance.upgradeScaffold) as UpgradeScaffold;
		scaffolding.StartUpgrade(this);
	}
	
	
	public void ContinueUpgrade (float amount)
	{
		ContinueUpgrade(amount, false);
	}
	
	/// <summary>
	/// Does nothing unless upgrading. A boosted call shows the bliss icon for 0.5 seconds, counted
	/// down in AIAlwaysUpdate. Completion needs progress strictly greater than timeToUpgrade.
	/// </summary>
	public void ContinueUpgrade (float amount, bool boosted)
	{
		if(upgrading)
		{
			if(boosted)
			{
				blissBoostedUpgrade = true;
				boostUpgradeDisplayTime = 0.5f;
			}
			upgradeTimer +=  amount;
			if(upgradeTimer > timeToUpgrade)
			{
				DoUpgrade();
			}
		}
	}
	
	
	/// <summary>
	/// Undoes mounting. Colliders on the PLAYER layer go back to originalLayer, the mount and owner
	/// links are cleared, the base takes the turret back, and a kinematic rigidbody is ensured. The
	/// master broadcasts RPCDrop buffered to others, while a client asks the master, which sends
	/// RPCDrop to all peers including itself.
	/// </summary>
	public void Drop (TurretBase tbase)
	{
		Collider[] cols = GetComponentsInChildren<Collider>(true);
		int playerLayer = LayerMask.NameToLayer("PLAYER");
		foreach(Collider c in cols)
		{
			if(c.gameObject.layer == playerLayer)
			{
				c.gameObject.layer = originalLayer;
			}
		}
		gameObject.layer = originalLayer;
		
		playerMounted = null;
		playerControlled = false;
		StopAttack();
		
		if(tbase) tbase.turret = this;
		
		if(weapon) weapon.ownerTransform = null;
		if(!rigidbody)
		{
			gameObject.AddComponent<Rigidbody>();
		}
		rigidbody.isKinematic = true;
		
		if(NetworkManager.connected)
		{
			PhotonViewID turretBasePV = null;
			if(tbase)
			{
				turretBasePV = tbase.photonView.viewID;
			}
		
			if(NetworkManager.isMaster)
			{
				photonView.RPC("RPCDrop", PhotonTargets.OthersBuffered, turretBasePV);
			}
			else
			{
				// Client forced drop
				photonView.RPC("RPCClientDrop", PhotonTargets.MasterClient, turretBasePV);
			}
		}
	}


	[RPC]
	public void RPCClientDrop (PhotonViewID viewID)
	{
		photonView.RPC("RPCDrop", PhotonTargets.AllBuffered, viewID);
	}


	[RPC]
	public void RPCDrop (PhotonViewID viewID)
	{
		if(viewID != null)
		{
			PhotonView pv = PhotonView.Find(viewID.ID);
			TurretBase tbase = pv.gameObject.GetComponent<TurretBase>();
			if(tbase) tbase.turret = this;
		}
		
		playerMounted = null;
		playerControlled = false;
		Collider[] cols = GetComponentsInChildren<Collider>(true);
		int playerLayer = LayerMask.NameToLayer("PLAYER");
		foreach(Collider c in cols)
		{
			if(c.gameObject.layer == playerLayer)
			{
				c.gameObject.layer = originalLayer;
			}
		}
		gameObject.layer = originalLayer;
		
		
		if(weapon) weapon.ownerTransform = null;
		if(!rigidbody)
		{
			gameObject.AddComponent<Rigidbody>();
		}
		rigidbody.isKinematic = true;
	}
	
	
	/// <summary>
	/// Master or offline path. The upgrade prefab spawns in place, and clients are given its view
	/// ID to build the same object. Base or mount ownership moves to the new turret, and cumulative
	/// cost is added before OnUpgradeFrom so receivers see the full total. This object is recycled
	/// last.
	/// </summary>
	void DoUpgrade ()
	{
		upgrading = false;

		TurretAI t;
		
		GameObject ob = RecycleManager.instance.InstantiateGameObject(upgrade.gameObject, transform.position, transform.rotation);
		t = ob.GetComponent<TurretAI>();

		if(NetworkManager.connected && NetworkManager.isMaster)
		{
			photonView.RPC ("RPCDoUpgrade", PhotonTargets.OthersBuffered, t.photonView.viewID);
		}

		GameEventManager.instance.OnUpgrade(this, t);
		t.transform.parent = transform.parent;
		if(turretBase)
		{
			turretBase.turret = t;
		}
		else if(playerMounted)
		{
			if(spiderMountTurret)
			{
				playerMounted.UpgradeMiniTurret(this, t);
			}
			else if(!NetworkManager.connected || playerMounted.photonView.isMine)
			{
				playerMounted.Pickup(t);
				t.StopVoice();
			}
		}
		
		t.parentCost += parentCost + cost;
		
		if(spawner)
		{
			spawner.UpgradeSpawner(ob);
		}
		
		t.SendMessage("OnUpgradeFrom", this, SendMessageOptions.DontRequireReceiver);
		
		if(scaffolding)
		{
			scaffolding.FinishUpgrade(t);
			scaffolding = null;
		}
		RecycleManager.instance.Recycle(gameObject, true);
	}
	
	
	[RPC]
	void RPCDoUpgrade (PhotonViewID viewID)
	{
		upgrading = false;
		
		TurretAI t;
		
		GameObject ob = RecycleManager.instance.InstantiateGameObject(upgrade.gameObject, transform.position, transform.rotation, viewID);
		t = ob.GetComponent<TurretAI>();
		
		
		GameEventManager.instance.OnUpgrade(this, t);
		t.transform.parent = transform.parent;
		
		Player tempPlayerMounted = playerMounted;
		TurretBase tempTurretBase = turretBase;


		t.parentCost += parentCost + cost;
		t.SendMessage("OnUpgradeFrom", this, SendMessageOptions.DontRequireReceiver);
		
		if(scaffolding)
		{
			scaffolding.FinishUpgrade(t);
			scaffolding = null;
		}
		if(spawner)
		{
			spawner.UpgradeSpawner(ob);
		}
		
		if(tempTurretBase)
		{
			tempTurretBase.turret = t;
		}
		else if(tempPlayerMounted)
		{
			if(spiderMountTurret)
			{
				Debug.Log(name + " RPC UPGRADE spider mount: " + spiderMountTurret);
				tempPlayerMounted.UpgradeMiniTurret(this, t);
			}
			else if(tempPlayerMounted.photonView.isMine)
			{
				tempPlayerMounted.Pickup(t);
			}
		}
		RecycleManager.instance.Recycle(gameObject, true);
	}


	bool showUpgradeBar;
	/// <summary>
	/// Base GUI is skipped for mounted turrets unless a repair arm is attached. The upgrade bar
	/// appears once progress starts or the arm retracts, and pulses when the arm isn't extended.
	/// </summary>
	public override void AlwaysGUIStuff ()
	{
		GUI.skin = ObjectManager.instance.skin;
		if(!playerMounted || repairArm)
		{
			base.AlwaysGUIStuff();
		}
		if(GameGUIManager.instance && GameGUIManager.instance.HideObjectGUI()) return;
		if(upgrading)
		{
			if(upgradeTimer > 0 || (upgradeArm && upgradeArm.retracted))
			{
				showUpgradeBar = true;
			}
			if(showUpgradeBar)
			{
				Rect r = Tools.WorldToGUIRect(transform.position, (int)(100 * XGUI.gscale), (int)(32 * XGUI.gscale), AnchorPosition.Below);
				r.width = 32 * XGUI.gscale;
				r.height = 32 * XGUI.gscale;
				r.y = r.y - 4 * XGUI.gscale;
		
				float modAlpha = 1;
				if(upgradeArm && !upgradeArm.retracted)
				{
					GUI.color = Color.white;
				}
				else
				{
					// Alpha pulses between 0.3 and 0.7 once per second, from 0.5 + 0.2 * sin(2 pi
					// t).
					modAlpha = 0.5f + Mathf.Sin(NetworkManager.time * Mathf.PI * 2) * 0.2f;
					GUI.color = new Color(1, 1, 1, modAlpha);
				}
				GUI.DrawTexture(r, upgradingAlternate ? upgradeAlternate.icon : upgrade.icon);
		
				r.y = r.y + 8 * XGUI.gscale;
				r.width = 64 * XGUI.gscale;
				r.height = 16 * XGUI.gscale;
				r.x = r.x + 36 * XGUI.gscale;
				
				// Fill width is floor(64 * progress / total) before GUI scaling: 5 of 10 seconds
				// gives 32. The black backing is 4 pixels larger and centred behind it.
				int twidth = Mathf.FloorToInt(64 * upgradeTimer/timeToUpgrade);
				Rect backRect = r;
				backRect.width = backRect.width + 4;
				backRect.x = backRect.x - 2;
				backRect.height = backRect.height + 4;
				backRect.y = backRect.y - 2;




				if(blissBoostedUpgrade)
				{
					Rect boostRect = ObjectManager.instance.blissBoostRect;
					boostRect = XGUI.GScale(boostRect);
					float scaleUp = (backRect.height+4)/boostRect.height;
					boostRect.height = boostRect.height * scaleUp;
					boostRect.width = boostRect.width * scaleUp;
					boostRect.x = backRect.x + backRect.width;
					boostRect.y = backRect.y - 2;
					Color c = ObjectManager.instance.blissBoostedColour;
					c.a = modAlpha;
					GUI.color = c;
					GUI.DrawTexture(boostRect, ObjectManager.instance.blissBoosted);
				}



				GUI.color = new Color(0, 0, 0, modAlpha);
				GUI.DrawTexture(backRect, ObjectManager.instance.growBar);

				GUI.color = new Color(0, 1, 1, modAlpha);
				r.width = twidth * XGUI.gscale;
				GUI.DrawTexture(r, ObjectManager.instance.growBar);
			}
		}
		
		if(!playerMounted) TurretGUIMenu();
		// The upgrade-available icon shows only when the upgrade, with the mini-turret modifier,
		// is affordable. Its alpha follows a curve repeated over the time of its last key.
		if(!upgrading && CanUpgrade())
		{
			float ucost = upgrade.cost;
			if(spiderMountTurret) ucost *= Shop.instance.miniTurretCostModifier;
			if(ucost <= Level.instance.gold)
			{
				GUI.color = new Color(1, 1, 1, ObjectManager.instance.turretUpgradeAvailableAlphaCurve.Evaluate(Mathf.Repeat(NetworkManager.time, ObjectManager.instance.turretUpgradeAvailableAlphaCurve.keys[ObjectManager.instance.turretUpgradeAvailableAlphaCurve.length-1].time)));
				Rect r = Tools.WorldToGUIRect(transform.position, 32 * XGUI.gscale, 32 * XGUI.gscale, AnchorPosition.Above);
				r.y -= r.height;
				GUI.DrawTexture(r, ObjectManager.instance.upgrading);
			}
		}
	}
	
	
	/// <summary>
	/// Draws monsterSize as a sphere at ground height. drawingGizmos is set only for the length of
	/// the line-of-sight call on the current target.
	/// </summary>
	void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.black;
		Vector3 top = transform.position;
		top.y = 0;
		Gizmos.DrawWireSphere(top, monsterSize);
		
		if(needLineOfSight)
		{
			if(targetCollider && target && weapon)
			{
				Vector3 pos = eyeTransform ? eyeTransform.position : transform.position;
				Vector3 position = targetCollider.bounds.center;
				
				drawingGizmos = true;
				HasLineOfSight(pos, position - pos, target.rigidbody, weapon.attackRange, isEnemy ? ObjectManager.instance.enemyLOSIgnore : ObjectManager.instance.friendlyLOSIgnore, weapon.affect);
				drawingGizmos = false;
			}
		}
	}
	
	
	/// <summary>
	/// Tells the game of an unmount and a mounted drop before clearing the base link, then logs the
	/// death under researchName.
	/// </summary>
	public override void OnExplodeFinish ()
	{
		if(turretBase)
		{
			GameEventManager.instance.OnUnmount(turretBase, this);
		}
		
		if(playerMounted && playerMounted.currentTurret == this)
		{
			playerMounted.Drop(null);
			GameEventManager.instance.OnDrop(playerMounted, this);
		}
		
		Lumos.Event("turret death " + researchName, NetworkManager.time);
		if(turretBase)
		{
			turretBase.turret = null;
		}
	}
	
	
	public override void ModifyExplosionEffect (GameObject ob)
	{
		DeadTurretWarning dtw = ob.GetComponent<DeadTurretWarning>();
		
		if(dtw)
		{
			dtw.turretTexture = healthIcon;
		}
	}
	
	
	/// <summary>
	/// Damage to a mounted turret goes to the player carrying it instead.
	/// </summary>
	public override void Damage (Transform attacker, float amount, Vector3 location, Damageable.DamageType type, Collider colliderHit)
	{
		if(playerMounted)
		{
			playerMounted.Damage(attacker, amount, location, type, colliderHit);
		}
		else
		{
			base.Damage(attacker, amount, location, type, colliderHit);
		}
	}

	public override void OnDestroyStats ()
	{
		base.OnDestroyStats();
		if(turretBase && GameEventManager.instance)
		{
			GameEventManager.instance.OnUnmount(turretBase, this);
		}
	}

	public override void AIOnReviveRecycled ()
	{
		base.AIOnReviveRecycled();
		if(scaffolding)
		{
			RecycleManager.instance.Recycle(scaffolding.gameObject);
			scaffolding = null;
		}
	}
	
	/// <summary>
	/// Resets per-use state so the pooled object starts fresh: scaffold, base link, spider flag,
	/// upgrade progress, targets, mode, parent and pickup state, then deactivates it. selling is
	/// cleared after SetActive(false).
	/// </summary>
	public override void AIOnRecycling ()
	{
		base.AIOnRecycling ();

		clientUpgrade = false;
		
		if(scaffolding)
		{
			RecycleManager.instance.Recycle(scaffolding.gameObject);
			scaffolding = null;
		}
		if(turretBase)
		{
			turretBase.turret = null;
			turretBase = null;
		}

		spiderMountTurret = false;
		if(fruitCollectionPoint)
		{
			fruitCollectionPoint.enabled = true;
		}
		if(!rigidbody)
		{
			gameObject.AddComponent<Rigidbody>();
		}
		rigidbody.isKinematic = true;
		
		upgrading = false;
		upgradeTimer = 0;
		StopAttack();
		target = null;
		targetCollider = null;
		commandTarget = null;
		mode = Mode.IDLE;
		transform.parent = null;
		pickingUp = false;
		pickupEndPoint = null;
		gameObject.SetActive(false);
		selling = false;
	}
	
	
	/// <summary>
	/// Stops firing and clears all targets, including the command target, returning to IDLE.
	/// </summary>
	public void ClearTarget ()
	{
		StopAttack();
		target = null;
		targetCollider = null;
		mode = Mode.IDLE;
		commandTarget = null;
	}


	/// <summary>
	/// Forwards to the turret base only for non-looping calls, passing true for loop.
	/// </summary>
	public void IncreaseGlow (bool loop)
	{
		if(turretBase && !loop)
		{
			turretBase.SendMessage("IncreaseGlow", true);
		}
	}
}

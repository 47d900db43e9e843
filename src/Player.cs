/*
 * Implements a networked player character on top of Stats. It keeps the local and connected
 * players in static lists and carries one main turret plus mini turrets in plug slots. It spawns
 * repair, upgrade and research arms, handles death, revive-by-healing and armour upgrades, and
 * sends command-attack orders to its turrets, AISoldier followers and nearby friendly turrets.
 * Changes made by the owning or master client reach other clients through Photon RPCs, most of
 * them buffered so late joiners replay them, while per-frame values go through StatsSerializeView.
 * CalculateCommandRange has to be rerun after any turret or follower change so the mouse lock-on
 * range and layers stay current.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class Player : Stats
{
	/// <summary>
	/// Search radius that UpdateAttackGround and AttackGround use when gathering turrets to take
	/// direct control of.
	/// </summary>
	public const float TURRET_CONTROL_DISTANCE = 5;
	
	/// <summary>
	/// Static list shared by every instance; FindScenePlayer puts the scene player at index 0, and
	/// GetPlayerFor and the teammate repair loop in StatsUpdate scan it.
	/// </summary>
	public static List<Player> players = new List<Player>();
	public static List<Player> disconnectedPlayers = new List<Player>();
	internal string disconnectedPlayerName = string.Empty;
	public bool canPickup = true;
	public bool canPlace = true;
	/// <summary>
	/// Layer index looked up by the name "PLAYER" in Wakeup; it is static, so the last instance to
	/// wake writes the same value for all.
	/// </summary>
	public static int playerLayer;

	/// <summary>
	/// Clears me, then picks the first Player whose PhotonView is a scene view and puts it at the
	/// front of players; if none is found, me stays null and the list is only pruned.
	/// </summary>
	public static void FindScenePlayer()
	{
		if (players == null)
			players = new List<Player>();
			
		// Because the list is typed as Player, == uses Unity's overloaded comparison, so destroyed
		// players are removed as well as true nulls.
		players.RemoveAll(i=>i==null);
		
		me = null;
		foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType (typeof(Player)))
		{
			Player p = o as Player;
			if (p)
			{
				PhotonView pv = p.GetComponent<PhotonView>();
				if (pv && pv.isSceneView)
				{
					me = p;
					break;
				}
			}
		}
		
		if (me)
		{
			// Either branch leaves me at index 0.
			if (players.Count > 0)
				players.Insert(0, me);
			else
				players.Add(me);
		}
	}

	/// <summary>
	/// Linear search by PhotonView owner; returns the first match, or null when no listed player is
	/// owned by p.
	/// </summary>
	public static Player GetPlayerFor(PhotonPlayer p)
	{
		for (int i=0; i<players.Count; i++)
		{
			if (players[i].photonView.owner == p)
				return players[i];
		}
		return null;
	}

	/// <summary>
	/// The local player reference; _DrawHealthIcon skips drawing it.
	/// </summary>
	public static Player me;


	public Transform cameraTarget;
	public DeployableCollector deployables;
	public PickupCollector fruit;
	public bool onShuttle;
	public ThirdPersonControllerStrafe thirdPerson;
	/// <summary>
	/// Ground target point; the local side writes it in UpdateAttackGround and AttackGround, and
	/// remote copies overwrite it from the stream in StatsSerializeView.
	/// </summary>
	public Vector3 networkTargetPoint;
	public bool lockedView;
	
	[HideInInspector]
	public Highlight highlight;
	public Highlight highlightPrefab;

	public LayerMask enemies;
	public AudioClip[] walking;
	private float nextClip = 0;
	public CharacterController controller;

	public Transform turretLocation;
	public AudioSource damageWarningKlaxon;
	/// <summary>
	/// commandEnemy, canCommand and commandRange are only a cache filled by CalculateCommandRange
	/// and read by StatsUpdate for mouse lock-on.
	/// </summary>
	private LayerMask commandEnemy = 0;
	private bool canCommand;
	private float commandRange;
	/// <summary>
	/// Main carried turret, parented to turretLocation; set by Pickup or RPCPickup and cleared by
	/// Drop or RPCPlayerDrop.
	/// </summary>
	internal TurretAI currentTurret;
	
	internal Color skinColour;
	
	internal bool reconnected;
	
	/// <summary>
	/// Keyed by the healed player's PhotonView view ID, so each injured teammate has at most one
	/// live arm from this player; OnExploded destroys the arms but leaves the entries, which
	/// StatsUpdate later replaces.
	/// </summary>
	private IDictionary<int, RepairArm> playerRepairArms = new Dictionary<int, RepairArm>();
	
	/// <summary>
	/// When offline and no local player is known yet, this instance becomes me and players is reset
	/// to hold only it. It then caches sibling components and starts with the multi turret, armour
	/// models and targeting computer all off; two of those Disable calls also raise OnPlayerChange.
	/// </summary>
	public override void Wakeup()
	{
		if (!NetworkManager.connected && !me)
		{
			me = this;
			players = new List<Player>();
			players.Add(me);
		}
		
		playerLayer = LayerMask.NameToLayer("PLAYER");
		fruit = GetComponent<PickupCollector>();
		controller = GetComponent<CharacterController>();
		thirdPerson = GetComponent<ThirdPersonControllerStrafe>();
		sound = GetComponent<SoundController>();
		DisableMultiTurret();
		DisableArmourModel();
		DisableTargettingComputer();
	}
	
	/// <summary>
	/// Root layer the main turret had before pickup; Pickup compares child colliders against it
	/// before moving them to the player's layer.
	/// </summary>
	int lastLayer;
	internal float pickupTime;
	/// <summary>
	/// The writer sends base data, third-person data, lookpoint, reviveProgress and
	/// networkTargetPoint, and the reader must consume them in exactly that order, so any change to
	/// one branch needs the same change in the other.
	/// </summary>
	public override void StatsSerializeView (PhotonStream stream, PhotonMessageInfo info)
	{
		base.StatsSerializeView (stream, info);
		
		if (thirdPerson)
		{
			thirdPerson.SerializeView(stream, info);
			networkVelocity = thirdPerson.currentVelocity;
		}
		
		Vector3 lookpoint = Vector3.zero;
		if (stream.isReading)
		{
			// The look point is always read, even when no turret gets aimed, so the following
			// values stay aligned in the stream.
			lookpoint = (Vector3)stream.ReceiveNext();
			// 020811 - we don't want to force the aim on someone else's mounted turret - makes it look really jumpy
			if (currentTurret && currentTurret.weapon && currentTurret.weapon.gimbal && currentTurret.networkPlayerControlled)
				currentTurret.weapon.gimbal.LookAt(lookpoint);
			reviveProgress = (float)stream.ReceiveNext();
			networkTargetPoint = (Vector3)stream.ReceiveNext();
		}
		else
		{
			// With no turret gimbal, Vector3.zero is sent so the reader still receives three
			// values.
			if (currentTurret && currentTurret.weapon && currentTurret.weapon.gimbal && currentTurret.weapon.gimbal)
				lookpoint = currentTurret.weapon.gimbal.lookTarget;
			stream.SendNext(lookpoint);
			stream.SendNext(reviveProgress);
			stream.SendNext(networkTargetPoint);
		}
	}

	void OnExploded()
	{
		// Stops movement and sound and logs a "player death" event to the analytics library; the
		// deafen effect below only plays for the player this client controls, or offline.
		thirdPerson.Die();
		sound.Stop();
		Lumos.Event("player death", true);
		
		if (!NetworkManager.connected || (photonView && photonView.isMine))
		{
			DeafenController.instance.StartEffect();
		}
		
		// Destroys every repair arm this player had running on teammates.
		if (playerRepairArms.Count > 0)
		{
			foreach (KeyValuePair<int, RepairArm> repairArm in playerRepairArms)
			{
				if (repairArm.Value)
					repairArm.Value.DestroyMe();
			}
		}
	}
	
	public float healDelay = 1;
	public override void StatsUpdate()
	{
		// Only the owner (or a player with no PhotonView) decays revive progress.
		if (!photonView || photonView.isMine)
		{
			// Once more than one second has passed since the last heal, progress drops by 0.01 per
			// update call rather than per second; for example 0.5 empties after 50 calls.
			if (reviveProgress>0 && NetworkManager.time-lastHealTime>1)
				reviveProgress = Mathf.Clamp01(reviveProgress - 0.01f);
		}
		
		if (thirdPerson != null)
		{
			if (!dead && health<maxHealth/2 && healthAssigned)
			{
				// Volume rises linearly from 0 at half health to 1 at zero health: health 25 of
				// maxHealth 100 gives 2*(0.5-0.25) = 0.5.
				damageWarningKlaxon.volume = 2*(0.5f-health/maxHealth);
				if (!damageWarningKlaxon.isPlaying)
					damageWarningKlaxon.Play();
			}
			else
			{
				if (damageWarningKlaxon.isPlaying)
					damageWarningKlaxon.Stop();
			}
			// Dead players still reach the klaxon code above, which stops it, but skip walking
			// sound, speed, targeting, lock-on and repairs.
			if (dead)
				return;

			// The walk sound gets the current move speed as a fraction of walkSpeed.
			if (thirdPerson.currentMoveSpeed>0.02f)
				sound.Play("walk", thirdPerson.currentMoveSpeed / thirdPerson.walkSpeed);

			// The modifier is set on every update, so the halved speed from SLOW ends as soon as
			// the effect does.
			if (HasEffect(Damageable.StatsEffect.SLOW))
				thirdPerson.speedModifier = 0.5f;
			else
				thirdPerson.speedModifier = 1f;
				
			UpdateTargetting();

			if (!photonView || photonView.isMine)
			{
				// if our turret is removed, drop..
				if (currentTurret && !currentTurret.gameObject.activeInHierarchy)
					Drop(null);
				
				// Mouse users get the closest enemy within the cached command range and layers
				// offered to Interaction as a lock-on candidate each update.
				if (XInput.inputType==XInput.InputType.MOUSE && canCommand)
				{
					Stats stats = Controllable.FindClosestStatsInAngle(transform, commandEnemy, commandRange, 0, 60);
					if (stats)
					{
						Interaction.instance.AddLockable(stats);
					}
				}
			
				// Automatic teammate repair: any other player who has health assigned, is below
				// max health and is within 4 units (squared distance under 16) gets a repair arm.
				// A new arm is spawned only when there is none for that view ID or the old one is
				// destroyed or inactive.
				if (NetworkManager.connected)
				{
					for (int i=0; i<players.Count; i++)
					{
						Player player = players[i];
						if (player && player != this && player.healthAssigned && player.health<player.maxHealth)
						{
							if ((player.transform.position - transform.position).sqrMagnitude<16)
							{
								int viewID = player.photonView.viewID.ID;
								
								if (!playerRepairArms.ContainsKey(viewID) || !playerRepairArms[viewID] || !playerRepairArms[viewID].gameObject.activeInHierarchy)
								{
									playerRepairArms[viewID] = Repairing(player);
									Debug.Log(name+" repairing "+player);
								}
							}
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Followers add range and layers, so the command cache is rebuilt after the base list changes;
	/// RemoveFollower does the same.
	/// </summary>
	public override void AddFollower(Stats s)
	{
		base.AddFollower(s);
 		CalculateCommandRange();
	}
	
	public override void RemoveFollower(Stats s)
	{
		base.RemoveFollower(s);
		CalculateCommandRange();
	}
	
	/// <summary>
	/// Only rebuilds for mouse input; otherwise the cached values stay as they were. It resets,
	/// then ORs in attack layers and takes the largest range over the main turret, mini turrets and
	/// armed AISoldier followers. Example: main turret range 12, a mini turret 15 and a soldier 10
	/// give commandRange 15.
	/// </summary>
	private void CalculateCommandRange()
	{
		if (XInput.inputType==XInput.InputType.MOUSE)
		{
			canCommand = false;
			commandEnemy = 0;
			commandRange = 0;
			
			// check our turrets
			if (currentTurret)
			{
				if (currentTurret.weapon)
				{
					// Assigning rather than taking the max is equivalent here, because the values
					// were reset just above.
					canCommand = true;
					commandRange = currentTurret.weapon.attackRange;
					commandEnemy = currentTurret.weapon.affect;
				}
				else if (currentTurret.monsterController)
				{
					// Each minion contributes its tether range plus weapon range; tether 8 with
					// weapon range 6 gives 14.
					canCommand = true;
					
					// if we're a minion guard, add the bonus too
					MonsterController mc = currentTurret.monsterController;
					for (int i=0; i<mc.minions.Length; i++)
					{
						AISoldier minion = mc.minions[i];
						commandRange = Mathf.Max(commandRange, minion.tetherRange + (minion.weapon?minion.weapon.attackRange:0));
						commandEnemy = (LayerMask)(commandEnemy|minion.attackMe|minion.attackIfNothingElse|minion.priorityTarget);
					}
				}
			}
			
			if (multiTurret > 0)
			{
				for (int i=0; i<multiTurrets.Length; i++)
				{
					if (multiTurrets[i] && multiTurrets[i].weapon)
					{
						canCommand = true;
						commandRange = Mathf.Max(commandRange, multiTurrets[i].weapon.attackRange);
						commandEnemy = (LayerMask)(commandEnemy|multiTurrets[i].weapon.affect);
					}
				}
			}
		
			// now check our followers
			for (int i=0; i<followers.Count; i++)
			{
				Stats stats = followers[i];
				if (stats is AISoldier)
				{
					AISoldier ai = stats as AISoldier;
					if (ai.weapon)
					{
						canCommand = true;
						commandRange = Mathf.Max(commandRange, ai.weapon.attackRange);
						commandEnemy = (LayerMask)(commandEnemy|ai.attackMe|ai.attackIfNothingElse|ai.priorityTarget);
					}
				}
			}
		}
	}
	
	public void LateUpdate()
	{
		// Remote copies are smoothed toward the networked position after the other updates for the
		// frame.
		if (NetworkManager.connected && photonView && photonView.enabled && !photonView.isMine)
		{
			UpdatePositionFromNetwork();
		}
		
		// Drops a command target that has been deactivated or has died, then clears the collider
		// whenever no target remains, so the reticle and pickup code never see a stale collider.
		if (commandTarget && commandTarget.gameObject)
		{
			if (!commandTarget.gameObject.activeInHierarchy)
				commandTarget = null;
			else if (commandTarget.dead)
				commandTarget = null;
		}
		
		if (!commandTarget)
			commandCollider = null;
			
		if (healthBarAnchor)
		{
			// The health bar sits 1.5 units above the player while a turret is carried, and 1 unit
			// above otherwise.
			if (currentTurret)
				healthBarAnchor.position = transform.position + 1.5f*Vector3.up;
			else
				healthBarAnchor.position = transform.position + 1f*Vector3.up;
		}
	}
	
	public Transform[] upgradeTurretPlugs;
	/// <summary>
	/// Starts empty; AddMiniTurret grows it to the length of upgradeTurretPlugs so that slot i
	/// always maps to plug i.
	/// </summary>
	internal TurretAI[] multiTurrets = new TurretAI[0];
	public Renderer multiTurretGeom;
	public Renderer[] targettingComputerGeom;

	/// <summary>
	/// currentTurret is used without a check, so callers must have one. Hands the turret to tbase,
	/// notifies listeners, clears it, rebuilds the command cache and tells other clients through a
	/// buffered RPC.
	/// </summary>
	public void Drop(TurretBase tbase)
	{
		currentTurret.Drop(tbase);
		GameEventManager.instance.OnDrop(this, currentTurret);
		currentTurret = null;
		CalculateCommandRange();
		if (NetworkManager.connected)
			photonView.RPC("RPCPlayerDrop", PhotonTargets.OthersBuffered);
	}
	
	[RPC]
	private void RPCPlayerDrop()
	{
		GameEventManager.instance.OnDrop(this, currentTurret);
		currentTurret = null;
	}
	
	/// <summary>
	/// Re-picking the carried turret is ignored. Otherwise the new turret is parented and attached
	/// first, and the old turret is then dropped onto the base the new one came from, which swaps
	/// them.
	/// </summary>
	public void Pickup(TurretAI turret)
	{
		if (currentTurret == turret)
		{
			Debug.Log(name+" Trying to pickup current turret");
			return;
		}
		Debug.Log(name+" pickup "+turret);
		TurretAI oldTurret = currentTurret;
		
		turret.transform.parent = turretLocation;
		turret.PickupTurret(turretLocation);
		TurretBase tBase = null;
		if (turret != null)
			tBase = turret.turretBase;
		// Plays the disconnect sound only when the turret was taken off a base.
		if (tBase)
			AudioSource.PlayClipAtPoint(ObjectManager.instance.turretDisconnectSound, turret.transform.position);
		if (oldTurret)
			oldTurret.ClearTarget();
		// currentTurret still holds the old turret here, so Drop acts on it and places it on
		// tBase; with no old turret, the base is just cleared.
		if (currentTurret != null)
			Drop(tBase);
		else if (tBase)
			tBase.Clear();

		turret.turretBase = null;
		if (turret.weapon)
		{
			turret.weapon.ownerTransform = transform;
			// A command target that is already active carries over to the new turret.
			if (commandTarget && commandCollider)
				turret.CommandAttack(commandCollider, commandCollider.bounds.center);
		}
		turret.playerMounted = this;
		// Only child colliders on the root's old layer move to the player's layer, so children
		// kept on other layers keep them.
		lastLayer = turret.gameObject.layer;
		turret.gameObject.layer = gameObject.layer;
		// Removing the rigidbody lets the turret follow its parent transform instead of physics.
		Destroy(turret.rigidbody);
		Collider[] cols = turret.GetComponentsInChildren<Collider>(true);
		foreach (Collider col in cols)
		{
			if (col.gameObject.layer==lastLayer)
				col.gameObject.layer = gameObject.layer;
		}
		currentTurret = turret;
		currentTurret.StopAttack();
		turret.ReactToPickup();
		GameEventManager.instance.OnPickup(this, turret);
		CalculateCommandRange();
		// pickupTime records NetworkManager.time at this pickup.
		pickupTime = NetworkManager.time;

		// Only the owner broadcasts, using the turret's view ID so other clients can find the same
		// object.
		if (NetworkManager.connected && photonView.isMine)
		{
			PhotonView pv = turret.photonView;
			photonView.RPC("RPCPickup", PhotonTargets.OthersBuffered, pv.viewID);
		}
	}
	
	// method for picking up a turret across the network
	// note the lack of a turretbase
	[RPC]
	public void RPCPickup(PhotonViewID targetID)
	{
		// Remote mirror of Pickup without base handling, sound or dropping the old turret. The old
		// turret's target is only cleared when a command target is handed on.
		TurretAI oldTurret = currentTurret;
		// find our PhotonView based on the ViewID and get the TurretAI component
		PhotonView turretView = PhotonView.Find(targetID.ID);
		TurretAI turret = turretView.GetComponent<TurretAI>();

		if (currentTurret == turret)
			return;
		
		turret.transform.parent = turretLocation;
		turret.PickupTurret(turretLocation);
		turret.turretBase = null;

		if (turret.weapon)
		{
			turret.weapon.ownerTransform = transform;
			if (commandTarget && commandCollider)
			{
				turret.CommandAttack(commandCollider, commandCollider.bounds.center);
				if (oldTurret)
					oldTurret.ClearTarget();
			}
		}
		turret.playerMounted = this;
		lastLayer = turret.gameObject.layer;
		turret.gameObject.layer = gameObject.layer;
		Destroy(turret.rigidbody);
		Collider[] cols = turret.GetComponentsInChildren<Collider>(true);
		foreach (Collider col in cols)
		{
			if (col.gameObject.layer==lastLayer)
				col.gameObject.layer = gameObject.layer;
		}
		currentTurret = turret;
		currentTurret.StopAttack();
		turret.ReactToPickup();
		GameEventManager.instance.OnPickup(this, turret);
		CalculateCommandRange();
		pickupTime = NetworkManager.time;
	}
	
	/// <summary>
	/// Closes 10*deltaTime of the remaining gap each frame; at 60 fps that is about 17% per frame,
	/// so the position eases in rather than snapping.
	/// </summary>
	public override void UpdatePositionFromNetwork()
	{
    	// Update remote player (smooth this, this looks good, at the cost of some accuracy)
		transform.position = Vector3.Lerp(transform.position, networkPosition, Time.deltaTime * 10);
	}
	
	/// <summary>
	/// Targeting computer level; 0 means off, and CheckTargettingComputer treats level 2 specially.
	/// </summary>
	public int targettingComputer { get { return _targettingComputer; } }
	private int _targettingComputer = 0;
	
	public int multiTurret { get { return _multiTurret; } }
	private int _multiTurret = 0;
	
	public Transform armPosition;
	public GameObject repairArmPrefab;
	public GameObject upgradeArmPrefab;
	public GameObject researchArmPrefab;
	
	public Transform restartTransform;
	
	public LayerMask turretMask;
	
	public Texture healthBar;
	public Texture healthBarBG;
	public Texture playerHealthFG;
	public Texture shopHealthFG;

	/// <summary>
	/// Spawns a pooled upgrade arm under armPosition that reaches 0.5 beyond the UI interact
	/// distance. Other clients get a buffered RPC carrying the arm's view ID, so their copy shares
	/// it and points at the turret's position.
	/// </summary>
	public RepairArm Upgrading(TurretAI turret)
	{
		GameObject arm = RecycleManager.instance.InstantiateGameObject(upgradeArmPrefab, armPosition.position, armPosition.rotation);
		arm.transform.parent = armPosition;
		RepairArm repair = arm.GetComponent<RepairArm>();
		repair.repairRange = Interaction.instance.UIInteractDistance+0.5f;
		repair.turret = turret;
		
		if (NetworkManager.connected)
		{
			photonView.RPC("RPCUpgrading", PhotonTargets.OthersBuffered, repair.photonView.viewID, turret.transform.position);
		}
	
		return repair;
	}
	
	/// <summary>
	/// Same pattern with the repair prefab and repair distance; StatsUpdate uses this overload to
	/// heal teammates.
	/// </summary>
	public RepairArm Repairing(Stats item)
	{
		GameObject arm = RecycleManager.instance.InstantiateGameObject(repairArmPrefab, armPosition.position, armPosition.rotation);
		arm.transform.parent = armPosition;
		RepairArm repair = arm.GetComponent<RepairArm>();
		repair.repairRange = Interaction.instance.repairDistance+0.5f;
		repair.stats = item;
		
		if (NetworkManager.connected)
		{
			photonView.RPC("RPCRepairing", PhotonTargets.OthersBuffered, repair.photonView.viewID, item.transform.position);
		}
		
		return repair;
	}

	/// <summary>
	/// isRepairUpgrade picks the prefab, the reach and the RPC name together, so remote clients
	/// spawn the matching arm.
	/// </summary>
	public RepairArm Repairing(UpgradeItem item)
	{
		GameObject prefab = upgradeArmPrefab;
		if (item.isRepairUpgrade)
			prefab = repairArmPrefab;

		GameObject arm = RecycleManager.instance.InstantiateGameObject(prefab, armPosition.position, armPosition.rotation);
		arm.transform.parent = armPosition;
		RepairArm repair = arm.GetComponent<RepairArm>();
		repair.repairRange = item.isRepairUpgrade ? Interaction.instance.repairDistance+0.5f : Interaction.instance.UIInteractDistance+0.5f;
		repair.item = item;
		
		if (NetworkManager.connected)
		{
			photonView.RPC(item.isRepairUpgrade?"RPCRepairing":"RPCUpgrading", PhotonTargets.OthersBuffered, repair.photonView.viewID, item.transform.position);
		}
		
		return repair;
	}
	
	[RPC]
	public void RPCRepairing(PhotonViewID viewID, Vector3 pos)
	{
		GameObject arm = RecycleManager.instance.InstantiateGameObject(repairArmPrefab, armPosition.position, armPosition.rotation, viewID);
		arm.transform.parent = armPosition;
		RepairArm repair = arm.GetComponent<RepairArm>();
		repair.targetPosition = pos;
	}

	[RPC]
	public void RPCUpgrading(PhotonViewID viewID, Vector3 pos)
	{
		GameObject arm = RecycleManager.instance.InstantiateGameObject(upgradeArmPrefab, armPosition.position, armPosition.rotation, viewID);
		arm.transform.parent = armPosition;
		RepairArm repair = arm.GetComponent<RepairArm>();
		repair.targetPosition = pos;
	}
	
	/// <summary>
	/// Research arm with the UI interact reach, mirrored through RPCResearching in the same way.
	/// </summary>
	public RepairArm Researching(ResearchItem item)
	{
		GameObject arm = RecycleManager.instance.InstantiateGameObject(researchArmPrefab, armPosition.position, armPosition.rotation);
		arm.transform.parent = armPosition;
		RepairArm repair = arm.GetComponent<RepairArm>();
		repair.repairRange = Interaction.instance.UIInteractDistance+0.5f;
		repair.research = item;
		
		if (NetworkManager.connected)
		{
			photonView.RPC("RPCResearching", PhotonTargets.OthersBuffered, repair.photonView.viewID, item.transform.position);
		}
		return repair;
	}
	
	[RPC]
	public void RPCResearching(PhotonViewID viewID, Vector3 pos)
	{
		GameObject arm = RecycleManager.instance.InstantiateGameObject(researchArmPrefab, armPosition.position, armPosition.rotation, viewID);
		arm.transform.parent = armPosition;
		RepairArm repair = arm.GetComponent<RepairArm>();
		repair.targetPosition = pos;
	}

	public override void OnOutOfBounds()
	{
		// Movement is reset before teleporting so no momentum carries over.
		thirdPerson.ResetMovement();
		
		if (restartTransform)
		{
			// Respawns 20 units above the restart point, or above the shuttle when no restart
			// point is set.
			transform.position = restartTransform.position + Vector3.up*20;
		}
		else
		{
			transform.position = Shuttle.instance.transform.position + Vector3.up*20;
		}
	}

	/// <summary>
	/// Fails within one second of the last deploy, or when any collider on blockDeployMask lies
	/// within 0.1 of the deploy point.
	/// </summary>
	public bool CanDeploy()
	{
		// 280313 - to prevent wires being laid from a broken player
		if (NetworkManager.time - lastDeployTime < 1f)
			return false;
			
		LayerMask mask = ObjectManager.instance.blockDeployMask;
		Collider[] cols = Physics.OverlapSphere(deployables.deployPoint.position, 0.1f, mask);
		if (cols.Length>0)
			return false;
		else
			return true;
	}

	/// <summary>
	/// Starts at -10, so the first CanDeploy call passes the one-second check.
	/// </summary>
	private float lastDeployTime = -10f;
	
	/// <summary>
	/// The master deploys, then tells others to refresh geometry with an unbuffered RPC. A
	/// connected non-master also deploys locally and asks the master to deploy at the same point.
	/// Returns true whenever CanDeploy passed, whichever branch ran.
	/// </summary>
	public bool Deploy()
	{
		if (CanDeploy())
		{
			lastDeployTime = NetworkManager.time;
			if (NetworkManager.isMaster)
			{
				deployables.Deploy(this);
				if (NetworkManager.connected)
					photonView.RPC("RPCDeploy", PhotonTargets.Others);
			}
			else if (NetworkManager.connected)
			{
				deployables.Deploy(this);
				photonView.RPC("RPCDeployMaster", PhotonTargets.MasterClient, deployables.deployPoint.position);
			}
			return true;
		}
		return false;
	}
	
	[RPC]
	private void RPCDeploy()
	{
		deployables.CheckGeometry();
	}
	
	[RPC]
	private void RPCDeployMaster(Vector3 pos)
	{
		deployables.Deploy(this, pos);
		if (NetworkManager.connected)
			photonView.RPC("RPCDeploy", PhotonTargets.Others);
	}

	/// <summary>
	/// Owner's Photon name, or an empty string when offline or unowned.
	/// </summary>
	public string playerName
	{
		get
		{
			if (PhotonNetwork.connected && photonView && photonView.owner != null)
				return photonView.owner.name;
			else
				return string.Empty;
		}
	}

	public override void Damage(Transform attacker, float amount, Vector3 location, Damageable.DamageType type, Collider colliderHit)
	{
		base.Damage(attacker, amount, location, type, colliderHit);
		// Listeners are told after the base class applies the damage.
		GameEventManager.instance.OnPlayerChange(this);
	}
	
	public override void Heal(float amount, bool boosted)
	{
		// Only the owner, or anyone offline, applies healing locally.
		if (!NetworkManager.connected || !photonView || photonView.isMine)
		{
			// While dead and online, healing fills revive progress at 0.04 per point instead of
			// restoring health: a heal of 10 adds 0.4, and progress must pass 1, so just over 25
			// points in total revives.
			if (dead && NetworkManager.connected)
			{
				lastHealTime = NetworkManager.time;
				reviveProgress += amount * 0.04f;
				if (reviveProgress>1)
				{
					reviveProgress = 0;
					Revive();
				}
			}
			else
			{
				base.Heal(amount, boosted);
			}
			GameEventManager.instance.OnPlayerChange(this);
		}
		else if (NetworkManager.isMaster)
		{
			// forward the heal to the other player
			photonView.RPC("RPCHeal", photonView.owner, amount, boosted);
		}
	}
	
	[RPC]
	public void RPCHeal(float amount, bool boosted)
	{
		// Boosted heals show the bliss display for 0.5 before Heal runs on the owner.
		if (boosted)
		{
			boostHealingDisplayTime = 0.5f;
			blissBoostedHealing = true;
		}
		Heal(amount, boosted);
	}
	
	/// <summary>
	/// Does nothing once the level has ended. Restores a quarter of max health (400 gives 100), the
	/// original layer, the revive effect and the controller, with the deafen effect removed only
	/// for the local player.
	/// </summary>
	public void Revive()
	{
		if (!Level.instance.Ended())
		{
			dead = false;
			
			SetHealth(maxHealth/4);
			
			if (NetworkManager.connected)
			{
				photonView.RPC("RPCRevive", PhotonTargets.OthersBuffered);
			}
			
			gameObject.layer = originalLayer;
			
			RecycleManager.instance.InstantiateGameObject(reviveEffect, transform.position, transform.rotation);
			thirdPerson.Revive();
			if (!NetworkManager.connected || photonView.isMine)
			{
				DeafenController.instance.RemoveEffect();
			}
			// Set to the opposite of the wanted state so that UpdateTargetting calls
			// AnimateTargetting on the next update and reapplies the pose after the revive.
			targetOn = !currentTurret;
		}
	}
	
	[RPC]
	public void RPCRevive()
	{
		dead = false;
		
		RecycleManager.instance.InstantiateGameObject(reviveEffect, transform.position, transform.rotation);
		thirdPerson.Revive();
		
		gameObject.layer = originalLayer;
		targetOn = !currentTurret;
	}
	
	public GameObject reviveEffect;
	
    private bool targetOn = false;
    
	internal int armourLevel;
	
	public GameObject armourUpgradeEffect;
	public Renderer[] armourModels;
	
	/// <summary>
	/// Only raises the level; equal or lower levels are ignored, so buffered RPC replays are
	/// harmless. Going from level 1 to 3 adds 200 max health and heals 200, or sets full health
	/// when health was never assigned.
	/// </summary>
	public void UpgradeArmour(int level)
	{
		if (level>armourLevel)
		{
			if (armourUpgradeEffect)
			{
				GameObject effect = RecycleManager.instance.InstantiateGameObject(armourUpgradeEffect, transform.position, transform.rotation);
				effect.transform.parent = transform;
			}
			int extraHealth = ARMOUR_UPGRADE_AMOUNT*(level-armourLevel);
			armourLevel = level;
			maxHealth += extraHealth;
			if (healthAssigned)
				Heal(extraHealth);
			else
			{
				SetHealth(maxHealth);
				healthAssigned = true;
			}
			// The armour model changes after armourEffectDelay so it appears in step with the
			// effect.
			Invoke("CheckArmourModel", armourEffectDelay);
						
			GameEventManager.instance.OnPlayerChange(this);
			// Only the master broadcasts; receivers call back into this method.
			if (NetworkManager.isMaster && NetworkManager.connected)
				photonView.RPC("RPCUpgradeArmour", PhotonTargets.OthersBuffered, level);
		}
	}
	
	[RPC]
	public void RPCUpgradeArmour(int level)
	{
		UpgradeArmour(level);
	}
	
	internal const int ARMOUR_UPGRADE_AMOUNT = 100;
	public float armourEffectDelay = 0.8f;
	
	/// <summary>
	/// Shows only the renderer at index level-1; level 0, or a level above the array length, shows
	/// none.
	/// </summary>
	void CheckArmourModel()
	{
		for (int i=0; i<armourModels.Length; i++)
		{
			if (armourLevel == (i+1))
				armourModels[i].enabled = true;
			else
				armourModels[i].enabled = false;
		}
	}
	
	void DisableArmourModel()
	{
		for (int i=0; i<armourModels.Length; i++)
		{
			armourModels[i].enabled = false;
		}
	}
	
    /// <summary>
    /// targetOn follows whether the targeting pose is on: on while a turret is carried and not
    /// mid-pickup. AnimateTargetting is only called when the state changes.
    /// </summary>
    public void UpdateTargetting()
    {
		if (!targetOn && currentTurret && !currentTurret.pickingUp)
		{
			targetOn = true;
			thirdPerson.AnimateTargetting(targetOn);
		}
		if (targetOn)
		{
			if (!currentTurret || currentTurret.pickingUp)
			{
				targetOn = false;
				thirdPerson.AnimateTargetting(targetOn);
			}
		}
    }
	
	/// <summary>
	/// The level is stored, the geometry at index level-1 is shown, and turret control is updated.
	/// </summary>
	public void EnableTargettingComputer(int level)
	{
		_targettingComputer = level;
		CheckTargettingComputer();
		GameEventManager.instance.OnPlayerChange(this);
	}
	
	public void DisableTargettingComputer()
	{
		_targettingComputer = 0;
		CheckTargettingComputer();
		GameEventManager.instance.OnPlayerChange(this);
	}
	
	/// <summary>
	/// Level 2 clears playerControlled on the main and mini turrets; any other level sets it again.
	/// AddMiniTurret and UpgradeMiniTurret test for a level above 1 instead.
	/// </summary>
	private void CheckTargettingComputer()
	{
		for (int i=0; i<targettingComputerGeom.Length; i++)
		{
			if (i != _targettingComputer-1)
				targettingComputerGeom[i].enabled = false;
			else
				targettingComputerGeom[i].enabled = true;
		}
		
		if (_targettingComputer == 2)
		{
			if (multiTurrets != null)
			{
				for (int i=0; i<multiTurrets.Length; i++)
				{
					if (multiTurrets[i])
						multiTurrets[i].playerControlled = false;
				}
			}
			if (currentTurret)
				currentTurret.playerControlled = false;
		}
		else
		{
			for (int i=0; i<multiTurrets.Length; i++)
			{
				if (multiTurrets[i])
					multiTurrets[i].playerControlled = true;
			}
			if (currentTurret)
				currentTurret.playerControlled = true;
		}
	}
	
	/// <summary>
	/// Empties the slot that holds this turret; only slots below miniTurretLimit are searched.
	/// </summary>
	public void SellMiniTurret(TurretAI turret)
	{
		for (int i=0; i<multiTurrets.Length && i<miniTurretLimit; i++)
		{
			if (multiTurrets[i] == turret)
				multiTurrets[i] = null;
		}
	}
	
	/// <summary>
	/// Swaps the turret in oldTurret's slot for the new one, mounting it on that slot's plug the
	/// same way AddMiniTurret does.
	/// </summary>
	public void UpgradeMiniTurret(TurretAI oldTurret, TurretAI turret)
	{
		for (int i=0; i<multiTurrets.Length && i<miniTurretLimit; i++)
		{
			if (multiTurrets[i] == oldTurret)
			{
				multiTurrets[i] = turret;
				turret.playerMounted = this;
				turret.spiderMountTurret = true;
				if (turret.weapon)
					turret.weapon.ownerTransform = transform;
				turret.transform.parent = upgradeTurretPlugs[i];
				turret.PickupTurret(upgradeTurretPlugs[i]);
				turret.playerControlled = true;
				Destroy(turret.rigidbody);
				Vector3 centreOfMass = rigidbody.centerOfMass;
				rigidbody.centerOfMass = centreOfMass;
				if (_targettingComputer > 1)
					turret.playerControlled = false;
				
				Collider[] cols = turret.GetComponentsInChildren<Collider>(true);
				int turretLayer = turret.gameObject.layer;
				turret.gameObject.layer = gameObject.layer;
				for (int j=0; j<cols.Length; j++)
				{
					if (cols[j].gameObject.layer == turretLayer)
						cols[j].gameObject.layer = gameObject.layer;
				}
				turret.passOnDamage = this;
				turret.ReactToPickup();
				CalculateCommandRange();
			}
		}
	}
	
	/// <summary>
	/// Returns false without the multi-turret upgrade, for a slot past the array, or for an
	/// occupied slot. Mounting parents the turret to plug i, removes its rigidbody, moves its
	/// matching colliders to the player's layer and rebuilds the command cache.
	/// </summary>
	public bool AddMiniTurret(TurretAI turret, int i)
	{
		if (_multiTurret == 0)
			return false;
		
		// Grows the array once to the plug count, so slot indices match plug indices.
		if (multiTurrets.Length < upgradeTurretPlugs.Length)
			multiTurrets = new TurretAI[upgradeTurretPlugs.Length];
		
		if (i > multiTurrets.Length-1)
		{
			Debug.Log(name+" add mini turret to slot: "+i+" - out of range");
			return false;
		}
		
		if (!multiTurrets[i])
		{
			multiTurrets[i] = turret;
			turret.playerMounted = this;
			turret.spiderMountTurret = true;
			if (turret.weapon)
				turret.weapon.ownerTransform = transform;
			turret.transform.parent = upgradeTurretPlugs[i];
			turret.PickupTurret(upgradeTurretPlugs[i]);
			turret.playerControlled = true;
			Destroy(turret.rigidbody);
			if (_targettingComputer > 1)
				turret.playerControlled = false;
			
			Collider[] cols = turret.GetComponentsInChildren<Collider>(true);
			int turretLayer = turret.gameObject.layer;
			turret.gameObject.layer = gameObject.layer;
			for (int j=0; j<cols.Length; j++)
			{
				if (cols[j].gameObject.layer == turretLayer)
					cols[j].gameObject.layer = gameObject.layer;
			}
			turret.passOnDamage = this;
			turret.ReactToPickup();
			CalculateCommandRange();
			return true;
		}
		
		Debug.Log("ALREADY GOT A TURRET IN SLOT "+i+": "+multiTurrets[i]);
		CalculateCommandRange();
		return false;
	}
	
	/// <summary>
	/// Two mini turret slots at any multi-turret level, none otherwise.
	/// </summary>
	public int miniTurretLimit
	{
		get
		{
			if (_multiTurret > 0)
				return 2;
			return 0;
		}
	}
	
	/// <summary>
	/// Free slots: with a limit of 2 and slot 0 filled, returns 1; without the upgrade, returns 0.
	/// </summary>
	public int MiniTurretSlots()
	{
		int used = 0;
		for (int i=0; i<multiTurrets.Length && i<miniTurretLimit; i++)
		{
			if (multiTurrets[i])
				used++;
		}
		return miniTurretLimit - used;
	}
	
	private void CheckMultiTurret()
	{
		if (multiTurretGeom)
		{
			if (_multiTurret > 0)
				multiTurretGeom.enabled = true;
			else
				multiTurretGeom.enabled = false;
		}
	}
	
	public void EnableMultiTurret(int level)
	{
		_multiTurret = level;
		CheckMultiTurret();
		GameEventManager.instance.OnPlayerChange(this);
	}
	
	public void DisableMultiTurret()
	{
		_multiTurret = 0;
		CheckMultiTurret();
		GameEventManager.instance.OnPlayerChange(this);
	}

	internal float commandTime;
	private float reviveProgress;
	/// <summary>
	/// Editor aid that draws a red ray along turretLocation's up axis.
	/// </summary>
	void OnDrawGizmos()
	{
		Gizmos.color = Color.red;
		if (turretLocation)
			Gizmos.DrawRay(turretLocation.position, turretLocation.up);
	}
	
	public void NavigateTo(Vector3 point)
	{
		NavigateTo(point, false);
	}
	
	/// <summary>
	/// Click-to-move. A fresh click (held false) creates the highlight marker once, reuses it, and
	/// runs the controller's Update immediately; a held drag only moves an existing marker.
	/// </summary>
	public void NavigateTo(Vector3 point, bool held)
	{
		if (dead)
			return;
		if (!thirdPerson)
			return;
		thirdPerson.clickRun = true;
		thirdPerson.clickToMove = true;
		thirdPerson.stopping = false;
		thirdPerson.keyMove = false;
		thirdPerson.clickTargetPosition = point;
		if (!held)
		{
			if (highlight == null)
				highlight = Instantiate(highlightPrefab, point, Quaternion.identity) as Highlight;
			highlight.Move(point);
			thirdPerson.Update();
		}
		else if (highlight)
		{
			highlight.transform.position = point;
		}
	}
	
	public void StopMoving()
	{
		if (thirdPerson)
			thirdPerson.StopMoving();
		if (highlight)
			highlight.Hide();
	}
	
	/// <summary>
	/// Stops the main turret's weapon and releases every directly controlled turret.
	/// </summary>
	public void StopAttacking()
	{
		if (currentTurret && currentTurret.weapon)
		{
			currentTurret.weapon.StopAttack();
		}
		
		foreach (TurretAI ai in directControlTurrets)
		{
			ai.ReleaseControl(this);
		}
		directControlTurrets.Clear();
	}
	
	public void Immobilise()
	{
		thirdPerson.Immobilise();
	}
	
	public void Mobilise()
	{
		thirdPerson.Mobilise();
	}
	
	public GameObject emptyTurretStandIn;
	public Transform turretMountPoint;

	public Texture2D reticuleTexture;

	internal Stats commandTarget;
	internal Collider commandCollider;
	internal float resourceGUIScale = 0.8f;
	
	public AnimationCurve targetReticleAnimationCurve;
	
	public SkinnedMeshRenderer colourMe;
	
	internal Texture2D skinDecal;
	/// <summary>
	/// Dead online players get a bouncing marker, plus a revive bar once progress starts. Online
	/// players get a name label with a 2-pixel black shadow, and clients stop there for players
	/// they do not own. The owner then draws the command reticle.
	/// </summary>
	public override void AlwaysGUIStuff()
	{
		base.AlwaysGUIStuff();
		
		if (dead && NetworkManager.connected && !Level.instance.Ended())
		{
			Rect r = Tools.WorldToGUIRect(transform.position, 200*XGUI.gscale, 30*XGUI.gscale);
			
			GUI.color = Color.white;
			
			Texture2D deathIcon = ObjectManager.instance.deadPlayerArrow;
			r = Tools.WorldToGUIRectAnchored(transform.position, deathIcon.width, deathIcon.height, AnchorPosition.Above);
			
			if (reviveProgress>0)
			{
				// The bar is as wide as the marker and is filled in proportion: progress 0.5 on a
				// 64-pixel marker fills 32 pixels, inside a black outline 2 pixels larger on each
				// side.
				Rect full = new Rect(0,0,r.width,8*XGUI.gscale);
				full.x = r.center.x-r.width/2;
				full.y = r.yMax+full.height;
				
				float maxWidth = full.width;
				float width = maxWidth * reviveProgress;
				
				GUI.color = Color.black;
				Rect outline = full;
				outline.width = maxWidth+4;
				outline.height += 4;
				outline.x -= 2;
				outline.y -= 2;
				GUI.DrawTexture(outline,ObjectManager.instance.growBar);
				
				if (width>0)
				{
					full.width = width;
					GUI.color = GameGUIManager.instance.healthGoodColour;
					GUI.DrawTexture(full,ObjectManager.instance.growBar);
				}
				
				GUI.color = Color.white;
			}
			r.y -= GameGUIManager.instance.bounceForAttention.Evaluate(NetworkManager.time) * r.height;
			GUI.DrawTexture(r, deathIcon);
		}

		bool drawTargetting = false;
		Vector3 t = Vector3.zero;
		Vector3 targetCentre = Vector3.zero;
		Vector3 myPos = Vector3.zero;
		GUI.skin = ObjectManager.instance.skin;
		if (NetworkManager.connected)
		{
			if (photonView && photonView.owner!=null)
			{
				// The ternary chooses between the anchor position and the position raised by one
				// unit.
				Vector3 namePos = healthBarAnchor?healthBarAnchor.position:transform.position + new Vector3(0,1,0);
				Rect nameScreenPos = Tools.WorldToGUIRectAnchored(namePos, XGUI.gscale*128, XGUI.gscale*64*Mathf.Clamp(monsterSize,0.5f,2), AnchorPosition.Above);
				nameScreenPos.y += 16*XGUI.gscale;
				GUIStyle playerStyle;
				if (photonView.isMine)
					playerStyle = GUI.skin.GetStyle("my robot name");
				else
					playerStyle = GUI.skin.GetStyle("robot name");
				GUI.color = Color.black;
				Rect rr = nameScreenPos;
				rr.x+=2;
				rr.y+=2;
				GUI.Label(rr, photonView.owner.name, playerStyle);
				GUI.color = Color.white;
				GUI.Label(nameScreenPos, photonView.owner.name, playerStyle);
			}
			
			// The targeting reticle below is only drawn for the player this client controls.
			if (!photonView.isMine)
				return;
		}
		
		float range = 0;
		// find out if we can attack and how far away our target is
		if (commandTarget)
		{
			drawTargetting = true;
			t = commandCollider.transform.position;
			targetCentre = commandCollider.bounds.center;
		}
		// Range source: the main turret (20 when it has no weapon), else the first mini turret
		// with a target, else the first follower with a target.
		if (currentTurret!=null && (currentTurret.weapon || currentTurret.monsterController || currentTurret.spawner))
		{
			myPos = currentTurret.weapon?currentTurret.weapon.endOfBarrel.transform.position:currentTurret.transform.position;
			range = currentTurret.weapon?currentTurret.weapon.attackRange:20;
		}
		else if (_multiTurret>0)
		{
			for (int i=0; i<multiTurrets.Length; i++)
			{
				if (multiTurrets[i] && multiTurrets[i].commandTarget && multiTurrets[i].weapon)
				{
					myPos = multiTurrets[i].weapon.endOfBarrel.transform.position;
					if (multiTurrets[i].weapon.attackRange>range)
						range = multiTurrets[i].weapon.attackRange;
					break;
				}
			}
		}
		else if (followers.Count>0)
		{
			for (int i=0; i<followers.Count; i++)
			{
				if (followers[i] && followers[i] is AISoldier)
				{
					AISoldier ai = followers[i] as AISoldier;
					if (ai.commandTarget && ai.targetCollider)
					{
						range = 0;
						if (ai.weapon)
						{
							range = ai.weapon.attackRange;
						}
						// A tethered soldier's reach is measured from the player and extended by
						// its tether range.
						if (ai.tethered)
						{
							myPos = transform.position;
							range += ai.tetherRange;
						}
						else
							myPos = ai.weapon?ai.weapon.endOfBarrel.position:ai.transform.position;
						break;
					}
				}
			}
		}
	
		if (drawTargetting)
		{
			Rect targetScreenPos = Tools.WorldToGUIRect(t, 32, 32, AnchorPosition.Center);
			// The reticle scales along the curve and spins one full turn per second since the
			// command was given.
			float scale = targetReticleAnimationCurve.Evaluate(NetworkManager.time - commandTime);
			float dist = (targetCentre-myPos).magnitude;
			Color col = reticuleColor;
			// Beyond range, the reticle is drawn at half alpha.
			if (dist>range)
				col.a = 0.5f;
			GUI.color = col;
			Matrix4x4 oldMatrix = GUI.matrix;
			GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), targetScreenPos.center);
			GUIUtility.RotateAroundPivot(360f*(NetworkManager.time - commandTime), targetScreenPos.center);
			GUI.DrawTexture(targetScreenPos, reticuleTexture);
			// GUI.matrix is restored so later GUI calls are not scaled or rotated.
			GUI.matrix = oldMatrix;
		}
	}
	
	public Color reticuleColor = Color.white;
	
	public bool CanAttack(Transform t)
	{
		// Tests the target's layer bit in the weapon's affect mask: layer 9 checks bit 512.
		if (currentTurret != null && currentTurret.weapon != null && ((currentTurret.weapon.affect & (1<<t.gameObject.layer))!=0))
			return true;
		else
			return false;
	}
	
	/// <summary>
	/// Turrets this player currently holds by direct control; kept in step by UpdateAttackGround,
	/// AttackGround, StopAttacking and ForceReleaseControl.
	/// </summary>
	private HashSet<TurretAI> directControlTurrets = new HashSet<TurretAI>();
	
	/// <summary>
	/// A connected non-master forwards the command to the master, naming the collider by its index
	/// in the target's Stats so the master can resolve it. It always runs the command locally too,
	/// so the local reticle and turrets react at once.
	/// </summary>
	public bool CommandAttack(Collider col, Vector3 pos, Stats stats)
	{
		// if we're connected and not the master, tell the master client to command attack
		if (NetworkManager.connected && !NetworkManager.isMaster && photonView)
		{
			int colIndex = -1;
			PhotonView targetView = null;
			if (stats)
			{
				colIndex = stats.GetColliderIndex(col);
				targetView = stats.photonView;
			}
			if (targetView)
				photonView.RPC("RPCCommandAttack", PhotonTargets.MasterClient, pos, targetView.viewID, colIndex);
			else
				photonView.RPC("RPCCommandAttack", PhotonTargets.MasterClient, pos);
		}
			
		return DoCommandAttack(col, pos, stats);
	}
	
	/// <summary>
	/// Rebuilds the controlled set on each call. Turrets still in range that were already held are
	/// kept without calling DirectControl again, new ones join if DirectControl accepts, and those
	/// left in the old set (out of range) are released.
	/// </summary>
	public void UpdateAttackGround(Vector3 pos)
	{
		networkTargetPoint = pos;
		
		List<Collider> all = Controllable.FindAllNearby(transform, turretMask, TURRET_CONTROL_DISTANCE);
		
		networkTargetPoint = pos;
		
		HashSet<TurretAI> targetHash = new HashSet<TurretAI>();
		for (int i=0; i<all.Count; i++)
		{
			// Compound turrets put colliders on children, so the attached rigidbody is used when
			// the collider has none of its own.
			Rigidbody body = all[i].rigidbody;
			if (!body)
				body = all[i].attachedRigidbody;
			if (body)
			{
				TurretAI ai = body.GetComponent<TurretAI>();
				if (ai)
				{
					if (directControlTurrets.Contains(ai))
					{
						directControlTurrets.Remove(ai);
						targetHash.Add(ai);
					}
					else if (ai.DirectControl(this))
					{
						targetHash.Add(ai);
					}
				}
			}
		}
		
		foreach (TurretAI ai in directControlTurrets)
		{
			ai.ReleaseControl(this);
		}
		
		directControlTurrets = targetHash;
	}
	
	public void ForceReleaseControl(TurretAI ai)
	{
		directControlTurrets.Remove(ai);
		ai.ReleaseControl(this);
	}
	
	/// <summary>
	/// Adds nearby turrets that accept control, without releasing any that are already held.
	/// </summary>
	public void AttackGround(Vector3 pos)
	{
		List<Collider> all = Controllable.FindAllNearby(transform, turretMask, TURRET_CONTROL_DISTANCE);
		
		networkTargetPoint = pos;
		
		for (int i=0; i<all.Count; i++)
		{
			Rigidbody body = all[i].rigidbody;
			if (!body)
				body = all[i].attachedRigidbody;
			if (body)
			{
				TurretAI ai = body.GetComponent<TurretAI>();
				if (ai && ai.DirectControl(this))
				{
					directControlTurrets.Add(ai);
				}
			}
		}
	}
	
	[RPC]
	public void RPCCommandAttack(Vector3 pos, PhotonViewID id, int index)
	{
		// find our PhotonView based on the ViewID and get the Stats component
		PhotonView p = PhotonView.Find(id.ID);
		Stats targetStats = null;
		Collider targetCol = null;
		if (p)
		{
			targetStats = p.GetComponent<Stats>();
			if (targetStats)
				targetCol = targetStats.GetCollider(index);
		}

		DoCommandAttack(targetCol, pos, targetStats);
	}
	
	[RPC]
	public void RPCCommandAttack(Vector3 pos)
	{
		DoCommandAttack(null, pos, null);
	}
	
	/// <summary>
	/// Sends the command to the main turret, every mini turret, every AISoldier follower (collider
	/// only) and nearby friendly living turrets not held by another player. The command target is
	/// recorded only if something received it.
	/// </summary>
	private bool DoCommandAttack(Collider col, Vector3 pos, Stats stats)
	{
		bool attack = false;
		
		if (currentTurret)
		{
			currentTurret.CommandAttack(col, pos);
			attack = true;
		}
		
		for (int i=0; i<multiTurrets.Length; i++)
		{
			if (multiTurrets[i])
			{
				multiTurrets[i].CommandAttack(col, pos);
				attack = true;
			}
		}
	
		for (int i=0; i<followers.Count; i++)
		{
			Stats follower = followers[i];
			if (follower is AISoldier)
			{
				AISoldier ai = follower as AISoldier;
				ai.CommandAttack(col);
				attack = true;
			}
		}
		
		List<Collider> all = Controllable.FindAllNearby(transform, turretMask, Interaction.instance.UIInteractDistance);
		
		// A HashSet so a turret with several colliders is commanded only once.
		HashSet<TurretAI> targetHash = new HashSet<TurretAI>();
		
		for (int i=0; i<all.Count; i++)
		{
			Rigidbody body = all[i].rigidbody;
			if (!body)
				body = all[i].attachedRigidbody;
			if (body)
			{
				TurretAI ai = body.GetComponent<TurretAI>();
				if (ai)
				{
					if (!ai.isEnemy && !ai.dead)
					{
						if (!ai.playerDirectControl || ai.playerDirectControl==this)
							targetHash.Add(ai);
					}
				}
			}
		}

		foreach(TurretAI ai in targetHash)
		{
			ai.CommandAttack(col, pos);
			attack = true;
		}
		
		if (attack)
		{
			commandTarget = stats;
			commandCollider = col;
			commandTime = NetworkManager.time;
		}
		
		return attack;
	}
	
	/// <summary>
	/// Tints the shuttle's dummy spider and this model through the _Color property, and stores the
	/// colour for the skin and the icon.
	/// </summary>
	public void SetSpiderColour(Color col)
	{
		// update the color on our shuttle spider
		if (Shuttle.instance && Shuttle.instance.dummySpiderGeo)
			Shuttle.instance.dummySpiderGeo.material.SetColor("_Color", col);
		if (colourMe && colourMe.material)
			colourMe.material.SetColor("_Color", col);
		skinColour = col;
		iconColour = col;
	}
	
	/// <summary>
	/// Sets the _DecalTex texture on the same two materials and keeps it in skinDecal.
	/// </summary>
	public void SetSpiderDecal(Texture2D tex)
	{
		// update the decal on our shuttle spider
		if (Shuttle.instance && Shuttle.instance.dummySpiderGeo)
			Shuttle.instance.dummySpiderGeo.material.SetTexture("_DecalTex", tex);
		if (colourMe && colourMe.material)
			colourMe.material.SetTexture("_DecalTex", tex);
		skinDecal = tex;
	}

	/// <summary>
	/// Draws the background, the icon in skin colour and an additive highlight on repaint, then
	/// covers the missing health from the top. Below 33% the colour is bad, below 66% medium.
	/// </summary>
	public override void _DrawHealthIcon(Rect r, float iconScale, float s)
	{
		if (this == me) // don't render ourselves!
			return;
		
		if (iconScale>0.0f && s>0.0f)
		{
			Matrix4x4 oldMatrix = GUI.matrix;

			float hh = health;
			float mh = maxHealth;
			Rect fullRect = r;
			
			float healScale = GameGUIManager.instance.healthIconDamageScale.Evaluate(NetworkManager.time-lastDamageTime);
		
			GUIUtility.ScaleAroundPivot(new Vector2(iconScale*s*healScale, iconScale*s*healScale), fullRect.center);
			
			Color damageColor;
			Color spiderColour = Color.white;
			
			spiderColour = skinColour;
			
			if (hh<mh*0.33f)
				damageColor = GameGUIManager.instance.healthBadColour;
			else if (hh<mh*0.66f)
				damageColor = GameGUIManager.instance.healthMediumColour;
			else
				damageColor = GameGUIManager.instance.healthGoodColour;
				
			fullRect.height = fullRect.width * GameGUIManager.instance.playerHealthIconBG.height / GameGUIManager.instance.playerHealthIconBG.width;
				
			GUI.color = Color.white;
			GUI.DrawTexture(fullRect, GameGUIManager.instance.playerHealthIconBG);
			
			GUI.color = spiderColour;
			
			GUI.DrawTexture(fullRect, GameGUIManager.instance.playerHealthIcon);
			GUI.color = Color.white;
			
			// Graphics.DrawTexture is only valid during repaint events.
			if (Event.current.type==EventType.Repaint)
				Graphics.DrawTexture(fullRect, GameGUIManager.instance.playerHealthIconHighlight, GameGUIManager.instance.additiveMaterial);
			
			if (hh<mh)
			{
				float alpha = damageColor.a;
				if (health<maxHealth/2.2f)
				{
					// (sin+3)/4 pulses between 0.5 and 1, so below health/maxHealth 1/2.2 (about
					// 45%) the fill flashes.
					alpha = alpha * (Mathf.Sin((NetworkManager.time-lastDamageTime)*8)+3)/4;
				}
				
				damageColor.a = alpha;
				
				// Outside play mode health counts as full, so the missing-health fill has zero
				// height.
				if (!Application.isPlaying)
				{
					hh = mh;
				}
				
				GUI.color = damageColor;
				
				// Health 30 of 100 covers the top 70% of the icon, sampling texture rows 0.3 to
				// 1.0.
				fullRect.height = fullRect.height * (1-hh/mh);
				Rect uv = new Rect(0,hh/mh,1,1-hh/mh);
					
				GUI.DrawTextureWithTexCoords(fullRect, GameGUIManager.instance.playerHealthIconSolid, uv, true);
				
				// The damage or heal chunk fades out over damageChunkDuration, measured from the
				// later of the last heal and the last damage.
				float refTime = Mathf.Max(lastHealTime, lastDamageTime);
				
				if ((NetworkManager.time-refTime)<damageChunkDuration)
				{
					float chunkAlpha = 1-(NetworkManager.time-refTime)/damageChunkDuration;
					
					Color damageChunkColour;
					
					if (isEnemy)
					{
						damageChunkColour = GameGUIManager.instance.enemyHealthBarDamageColour;
						if (damageChunkAmount<0)
							damageChunkColour = GameGUIManager.instance.enemyHealthBarHealColour;

					}
					else
					{
						damageChunkColour = GameGUIManager.instance.friendlyHealthBarDamageColour;
						if (damageChunkAmount<0)
							damageChunkColour = GameGUIManager.instance.friendlyHealthBarHealColour;
					}

					damageChunkColour.a = chunkAlpha;
						
					GUI.color = damageChunkColour;
					
					Rect chunkR = r;
					
					chunkR.height = (damageChunkAmount/mh) * chunkR.height;
					
					// A negative chunk amount (a heal) makes the height negative again so it turns
					// positive, and the chunk is anchored just below the missing section.
					if (damageChunkAmount<0)
					{
						chunkR.height = -chunkR.height;
						chunkR.y += fullRect.height;
						uv = new Rect(0,(hh/mh)-(damageChunkAmount/mh),1,(damageChunkAmount/mh));
					}	
					else
					{
						chunkR.y += fullRect.height - chunkR.height;
						uv = new Rect(0,hh/mh,1,(damageChunkAmount/mh));
					}
					
					GUI.DrawTextureWithTexCoords(chunkR, GameGUIManager.instance.playerHealthIconSolid, uv, true);
					GUI.color = Color.white;
				}
			}
			
			GUI.matrix = oldMatrix;
		}
	}
}

/*
 * Acts as a mount point that holds at most one placed object, a turret or an upgrade, parents it
 * under itself or under outplugTransform, and moves its own and its child colliders between the
 * "TURRET BASE" and "Default" layers as it fills or empties. Placement goes through the turret and
 * upgrade setters, which both end in SetPlaced. Update polls that state every frame to run open
 * and close animations, swap geometry, drive glow and interaction, and switch bliss particles by
 * the sign of the inherited boostAmount. Clearing is mirrored to other clients by a buffered RPC.
 */
using UnityEngine;
using System.Collections.Generic;

public class TurretBase : Damageable {
	public Transform outplugTransform;

	AnimationQueue animQueue;
	
	[SerializeField] TurretAI _turret;
	[SerializeField] public Transform placedTransform;
	
	public Renderer inactiveGeom;
	public Renderer activeGeom;
	public Renderer animatedGeom;

	bool animating = false;
	float animationTime;
	
	int baseLayer;
	int defaultLayer;
	
	Collider[] colliders;
	
	public Collider extendedCollider;
	
	GlowHighlight glowHighlight;
	
	internal PhotonView photonView;
	
	public ParticleSystem badBlissSystem;
	public ParticleSystem goodBlissSystem;
	
	SoundController sound;

	bool open;
	public bool canPlantTurret;
	public GameObject[] plantable;
	bool inRange;
	float lastBlissDamageCheck;
	public int x;
	public int y;

	/// <summary>
	/// Holds every enabled base: OnEnable adds it and OnDisable removes it.
	/// </summary>
	public static List<TurretBase> allBases = new List<TurretBase>();
	
	public TurretAI turret {
		get { return _turret; }
		// Sends OnUnmount for the previous turret before it is replaced; assigning null clears
		// both the turret and the upgrade through SetPlaced.
		set {
			if (_turret && GameEventManager.instance) {
				GameEventManager.instance.OnUnmount(this, _turret);
			}
			
			_turret = value;
			if (_turret != null) {
				_turret.turretBase = this;
				SetPlaced(_turret.transform);
			} else {
				SetPlaced(null);
			}
		}
	}

	void Awake () {
		useGUILayout = false;
		animQueue = GetComponent<AnimationQueue>();
		photonView = GetComponent<PhotonView>();
		
		if (activeGeom) {
			animatedGeom.enabled = false;
			inactiveGeom.enabled = true;
			activeGeom.enabled = false;
		}
		
		// Plays the close clip directly rather than through ShowAnimation, so no sound plays at
		// startup.
		animQueue.Play("close");
		
		baseLayer = LayerMask.NameToLayer("TURRET BASE");
		defaultLayer = LayerMask.NameToLayer("Default");
		
		// Cached once here, so SetPlaced only relayers colliders that exist at Awake.
		colliders = GetComponentsInChildren<Collider> ();
		
		// An empty base starts on Default, with child colliders on the base layer moved to Default
		// too.
		if (!placedTransform) {
			for (int i = 0; i < colliders.Length; i++) {
				if (colliders[i].gameObject.layer == baseLayer) {
					colliders[i].gameObject.layer = defaultLayer;
				}
			}
			gameObject.layer = defaultLayer;
		}
		
		glowHighlight = GetComponent<GlowHighlight>();
		if (!glowHighlight) {
			glowHighlight = gameObject.AddComponent<GlowHighlight>();
		}
		
		
		if (badBlissSystem) {
			badBlissSystem.enableEmission = false;
			// Emission is off and the particles are emptied, so nothing shows until Update checks
			// boostAmount.
			badBlissSystem.SetParticles(new ParticleSystem.Particle[]{},0);
		}
		
		if (goodBlissSystem) {
			goodBlissSystem.enableEmission = false;
			goodBlissSystem.SetParticles(new ParticleSystem.Particle[]{},0);
		}

		sound = GetComponent<SoundController>();
	}
	
	UpgradeItem _upgrade;
	public UpgradeItem upgrade {
		get { return _upgrade; }
		set {
			// OnUnmount is reported for a current turret, not for the upgrade being replaced.
			if (_turret) {
				GameEventManager.instance.OnUnmount(this, _turret);
			}
			
			_upgrade = value;
			if (_upgrade != null) {
				_upgrade.turretBase = this;
				SetPlaced(_upgrade.transform);
			} else {
				SetPlaced(null);
			}
		}
	}
	
	public void IncreaseGlow (bool loop) {
		// The call is forwarded with true and only when loop is false, so a call made with true is
		// not forwarded again.
		if (placedTransform && !loop) {
			placedTransform.SendMessage("IncreaseGlow", true);
		}
	}
	
	void SetPlaced (Transform t) {
		placedTransform = t;
		if (t) {
			gameObject.layer = baseLayer;
			
			for (int j = 0; j < colliders.Length; j ++) {
				if (colliders[j].gameObject.layer == defaultLayer) {
					colliders[j].gameObject.layer = baseLayer;
				}
			}
			
			//Make our transform the parent of placedTransform
			Transform p = transform;
			// Objects are parented to outplugTransform when it is set, otherwise to the base
			// itself.
			if (outplugTransform != null) {
				p = outplugTransform;
			}
			
			placedTransform.parent = p;
			
			
			//Do an OnMount if there is a turret here
			TurretAI turret = t.GetComponent<TurretAI>();
			
			if (turret) {
				// A turret is announced, told it was placed and moved onto p by PickupTurret; any
				// other object is snapped to the parent's local origin.
				GameEventManager.instance.OnMount(this, turret);
				
				//React to being placed
				turret.ReactToPlace();
				
				//Now move our placed turret to the base
				turret.PickupTurret(p);
			} else {
					//Move the position with this job
					placedTransform.localPosition = Vector3.zero;
					placedTransform.localRotation = Quaternion.identity;
			}
		} else {
			// Backing fields are written directly so the setters, which call SetPlaced, are not
			// entered again.
			_turret = null;
			_upgrade = null;
			
			if (gameObject) {
				gameObject.layer = defaultLayer;
			}
			
			if (colliders != null) {
				for (int i = 0; i < colliders.Length; i ++) {
					if (colliders[i] && colliders[i].gameObject && colliders[i].gameObject.layer == baseLayer) {
						colliders[i].gameObject.layer = defaultLayer;
					}
				}
			}
		}
	}
	
	void ShowAnimation (string name) {
		if (activeGeom) {
			activeGeom.enabled = false;
			inactiveGeom.enabled = false;
			animatedGeom.enabled = true;
			
			animating = true;
			// For example, with time at 10 and a 1.5 second clip, Update swaps in the final
			// geometry after 11.5.
			animationTime = NetworkManager.time + animQueue.GetLength(name);
			
			animQueue.Play(name);
			
			// Animations started in the first second after the level loads stay silent.
			if (NetworkManager.timeSinceLevelLoad > 1) {
				sound.Play(name);
			}
		}
	}
	
	public void Clear () {
		SetPlaced(null);
		if (NetworkManager.connected) {
			// OthersBuffered also reaches clients that join later.
			photonView.RPC("RPCClear", PhotonTargets.OthersBuffered);
		}
	}

	[RPC]
	void RPCClear () {
		SetPlaced(null);
	}
	
	public override void Damage (Transform attacker, float amount, Vector3 location, DamageType type, Collider colliderHit) {
		// Only a mounted turret takes damage; an empty base or an upgrade ignores it.
		if (turret != null) {
			placedTransform.GetComponent<Damageable>().Damage(attacker, amount, location, type, colliderHit);
		}
	}
	
	
	void Place (TurretAI t) {
		turret = t;
	}

	void Place (UpgradeItem u) {
		upgrade = u;
	}

	
	void Update () {
		//If we are actually out of turret, clear everything out
		if (placedTransform == null) {
			// A destroyed placed object compares equal to null, so both slots are reset here.
			turret = null;
			upgrade = null;
		}
		
		//Open or close animations as needed
		if (open && (placedTransform == null || (turret && (turret.pickingUp || turret.noTurretStand)))) {
			if (animQueue != null) {
				ShowAnimation("close");
			}
			
			open = false;
		}
		
		
		if (animQueue != null && !open) {
			if ((turret && (!turret.pickingUp && !turret.noTurretStand)) || (upgrade && !upgrade.noTurretStand)) {
				open = true;
				ShowAnimation("open");
			}
		}
		
		//Pick correct geometry
		if (animating && NetworkManager.time > animationTime) {
			// The extended collider is enabled only in the open state.
			if (open) {
				activeGeom.enabled = true;
				extendedCollider.enabled = true;
			} else {
				inactiveGeom.enabled = true;
				extendedCollider.enabled = false;
			}
			
			animatedGeom.enabled = false;
		}

		
		bool lookingDirectlyAtBase = false;
		//Look at highlight geometry if no turret
		inRange = Interaction.instance.CanInteract(transform);
		// An empty base glows only while the local player carries a turret; a base holding only an
		// upgrade gets no glow or interaction here.
		if (placedTransform == null) {
			if (Player.me.currentTurret != null) {
				lookingDirectlyAtBase = Interaction.instance.mouseOverTarget == rigidbody;
				if (inRange) {
					Interaction.instance.AddInteractable(this);
				}
				glowHighlight.SetGlow(inRange, lookingDirectlyAtBase);
			} else {
				glowHighlight.HideGlow();
			}
		}else if (turret) {
			lookingDirectlyAtBase = Interaction.instance.mouseOverTarget == rigidbody || Interaction.instance.mouseOverTarget == turret.rigidbody;
			// With a turret mounted, range is measured to the turret rather than to the base.
			inRange = Interaction.instance.CanInteract(placedTransform);

			glowHighlight.SetGlow(inRange, lookingDirectlyAtBase);
			if (inRange) {
				Interaction.instance.AddInteractable(this);
			}
		}
		
		if (lookingDirectlyAtBase) {
			CustomCursor.instance.Interact(inRange);
		}
		
		//Control bliss particles
		if (NetworkManager.time > 0.1f && NetworkManager.time - lastBlissDamageCheck > ObjectManager.instance.badBlissDamageFrequency) {
			lastBlissDamageCheck = NetworkManager.time;
			
			// A negative boost shows bad bliss, a positive boost shows good bliss and zero shows
			// neither.
			if (boostAmount < 0) {
				if (badBlissSystem && !badBlissSystem.enableEmission) {
					badBlissSystem.enableEmission = true;
				}
			} else {
				if (badBlissSystem && badBlissSystem.enableEmission) {
					badBlissSystem.enableEmission = false;
				}
			}
			
			if (boostAmount > 0) {
				if (goodBlissSystem && !goodBlissSystem.enableEmission) {
					goodBlissSystem.enableEmission = true;
				}
			} else {
				if (goodBlissSystem && goodBlissSystem.enableEmission) {
					goodBlissSystem.enableEmission = false;
				}
			}
		}
	}
	
	void XOnMouseUp () {
		if (!enabled) {
			return;
		}
		
		//Not clearly focused on a base
		if (!Interaction.instance.CanInteract(transform)) {
			return;
		}

		//If there is a turret on here, react to highlighting it
		if (placedTransform != null) {
			// An occupied base forwards the click to its object; an empty one drops the carried
			// turret here and sets interactLock.
			placedTransform.SendMessage("XOnMouseUp", SendMessageOptions.DontRequireReceiver);
		} else if (placedTransform == null && Player.me.currentTurret) {
			//Otherwise drop the turret here if there is a turret to drop
			Player.me.Drop(this);
			Interaction.instance.interactLock = true;
		} 
	}

	public void OnEnable () {
		allBases.Add(this);
	}
	public void OnDisable () {
		allBases.Remove(this);
	}

	void OnDrawGizmosSelected () {
		Gizmos.color = new Color(0, 0, 1, 0.3f);
		Gizmos.DrawWireSphere(transform.position, 6);
		Gizmos.color = new Color(0, 1, 0, 0.3f);
		Gizmos.DrawWireSphere(transform.position, 4);
	}
}

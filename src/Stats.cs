/*
 * Tracks an object's health and reacts when it changes. Damage and Heal adjust a private health
 * value, spawn floating numbers, sounds and effect prefabs, and send the result to other clients
 * by RPC. Photon serialization also streams position, rotation, health and velocity. When health
 * reaches zero, or a last-chance window runs out, Explode marks the object dead, disables its
 * other behaviours and plays a death animation; a coroutine then spawns splatter, drops seeds and
 * resources on the master and recycles the object. Update handles per-frame upkeep (effect
 * counters, timed status effects, bliss damage, damage particles, shader pulses), and
 * DrawHealthBar shows a bar on screen or an icon off screen. OnRecycling and OnReviveRecycled
 * reset this state so a pooled object can be reused.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Stats : Damageable
{
	/// <summary>
	/// Fetched in Awake or Start; on death its seedStored count is added to the seeds dropped.
	/// </summary>
	internal SeedCollector seeds;
	/// <summary>
	/// The fractional part is a chance of one extra pickup: 2.3 drops two pickups, plus a third 30%
	/// of the time.
	/// </summary>
	public float resourceAmount;
	/// <summary>
	/// Read like resourceAmount: 1.25 drops one seed, plus a second 25% of the time.
	/// </summary>
	public float seedsDropped;
	/// <summary>
	/// If already true when Start runs, the starting-percentage health is not applied; Start sets
	/// it true after applying it.
	/// </summary>
	internal bool healthAssigned;
	/// <summary>
	/// Applied in Start and on revive: maxHealth 200 at 50 gives a health of 100.
	/// </summary>
	public int startingHealthPercentage = 100;

	/// <summary>
	/// Divisor for every health ratio here and the cap applied by Heal.
	/// </summary>
	public float maxHealth = -1;
	/// <summary>
	/// These timestamps use NetworkManager.time; UpdateHealthMaterial treats zero as never.
	/// </summary>
	internal float lastDamageTime;
	internal float lastDamageAmount;
	internal float lastHealTime;
	internal float lastHealAmount;
	/// <summary>
	/// Within 0.25 seconds of this time, UpdateHealthMaterial drives the command pulse.
	/// </summary>
	internal float lastCommandTime;
	/// <summary>
	/// When set, Damage forwards the full call to this target and this object takes nothing; the
	/// check runs before the dead check.
	/// </summary>
	internal Stats passOnDamage;
	public bool noDestroy;
	/// <summary>
	/// When set, the first lethal hit leaves the object at zero health for lastChanceDuration
	/// seconds instead of exploding at once.
	/// </summary>
	public bool lastChanceRepair;
	[SerializeField]
	float _health;
	public bool canHeal = true;
	public bool immobile;
	/// <summary>
	/// Each Awake in play mode appends its instance here after removing the first null entry, since
	/// List.Remove drops one match.
	/// </summary>
	public static List<Stats> allStats;
	public VoicePack voicePack;
	public AudioSource voiceAudio;

	public int killScore = 100;
	/// <summary>
	/// Scales the damage-effect cap, the health bar height and rectangle, and the gizmo radius.
	/// </summary>
	public float monsterSize = 1;
	public bool invulnerable;

	/// <summary>
	/// Signed boost recorded by OnBoosted and CheckBoost; negativeBoost flips the sign.
	/// </summary>
	int lastBoost;
	/// <summary>
	/// Built lazily on the first complaint as a sorted copy of the voice pack list.
	/// </summary>
	List<VoicePack.DamageComplaint> sortedDamageComplaints;
	/// <summary>
	/// Set to 4 when a complaint plays and counted down in Update; DrawHealthBar keeps the bar and
	/// speech icons up while it is positive.
	/// </summary>
	internal float speakingTime;
	private bool usedLastChance;
	/// <summary>
	/// Time the last-chance window opened; the object explodes lastChanceDuration seconds later,
	/// and after lastChanceResetTime a new window can be granted.
	/// </summary>
	private float lastChanceTime;
	float lastChanceDuration = 5.0f;
	float lastChanceResetTime = 60.0f;
	int lastDamageFrame;
	/// <summary>
	/// Hits landing within 0.2 seconds of floatChunkStart add into this one float text instead of
	/// spawning another.
	/// </summary>
	DamageFloatText damageFloatText;
	float floatChunkAmount;
	float floatChunkStart;

	/// <summary>
	/// Each damage effect adds 0.25 and Update removes 0.1 per frame, not per second; effects play
	/// only while the count is below min(1, monsterSize), so with monsterSize 0.5 two hits in the
	/// same frame play effects and a third does not.
	/// </summary>
	float effectsPerformanceCount;
	/// <summary>
	/// Net change over a burst: damage adds, heals subtract, and an event more than
	/// damageChunkDuration after the last one restarts it; the health bar draws it as a fading
	/// segment.
	/// </summary>
	internal float damageChunkAmount;
	internal float damageChunkDuration = 0.4f;
	/// <summary>
	/// Velocity received from the owner and used to extrapolate the position on other clients.
	/// </summary>
	internal Vector3 networkVelocity = Vector3.zero;

	/// <summary>
	/// Shader values written last time, so materials are only touched when a pulse changes.
	/// </summary>
	float lastCommandVal;
	float lastDamageVal;
	float lastHealVal;

	/// <summary>
	/// HighlightLockable must be called every frame; Update clears the highlight on the first frame
	/// after the calls stop.
	/// </summary>
	bool lastHighlightLock;
	bool highlightLock;
	
	public GameObject damageEffectPrefab;

	internal Color iconColour = Color.white;

	/// <summary>
	/// A hit of this type is halved; a hit of the vulnerability type is doubled.
	/// </summary>
	public Damageable.DamageType resistance = DamageType.NONE;
	public Damageable.DamageType vulnerability = DamageType.NONE;

	internal Renderer[] renderers = new Renderer[0];

	/// <summary>
	/// Set by a boosted heal; Update clears it once boostHealingDisplayTime (0.5 s) runs out, and
	/// the health bar shows the bliss icon meanwhile.
	/// </summary>
	internal bool blissBoostedHealing;
	internal float boostHealingDisplayTime;

	internal AnimationQueue animQueue;

	internal Weapon weapon;
	internal SoundController sound;

	/// <summary>
	/// Filled in Start from a child ParticleDamageFX; emission grows as health falls.
	/// </summary>
	ParticleDamageSystem[] damageParticles;

	internal PhotonView photonView;

	/// <summary>
	/// Set once the first stream update arrives; until then UpdatePositionFromNetwork leaves the
	/// transform alone.
	/// </summary>
	internal bool networkHaveData;
	internal float networkLastUpdate;
	internal Vector3 networkPosition;
	internal Quaternion networkRotation;
	float lastBlissDamageCheck;

	/// <summary>
	/// Lets Update run one more particle and material pass after health returns to full, so the
	/// effects get cleared.
	/// </summary>
	bool undamaged;
	/// <summary>
	/// Position and rotation before the latest stream update, used as the start point for
	/// smoothing.
	/// </summary>
	internal Vector3 oldPosition;
	Quaternion oldRotation;

	public ParticleSystem badBlissSystem;
	public ParticleSystem goodBlissSystem;

	internal bool dead;
	/// <summary>
	/// When set, the death coroutine skips the seed and resource drops.
	/// </summary>
	internal bool noKillDeath;
	/// <summary>
	/// Layer at Awake, given back on revive after Explode moved the object to Default.
	/// </summary>
	internal int originalLayer;

	/// <summary>
	/// Starts at -1 so the first particle pass in Update always applies.
	/// </summary>
	float lastRatio = -1;
	public GameObject explosion;
	public GameObject residualGoop;
	/// <summary>
	/// Set during application quit so OnDestroy skips its cleanup.
	/// </summary>
	bool quitting;

	public Texture2D healthIcon;
	public Texture2D healthIconBackground;
	public bool isEnemy = true;
	/// <summary>
	/// Time the bar was last hidden; the bar's scale-in curves are evaluated from this point.
	/// </summary>
	float lastHiddenTime;
	float healthDeltaTime;
	float lastHealthDrawTime;
	/// <summary>
	/// The bar-to-icon and icon-to-bar flags with transitionPoint form a small state machine in
	/// DrawHealthBar; at most one flag is true.
	/// </summary>
	bool bar2IconTransition;
	bool icon2BarTransition;
	float transitionPoint;
	public bool fadeHealthBar = true;
	public Transform healthBarAnchor;
	public bool showHealthBarAtFull;

	// Keep a reference to followers
	internal List<Stats> followers = new List<Stats>();
	// Keep a reference to who we're following
	internal Stats following;

	// Hack to have damageable behaviours disabled temporarily
	List<MonoBehaviour> disabledBehaviours = new List<MonoBehaviour>();

	/// <summary>
	/// Child colliders in Awake's GetComponentsInChildren order; GetColliderIndex and GetCollider
	/// convert between a collider and its position here.
	/// </summary>
	Collider[] colliders;

	/// <summary>
	/// Remaining health, use ApplyDamage or Heal to change
	/// </summary>

	public float health { get { return _health; } }

	/// <summary>
	/// Hook called only when a hit does not explode the object.
	/// </summary>
	public virtual void OnDamaged(Transform attacker, float amount)
	{

	}

	/// <summary>
	/// Records the signed boost now and checks it again after 0.1 seconds. If, say, the boost goes
	/// from 1 to 3 in that time, CheckBoost plays a boost voice line.
	/// </summary>
	public virtual void OnBoosted()
	{
		lastBoost = boostAmount;
		if (negativeBoost)
		{
			lastBoost = - lastBoost;
		}

		// Invoke looks the method up by name, so renaming CheckBoost breaks this call.
		Invoke("CheckBoost", 0.1f);
	}

	/// <summary>
	/// Plays a random boost line only when the signed boost rose since the last record and is now
	/// positive, then stores the new value.
	/// </summary>
	public virtual void CheckBoost()
	{
		int increasedBoost = boostAmount;

		if (negativeBoost)
		{
			increasedBoost = - increasedBoost;
		}

		if (increasedBoost > lastBoost)
		{
			if (increasedBoost > 0)
			{
				// increased bonus
				if (voicePack != null && voiceAudio != null && voiceAudio.enabled && voicePack.boostSounds.Length > 0)
				{
					AudioClip voice = voicePack.boostSounds[Random.Range(0, voicePack.boostSounds.Length)];
					voiceAudio.clip = voice;
					voiceAudio.Play();
				}
			}
		}

		lastBoost = increasedBoost;
	}

	public virtual void FinishedRepair()
	{
	}

	/// <summary>
	/// Plays one voice line for the first complaint threshold above the current health percentage,
	/// respecting each entry's cooldown.
	/// </summary>
	public void ComplainAboutDamage()
	{
		if (voicePack == null || voiceAudio == null)
		{
			return;
		}

		if (!voicePack.enabled)
		{
			return;
		}

		//sort these by percentage first
		if (sortedDamageComplaints == null)
		{
			sortedDamageComplaints = new List<VoicePack.DamageComplaint>(voicePack.damageComplaints);
			sortedDamageComplaints.Sort();

			for( int i = 0; i < sortedDamageComplaints.Count; i++)
			{
				// Zero marks an entry as never triggered, so its first match plays at once.
				sortedDamageComplaints[i].lastTriggered = 0;
			}
		}

		if (sortedDamageComplaints.Count < 1)
		{
			return;
		}

		// With entries ordered 25, 50, 75 and health 30 of 100, the loop below matches the 50
		// entry.
		float percentage = 100.0f * health / maxHealth;

		for( int i = 0; i < sortedDamageComplaints.Count; i ++)
		{
			if (percentage < sortedDamageComplaints[i].healthPercentage)
			{
				// After a trigger, the entry waits minimumComplainDelay seconds before it can play
				// again.
				if (sortedDamageComplaints[i].lastTriggered == 0 || NetworkManager.time > sortedDamageComplaints[i].lastTriggered + voicePack.minimumComplainDelay)
				{
					sortedDamageComplaints[i].lastTriggered = NetworkManager.time;
					AudioClip voice = sortedDamageComplaints[i].sounds[Random.Range(0, sortedDamageComplaints[i].sounds.Length)];
					voiceAudio.clip = voice;
					voiceAudio.Play();
					speakingTime = 4;
				}

				// Stops at the first matching threshold even when it is cooling down, so a higher
				// threshold is never tried instead.
				break;
			}
		}
	}

	/// <summary>
	/// Steps run in this order: invulnerability, forwarding, dead and zero-health checks, type
	/// scaling, subtraction, float text, then explode or the damage reaction and network sync.
	/// </summary>
	public override void Damage(Transform attacker, float amount, Vector3 location, DamageType type, Collider colliderHit)
	{
		if (invulnerable)
		{
			return;
		}

		if (passOnDamage)
		{
			passOnDamage.Damage(attacker, amount, location, type, colliderHit);
			return;
		}

		if (dead)
		{
			return;
		}

		// Don't damage things that have already exploded!
		if (_health <= 0)
		{
			return;
		}

		// A 10-point HEAT hit against HEAT resistance becomes 5; when resistance and vulnerability
		// are the same type, the two cancel out.
		if (amount > 0 && type != DamageType.NONE)
		{
			if (resistance == type)
			{
				amount /= 2.0f;
			}

			if (vulnerability == type)
			{
				amount *= 2.0f;
			}
		}

		// A negative amount raises health here without the maxHealth cap that Heal applies.
		_health -= amount;

		if (GameGUIManager.instance && GameGUIManager.instance.damageNumbers)
		{
			// Hits within 0.2 seconds are summed into the existing float text, which moves back to
			// just above the object.
			if (damageFloatText && NetworkManager.time - floatChunkStart < 0.2f)
			{
				floatChunkAmount += amount;
				damageFloatText.SetDamage(floatChunkAmount, this);

				// use previous float so they can line up
				damageFloatText.transform.position = transform.position + Vector3.up;
			}
			else
			{
				GameObject damageFloat = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.damageFloatText.gameObject, transform.position + Vector3.up, transform.rotation);
				damageFloatText = damageFloat.GetComponent<DamageFloatText>();
				damageFloatText.SetDamage(amount, this);
				floatChunkStart = NetworkManager.time;
				floatChunkAmount = amount;
			}
		}

		lastDamageFrame = Time.frameCount;

		bool explode = false;

		// With last chance, the first lethal hit opens the window and keeps health at zero; only a
		// hit after lastChanceDuration explodes the object here, and Update can also explode it on
		// the master once the window ends.
		if (health <= 0)
		{
			_health = 0;

			if (lastChanceRepair)
			{
				if (!usedLastChance)
				{
					lastChanceTime = NetworkManager.time;
					usedLastChance = true;
				}
				else if (NetworkManager.time - lastChanceTime > lastChanceDuration)
				{
					explode = true;
				}
			}
			else
			{
				explode = true;
			}
		}

		if (explode)
		{
			_health = 0;

			Explode();
		}
		else
		{
			OnDamaged(attacker, amount);

			// A hit within damageChunkDuration of the last damage or heal extends the current
			// chunk; otherwise the chunk restarts at this amount.
			if (NetworkManager.time - Mathf.Max(lastDamageTime, lastHealTime) < damageChunkDuration)
			{
				damageChunkAmount += amount;
			}
			else
			{
				damageChunkAmount = amount;
			}

			// Damage special effect (eg. bullethole, punch fell, sweat drop)
			if (effectsPerformanceCount < Mathf.Min(1, monsterSize))
			{
				if (sound)
				{
					sound.Play("damaged");
				}

				if (damageEffectPrefab != null)
				{
					RecycleManager.instance.InstantiateGameObject(damageEffectPrefab, location, transform.rotation);
				}
				effectsPerformanceCount += 0.25f;
			}

			lastDamageTime = NetworkManager.time;
			lastDamageAmount = amount;

			if (!GameGUIManager.instance.turretsmuted)
				ComplainAboutDamage();

			if (NetworkManager.connected)
			{
				photonView.RPC("RPCDamaged", PhotonTargets.Others, location, _health, amount ); 
				//we set the health to show the actual health pos
				//otherwise like 2/3 monsters will die instead
				//of 1/3 when lagging behind
			}
		}
	}

	/// <summary>
	/// Runs on other clients: sets health to the sender's absolute value and always spawns a new
	/// float text without chunking. It never explodes the object; death arrives through RPCExplode.
	/// </summary>
	[RPC]
	public void RPCDamaged(Vector3 location, float health, float amount)
	{
		if (NetworkManager.time - Mathf.Max(lastHealTime, lastDamageTime) < damageChunkDuration)
		{
			damageChunkAmount += amount;
		}
		else
		{
			damageChunkAmount = amount;
		}

		lastDamageTime = NetworkManager.time;

		_health = health;

		GameObject damageFloat = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.damageFloatText.gameObject, transform.position + Vector3.up, transform.rotation);
		damageFloatText = damageFloat.GetComponent<DamageFloatText>();
		damageFloatText.SetDamage(amount, this);

		if (!GameGUIManager.instance.turretsmuted)
			ComplainAboutDamage();

		if (sound)
		{
			sound.Play("damaged");
		}

		if (damageEffectPrefab != null)
		{
			RecycleManager.instance.InstantiateGameObject(damageEffectPrefab, location, transform.rotation);
		}
	}

	/// <summary>
	/// Writes command, damage and heal pulse values to every material of every renderer, but only
	/// when a value changed. Renderer.materials returns per-renderer instances, so only this object
	/// is affected.
	/// </summary>
	void UpdateHealthMaterial()
	{
		float pulseTime = 0.25f;

		float healthValue = health / maxHealth;

		float commandPulse = 0.0f;

		if (lastCommandTime != 0 && (NetworkManager.time - lastCommandTime) < pulseTime)
		{
			commandPulse = Mathf.Sin(NetworkManager.time - lastCommandTime) * Mathf.PI / (2.0f * pulseTime);
		}

		// Resting value grows with missing health: 50 of 100 gives 0.3 × 0.5 = 0.15.
		float damagePulse = 0.30f * (1.0f - healthValue);

		// For 0.25 seconds after damage, the pulse starts from 0.25 and scales with missing
		// health.
		if (lastDamageTime != 0 && healthValue < 1 && (NetworkManager.time - lastDamageTime) < pulseTime)
		{
			// Damaged pulses from 0.25 to rest
			damagePulse = 0.25f + 0.70f * (1.0f - healthValue) * Mathf.Sin(NetworkManager.time - lastDamageTime) * Mathf.PI / (2.0f * pulseTime);
		}

		float healPulse = 0.0f;

		if (lastHealTime != 0 && healthValue < 1 && (NetworkManager.time - lastHealTime) < pulseTime)
		{
			healPulse = 0.25f + 0.5f * (1.0f - healthValue) * Mathf.Sin(NetworkManager.time - lastHealTime) * Mathf.PI / (2.0f * pulseTime);
		}

		// Both pulses are floored at zero before being compared and written.
		if (healPulse < 0.0f)
		{
			healPulse = 0.0f;
		}

		if (damagePulse < 0.0f)
		{
			damagePulse = 0.0f;
		}

		if (commandPulse != lastCommandVal || healPulse != lastHealVal || damagePulse != lastDamageVal)
		{
			for( int i =0;i<renderers.Length;i++) 
			{
				if (renderers[i])
				{
					for (int j=0;j<renderers[i].materials.Length;j++)
					{
						renderers[i].materials[j].SetFloat("_CommandPulseVal", commandPulse);
						renderers[i].materials[j].SetFloat("_DamagePulseVal", damagePulse);
						renderers[i].materials[j].SetFloat("_HealPulseVal", healPulse);
					}
				}
			}

			lastCommandVal = commandPulse;
			lastHealVal = healPulse;
			lastDamageVal = damagePulse;
		}
	}

	/// <summary>
	/// Sets the enemy glow colour and strength once when the lock begins; later calls only renew
	/// lastHighlightLock for this frame.
	/// </summary>
	public void HighlightLockable()
	{
		if ( ! highlightLock)
		{
			Color col = Interaction.instance.enemyGlowColour;
			for( int i =0;i<renderers.Length;i++) 
			{
				if (renderers[i])
				{
					for (int j=0;j<renderers[i].materials.Length;j++)
					{
						renderers[i].materials[j].SetColor("_InteractHighlightColour", col);
						renderers[i].materials[j].SetFloat("_InteractHighlight", 2.0f);
					}
				}
			}
			highlightLock = true;
		}

		lastHighlightLock = true;
	}

	/// <summary>
	/// Turns the highlight strength off on all materials and ends the lock; the colour is left as
	/// it was.
	/// </summary>
	void ClearHighlightLockable()
	{
		for( int i =0;i<renderers.Length;i++) 
		{
			if (renderers[i])
			{
				for (int j=0;j<renderers[i].materials.Length;j++)
				{
					renderers[i].materials[j].SetFloat("_InteractHighlight", 0);
				}
			}
		}

		highlightLock = false;
	}

	/// <summary>
	/// Indexes the effects array by the enum value of the effect.
	/// </summary>
	public bool HasEffect(StatsEffect effect)
	{
		return effects[(int)effect];
	}

	/// <summary>
	/// A new effect expires at now plus time; reapplying extends that expiry. Applied for 3 s at
	/// time 10 it ends at 13, and reapplied for 2 s it ends at 15. Update clears expired flags.
	/// </summary>
	public override void ApplyStatsEffect(StatsEffect effect, Transform attacker, float time)
	{
		//extend the stat if it was already applied
		if (effects[(int)effect])
		{
			effectTimes[(int)effect] += time;
		}
		else
		{
			//stat is new, apply it
			effects[(int)effect] = true;
			effectTimes[(int)effect] = NetworkManager.time + time;
		}
	}

	public void Heal(float amount)
	{
		Heal (amount, false);
	}

	/// <summary>
	/// Clamps health to maxHealth, but the float text and chunk use the requested amount: health 90
	/// of 100 healed by 20 becomes 100, shows 20 and moves the chunk by -20.
	/// </summary>
	public virtual void Heal(float amount, bool boosted)
	{
		if (boosted)
		{
			boostHealingDisplayTime = 0.5f;
			blissBoostedHealing = true;
		}

		_health += amount;
		if (_health > maxHealth)
		{
			_health = maxHealth;
		}

		GameObject healText = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.damageFloatText.gameObject, transform.position, transform.rotation);
		DamageFloatText dfs = healText.GetComponent<DamageFloatText>();
		dfs.SetHeal(amount);

		if (NetworkManager.time - Mathf.Max(lastDamageTime, lastHealTime) < damageChunkDuration)
		{
			damageChunkAmount -= amount;
		}
		else
		{
			damageChunkAmount = -amount;
		}

		lastHealAmount = amount;
		lastHealTime = NetworkManager.time;

		if (NetworkManager.connected)
		{
			// Sends the resulting health so other clients set the same absolute value.
			photonView.RPC("RPCHeal", PhotonTargets.Others, _health, amount, boosted );//other can then RPC ask for health sync
		}
	}

	/// <summary>
	/// Runs on other clients: takes the sender's health as is, then repeats the display and chunk
	/// bookkeeping of Heal.
	/// </summary>
	[RPC]
	public void RPCHeal(float health, float amount, bool boosted)
	{
		_health = health;

		if (boosted)
		{
			boostHealingDisplayTime = 0.5f;
			blissBoostedHealing = true;
		}

		if (NetworkManager.time - Mathf.Max(lastDamageTime, lastHealTime) < damageChunkDuration)
		{
			damageChunkAmount -= amount;
		}
		else
		{
			damageChunkAmount = -amount;
		}

		lastHealAmount = amount;
		lastHealTime = NetworkManager.time;

		GameObject healText = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.damageFloatText.gameObject, transform.position, transform.rotation);
		DamageFloatText dfs = healText.GetComponent<DamageFloatText>();
		dfs.SetHeal(amount);
	}

	/// <summary>
	/// Hook called at the end of Awake, after components are cached and the instance is registered.
	/// </summary>
	public virtual void Wakeup()
	{
	}

	/// <summary>
	/// Caches components, silences both bliss systems, records the layer and registers in allStats.
	/// Outside play mode it does nothing.
	/// </summary>
	void Awake()
	{
		if (!Application.isPlaying)
		{
			return;
		}

		colliders = GetComponentsInChildren<Collider>();

		photonView = GetComponent<PhotonView>();

		if(IntroScene.instance)
		{
			// disable photonviews on intro scene
			Destroy(photonView);
		}

		renderers = GetComponentsInChildren<Renderer>();

		weapon = GetComponent<Weapon>();
		sound = GetComponent<SoundController>();
		seeds = GetComponent<SeedCollector>();

		animQueue = GetComponent<AnimationQueue>();

		// Emission is turned off and live particles are cleared so neither bliss system shows
		// until Update turns it on.
		if ( badBlissSystem )
		{
			badBlissSystem.enableEmission = false;
			badBlissSystem.SetParticles (new ParticleSystem.Particle[0], 0);
			if (badBlissSystem.audio)
			{
				badBlissSystem.audio.Stop();
			}
		}

		if (goodBlissSystem)
		{
			goodBlissSystem.enableEmission = false;
			goodBlissSystem.SetParticles (new ParticleSystem.Particle[0], 0);
			if (goodBlissSystem.audio)
			{
				goodBlissSystem.audio.Stop();
			}
		}

		originalLayer = gameObject.layer;

		if (allStats == null)
		{
			allStats = new List<Stats>();
		}

		allStats.Remove(null);
		allStats.Add(this);
		Wakeup();
	}

	/// <summary>
	/// The writer sends velocity, or zero without a rigidbody, and the reader receives one value.
	/// Overrides must read exactly what they write, in the same order.
	/// </summary>
	public virtual void StatsSerializeView(PhotonStream stream, PhotonMessageInfo info)
	{
		if (stream.isWriting)
		{
			if (rigidbody)
			{
				stream.SendNext(rigidbody.velocity);
			}
			else
			{
				stream.SendNext(Vector3.zero);
			}
		}
		else
		{
			networkVelocity = (Vector3) stream.ReceiveNext();
		}
	}

	/// <summary>
	/// Order matters: position, rotation, health, then the subclass data; the reading side receives
	/// them in that order. The current transform is saved first as the start point for smoothing.
	/// </summary>
	public void OnPhotonSerializeView( PhotonStream stream, PhotonMessageInfo info )
	{
		if (stream.isWriting)
		{
			stream.SendNext(transform.position);
			stream.SendNext(transform.rotation);
			stream.SendNext(_health);

			StatsSerializeView(stream, info);
		}
		else
		{
			oldPosition = transform.position;
			oldRotation = transform.rotation;

			networkPosition = (Vector3)stream.ReceiveNext();
			networkRotation = (Quaternion)stream.ReceiveNext();
			networkHaveData = true;
			networkLastUpdate = NetworkManager.time;

			_health = (float)stream.ReceiveNext();

			StatsSerializeView(stream, info);
		}
	}

	/// <summary>
	/// Hides every damage particle system and zeroes its emission; a null entry is logged instead
	/// of touched.
	/// </summary>
	void ResetDamageParticles()
	{
		if (damageParticles != null)
		{
			for (int i=0; i<damageParticles.Length; i++)
			{
				if (damageParticles[i] != null)
				{
					if (damageParticles[i].system && damageParticles[i].system.gameObject)
					{
						damageParticles[i].system.gameObject.SetActive(false);
						damageParticles[i].system.emissionRate = 0;
					}
				}
				else
				{
					Debug.LogError(name + " HAD A NULL DAMAGE PARTICLE!");
				}
			}
		}
	}

	
	/// <summary>
	/// Outside play mode this only sets up voice audio. In play mode it loads damage particles,
	/// sets the starting health once, fills any missing component references, then calls Startup.
	/// </summary>
	void Start()
	{
		if ( ! Application.isPlaying)
		{
			if (voicePack != null && voiceAudio == null)
			{
				voiceAudio = SoundManager.instance.UpdateVoiceAudio(transform);
			}
			return;
		}

		ParticleDamageFX pfx = GetComponentInChildren<ParticleDamageFX>();
		if (pfx)
		{
			damageParticles = pfx.damageParticles;
		}
		ResetDamageParticles();

		if (!healthAssigned)
		{
			// maxHealth 250 at 80 percent gives 200.
			_health = maxHealth * startingHealthPercentage / 100;
			healthAssigned = true;
		}

		if (!weapon)
		{
			weapon = GetComponent<Weapon>();
		}

		if (!sound)
		{
			sound = GetComponent<SoundController>();
		}

		if (!seeds)
		{
			seeds = GetComponent<SeedCollector>();
		}

		if ( ! animQueue)
		{
			animQueue = GetComponent<AnimationQueue>();
		}

		if( IntroScene.instance && photonView)
		{
			photonView.enabled = false;
		}
		//this shouldn't be necessary except for initial viewport hack...
		UpdateHealthMaterial();

		// Startup runs after health and components are ready, so subclasses can rely on them.
		Startup();
		oldPosition = transform.position;
	}

	public virtual void StatsLateUpdate()
	{
	}

	/// <summary>
	/// Clients that are not the master place the object from stream data every frame, then
	/// subclasses run their late update.
	/// </summary>
	void LateUpdate()
	{
		if(!NetworkManager.isMaster)
		{
			UpdatePositionFromNetwork();
		}

		StatsLateUpdate();
	}

	/// <summary>
	/// Stops entirely while the network time scale is 0. The steps before the dead check (counters,
	/// last chance, particles, materials, highlight) run even for dead objects.
	/// </summary>
	void Update()
	{
		if (!Application.isPlaying)
		{
			return;
		}

		if (NetworkManager.timeScale == 0)
		{
			return;
		}

		if (effectsPerformanceCount > 0)
		{
			effectsPerformanceCount = Mathf.Clamp(effectsPerformanceCount - 0.1f, 0, effectsPerformanceCount);
		}

		if (speakingTime > 0)
		{
			speakingTime = Mathf.Clamp(speakingTime - Time.deltaTime, 0, speakingTime);
		}

		//Let the master control this
		if(lastChanceRepair && NetworkManager.isMaster)
		{
			// Only the master acts here. It explodes once the window has passed with health still
			// at zero; otherwise, lastChanceResetTime after the window opened, the next lethal hit
			// gets a fresh chance.
			if (usedLastChance)
			{
				if (_health <= 0 && NetworkManager.time - lastChanceTime > lastChanceDuration)
				{
					Explode();
				}
				else if (NetworkManager.time - lastChanceTime > lastChanceResetTime)
				{
					usedLastChance = false;
				}
			}
		}

		StatsUpdate();

		// Fall out of the world?
		if (transform.position.y < -20)
		{
			if (gameObject.activeInHierarchy)
			{
				Debug.Log(name + " fell out of the world at " + transform.position);
				OnOutOfBounds();
			}
		}

		if (blissBoostedHealing)
		{
			boostHealingDisplayTime -= Time.deltaTime;
			if (boostHealingDisplayTime < 0)
			{
				blissBoostedHealing = false;
				boostHealingDisplayTime = 0;
			}
		}

		if (health < maxHealth)
		{
			undamaged = false;
		}

		// Health up to 90% of max maps through a square root: 45 of 100 gives sqrt(0.5) ≈ 0.707. A
		// system rate of 20 then emits 20 × 0.293 ≈ 5.86, and a system whose rate floors to 0
		// stays hidden.
		if (health < maxHealth || !undamaged)
		{
			if (damageParticles != null)
			{
				float healthRatio = health / maxHealth;
				if (healthRatio > 0.9f)
				{
					healthRatio = 1.0f;
				}
				else
				{
					healthRatio = Mathf.Sqrt(healthRatio / 0.9f);
				}
				if (dead)
				{
					healthRatio = 0.0f;
				}

				if (healthRatio != lastRatio)
				{
					for (int i=0; i < damageParticles.Length; i++)
					{
						damageParticles[i].system.gameObject.SetActive(healthRatio < 1.0f);
						float amount = Mathf.Abs(damageParticles[i].damageParticleRate * (1.0f - healthRatio));
						if (Mathf.FloorToInt(amount) == 0)
						{
							damageParticles[i].system.gameObject.SetActive(false);
						}
						else
						{
							damageParticles[i].system.gameObject.SetActive(true);
							damageParticles[i].system.emissionRate = amount;
						}
					}

					lastRatio = healthRatio;
				}
			}

			UpdateHealthMaterial();

			if (health >= maxHealth) 
			{
				undamaged = true;
			}
		}

		// Drops the highlight when HighlightLockable was not called since the last frame.
		if ( ! lastHighlightLock && highlightLock)
		{
			ClearHighlightLockable();
		}
		lastHighlightLock = false;

		if (dead)
		{
			return;
		}

		if (Level.instance && Level.instance.Ended())
		{
			return;
		}

		// Clears each status effect whose expiry time has passed.
		for (int i = 0; i < effects.Length; i++)
		{
			if (effects[i])
			{
				if (NetworkManager.time > effectTimes[i])
				{
					effects[i] = false;
				}
			}
		}

		// After the first 2 seconds, runs every badBlissDamageFrequency seconds. A negative boost
		// that is not flagged negativeBoost counts as bad bliss: the master deals HEAT damage, and
		// every client toggles the bad and good bliss visuals.
		if ( NetworkManager.time > 2 && NetworkManager.time - lastBlissDamageCheck > ObjectManager.instance.badBlissDamageFrequency)
		{
			lastBlissDamageCheck = NetworkManager.time;

			if ( ! negativeBoost && boostAmount < 0)
			{
				if(NetworkManager.isMaster)
					Damage(null, ObjectManager.instance.badBlissDamage, DamageType.HEAT);

				if (badBlissSystem && badBlissSystem.enableEmission == false)
				{
					badBlissSystem.enableEmission = true;
					if (badBlissSystem.audio)
					{
						badBlissSystem.audio.Play();
					}
				}
			}
			else if (badBlissSystem && badBlissSystem.enableEmission == true)
			{
				badBlissSystem.enableEmission = false;
				if (badBlissSystem.audio)
				{
					badBlissSystem.audio.Stop();
				}
			}

			if ( ! negativeBoost && boostAmount > 0)
			{
				if (goodBlissSystem)
				{
					goodBlissSystem.enableEmission = true;
				}
			}
			else if (goodBlissSystem) 
			{
				goodBlissSystem.enableEmission = false;
			}
		}

		// Shows the attack cursor while the mouse is over this rigidbody and the local player can
		// attack it.
		if(Interaction.instance.mouseOverTarget == rigidbody && Player.me && Player.me.CanAttack(transform))
		{
			CustomCursor.instance.mode = CustomCursor.CustomCursorMode.ATTACK;
		}
	}

	/// <summary>
	/// Elapsed time is raised to at least 1 second, and above 2 seconds it becomes 0: with velocity
	/// (2,0,0) and an update 0.1 s ago, the target is networkPosition plus (2,0,0). A stationary
	/// object snaps to the received position.
	/// </summary>
	public virtual void UpdatePositionFromNetwork()
	{
		if(networkHaveData && !immobile)
		{
			float timeSinceUpdate = Mathf.Max(1, NetworkManager.time - networkLastUpdate);
			if (timeSinceUpdate > 2.0f)
			{
				timeSinceUpdate = 0.0f;
			}
			Vector3 extrapolatedPosition = networkPosition + networkVelocity * timeSinceUpdate;
			if(networkVelocity.magnitude < 0.001)
			{
				//These monsters are not moving and we dont need to predict it forward
				transform.position = networkPosition;
				oldPosition = networkPosition;
				transform.rotation = Quaternion.Lerp(transform.rotation,networkRotation,Time.deltaTime);
			}
			else
			{
				Vector3 diff = extrapolatedPosition - (transform.position);
				//If we are off by A ton then just jump to where it should be,
				//this happens with high ping/lag or when a monster is spawned close (but not in) the screen bounds
				if (diff.magnitude > networkVelocity.magnitude * 5)
				{
					oldPosition = networkPosition;
					transform.position = networkPosition + timeSinceUpdate * networkVelocity;
					transform.rotation = networkRotation;
				}
				else
				{
					//Otherwise apply a correction factor (For the percieved monster velocity of course)
					Vector3 vel = extrapolatedPosition - oldPosition;
					transform.position += vel * Time.deltaTime;
					// Rotation blends from the pre-update rotation by the fraction of a send
					// interval elapsed.
					transform.rotation = Quaternion.Lerp(oldRotation,networkRotation,(NetworkManager.time-networkLastUpdate) * PhotonNetwork.sendRateOnSerialize);
				}
			}
		}
	}

	public virtual void OnOutOfBounds()
	{
		Explode();
	}

	public virtual void StatsUpdate()
	{
	}

	public virtual void Startup()
	{
	}
	
	public bool isHealthy { get { return health >= maxHealth; } }
	/// <summary>
	/// The threshold is half of max, at least 1, truncated: maxHealth 7 gives 3.5, so health 3 or
	/// less counts.
	/// </summary>
	public bool isInBadShape { get { return health <= (int)(Mathf.Max(maxHealth / 2, 1)); } }
	
	/// <summary>
	/// Spawns each seed as a physics body with a push of 40 and, when connected, announces it by
	/// view id; one drop sound plays if any seeds were spawned.
	/// </summary>
	public void ScatterSeeds(int s)
	{
		for (int j = 0; j < s; j++)
		{
			// The circle's x is kept, y is replaced by 1 and z is 0, so seeds are pushed upward
			// with sideways spread along x.
			Vector3 v = Random.insideUnitCircle;
			v.y = 1;

			GameObject seed = RecycleManager.instance.InstantiateGameObject(ObjectManager.instance.seedObject as GameObject, transform.position, Quaternion.identity);
			seed.rigidbody.isKinematic = false;
			seed.rigidbody.useGravity = true;
			seed.rigidbody.AddForce(40 * v);

			if (NetworkManager.connected)
			{
				PhotonView pview = seed.GetComponent<PhotonView>();
				NetworkManager.instance.NetworkScatterSeed(transform.position, v, pview.viewID);
			}
		}

		if (s > 0)
		{
			AudioSource.PlayClipAtPoint(ObjectManager.instance.dropSeed, transform.position);
		}
	}


	/// <summary>
	/// Each pickup spawns one unit from the centre in a random direction, which can be below it,
	/// and is reported to GameEventManager and to the network.
	/// </summary>
	public void ScatterResources(int s)
	{
		for (int j = 0; j < s; j++)
		{
			Pickup resourcePrefab = ObjectManager.instance.resourcePickup;
			Vector3 newPosition = transform.position + Random.onUnitSphere;
			GameObject obj = RecycleManager.instance.InstantiateGameObject(resourcePrefab.gameObject, newPosition, Quaternion.identity);
			Pickup pickup = obj.GetComponent<Pickup>();
			GameEventManager.instance.OnSpawnResource(pickup);

			if (NetworkManager.connected)
			{
				PhotonView pview = obj.GetComponent<PhotonView>();
				NetworkManager.instance.NetworkScatterResource(newPosition, pview.viewID);
			}
		}
	}

	public virtual void OnExplodeStart()
	{
	}

	public virtual void OnExplodeFinish()
	{
	}

	/// <summary>
	/// Buffered by the master in Explode, so clients that join later also replay it.
	/// </summary>
	[RPC] 
	public void RPCExplode()
	{
		Explode();
	}

	/// <summary>
	/// The master sends the buffered RPC before the dead check so it goes out only on the first
	/// call; the dead flag then makes repeat calls return.
	/// </summary>
	public void Explode()
	{
		if(NetworkManager.isMaster && NetworkManager.connected && !dead)
			photonView.RPC("RPCExplode", PhotonTargets.OthersBuffered); 

		if (dead)
		{
			return;
		}

		dead = true;

		// make us not raycastable during death
		gameObject.layer = LayerMask.NameToLayer("Default");

		OnExplodeStart();

		// Stop things in a decent way
		if ( ! noDestroy )
		{
			// With noDestroy set, other behaviours keep running through the death.
			DisableMonoBehaviours();
		}

		// Stop the pathfinding, then the mover will at least try to move in their physics!
		NavMeshAgent agent = GetComponent<NavMeshAgent>();

		if (agent != null)
		{
			agent.Stop(true);
		}

		// Start the animation and the secondary coroutine finish
		if (animQueue != null)
		{
			animQueue.Play("die");
			if (sound)
			{
				sound.Play("die");
			}
			// The coroutine waits the death clip's length, or 0.1 seconds with no animation queue.
			StartCoroutine(CompleteExplode(animQueue.GetLength("die")));
		}
		else
		{
			// Ugly hack! Let other things finish (eg. HomingMissile deactivating itself :( )
			StartCoroutine(CompleteExplode(0.1f));
		}
	}

	public virtual void ModifyExplosionEffect(GameObject ob)
	{

	}
	
	/// <summary>
	/// Spawns the explosion (the shared splatter effect if none is set) and optional goop, waits
	/// 0.1 s, has the master drop loot, recycles unless noDestroy is set, then notifies. OnKill
	/// fires even when noDestroy is set.
	/// </summary>
	IEnumerator CompleteExplode(float wait)
	{
		// Wait until animation is over
		yield return new WaitForSeconds(wait);

		OnExplodeFinish();

		GameObject ob = RecycleManager.instance.InstantiateGameObject(explosion == null ? ObjectManager.instance.splatterEffects : explosion, transform.position, transform.rotation);

		ModifyExplosionEffect(ob);

		if (residualGoop)
		{
			GameObject obg = RecycleManager.instance.InstantiateGameObject(residualGoop, transform.position, transform.rotation);
			ModifyExplosionEffect(obg);
		}

		yield return new WaitForSeconds(0.1f);

		if (NetworkManager.isMaster)
		{
			if( ! noKillDeath )
			{
				// Same rounding as resources: 1.25 seeds gives one seed, a second 25% of the time,
				// plus any stored seeds.
				int intSeeds = Mathf.FloorToInt(seedsDropped);
				float fSeeds = seedsDropped - intSeeds;

				if ( fSeeds > 0 )
				{
					if (Random.value < fSeeds)
					{
						intSeeds ++;
					}
				}

				if (seeds != null)
				{
					intSeeds += seeds.seedStored;
				}

				if (intSeeds > 0)
				{
					ScatterSeeds(intSeeds);
				}

				int intResources = Mathf.FloorToInt(resourceAmount);
				float fResource = resourceAmount - intResources;

				if ( fResource > 0 )
				{
					if (Random.value < fResource)
					{
						intResources ++;
					}
				}

				if (intResources > 0)
				{
					ScatterResources(intResources);
				}

				// Waits one send interval (0.05 s at a send rate of 20) before recycling, so the
				// drop messages go out first.
				if(NetworkManager.connected)
					yield return new WaitForSeconds(1.0f / PhotonNetwork.sendRate);
			}
		}

		if ( ! noDestroy)
		{
			// Passes true for skipNetwork; other clients run Explode themselves through
			// RPCExplode.
			Consume(true);
		}

		// Sent to every component on this object; no error if none handles it.
		SendMessage("OnExploded", SendMessageOptions.DontRequireReceiver);

		GameEventManager.instance.OnKill(this);
	}

	void OnApplicationQuit()
	{
		quitting = true;
	}

	/// <summary>
	/// Leaves its leader's follower list and runs the subclass hook, except during application
	/// quit.
	/// </summary>
	void OnDestroy()
	{
		if (!quitting)
		{
			Unfollow();

			OnDestroyStats();
		}
	}

	public virtual void OnDestroyStats()
	{

	}

	public virtual void AlwaysGUIStuff()
	{
	}

	public virtual void GUIStuff()
	{
	}

	/// <summary>
	/// Draws the size circle at ground height under the object.
	/// </summary>
	void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.black;
		Vector3 v = transform.position;
		v.y = 0;
		Gizmos.DrawWireSphere(v, monsterSize);
	}

	/// <summary>
	/// On clients that are not the master, magenta marks the received position and cyan that
	/// position one second of velocity ahead.
	/// </summary>
	void OnDrawGizmos()
	{
		if (NetworkManager.connected && !NetworkManager.isMaster)
		{
			Gizmos.color = Color.magenta;
			Gizmos.DrawSphere(networkPosition, 0.5f);
			Gizmos.color = Color.cyan;
			Gizmos.DrawCube(networkPosition + networkVelocity, 0.5f * Vector3.one);
		}
	}

	/// <summary>
	/// Uses GUI calls, so it must run inside an OnGUI pass. timeSinceDamage is the time since the
	/// last damage or heal; while speaking it is at most 4 minus speakingTime.
	/// </summary>
	public void DrawHealthBar()
	{
		float timeSinceDamage = NetworkManager.time - lastDamageTime;
		float timeSinceHeal = NetworkManager.time - lastHealTime;
		
		if (timeSinceHeal < timeSinceDamage)
		{
			timeSinceDamage = timeSinceHeal;
		}

		if (speakingTime > 0)
		{
			timeSinceDamage = Mathf.Min(timeSinceDamage, 4 - speakingTime);
		}

		// fully healthy and not damaged
		if (speakingTime <= 0 && !showHealthBarAtFull && (health >= maxHealth || dead || (fadeHealthBar && timeSinceDamage > 4)))
		{
			lastHiddenTime = NetworkManager.time;
			transitionPoint = 0;
			bar2IconTransition = false;
			icon2BarTransition = false;
			return;
		}

		float timeScale = 1;
		float timeSinceHidden = NetworkManager.time - lastHiddenTime;

		// Alpha falls linearly from 1.5 to 4 seconds: at 2.75 s it is 0.5.
		if (fadeHealthBar && timeSinceDamage > 1.5f)
		{
			timeScale = (4 - timeSinceDamage) / 2.5f;
		}

		Vector3 targetPosition = healthBarAnchor ? healthBarAnchor.position : transform.position + new Vector3(0, 1, 0);

		if (lastHealthDrawTime == 0)
		{
			lastHealthDrawTime = NetworkManager.time;
		}

		healthDeltaTime = NetworkManager.time - lastHealthDrawTime;
		lastHealthDrawTime = NetworkManager.time;

		// 0 : 2; ... 8 : 16
		int height = Mathf.FloorToInt(XGUI.gscale * 4 * monsterSize);
		if (height < 3)
		{
			height = 3;
		}
		if (height > 16)
		{
			height = 16;
		}
		
		float screenScale = Mathf.Clamp(monsterSize, 0.5f, 2f);
		Rect r = Tools.WorldToGUIRect(targetPosition, XGUI.gscale * 64 * screenScale, XGUI.gscale * 64 * screenScale, AnchorPosition.Above);
		
		float s = ObjectManager.instance.healthBarScaleCurveX.Evaluate(timeSinceHidden);
		float sy = ObjectManager.instance.healthBarScaleCurveY.Evaluate(timeSinceHidden);

		float barScale = 0;
		float iconScale = 0;

		// off the screen?
		if (r.x > Screen.width - r.width || r.x < 0 || r.y < 0 || r.y > Screen.height - r.height)
		{
			r = Tools.WorldToGUIRectAnchored(targetPosition, XGUI.gscale * 64 * screenScale, XGUI.gscale * 64 * screenScale, AnchorPosition.Above);
			
			if (healthIcon)
			{
				// it is offscreen
				iconScale = 1;

				if (icon2BarTransition)
				{
					if (transitionPoint >= GameGUIManager.instance.icon2BarLength)
					{
						icon2BarTransition = false;
						bar2IconTransition = true;
						transitionPoint = 0;
					}
					else if (transitionPoint > 0)
					{
						transitionPoint -= healthDeltaTime;
					}
					else
					{
						icon2BarTransition = false;
						bar2IconTransition = true;
						transitionPoint = GameGUIManager.instance.bar2IconLength;
					}
				}
				else if (bar2IconTransition)
				{
					transitionPoint += healthDeltaTime;
				}
				else
				{
					bar2IconTransition = true;
					transitionPoint = GameGUIManager.instance.bar2IconLength;
				}
			}
		}
		else
		{
			// it is onscreen
			barScale = 1;

			if (bar2IconTransition)
			{
				if (transitionPoint >= GameGUIManager.instance.bar2IconLength)
				{
					icon2BarTransition = true;
					bar2IconTransition = false;
					transitionPoint = 0;
				}
				else if (transitionPoint > 0)
				{
					transitionPoint -= healthDeltaTime;
				}
				else
				{
					icon2BarTransition = true;
					bar2IconTransition = false;
					transitionPoint = GameGUIManager.instance.icon2BarLength;
				}
			}
			else if (icon2BarTransition)
			{
				transitionPoint += healthDeltaTime;
			}
			else
			{
				icon2BarTransition = true;
				transitionPoint = GameGUIManager.instance.bar2IconLength;
			}
		}

		// While a transition runs, its curves replace the plain 0 or 1 scales set above.
		if (icon2BarTransition)
		{
			barScale = GameGUIManager.instance.icon2BarBarScale.Evaluate(transitionPoint);
			iconScale = GameGUIManager.instance.icon2BarIconScale.Evaluate(transitionPoint);
		}
		else if (bar2IconTransition)
		{
			barScale = GameGUIManager.instance.bar2IconBarScale.Evaluate(transitionPoint);
			iconScale = GameGUIManager.instance.bar2IconIconScale.Evaluate(transitionPoint);
		}
		
		_DrawHealthIcon(r, iconScale, s);
		_DrawHealthBar(r, barScale, s, sy, height, timeScale);

		// Two speech icons fade over the last second of speakingTime; the left one is rotated 180
		// degrees to mirror the right. GUI.matrix is restored after each so the scaling does not
		// build up.
		if (speakingTime > 0)
		{
			// right and left hand side speak icons
			float timeScale2 = Mathf.Clamp01(speakingTime);
			float speakScale = ObjectManager.instance.speechIndicatorMovementCurve.Evaluate(-speakingTime);
			Matrix4x4 matrix = GUI.matrix;
			float speakScaleY = ObjectManager.instance.healthBarScaleCurveY.Evaluate((4 - speakingTime) / 2);

			Rect r2 = r;
			r2.width = 64 * XGUI.gscale;
			r2.height = 64 * XGUI.gscale;
			r2.y += r.height / 2 - r2.height / 2;
			r2.x += r.width + speakScale * r2.width * 0.2f;
			GUI.color = new Color(1, 1, 1, timeScale2);

			GUIUtility.ScaleAroundPivot(new Vector2(speakScaleY, speakScaleY), r2.center);

			GUI.DrawTexture(r2, ObjectManager.instance.turretSpeaking);
			GUI.matrix = matrix;

			r2.x = r.x - r2.width - speakScale * r2.width * 0.2f;

			GUIUtility.ScaleAroundPivot(new Vector2(speakScaleY, speakScaleY), r2.center);
			GUIUtility.RotateAroundPivot(180, r2.center);
			GUI.DrawTexture(r2, ObjectManager.instance.turretSpeaking);
			GUI.matrix = matrix;
			
		}
	}

	/// <summary>
	/// a is the fade alpha. The filled width is proportional to health: width 64 with health 30 of
	/// 120 fills 16.
	/// </summary>
	public virtual void _DrawHealthBar(Rect r, float barScale, float s, float sy, float height, float a)
	{
		if (barScale > 0 && s > 0 && sy > 0)
		{
			r.y += (r.height - height) / 2;
			r.height = height;
			
			Matrix4x4 matrix = GUI.matrix;
			GUIUtility.ScaleAroundPivot(new Vector2(s * barScale, sy * barScale), r.center);
			
			float w = r.width;
			
			float lh = health;
			if (lh > maxHealth) 
			{
				lh = maxHealth;
			}
			
			float ew = (w * lh) / maxHealth;

			r.width = ew;
			
			// bar colour
			Color c = isEnemy ? GameGUIManager.instance.enemyHealthBarColour : GameGUIManager.instance.friendlyHealthBarColour;
			
			float ta = a;
			
			// Below maxHealth / 2.2 the alpha pulses by (sin + 3) / 4, between half and full.
			if (lh < maxHealth / 2.2f)
			{
				// flash health bar
				ta = ta * (Mathf.Sin((NetworkManager.time - lastDamageTime) * 8) + 3) / 4;

			}
			
			c.a = ta;

			r.width = w;

			Rect r2 = r;
			
			// make it bigger and add black border!
			if (!isEnemy)
			{
				r2.width = w + 4;
				r2.x -= 2;
				r2.height += 4;
				r2.y -= 2;
			}

			// The bliss icon is scaled to 1.2 times the bar height and placed past its right edge.
			if (blissBoostedHealing)
			{
				// draw bliss icon to the right

				Rect r3 = XGUI.GScale(ObjectManager.instance.blissBoostRect);

				// calculate scale
				float scale = r2.height * 1.2f / r3.height;

				r3.height = r3.height * scale;
				r3.width = r3.width * scale;

				// position textxure around the right
				r3.x = r3.x * scale + r2.x + r2.width;
				r3.y = r3.y * scale + r2.y + r2.height / 2 - r3.height / 2;

				GUI.color = ObjectManager.instance.blissBoostedColour;
				GUI.DrawTexture(r3, ObjectManager.instance.blissBoosted);
			}

			GUI.color = new Color(0, 0, 0, a);
			GUI.DrawTexture(r2, ObjectManager.instance.healthBar);
			
			r.width = ew;

			GUI.color = c;
			GUI.DrawTexture(r, ObjectManager.instance.healthBar);

			float d = Mathf.Max(lastHealTime, lastDamageTime);

			if (NetworkManager.time - d < damageChunkDuration)
			{
				// draw the damage chunk bar
				// between 1.0 and 0.0
				float ca = 1.0f - (NetworkManager.time - d) / damageChunkDuration;

				if (isEnemy)
				{
					c = GameGUIManager.instance.enemyHealthBarDamageColour;

					if (damageChunkAmount < 0)
					{
						c = GameGUIManager.instance.enemyHealthBarHealColour;
					}
				}
				else
				{
					c = GameGUIManager.instance.friendlyHealthBarDamageColour;

					if (damageChunkAmount < 0)
					{
						c = GameGUIManager.instance.friendlyHealthBarHealColour;
					}
				}

				c.a = ca;

				GUI.color = c;
				
				// pos just in front of previous bar
				Rect r3 = r;

				// Damage extends right of the filled part: 12 of 120 on a width of 64 adds 6.4. A
				// heal makes the width negative, covering the just-restored part.
				r3.width = w * damageChunkAmount / maxHealth;
				r3.x += r.width;

				GUI.DrawTexture(r3, ObjectManager.instance.healthBar);

				GUI.color = Color.white;
			}
			
			GUI.matrix = matrix;
		}
	}


	/// <summary>
	/// The background is drawn in skin colour (the player's for Player). The missing share of
	/// health is then overlaid from the top of the icon in a colour for the health band: below 33%,
	/// below 66%, or above.
	/// </summary>
	public virtual void _DrawHealthIcon(Rect r, float iconScale, float s)
	{
		if (healthIcon && iconScale > 0 && s > 0)
		{
			Matrix4x4 matrix = GUI.matrix;
			
			float lh = health;
			
			float bad = maxHealth * 0.33f;
			float med = maxHealth * 0.66f;
			
			if (lh > maxHealth) 
			{
				lh = maxHealth;
			}
			
			Rect r2 = r;

			float damageScale = GameGUIManager.instance.healthIconDamageScale.Evaluate(NetworkManager.time - lastDamageTime);
			GUIUtility.ScaleAroundPivot(new Vector2(iconScale * s * damageScale, iconScale * s * damageScale), r2.center);
			
			Color c;

			Color skinColour = Color.white;

			if (this is Player)
			{
				skinColour = (this as Player).skinColour;
			}
			
			if (lh < med)
			{
				if (lh < bad)
				{
					c = GameGUIManager.instance.healthBadColour;
				}
				else
				{
					c = GameGUIManager.instance.healthMediumColour;
				}
			}
			else
			{
				c = GameGUIManager.instance.healthGoodColour;
			}

			GUI.color = skinColour;

			r2.height = r2.width * healthIcon.height / healthIcon.width;
			
			GUI.DrawTexture( r2, healthIconBackground );
			
			if (lh < maxHealth)
			{
				float ta = c.a;
				
				if (health < maxHealth / 2.2f)
				{
					// flash health bar
					ta = ta * (Mathf.Sin((NetworkManager.time - lastDamageTime) * 8) + 3) / 4;
				}
				
				c.a = ta;

				if ( ! Application.isPlaying)
				{
					lh = maxHealth;
				}

				GUI.color = c;
				// At 40 of 100, the overlay covers the top 60% of the rectangle, sampling texture
				// rows 0.4 to 1.0; outside play mode health counts as full, so no overlay is
				// drawn.
				r2.height *= (1 - lh / maxHealth);
				
				Rect r3 = new Rect(0.0f, lh / maxHealth, 1.0f, 1.0f - lh / maxHealth);
				
				GUI.DrawTextureWithTexCoords( r2, healthIcon, r3, true);
				
				float d = Mathf.Max(lastHealTime, lastDamageTime);
				
				if (NetworkManager.time - d < damageChunkDuration)
				{
					// draw the damage chunk bar
					// between 1.0 and 0.0
					float ca = 1.0f - (NetworkManager.time - d) / damageChunkDuration;
					
					if (isEnemy)
					{
						c = GameGUIManager.instance.enemyHealthBarDamageColour;
						
						if (damageChunkAmount < 0)
						{
							c = GameGUIManager.instance.enemyHealthBarHealColour;
						}
					}
					else
					{
						c = GameGUIManager.instance.friendlyHealthBarDamageColour;
						
						if (damageChunkAmount < 0)
						{
							c = GameGUIManager.instance.friendlyHealthBarHealColour;
						}
					}
					
					c.a = ca;
					
					GUI.color = c;
					
					// pos just in front of previous bar
					Rect r4 = r;
					
					// The chunk strip is stacked against the overlay edge: damage sits just inside
					// it, and a heal is flipped to lie just below it.
					r4.height = (damageChunkAmount / maxHealth) * r4.height;

					if (damageChunkAmount < 0)
					{
						r4.height = -r4.height;
						r4.y += r2.height;
						r3 = new Rect(0.0f, lh / maxHealth - damageChunkAmount / maxHealth, 1.0f, damageChunkAmount / maxHealth);					
					}
					else
					{
						r4.y += r2.height - r4.height;
						r3 = new Rect(0.0f, lh / maxHealth, 1.0f, damageChunkAmount / maxHealth);
					}
					
					GUI.DrawTextureWithTexCoords( r4, healthIcon, r3, true);
					
					GUI.color = Color.white;
				}
			}
			
			GUI.matrix = matrix;
		}
	}

	/// <summary>
	/// Adds this object to the target's list and remembers the target; any previous target's list
	/// is not changed.
	/// </summary>
	public void Follow(Stats s)
	{
		s.AddFollower(this);
		following = s;
	}

	/// <summary>
	/// Removes this object from its leader's list; following still refers to that leader
	/// afterwards.
	/// </summary>
	public void Unfollow()
	{
		if (following)
		{
			following.RemoveFollower(this);
		}
	}

	public virtual void AddFollower(Stats follower)
	{
		followers.Add(follower);
	}

	public virtual void RemoveFollower(Stats follower)
	{
		followers.Remove(follower);
	}

	// Hack function where we disable all the unknown-and-unchecked-for component monobehaviours (which are likely to be contain turret/monster/boss-related functionality)
	void DisableMonoBehaviours()
	{
		// Keeps this component and the animation queue running so the death animation and
		// coroutine finish; each disabled behaviour is recorded for revive.
		MonoBehaviour[] behaviours = GetComponents<MonoBehaviour>();

		foreach (MonoBehaviour m in behaviours)
		{
			if (m != this && m != animQueue )
			{
				m.enabled = false;
				disabledBehaviours.Add(m);
			}
		}
	}

	public void Consume()
	{
		Consume(false);
	}
	
	/// <summary>
	/// Hands the object to the recycle pool, which then calls OnRecycling.
	/// </summary>
	public void Consume(bool skipNetwork)
	{
		RecycleManager.instance.Recycle(gameObject, skipNetwork);
	}

	/// <summary>
	/// Sets health directly: no clamp, no effects and no network message.
	/// </summary>
	public void SetHealth(float f)
	{
		_health = f;
	}

	/// <summary>
	/// Restores a pooled object: re-enables the recorded behaviours, resets particles and effects,
	/// restores the layer, clears dead and sets the starting health. Startup and the AI hook run
	/// last so they see that fresh state.
	/// </summary>
	public void OnReviveRecycled()
	{
		gameObject.SetActive(true);

		foreach( MonoBehaviour s in disabledBehaviours)
		{
			if (s)
			{
				s.enabled = true;
			}
		}

		ResetDamageParticles();

		for (int i = 0; i < effects.Length; i++)
		{
			if (effects[i])
			{
				effects[i] = false;
				effectTimes[i] = 0;
			}
		}

		// give back original layer
		gameObject.layer = originalLayer;

		// make us alive!
		dead = false;
		noKillDeath = false;
		_health = maxHealth * startingHealthPercentage / 100;

		UpdateHealthMaterial();

		Startup();

		AIOnReviveRecycled();
	}

	/// <summary>
	/// Prepares for pooling: a new life gets a fresh last chance, particles and sound stop, the
	/// follower link is dropped and any highlight is cleared.
	/// </summary>
	public void OnRecycling()
	{
		usedLastChance = false;
		ResetDamageParticles();

		if (sound)
		{
			sound.Stop();
		}

		Unfollow();

		ClearHighlightLockable();

		AIOnRecycling();
	}

	public virtual void AIOnReviveRecycled()
	{

	}
	
	public virtual void AIOnRecycling()
	{

	}

	/// <summary>
	/// Returns -1 when the collider is not one of this object's children; GetCollider turns the
	/// index back into the collider.
	/// </summary>
	public int GetColliderIndex(Collider c)
	{
		for (int i = 0; i < colliders.Length; i++)
		{
			if (colliders[i] == c)
			{
				return i;
			}
		}

		return -1;
	}


	/// <summary>
	/// Gives null for -1 or an index past the end.
	/// </summary>
	public Collider GetCollider(int index)
	{
		if (index == -1)
		{
			return null;
		}

		if (index >= colliders.Length)
		{
			return null;
		}

		return colliders[index];
	}
}

/*
 * Base for pooled projectiles. The firing weapon fills in damage, owner, target and bliss, and
 * master-side area damage is applied from these values. Reset revives a pooled instance and
 * Recycle deactivates it and hands it back to RecycleManager. Hit is a virtual hook with an empty
 * body here.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Projectile : MonoBehaviour {

	public SoundController				sound;
	public AudioSource 					loopSound;

	public	bool		boostedByPositiveBliss	= false;
	public	int			bliss					= 0;
	/// <summary>
	/// Set in Awake and Reset; it offsets the phase of the bliss indicator's pulse.
	/// </summary>
	private float		birthTime;

    [HideInInspector]
    public string   prefabName              = string.Empty;

    internal float  damage                  = 10; // How much damage a bullet deals by default.
    internal Transform sourcePoint;
    internal Transform owner;
    
    internal float  boostMultiplier         = 1;

    public LayerMask affect;
    public LayerMask ignore;
    public Damageable.DamageType damageType;
	
    internal Vector3 targetPosition;
    internal Collider targetCollider;

    public float statsEffectDuration;
    public Damageable.StatsEffect statsEffectType;

    internal Weapon weapon;


    void Awake() {
        birthTime               = NetworkManager.time;
        sound                   = GetComponent<SoundController>();
    }

    internal void ShowBlissIndicator() {
        if (bliss != 0) // No bliss indicator if no bliss is set.
        {
            // && binds tighter than ||, so the indicator shows only when the sign of bliss matches
            // the boosted side.
            if (boostedByPositiveBliss && bliss > 0 || !boostedByPositiveBliss && bliss < 0) // Only show for weapons with bliss on specified side.
            {
                // Show a pulsing positive or negative bliss indicator depending on the bliss value.
                IndicatorManager.instance.ShowBlissIndicator(3 * bliss * (1 + 0.5f * Mathf.Sin((NetworkManager.time + birthTime) * bliss * 5.0f)), transform, bliss > 0 ? Color.green : Color.red);
            }
        }
    }

    public void AreaDamage(float radius) {

        // Only the master applies damage; on other clients the call does nothing.
        if (!NetworkManager.isMaster) return;

        Collider[] hitColliders = Physics.OverlapSphere(transform.position, radius, (int)affect);

        IDictionary<Damageable, DamageEffect> affectLater = new Dictionary<Damageable, DamageEffect>();

        for (int i = 0; i < hitColliders.Length; i++) {

            Collider c = hitColliders[i];
            float relativeDamage = damage;
            float relativeStatsEffectDuration = statsEffectDuration;

            // If the collider is farther than half the radius from the center, do half damage.
            if ((c.transform.position - transform.position).magnitude > radius/2) {
                relativeDamage /= 2;
                relativeStatsEffectDuration /= 2;
            }
            
            if (relativeDamage > 0 || relativeStatsEffectDuration > 0) {
                Rigidbody rb = c.attachedRigidbody;

                if (rb != null) {
                    int objMask = 1 << rb.gameObject.layer;

                    // The overlap filters by the collider's layer; this checks the rigidbody's own
                    // layer against affect as well.
                    if ((objMask & affect.value) != 0) // Opposite layers 
                    {
                        Damageable dam = rb.GetComponent<Damageable>();

                        // Any matching rigidbody updates the weapon's lastHitTime, even without a
                        // Damageable.
                        if (weapon) weapon.lastHitTime = NetworkManager.time;

                        if (dam != null) {
                            
                            // Keeps one entry per Damageable. The whole entry is replaced if
                            // either damage or duration is higher, e.g. 10/1 then 5/2 becomes 5/2.
                            if (!affectLater.ContainsKey(dam) || affectLater[dam].damage < relativeDamage || affectLater[dam].duration < relativeStatsEffectDuration) {
                                DamageEffect dentry = new DamageEffect();
                                dentry.damage = relativeDamage;
                                dentry.duration = relativeStatsEffectDuration;
                                dentry.collider = c;
                                affectLater[dam] = dentry;
                            }
                            
                        }
                    }
                }
            }
        }

        // Effects are applied only after the scan, with the stats effect before the damage.
        foreach (Damageable damageable in affectLater.Keys) {
            DamageEffect eff = affectLater[damageable];
            
            if (eff.duration > 0) damageable.ApplyStatsEffect(statsEffectType, owner, eff.duration);
         
            // The hit point is the nearest spot on the collider's bounds to the projectile's
            // centre.
            if (eff.damage > 0)  damageable.Damage(owner, eff.damage, eff.collider.ClosestPointOnBounds(transform.position), damageType, eff.collider);    
        }

	}

    /// <summary>
    /// Revives a pooled instance: restarts its sound, resets birthTime, activates it and notifies
    /// child components.
    /// </summary>
    public virtual void Reset() {

        if (sound) sound.OnEnable();
        birthTime               = NetworkManager.time;
        gameObject.SetActive(true);

        BroadcastMessage("OnReviveRecycled", SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>
    /// Sound is stopped before deactivation, and the object is then handed to RecycleManager for
    /// reuse.
    /// </summary>
    public virtual void Recycle() {
         
        if (sound) {
            sound.source.Stop();
            sound.OnDisable();
        }
        gameObject.SetActive(false);
        RecycleManager.instance.Recycle(this);
    }

    public virtual void Hit(Vector3 point, Transform t) {
    }

    /// <summary>
    /// One pending damage and effect entry per target, as chosen by AreaDamage.
    /// </summary>
    public class DamageEffect {
        public float damage;
        public float duration;
        public Collider collider;
    }

}

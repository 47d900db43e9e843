/*
 * Applies heat damage to bodies standing in this trigger, paced by network time. It tracks
 * colliders on the `affect` layers while they are inside. Once the tick interval has passed and at
 * least one collider remains, it damages each Damageable found on their rigidbodies once and
 * spawns an effect at the collider's centre.
 */
using UnityEngine;
using System.Collections.Generic;

public class DeadlyGroundTrigger : MonoBehaviour
{

    public float lavaTickTime = 1.0f;
    private float lastLavaTick = 0.0f;
    public float lavaDamage = 5.0f;

    public GameObject damageEffect;

    private List<Collider> inTheLava = new List<Collider>();
    public LayerMask affect;

    public void OnTriggerEnter(Collider col)
    {
        // Tests the collider's layer bit against the mask. For example, layer 8 gives 256, which
        // passes only if bit 8 is set in `affect`.
        if (((1 << col.gameObject.layer) & affect) != 0)
        {
            inTheLava.Add(col);
        }
    }

    public void OnTriggerExit(Collider col)
    {
        // Runs for any layer; removing a collider that was never added does nothing.
        inTheLava.Remove(col);
    }

    void Update()
    {
        // Example: with a tick of 1 and a last tick of 0, network time 1.2 triggers damage and
        // sets the last tick to 1.2.
        if ((NetworkManager.time - lastLavaTick) > lavaTickTime && inTheLava.Count > 0)
        {
            inTheLava.Remove(null);
            HashSet<Damageable> damagedAlready = new HashSet<Damageable>();
            for (int i = 0; i < inTheLava.Count; i++)
            {
                Collider c = inTheLava[i];
                if (!c || !c.enabled)
                {
                    inTheLava.Remove(c);
                    // Steps the index back after removal so the element that shifted into this
                    // slot is not skipped.
                    i--;
                    continue;
                }
                if (c)
                {
                    Rigidbody r = c.rigidbody;
                    if (!r)
                    {
                        r = c.attachedRigidbody;
                    }
                    if (r)
                    {
                        Damageable damageable = r.GetComponent<Damageable>();
                        // Several colliders can share one rigidbody; the set limits each
                        // Damageable to one hit per tick.
                        if (damageable && !damagedAlready.Contains(damageable))
                        {
                            damagedAlready.Add(damageable);
                            damageable.Damage(null, lavaDamage, Damageable.DamageType.HEAT);
                            RecycleManager.instance.InstantiateGameObject(damageEffect, c.bounds.center, Quaternion.identity);
                        }
                    }
                }
            }                        
            lastLavaTick = NetworkManager.time;
        }
    }
}

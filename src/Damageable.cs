/*
 * Damage can be called with just an attacker, amount and type; that overload forwards to the full
 * one with the object's own position and no collider. The full overload and ApplyStatsEffect do
 * nothing here unless a subclass overrides them. Boost values are read from BlissManager at
 * boostPosition.
 */
using UnityEngine;

public class Damageable : Item
{

    public enum DamageType
    {
        PHYSICAL,
        ELECTRICAL,
        HEAT,
        NONE
    }

    public enum StatsEffect
    {
        SLOW
    }

    public bool negativeBoost;

    /// <summary>
    /// Length 1, one slot per StatsEffect member.
    /// </summary>
    internal bool[] effects = new bool[1];
    internal float[] effectTimes = new float[1]; 

    public void Damage(Transform attacker, float amount, Damageable.DamageType type)
    {
        Damage(attacker, amount, transform.position, type, null);
    }

    public virtual void Damage(Transform attacker, float amount, Vector3 location, Damageable.DamageType type, Collider colliderHit)
    {
        return;
    }

    public virtual void ApplyStatsEffect(StatsEffect effect, Transform attacker, float time)
    {

    }

    public virtual Vector3 boostPosition
    {
        get
        {
            return transform.position;
        }
    }

    public float boostMultiplier
    {
        get
        {
            // Without a BlissManager instance, both boost getters return 0.
            if (!BlissManager.instance)
            {
                return 0;
            }

            return BlissManager.instance.GetBoostMultiplier(boostPosition, negativeBoost);            
        }
    }

    public int boostAmount
    {
        get
        {
            if (!BlissManager.instance)
            {
                return 0;
            }

            return BlissManager.instance.GetBoost(boostPosition);
        }
    }
}

/*
 * Runs a melee weapon whose damage comes from trigger colliders that are enabled only during a
 * timed lethal window. Startup disables every trigger, marks it as a trigger and links its
 * WeaponTrigger back to this weapon. DoAttack plays the attack and waits delayBeforeLethal. It
 * then either steps through multiStageAttacks, each with its own triggers, damage and timings, or
 * opens the single weaponTriggers set until the animation ends. Hits arrive through
 * WeaponTriggerHit, which applies damage on the master only and once per target per window using
 * the shared hitTargets set. StopAttack and OnDestroy close whatever triggers are open and stop
 * the coroutine.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class MeleeAttack : Weapon
{
    public Collider[] weaponTriggers;
    public GameObject slamEffect;
    public Transform slamLocation;
    internal AI ai;
    public bool attackWhileMoving = false;
    public float slamEffectTime;
    public MeleeAttackStage[] multiStageAttacks;
    /// <summary>
    /// Index of the stage whose triggers may be open; StopAttack and OnDestroy disable only that
    /// stage.
    /// </summary>
    private int currentMultiStage = 0;

    public GameObject meleeDamageHitEffect;
    /// <summary>
    /// Transforms already damaged in the current lethal window, reset at the start of each attack
    /// and after each stage.
    /// </summary>
    private HashSet<Transform> hitTargets;
    internal bool interruptAttackChain = false;

    /// <summary>
    /// Seconds from the start of the attack until the triggers open, divided by the speed modifier.
    /// </summary>
    public float delayBeforeLethal = 0.5f;

    public override void Startup()
    {
        base.Startup();
        // Null arrays become empty so that the loops below and in StopAttack can run without
        // checks.
        if (weaponTriggers == null)
        {
            weaponTriggers = new Collider[0];
        }
        for (int i = 0; i < weaponTriggers.Length; i++)
        {
            // A missing trigger is reported and skipped, so the remaining triggers still get
            // configured.
            if(!weaponTriggers[i])
            {
                Debug.LogError(name + " weapon trigger: " + i + " is missing");
                continue;
            }
            weaponTriggers[i].enabled = false;
            weaponTriggers[i].isTrigger = true;
            weaponTriggers[i].GetComponent<WeaponTrigger>().weapon = this;
        }
        if (multiStageAttacks == null)
        {
            multiStageAttacks = new MeleeAttackStage[0];
        }
        for (int i = 0; i < multiStageAttacks.Length; i++)
        {
            for (int j = 0; j < multiStageAttacks[i].weaponTriggers.Length; j++)
            {
                multiStageAttacks[i].weaponTriggers[j].enabled = false;
                multiStageAttacks[i].weaponTriggers[j].isTrigger = true;
                multiStageAttacks[i].weaponTriggers[j].GetComponent<WeaponTrigger>().weapon = this;
            }
        }
        hitTargets = new HashSet<Transform>();

        ai = GetComponent<AI>();
    }

    public override float GetAttackAnimationLockTime()
    {
        return animQueue.GetLength("attack");
    }

    public override void StopAttack()
    {
        base.StopAttack();
        sound.Stop();
        animQueue.Stop("attack");
        isAttacking = false;
        // Cancels a pending PlaySlam so that a stopped attack shows no slam effect.
        CancelInvoke();	//the slam of a stopped attack
        // Only one stage's triggers are enabled at a time, so only the current stage is closed.
        if (multiStageAttacks.Length > 0)
        {

            for (int i = 0; i < multiStageAttacks[currentMultiStage].weaponTriggers.Length; i++)
            {
                multiStageAttacks[currentMultiStage].weaponTriggers[i].enabled = false;
            }
        }
        else
        {

            for (int i = 0; i < weaponTriggers.Length; i++)
            {
                if (weaponTriggers[i])
                {
                    weaponTriggers[i].enabled = false;
                }
            }
        }
        // Unity's overloaded bool is false once the object is destroyed, which guards
        // StopAllCoroutines.
        if (this)
        {
            StopAllCoroutines();
        }
    }

    public override void WeaponTriggerHit(Transform t, Vector3 location, Collider c)
    {
        if (!NetworkManager.isMaster)
        {
            return;
        }
        if (stats && stats.dead)
        {
            return;
        }
        // The hit counts only while a lethal window is open and the target's layer is in the
        // affect mask.
        if (isAttacking && ((1 << t.gameObject.layer & affect) != 0))
        {

            if (hitTargets.Contains(t))
            {
                return;
            }
            hitTargets.Add(t);

            // A turret base and its turret count as one target, so striking both colliders in one
            // swing deals damage only once, in either order.
            TurretBase tb = t.GetComponent<TurretBase>();
            if (tb != null && tb.turret)
            {
                if (hitTargets.Contains(tb.turret.transform))
                {
                    return;
                }
                hitTargets.Add(tb.turret.transform);
            }

            Damageable d = t.GetComponent<Damageable>();
            if (d != null)
            {
                lastHitTime = NetworkManager.time;
                if (meleeDamageHitEffect)
                {
                    RecycleManager.instance.InstantiateGameObject(meleeDamageHitEffect, location, Quaternion.identity);
                }
                if (statsEffectDuration > 0)
                {
                    d.ApplyStatsEffect(statsEffectType, (ownerTransform) ? ownerTransform : transform, statsEffectDuration);
                }

                // Scaled by the target's boostMultiplier, floored, with a minimum of 1: hitDamage
                // 3 × 0.2 = 0.6 becomes 1. Zero damage still applies the hit effect and the stats
                // effect.
                int attackDamage = hitDamage;
                if (!attackSpeedBoosted && attackDamage > 0)
                {
                    attackDamage = Mathf.FloorToInt(attackDamage * d.boostMultiplier);
                    if (attackDamage < 1)
                    {
                        attackDamage = 1;
                    }
                }
                if (attackDamage > 0)
                {
                    d.Damage((ownerTransform) ? ownerTransform : transform, attackDamage, location, damageType, c);
                }
            }
        }
    }

    public void PlaySlam()
    {
        RecycleManager.instance.InstantiateGameObject(slamEffect, slamLocation.position, slamLocation.rotation);
    }

    public override IEnumerator NetworkDoAttack(Vector3 pos, PhotonViewID viewID, int index, bool manual)
    {
        // Resolves the target collider from a Photon view and collider index; a missing view or
        // Stats leaves it null, and the attack still runs.
        PhotonView view = PhotonView.Find(viewID.ID);
        Collider c = null;
        if (view)
        {
            Stats s = view.GetComponent<Stats>();
            if (s)
            {
                c = s.GetCollider(index);
            }
        }
        yield return StartCoroutine(DoAttack(pos, c, manual));
    }

    public override IEnumerator DoAttack(Vector3 pos, Collider c, bool manual)
    {
        hitTargets = new HashSet<Transform>();
        float speedmod = GetSpeedModifier();
        sound.Play("attack", speedmod);
        animQueue.Play("attack", speedmod, true);
        if (slamEffect && slamLocation)
        {
            // Scheduled with Invoke so that StopAttack's CancelInvoke can drop it.
            Invoke("PlaySlam", slamEffectTime / speedmod);
        }

        bool haveTarget = false;
        Rigidbody r = null;
        Stats targetStats = null;
        // A target only counts when its rigidbody carries Stats, and only then can the AI abort
        // the remaining stages.
        if (c)
        {
            r = c.rigidbody;
            if (!r)
            {
                r = c.attachedRigidbody;
            }
            if (r)
            {
                targetStats = r.GetComponent<Stats>();
                if (targetStats)
                {
                    haveTarget = true;
                }
            }
        }

        interruptAttackChain = false;
        yield return new WaitForSeconds(delayBeforeLethal / speedmod);
        if (multiStageAttacks != null && multiStageAttacks.Length > 0)
        {
            for (int stage = 0; stage < multiStageAttacks.Length; stage++)
            {

                currentMultiStage = stage;

                for (int i = 0; i < multiStageAttacks[stage].weaponTriggers.Length; i++)
                {
                    multiStageAttacks[stage].weaponTriggers[i].enabled = true;
                    // Overwrites hitDamage with the stage's damage, and the value stays after the
                    // attack ends.
                    hitDamage = multiStageAttacks[stage].damage;
                }

                isAttacking = true;
                float animTime = multiStageAttacks[stage].stageActiveTime / speedmod;
                yield return new WaitForSeconds(animTime);
                for (int i = 0; i < multiStageAttacks[stage].weaponTriggers.Length; i++)
                {
                    multiStageAttacks[stage].weaponTriggers[i].enabled = false;
                }
                isAttacking = false;
                hitTargets = new HashSet<Transform>();
                if (haveTarget && ai)
                {
                    // Unity's == null is true for a destroyed target, so an AI attacker abandons
                    // the remaining stages once the target is gone or dead.
                    if (targetStats == null || targetStats.dead)
                    {
                        ai.Think(0.1f);
                        StopAttack();
                        yield break;
                    }
                }
                animTime = multiStageAttacks[stage].stageWaitTime / speedmod;
                yield return new WaitForSeconds(animTime);
            }
        }
        else
        {

            for (int i = 0; i < weaponTriggers.Length; i++)
            {
                if (weaponTriggers[i])
                {
                    weaponTriggers[i].enabled = true;
                }
            }
            isAttacking = true;
            float animTime = animQueue.GetLength("attack") / speedmod;
            // The window closes when the clip ends: a 1.2 s clip with a 0.5 s delay stays open 0.7
            // s, and at speedmod 0.5 it stays open 2.4 − 1.0 = 1.4 s.
            yield return new WaitForSeconds(animTime - delayBeforeLethal / speedmod);
            isAttacking = false;

            for (int i = 0; i < weaponTriggers.Length; i++)
            {
                if (weaponTriggers[i])
                {
                    weaponTriggers[i].enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Same cleanup as StopAttack, but null-checks the stage triggers and skips the sound and
    /// animation calls.
    /// </summary>
    private void OnDestroy()
    {

        StopAllCoroutines();
        if (multiStageAttacks != null && multiStageAttacks.Length > 0)
        {

            for (int i = 0; i < multiStageAttacks[currentMultiStage].weaponTriggers.Length; i++)
            {
                if (multiStageAttacks[currentMultiStage].weaponTriggers[i])
                {
                    multiStageAttacks[currentMultiStage].weaponTriggers[i].enabled = false;
                }
            }
        }
        else
        {

            for (int i = 0; i < weaponTriggers.Length; i++)
            {
                if (weaponTriggers[i])
                {
                    weaponTriggers[i].enabled = false;
                }
            }
        }
        isAttacking = false;
    }

    [System.Serializable]
    public class MeleeAttackStage
    {
        public string name;
        public Collider[] weaponTriggers;
        public float stageActiveTime;
        public int damage;
        public float stageWaitTime;
    }

    /// <summary>
    /// Trigger spheres are drawn only while a window is open; the attack range is always drawn.
    /// </summary>
    private void OnDrawGizmosSelected()
    {

        if (isAttacking)
        {
            Gizmos.color = Color.red;
            for (int i = 0; i < weaponTriggers.Length; i++)
            {
                Gizmos.DrawWireSphere(weaponTriggers[i].transform.position, weaponTriggers[i].bounds.size.y / 2f);
            }
        }

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, attackRange);
    }
}

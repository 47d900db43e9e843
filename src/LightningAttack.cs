/*
 * Runs a charged lightning weapon that gathers nearby amplifiers, fires chain-lightning
 * projectiles and copies each shot to the other clients. DoAttack and DoMultiAttack play the
 * wind-up and take the list from GetAmplifiers. They start each amplifier's effect and add its
 * damage bonus, then fire shotsPerAttack shots through FireProjectile. After lingerTime they end
 * the amplifier effects. Update derives glowScale from the attack cooldown, or, while the attack
 * coroutines freeze it, from the amplifier count. LateUpdate turns that value into the charging
 * and charged particle objects. FireProjectile spawns a pooled projectile, sets up its ChainBomb
 * and sends RPCFireProjectile so remote clients spawn the same projectile under the same view ID.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LightningAttack : Weapon
{
    public GameObject hitEffect;
    public Projectile projectilePrefab;
    public float windUpTime = 0.5f;
    public float lingerTime = 0.5f;
    public bool canBeAmplified = false;
    public GameObject chargingSystem;
    public GameObject chargedSystem;
    public Transform[] sourcePoints;
    /// <summary>
    /// Runs from 0 to 1 while the cooldown refills; while frozen it can rise above 1, up to the
    /// amplifier count.
    /// </summary>
    private float glowScale = 1f;
    private float targetGlowScale = 1f;
    private float startGlowScale = 1f;
    public LayerMask amplifierMask;
    /// <summary>
    /// Set by FireProjectile; while true, a non-forced CanAttack refuses and DoAttack first ends
    /// the previous chain.
    /// </summary>
    internal bool zapping = false;
    private bool freezeGlowScale = false;
    private float glowChangeTime;
    /// <summary>
    /// The most recently fired ChainBomb, ended by the next DoAttack while zapping is true.
    /// </summary>
    private ChainBomb lastZap;

    public override void Wakeup()
    {
        base.Wakeup();
        if (chargingSystem)
        {
            chargingSystem.SetActive(false);
        }
        if (chargedSystem)
        {
            chargedSystem.SetActive(false);
        }
    }

    /// <summary>
    /// Returns an empty list when canBeAmplified is false; otherwise it merges, without duplicates,
    /// the amplifier chains reported by every in-range amplifier within 10 units.
    /// </summary>
    private List<Amplifier> GetAmplifiers()
    {
        var targets = new List<Amplifier>();
        if (canBeAmplified)
        {
            Collider[] hits = Physics.OverlapSphere(transform.position, 10f, amplifierMask);
            HashSet<Amplifier> amps = new HashSet<Amplifier>();
            // Several colliders can share one rigidbody, so each body is inspected only once.
            HashSet<Rigidbody> checkedBodies = new HashSet<Rigidbody>();
            foreach (Collider c in hits)
            {
                Rigidbody body = c.attachedRigidbody;
                if (!body)
                {
                    body = c.rigidbody;
                }
                if (body && !checkedBodies.Contains(body))
                {
                    checkedBodies.Add(body);
                    Player player = body.GetComponent<Player>();
                    Amplifier amp;
                    // A player counts through the Amplifier on its current turret, and a player
                    // with no turret contributes nothing.
                    if (player)
                    {
                        amp = (player.currentTurret) ? player.currentTurret.GetComponent<Amplifier>() : null;
                    }
                    else
                    {
                        amp = body.GetComponent<Amplifier>();
                    }
                    // This weapon's own Amplifier component must not amplify itself.
                    if (amp && amp.transform == transform)
                    {
                        continue;
                    }
                    if (amp)
                    {
                        // The amplifier's own amplifyRange must exceed its distance to this
                        // weapon, even inside the 10-unit search sphere.
                        if (amp.amplifyRange > (amp.transform.position - transform.position).magnitude)
                        {
                            List<Amplifier> amplifyingAmplifiers = amp.GetAmplifier((endOfBarrel) ? endOfBarrel : transform);
                            for (int n = 0; n < amplifyingAmplifiers.Count; n++)
                            {
                                amps.Add(amplifyingAmplifiers[n]);
                            }
                        }
                    }

                }
            }
            targets = new List<Amplifier>(amps);
        }
        return targets;
    }

    public override bool CanAttack(bool force)
    {
        if (force)
        {
            //border around the real value to make sure it doesnt expire
            float attackDuration = attackDelay / GetSpeedModifier();
            // Example: attackDelay 2 with a speed modifier of 1 gives a duration of 2, so a forced
            // attack is accepted once less than 1.6 s of cooldown remains.
            return TimeToNextAttack() < attackDuration * 0.8f;
        }
        return (!zapping && TimeToNextAttack() <= 0);
    }

    public void Update()
    {
        if (!freezeGlowScale)
        {
            // The fraction of the cooldown that has elapsed, capped at 1; with attackDelay 2 and
            // 0.5 s left this gives 0.75.
            glowScale = Mathf.Min((attackDelay - TimeToNextAttack()) / attackDelay, 1f);
        }
        else
        {
            // Mathf.Lerp clamps its factor, so the glow reaches the amplifier count one second
            // after glowChangeTime; with 3 amplifiers, 0.5 s in, it is 2.
            glowScale = Mathf.Lerp(startGlowScale, targetGlowScale, NetworkManager.time - glowChangeTime);
        }


    }

    public void LateUpdate()
    {
        if (chargedSystem && chargingSystem)
        {
            // Below 0.1 neither object shows, from 0.1 up to 1 the charging object shows, and at 1
            // or more only the charged object shows.
            if (glowScale < 1f)
            {
                chargedSystem.SetActive(false);
                if (glowScale < 0.1f)
                {
                    chargingSystem.SetActive(false);
                }
                else
                {
                    chargingSystem.SetActive(true);
                }
            }
            else
            {
                chargingSystem.SetActive(false);
                chargedSystem.SetActive(true);
            }
        }
    }

    public override IEnumerator DoAttack(Vector3 pos, Collider c, bool manual)
    {
        int damageBonus = 0;
        if (zapping && lastZap)
        {
            lastZap.EndChain();
        }


        List<Amplifier> amplifiers = new List<Amplifier>();

        // A slowed weapon runs at half speed: animations play at 0.5 and the wind-up doubles, for
        // example 0.5 s becomes 1 s.
        float speedmod = (stats) ? ((stats.HasEffect(Damageable.StatsEffect.SLOW))? 0.5f : 1f) : 1f;

        if (animQueue)
        {
            animQueue.Play("startfire", speedmod);
        }
        if (sound)
        {
            sound.Stop();
            sound.Play("startfire");
        }
        amplifiers = GetAmplifiers();
        float windUpTime = this.windUpTime / speedmod;
        // Freezes the cooldown-driven glow so that it ramps toward the amplifier count during the
        // attack.
        if (amplifiers.Count > 0)
        {
            startGlowScale = 1f;
            targetGlowScale = amplifiers.Count;
            glowChangeTime = NetworkManager.time;
            freezeGlowScale = true;
        }
        // Walks the list from the end; each live amplifier adds its amplifyDamage, starts its
        // effect and costs 0.05 s, while null entries are skipped without waiting.
        for (int i = amplifiers.Count - 1; i >= 0; i--)
        {
            if (amplifiers[i])
            {
                damageBonus += amplifiers[i].amplifyDamage;
                amplifiers[i].StartEffect(fastFireModifier);
                windUpTime -= 0.05f;

                yield return new WaitForSeconds(0.05f);
            }
        }

        if (animQueue)
        {
            animQueue.Play("fire", speedmod);
        }
        if (sound)
        {
            sound.Play("fire");
        }

        // Stored as an absolute time; the Invoke below turns it back into a delay of
        // reloadSoundDelay / speedmod.
        float reloadTime = NetworkManager.time + (reloadSoundDelay) / speedmod;
        // Integer division splits the bonus across shots and drops the remainder: a bonus of 10
        // over 3 shots gives 3 each.
        damageBonus /= shotsPerAttack;
        for (int i = 0; i < shotsPerAttack; i++)
        {

            Transform sourcePoint = endOfBarrel;
            int sourceID = -1;
            // Shots cycle through the source points by index, so 2 points and 3 shots use 0, 1, 0;
            // with no points, endOfBarrel is used and the ID -1 tells remote clients to do the
            // same.
            if (sourcePoints.Length > 0)
            {
                sourceID = i % sourcePoints.Length;
                sourcePoint = sourcePoints[sourceID];
            }
            // A manual attack passes no collider, so it aims at pos itself instead of at a
            // collider's bounds center.
            FireProjectile(pos, (manual) ? null : c, sourcePoint, damageBonus, 1 + amplifiers.Count,sourceID);
        }

        // Hands glowScale back to the cooldown calculation in Update.
        freezeGlowScale = false;
        if (sound)
        {
            Invoke("ReloadSound", reloadTime - NetworkManager.time);
        }
        yield return new WaitForSeconds(lingerTime);

        for (int i = amplifiers.Count - 1; i >= 0; i--)
        {
            if (amplifiers[i])
            {
                amplifiers[i].EndEffect();
            }
        }
        yield break;
    }

    public override IEnumerator DoMultiAttack(Vector3[] positions, Collider[] colliders)
    {
        int damageBonus = 0;
        List<Amplifier> amplifiers = new List<Amplifier>();

        // Same flow as DoAttack, but each amplifier costs 0.2 s and any unspent wind-up is waited
        // out before firing.
        float speedmod = (stats.HasEffect(Damageable.StatsEffect.SLOW)) ? 0.5f : 1f;

        if (animQueue)
        {
            animQueue.Play("startfire", speedmod);
        }
        if (sound)
        {
            sound.Play("startfire");
        }
        amplifiers = GetAmplifiers();
        float windUpTime = this.windUpTime / speedmod;
        for (int i = amplifiers.Count - 1; i >= 0; i--)
        {
            if (amplifiers[i])
            {
                damageBonus += amplifiers[i].amplifyDamage;
                amplifiers[i].StartEffect(fastFireModifier);
                windUpTime -= 0.2f;

                yield return new WaitForSeconds(0.2f);
            }
        }

        // Example: a 0.5 s wind-up with two amplifiers leaves 0.1 s to wait; with three or more
        // amplifiers there is no extra wait.
        if (windUpTime > 0)
        {
            yield return new WaitForSeconds(windUpTime);
        }

        damageBonus /= shotsPerAttack;

        if (animQueue)
        {
            animQueue.Play("fire", speedmod);
        }
        if (sound)
        {
            sound.Play("fire");
        }

        // positions and colliders are read by shot index, so both need at least shotsPerAttack
        // entries; a shot with a null collider is skipped but still advances the source-point
        // cycle.
        for (int i = 0; i < shotsPerAttack; i++)
        {
            if (colliders[i])
            {
                Transform sourcePoint = endOfBarrel;
                int sourceID = -1;
                if (sourcePoints.Length > 0)
                {
                    sourceID = i % sourcePoints.Length;
                    sourcePoint = sourcePoints[sourceID];
                }
                FireProjectile(positions[i], colliders[i], sourcePoint, damageBonus, 1 + amplifiers.Count, sourceID);
            }
        }


        yield return new WaitForSeconds(lingerTime);
        if (sound)
        {
            sound.Play("reload");
        }

        for (int i = amplifiers.Count - 1; i >= 0; i--)
        {
            if (amplifiers[i])
            {
                amplifiers[i].EndEffect();
            }
        }
        yield break;

    }

    private void FireProjectile(Vector3 pos, Collider c, Transform sourcePoint, int damageBonus, int amplifyCount, int sourcePointID)
    {

        if (c)
        {
            // A collider target overrides pos with its bounds center, so the shot tracks the
            // target's middle.
            pos = c.bounds.center;
        }
        Vector3 dir = pos - sourcePoint.position;
        int groundLayer = LayerMask.NameToLayer("GROUND");
        // The ray tests the affected layers plus ground, so terrain can stop the bolt short of the
        // target.
        LayerMask layerMask = affect | 1 << groundLayer;
        RaycastHit hit;
        // Without a hit, the bolt lands at full attackRange along the aim direction.
        Vector3 dest = sourcePoint.position + (dir.normalized * attackRange);
        Transform destTransform = null;
        if(c)
        {
            destTransform = c.transform;
        }
        if (Physics.Raycast(sourcePoint.position, dir, out hit, attackRange, layerMask))
        {
            dest = hit.point;
            // An untargeted shot binds to whatever non-ground object the ray struck.
            if(!c && hit.transform.gameObject.layer != groundLayer)
            {
                destTransform = hit.transform;
            }
        }
        if (hitEffect)
        {
            RecycleManager.instance.InstantiateGameObject(hitEffect, dest, sourcePoint.rotation);
        }
        zapping = true;

        Projectile p = RecycleManager.instance.InstantiateProjectile(projectilePrefab, dest, sourcePoint.rotation, null);
        ChainBomb cb = p.GetComponent<ChainBomb>();

        if (NetworkManager.connected)
        {
            // Buffered for the others, so clients that join later also receive the shot; the
            // ChainBomb's view ID links the remote copy to this one.
            photonView.RPC("RPCFireProjectile", PhotonTargets.OthersBuffered, dest, sourcePoint.rotation, cb.photonView.viewID, amplifyCount, fastFireModifier, sourcePointID);
        }
        cb.amplifyCount = amplifyCount;
        cb.fastFireModifier = fastFireModifier;
        cb.lightningSource = this;
        lastZap = cb;
        p.owner = (ownerTransform) ? ownerTransform : transform;
        p.affect = affect;
        // Example: hitDamage 4 with bonus 2 and fastFireModifier 1 gives 6.
        p.damage = (hitDamage + damageBonus) * fastFireModifier;
        p.bliss = (stats) ? stats.boostAmount : 0;
        // An unboosted hit is scaled by boostMultiplier, floored, and never drops below 1: 5 ×
        // 0.15 = 0.75 floors to 0 and becomes 1.
        if (!attackSpeedBoosted && p.damage > 0)
        {
            p.damage = Mathf.FloorToInt(p.damage * stats.boostMultiplier);
            if (p.damage < 1)
            {
                p.damage = 1;
            }
        }
        p.sourcePoint = sourcePoint;
        p.targetPosition = pos;
        p.targetCollider = c;
        p.weapon = this;
        p.boostMultiplier = stats.boostMultiplier;
        // The projectile is spawned at the destination and resolves its hit at once, so there is
        // no travel time.
        p.Hit(dest, destTransform);
    }

    [RPC]
    public void RPCFireProjectile(Vector3 pos, Quaternion rot, PhotonViewID viewID, int amplifyCount, float fastFireModifier, int sourcePointID)
    {

        Projectile p = RecycleManager.instance.InstantiateProjectile(projectilePrefab, pos, rot, viewID);
        ChainBomb cb = p.GetComponent<ChainBomb>();

        cb.lightningSource = this;

        cb.amplifyCount = amplifyCount;
        cb.fastFireModifier = fastFireModifier;
        p.bliss = (stats) ? stats.boostAmount : 0;
        p.sourcePoint = (sourcePointID >= 0)? sourcePoints[sourcePointID] : endOfBarrel;
        if (hitEffect)
        {
            RecycleManager.instance.InstantiateGameObject(hitEffect, pos, rot);
        }
    }
}

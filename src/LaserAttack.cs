/*
 * Drives a continuous beam weapon that damages whatever it rests on at fixed intervals. DoAttack,
 * NetworkDoAttack and StopAttack only switch it through Fire, which recasts at once and sets the
 * beam visuals. While the beam is on, FixedUpdate refreshes the raycast into lastHit and bRaycast,
 * and LateUpdate reads them to set width, sound, positions and isHot. Damage needs a rigidbody on
 * an affected layer that was already recorded on an earlier hot frame; it is paced by timerDamage
 * and applied only on the master. The beam arrays and effect arrays are indexed together by slot.
 */
using System.Collections;
using UnityEngine;

public class LaserAttack : Weapon
{
    /// <summary>
    /// Seconds between damage ticks on a held target.
    /// </summary>
    public float damageEverNSeconds = 1f;
    public Transform[] laserBeamLineStart = null;
    public LineRenderer[] laserBeamLines = null;
    public LineRenderer[] laserBeamBlissedLines = null;
    public float activeLineWidth = 0.1f;
    public float inactiveLineWidth = 0.01f;

    /// <summary>
    /// Fraction of the cooldown that must already have passed before a forced attack may fire
    /// early.
    /// </summary>
    private float fastFirePulseSpeed = 0.1f;

    public float laserAnimationSpeed = 1f;

    public Transform lens = null;

    /// <summary>
    /// Time after which the next damage tick is allowed; it also bounds the thin phase of pulse
    /// mode.
    /// </summary>
    float timerDamage = 0;

    AudioSource source;

    public Renderer[] beamStartEffects;
    public Renderer[] beamEndEffects;
    public ParticleSystem[] beamMissEffects;

    public bool oldLaserHot = true;

    bool firing = false;

    public AudioClip laserHitSound;
    AudioClip current;

    bool manualFire = false;

    float timerSameTarget = 0;
    /// <summary>
    /// Rigidbody recorded on an earlier hot frame; damage starts only once the same one is seen
    /// again.
    /// </summary>
    Rigidbody oldTarget;

    /// <summary>
    /// Layers the beam ray can hit; the see-through layers from ObjectManager are removed before
    /// casting.
    /// </summary>
    public LayerMask notSelf;

    bool isHot;
    RaycastHit lastHit;

    bool bRaycast;

    bool fire = true;

    public bool pulse = false;
    /// <summary>
    /// Last time the beam was hot. 0 means never, which keeps the after-flash from showing at
    /// start.
    /// </summary>
    float lastHot = 0;
    float timerPulse = 0;
    public float pulseDuration = 0.15f;

    public GameObject damageEffect;

    public override void Wakeup()
    {
        base.Wakeup();


        source = GetComponent<AudioSource>();
        StopAttack();
    }

    public override bool CanAttack(bool force)
    {
        if (force)
        {
            // if force, must also have fastFirePulseSpeed percent of fire time left
            float cooldown = attackDelay / GetSpeedModifier();
            // e.g. attackDelay 2 at speed 1 gives a 2 s cooldown; with 1.5 s left, which is below
            // 1.8, a forced attack is allowed.
            if (TimeToNextAttack() < cooldown * (1 - fastFirePulseSpeed))
            {
                return true;
            }
        }

        return base.CanAttack(force);
    }

    public void ToggleImpact(bool b)
    {
    }

    public void ToggleFluff(bool b)
    {
    }

    public void ToggleLaserActive(bool b)
    {
        for (int i = 0; i < laserBeamLines.Length; i++)
        {
            laserBeamLines[i].enabled = b;
            beamStartEffects[i].enabled = b;
            beamEndEffects[i].enabled = b;

            if (!b)
            {
                beamMissEffects[i].enableEmission = false;
            }

            // Bliss lines show only while the beam is on and the boost sign matches negativeBoost:
            // a negative amount with negativeBoost set, or a positive amount without it.
            laserBeamBlissedLines[i].enabled = b && (stats && ((stats.boostAmount < 0 && stats.negativeBoost) ||
                                                 (stats.boostAmount > 0 && !stats.negativeBoost)));
        }
    }

    /// <summary>
    /// Stops audio when the beam is off. Otherwise it plays laserHitSound at full volume when hot
    /// and 0.1 when not, restarting on a volume change and whenever playback has ended.
    /// </summary>
    public void UpdateLaserSound(bool isHot)
    {
        if (!fire)
        {
            audio.Stop();
        }
        else
        {
            if (audio.clip != laserHitSound)
            {
                audio.clip = laserHitSound;
            }
            // play laserHitSound
            
            if (isHot)
            {
                if (audio.volume != 1)
                {
                    audio.volume = 1;
                    audio.Play();
                }
            }
            else
            {
                if (audio.volume != 0.1f)
                {
                    audio.volume = 0.1f;
                    audio.Play();
                }
            }
            
            if (!audio.isPlaying)
            {
                audio.Play();
            }
        }
    }

    public void UpdateLaserWidth(bool isActive, bool boosted)
    {
        // Width is the multiplier times the active or inactive width. For example, 0.1 active and
        // boosted gives 0.5, and 0.01 inactive and unboosted gives 0.02. Bliss lines are 20%
        // wider.
        float boostMultiplier = 2;
        if (boosted)
        {
            boostMultiplier = 5f;
        }

        for (int i = 0; i < laserBeamLines.Length; i++)
        {
            float newWidth = boostMultiplier * (isActive ? activeLineWidth : inactiveLineWidth);

            if (newWidth > 0)
            {
                if (laserBeamLines[i])
                {
                    laserBeamLines[i].SetWidth(newWidth, newWidth);
                    laserBeamLines[i].enabled = true;
                }
                if (laserBeamBlissedLines[i])
                {
                    laserBeamBlissedLines[i].SetWidth(newWidth * 1.2f, newWidth * 1.2f);
                    laserBeamBlissedLines[i].enabled = stats &&
                        ((stats.boostAmount < 0 && stats.negativeBoost) ||
                        (stats.boostAmount > 0 && !stats.negativeBoost));
                }
                if (beamStartEffects[i])
                {
                    beamStartEffects[i].enabled = true;
                }
                if (beamEndEffects[i])
                {
                    beamEndEffects[i].enabled = true;
                }
            }
            else
            {
                // A zero or negative width hides every part of this slot, including the miss
                // particles.
                if (laserBeamBlissedLines[i])
                {
                    laserBeamBlissedLines[i].enabled = false;
                }
                if (laserBeamLines[i])
                {
                    laserBeamLines[i].enabled = false;
                }
                if (beamStartEffects[i])
                {
                    beamStartEffects[i].enabled = false;
                }
                if (beamEndEffects[i])
                {
                    beamEndEffects[i].enabled = false;
                }
                if (beamMissEffects[i])
                {
                    beamMissEffects[i].enableEmission = false;
                }
            }
        }
    }

    public void UpdateLaserPosition(bool hit, Vector3 target, Vector3 normal)
    {
        // Slots missing a start point or either effect are skipped.
        for (int i = 0; i < laserBeamLineStart.Length; i++)
        {
            if (!laserBeamLineStart[i])
            {
                continue;
            }
            if (!beamStartEffects[i])
            {
                continue;
            }
            if (!beamEndEffects[i])
            {
                continue;
            }

            // pos and scale the big glowy part
            beamStartEffects[i].transform.position = laserBeamLineStart[i].position;
            // Glow size grows with hitDamage and boost and is split among the starts. For example,
            // hot, hitDamage 10, no stats and two starts give 1 × 1.5 × 10 × 0.3 / 2 = 2.25. The
            // glow is turned to face the main camera.
            beamStartEffects[i].transform.localScale = (isHot ? 1 : 0.2f) * 1.5f * hitDamage * 1 * (stats ? stats.boostMultiplier : 1) * 0.3f * Vector3.one / (float)laserBeamLineStart.Length;
            if (Camera.main)
            {
                Quaternion rot = Quaternion.LookRotation(
                    Camera.main.transform.position - laserBeamLineStart[i].position);
                beamStartEffects[i].transform.rotation = rot;
            }


            // pos and scale the endpoint thing (the circle thing at the end of the laser beam)
            if (hit)
            {
                beamMissEffects[i].enableEmission = false;
                beamEndEffects[i].transform.position = target;

                // A zero normal leaves the end effect's rotation as it was.
                if (normal.magnitude > 0)
                {
                    beamEndEffects[i].transform.rotation = Quaternion.LookRotation(normal);
                }

                beamEndEffects[i].transform.localScale = (isHot ? 1 : 0.2f) * hitDamage * 1.5f * (stats ? stats.boostMultiplier : 1) * 0.3f * Vector3.one / (float)laserBeamLineStart.Length;
            }
            else
            {
                // On a miss, the end ring is hidden and miss particles play at the beam's far end
                // instead.
                beamEndEffects[i].enabled = false;

                beamMissEffects[i].transform.position = target;
                beamMissEffects[i].enableEmission = true;
            }

            laserBeamLines[i].SetPosition(0, laserBeamLineStart[i].position);
            laserBeamLines[i].SetPosition(1, target);

            laserBeamBlissedLines[i].SetPosition(0, laserBeamLineStart[i].position);
            laserBeamBlissedLines[i].SetPosition(1, target);
        }
    }

    public void AnimateLaser()
    {
    }

    public override IEnumerator DoAttack(Vector3 pos, Collider c, bool manual)
    {
        firing = true;
        manualFire = manual;

        Fire(true);

        yield return null;
    }

    public override IEnumerator NetworkDoAttack(Vector3 point, PhotonViewID viewID, int col, bool manual)
    {
        firing = true;
        manualFire = manual;

        Fire(true);

        yield return null;
    }

    public override void StopAttack()
    {
        firing = false;
        manualFire = false;

        Fire(false);
    }

    void FixedUpdate()
    {
        // perform the raycast here. the raycast here can be used in line rendering and lerping
        if (fire)
        {
            Transform t = endOfBarrel.transform;
            bRaycast = Physics.Raycast(t.position, t.forward, out lastHit, attackRange,
                                       (int)notSelf & ~(int)ObjectManager.instance.seeThroughMask);
        }
    }

    void LateUpdate()
    {
        // The lens slides toward z 2.4 when hot or 1.7 when not, at most 0.1 per frame.
        Vector3 pos = lens.transform.localPosition;

        float dif = isHot ? 2.4f : 1.7f;

        lens.transform.localPosition = Vector3.MoveTowards(pos, new Vector3(0, 0, dif), 0.1f);

        if (fire)
        {
            // Boosted only when the signed multiplier exceeds 1; e.g. 1.5 with negativeBoost gives
            // -1.5 and is not boosted.
            bool boosted = stats && stats.boostMultiplier * (stats.negativeBoost ? -1 : 1) > 1;

            if (!isHot)
            {
                // After the beam stops being hot, it stays wide for pulseDuration, giving a short
                // flash.
                bool pulseActive = false;
                if (lastHot != 0)
                {
                    if (NetworkManager.time - lastHot < pulseDuration)
                    {
                        pulseActive = true;
                    }
                }
                UpdateLaserWidth(pulseActive, boosted);
            }
            else
            {
                lastHot = NetworkManager.time;
                UpdateLaserWidth(true, boosted);
            }

            UpdateLaserSound(isHot);
            AnimateLaser();

            if (Camera.main)
            {
                // Here the end ring faces the camera, because the normal passed is the vector from
                // the hit to the camera. A miss ends the beam at full attackRange.
                UpdateLaserPosition(bRaycast, bRaycast ? lastHit.point :
                                    endOfBarrel.transform.position + attackRange * endOfBarrel.transform.forward,
                                    bRaycast ? Camera.main.transform.position - lastHit.point : Vector3.zero);
            }
        }

        // isHot becomes true only when the ray hit a collider with an attached rigidbody whose
        // layer is in affect.
        Rigidbody rb = null;
        if (bRaycast == false)
        {
            isHot = false;
        }
        else if (lastHit.collider != null)
        {
            rb = lastHit.collider.attachedRigidbody;

            if (rb != null)
            {
                int mask = (1 << rb.gameObject.layer) & affect.value;
                if (mask == 0)
                {
                    isHot = false;
                }
                else
                {
                    isHot = true;
                }
            }
            else
            {
                isHot = false;
            }
        }
        else
        {
            isHot = false;
        }

        if (isHot && firing)
        {
            // In pulse mode without manual fire, the beam shows hot only around each tick. With
            // pulseDuration 0.15 and an interval of 1, a tick at 0 leaves it thin from 0.15 to
            // 0.85.
            if (!manualFire && pulse && NetworkManager.time > timerPulse && NetworkManager.time < timerDamage - pulseDuration)
            {
                isHot = false;
            }
            else
            {
                isHot = true;
            }

            // Has an effect only when the beam was off, since Fire returns early on an unchanged
            // state.
            Fire(true);
            ToggleImpact(true);

            float damageInterval = damageEverNSeconds;
            int myHitDamage = hitDamage;
            // Positive damage is scaled by boost and floored, never below 1; zero or negative
            // damage passes unchanged.
            if (myHitDamage > 0)
            {
                myHitDamage = Mathf.FloorToInt(hitDamage * (stats ? stats.boostMultiplier : 1));
                if (myHitDamage < 1)
                {
                    myHitDamage = 1;
                }
            }

            // A newly seen target is only recorded, so its first tick waits for a later hot frame
            // on it.
            if (oldTarget == rb)
            {
                if (NetworkManager.time > timerDamage || manualFire)
                {
                    float newDuration = statsEffectDuration;
                    float newDamage = myHitDamage;

                    if (manualFire)
                    {
                        newDuration *= fastFireModifier;
                        newDamage *= fastFireModifier;
                        // Cleared so a manual attack gives one amplified tick; later ticks wait
                        // for timerDamage.
                        manualFire = false;
                    }

                    // Only the master applies damage and effects; the timers below advance on
                    // every client.
                    if (NetworkManager.isMaster)
                    {
                        Damageable d = rb.GetComponent<Damageable>();
                        if (d != null)
                        {
                            lastHitTime = NetworkManager.time;

                            if (newDuration > 0)
                            {
                                d.ApplyStatsEffect(statsEffectType, ownerTransform ? ownerTransform : transform, newDuration);
                            }

                            if (newDamage > 0)
                            {
                                d.Damage(ownerTransform ? ownerTransform : transform, newDamage, lastHit.point, damageType, lastHit.collider);
                            }
                        }
                    }

                    timerPulse = NetworkManager.time + pulseDuration;
                    timerDamage = NetworkManager.time + damageInterval;
                }
            }
            else
            {
                oldTarget = rb;

                // do nothing for one pulse i guess
            }
        }
    }

    void Fire(bool f)
    {
        // Early returns leave fire, isAttacking and the visuals untouched.
        if (f == fire)
        {
            return; // no change in status
        }

        if (!endOfBarrel)
        {
            return;
        }

        Transform t = endOfBarrel.transform;
        int noSeethroughMask = (int)notSelf;
        if (ObjectManager.instance)
        {
            noSeethroughMask &= ~(int)ObjectManager.instance.seeThroughMask;
        }
        // Recast at once so the first frame draws the beam correctly before FixedUpdate runs.
        bRaycast = Physics.Raycast(t.position, t.forward, out lastHit, attackRange, noSeethroughMask);

        fire = f;
        isAttacking = f;
        // Each switch starts thin and cold; LateUpdate decides hotness on the next frame.
        isHot = false;

        bool boosted = stats && stats.boostMultiplier * (stats.negativeBoost ? -1 : 1) > 1;
        UpdateLaserWidth(isHot, boosted);
        UpdateLaserSound(isHot);

        UpdateLaserPosition(bRaycast, bRaycast ? lastHit.point
                            : endOfBarrel.transform.position + attackRange * endOfBarrel.transform.forward,
                            bRaycast ? lastHit.normal : Vector3.zero);

        ToggleLaserActive(f);
        ToggleImpact(f);
        ToggleFluff(f);

        if (source)
        {
            if (f)
            {
                source.Play();
            }
            else
            {
                source.Stop();
            }
        }

        if (!f)
        {
            // Stopping forgets the target, so a restart needs a fresh recording frame before
            // damage.
            oldTarget = null;
        }
    }

    void OnDrawGizmos()
    {
        Gizmos.color = Color.green;
        // Draws a 10-unit green ray along the barrel in the editor.
        Gizmos.DrawRay(endOfBarrel.transform.position,
                       endOfBarrel.transform.forward * 10);
    }

    void SwitchToHot(bool b)
    {
        // oldLaserHot is then kept in step with the new value.
        isHot = b;

        if (b != oldLaserHot)
        {
            oldLaserHot = b;
        }
    }
}

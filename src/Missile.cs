/*
 * Steers a pooled projectile toward a target collider's center, or toward its fixed target
 * position, and blows it up on contact, when its fuse runs out or when a tracked target is lost.
 * Start and Reset arm the fuse, pick random wiggle frequencies and queue the cruising sound.
 * FixedUpdate waits startSeekTime before switching on seeking and the trail, then pushes the
 * missile along its forward axis with a sideways wiggle. While seeking, Update turns the body
 * toward the target and shrinks the wiggle. Explode cancels pending invokes, deals area damage on
 * the master only, spawns effects and hands the object back to the pool.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Missile : Projectile {
    public float radius = 1.0f;
    public float fuseTime = 10f;
    /// <summary>
    /// Degrees per axis per Update call, not scaled by Time.deltaTime, so the turn rate depends on
    /// frame rate.
    /// </summary>
    public float turnSpeed = 5.0f;
    public float thrust = 10f;
    public float startSeekTime = 1f;
    /// <summary>
    /// Strength of the wiggle force; it drops by 0.1 per second while seeking, so a start of 4
    /// reaches 0 after 40 seconds.
    /// </summary>
    public float accuracyMod = 4f;
    private bool boom;
    public GameObject explosionEffects;
    public GameObject scorchEffects;
    private float startTime;
    public GameObject model;
    public TrailRenderer trail;
    private bool hadTarget;

    private float offsetTime;
    private float offsetTime2;

    private PhotonView photonView;
    private bool seeking;
    private Transform trailParent;
    private Vector3 eulers;
    private float startAccuracyMod;

    public void Start() {

        photonView = GetComponent<PhotonView>();
        startAccuracyMod = accuracyMod;

        // The value returned by Play("launch") is the delay before the cruising sound starts.
        if (sound) Invoke("CruisingSound", sound.Play("launch"));
        name = name + "-" + (Mathf.FloorToInt((Random.value * 999)));


        startTime = NetworkManager.time;

        if (fuseTime > 0) Invoke("Explode", fuseTime);

        if (trail) trail.enabled = false;

        // Each value falls between 1 and 2, so the two wiggle axes swing at different, unrelated
        // frequencies.
        offsetTime = Random.value+1;
        offsetTime2 = Random.value+1;
    }

    /// <summary>
    /// Runs when a pooled missile is reused: it repeats Start's setup and clears the flight state
    /// left from its last flight.
    /// </summary>
    public override void Reset() {

        base.Reset();

        startTime = NetworkManager.time;
        if (fuseTime > 0) Invoke("Explode", fuseTime);

        if (trail) trail.enabled = false;

        offsetTime = Random.value+1;
        offsetTime2 = Random.value+1;

        seeking = false;
        boom = false;
        hadTarget = false;
        accuracyMod = startAccuracyMod;	//the wiggle decays in flight

        if (sound) Invoke("CruisingSound", sound.Play("launch"));

    }

    void CruisingSound() {
        if (sound) sound.Play("cruising");
    }

    public void OnCollisionEnter(Collision coll) {
        if (!boom) {
            Rigidbody rb = coll.collider.attachedRigidbody;
            // Hits on the owner's own rigidbody are ignored so the missile doesn't blow up at
            // launch.
            if (rb != null && rb.transform == owner) return;
            boom = true;
            Explode();
        }
    }

    private void Explode() {
        // Clears the pending fuse and cruising sound, so a missile that has already hit something
        // can't explode again later.
        CancelInvoke();

        if (NetworkManager.isMaster) AreaDamage(radius);

        RecycleManager.instance.InstantiateGameObject(explosionEffects, transform.position, Quaternion.identity);
        if (scorchEffects) RecycleManager.instance.InstantiateGameObject(scorchEffects, transform.position, Quaternion.identity);

        BroadcastMessage("OnRecycling");
        Recycle();
    }

    public override void Recycle() {

        // The trail is unparented so it keeps fading where it is after the missile is switched
        // off; DoRecycle puts it back one second later.
        if (trail) trailParent = trail.transform.parent;
        if (trail) trail.transform.parent = null;
        RecycleManager.instance.StartCoroutine(DoRecycle());	//the pool runs it: switching off stops our own
        gameObject.SetActive(false);

    }

    IEnumerator DoRecycle() {
        yield return new WaitForSeconds(1);        
        if (trail) trail.transform.parent = trailParent;
        base.Recycle();
    }

    private void TurnToAngles(Vector3 eulers) {

        Vector3 newEulers = transform.rotation.eulerAngles;

        // Example: current 350, target 10 gives WrapAngle(-340) = 20, capped at turnSpeed 5, so x
        // becomes 355. Roll (z) is never changed.
        newEulers.x += ShortestTurn(newEulers.x, eulers.x, turnSpeed);
        newEulers.y += ShortestTurn(newEulers.y, eulers.y, turnSpeed);

        transform.localRotation = Quaternion.Euler(newEulers);
    }

    private static float ShortestTurn(float currentAngle, float targetAngle, float turnSpeed) {

        float smallestAngleBetween = WrapAngle(targetAngle - currentAngle);
        float absSmallestAngleBetween = Mathf.Abs(smallestAngleBetween);
        if (turnSpeed > absSmallestAngleBetween) turnSpeed = absSmallestAngleBetween;

        return turnSpeed * Mathf.Sign(smallestAngleBetween);
    }

    private static float WrapAngle(float angle) {

        // C#'s % keeps the sign of the dividend, so the result stays between -360 and 360 and is
        // then folded into -180 to 180.
        angle %= 360;
        if (angle > 180) {
            angle -= 360;
        }
        else if (angle < -180) {
            angle += 360;
        }
        return angle;
    }

    public void Update() {

        ShowBlissIndicator();

        if (targetCollider != null) {
            targetPosition = targetCollider.bounds.center;
            hadTarget = true;
        }
        else if (hadTarget) {
            if (owner) {
                TurretAI turret = owner.GetComponent<TurretAI>();
                if (turret) {
                    List<Collider> found = Controllable.FindAllNearby(transform, turret.enemy, 20);
                    if (found.Count > 0) {
                        targetCollider = found[0];
                        targetPosition = targetCollider.bounds.center;
                    }
                }
            }
            if (!targetCollider || !targetCollider.gameObject.activeInHierarchy) {
                Explode();
                return;
            }
        }

        Vector3 lookPos = targetPosition - transform.position;
        Quaternion newRotation = Quaternion.LookRotation(lookPos);
        eulers = newRotation.eulerAngles;

        // The visible model points along the velocity, while the body itself points where the
        // missile is steering.
        model.transform.LookAt(transform.position + rigidbody.velocity);


        if (seeking) {
            TurnToAngles(eulers);
            if (accuracyMod > 0) accuracyMod -= Time.deltaTime*0.1f; else accuracyMod = 0;
        }


    }

    public void FixedUpdate() {
        if (seeking) {
            rigidbody.AddForce(transform.forward * thrust);
            // Two sine forces along the body's right and up axes, scaled by accuracyMod.
            Vector3 forceWiggle = accuracyMod * transform.right * Mathf.Sin(NetworkManager.time*offsetTime) + accuracyMod * transform.up * Mathf.Sin(NetworkManager.time*offsetTime2);
            rigidbody.AddForce(forceWiggle);
        } else if (NetworkManager.time - startTime > startSeekTime) {
            if (trail) trail.enabled = true;
            seeking = true;
        }
    }

    public void OnDrawGizmos() {
        Gizmos.color = Color.red;
        Gizmos.DrawLine(transform.position, targetPosition);
        Gizmos.color = Color.yellow;
        Gizmos.DrawRay(transform.position, transform.forward*3);
        Gizmos.color = Color.blue;
        Gizmos.DrawRay(transform.position, model.transform.forward * 3);
    }

}

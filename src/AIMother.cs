using UnityEngine;
using System;
using System.Collections.Generic;

public class AIMother : AI
{
    public Transform birthOrigin;
    private float timer;
    public GameObject thief;
    public GameObject soldier;
    public GameObject scout;
    public float delayBetweenSpawns = 10f;
    public float delayBetweenSpawnsThreatened = 20f;
    private bool inRange;
    public float safeRange = 20f;
    public LayerMask targetWhenSafe;
    public LayerMask defenders;
    public int callForHelpRange = 40;
    public int maxThieves = 10;
    private int spawnedThieves;
    public TurretAI launcher;
    public Mode mode;
    private float lastHelpCall;
    public float selfHealingDelay = 5f;
    private float selfHealingTimer;

    private Child birthing;  // state info about what is being born currently

    private enum Child
    {
        THIEF = 1,
        SOLDIER = 3,
        SCOUT = 5
    }

    public enum Mode
    {
        IDLE
        , SWITCHING
        , TO_GIVE_BIRTH
        , ONWAY_TO_GIVE_BIRTH
        , GIVING_BIRTH
        , RETREATING
        , WANDERING
    }

    private void SwitchToMode(Mode _mode)
    {
        Think(2);
        mode = _mode;
    }

    public override void Startup()
    {
        base.Startup();
        if (emerging)
            launcher.enabled = false;
    }

    public void ThiefDestroyed()
    {
        // A thief we spawned has been destroyed.  We can spawn another one if we
        // need the population.
        spawnedThieves -= 1;
    }

    public override void AIUpdate()
    {
        base.AIUpdate();
        // The launcher is turned off in Startup while emerging. It is turned back on here once
        // emerging clears.
        if (!emerging && launcher
            && launcher.enabled == false)
            launcher.enabled = true;
        // Only the master makes decisions and spawns. Other clients get births through
        // RPCCompleteBirth.
        if (NetworkManager.isMaster == false)
            return;
        // Threat returns to SAFE once forgetTimer has passed.
        if (shotBy == null || threatLevel == ThreatLevel.THREATENED)  // haven't been attacked in a while
            if (NetworkManager.time > forgetTimer)
                threatLevel = ThreatLevel.SAFE;

        switch (mode)
        {
            case Mode.SWITCHING:
                break;
            case Mode.IDLE:
                // determine what state to switch to
                if (UnityEngine.Random.value < 0.7f && spawnedThieves < maxThieves && NetworkManager.time > timer + delayBetweenSpawns)
                    SwitchToMode(Mode.TO_GIVE_BIRTH);
                else
                    SwitchToMode(Mode.WANDERING);
                break;
            case Mode.WANDERING:
                Transform pos = FindRandomTarget(targetWhenSafe);
                // Targets within 10 units are ignored so the mother does not shuffle in place.
                if (pos != null && (pos.position - transform.position).magnitude > 10)
                {
                    // first find a random position
                    MoveTo(pos.position);
                }
                else if (shotBy != null)
                {
                    // if we can't see any other good targets, let's move a bit towards the attacker
                    Vector3 dir = shotBy.position - transform.position;
                    // Flattened so the step toward the attacker stays level, 10 units along the
                    // ground.
                    dir.y = 0f;
                    Vector3 end = transform.position + dir.normalized * 10;
                    MoveTo(end);
                }
                agent.speed = 1;
                ResumeMovement();
                // Set directly instead of through SwitchToMode, so the pause is 3 seconds rather
                // than 2.
                mode = Mode.IDLE;
                Think(3f);
                break;
            case Mode.TO_GIVE_BIRTH:
                // Under threat the cap on thieves does not apply, because only soldiers or scouts
                // are born then.
                if (spawnedThieves < maxThieves || threatLevel != ThreatLevel.SAFE)
                {
                    // This stamps the attempt even when seeds run out, which restarts the spawn
                    // delay.
                    timer = NetworkManager.time;
                    animQueue.Play("giving birth");
                    if (threatLevel != ThreatLevel.SAFE)
                        GiveBirth(UnityEngine.Random.value > 0.8f ? Child.SOLDIER : Child.SCOUT, shotBy);
                    else
                        GiveBirth(Child.THIEF, target);
                    // GiveBirth switches mode to GIVING_BIRTH only when it succeeds. If mode is
                    // still TO_GIVE_BIRTH, the seeds ran out, so go back to IDLE to choose again.
                    if (mode == Mode.TO_GIVE_BIRTH)
                        mode = Mode.IDLE;  // not enough seeds to give birth
                    Transform pos2 = FindRandomTarget(targetWhenSafe);
                    if(pos2) {
	                    target = pos2;
                  	}
                }
                else
                {
                    mode = Mode.IDLE;
                }
                break;
            case Mode.GIVING_BIRTH:
                CompleteBirth(birthing, target);
                break;
        }
    }

    public override void IAmBeingAttackedBy(Transform _attacker, float amount)
    {
        base.IAmBeingAttackedBy(_attacker, amount);
        // Throttles the sound and the help calls to at most one every 3 seconds.
        if (NetworkManager.time - lastHelpCall > 3)
        {
            sound.Play("attacked");
            List<Collider> all = FindAllNearby(defenders, callForHelpRange);

            foreach (Collider c1 in all)
            {
                if (c1.attachedRigidbody.transform != transform)
                {
                    AI a = c1.GetComponent<AI>();
                    if (a)
                        a.HelpDefendAgainst(_attacker, amount);
                }
            }
            lastHelpCall = NetworkManager.time;
        }
    }


    public override void HelpDefendAgainst(Transform t, float amount)
    {
        if (threatLevel == ThreatLevel.SAFE)
        {
            // help defend by treating the attacker as if it attacked me!
            IAmBeingAttackedBy(t, amount);
        }
    }

    // Give birth to a child.  First we spend the resources needed to create this unit.  We do this
    // here so the player has to wait the right amount of time to be able to create a unit, rather
    // than continuously spamming the request
    private bool GiveBirth(Child child, Transform target)
    {
        // Set up the basic environment for the new creation
        agent.velocity = Vector3.zero;
        StopMovement();

        // Spend whatever resources we need
        if (child == Child.SCOUT && !seeds.ConsumeNSeeds(1))
            return false;
        if (child == Child.SOLDIER && !seeds.ConsumeNSeeds(2))
            return false;
        // Thieves cost no seeds. They are limited only by this count, which ThiefDestroyed lowers
        // again.
        if (child == Child.THIEF)
            ++spawnedThieves;

        animQueue.Play("giving birth");
        // Once in GIVING_BIRTH, AIUpdate calls CompleteBirth, which sets the mode back to IDLE.
        mode = Mode.GIVING_BIRTH;
        birthing = child;
        mode = Mode.GIVING_BIRTH;
        Think(4.5f);
        return true;  // return true to tell the caller that we had enough resources to spawn the new unit
    }

    // returns just the prefab corresponding to the child type
    private GameObject GetPrefab(Child c)
    {
        switch (c)
        {
            case Child.SCOUT:
                return scout;
            case Child.SOLDIER:
                return soldier;
            default:
                return thief;
        }
    }

    // CompleteBirth() instantiates a new prefab and gets it started.
    private void CompleteBirth(Child c, Transform target)
    {
        GameObject newChild = RecycleManager.instance.InstantiateGameObject(GetPrefab(c), birthOrigin.position, birthOrigin.rotation);
        Cocoon cc = newChild.GetComponent<Cocoon>();
        cc.target = target;
        cc.mother = this;
        if (NetworkManager.connected)
        {
            // OthersBuffered also replays the birth for clients that join later. The view ID lets
            // each client's copy match the master's.
            photonView.RPC("RPCCompleteBirth", PhotonTargets.OthersBuffered, cc.GetComponent<PhotonView>().viewID, (int)c);
        }
        mode = Mode.IDLE;
        Think(1);
    }

    [RPC]
    private void RPCCompleteBirth(PhotonViewID viewID, int c)
    {
        // This cast must match the Child values that CompleteBirth sends. GetPrefab treats any
        // unknown value as a thief.
        Child child = (Child)c;

        GameObject newChild = RecycleManager.instance.InstantiateGameObject(GetPrefab(child), birthOrigin.position, birthOrigin.rotation, viewID);
        Cocoon cc = newChild.GetComponent<Cocoon>();
        cc.target = target;
        cc.mother = this;
    }

}

/*
 * Base behaviour for navmesh-driven creatures in a networked Unity game. Wakeup prepares the
 * agent, audio and a unique name. Startup and OnEnable add the AI to the shared allAI set and
 * report enemy spawns to Level, and OnDisable and AIOnRecycling undo both. Each StatsUpdate waits
 * out the emerge clip and, on the master only, handles the death reward and drops inactive
 * targets. It then counts down two timers that fire the AIUpdate and AIAlwaysUpdate hooks for
 * subclasses, and sets walk or idle animation and agent speed from the current velocity. MoveTo
 * records each new destination in the shared pathPending dictionary, and CheckPathDestination
 * clears it or marks the path stuck so the next MoveTo resets it.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class AI : Controllable
{
    #region Declarations
    /// <summary>
    /// Fetched in Wakeup; MoveTo and the animation block in StatsUpdate do nothing when the object
    /// has no NavMeshAgent.
    /// </summary>
    internal NavMeshAgent agent;
    /// <summary>
    /// Shared by every AI subclass and starts at 1, so an idNumber of 0 means no id has been
    /// assigned yet.
    /// </summary>
    static int idNumberSequence = 1;
    private bool _waveSpawn = false;
    /// <summary>
    /// The setter reports to Level only when the value actually changes and this enemy is currently
    /// counted. AIOnRecycling clears enemyCounted before resetting this to false, so that reset
    /// sends no update.
    /// </summary>
    internal bool waveSpawn
    {
        get
        {
            return _waveSpawn;
        }
        set
        {
            if (_waveSpawn != value)
            {
                _waveSpawn = value;
                if (enemyCounted)
                {
                    Level.instance.UpdateSpawn(this);
                }
            }
        }
    }
    internal float creationTime;
    public bool debugThinking = false;
    public float walkSpeed;
    public float runSpeed;
    internal GameObject spawnedBy;
    public bool tethered = false;
    public Transform tether;
    public float tetherRange = 20.0f;
    internal bool emerging = true;
    /// <summary>
    /// Set to the current time plus the emerge or birth clip length; StatsUpdate returns early
    /// until this time passes.
    /// </summary>
    private float emergeTime = -1;
    public bool explodeOnLoseTether = false;
    public float forgetDelay = 20.0f;

    internal PickupCollectionPoint sellPoint;
    internal PickupCollector fruitCollector;

    /// <summary>
    /// Seconds a path may stay pending, counted from the last check where it was not pending,
    /// before CheckPathDestination marks it stuck.
    /// </summary>
    private float navigationFuckupPatienceTimer = 6.0f;
    /// <summary>
    /// Minimum seconds between two stuck markings, so a long-pending path is not reset on every
    /// check.
    /// </summary>
    private float calculateForceTimeDelay = 4.0f;
    private float lastCalculateForceTime = -1;

    /// <summary>
    /// Interval in seconds between AIAlwaysUpdate calls; alwaysUpdateDelta holds the real time
    /// since the previous call, overshoot included.
    /// </summary>
    internal float alwaysUpdateTick = 0.1f;
    internal float alwaysUpdateDelta = 0.1f;
    /// <summary>
    /// Countdown to the next AIAlwaysUpdate, randomly seeded below 0.1 s so the updates of many AIs
    /// are spread out.
    /// </summary>
    private float alwaysThinkWaitTime;

    public enum ThreatLevel
    {
        SAFE,
        THREATENED,
        AGGRESSIVE
    }
    // States
    internal Vector3 facePosition;
    internal bool stopped = false;
    internal Transform shotBy;
    internal float forgetTimer;
    internal ThreatLevel threatLevel = ThreatLevel.SAFE;
    internal Transform target;
    internal Collider targetCollider;

    // Thinking
    public float thinkWaitTime = 0.0f;

    // Animations
    public float animationTargetWalkSpeed = -1;
    /// <summary>
    /// Upper bound on the seconds between two re-evaluations of walk or idle animation.
    /// </summary>
    private float animationCheckDelay = 0.1f;
    internal float turnDelay = 0.1f;

    // Debug
    internal float debugTime;
    public Vector3 [] pathDebug;
    public Vector3[] pathDebug2;
    #endregion
    /// <summary>
    /// Every enabled AI that has been through Startup; its count appears in the stuck-path warning.
    /// </summary>
    public static HashSet<AI> allAI = new HashSet<AI>();
    /// <summary>
    /// Used as a set: it holds AIs whose new destination has not yet been seen finished pathing.
    /// The value is always true.
    /// </summary>
    internal static IDictionary<AI, bool> pathPending = new Dictionary<AI, bool>();

    #region Monobehaviours
    public override void Wakeup()
    {
        base.Wakeup();

        if (!Application.isPlaying) return;

        creationTime = NetworkManager.time;
        sound = GetComponent<SoundController>();

        animQueue = GetComponent<AnimationQueue>();
        animQueue.SetWrapMode("walk", WrapMode.Loop);
        animQueue.SetWrapMode("walk aggressive", WrapMode.Loop);
        animQueue.SetWrapMode("idle", WrapMode.Loop);
        animQueue.SetWrapMode("idle aggressive", WrapMode.Loop);

        agent = this.GetComponent<NavMeshAgent>();
        if (agent)
        {
            // Smaller monsters are higher priorities
            agent.avoidancePriority = 99 - Mathf.FloorToInt(this.monsterSize * 10);
        }

        // Instantiated copies carry "(Clone)" in their name. It is stripped so the base name
        // matches the prefab.
        if (baseName == string.Empty) {
            baseName = this.name;
            baseName = baseName.Replace("(Clone)", string.Empty);
        }
        if (friendlyName == string.Empty) {
            friendlyName = "FRIENDLY " + baseName;
        }

        alwaysThinkWaitTime = Random.value * 0.1f;

        // The id is kept once assigned, so a revived object keeps its number. The name becomes,
        // for example, "Wolf-7".
        if (idNumber == 0)
        {
            idNumber = idNumberSequence++;
        }
        this.name = baseName + "-" + idNumber;

        // Only the master drives agents; other clients take velocity from the network.
        if (agent && NetworkManager.isMaster)
        {
            agent.Resume();
        }

        // Audio priority example: an enemy of size 1 gets 50, giving an AudioSource priority of
        // 206. A non-enemy of the same size gets 100, giving 156.
        int soundPriority = Mathf.FloorToInt(50.0f * this.monsterSize);
        if (!isEnemy)
        {
            soundPriority *= 2;
        }
        if (this.audio)
        {
            this.audio.priority = 256 - soundPriority;
            if (this.monsterSize >= 1.0f)
            {
                this.audio.maxDistance = 20.0f;
            }
            else
            {
                this.audio.maxDistance = 10.0f;
            }
        }
    }
    private bool haveBeenThroughStartup = false;
    /// <summary>
    /// The walk speed used to scale animation falls back to walkSpeed, then to 1. A first Think is
    /// scheduled only when a positive speed was found. The spawn is logged here only on the first
    /// Startup; later re-enables log it in OnEnable.
    /// </summary>
    public override void Startup()
    {
        base.Startup();

        if (animationTargetWalkSpeed <= 0) animationTargetWalkSpeed = walkSpeed;

        if (animationTargetWalkSpeed <= 0)
        {
            animationTargetWalkSpeed = 1;
        }
        else
        {
            Think(Random.value * 0.25f);
        }

        if (!haveBeenThroughStartup)
        {
            haveBeenThroughStartup = true;

            if (isEnemy && Level.instance)
            {
                enemyCounted = true;
                Level.instance.LogSpawn(this);
            }
        }

        allAI.Add(this);

        fruitCollector = GetComponent<PickupCollector>();
    }
    /// <summary>
    /// Replays emerge each time the object is enabled and does nothing while animQueue is still
    /// unset. After the first Startup it re-registers what OnDisable removed, and it re-randomises
    /// both timers so re-enabled AIs do not think in lockstep.
    /// </summary>
    public void OnEnable()
    {
        if (this.animQueue != null)
        {
            this.emergeTime = NetworkManager.time + this.animQueue.GetLength("emerge");
            this.animQueue.Play("emerge");
        }

        if (haveBeenThroughStartup)
        {
            if (isEnemy && Level.instance)
            {
                enemyCounted = true;
                Level.instance.LogSpawn(this);
            }

            allAI.Add(this);
        }

        if (this.agent && GateManager.instance)
        {
            GateManager.instance.RegisterAgent(this.agent);
        }

        this.alwaysThinkWaitTime = Random.value * 0.1f;
        this.Think(Random.value * 0.1f);
    }
    /// <summary>
    /// Removing the entry from pathPending keeps a disabled AI from inflating the pending count
    /// reported by other AIs.
    /// </summary>
    public void OnDisable()
    {
        if (enemyCounted)
        {
            if (Level.instance)
            {
                Level.instance.LogDisabled(this);
            }
            enemyCounted = false;
        }

        if (this.agent && GateManager.instance)
        {
            GateManager.instance.RemoveAgent(this.agent);
        }

        allAI.Remove(this);
        pathPending.Remove(this);
    }

    /// <summary>
    /// Sets emerging again so that StatsUpdate pauses all thinking for the length of the birth
    /// clip.
    /// </summary>
    public void PlayBirthAnimation()
    {
        this.emerging = true;
        this.animQueue.Play("birth");
        this.emergeTime = NetworkManager.time + this.animQueue.GetLength("birth");
    }
    #endregion

    #region Movement
    /// <summary>
    /// When the target lies within stoppingDistance plus radius, this call only zeroes the stopping
    /// distance and sets no destination. For example, with stoppingDistance 1, radius 0.5 and a
    /// target 1.2 away, the stopping distance drops to 0 and a later call sends the agent all the
    /// way. Otherwise a destination is issued only if it moved more than 0.01 or the path is stuck.
    /// Each one issued is entered in pathPending for CheckPathDestination.
    /// </summary>
    internal virtual void MoveTo(Vector3 position)
    {
        if (!agent) return;

        // Enable the destination once we get close enough for failed navigation
        if ((position - this.transform.position).magnitude < agent.stoppingDistance + agent.radius && agent.stoppingDistance > 0)
        {
            if (debugThinking)
            {
                Debug.Log(this.name + " moving within stopping distance and radius");
            }
            SetStoppingDistance(0);
            this.facePosition = position;
        }
        else
        {
            if (debugThinking)
            {
                Debug.Log(this.name + " moving to " + position);
            }

            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z))
            {
                Debug.LogError(this.name + " told to MoveTo NaN position: " + position);
            }
            else
            {
                // Only give new command if different from last
                if ((position - agent.destination).magnitude > 0.01f || pathStuck)
                {
                    // A stuck path is discarded so the agent recomputes from scratch instead of
                    // waiting on the old request.
                    if (pathStuck) agent.ResetPath();

                    if (lastDestinationSetTime != 0)
                    {
                        float timeDiff = NetworkManager.time - lastDestinationSetTime;
                        if (timeDiff < 0.1f)
                        {
                            Debug.LogWarning(this.name + " set destination only " + timeDiff + "s ago");
                        }
                    }
                    lastDestinationSetTime = NetworkManager.time;
                    pathStuck = false;
                    pathPending[this] = true;
                    agent.destination = position;
                    lastMoveTarget = position;
                }

                agent.enabled = true;
                agent.Resume();
                // Set only once per instance, so CheckPathDestination ignores pending paths only
                // during the first 0.2 s of this AI's life.
                if (this.firstDestinationSetTime == 0)
                {
                    this.firstDestinationSetTime = NetworkManager.time;
                }

                this.facePosition = position;
            }
        }
    }

    /// <summary>
    /// Writes only on change, so the debug log shows real changes only.
    /// </summary>
    internal virtual void SetStoppingDistance(float dist)
    {
        if (agent.stoppingDistance != dist)
        {
            if (debugThinking)
            {
                Debug.Log(this.name + " setting stopping distance to: " + dist + " previous: " + agent.stoppingDistance);
            }
            agent.stoppingDistance = dist;
        }
    }

    /// <summary>
    /// Acts only after StopMovement has set stopped, so repeated calls do not resume an agent that
    /// was never stopped here.
    /// </summary>
    internal virtual void ResumeMovement()
    {
        if (stopped)
        {
            if (debugThinking)
            {
                Debug.Log(name + " resuming movement");
            }
            stopped = false;
            agent.Resume();
        }
    }
    internal virtual void StopMovement()
    {
        if (debugThinking)
        {
            Debug.Log(name + " stopping movement");
        }
        stopped = true;
        agent.Stop();
    }
    internal virtual void SetAgentVelocity(Vector3 vel)
    {
        if (debugThinking)
        {
            Debug.Log(this.name + " setting velocity to: " + vel);
        }
        this.agent.velocity = vel;
    }
    internal virtual void SetAgentSpeed(float speed)
    {
        if (agent.speed != speed)
        {
            if (debugThinking)
            {
                Debug.Log(name + " setting speed to: " + speed);
            }
            agent.speed = speed;
        }
    }
    #endregion

    #region Combat
    /// <summary>
    /// Damage an AI deals to itself is ignored.
    /// </summary>
    public override void OnDamaged(Transform attacker, float amount)
    {
        if (attacker != this.transform)
        {
            this.ReactToDamage(attacker, amount);
        }
    }
    /// <summary>
    /// Dead AIs do not react. The subclass hook runs before the forget deadline is set; with
    /// forgetDelay 20 the threat lasts 20 s, or 40 s when in bad shape.
    /// </summary>
    private void ReactToDamage(Transform attacker, float amount)
    {
        if (!dead)
        {
            shotBy = attacker;
            this.threatLevel = ThreatLevel.THREATENED;
            IAmBeingAttackedBy(attacker, amount);
            if (this.isInBadShape)
            {
                forgetTimer = NetworkManager.time + (forgetDelay * 2);
            }
            else
            {
                forgetTimer = NetworkManager.time + forgetDelay;
            }
            if (animQueue)
            {
                animQueue.Play("hit");
            }
        }
    }

    public virtual void IAmBeingAttackedBy(Transform _attacker, float damage)
    {
    }
    public virtual void HelpDefendAgainst(Transform _attacker, float amount)
    {
    }

    public void Attack()
    {
        Attack(null);
    }
    public virtual void Attack(Collider _col)
    {
        SetTarget(_col);
    }
    /// <summary>
    /// Targets the first solid collider whose rigidbody sits on the same layer as the collider. If
    /// none matches, the current target is left unchanged.
    /// </summary>
    public virtual void AttackTransform(Transform t)
    {
        if (!t) return;

        Collider[] cols = t.GetComponentsInChildren<Collider>();
        for (int i = 0; i < cols.Length; i++)
        {
            if (!cols[i].isTrigger && cols[i].attachedRigidbody && cols[i].gameObject.layer == cols[i].attachedRigidbody.gameObject.layer)
            {
                Attack(cols[i]);
                return;
            }
        }
    }
    /// <summary>
    /// The target transform comes from the collider's rigidbody; a null collider clears both target
    /// and targetCollider.
    /// </summary>
    public void SetTarget(Collider _col)
    {
        targetCollider = _col;
        if (targetCollider && targetCollider.attachedRigidbody)
        {
            target = targetCollider.attachedRigidbody.transform;
        }
        else if (targetCollider && targetCollider.rigidbody)
        {
            target = targetCollider.rigidbody.transform;
        }
        else
        {
            target = null;
        }
    }

    #endregion
    #region Thinking
    /// <summary>
    /// Scales the delay by the global AI speed multiplier; for example, 0.25 with a multiplier of 2
    /// waits 0.5 s. StatsUpdate calls AIUpdate every frame once this goes negative, until Think is
    /// called again.
    /// </summary>
    public void Think(float f)
    {
        if (ObjectManager.instance)
        {
            thinkWaitTime = f * ObjectManager.instance.aiSpeedMultiplier;
        }
        else
        {
            thinkWaitTime = f;
        }
    }
    /// <summary>
    /// Subclass hook called from StatsUpdate once the think delay runs out.
    /// </summary>
    public virtual void AIUpdate()
    {

    }
    /// <summary>
    /// Subclass hook called every alwaysUpdateTick seconds.
    /// </summary>
    public virtual void AIAlwaysUpdate()
    {

    }
    /// <summary>
    /// Subclass hook called every frame after the emerge and master checks.
    /// </summary>
    public virtual void AIUpdateFrame()
    {

    }

    public virtual void XOnMouseDown()
    {

    }

    /// <summary>
    /// Releasing the mouse on an enemy tells Interaction to order an attack on it.
    /// </summary>
    public virtual void XOnMouseUp()
    {
        if (isEnemy)
        {
            Interaction.instance.CommandAttack(this);
        }
    }
    internal float lastDestinationSetTime = 0;
    private float lastNotPendingTime = 0;
    private float firstDestinationSetTime = 0;

    /// <summary>
    /// While the path is pending and more than 0.2 s have passed since the first destination, it
    /// measures how long since the path was last not pending. With the defaults, 6 s pending sets
    /// pathStuck, and that can happen again at most every 4 s. Once the path stops pending, the AI
    /// leaves pathPending and the timer restarts.
    /// </summary>
    public void CheckPathDestination()
    {
        if (agent.pathPending)
        {
            if (debugThinking) Debug.Log(this.name + " path pending: " + (NetworkManager.time - lastNotPendingTime));

            if (firstDestinationSetTime != 0 && (NetworkManager.time - firstDestinationSetTime) > 0.2f)
            {
                // Zero means no non-pending moment was seen yet, so the measurement starts now
                // instead of from time 0.
                if (this.lastNotPendingTime == 0)
                {
                    this.lastNotPendingTime = NetworkManager.time;
                }

                if ((NetworkManager.time - lastNotPendingTime) > navigationFuckupPatienceTimer && (NetworkManager.time - lastCalculateForceTime) > calculateForceTimeDelay)
                {
                    Debug.LogWarning(this.name + " path pending for " + (NetworkManager.time - lastNotPendingTime) + " seconds, AI count: " + AI.allAI.Count + " pending count: " + AI.pathPending.Count);
                    pathStuck = true;
                    lastCalculateForceTime = NetworkManager.time;
                }
            }
        }
        else
        {
            if (pathPending.ContainsKey(this))
            {
                pathPending.Remove(this);
            }
            this.lastNotPendingTime = NetworkManager.time;
        }
    }

    public Vector3 lastMoveTarget;
    private bool pathStuck = false;
    private bool enemyCounted = false;

    float lastGoodTime = 0;
    /// <summary>
    /// Returns false only when a computed path is partial, a target collider exists, and more than
    /// 2 s have passed since the last success. It then compares the horizontal gap between the
    /// path's end and the nearest point on the target's bounds with distance. For example, a 3 m
    /// gap against a distance of 2 gives false. A success makes the next 2 s return true without
    /// checking.
    /// </summary>
    public bool CheckPathToTarget(float distance)
    {
        if (debugThinking)
        {
            Debug.Log(this.name + " check path " + distance + " status: " + agent.pathStatus + " pending: " + agent.pathPending);
        }
        if (!agent.pathPending && targetCollider && agent.pathStatus == NavMeshPathStatus.PathPartial && (NetworkManager.time - lastGoodTime > 2.0f))
        {
            Vector3 v = agent.pathEndPosition;
            Vector3 pointOnBounds = targetCollider.ClosestPointOnBounds(v);
            Vector3 diff = v - pointOnBounds;
            diff.y = 0;
            if (debugThinking)
            {
                Debug.Log(this.name + " checking path: " + diff.magnitude + " dist: " + distance + " end point: " + agent.pathEndPosition + " end pos: " + v);
            }
            if (diff.magnitude < distance)
            {
                this.lastGoodTime = NetworkManager.time;
                return true;
            }

            return false;
        }
        else
        {
            return true;
        }
    }

    #endregion
    #region Updates
    private bool rewarded = false;
    private float animationCheckTime = 0;

    /// <summary>
    /// Order matters: the emerge wait, level end and master-side death handling all return before
    /// the think timers and animation run.
    /// </summary>
    public override void StatsUpdate()
    {
        base.StatsUpdate();

        if (emerging)
        {
            if (this.animQueue == null)
            {
                emerging = false;
            }
            else
            {
                if (NetworkManager.time > this.emergeTime)
                {
                    this.emerging = false;
                    this.Think(Random.value * 0.25f);
                }
                else
                {
                    // Returning here also freezes both think timers until emergence ends.
                    return;
                }
            }
        }

        if (Level.instance && Level.instance.Ended ())
        {
            return;
        }

        if (NetworkManager.isMaster)
        {
            if (dead)
            {
                // The kill is logged once per life; AIOnReviveRecycled clears rewarded again.
                if (!rewarded)
                {
                    if (Level.instance && isEnemy)
                    {
                        Level.instance.LogKill(this);
                    }
                    rewarded = true;
                }
                return;
            }

            if (!this.transform)
            {
                return;
            }

            // Targets whose objects were deactivated are dropped so subclasses never chase
            // inactive objects.
            if (this.target && !this.target.gameObject.activeInHierarchy)
            {
                this.target = null;
            }
            if (this.targetCollider && !this.targetCollider.gameObject.activeInHierarchy)
            {
                this.targetCollider = null;
            }
        }

        AIUpdateFrame();
        this.debugTime = NetworkManager.time;
        // Timers run on frame time; only the initial delay passed to Think is scaled by the speed
        // multiplier.
        this.thinkWaitTime -= Time.deltaTime;
        this.alwaysThinkWaitTime -= Time.deltaTime;
        if (this.thinkWaitTime < 0)
        {
            AIUpdate();
        }

        if (alwaysThinkWaitTime < 0)
        {
            // Example: with a tick of 0.1 and a countdown that reached -0.03, the delta becomes
            // 0.13 and the countdown restarts at 0.1 without carrying the overshoot.
            alwaysUpdateDelta = -alwaysThinkWaitTime + alwaysUpdateTick;
            alwaysThinkWaitTime = alwaysUpdateTick;
            AIAlwaysUpdate();
        }

        float slowMultiplier = 1.0f;
        // SLOW halves both agent speed and idle playback rate.
        if (HasEffect(StatsEffect.SLOW)) slowMultiplier = 0.5f;

        // Animations
        if (this.agent && !this.dead && !this.emerging)
        {
            // The value below divides velocity, so a zero is replaced by 1.
            if (animationTargetWalkSpeed == 0)
            {
                Debug.LogError(name + " has a target walk speed of 0! This will give NaNcat");
                animationTargetWalkSpeed = 1.0f;
            }
            if (!(float.IsNaN(agent.velocity.magnitude) || float.IsInfinity(agent.velocity.magnitude)))
            {

                if (NetworkManager.time >= animationCheckTime)
                {
                    float playTime = animationCheckDelay;
                    Vector3 velocity = this.agent.velocity;
                    // Non-master clients use the velocity received in StatsSerializeView, because
                    // their agent is not driven locally.
                    if (!NetworkManager.isMaster)
                    {
                        velocity = networkVelocity;
                    }
                    velocity.y = 0;
                    // Playback rate is velocity over this value. For example, a global modifier of
                    // 1, a target walk speed of 2 and a velocity of 1 play walk at 0.5, and sound
                    // volume is the same ratio clamped to 1.
                    float walkSpeedModifier = animQueue.globalAnimationSpeedModifier * animationTargetWalkSpeed;
                    float mag = velocity.magnitude;
                    if (mag > 0.01f)
                    {
                        if (threatLevel == ThreatLevel.AGGRESSIVE)
                        {
                            playTime = animQueue.Play("walk aggressive", mag / walkSpeedModifier, true, true);
                            SetAgentSpeed(runSpeed * slowMultiplier);
                        }
                        else
                        {
                            playTime = animQueue.Play("walk", mag / walkSpeedModifier, true, true);
                            SetAgentSpeed(walkSpeed * slowMultiplier);
                        }
                        sound.Play("walk", Mathf.Clamp01(mag / walkSpeedModifier));
                    }
                    else
                    {
                        if (threatLevel == ThreatLevel.AGGRESSIVE)
                        {
                            playTime = animQueue.Play("idle aggressive", slowMultiplier, true, true);
                        }
                        else
                        {
                            playTime = animQueue.Play("idle", slowMultiplier, true, true);
                        }
                    }
                    // The next check is never later than animationCheckDelay, even if the clip is
                    // longer.
                    if (playTime > animationCheckDelay)
                    {
                        playTime = animationCheckDelay;
                    }
                    animationCheckTime = NetworkManager.time + playTime;

                }
                TurnToTarget();
            }

        }
    }

    public virtual void TurnToTarget()
    {

    }

    #endregion

    /// <summary>
    /// Assigns an id if needed and appends the spawner's name; that spawner receives SpawnKilled
    /// when this AI is recycled.
    /// </summary>
    public void SpawnedBy(GameObject go)
    {
        spawnedBy = go;
        if (idNumber == 0)
        {
            idNumber = idNumberSequence++;
        }
        this.name = baseName + "-" + idNumber + " (" + go.name + ")";
    }
    /// <summary>
    /// Destruction goes through the same cleanup as recycling.
    /// </summary>
    public override void OnDestroyStats()
    {
        AIOnRecycling();
    }
    /// <summary>
    /// Notifies the spawner, stops counting this enemy, and leaves allAI. An enemy not yet rewarded
    /// is logged as a kill unless noKillDeath is set.
    /// </summary>
    public override void AIOnRecycling()
    {
        base.AIOnRecycling();

        if (spawnedBy)
        {
            spawnedBy.SendMessage("SpawnKilled", gameObject, SendMessageOptions.DontRequireReceiver);
            spawnedBy = null;
        }

        if (enemyCounted)
        {
            if (Level.instance)
            {
                Level.instance.LogDisabled(this);
            }
            enemyCounted = false;
        }

        allAI.Remove(this);

        if (!rewarded && Level.instance && isEnemy && !noKillDeath)
        {
            Level.instance.LogKill(this);
            rewarded = true;
        }

        waveSpawn = false;
        ResetExclude();
    }
    /// <summary>
    /// Clears rewarded so the next death is logged again, and drops any path left from the previous
    /// life.
    /// </summary>
    public override void AIOnReviveRecycled()
    {
        base.AIOnReviveRecycled();
        rewarded = false;
        creationTime = NetworkManager.time;
        if (agent)
        {
            agent.ResetPath();
        }
    }
    /// <summary>
    /// Read order must match write order: velocity first, then waveSpawn.
    /// </summary>
    public override void StatsSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.isReading)
        {
            networkVelocity = (Vector3)stream.ReceiveNext();
            waveSpawn = (bool)stream.ReceiveNext();
        }
        else
        {
            stream.SendNext(this.agent.velocity);
            stream.SendNext(waveSpawn);
        }
    }

    public virtual void AIOnMasterClientSwitched(PhotonPlayer newMaster)
    {

    }

    /// <summary>
    /// Only a client that has just become master and has an agent runs the subclass hook.
    /// </summary>
    public void OnMasterClientSwitched(PhotonPlayer newMaster)
    {
        if (agent)
        {
            if (NetworkManager.isMaster)
            {
                Debug.Log(this.name + " resuming!");
                AIOnMasterClientSwitched(newMaster);
            }
        }
    }

    /// <summary>
    /// Zero means unassigned; ids are handed out from idNumberSequence in Wakeup or SpawnedBy.
    /// </summary>
    private int idNumber = 0;
}

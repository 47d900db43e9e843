/*
 * Paired portal components: an entrance that, after a trigger hit, moves nearby rigidbodies to its
 * linked exit. PortalTrigger calls TriggerHit, which only raises a flag. Update then checks that
 * both portals are active and that the cooldown has passed, and starts the Teleport coroutine.
 * Target places the portal object within tether range of this object, and LateUpdate snaps it to
 * the ground by raycast, enabling the portal once ground is found. The static entrance and exit
 * properties link the pair through the isExit flag.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Portal : MonoBehaviour {

    /// <summary>
    /// Cached by the entrance and exit properties and refilled on access whenever null, which in
    /// Unity includes a destroyed object.
    /// </summary>
    static Portal _entrance;
    static Portal _exit;

    public bool isExit = false;

    public bool portalActive = false;
    public GameObject portal;
    public Portal portalExit;
    public GameObject activeEffect;
    public LayerMask affected;
    public LayerMask triggered;
    public LayerMask layerGround;

    private Stats stats;

    /// <summary>
    /// Start and Enable overwrite this with the current time, so the cooldown in Update counts from
    /// there.
    /// </summary>
    private float lastPortalTime = -1000;
    public float grabRadius = 2;
    public float tetherRange = 5f;
    private float animationDelay = 1.2f;
    public float timeBetweenPortals = 4f;

    private bool effectActive = false;
    private TurretAI turret;
    private TurretGimbal gimbal;
    public bool activateMe = false;
    private bool teleporting = false;

    private bool grounded = false;
    private bool lastGroundedSet = false;
    private Vector3 lastGrounded;

    public Transform expandTransform;
    private float expandStart = -10;
    private float baseScale = 5f;
    private float minScale = 1f;
    private float effectSpeed = 2f;

    public static Portal entrance {
        get {
            if (_entrance == null) {
                // The scan keeps the last matching Portal it meets, not the first.
                foreach (Portal p in FindObjectsOfType(typeof(Portal))) {
                    if (!p.isExit) {
                        _entrance = p;
                    }
                }
            }
            return _entrance;
        }
    }

    public static Portal exit {
        get {
            if (_exit == null) {
                foreach (Portal p in FindObjectsOfType(typeof(Portal))) {
                    if (p.isExit) {
                        _exit = p;
                    }
                }
            }
            return _exit;
        }
    }

    void Start() {
        stats = GetComponent<Stats>();
        turret = GetComponent<TurretAI>();
        gimbal = GetComponent<TurretGimbal>();
        // An entrance cannot fire until timeBetweenPortals seconds after it starts.
        lastPortalTime = NetworkManager.time;
        lastGrounded = portal.transform.position;

        // Links entrance and exit both ways, so the pair connects whichever object starts first.
        if (!isExit && !portalExit) portalExit = exit;
        if (isExit && entrance != null && entrance.portalExit == null) entrance.portalExit = this;

        if (!portalActive) Disable();
    }

    public void Enable() {
        // The guard keeps repeated calls from restarting the cooldown; clearing grounded makes
        // LateUpdate snap the portal to the ground again.
        if (!portalActive) {
            portalActive = true;
            portal.SetActive(true);
            grounded = false;
            lastPortalTime = NetworkManager.time;
        }
    }

    public void Disable() {
        portalActive = false;
        DisableEffect();
        portal.SetActive(false);
    }

    public void EnableEffect() {
        if (!effectActive) {
            effectActive = true;
            activeEffect.SetActive(true);
        }
    }

    public void DisableEffect() {
        if (effectActive) {
            effectActive = false;
            activeEffect.SetActive(false);
        }
    }

    public void TriggerHit(Transform t) {
        activateMe = true;
    }

    void Update() {

        #region effects
        // An entrance shows its effect only when it and a linked, active exit are both active; an
        // exit shows it whenever it is active.
        if (!isExit) {
            if (portalActive && portalExit != null && portalExit.portalActive && portalExit.isExit) {
                EnableEffect();
            }
            else {
                DisableEffect();
            }
        }
        else if (portalActive) {
            EnableEffect();
        }
        else {
            DisableEffect();
        }
        #endregion

        // Cooldown example: with timeBetweenPortals 4 and a last teleport at time 10, a new one
        // can start only after time 14.
        if (!isExit && portalActive && activateMe && !teleporting && portalExit != null && portalExit.portalActive && portalExit.isExit && NetworkManager.time > lastPortalTime + timeBetweenPortals) {
            // The flag is cleared once all conditions pass, even if nothing is found; while any
            // condition fails it stays set and is retried every frame.
            activateMe = false;

            LayerMask tlayers = triggered;
            LayerMask alayers = affected;
            // While a player is mounted on this object's turret, the player layer bit is cleared
            // from both masks so the player is neither a trigger nor moved.
            if (turret.playerMounted) {
                Debug.Log("mounted turret... ignore player");
                tlayers = tlayers & ~(1 << Player.playerLayer);
                alayers = alayers & ~(1 << Player.playerLayer);
            }

            // A teleport starts only if a triggering collider lies within grabRadius of the portal
            // object.
            List<Collider> found = Controllable.FindAllNearby(portal.transform, tlayers, grabRadius);
            if (found.Count > 0) {
                StartCoroutine(Teleport(alayers));
                lastPortalTime = NetworkManager.time;
            }
        }
    }

    public IEnumerator Teleport(LayerMask aff) {

        Expand();
        teleporting = true;
        yield return new WaitForSeconds(animationDelay);
        portalExit.AnimateIncoming();

        // The area is scanned again after the delay with the affected mask, so only what is there
        // now is moved.
        List<Collider> found = Controllable.FindAllNearby(portal.transform, aff, grabRadius);

        // Several colliders can share one rigidbody; this set makes sure each rigidbody is moved
        // only once.
        HashSet<Transform> processed = new HashSet<Transform>();

        for (int i=0; i<found.Count; i++) {

            if (found[i]) {
                Rigidbody r = found[i].rigidbody;
                if (!r) r = found[i].attachedRigidbody;
                if (r) {
                    Transform ft = r.transform;
                    if (!processed.Contains(ft)) {

                        processed.Add(ft);

                        TurretAI turret = ft.GetComponent<TurretAI>();
                        // Mounted turrets and turret bases stay in place, but they are still
                        // marked as processed.
                        if (turret && (turret.playerMounted || turret.turretBase)) continue;

                        ft.position = portalExit.portal.transform.position;

                        if (ft.gameObject.GetComponent<NavMeshAgent>() != null) ft.gameObject.AddComponent<Birth>();

                        // Moves are staggered by 0.1 s each, so teleporting stays true longer as
                        // more objects are moved.
                        yield return new WaitForSeconds(0.1f);
                    }
                }
            }
        }

        teleporting = false;
    }

    public void Target(Vector3 position) {

        if (portal && !teleporting) {

            grounded = false;

            // Example: tetherRange 5 with boostMultiplier 2 gives 5; a farther target is clamped
            // to 5 units along the direction from this object.
            float distance = tetherRange * stats.boostMultiplier / 2;
            Vector3 targetDirection = position - transform.position;
            if (targetDirection.magnitude < distance) {
                portal.transform.position = position;
            }
            else {
                portal.transform.position = transform.position + targetDirection.normalized * distance;
            }

            if (gimbal) gimbal.TargetTransform(portal.transform);
        }
    }

    void LateUpdate() {
        #region vertical snap
        if (!grounded) {

            RaycastHit hit;
            // The ray starts 1 unit above the portal and reaches 10 down, so it finds ground from
            // 1 above to 9 below.
            Ray groundRay = new Ray(portal.transform.position + Vector3.up, -Vector3.up);

            if (Physics.Raycast(groundRay, out hit, 10f, layerGround)) {
                portal.transform.position = hit.point + Vector3.up * 0.02f;
                //raise portal exit
                if (isExit) portal.transform.position += Vector3.up*4;
                grounded = true;
                lastGrounded = portal.transform.position;
                lastGroundedSet = true;

                if (!portalActive) Enable();
            }
            else if (lastGroundedSet) {
                portal.transform.position = lastGrounded;
                grounded = true;
            }
            else if (portalActive) {
                Disable();
            }
        }
        #endregion

        // The scale follows sin over 0..π. With effectSpeed 2 a pulse lasts about 1.57 s and goes
        // 1 to 5 to 1; an expandStart of -10 leaves it at minScale.
        if (expandTransform) expandTransform.localScale = (minScale + (baseScale - minScale) * Mathf.Sin(Mathf.Clamp(effectSpeed*(NetworkManager.time - expandStart), 0, Mathf.PI))) * Vector3.one;
    }

    public void AnimateIncoming() {
        // Calls any Expand method on the exit's portal object and its children.
        portal.BroadcastMessage("Expand");
    }

    void OnDrawGizmosSelected() {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(portal ? portal.transform.position : transform.position, grabRadius);
    }

    public void Expand() {
        expandStart = NetworkManager.time;
    }

}

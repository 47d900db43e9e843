/*
 * Runs a pooled mine projectile that settles onto the ground, arms, and then detonates on contact.
 * Start hides its collider and grounded renderers. LateUpdate casts down until it finds ground,
 * then snaps the mine there, shows it and plays "arm". The Arm call enables the trigger once that
 * clip ends. On the master, an affected rigidbody entering the trigger starts the detonate clip
 * and mirrors it to the other clients. Every client explodes when the clip time has passed, but
 * only the master deals the area damage. Reset clears the state and reruns Start so that a
 * recycled mine goes through the same sequence.
 */
using UnityEngine;

public class Mine : Projectile {

    /// <summary>
    /// Set once detonation starts; it blocks further triggering and lets Update count down to
    /// boomTime.
    /// </summary>
    private bool boom = false;
    public GameObject explosionEffects;
    private float boomTime;
    public GameObject model;
    private bool grounded = false;
    private bool armed = false;
    public float radius = 5f;
    public Renderer[] groundedRenderers;
    public int mineDamage = 50;
    private AnimationQueue animQueue;
    private PhotonView photonView;
    public LayerMask layerGround;
    public GameObject groundEffect;
    /// <summary>
    /// Guards Explode, because Update keeps calling it until the mine is recycled.
    /// </summary>
    private bool exploding;
    private string baseName;

    public void Awake()
    {
        animQueue = GetComponent<AnimationQueue>();
        photonView = GetComponent<PhotonView>();
    }

	public void Start () 
    {
        collider.enabled = false;
        if (baseName == null) baseName = transform.name;	//a reset mine starts again: one suffix
        // Appends a random suffix from 0 to 999 to the base name.
        transform.name = baseName + "-" + Mathf.FloorToInt(Random.value * 999f);
        for (int i = 0; i < groundedRenderers.Length; i++)
        {
            groundedRenderers[i].enabled = false;
        }
	}

    private void LateUpdate()
    {
        if (!grounded)
        {
            // Starts one unit above the mine so that ground at or slightly above it is still
            // found, and searches 10 units down.
            Ray ray = new Ray(transform.position + Vector3.up, -Vector3.up);
            RaycastHit hit = new RaycastHit();
            if (Physics.Raycast(ray, out hit, 10f, layerGround))
            {
                transform.position = hit.point;
                // Keeps the mine's facing while aligning its up axis with the surface normal.
                transform.rotation = Quaternion.LookRotation(transform.forward, hit.normal);
                grounded = true;
                if (groundEffect)
                {
                    RecycleManager.instance.InstantiateGameObject(groundEffect, transform.position, transform.rotation);
                }
                for (int i = 0; i < groundedRenderers.Length; i++)
                {
                    groundedRenderers[i].enabled = true;
                }
                animQueue.Play("arm");
                // Arming waits for the full arm clip to finish.
                Invoke("Arm", animQueue.GetLength("arm"));
            }
        }

    }

    public override void Reset()
    {
        base.Reset();
        armed = false;
        boom = false;
        grounded = false;
        exploding = false;
        if (collider)
        {
            collider.enabled = false;
        }
        // Reruns Start so that the collider is disabled again and the name is rebuilt from the
        // stored baseName.
        Start();
    }

    public void Arm()
    {
        armed = true;
        if (collider)
        {
            collider.enabled = true;
        }
    }

    public void OnTriggerEnter(Collider coll)
    {

        if (!armed)
        {
            return;
        }
        if (coll.isTrigger)
        {
            return;
        }
        // Only the master decides detonation; the other clients learn of it through RPCDetonate.
        if (!NetworkManager.isMaster)
        {
            return;
        }
        if (!boom)
        {
            Rigidbody check = coll.attachedRigidbody;
            if (!check)
            {
                check = coll.rigidbody;
            }
            if (check)
            {
                // The layer is taken from the rigidbody's object, not from the touching collider.
                if ((1 << check.gameObject.layer & affect.value) != 0)
                {
                    boom = true;
                    boomTime = NetworkManager.time + animQueue.GetLength("detonate");
                    animQueue.Play("detonate");
                    if (NetworkManager.connected)
                    {
                        photonView.RPC("RPCDetonate", PhotonTargets.OthersBuffered);
                    }
                }
            }
        }
    }
    [RPC]
    private void RPCDetonate()
    {
        boom = true;
        boomTime = NetworkManager.time + animQueue.GetLength("detonate");
        animQueue.Play("detonate");
    }
	
	// Update is called once per frame
	private void Update () 
    {
        ShowBlissIndicator();

        if(boom && NetworkManager.time > boomTime)
        {
            // Fires on every client once the detonate clip has run, whether the timer was set
            // locally or through the RPC.
            Explode();
        }
	}

    private void Explode()
    {
        if(exploding)
        {
            return;
        }
        exploding = true;

        // Drops a pending Arm call so that a recycled mine does not arm early.
        CancelInvoke();
        if (NetworkManager.isMaster)
        {
            // The area damage uses mineDamage, which replaces the projectile's damage field first.
            damage = mineDamage;
            AreaDamage(radius);
        }

        RecycleManager.instance.InstantiateGameObject(explosionEffects, transform.position, Quaternion.identity);
        BroadcastMessage("OnRecycling", SendMessageOptions.DontRequireReceiver);
        Recycle();
    }

    private void OnDrawGizmosSelected()
    {
        Color c = Color.red;
        Gizmos.color = c;
        Gizmos.DrawWireSphere(transform.position, radius / 2f);
        c.a = 0.5f;
        Gizmos.color = c;
        Gizmos.DrawWireSphere(transform.position, radius);
    }

    void OnDeployBy(Player p)
    {
        owner = p.transform;
    }
}

/*
 * A MonoBehaviour that stamps a circle of positive or negative bliss, set by the sign of
 * boostAmount, onto the BlissManager grid around its floored position. It registers with the
 * manager in Start and removes itself in OnDestroy. Any change of position, range or amount, and
 * every Enable or Disable, queues a rectangle for the manager to recalculate rather than editing
 * the grid. Enable and Disable also switch the visual effects. Recycling hooks call both, and
 * LateUpdate keeps the ground effect resting on the terrain below.
 */
using UnityEngine;

public class Booster : MonoBehaviour {

	public bool boostEnabled = true;
	public int range = 10;
	public float expansionSpeed = 20.0f;
	public GameObject effects;
	public int boostAmount = 1;

	public Animation anim;
	public Renderer boostGroundEffect;
	private LayerMask groundLayer;

	public Transform checkTransform;

	Vector3 lastBoostPosition = Vector3.zero;
	float lastBoostCheck = 0;
	float lastRange = 0;
	float lastBoostAmount = 0;

	[HideInInspector]
	public bool boostingPlayer = false;


	public void Awake () {
		if (Application.isPlaying) {
			// A bitmask for raycasts that turns the layer index into its bit.
			groundLayer = 1 << LayerMask.NameToLayer ("GROUND");
			if (!boostEnabled) {
				if (effects) {
					effects.SetActive(false);
				}
				if (anim) {
					anim.Stop();
				}
				if (boostGroundEffect) {
					boostGroundEffect.enabled = false;
				}
			}
			if (boostGroundEffect) {
				initialLocalPos = boostGroundEffect.transform.localPosition;
			}
		}

		// Values no real booster has, so the first Update always sees a change and queues its
		// footprint.
		lastRange = -1;
		lastBoostAmount = -1;
	}

	/// <summary>
	/// Floors x and z onto the integer grid, using checkTransform when set, so the manager and this
	/// booster agree on the centre cell.
	/// </summary>
	public Vector3 GetIntPosition () {
		Vector3 myPos = checkTransform ? checkTransform.position : transform.position;
		myPos.x = Mathf.FloorToInt (myPos.x + 0.0001f);
		myPos.z = Mathf.FloorToInt (myPos.z + 0.0001f);

		return myPos;
	}
	
	public void Update () {	
		if (!Application.isPlaying) return;

		if (boostEnabled && NetworkManager.time-lastBoostCheck > 1) {
			
			Vector3 myPos = GetIntPosition();

			Vector3 diff = myPos - lastBoostPosition;

			diff.y = 0;

			if (diff.magnitude > 0.5f || lastRange != range || lastBoostAmount != boostAmount) {

				// The rectangle covers both the old and new footprints. For example, moving from x
				// 0 to 5 with range 10 gives minx -11 and width 5+11+11 = 27, spanning -11 to 16,
				// so the old cells clear and the new ones fill in one rebuild.
				float minx = Mathf.Min (lastBoostPosition.x, myPos.x) - (range+1);
				float minz = Mathf.Min (lastBoostPosition.z, myPos.z) - (range+1);

				float diamx = Mathf.Max (lastBoostPosition.x, myPos.x) - minx + (range+1);
				float diamz = Mathf.Max (lastBoostPosition.z, myPos.z) - minz + (range+1);
				BlissManager.instance.QueueRecalculateBoost(new Rect(minx,minz,diamx,diamz));
				lastBoostPosition = myPos;
				lastRange = range;
				lastBoostAmount = boostAmount;
			}
		}
	}

	public void BoostPlayer () {
		if (boostAmount == 0) return;

		if (!boostingPlayer) {
			boostingPlayer = true;
			if (effects) {
				effects.SetActive (true);
			}
		}
	}



	/// <summary>
	/// Does nothing when boostAmount is 0 or the booster is already on. Otherwise it shows the
	/// effects, queues its footprint and sends OnBoosted to every rigidbody whose collider lies
	/// within range.
	/// </summary>
	public void Enable () {
		boostingPlayer = false;
		if (boostAmount == 0) return;

		if (!boostEnabled) {
			if (boostGroundEffect) {
				boostGroundEffect.enabled = true;
			}
			if (anim) {
				anim.Play ();
			}
			boostEnabled = true;
			if (effects) {
				effects.SetActive (true);
			}

			lastBoostPosition = transform.position;
			Vector3 myPos = transform.position;
			
			lastRange = range;
			lastBoostAmount = boostAmount;

			BlissManager.instance.QueueRecalculateBoost(new Rect(myPos.x - (range+1), myPos.z - (range+1), range*2+2, range*2+2));

			//Kick any bubbles that are already boosting
			Collider[] cols = Physics.OverlapSphere (transform.position, range);
			for (int i=0;i<cols.Length;i++) {
				Rigidbody rb = cols[i].attachedRigidbody;
				if (!rb) {
					rb = cols[i].rigidbody;
				}
				if (rb) {
					rb.SendMessage ("OnBoosted", SendMessageOptions.DontRequireReceiver);
				}
			}
		}
	}

	public void Disable () {
		Disable (false);
	}

	public void Disable (bool destroy) {

		boostingPlayer = false;
		
		if (boostEnabled) {
			if (boostGroundEffect) {
				boostGroundEffect.enabled = false;
			}

			if (anim) {
				anim.Stop ();
			}
			boostEnabled = false;
			if (effects) {
				effects.SetActive (false);
			}

			// Uses the last registered position, since that is where the footprint sits in the
			// grid.
			Vector3 myPos = lastBoostPosition;
			if (BlissManager.instance) {
				BlissManager.instance.QueueRecalculateBoost(new Rect(myPos.x - (range+1), myPos.z - (range+1), range*2+2, range*2+2));
			}
		}
	}

	bool quitting = false;

	void Start () {
		BlissManager.instance.RegisterBooster (this);

	}

	void OnApplicationQuit () {
		quitting = true;
	}

	void OnDestroy () {
		// Skipped during application quit, when the manager may already be gone.
		if (!quitting) {
			Disable (true);
			if (BlissManager.instance) {
				BlissManager.instance.RemoveBooster (this);
			}
		}
	}
	
	void OnRecycling () {
		Disable ();
	}
	
	void OnReviveRecycled () {
		if (boostAmount != 0 ){
			Enable();
		}
	}

	Vector3 lastGroundPos;
	Vector3 initialLocalPos;
	public void OnDrawGizmosSelected () {

		Gizmos.color = Color.magenta;
		Gizmos.DrawWireSphere (transform.position, range);
	}
	
	public void LateUpdate () {
		// Only when the booster moved: the effect returns to its authored offset, and a ray is
		// cast from 1 unit above it down up to 10 units onto the ground layer. It is then placed
		// 0.025 above the hit, with its forward axis set to the cross of world right and the
		// surface normal.
		if (boostGroundEffect && lastGroundPos != transform.position) {
			lastGroundPos = transform.position;
			boostGroundEffect.transform.localPosition = initialLocalPos;
			Ray ray = new Ray (boostGroundEffect.transform.position + Vector3.up, -Vector3.up);
			RaycastHit hit = new RaycastHit();
			if (Physics.Raycast (ray, out hit, 10, groundLayer)) {
				boostGroundEffect.transform.position = hit.point + Vector3.up * 0.025f;
				boostGroundEffect.transform.rotation = Quaternion.LookRotation (Vector3.Cross (Vector3.right, hit.normal));
			}
		}
	}
	
}

/*
 * A one-shot level trigger. When a rigidbody on a layer in affectedBy enters, and the player's
 * carried-turret conditions pass, Fire records a start time. LateUpdate then waits triggerTime
 * seconds of NetworkManager.time and applies every effect once: it toggles objects, opens and
 * closes gates, plays a clip and sends a message. Calling Fire directly skips all the entry
 * checks.
 */
using UnityEngine;

public class TriggerEvent : MonoBehaviour {
	public GameObject[] destroyMe;
	public GameObject[] activateMe;
	public Gate[] openMe;
	public Gate[] closeMe;
	public LayerMask affectedBy;
	public float triggerTime;
	public bool triggerWin;
	
	bool triggered;
	bool fired;
	
	public GameObject messageMe;
	public string messageFunction;
	public string messageValue;
	
	public AudioClip playSound;
	public Transform playSoundWhere;
	public bool shuttleSpeech;
	
	public bool mustBeCarryingSomething;
	public bool mustNotBeCarryingSomething;
	public string mustCarryTurret = string.Empty;
	public string mustNotCarryTurret = string.Empty;
	
	void Start() {
		// activateMe starts hidden so that firing can reveal it.
		foreach (GameObject o in activateMe) {
			o.SetActive(false);
		}
	}
	
	public void OnTriggerEnter(Collider col) {
		// Once triggered, later entries are ignored, even while the delay is still running.
		if (fired || triggered) return;
		if (col.attachedRigidbody) {
			
			// The layer comes from the rigidbody's object, not the collider's. For example, layer
			// 8 gives a mask of 256, which passes only if bit 8 is set in affectedBy.
			int layerMask = 1 << col.attachedRigidbody.gameObject.layer;
			
			if ((layerMask & affectedBy) != 0) {
				
				if (mustBeCarryingSomething) {
					if (!Player.me.currentTurret) return;
				}
				
				if (mustNotBeCarryingSomething) {
					if (Player.me.currentTurret) return;
				}
				
				// An empty name turns this check off. Otherwise the player must carry a turret
				// with exactly that researchName.
				if (mustCarryTurret != null && mustCarryTurret != string.Empty) {
					if (Player.me.currentTurret == null || Player.me.currentTurret.researchName != mustCarryTurret) return;
				}
				
				if (mustNotCarryTurret != null && mustNotCarryTurret != string.Empty) {
					if (Player.me.currentTurret != null && Player.me.currentTurret.researchName == mustNotCarryTurret) return;
				}
				
				Fire();
			}
		}
	}

	public void Fire() {
		triggered = true;
		triggerStart = NetworkManager.time;
	}
	
	float triggerStart;
	public void LateUpdate() {
		// The comparison is strictly greater, so even with triggerTime 0 this waits until time has
		// moved past triggerStart.
		if (triggered && !fired && NetworkManager.time > triggerStart + triggerTime) {
			fired = true;
			foreach (GameObject o in destroyMe) {
				o.SetActive(false);
			}
			
			foreach (GameObject o in activateMe) {
				o.SetActive(true);
			}
			
			foreach (Gate o in openMe) {
				o.Open();
			}
			
			foreach (Gate o in closeMe) {
				o.Close();
			}
		
			if (playSound) {
				// Shuttle speech takes priority. Without playSoundWhere, the clip plays at this
				// trigger's position.
				if (shuttleSpeech) {
					Shuttle.instance.SaySomething(playSound);	
				} else if (playSoundWhere) {
					AudioSource.PlayClipAtPoint(playSound, playSoundWhere.position);
				} else {
					AudioSource.PlayClipAtPoint(playSound, transform.position);
				}
			}
			
			if (messageMe != null && messageFunction != null && messageFunction != string.Empty) {
				messageMe.SendMessage(messageFunction, messageValue);	
			}
		
		}
	}
	
	void OnDrawGizmosSelected() {
		// Red marks objects that are hidden or opened, and green marks those that are shown or
		// closed.
		Gizmos.color = Color.red;
		foreach (GameObject o in destroyMe) {
			if (o) {
				Gizmos.DrawCube(o.transform.position, Vector3.one);
			}
		}
		
		foreach (Gate o in openMe) {
			if (o) {
				Gizmos.DrawCube(o.transform.position, Vector3.one);
			}
		}
		
		Gizmos.color = Color.green;
		foreach (GameObject o in activateMe) {
			if (o) {
				Gizmos.DrawCube(o.transform.position, Vector3.one);
			}
		}
		
		foreach (Gate o in closeMe) {
			if (o) {
				Gizmos.DrawCube(o.transform.position, Vector3.one);
			}
		}
	}
	
}

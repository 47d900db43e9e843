/*
 * Aims a turret at a world point, lookTarget, by turning a pan pivot about its local Y axis and a
 * tilt pivot about its local X axis. LateUpdate picks that point each frame from a collider, a
 * transform, the local player's cursor target or a mounted player's networked target point.
 * RotateGimbal turns it into pan and tilt angles, clamps them and passes them to TurnToAngles.
 * With fireParabola set, it first searches for a launch angle whose arc reaches the target's
 * height. GimbalSerializeView shares lookTarget over Photon.
 */
using UnityEngine;

public class TurretGimbal : MonoBehaviour {
private Collider m_Target;
private Transform m_TargetTransform;
private bool newTarget;

public TurretGimbal() {
}
/// <summary>
/// Target and TargetTransform are exclusive: each clears the other source and sets newTarget, so
/// the next parabola aim is solved twice.
/// </summary>
public void TargetTransform(Transform t) {
m_Target = null;
m_TargetTransform = t;
newTarget = true;
}

public void Target(Collider c) {
    m_Target = c;
    m_TargetTransform = null;
    newTarget = true;
}

    public Transform turretBase;
    public Transform panPivot;      
    public Transform tiltPivot;        
    public Transform endOfBarrel;           

    public float m_PitchSpeed = 1f;         // Pitch rotation speed.
	public float m_PanSpeed = 0.5f;		    // Yaw rotation speed.
	
	float m_Pan;							// Horizontal angle.
	float m_Tilt;							// Vertical angle.

	public float maxTilt = 360;
	public float minTilt = -360;
	
	public float minPan = -45;
	public float maxPan = 45;

	public bool fireParabola;
	float projectileSpeed = 10;
	
	public Transform testTransform;

	public float panDistance;
	public float tiltDistance;
	
	TurretAI turret;

	internal bool followMouse = false;

	/// <summary>
	/// Readers keep the received point only when the turret is not network-player-controlled,
	/// because LateUpdate aims such turrets at the player's networkTargetPoint.
	/// </summary>
	public void GimbalSerializeView (PhotonStream stream, PhotonMessageInfo info) {
		if (stream.isWriting) {
			stream.SendNext(lookTarget);
		} else {
			Vector3 newTarget = (Vector3)stream.ReceiveNext();
			if (!turret || (turret && !turret.networkPlayerControlled)) {
				lookTarget = newTarget;
			}
		}
	}

	void Awake () {
		turret = GetComponent<TurretAI> ();
		lookTarget = transform.position + transform.forward;
		if (testTransform) {
			TargetTransform (testTransform);
		}
		turret = GetComponent<TurretAI>();
	}
	
	void Start () {
		// projectileSpeed stays at 10 unless a ProjectileAttack on this object supplies one.
		weapon = GetComponent<Weapon>();
		if (fireParabola) {
			ProjectileAttack projAttack = GetComponent<ProjectileAttack>();
			if (projAttack != null) {
				projectileSpeed = projAttack.projectileSpeed;
			}
		}
	}
	
	public bool limitPan = false;
	
	/// <summary>
	/// Gives the projectile's height after it travels distance horizontally: d·tanθ −
	/// g·d²/(2v²cos²θ). For example, at 45°, v = 10, g = 9.81 and d = 10, this is 10 − 9.81 = 0.19.
	/// </summary>
	float CalculateY (float fireAngle, float distance) {
		float rad = fireAngle * Mathf.Deg2Rad;
		float sin = Mathf.Sin(rad);
		float cos = Mathf.Cos(rad);
		float gravity = -Physics.gravity.y;
		//Calculate the Y coordinate
		return distance * sin / cos - gravity * distance * distance / (2 * projectileSpeed * projectileSpeed * cos * cos);
	}
	
	internal Vector3 lookTarget;
	Weapon weapon;
	
	void LateUpdate () {
		
		if (turret != null && turret.upgrading) {
			return;
		}
		
		if (turret != null && turret.pickingUp) {
			return;
		}
		
		Vector3 aimAt = lookTarget;
		
		if (turret && turret.networkPlayerControlled) {
				if (weapon && weapon.turret.playerMounted) {
					aimAt = weapon.turret.playerMounted.networkTargetPoint;
				} else if (weapon && weapon.turret.playerDirectControl) {
					aimAt = weapon.turret.playerDirectControl.networkTargetPoint;
				}
		} else if (NetworkManager.isMaster || (NetworkManager.connected && followMouse && weapon && weapon.turret && ((weapon.turret.playerMounted && weapon.turret.playerMounted.photonView.isMine) || (weapon.turret.playerDirectControl && weapon.turret.playerDirectControl.photonView.isMine)))) {
					if ((m_Target != null && m_Target.gameObject.activeInHierarchy) || followMouse) {
							if (followMouse) {
								if (Interaction.instance.targetCollider && Interaction.instance.targetCollider.gameObject) {
								// The target's layer bit is tested against the weapon's affect
								// mask and the inexact-targetting mask. An affected, exact target
								// is aimed at by its position; anything else is aimed at by the
								// raycast hit point.
								int targetLayerChoice = 1 << Interaction.instance.targetCollider.gameObject.layer;
								LayerMask inexactTargetting = ObjectManager.instance.inexactTargettingMask;
								if (!Interaction.instance.attackGround && Interaction.instance.targetCollider != null && weapon != null && (targetLayerChoice & weapon.affect) != 0 && (targetLayerChoice & inexactTargetting) == 0) {
									aimAt = Interaction.instance.targetCollider.transform.position;
								} else {
									aimAt = Interaction.instance.targetHit.point;
								}
								} else {
									aimAt = Interaction.instance.targetHit.point;
								}
							} else {
								aimAt = m_Target.bounds.center;
							}
					} else if (m_TargetTransform != null && m_TargetTransform.gameObject.activeInHierarchy) {
						aimAt = m_TargetTransform.position;
					}
		}
		
		lookTarget = aimAt;
		
		RotateGimbal();
	}

	internal bool instantTurn;
	
	internal void SnapTo (Vector3 target) {
		bool oldSnap = instantTurn;
		lookTarget = target;
		instantTurn = true;
		RotateGimbal();
		instantTurn = oldSnap;
	}
	
	internal void NetworkLook (Vector3 target) {
		lookTarget = target;
	}
	
	Quaternion targetRotation;
	
	void RotateGimbal () {
		Vector3 aimAt = lookTarget;

		float yOffset = 0;
		if (fireParabola) {
			// toTarget runs from the target to the pivot, so targetHeight is the target's height
			// above the pan pivot.
			Vector3 toTarget  = panPivot.position - lookTarget;
			float targetHeight = -toTarget.y;  // y-component of toTarget vector
			toTarget.y = 0;
			float distance = toTarget.magnitude;
			
	        // **** Search for our firing angle ****
	        int iterations = 20;
	        
	        //Start from the last firing angle
			float best = lastTiltOffset;
			float bestError = Mathf.Abs(targetHeight - CalculateY(best, distance));
			
			float stepAmount = 1;
			float angleMod = 1.2f;
			// stepAmount is multiplied by the chosen factor. The step grows by 1.2 while one
			// direction keeps helping, and it shrinks and reverses when −1/1.2 wins. From a step
			// of 1, choosing 1.2 moves best by 1.2; choosing −1/1.2 next moves it by −1.
			float[] steps = new float[]{-angleMod,-1f/angleMod, 0, 1f/angleMod, angleMod};
			float threshold = 0.02f;

			// Stops after 20 rounds, at an error of 0.02 or less, or when no trial improves; best
			// is used either way.
			while (iterations > 0 && bestError > threshold) {
				iterations --;
				
				//No better angle by default
				int angleSelect = -1;
				
				//See if anything's an improvement
				for (int i = 0;i < steps.Length; i ++) {
					float thisError = Mathf.Abs(targetHeight - CalculateY(best + stepAmount * steps[i], distance));
					if (thisError < bestError) {
						angleSelect = i;
						bestError = thisError;
					}
				}
				
				//Can't improve any angle
				if (angleSelect == -1) {
					break;
				}

				//Only move if we're not at the best angle
				if (steps[angleSelect] != 0) {
					best += stepAmount * steps[angleSelect];
					stepAmount *= steps[angleSelect];
				}
			}
			yOffset = best;
		}
		
        // Stays zero when fireParabola is off; it seeds the next search and the gizmo arc.
        lastTiltOffset = yOffset;
		
		//Modify the endofbarrel transform's point to match that of the parabola
		if (fireParabola) {
			// Replaces the aim point's height so that a straight line from the pan pivot rises at
			// the launch angle, and the normal look rotation then follows the arc's start.
			Vector3 fromEOBToTarget = aimAt - panPivot.position;
			fromEOBToTarget.y = 0;
			fromEOBToTarget.y = fromEOBToTarget.magnitude * Mathf.Tan (yOffset * Mathf.Deg2Rad);
			aimAt = panPivot.position + fromEOBToTarget;
		}

		Vector3 panDir = aimAt - panPivot.position;
		Vector3 tiltDir = aimAt - tiltPivot.position;
		
		//Rotation of parent folded into our desired Rotation
		Quaternion lookRotationPan = Quaternion.Inverse(panPivot.transform.parent.rotation) * Quaternion.LookRotation(panDir, panPivot.up);
		targetRotation = lookRotationPan;
		Quaternion lookRotationTilt = Quaternion.Inverse(tiltPivot.transform.parent.rotation) * Quaternion.LookRotation(tiltDir, tiltPivot.forward);


		
		
		
		
//Set the pan and tilt
		float pan = targetRotation.eulerAngles.y;
		
		float tilt = lookRotationTilt.eulerAngles.x;
		
		// The change from the current local tilt is wrapped and clamped to minTilt..maxTilt, so
		// the limits bound each step, not the absolute tilt.
		float tiltDiff = tilt - tiltPivot.transform.localEulerAngles.x;
		tiltDiff = Tools.WrapAngle(tiltDiff);
		
		if (tiltDiff > maxTilt) {
			tiltDiff = maxTilt;
		}
		if (tiltDiff < minTilt) {
			tiltDiff = minTilt;
		}
		tilt = tiltDiff + tiltPivot.transform.localEulerAngles.x;
		
		//Do not allow panning over 360
		if (limitPan) {
			float wrapped = Tools.WrapAngle(pan);
			while (wrapped < minPan) {
				wrapped += 360;
			}
			if (wrapped > maxPan) {
				if (Mathf.Abs(Tools.ShortestTurn (minPan, pan, 360)) 
				    < Mathf.Abs(Tools.ShortestTurn (maxPan, pan, 360))) {
					
					pan = Tools.WrapAngle(minPan);
				} else {
					pan = Tools.WrapAngle(maxPan);
				}
			}
		}
		
		
		TurnToAngles(pan, tilt);
		
		// newTarget is cleared before recursing, so a new target gets exactly one extra solve,
		// started from the angle just found.
		if (newTarget && fireParabola) {
			newTarget = false;
			RotateGimbal();
		}
	}
	
	float lastTiltOffset;
	float elevAngle;
	public void LookAt (Vector3 targetCoordinates){
		lookTarget = targetCoordinates;
	}
	
	/// <summary>
	/// m_Pan and m_Tilt persist between frames. Each call moves them toward the wrapped targets via
	/// Tools.ShortestTurn, using m_PanSpeed or m_PitchSpeed, or 1000 when SnapTo sets instantTurn.
	/// </summary>
	void TurnToAngles (float _pan, float _tilt) {
		_pan = Tools.WrapAngle(_pan);
		_tilt = Tools.WrapAngle(_tilt);
		
		m_Pan += Tools.ShortestTurn(m_Pan, _pan, instantTurn ? 1000:m_PanSpeed);
		m_Pan = Tools.WrapAngle(m_Pan);
		m_Tilt += Tools.ShortestTurn(m_Tilt, _tilt, instantTurn ? 1000:m_PitchSpeed);
		
		panDistance = Mathf.Abs(_pan - m_Pan);
		tiltDistance = Mathf.Abs(_tilt - m_Tilt);
		
		// When one transform serves both axes, both angles go into one rotation; a zero
		// m_PitchSpeed writes pan only.
		if (panPivot == tiltPivot && m_PitchSpeed != 0) {
			panPivot.localRotation = Quaternion.Euler(m_Tilt, m_Pan, 0);
		} else {
			panPivot.localRotation = Quaternion.Euler(0, m_Pan, 0);
			if (m_PitchSpeed != 0) {
				tiltPivot.localRotation = Quaternion.Euler(m_Tilt, 0, 0);
			}
		}
	}

	void OnDrawGizmos () {
		if (m_Target) {
			Gizmos.color = Color.blue;
			if (endOfBarrel)
			Gizmos.DrawLine(endOfBarrel.position, m_Target.transform.position);
		} else {
			Gizmos.color = Color.blue;
			if (endOfBarrel)
			Gizmos.DrawLine(endOfBarrel.position, lookTarget);
		}
	}
	void OnDrawGizmosSelected () {
		if (fireParabola) {
			Gizmos.color = Color.red;
			Gizmos.DrawRay(new Ray(endOfBarrel.position, endOfBarrel.transform.forward));
			Gizmos.DrawWireSphere(lookTarget, 0.1f);
			
			
			Gizmos.color = Color.green;
			Vector3 fromEOBToTarget = lookTarget - endOfBarrel.position;
			fromEOBToTarget.y = 0;
			fromEOBToTarget.y = fromEOBToTarget.magnitude * Mathf.Tan (lastTiltOffset * Mathf.Deg2Rad);
			Vector3 aimAt = endOfBarrel.position + fromEOBToTarget;
			
			Gizmos.DrawWireSphere(aimAt, 0.05f);
			Gizmos.DrawRay(new Ray(endOfBarrel.position, aimAt - endOfBarrel.position));
			// Draws ten arc points at one-unit horizontal steps from the barrel end, using
			// CalculateY's formula with lastTiltOffset.
			for (int i = 0;i <10; i ++) {
				float x = i;
				float x2 = x * x;
				float gravity = -Physics.gravity.y;
				float vel2 = projectileSpeed * projectileSpeed;
				float yOffset = lastTiltOffset;
				float rad = yOffset * Mathf.Deg2Rad;
				float sin = Mathf.Sin(rad);
				float cos = Mathf.Cos(rad);
				float y = x * sin / cos - gravity * x2 
					/ (2 * vel2 * cos * cos);
				
				
				Gizmos.DrawWireSphere(endOfBarrel.position + fromEOBToTarget.normalized * x + Vector3.up * y, 0.1f);
			}
		}
	}

    /// <summary>
    /// With both sources cleared, LateUpdate keeps aiming at the old lookTarget until a new target
    /// is given.
    /// </summary>
    void OnRecycling() {
        m_Target = null;
        m_TargetTransform = null;
        newTarget = true;
    }
}

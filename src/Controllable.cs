/*
 * Gives controllable units physics-sphere target searches plus a short-lived list of excluded
 * targets. Most searches gather colliders with OverlapSphere, skip inactive ones and triggers, and
 * require an attached rigidbody whose own layer is in the mask. They keep the nearest match by
 * shrinking the distance limit to each new best. Exclusions from ExcludeTarget expire by
 * NetworkManager.time, and CheckExclude both tests a transform and prunes expired entries, so the
 * list only shrinks when a search runs. HasLineOfSight backs the visible-target search with a
 * single raycast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class Controllable : Stats {

	internal bool drawingGizmos = false;

	[Serializable]
	class TargetSearchExclude {
		public Transform transform;
		public float time;
	}

	const float EXCLUDE_DELAY = 5.0f;

	List<TargetSearchExclude> excludes = new List<TargetSearchExclude>();

	
        
    public void ResetExclude () {
    	excludes.Clear();
    }

	internal void ExcludeTarget (Transform t) {
		TargetSearchExclude tse = new TargetSearchExclude();
		tse.transform = t;
		tse.time = NetworkManager.time + EXCLUDE_DELAY;
		excludes.Add(tse);		
	}
	/// <summary>
	/// Expires 500 seconds after now instead of after EXCLUDE_DELAY.
	/// </summary>
	internal void ExcludeTarget (Transform t, bool tillNavMeshChange) {
		TargetSearchExclude tse = new TargetSearchExclude();
		tse.transform = t;
		tse.time = NetworkManager.time + 500.0f;
		excludes.Add(tse);		
	}


	internal List <Collider> FindAllNearby (LayerMask _layer, float maxDistance) {
		return FindAllNearby(transform, _layer, maxDistance, null);
    }
    internal static List <Collider> FindAllNearby (Transform transform, LayerMask _layer, float maxDistance) {
    	return FindAllNearby(transform, _layer, maxDistance, null);
    }
	/// <summary>
	/// Unlike the closest-target searches this keeps triggers and ignores exclusions. The layer
	/// test is on the rigidbody's object, so a collider on another layer still counts when its body
	/// is in the mask. A non-null type also requires that component on the body.
	/// </summary>
	public static List<Collider> FindAllNearby (Transform transform, LayerMask _layer, float maxDistance, Type type) {
		HashSet<Collider> colliders = new HashSet<Collider>();
		Collider [] cols = Physics.OverlapSphere(transform.position, maxDistance, _layer);

		foreach (Collider testCollider in cols) {
			if (testCollider.gameObject.activeInHierarchy) {
				Rigidbody rb = testCollider.attachedRigidbody;
				if (rb && ((1 << rb.gameObject.layer) & _layer) != 0) {
					if (type != null) {
						if (!rb.GetComponent(type)) continue;
					}
					colliders.Add(testCollider);
				}
			}
		}
		
		return new List<Collider>(colliders);
	}
	

	/// <summary>
	/// Defaults reach 9000 units with no minimum distance.
	/// </summary>
	internal Collider FindClosestTarget (LayerMask _layer) {
		return FindClosestTarget (transform, _layer, 9000.0f, 0.0f, null);
	}
	internal Collider FindClosestTarget (LayerMask _layer, float maxDistance) {
		return FindClosestTarget (transform, _layer, maxDistance, 0.0f, null);
	}
	internal Collider FindClosestTarget (Transform transform, LayerMask _layer, float maxDistance) {
		return FindClosestTarget (transform, _layer, maxDistance, 0.0f, null);
	}

	internal Collider FindClosestTarget (LayerMask _layer, float maxDistance, float minDistance) {
		return FindClosestTarget (transform, _layer, maxDistance, minDistance, null);
	}
	internal Collider FindClosestTarget (LayerMask _layer, float maxDistance, float minDistance, Type type) {
		return FindClosestTarget (transform, _layer, maxDistance, minDistance, type);
	}


	/// <summary>
	/// Each candidate is measured to its bounds centre: the full 3D distance must be under
	/// maxDistance and the horizontal distance at least minDistance. After each accepted hit
	/// maxDistance becomes its distance. With candidates at 8 and then 5 inside a limit of 10, the
	/// 8 is taken and then replaced by the 5, and a later 9 fails.
	/// </summary>
	internal Collider FindClosestTarget (Transform transform, LayerMask _layer, float maxDistance, float minDistance, Type type) {
		Collider [] cols = Physics.OverlapSphere(transform.position, maxDistance, _layer);
		if (cols.Length > 0) {
			Collider closest = null;
			
			
			foreach (Collider testCollider in cols) {
				if (testCollider.gameObject.activeInHierarchy) {
					if (testCollider.isTrigger) continue;
					Vector3 offset = transform.position - testCollider.bounds.center;
					float magnitude = offset.magnitude;
					
					offset.y = 0.0f;
					float magOffset = offset.magnitude;
					
					if (magOffset >= minDistance && magnitude < maxDistance) {
						if (testCollider.attachedRigidbody && ((1 << testCollider.attachedRigidbody.gameObject.layer) & _layer) != 0) {
							if (CheckExclude(testCollider.attachedRigidbody.transform)) continue;
							if (type != null) {
								if (!testCollider.attachedRigidbody.GetComponent(type)) continue;
							}
							closest = testCollider;
							maxDistance = magnitude;
						}
					}
				}
			}
			if (closest && closest.attachedRigidbody) {
				return closest;
			} else {
				return null;
			}
		} else {
			return null;
		}
	}

	/// <summary>
	/// Static variant that returns the nearest Stats whose horizontal direction lies within angle
	/// degrees of the flattened forward; angle 45 accepts a 90 degree cone. A target straight above
	/// or below, or a forward pointing straight up or down, leaves diff at 0, which passes any
	/// positive angle. Exclusions are not checked here.
	/// </summary>
	static internal Stats FindClosestStatsInAngle (Transform transform, LayerMask _layer, float maxDistance, float minDistance, float angle) {
		Collider [] cols = Physics.OverlapSphere(transform.position, maxDistance, _layer);
		if (cols.Length > 0) {
			Stats closest = null;
			
			
			foreach (Collider testCollider in cols) {
				if (testCollider.gameObject.activeInHierarchy) {
					if (testCollider.isTrigger) continue;
					Vector3 offset = testCollider.bounds.center - transform.position;
					float magnitude = offset.magnitude;
					
					offset.y = 0.0f;
					float magOffset = offset.magnitude;

					

					
					if (magOffset >= minDistance && magnitude < maxDistance) {
						if (testCollider.attachedRigidbody && ((1 << testCollider.attachedRigidbody.gameObject.layer) & _layer) != 0) {
								float diff = 0.0f;
								
								if (offset.magnitude > 0.01f) {
									Vector3 checkOffset = transform.forward;
									checkOffset.y = 0.0f;
									if (checkOffset.magnitude > 0.01f) diff = Quaternion.Angle(Quaternion.LookRotation(offset), Quaternion.LookRotation(checkOffset));
								}
								
								if (Mathf.Abs(diff) < angle) {
									// Prefers a rigidbody on the collider itself and falls back to
									// the attached one.
									Rigidbody rb = testCollider.rigidbody;
									if (!rb) rb = testCollider.attachedRigidbody;
									if (rb) {
										Stats stats = rb.GetComponent<Stats>();
										if (stats) {
											closest = stats;
											maxDistance = magnitude;
										}
									}
								}
							
						}
					}
				}
			}
			if (closest) {
				return closest;
			} else {
				return null;
			}
		} else {
			return null;
		}
	}

	
	/// <summary>
	/// Rebuilds the list from unexpired entries while testing, so an entry whose time equals the
	/// current time is already dropped and no longer excludes.
	/// </summary>
	internal bool CheckExclude (Transform t) {
		
		bool exclude = false;
		List<TargetSearchExclude> newExcludes = new List<TargetSearchExclude>();
		foreach (TargetSearchExclude tse in excludes) {
			if (tse.time > NetworkManager.time) {
				if (tse.transform == t) exclude = true;
				newExcludes.Add(tse);
			}
		}
		excludes = newExcludes;
		return exclude;
	}


	/// <summary>
	/// Range tests are measured from the tether point, while the overlap sphere is centred on this
	/// unit, so a candidate must lie inside both. The angle is taken between this unit's rotation
	/// and the full 3D direction to the candidate, pitch included.
	/// </summary>
	internal Collider FindClosestTargetInAngle (LayerMask _layer, float maxRange, float minRange, float maxAngle, Vector3 tether) {
		Collider [] cols = Physics.OverlapSphere(transform.position, maxRange, _layer);
		if (cols.Length > 0) {
			Collider closest = null;
			
			
			foreach (Collider testCollider in cols) {
				if (testCollider.gameObject.activeInHierarchy) {
					if (testCollider.isTrigger) continue;
					Vector3 offset = tether - testCollider.transform.position;
					float magnitude = offset.magnitude;
					
					offset.y = 0.0f;
					float magOffset = offset.magnitude;

					Quaternion rot = Quaternion.LookRotation(testCollider.transform.position-transform.position);
					float angle = Quaternion.Angle(rot, transform.rotation);
					
					if (magOffset >= minRange && magnitude < maxRange) {
						if (angle < maxAngle || angle > 360.0f-maxAngle) {
							if (testCollider.attachedRigidbody && ((1 << testCollider.attachedRigidbody.gameObject.layer) & _layer) != 0) {
								if (CheckExclude(testCollider.attachedRigidbody.transform)) continue;
								closest = testCollider;
								maxRange = magnitude;
							}
						}
					}
				}
			}
			
			if (closest && closest.attachedRigidbody) {
				return closest;
			} else
			{
				return null;
			}
		} else
		{
			return null;
		}
	}
	
	// TARGET chosing
	internal Collider FindClosestVisibleTarget (LayerMask _layer, float maxDistance, Vector3 origin, LayerMask ignore) {
		return FindClosestVisibleTarget(_layer, maxDistance, 0.0f, origin, ignore);
	}
	/// <summary>
	/// Candidates must pass range, exclusion and a raycast from origin toward their bounds centre.
	/// The tested map holds only bodies already found visible, so their further colliders are
	/// skipped, while a body that failed is retried with its next collider.
	/// </summary>
	internal Collider FindClosestVisibleTarget (LayerMask _layer, float maxDistance, float minDistance, Vector3 origin, LayerMask ignore) {
		Collider [] cols = Physics.OverlapSphere(origin, maxDistance, _layer);

		// Rays shouldn't *ever* be able to hit this
		ignore |= 1 << LayerMask.NameToLayer("Ignore Raycast");

		if (cols.Length > 0) {
			Collider closest = null;
			IDictionary<Rigidbody, bool> tested = new Dictionary<Rigidbody, bool>();
			foreach (Collider testCollider in cols) {
				if (testCollider.gameObject.activeInHierarchy) {
					if (drawingGizmos) Debug.Log(name+" found: "+testCollider+" trigger: "+testCollider.isTrigger+" body: "+testCollider.attachedRigidbody);
					if (testCollider.isTrigger) continue;
					if (testCollider.attachedRigidbody != null && ((1 << testCollider.attachedRigidbody.gameObject.layer) & _layer) != 0) {
						if (CheckExclude(testCollider.attachedRigidbody.transform)) continue;
						Vector3 offset = testCollider.bounds.center-origin;
						float magnitude = offset.magnitude;
						Vector3 noY = offset;
						noY.y = 0.0f;
						float noYMag = noY.magnitude;
						
						if (noYMag >= minDistance && magnitude < maxDistance && !tested.ContainsKey(testCollider.attachedRigidbody)) {
							if (!CheckExclude(testCollider.attachedRigidbody.transform) && HasLineOfSight(origin, offset, testCollider.attachedRigidbody, maxDistance, ignore)) {
								tested[testCollider.attachedRigidbody] = true;
								closest = testCollider;
								maxDistance = magnitude;
							}
						}
					}
				}
			}
			
			if (closest && closest.attachedRigidbody) {
				return closest;
			} else
			{
				return null;
			}
		} else
		{
			return null;
		}
	}
	
	internal bool HasLineOfSight (Vector3 origin, Vector3 dir, Rigidbody target, float maxDistance, LayerMask ignore) {
		return HasLineOfSight(origin, dir, target, maxDistance, ignore, 0);
	}
	/// <summary>
	/// Adds the see-through layers to the ignored ones and checks only the first hit. It returns
	/// true when that hit's body is the target, or when the body is on a layer in fireAnyway, so a
	/// blocker on such a layer still allows the shot. Any other first hit, or no hit, gives false.
	/// </summary>
	internal bool HasLineOfSight (Vector3 origin, Vector3 dir, Rigidbody target, float maxDistance, LayerMask ignore, LayerMask fireAnyway) {
		ignore |= ObjectManager.instance.seeThroughMask;
		
		RaycastHit hit;
		
		LayerMask mask = ~ignore;
		
		if (Physics.Raycast(origin, dir, out hit, maxDistance, mask)) {
			if (drawingGizmos) Debug.Log(name+" LoS hit: "+Utils.GetFullPath(hit.collider.transform));
			
			
			Rigidbody hitRB = hit.collider.rigidbody;
			
			if (hitRB == null) hitRB = hit.collider.attachedRigidbody;
			 
			if (hit.collider && hitRB == target) {
				// Debug rays are drawn only while drawingGizmos is set: red for a clear line,
				// yellow for a blocked or missed one.
				if (drawingGizmos) {
					Gizmos.color = Color.red;
					Gizmos.DrawRay(origin, dir*maxDistance);
				}
				return true;
			} else if (hitRB && hitRB.gameObject && ((1 << hitRB.gameObject.layer) & fireAnyway) != 0) {
				if (drawingGizmos) Debug.Log(name+" LOS HIT: "+hitRB+" not "+target+" firing anyway");
				if (drawingGizmos) {
					Gizmos.color = Color.red;
					Gizmos.DrawRay(origin, dir*maxDistance);
				}
				return true;
			} else {
				if (drawingGizmos) {
					Gizmos.color = Color.yellow;
					Gizmos.DrawRay(origin, dir*maxDistance);
					Debug.Log(name+" LOS HIT: "+hitRB+" not "+target);
				}
			}
		} else {
			if (drawingGizmos) {
				Debug.Log(name+" Did not hit any target from "+origin+" dir: "+dir+" target: "+target+" max: "+maxDistance);
				Gizmos.color = Color.yellow;
				Gizmos.DrawRay(origin, dir*maxDistance);
			}
		}
		
		return false;
	}
	

	/// <summary>
	/// Finds the nearest Pickup within range, measured to the collider's transform, with exclusions
	/// applied. Each kind flag filters out pickups of that kind. With fruit false, a pickup marked
	/// isFruit is skipped even if it is also a seed that seeds allows.
	/// </summary>
	internal Pickup FindClosestUnlockedSeed (Transform transform, LayerMask _layer, float range, bool fruit, bool seeds, bool resource, bool isEnemy) {
		Collider [] cols = Physics.OverlapSphere(transform.position, range, _layer);
		if (cols.Length > 0) {
			Collider closest = null;
			float maxDistance = 9000.0f;
			
			
			foreach (Collider testCollider in cols) {
				if (testCollider.gameObject.activeInHierarchy) {
					if (!testCollider.attachedRigidbody) continue;
					if (!testCollider.attachedRigidbody.GetComponent<Pickup>()) continue;
					
					if (CheckExclude(testCollider.attachedRigidbody.transform)) continue;

					
					float magnitude = (transform.position - testCollider.transform.position).magnitude;
					
					Pickup pickup = testCollider.attachedRigidbody.GetComponent<Pickup>();
					
					if (pickup.isResource && !resource) continue;
					if (pickup.isFruit && !fruit) continue;
					if (pickup.isSeed && !seeds) continue;
					
					if (magnitude < maxDistance && testCollider.attachedRigidbody) {
						closest = testCollider;
						maxDistance = magnitude;
					}
				}
			}
			if (closest) {
				return closest.attachedRigidbody.GetComponent<Pickup>();
			} else {
				return null;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Scans 900 units around this unit for the nearest PlantSeedMaker whose locked flag is false;
	/// there is no rigidbody-layer or exclusion check.
	/// </summary>
	internal PlantSeedMaker FindClosestUncorruptedPlant (LayerMask _layer) {
		Collider [] cols = Physics.OverlapSphere(transform.position, 900, _layer);
		if (cols.Length > 0) {
			Collider closest = null;
			float maxDistance = 9000.0f;
			
			
			foreach (Collider testCollider in cols) {
				if (testCollider.gameObject.activeInHierarchy) {
					if (!testCollider.attachedRigidbody) continue;
					if (!testCollider.attachedRigidbody.GetComponent<PlantSeedMaker>()) continue;
					
					if (testCollider.attachedRigidbody.GetComponent<PlantSeedMaker>().locked) continue;
					
					float magnitude = (transform.position - testCollider.transform.position).magnitude;
					
					
					if (magnitude < maxDistance && testCollider.attachedRigidbody) {
						closest = testCollider;
						maxDistance = magnitude;
					}
				}
			}
			if (closest) {
				return closest.attachedRigidbody.GetComponent<PlantSeedMaker>();
			} else {
				return null;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Picks the body with the lowest health ratio rather than the nearest. lowest starts at 1.0,
	/// so units at full health are never picked, and a ratio of 0.4 replaces an earlier 0.7. This
	/// unit itself is never returned.
	/// </summary>
	internal Stats FindClosestTargetWhoNeedsHealing (LayerMask _layer, float maxDistance) {
		Collider [] cols = Physics.OverlapSphere(transform.position, maxDistance, _layer);
		if (cols.Length > 0) {
			Stats closest = null;
			float lowest = 1.0f;
			
			
			foreach (Collider testCollider in cols) {
				if (testCollider.gameObject.activeInHierarchy) {
					if (testCollider.isTrigger) continue;
					Vector3 offset = transform.position - testCollider.transform.position;
					float magnitude = offset.magnitude;
					
					offset.y = 0.0f;

					
					if (magnitude < maxDistance) {
						if (testCollider.attachedRigidbody && ((1 << testCollider.attachedRigidbody.gameObject.layer) & _layer) != 0) {
							Stats stats = testCollider.attachedRigidbody.GetComponent<Stats>();
							if (stats != null && stats != this && stats.health/stats.maxHealth < lowest) {
								closest = stats;
								lowest = stats.health/stats.maxHealth;
							}
						}
					}
				}
			}
			return closest;
		} else {
			return null;
		}
	}
	
	/// <summary>
	/// Picks uniformly among active colliders with a rigidbody inside 900 units; integer
	/// Random.Range excludes its upper bound, so the index stays in the list. Exclusions are not
	/// checked.
	/// </summary>
	internal Transform FindRandomTarget (LayerMask _layer) {
		Collider [] cols = Physics.OverlapSphere(transform.position, 900, _layer);
		List<Collider> colliders = new List<Collider>();
		for (int i=0;i<cols.Length;i++) {
			if (cols[i] && cols[i].gameObject.activeInHierarchy) {
				if (cols[i].attachedRigidbody) {
					colliders.Add(cols[i]);
				}
			}
		}
		if (colliders.Count > 0) {
			return colliders[UnityEngine.Random.Range(0, colliders.Count)].attachedRigidbody.transform;
		} else {
			return null;
		}
	}
}

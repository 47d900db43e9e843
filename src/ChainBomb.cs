/*
 * Chains lightning from a hit point to successively nearest bodies, drawing the path as a
 * jittering polyline on a main line and an optional wider one. Hit starts the Explode coroutine,
 * which damages the hit body and then leaps to the nearest body not yet hit, with damage and
 * effect duration shrinking on each leap and a wait between leaps. When networked, RPCExplode and
 * RPCSparkLeap replay the first and later leaps on other clients so they build the same vertex
 * list, and RPCEndLightning recycles there. LateUpdate re-jitters every leap each frame and keeps
 * the endpoints on moving targets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ChainBomb : Projectile
{
	public float radius = 2f;
	public float lingerTime = 2f;
	public float lineStartWidth = 0.2f;
	public float lineEndWidth = 0.2f;
	public GameObject sparkEffects;
	public float sparkTime;
	public int maxLeaps;
	public LineRenderer line;
	public LineRenderer blissLine;
	internal float amplifyCount;
	internal float fastFireModifier = 1f;
	public float sparkWobble = 0.7f;
	private PhotonView _photonView;
	private Transform boomTransform;
	internal LightningAttack lightningSource;
	private int intermediatePoints = 7;
	private int vcount;
	private Vector3[] positions;
	private Transform[] transforms;
	private bool breakChain;

	/// <summary>
	/// Zeroing vcount makes LateUpdate skip drawing until the next hit builds a new path.
	/// </summary>
	public override void Reset()
	{
		base.Reset();
		vcount = 0;
		SetVertexCount(0);
		breakChain = false;
	}

	/// <summary>
	/// Looked up once and cached.
	/// </summary>
	public PhotonView photonView {
		get{
			if (!_photonView) {
				_photonView = GetComponent<PhotonView>();
			}
			return _photonView;
		}
	}

	public override void Hit(Vector3 point, Transform hit)
	{
		// If hit is null, the first leap ends at this point.
		transform.position = point;
		boomTransform = hit;
		StartCoroutine(Explode());
	}

	public void LateUpdate()
	{
		// Recycles once the shooter's source point is gone.
		if (!sourcePoint) {
			StopAllCoroutines();
			Recycle();
		}
		if (vcount == 0) return;	//nothing hit yet
		int segment = intermediatePoints + 1;
		// Each leap occupies 8 vertices: its start is at i - 1, its 7 wobble points follow, and
		// its end is at i + 7, which also starts the next leap.
		for (int i = 1; i < vcount; i += segment) {
			Vector3 start = positions[i - 1];
			// Ends with a live transform follow it; otherwise the last stored position is kept.
			if (transforms[i - 1] && transforms[i - 1].gameObject.activeInHierarchy) {
				start = transforms[i - 1].position;
			}
			if (transforms[i + intermediatePoints] && transforms[i + intermediatePoints].gameObject.activeInHierarchy) {
				positions[i + intermediatePoints] = transforms[i + intermediatePoints].position;
			}
			Vector3 end = positions[i + intermediatePoints];
			Vector3 step = (end - start) / segment;
			Vector3 point = start;
			Vector3 perp = Quaternion.Euler(new Vector3(0f, 90f, 0f)) * step.normalized;
			Vector3 perp2 = Quaternion.Euler(new Vector3(0f, 0f, 90f)) * step.normalized;
			for (int j = 0; j < intermediatePoints; j++) {
				// For an 8-unit leap the step is 1, so the wobble is 1 × 0.7 × 7 = 4.9 and each
				// sideways component falls within ±2.45.
				float wobble = step.magnitude * sparkWobble * intermediatePoints;
				perp = Quaternion.Euler(new Vector3(0f, 90f, 0f)) * step.normalized;
				perp2 = Quaternion.Euler(new Vector3(0f, 0f, 90f)) * step.normalized;
				Vector3 offset = wobble * perp * (0.5f - UnityEngine.Random.value) + wobble * perp2 * (0.5f - UnityEngine.Random.value);
				point = point + step + offset;
				positions[i + j] = point;
				SetPosition(i + j, point);
				// Re-aimed from the new point so the bolt still converges on the end.
				step = (end - point) / segment;
			}
			SetPosition(i + intermediatePoints, end);
		}
		// Keeps this object at the end of the first leap.
		transform.position = positions[segment];
		if (sourcePoint) {
			SetPosition(0, sourcePoint.position);
			positions[0] = sourcePoint.position;
		}
	}

	public void EndChain()
	{
		breakChain = true;
	}

	private void SetPosition(int i, Vector3 vec)
	{
		// The wide line only takes positions while enabled, so SetWidth must run before any leap
		// is added.
		if (blissLine.enabled) {
			blissLine.SetPosition(i, vec);
		}
		line.SetPosition(i, vec);
	}

	private void SetWidth(float start, float end)
	{
		// The wide line appears only when boosted, at twice the width at its start and four times
		// at its end.
		if (boostMultiplier > 1) {
			blissLine.enabled = true;
		} else {
			blissLine.enabled = false;
		}
		line.SetWidth(start, end);
		blissLine.SetWidth(start * 2f, end * 4f);
	}

	[RPC]
	public void RPCExplode(int viewID, int colliderNumber)
	{
		// Vertex 0, the first leap's 8 vertices and 8 per extra leap fit exactly: with maxLeaps 3
		// that is 2 + 7 + 24 = 33, and vcount reaches 1 + 8 × 4 = 33.
		positions = new Vector3[2 + intermediatePoints + ((intermediatePoints + 1) * maxLeaps)];
		transforms = new Transform[positions.Length];
		vcount = 1;
		positions[0] = sourcePoint.transform.position;
		transforms[0] = sourcePoint.transform;

		if (amplifyCount < 1) {
			amplifyCount = 1;
		}
		SetWidth(((fastFireModifier * amplifyCount) * lineStartWidth), ((fastFireModifier * amplifyCount) * lineEndWidth));
		boomTransform = null;
		// A viewID of 0 with collider number -1 means the bolt hit no networked body.
		if (viewID > 0) {
			PhotonView photonView = PhotonView.Find(viewID);
			if (photonView) {
				Stats stats = photonView.GetComponent<Stats>();
				Collider collider = stats.GetCollider(colliderNumber);
				if (collider) {
					boomTransform = collider.transform;
				}
			}
		}
		if (sound) {
			sound.Play("zap");
		}
		AddSparkLeap(sourcePoint.position, boomTransform ? boomTransform.position : transform.position, boomTransform);
	}

	[RPC]
	private void RPCSparkLeap(Vector3 pos, int viewID, int colliderNumber)
	{
		Transform t = null;
		if (viewID > 0) {
			PhotonView photonView = PhotonView.Find(viewID);
			if (photonView) {
				Stats stats = photonView.GetComponent<Stats>();
				Collider collider = stats.GetCollider(colliderNumber);
				if (collider) {
					t = collider.transform;
				}
			}
		}
		// Starts at the previous leap's end, matching the center Explode used; RPCExplode must
		// arrive first to allocate the arrays.
		AddSparkLeap(positions[vcount - 1], pos, t);
	}

	private void SetVertexCount(int i)
	{
		line.SetVertexCount(i);
		blissLine.SetVertexCount(i);
	}

	private void AddSparkLeap(Vector3 center, Vector3 pos, Transform t)
	{
		// Each leap adds 7 evenly spaced points plus its end; LateUpdate adds the wobble later.
		SetVertexCount(vcount + intermediatePoints + 1);
		Vector3 offset = pos - center;
		Vector3 point = center;
		for (int i = 0; i < intermediatePoints; i++) {
			point += offset / (intermediatePoints + 1);
			positions[vcount] = point;
			SetPosition(vcount, positions[vcount]);
			vcount++;
		}
		positions[vcount] = pos;
		// Only leap ends keep a transform, which LateUpdate uses to follow moving targets.
		transforms[vcount] = t;
		SetPosition(vcount, positions[vcount]);
		vcount++;
		RecycleManager.instance.InstantiateGameObject(sparkEffects, pos, Quaternion.identity);
	}

	private IEnumerator Explode()
	{
		if (sourcePoint != null) {
			if (sound) {
				sound.Play("zap");
			}
			int leaps = maxLeaps;
			positions = new Vector3[2 + intermediatePoints + ((intermediatePoints + 1) * maxLeaps)];
			transforms = new Transform[positions.Length];
			vcount = 1;
			positions[0] = sourcePoint.transform.position;
			transforms[0] = sourcePoint.transform;
			if (amplifyCount < 1) {
				amplifyCount = 1;
			}
			SetWidth(((fastFireModifier * amplifyCount * lineStartWidth) * boostMultiplier), (fastFireModifier * amplifyCount) * lineEndWidth);
			AddSparkLeap(sourcePoint.position, boomTransform ? boomTransform.position : transform.position, boomTransform);
			if (NetworkManager.connected) {
				int boomID = 0;
				int boomColliderNumber = -1;
				if (boomTransform && boomTransform.collider) {
					Rigidbody rb = boomTransform.collider.rigidbody;
					if (!rb) {
						rb = boomTransform.collider.attachedRigidbody;
					}
					if (rb) {
						Stats component = rb.GetComponent<Stats>();
						if (component && component.photonView) {
							boomID = component.photonView.viewID.ID;
							boomColliderNumber = component.GetColliderIndex(boomTransform.collider);
						}
					}
				}
				// OthersBuffered also replays the call for clients who join later.
				photonView.RPC("RPCExplode", PhotonTargets.OthersBuffered, new object[]{ boomID, boomColliderNumber });
			}
			Vector3 center = transform.position;
			List<Rigidbody> affectedBodies = new List<Rigidbody>();
			// First run, damage the boomTransform
			if (boomTransform) {
				Rigidbody rb = boomTransform.rigidbody;
				if (!rb && boomTransform.collider) {
					rb = boomTransform.collider.attachedRigidbody;
				}
				if (rb) {
					affectedBodies.Add(rb);
					#region DAMAGE
					float d = damage;
					float dur = statsEffectDuration;
					if (d > 0 || dur > 0) {
						Damageable component = rb.GetComponent<Damageable>();
						weapon.lastHitTime = NetworkManager.time;
						if (component != null) {
							if (dur > 0) {
								component.ApplyStatsEffect(statsEffectType, owner, dur);
							}
							if (d > 0) {
								component.Damage(owner, d, center, damageType, boomTransform ? boomTransform.collider : null);
							}
						}
					}
					#endregion
					// Waits only when a body was found; otherwise leaping starts at once.
					yield return new WaitForSeconds(sparkTime / 2);
				}
			}
			while (leaps-- > 0 && !breakChain) {
				// Starting at the radius keeps only colliders strictly closer than it, measured to
				// their transform positions.
				float minRange = radius;
				Rigidbody closestR = null;
				Collider closest = null;
				bool foundTarget = false;
				foreach (Collider c in Physics.OverlapSphere(center, radius, affect))
				{
					if (!c.attachedRigidbody) {
						continue;
					}
					Rigidbody r = c.attachedRigidbody;
					// Skip rigidbodies already hit
					if (affectedBodies.Contains(r)) {
						continue;
					}
					Vector3 diff = c.transform.position - center;
					float dist = diff.magnitude;
					if (dist < minRange) {
						minRange = dist;
						closest = c;
						closestR = r;
						foundTarget = true;
					}
				}
				if (!foundTarget) {
					break;
				}
				// Damage decays before each leap's hit, e.g. 10 → 7 → 4.9 → 3.43, and never drops
				// below 1 once above it.
				if (damage > 1) {
					damage = damage * 0.7f;
					if (damage < 1) {
						damage = 1;
					}
				}
				if (statsEffectDuration > 1) {
					// Duration halves, e.g. 6 → 3 → 1.5 → 1, with 1 as the floor.
					statsEffectDuration = statsEffectDuration / 2;
					if (statsEffectDuration < 1) {
						statsEffectDuration = 1;
					}
				}
				affectedBodies.Add(closestR);
				AddSparkLeap(center, closest.transform.position, closest.transform);
				// The next search centres on this target, so the chain walks outward from body to
				// body.
				center = closest.transform.position;
				#region DAMAGE
				float d = damage;
				float dur = statsEffectDuration;
				if (d > 0 || dur > 0) {
					Damageable component = closestR.GetComponent<Damageable>();
					weapon.lastHitTime = NetworkManager.time;
					if (component != null) {
						if (dur > 0) {
							component.ApplyStatsEffect(statsEffectType, owner, dur);
						}
						if (d > 0) {
							component.Damage(owner, d, center, damageType, closest);
						}
					}
				}
				#endregion
				if (NetworkManager.connected) {
					int boomID = 0;
					int boomColliderNumber = -1;

					if (closest && closest.collider) {
						Rigidbody rb = closest.rigidbody;
						if (!rb) {
							rb = closest.attachedRigidbody;
						}
						if (rb) {
							Stats component = rb.GetComponent<Stats>();
							if (component && component.photonView) {
								boomID = component.photonView.viewID.ID;
								boomColliderNumber = component.GetColliderIndex(closest.collider);
							}
						}
					}
					photonView.RPC("RPCSparkLeap", PhotonTargets.OthersBuffered, new object[]{
						center, boomID, boomColliderNumber
					});
				}
				yield return new WaitForSeconds(sparkTime / 2);
			}
		}
		yield return new WaitForSeconds(lingerTime);
		// A chain broken by EndChain leaves the source's zapping flag unchanged.
		if (lightningSource && !breakChain) {
			lightningSource.zapping = false;
		}
		if (NetworkManager.connected) {
			photonView.RPC("RPCEndLightning", PhotonTargets.OthersBuffered);
		}
		// Lets this object and its children react before the object is recycled.
		BroadcastMessage("OnRecycling", SendMessageOptions.DontRequireReceiver);
		Recycle();
	}

	[RPC]
	public void RPCEndLightning()
	{
		BroadcastMessage("OnRecycling", SendMessageOptions.DontRequireReceiver);
		Recycle();
	}
}

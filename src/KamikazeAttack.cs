/*
 * Turns its carrier into a one-shot area bomb. Wakeup adds a child trigger sphere of radius
 * attackRange that carries a KamikazeAttackTrigger referencing this weapon. TriggerMe sets boom
 * for a collider whose rigidbody layer is in affect, and Update or a direct DoAttack then starts
 * Explode. Explode winds up, deals falloff damage through AreaDamage, mirrors the blast to other
 * clients and recycles the object once its animations finish. The exploded and boom flags keep the
 * blast to one run until StopAttack clears both.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KamikazeAttack : Weapon
{
	public GameObject explosionEffects;
	public GameObject scorchEffects;
	public float explosionEffectRadius = 2.0f;

	public float windUpTime = 0.5f;

	private float endFireTime;

	/// <summary>
	/// Set at the start of Explode before any wait, so further starts during the wind-up do
	/// nothing.
	/// </summary>
	bool exploded;

	SphereCollider sphereCollider;

	/// <summary>
	/// Latched by TriggerMe and read in Update; it stays set until StopAttack.
	/// </summary>
	bool boom;
	
	public override IEnumerator DoAttack(Vector3 pos, Collider c, bool manual)
	{
		if (exploded == false)
		{
			yield return StartCoroutine(Explode());
		}
	}

	public override void Wakeup()
	{
		base.Wakeup();

		GameObject go = new GameObject();
		go.transform.position = transform.position;
		go.transform.parent = transform;
		go.name = "boom trigger";

		sphereCollider = go.AddComponent<SphereCollider>();
		// The child sits at the carrier's position and is parented to it, so the trigger follows
		// the carrier and reaches as far as attackRange.
		sphereCollider.radius = attackRange;
		sphereCollider.isTrigger = true;

		KamikazeAttackTrigger kat = go.AddComponent<KamikazeAttackTrigger>();
		kat.attack = this;
	}


	public IEnumerator Explode()
	{
		if (exploded == false)
		{
			exploded = true;

			// AI should stop thinking
			AI enemyThink = GetComponent<AI>();
			if (enemyThink)
			{
				enemyThink.Think(10f);
			}

	        NavMeshAgent agent = GetComponent<NavMeshAgent>();
	        agent.Stop(true);

			float speedmod = GetSpeedModifier();

			if (animQueue)
			{
				// Time the wind-up animation ends, scaled by speed; e.g. a 1 s clip at speedmod 2
				// ends 0.5 s from now.
				endFireTime = NetworkManager.time + animQueue.GetLength("startfire") / speedmod;
				animQueue.Play("startfire", speedmod);
			}

			// wait a few seconds to explode
			yield return new WaitForSeconds(windUpTime / speedmod);
			
			if (animQueue)
			{
				animQueue.Play("fire", speedmod);
				
				// endFireTime keeps the later of the two animation ends, so the object is not
				// recycled mid-animation.
				float endFireTime2 = NetworkManager.time + animQueue.GetLength("fire") / speedmod;
				if (endFireTime2 > endFireTime)
				{
					endFireTime = endFireTime2;
				}
			}

			stats.noKillDeath = true; // this is the kamikaze, it must not be counted for the kill
			float damage = hitDamage;
			// When attack speed is not boosted, positive damage is scaled by boost and floored,
			// never below 1: 10 at multiplier 0.05 floors to 0 and is raised to 1, while at 1.5 it
			// becomes 15.
			if (attackSpeedBoosted == false && damage > 0)
			{
				damage = Mathf.FloorToInt(damage * stats.boostMultiplier);
				if (damage < 1)
				{
					damage = 1;
				}
			}

			// draw the effects
			RaycastHit groundHit;
			// Casts 1 unit down on the GROUND layer; on a hit, the effects are tilted so their up
			// axis matches the ground normal.
			bool grounded = Physics.Raycast(transform.position, -Vector3.up, out groundHit, 1, 1 << LayerMask.NameToLayer("GROUND"));
			Vector3 pos = transform.position;
			Quaternion rot = grounded ? Quaternion.FromToRotation(Vector3.up, groundHit.normal) : Quaternion.identity;	//aligned to the ground below
			RecycleManager.instance.InstantiateGameObject(explosionEffects, pos, rot);

			if (scorchEffects)
			{
				RecycleManager.instance.InstantiateGameObject(scorchEffects, pos, rot);
			}
			
			// explode and damage everything around at close range
			AreaDamage(explosionEffectRadius, damage);

			// Buffered, so clients that join later still see the blast effect.
			if (NetworkManager.connected && photonView)
			{
				photonView.RPC("RPCExplodeKamikaze", PhotonTargets.OthersBuffered, pos, rot);
			}

			if (endFireTime > NetworkManager.time)
			{
				yield return new WaitForSeconds((endFireTime - NetworkManager.time));
			}

			// Reached only after the wait above, so recycling happens after both animations.
			RecycleManager.instance.Recycle(gameObject);
		}
	}
	
	public override IEnumerator NetworkDoAttack(Vector3 pos, PhotonViewID viewID, int index, bool manual)
	{
		yield return null;
	}

	[RPC]
	public void RPCExplodeKamikaze(Vector3 pos, Quaternion rot)
	{
		RecycleManager.instance.InstantiateGameObject(explosionEffects, pos, rot);
	}

	/// <summary>
	/// Hits each Damageable in the radius once. Colliders farther than half the radius get half
	/// damage and half effect duration; e.g. with radius 2 and distance 1.5, 10 damage becomes 5.
	/// Colliders without a rigidbody, or whose rigidbody layer is outside affect, are skipped.
	/// </summary>
	public void AreaDamage(float radius, float damage)
	{
		Collider[] list = Physics.OverlapSphere(transform.position, radius, (int)affect);
		
		IDictionary<Damageable, Projectile.DamageEffect> hits = new Dictionary<Damageable, Projectile.DamageEffect>();
		foreach(Collider c in list)
		{
			float newDamage = damage;
			float newDur = statsEffectDuration;

			// if the distance to the object is more than 0.5 the radius,
			// then halve the damage
			float dist = (c.transform.position - transform.position).magnitude;
			if (dist > radius / 2)
			{
				newDamage /= 2;
				newDur /= 2;
			}


			if (newDamage <= 0 && newDur <= 0)
			{
				continue;
			}

			Rigidbody rb = c.attachedRigidbody;
			if (rb == null)
			{
				continue;
			}
			if (((1 << rb.gameObject.layer) & (int)affect) == 0)
			{
				continue; // dont hit layers we're not set to hit
			}

			Damageable d = rb.GetComponent<Damageable>();
			
			lastHitTime = NetworkManager.time;
			
			if (d != null)
			{
				// The stored entry is replaced when the new hit exceeds it in damage or in
				// duration, and both values then come from that one collider.
				if (hits.ContainsKey(d) == false || hits[d].damage < newDamage || hits[d].duration < newDur)
				{ // only hit once, by most powerful hit
					Projectile.DamageEffect de = new Projectile.DamageEffect();
					de.damage = newDamage;
					de.duration = newDur;
					de.collider = c;
					hits[d] = de;
				}
			}
		}
		
		foreach(Damageable d in hits.Keys)
		{
			Projectile.DamageEffect de = hits[d];

			if (de.duration > 0)
			{
				// The owner is credited if set, otherwise this object.
				d.ApplyStatsEffect(statsEffectType, ownerTransform ? ownerTransform : transform, de.duration);
			}
			
			if (de.damage > 0)
			{
				d.Damage(ownerTransform ? ownerTransform : transform, de.damage, de.collider.ClosestPointOnBounds(transform.position), damageType, de.collider);
			}
		}

	}


	/// <summary>
	/// Only latches boom; the explosion itself starts from Update on the next frame.
	/// </summary>
	public void TriggerMe(Collider coll)
	{
		if (boom == false)
		{
			Rigidbody rb = coll.attachedRigidbody;
			if (rb == null)
			{
				rb = coll.rigidbody;
			}

			if (rb != null)
			{
				int mask = (1 << rb.gameObject.layer) & affect.value;
			
				if (mask != 0)
				{
					// go off, because
					// something is in reach
					boom = true;
				}
			}
		}
	}

	void Update()
	{
		if (boom && exploded == false)
		{
			StartCoroutine(Explode());
		}
	}

	/// <summary>
	/// Clearing both flags rearms the weapon, so a later trigger or DoAttack can explode again.
	/// </summary>
	public override void StopAttack()
	{
		base.StopAttack();

		// if we everrrrrr stop the attack, make sure to stop the thing from exploding and try again.
		boom = false;
		exploded = false;
	}
}

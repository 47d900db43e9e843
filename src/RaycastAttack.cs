/*
 * Fires one delayed hitscan shot. After a wind-up it casts a ray from endOfBarrel toward the aimed
 * point, then either hands the result to a pooled Projectile or applies damage and a stats effect
 * straight to the hit Damageable. It runs as the coroutine that Weapon.WeaponAttack starts and
 * reads the fields Weapon sets up.
 */
using UnityEngine;
using System.Collections;

public class RaycastAttack : Weapon 
{
	public GameObject hitEffect;
	public Projectile projectilePrefab;
	public float windUpTime = 0.5f;
	
	public override IEnumerator DoAttack(Vector3 pos, Collider c, bool manual)
	{
		// A SLOW effect halves animation speed and doubles the wind-up, e.g. a windUpTime of 0.5
		// becomes a 1 second wait.
		float speedmod = 1;
		if (stats.HasEffect(Damageable.StatsEffect.SLOW))
			speedmod = 0.5f;
		animQueue.Play("startfire", speedmod);
		
		yield return new WaitForSeconds(windUpTime/speedmod);
		
		animQueue.Play("fire", speedmod);
		Vector3 zap = pos - endOfBarrel.position;
		
		// Mask of every layer except the shooter's own, so the ray cannot stop on the shooter; on
		// layer 8 only bit 8 is cleared.
		LayerMask layers = ~(1 << gameObject.layer);
		
		RaycastHit hit;
		
		if (Physics.Raycast(endOfBarrel.position, zap, out hit, attackRange, layers)) // A Hit!
		{
			if (hitEffect)
				RecycleManager.instance.InstantiateGameObject(hitEffect, hit.point, endOfBarrel.rotation);
			
			Rigidbody r = hit.collider.attachedRigidbody;
			
			// With a projectile prefab, the projectile applies the hit itself; it is spawned at
			// the impact point and told which rigidbody, if any, was struck.
			if (projectilePrefab != null)
			{
				GameObject go = RecycleManager.instance.InstantiateGameObject(projectilePrefab.gameObject, hit.point, endOfBarrel.rotation);
				Projectile bullet = go.GetComponent<Projectile>();
				bullet.owner = (ownerTransform ? ownerTransform : transform);
				bullet.affect = affect;
				bullet.damage = hitDamage;
				// Unboosted weapons scale damage by boostMultiplier instead, floored but never
				// below 1: 3 x 1.5 gives 4, and 3 x 0.2 gives 1. Zero damage stays zero.
				if (!attackSpeedBoosted && bullet.damage > 0)
				{
					bullet.damage = Mathf.FloorToInt(bullet.damage * stats.boostMultiplier);
					if (bullet.damage < 1)
						bullet.damage = 1;
				}
				bullet.sourcePoint = endOfBarrel;
				bullet.bliss = stats.boostAmount;
				bullet.targetPosition = pos;
				bullet.targetCollider = c;
				bullet.weapon = this;
				bullet.boostMultiplier = stats.boostMultiplier;
				bullet.Hit(hit.point, r ? r.transform : null);
				
			}
			else if (r != null && ((1 << r.gameObject.layer) & affect.value) > 0) // check if we hit the correct layer (target's layer)
			{
				Damageable damageable = r.GetComponent<Damageable>();
				
				if (damageable != null)
				{
					lastHitTime = NetworkManager.time;
					
					int damage = hitDamage;
					if (!attackSpeedBoosted && damage > 0)
					{
						damage = Mathf.FloorToInt(damage * stats.boostMultiplier);
						if (damage < 1)
							damage = 1;
					}
					
					// The stats effect is applied before the damage, and even when the damage is
					// 0.
					if (statsEffectDuration > 0)
						damageable.ApplyStatsEffect(statsEffectType, (ownerTransform ? ownerTransform : transform), statsEffectDuration);
						
					if (damage > 0)
						damageable.Damage((ownerTransform ? ownerTransform : transform), damage, hit.point, damageType, hit.collider);
				}
			}
		} 
		else if (projectilePrefab != null)
		{
			// On a miss the projectile still spawns, at the full attackRange along the aim line,
			// and is given no hit transform.
			Vector3 hitPoint = endOfBarrel.position + zap.normalized * attackRange;
			Debug.Log("hit point: " + hitPoint);
	
			GameObject go = RecycleManager.instance.InstantiateGameObject(projectilePrefab.gameObject, hitPoint, endOfBarrel.rotation);	
			Projectile bullet = go.GetComponent<Projectile>();
			bullet.owner = (ownerTransform ? ownerTransform : transform);
			bullet.affect = affect;
			bullet.bliss = stats.boostAmount;
			bullet.sourcePoint = endOfBarrel;
			bullet.damage = hitDamage;
			if (!attackSpeedBoosted && bullet.damage > 0)
			{
				bullet.damage = Mathf.FloorToInt(bullet.damage * stats.boostMultiplier);
				if (bullet.damage < 1)
					bullet.damage = 1;
			}
			bullet.boostMultiplier = stats.boostMultiplier;
			bullet.targetPosition = pos;
			bullet.targetCollider = c;
			bullet.weapon = this;
			bullet.Hit(hitPoint, null);
		}
	}
}

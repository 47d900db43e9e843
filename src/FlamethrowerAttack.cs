/*
 * Deals flame damage in pulses. DoAttack waits a speed-scaled delay, shows the flame and enables
 * the trigger colliders, after which Update switches them off and on every half pulse period. Each
 * time they reopen, the set of hit targets is cleared. WeaponTriggerHit damages each affected
 * target once per open window in area mode, while in single-target mode the first hit ends the
 * attack. StopAttack switches the triggers and the flame off.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FlamethrowerAttack : Weapon
{
	public float pulseSpeed = 1f;
	public Collider[] weaponTriggers;
	/// <summary>
	/// True while the triggers are enabled in the current pulse; Update flips it at each
	/// switchTime.
	/// </summary>
	private bool triggersActive;
	/// <summary>
	/// The NetworkManager.time at which Update next toggles the triggers.
	/// </summary>
	private float switchTime;
	public GameObject hitEffect;
	public GameObject flameOn;
	/// <summary>
	/// Transforms already damaged during the current open window; rebuilt whenever the triggers are
	/// enabled again.
	/// </summary>
	private HashSet<Transform> hitTargets;
	public bool areaOfEffect = true;
	public float delayBeforeLethal = 0.5f;

	public override void Startup()
	{
		base.Startup();
		for (int i = 0; i < weaponTriggers.Length; i++) {
			weaponTriggers[i].enabled = false;
			weaponTriggers[i].isTrigger = true;
			WeaponTrigger trigger = weaponTriggers[i].GetComponent<WeaponTrigger>();
			// Every entry in weaponTriggers needs a WeaponTrigger component, or this assignment
			// throws.
			trigger.weapon = this;
		}
		if (flameOn) {
			flameOn.SetActive(false);
		}
	}

	public override void WeaponTriggerHit(Transform t, Vector3 location, Collider c)
	{
		if (isAttacking && ((1 << t.gameObject.layer) & (int)this.affect) != 0) {
			// Single-target mode ends the attack at the first affected hit, but the damage below
			// still reaches this target.
			if (!areaOfEffect) {
				isAttacking = false;
				for (int i = 0; i < weaponTriggers.Length; i++) {
					weaponTriggers[i].enabled = false;
				}
				if (this) {
					StopAllCoroutines();
				}
			}
			else {
				if (hitTargets.Contains(t)) {
					return;
				}
				hitTargets.Add(t);
				// A turret base and its turret count as one target, so hitting both parts, in
				// either order, deals damage only once per window.
				TurretBase turretBase = t.GetComponent<TurretBase>();
				if (turretBase != null && turretBase.turret) {
					if (hitTargets.Contains(turretBase.turret.transform)) {
						return;
					}
					hitTargets.Add(turretBase.turret.transform);
				}
			}
			Damageable damageable = t.GetComponent<Damageable>();
			if (damageable != null) {
				lastHitTime = NetworkManager.time;
				if (statsEffectDuration > 0) {
					damageable.ApplyStatsEffect(statsEffectType, ownerTransform ? ownerTransform : transform, statsEffectDuration);
				}
				// With hitDamage 5 and boostMultiplier 0.1, FloorToInt gives 0 and the result is
				// raised to 1, so positive damage never rounds down to nothing.
				int dmg = hitDamage;
				if (!attackSpeedBoosted && dmg > 0) {
					dmg = Mathf.FloorToInt(dmg * damageable.boostMultiplier);
					if (dmg < 1) {
						dmg = 1;
					}
				}
				if (dmg > 0) {
					damageable.Damage(ownerTransform ? ownerTransform : transform, dmg, location, damageType, c);
				}
				if (hitEffect) {
					RecycleManager.instance.InstantiateGameObject(hitEffect, damageable.transform.position, damageable.transform.rotation);
				}
			}
		}
	}

	public void Update()
	{
		if (isAttacking && NetworkManager.time > this.switchTime) {
			if (this.triggersActive) {
				for (int i = 0; i < this.weaponTriggers.Length; i++) {
					if (this.weaponTriggers[i]) {
						this.weaponTriggers[i].enabled = false;
					}
				}
			}
			else {
				for (int j = 0; j < this.weaponTriggers.Length; j++) {
					if (this.weaponTriggers[j]) {
						this.weaponTriggers[j].enabled = true;
					}
				}
				hitTargets = new HashSet<Transform>();
			}
			float speedModifier = GetSpeedModifier();
			this.triggersActive = !this.triggersActive;
			// Each phase lasts pulseSpeed / (2 × speed): with pulseSpeed 1 and modifier 2, the
			// triggers stay on for 0.25 s and off for 0.25 s.
			this.switchTime = NetworkManager.time + this.pulseSpeed / (speedModifier * 2f);
		}
	}

	public override IEnumerator DoAttack(Vector3 pos, Collider c, bool manual)
	{
		if (!isAttacking) {
			float speedModifier = GetSpeedModifier();
			if (sound) {
				sound.Play("attack");
			}
			if (animQueue) {
				animQueue.Play("attack", speedModifier);
			}
			// A faster attack shortens the wait, so 0.5 / 2 gives 0.25 s before the flames become
			// lethal.
			yield return new WaitForSeconds(delayBeforeLethal / speedModifier);
			if (flameOn) {
				flameOn.SetActive(true);
			}
			isAttacking = true;
			for (int i = 0; i < this.weaponTriggers.Length; i++) {
				if (this.weaponTriggers[i]) {
					this.weaponTriggers[i].enabled = true;
				}
			}
			this.triggersActive = true;
			hitTargets = new HashSet<Transform>();
			this.switchTime = NetworkManager.time + this.pulseSpeed / (speedModifier * 2f);
		}
	}

	public override void StopAttack()
	{
		base.StopAttack();
		isAttacking = false;
		for (int i = 0; i < this.weaponTriggers.Length; i++) {
			if (this.weaponTriggers[i]) {
				this.weaponTriggers[i].enabled = false;
			}
		}
		if (flameOn) {
			flameOn.SetActive(false);
		}
		this.triggersActive = false;
	}

	private void OnDrawGizmosSelected()
	{
		if (isAttacking) {
			Gizmos.color = Color.red;
			for (int i = 0; i < this.weaponTriggers.Length; i++) {
				// The sphere radius is half the trigger's bounds height.
				Gizmos.DrawWireSphere(this.weaponTriggers[i].transform.position, this.weaponTriggers[i].bounds.size.y / 2f);
			}
		}
	}
}

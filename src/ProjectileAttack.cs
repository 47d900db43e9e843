using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Mostly constant damage. May also have custom spin-up time and cooldown or a muzzle flash effect. Includes optional bullet smoke trail.
/// </summary>
public class ProjectileAttack : Weapon {

	public Projectile projectilePrefab;
        
    public float windUpTime                 = 0.5f; // The time to wait before firing.
    public float projectileDelay            = 0.1f; // The time to wait between firing sub-projectiles.
    public float projectileSpeed            = 10.0f;

    public float spreadAngle                = 0.0f;		// This makes it so that the projectiles spread when fired. Zero is no spread.

    public Vector3 randomStartOffset        = new Vector3(0, 0, 0);

    public float cooldownTime               = 0.1f;	// Cooldown time before you can shoot after shooting stops.
    
    public ParticleSystem muzzleFlash       = null;		// Optional muzzle flash effect.
    public int muzzleFlashEmitRate          = 10;

    public GameObject bulletSmokeEffect     = null;			// Optional bullet trail smoke effect.

    public bool indirect                    = false;

    private bool firing                     = false;

    public override float GetAttackAnimationLockTime() {
        return animQueue.GetLength("fire")+animQueue.GetLength("startfire");
    }

    public override IEnumerator NetworkDoAttack(Vector3 pos, PhotonViewID viewID, int colliderIndex, bool manual) {

        if (!indirect) endOfBarrel.transform.LookAt(pos);

        float speedmod = GetSpeedModifier();

        // Need to add all up since first interrupts second so that we don't just see the last one (fire, for instance).
        float endFireTime = NetworkManager.time;

        if (sound) {
            sound.Stop();
            sound.Play("startfire"); // This delays the start of the animation a fair bit so you see the recovery anim AFTER firing.
        }

        if (animQueue) {
            endFireTime = NetworkManager.time + animQueue.GetLength("startfire") / speedmod;
            animQueue.Stop("startfire");
            animQueue.Play("startfire", speedmod);
        }
        
        yield return new WaitForSeconds(windUpTime / speedmod);

        if (sound) sound.Play("fire");

        if (animQueue) {
            animQueue.Play("fire", speedmod);
            
            float animTime = NetworkManager.time + animQueue.GetLength("fire") / speedmod;
            if (animTime > endFireTime) endFireTime = animTime;
        }
        
        float reloadTime = NetworkManager.time + reloadSoundDelay / speedmod;
        int shotsFired = Mathf.FloorToInt(shotsPerAttack * fastFireModifier);

        firing = true;

        Collider targetCollider = null;
        if (viewID != null) {
            PhotonView view = PhotonView.Find(viewID.ID);
            if (view) {
                Stats s = view.GetComponent<Stats>();
                if (s) targetCollider = s.GetCollider(colliderIndex);
            }
        }

		for (int i = 0; i < shotsFired; i++) {

            FireProjectile(pos, targetCollider);

            if (i < shotsPerAttack-1) yield return new WaitForSeconds(projectileDelay / speedmod);

		}

        if (sound) Invoke("ReloadSound", reloadTime - NetworkManager.time);

        firing = false;
    }

    public override IEnumerator NetworkDoMultiAttack(Vector3[] positions, PhotonViewID[] viewIDs, int[] colliderIndices) {
        
        float speedmod = GetSpeedModifier();

        if (sound) {
            sound.Stop();
            sound.Play("startfire");
        }

        if (animQueue) {
            animQueue.Stop("startfire");
            animQueue.Play("startfire", speedmod);
        }
        
        firing = true;

        if (animQueue) animQueue.Play("startfire", speedmod);

        yield return new WaitForSeconds(windUpTime / speedmod);

        if (animQueue) animQueue.Play("fire", speedmod);

        if (sound) {
            sound.Play("fire");
            Invoke("ReloadSound", reloadSoundDelay / speedmod);
        }
 
        
        int shotsFired = positions.Length;

        for (int i = 0; i < shotsFired; i++) {

            Collider targetCollider = null;
            if (viewIDs[i] != null) {
                PhotonView view = PhotonView.Find(viewIDs[i].ID);
                if (view) {
                    Stats s = view.GetComponent<Stats>();
                    if (s) targetCollider = s.GetCollider(colliderIndices[i]);
                }
            }

            FireProjectile(positions[i], targetCollider);

            if (i < shotsPerAttack-1) yield return new WaitForSeconds(projectileDelay / speedmod);
        }

        firing = false;
    }

    public override IEnumerator DoAttack(Vector3 pos, Collider c, bool manual) {

        if (gimbal) {
            gimbal.Target(c);
        }
        else if (!indirect) {
            // Point the weapon towards the target - no gimbal so we have to spin the whole barrel.
            endOfBarrel.transform.LookAt(pos);
        }

        float speedmod = GetSpeedModifier();

        // Need to add all up since first interrupts second so that we don't just see the last one (fire, for instance).
        float endFireTime = NetworkManager.time;

        if (sound) {
            sound.Stop();
            sound.Play("startfire"); // This delays the start of the animation a fair bit so you see the recovery anim AFTER firing.
        }

        if (animQueue) {
            endFireTime = NetworkManager.time + animQueue.GetLength("startfire") / speedmod;
            animQueue.Stop("startfire");
            animQueue.Play("startfire", speedmod);
        }
        
		firing = true;

        yield return new WaitForSeconds(windUpTime / speedmod);

        if (sound) sound.Play("fire");

        if (animQueue) {
            animQueue.Play("fire", speedmod);

            float animTime = NetworkManager.time + animQueue.GetLength("fire") / speedmod;
            if (animTime > endFireTime) endFireTime = animTime;
        }

        float reloadTime = NetworkManager.time + reloadSoundDelay / speedmod;
        int shotsFired = Mathf.FloorToInt(shotsPerAttack * fastFireModifier);

		for (int i = 0; i < shotsFired; i++) {

            // If there is no gimbal, aim the barrel at the target.
            if (!gimbal && !indirect && c ) endOfBarrel.transform.LookAt(c.bounds.center);

            FireProjectile(pos, c);

            if (i < shotsPerAttack - 1) yield return new WaitForSeconds(projectileDelay / speedmod);
		}

		if (sound) Invoke("ReloadSound", reloadTime - NetworkManager.time);

		float cool = NetworkManager.time + cooldownTime;
		if (cool < endFireTime) endFireTime = cool;

		if(endFireTime > NetworkManager.time)
			yield return new WaitForSeconds(endFireTime - NetworkManager.time);

		firing = false;

    }

	public override bool CanAttack(bool force) {
	
		if (force && shotsPerAttack > 1) {

            float actualDelay = attackDelay / GetSpeedModifier();

            return !firing && TimeToNextAttack() < actualDelay * (1 - 1f / (shotsPerAttack));

		} else {
			return !firing && TimeToNextAttack() <= 0;
		}
    }

    public override IEnumerator DoMultiAttack(Vector3[] positions, Collider[] colliders) {

        float speedmod = GetSpeedModifier();

        if (sound) {
            sound.Stop();
            sound.Play("startfire");
        }

        if (animQueue) {
            animQueue.Stop("startfire");
            animQueue.Play("startfire", speedmod);
        }

        if (animQueue) animQueue.Play("startfire", speedmod);

        yield return new WaitForSeconds(windUpTime / speedmod);

        float reloadTime = NetworkManager.time + reloadSoundDelay / speedmod;

        if (animQueue) animQueue.Play("fire", speedmod);

        firing = true;

        if (sound) sound.Play("fire");

        for (int i = 0; i < shotsPerAttack; i++) {

            if (colliders[i]) {
                FireProjectile(positions[i], colliders[i]);
            }

            if (i < shotsPerAttack-1) yield return new WaitForSeconds(projectileDelay / speedmod);

        }

        if (sound) Invoke("ReloadSound", reloadTime - NetworkManager.time);

        firing = false;
    }

    private void FireProjectile(Vector3 pos, Collider c) {
        FireProjectile(pos, c, null);
    }


    private void FireProjectile(Vector3 pos, Collider c, PhotonViewID viewID) {

		// Emit a particle from the muzzle flash if there is one.
        if (muzzleFlash) muzzleFlash.Emit(muzzleFlashEmitRate);

        Projectile proj         = RecycleManager.instance.InstantiateProjectile(projectilePrefab, endOfBarrel.position + endOfBarrel.rotation * randomStartOffset * (Random.value-0.5f), endOfBarrel.rotation, viewID);

        proj.owner              = ownerTransform ? ownerTransform : transform;
        proj.affect             = affect;
        proj.sourcePoint        = endOfBarrel;

        proj.targetPosition     = pos;
        proj.targetCollider     = c;
        proj.weapon             = this;

        proj.bliss              = stats.boostAmount;

        proj.damage             = hitDamage;
        if (!attackSpeedBoosted && proj.damage > 0) { // Don't boost damage on buildings - its damage is tied to their range. Boosting would make them stronger for no reason.
            proj.damage         = Mathf.FloorToInt(proj.damage * stats.boostMultiplier);
            if (proj.damage < 1) proj.damage = 1;
        }
        proj.boostMultiplier    = stats.boostMultiplier; // Provide access to damage boost multiplier for projectile system.


        Rigidbody rigidbody     = proj.rigidbody;
        Vector3 vel             = endOfBarrel.forward * projectileSpeed;
		if (spreadAngle > 0.0f)  vel = Quaternion.Euler(new Vector3(Random.value * spreadAngle, Random.value * spreadAngle, Random.value * spreadAngle)) * vel;   // Randomly apply spread to each bullet if its turned on.
			
        rigidbody.velocity      = vel;

        // Instantiate the smoke trail if there is one.
        if (bulletSmokeEffect) RecycleManager.instance.InstantiateGameObject(bulletSmokeEffect, proj.transform.position, Quaternion.identity);
    }
}

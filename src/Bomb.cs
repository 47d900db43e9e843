/*
 * A projectile that explodes either when its fuse runs out or when a qualifying trigger contact
 * sets a flag that Update acts on. Reset clears that flag and restarts Start, which plays the
 * sounds, schedules the fuse and keeps the collider off for the first 0.2 seconds. Explode applies
 * area damage, spawns effects through the recycle manager, notifies children and returns the
 * object for reuse.
 */
using System.Collections;
using UnityEngine;

public class Bomb : Projectile
{
	public float radius = 2f;
	public float fuseTime = 4f;
	public GameObject explosionEffects;
	public GameObject scorchEffects;
	public float timeBetweenExplosionAndDestructionOfObject = 5f;
	public bool volatileBomb;
	public bool orientToSpeed;
	/// <summary>
	/// Set by OnTriggerEnter and read by Update, so a contact explodes the bomb on the next frame.
	/// </summary>
	private bool boom;

	public override void Reset()
	{
		base.Reset();
		boom = false;
		StartCoroutine(Start());
	}

	private IEnumerator Start()
	{
		if (sound) {
			sound.Play("start");
			if (loopSound && !sound.CullSound(1)) {
				loopSound.Play();
			}
		}
		if (fuseTime > 0) {
			// Explode is scheduled by name, and a fuseTime of zero or less leaves detonation to
			// contacts only.
			Invoke("Explode", fuseTime);
		}
		if (collider) {
			collider.enabled = false;
			yield return new WaitForSeconds(0.2f);
			collider.enabled = true;
		}
		yield return null;
	}

	public void OnTriggerEnter(Collider coll)
	{
		if (coll.isTrigger) {
			return;
		}
		if (!boom) {
			Rigidbody body = coll.attachedRigidbody;
			if (!body) {
				body = coll.rigidbody;
			}
			if (body && owner && body.transform == owner.transform) {
				return;
			}
			// Bodies on layers in the ignore mask never set the flag, even for a volatile bomb.
			if (body && ((1 << body.gameObject.layer) & ignore.value) != 0) {
				return;
			}
			// A volatile bomb goes off on any non-trigger contact, including colliders without a
			// rigidbody; otherwise the body's layer must be in the affect mask.
			if (volatileBomb) {
				boom = true;
			}
			else if (body) {
				int layerHit = (1 << body.gameObject.layer) & affect.value;
				if (layerHit != 0) {
					boom = true;
				}
			}
		}
	}

	private void Update()
	{
		if (orientToSpeed) {
			transform.LookAt(transform.position + rigidbody.velocity);
		}
		ShowBlissIndicator();
		if (boom) {
			Explode();
		}
	}

	private void Explode()
	{
		// Cancels the pending fuse so a contact explosion is not followed by a second Explode on
		// the recycled object.
		CancelInvoke();
		AreaDamage(radius);
		RecycleManager.instance.InstantiateGameObject(explosionEffects, transform.position, Quaternion.identity);
		if (scorchEffects) {
			RecycleManager.instance.InstantiateGameObject(scorchEffects, transform.position, Quaternion.identity);
		}
		BroadcastMessage("OnRecycling", SendMessageOptions.DontRequireReceiver);
		Recycle();
		boom = false;
	}
}

using UnityEngine;

public class WeaponTrigger : MonoBehaviour
{
	private Weapon _weapon;
	
	private void Start()
	{
		gameObject.layer = LayerMask.NameToLayer("Default");
		collider.isTrigger = true;
		if (!NetworkManager.isMaster)
			collider.enabled = false;
	}
	
	internal Weapon weapon
	{
		get
		{
			if (!_weapon && collider && collider.attachedRigidbody)
			{
				_weapon = collider.attachedRigidbody.GetComponent<Weapon>();
				if (!_weapon)
					Debug.LogError(Utils.GetFullPath(transform) + " is not inside a weapon, or there's a rigidbody between it and the weapon.");
			}
			return _weapon;
		}
		set
		{
			_weapon = value;
		}
	}

	// Check for a solid body with a rigidbody, then call Weapon.WeaponTriggerHit
	public void OnTriggerEnter(Collider coll)
	{
		Rigidbody collRigidbody = coll.rigidbody;
		if (!collRigidbody) // Not sure why I can't just access the .rigidbody property, but this seems to be needed.
			collRigidbody = coll.attachedRigidbody;
		if (coll && !coll.isTrigger && collRigidbody && weapon && weapon.isAttacking)
			weapon.WeaponTriggerHit(collRigidbody.transform, transform.position, coll);
	}
}

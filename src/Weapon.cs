using UnityEngine;
using System.Collections;

public class Weapon : MonoBehaviour 
{
	public LayerMask affect; // For filtering what this weapon will affect
	
	public int hitDamage = 1; // How much damage does each hit deal?
	public float attackDelay = 3; // Delay time between attacks.
	public float attackRange = 1; // How far this weapon can reach. For melee, this should be distance from the transform.
	public float minRange = 0; // For Melee weapons, the minimum range is a dead zone, the weapon needs to be at least this distance to hit something. Good for wide weapons (swords, axes, ect.)
	public int shotsPerAttack = 1; // For machine guns mostly. How many bullets/projectiles to fire per attack event.
	public float attackAngle = 25; // How many degrees off from dead center the target can get before we stop firing on it. For turrets.
	public bool multiAttack = false; // Can hit multiple bad guys, doesnt have to wait for the attack to finish
	public bool attackSpeedBoosted = true; // Should this weapon get the boost from AttackSpeedTokens?
	public float reloadSoundDelay = 1.0f; // How fast does the weap reload in the sound causes?
	
	public Damageable.DamageType damageType;
	private float lastAttack = 0;
	
	internal SoundController sound;
	
	public AnimationQueue animQueue;
	
	internal TurretGimbal gimbal;
	internal TurretAI turret;
	
	public Transform endOfBarrel;
	
	internal Stats stats;
	
	public Transform ownerTransform;
	
	[HideInInspector]
	public bool isAttacking = false;

	public float lastHitTime = 0;
	public float statsEffectDuration = 0; // How long should the stats effect last, if any
	public Damageable.StatsEffect statsEffectType;
	
	//Photon
	
	public bool toggleAttack = false;
	internal PhotonView photonView;
	internal float fastFireModifier = 1;

	void Awake() 
	{		
		sound = GetComponent<SoundController>();
		if (!animQueue)
			animQueue = GetComponent<AnimationQueue>();		
			
		gimbal = GetComponent<TurretGimbal>();
		
		stats = GetComponent<Stats>();
		turret = GetComponent<TurretAI>();
		photonView = GetComponent<PhotonView>();
		Wakeup();
	}	
	
	void Start()
	{
		if (!sound)
			sound = GetComponent<SoundController>();
		if (!animQueue)
			animQueue = GetComponent<AnimationQueue>();		
		if (!gimbal)
			gimbal = GetComponent<TurretGimbal>();
		if (!stats)
			stats = GetComponent<Stats>();
		if (!turret)
			turret = GetComponent<TurretAI>();
		Startup();
	}
	
	public void ReloadSound()
	{
		if (turret)
		{
			if (turret.playerMounted)
				sound.SetPriority("reload", 4);
			else
				sound.SetPriority("reload", 0);
		}
		sound.Play("reload");
	}

	
	public virtual void Startup(){}
	public virtual void Wakeup(){}

	
	public bool CanAttack()
	{
		return CanAttack(false);
	}
	public virtual bool CanAttack(bool force)
	{
		return TimeToNextAttack() <= 0;
	}
	public void UseAttack()
	{
		lastAttack = NetworkManager.time;
	}
	
	public float GetSpeedModifier()
	{
		float speedMod = (stats ? (stats.HasEffect(Damageable.StatsEffect.SLOW) ? 0.5f : 1) : 1);
		if (attackSpeedBoosted && stats)
			speedMod *= stats.boostMultiplier;
		return speedMod;
	}
	
	public virtual float GetAttackAnimationLockTime()
	{
		return 0.5f;
	}
	
	public virtual float TimeToNextAttack()
	{
		return lastAttack == 0 ? 0 : (attackDelay / GetSpeedModifier() - (NetworkManager.time - lastAttack));
	}
	
	public virtual void WeaponTriggerHit(Transform t, Vector3 location, Collider c) // tell the weapon it hit something if its a melee weapon or trigger attack weapon 
	{
	}

	public void WeaponMultiAttack(Vector3[] points, Collider[] targets)
	{
		lastAttack = NetworkManager.time;
		fastFireModifier = 1.0f;
		if (this)
			StartCoroutine(DoMultiAttack(points,targets));
	}
	
	public void WeaponAttack(Vector3 point, Collider target, bool manual)
	{
		
		fastFireModifier = 1.0f;
		if (TimeToNextAttack() > 0)
		{
			float t = attackDelay / GetSpeedModifier();
			fastFireModifier = 1.0f - TimeToNextAttack()/t;	
		}
		lastAttack = NetworkManager.time;
		if (this && gameObject.activeInHierarchy)
			StartCoroutine(DoAttack(point, target, manual));
	}
	public void WeaponAttack(Vector3 point, Collider target)
	{
		WeaponAttack(point, target, false);
	}
	
	public void NetworkClientWeaponAttack(Vector3 point, PhotonViewID viewID, int index)
	{
		fastFireModifier = 1.0f;
		if (TimeToNextAttack() > 0)
		{
				float t = attackDelay / GetSpeedModifier();
				fastFireModifier = 1.0f - TimeToNextAttack()/t;	
		}
		lastAttack = NetworkManager.time;
		
		NetworkWeaponAttack(point, viewID, index, fastFireModifier);
	}
	
	public void NetworkWeaponAttack(Vector3 point, PhotonViewID viewID, int colliderIndex, float fastFire)
	{
		fastFireModifier = fastFire;
		lastAttack = NetworkManager.time;
		
		if (this && gameObject.activeInHierarchy)
			StartCoroutine(NetworkDoAttack(point, viewID, colliderIndex, fastFire < 1));
	}
	
	public void NetworkWeaponMultiAttack(Vector3[] positions, PhotonViewID[] viewIDs, int[] colliderIndices)
	{
		lastAttack = NetworkManager.time;
		
		if (this && gameObject.activeInHierarchy)
			StartCoroutine(NetworkDoMultiAttack(positions, viewIDs, colliderIndices));
	}

	// Network Client Calls this function to attack
	public virtual IEnumerator NetworkDoAttack(Vector3 point, PhotonViewID viewID, int colliderIndex, bool manual) 
	{
		Debug.Log(name + " Virtual network do attack");
		yield return null;
	}
	
	public virtual IEnumerator NetworkDoMultiAttack(Vector3[] positions, PhotonViewID[] viewIds, int[] colliderIndices)
	{
		Debug.Log(name + " Virtual network do attack");
		yield return null;
	}
	
	public virtual IEnumerator DoAttack(Vector3 point, Collider target, bool manual) // This weapon is going to attack a point in the world.
	{
		Debug.Log("Virtual do attack");
		yield return null;
	}
	
	public virtual IEnumerator DoMultiAttack(Vector3[] points, Collider[] targets) // This weapon is going to attack a point in the world.
	{
		Debug.Log("Virtual do multi attack");
		yield return null;	
	}
	
	public virtual void StopAttack() //  If this is a DPS weapon, it needs to stop
	{
	}
	
    void OnDrawGizmosSelected()
    {   
        Gizmos.color = Color.red;

        Gizmos.DrawWireSphere(transform.position, attackRange);
        
        if (minRange > 0)
        {
        	Gizmos.color = Color.cyan;
        	Gizmos.DrawWireSphere(transform.position, minRange);
        }
    }
	public void OnRecycling()
	{
		StopAttack();
	}
	
	
	public virtual void WeaponSerializeView(PhotonStream stream, PhotonMessageInfo info)
	{
	}
}

using UnityEngine;

public class Barrel : MonoBehaviour {
	
	public float timeToLive = 1;
	public float randomTime = 2;
	
	Stats stats;
	
	bool onFire;
	// Use this for initialization
	void Start () {
		stats = GetComponent<Stats>();
	}
	
	// Update is called once per frame
	void Update () {
		if(!this.onFire && stats.health < stats.maxHealth)
		{
			this.onFire = true;
			Invoke ("KillMe", timeToLive + (Random.value * randomTime));
		}
	}
	
	void KillMe()
	{
		GetComponent<Stats>().Damage(null, stats.maxHealth, Damageable.DamageType.HEAT);
	}
}

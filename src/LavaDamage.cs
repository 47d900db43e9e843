/*
 * Once every lavaTickTime seconds of network time, damages each living player below lavaYThreshold
 * with heat damage and spawns a pooled damage effect on them.
 */
using UnityEngine;

public class LavaDamage : MonoBehaviour {
	
	float lastLavaTick;
	public GameObject damageEffect;
	public float lavaTickTime = 1.0f;
	public float lavaDamage = 5.0f;
	public float lavaYThreshold = -2.0f;
	
	void Update () {
		if (NetworkManager.time - lastLavaTick > lavaTickTime) {
			for (int i = 0; i < Player.players.Count; ++i) {
				Player player = Player.players[i];
				if (player && !player.dead) {
					if (player.transform.position.y < lavaYThreshold) {
						player.Damage(null, lavaDamage, Damageable.DamageType.HEAT);
						RecycleManager.instance.InstantiateGameObject(damageEffect, player.transform.position, Quaternion.identity);
					}
				}
			}
			
			// Resetting after the sweep keeps ticks at least lavaTickTime apart; with the
			// defaults, a player below -2 loses 5 per second.
			lastLavaTick = NetworkManager.time;
		}
	}
}

/*
 * Adapts the older monster fields onto the Spawner base: Startup copies the prefabs, birth
 * interval and animation wait, and forces in-order spawning.
 */
using UnityEngine;

public class MonsterGenerator : Spawner {
	
	public GameObject[] monsters;
	public float timeBetweenBirth = 5;
	public float waitForAnimationTilSpawn = 4.5f;
	
	public override void Startup () {
		Debug.LogWarning ("MonsterGenerator script is deprecated, please replace with Spawner");
		spawns = monsters;
		spawnDelay =timeBetweenBirth;
		spawnInOrder = true;
		animationDelay = waitForAnimationTilSpawn;
	}
}

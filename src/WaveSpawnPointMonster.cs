/*
 * Drives a spawn point's animations through each wave. Awake poses it at the first frame of
 * "emerge" with any Booster disabled, and Emerge plays in and re-enables the Booster. StartOfWave
 * and EndOfWave play "open" then "close", and EndOfAllWaves plays "vanish" then destroys the
 * object.
 */
using UnityEngine;
using System.Collections;

public class WaveSpawnPointMonster : MonoBehaviour
{
	internal bool emerged = false;
	internal Booster booster; // The Booster script on this monster, if it has one.

	internal AnimationQueue animQueue;
	private float startTime;
	
	public void Awake()
	{
		animQueue = GetComponent<AnimationQueue>();
		
		booster = GetComponent<Booster>();
		if (booster)
			booster.Disable();
		
		animQueue.SampleFirstFrame("emerge");
	}
	
	public void Emerge()
	{
		animQueue.Play("emerge");
		emerged = true;
		
		// Emerge animation has an anticipation that pushes it back into its starting position.
		Invoke("EnableBooster", animQueue.GetLength("emerge") - 0.5f);
	}
	
	public void EnableBooster()
	{
		if (booster)
			booster.Enable();
	}
	
	public void StartOfWave()
	{
		// Cancels any delayed close left by a previous EndOfWave, so it can't close the point
		// during this wave.
		StopAllCoroutines();
		animQueue.Play("open");
		startTime = NetworkManager.time;
	}
	
	public void EndOfWave()
	{
		float clipTime = animQueue.GetLength("open");
		// If "open" is still playing, "close" waits for it to finish: with a 2s open clip and
		// EndOfWave called 0.5s after start, it waits 1.5s.
		if (NetworkManager.time - startTime < clipTime)
			StartCoroutine(EndOfWaveCoroutine(clipTime - (NetworkManager.time - startTime)));
		else
			animQueue.Play("close");
	}
	
	IEnumerator EndOfWaveCoroutine(float time)
	{
		yield return new WaitForSeconds(time);
		
		animQueue.Play("close");
	}
	
	public void Spawning()
	{
		animQueue.Play("spawn");
	}
	
	public void EndOfAllWaves()
	{
		animQueue.Play("vanish");
		// Destruction waits for the vanish clip's length so the animation finishes playing.
		Destroy(gameObject, animQueue.GetLength("vanish"));
	}
}

/*
 * Starts the clip at a random sample position, then fades volume linearly from zero to its
 * original value over fadeInTime seconds of scaled game time.
 */
using UnityEngine;
using System.Collections;

public class AudioRandomStart : MonoBehaviour {
	
	public float fadeInTime = 2;
	// Use this for initialization
	IEnumerator Start () {
		audio.timeSamples = (int)(UnityEngine.Random.value * audio.clip.samples);
		float timer = Time.time + fadeInTime;
		float initialVolume = audio.volume;
		while(Time.time < timer)
		{
			this.audio.volume = Mathf.Lerp(0, initialVolume, 1 - ((timer - Time.time) / fadeInTime));
			yield return null;
		}
		this.audio.volume = initialVolume;
	}
}

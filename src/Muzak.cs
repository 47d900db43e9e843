using System.Collections;
using UnityEngine;

//the level's music
public class Muzak : MonoBehaviour
{
	//this is a singleton
	public static Muzak instance;

	public AudioSource source;
	public float fadeOutTime = 1.5f;

	bool fading;

	void Awake()
	{
		instance = this;
		if (!source)
		{
			source = GetComponent<AudioSource>();
		}
	}

	//fade the music away, e.g. while a level loads
	public void FadeOutSound()
	{
		if (source && !fading)
		{
			StartCoroutine(FadeOut());
		}
	}

	IEnumerator FadeOut()
	{
		fading = true;
		float startVolume = source.volume;
		float start = Time.realtimeSinceStartup;

		//real time, as loading may stop the clock
		while (source && Time.realtimeSinceStartup - start < fadeOutTime)
		{
			source.volume = startVolume * (1 - (Time.realtimeSinceStartup - start) / fadeOutTime);
			yield return null;
		}

		if (source)
		{
			source.Stop();
			source.volume = startVolume;
		}
		fading = false;
	}
}

using System.Collections;
using UnityEngine;

//muffles the world's sound while the player's robot is dead
public class DeafenController : MonoBehaviour
{
	public static DeafenController _instance;
	/// <summary>
	/// Finds the scene's instance or creates one on a new GameObject, so callers never get null.
	/// </summary>
	public static DeafenController instance
	{
		get
		{
			if (!_instance)
			{
				_instance = FindObjectOfType(typeof(DeafenController)) as DeafenController;
			}
			if (!_instance)
			{
				_instance = new GameObject("DeafenController").AddComponent<DeafenController>();
			}
			return _instance;
		}
	}

	//how loud the world is while deafened, relative to the player's volume setting
	public float deafenedVolume = 0.2f;
	public float fadeTime = 1;

	bool deafened;

	void Awake()
	{
		_instance = this;
	}

	public void StartEffect()
	{
		deafened = true;
		// Stops any fade still running the other way, so two coroutines never write
		// AudioListener.volume at once.
		StopAllCoroutines();
		StartCoroutine(FadeTo(deafenedVolume));
	}

	public void RemoveEffect()
	{
		// Does nothing unless StartEffect ran, so a stray call cannot override the volume.
		if (!deafened)
		{
			return;
		}
		deafened = false;
		StopAllCoroutines();
		StartCoroutine(FadeTo(1));
	}

	IEnumerator FadeTo(float level)
	{
		// Levels are relative to the saved master volume. With masterVolume 0.8, deafening at 0.2
		// fades to 0.16 and removing it fades back to 0.8.
		float target = level * PlayerPrefs.GetFloat("masterVolume", 1f);
		float from = AudioListener.volume;
		float t = 0;
		while (t < fadeTime)
		{
			t += Time.deltaTime;
			AudioListener.volume = Mathf.Lerp(from, target, t / fadeTime);
			yield return null;
		}
		// This covers a fadeTime of zero or less, when the loop body never runs.
		AudioListener.volume = target;
	}

	void OnDestroy()
	{
		//never leave the next level deaf, nor part way through fading back
		if (deafened || AudioListener.volume != PlayerPrefs.GetFloat("masterVolume", 1f))
		{
			AudioListener.volume = PlayerPrefs.GetFloat("masterVolume", 1f);
		}
	}
}

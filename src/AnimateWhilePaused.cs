/*
 * Keeps a playing animation advancing while NetworkManager.timeScale is zero by driving the clip's
 * normalizedTime from real time each frame, stopping at the clip's end.
 */
using UnityEngine;

public class AnimateWhilePaused : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
	
	}
	
	float nTime, lTime;
	string clip;
	bool tracking;
	void Update () {
		if(tracking)
		{
			if(!animation.isPlaying)
			{
				tracking = false;
				return;
			}
			var delta = Time.realtimeSinceStartup - lTime;
			lTime = Time.realtimeSinceStartup;
			// Real-time step over clip length: 0.1 s on a 2 s clip adds 0.05.
			nTime = nTime + (delta / animation[clip].length);
			if(nTime >= 1)
			{
				nTime = 1;
				tracking = false;
				animation.Stop();
			}
			
			animation[clip].normalizedTime = nTime;
		}
		else
		{
			if(NetworkManager.timeScale == 0 && animation.isPlaying)
			{
				foreach(AnimationState a in animation)
				{
					if(animation.IsPlaying(a.name))
						clip = a.name;
				}
				tracking = true;
				nTime = 0;
				lTime = Time.realtimeSinceStartup;
			}
		}
	}
}

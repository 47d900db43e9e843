/*
 * Groups Animation clips into named queues set up in the inspector, and plays a queue as its first
 * clip with the rest queued behind it. Initialise builds the name lookup and applies each queue's
 * layer, wrap, blend and mixing settings to its clips. It runs from Awake or on first use, and
 * finds a child Animation if none is assigned. Play returns the estimated seconds until the first
 * clip ends and remembers the request, so an identical repeat does not restart it. Stop, Interrupt
 * and OnRecycling clear that memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AnimationQueue : MonoBehaviour
{
	[Serializable]
	public class Queue
	{
		/// <summary>
		/// Used as the lookup key, so a later queue with the same name replaces an earlier one.
		/// </summary>
		public string name = String.Empty;
		public int layer;
		public string[] animations;	
		public WrapMode wrapMode;
		public AnimationBlendMode blendMode;
		public bool blend;
		public bool randomStartOffset;
		public Transform[] mixingTransforms;
		
	}

	public Animation anim;
	
	bool initialised = false;
	
	public Queue[] animationQueues;
	
	private IDictionary<string, Queue> lookup;
	
	/// <summary>
	/// Multiplies every speed passed to Play and divides the clip lengths in GetLength.
	/// </summary>
	public float globalAnimationSpeedModifier = 1;
	
	float lastSpeed;
	string lastAnim;
	
	/// <summary>
	/// Network time at which the last played queue's first clip ends; 0 means a repeated Play
	/// always restarts.
	/// </summary>
	float lastFinish;

	
	// gets the first anim from the queue and sets it to first frame
	public void SampleFirstFrame(string name)
	{
		Initialise ();
		if(lookup.ContainsKey(name))
		{
			Queue q = lookup[name];
			if(q.animations.Length > 0)
			{
				// A clip listed in rewindMeFirst is rewound once and removed from the set before
				// it next plays.
				if(rewindMeFirst.Contains(q.animations[0]))
				{
					anim.Rewind(q.animations[0]);
					rewindMeFirst.Remove(q.animations[0]);
				}

				anim.Play(q.animations[0]);
				// Play, Sample, then Stop poses the model on the first frame without leaving the
				// clip running.
				anim.Sample();
				anim.Stop(); // reset animation
			}
		}
	}
	
	public void SetWrapMode(string name, WrapMode mode)
	{
		Initialise ();
		if(lookup.ContainsKey(name))
		{
			Queue q = lookup[name];
			q.wrapMode = mode;
			for(var i = 0; i < q.animations.Length; ++i)
			{
				anim[q.animations[i]].wrapMode = mode;
			}
		}
	}
	
	public void Initialise()
	{
		if(lookup == null)
		{
			initialised = false;
			lookup = new Dictionary<string, Queue>();
			if(this.anim == null)
			{
				Animation[] anims = this.GetComponentsInChildren<Animation>();
				if(anims.Length > 0)
				{
					this.anim = anims[0];
				}
			}
		}
		if(!initialised)
		{
			if(anim)
			{
				foreach(Queue q in animationQueues)
				{
					lookup[q.name] = q;
					
					// The first clip starts at a random point with a speed between 0.99 and 1.01,
					// so copies of the same object drift out of step.
					if(q.randomStartOffset && q.animations.Length > 0 && anim[q.animations[0]])
					{
						anim[q.animations[0]].normalizedTime = UnityEngine.Random.value;
						anim[q.animations[0]].normalizedSpeed = 0.99f + (UnityEngine.Random.value * 0.02f);
					}
				
					for(int i = 0; i < q.animations.Length; ++i)
					{
						if(anim)
						{
							// Missing clips are logged and skipped rather than configured.
							if(!anim[q.animations[i]])
							{
								Debug.LogError(this.name + " has no animation: " + q.animations[i]);
								continue;
							}
							
							anim[q.animations[i]].layer = q.layer;
							anim[q.animations[i]].wrapMode = q.wrapMode;
							anim[q.animations[i]].blendMode = q.blendMode;
							if(q.mixingTransforms != null)
							{
								foreach(var transform in q.mixingTransforms)
								{
									anim[q.animations[i]].AddMixingTransform(transform);
								}
							}
						}
					}
				}
			}
			
			initialised = true;
		}
	}
	
	public void Awake()
	{
		if(Application.isPlaying)
		{
			this.Initialise();
		}
		else
		{
			// In the editor this only finds the Animation and does not build the lookup.
			if(this.anim == null)
			{
				Animation[] anims = this.GetComponentsInChildren<Animation>();
				if(anims.Length > 0)
				{
					this.anim = anims[0];
				}
			}			
		}
	}
	
	public void Update()
	{
	}
		
	public float Play(string nom)
	{
		return Play(nom, 1);
	}
	
	public float Play(string nom, float speed)
	{
		return Play (nom, speed, true);
	}
	
	public float Play(string nom, float speed, bool crossfade)
	{
		return Play (nom, speed, crossfade, crossfade);
	}
	
	public float Play(string nom, float speed, bool crossfade, bool crossfadequeue)
	{
		if(float.IsNaN(speed) || float.IsInfinity(speed))
		{
			Debug.LogError(this.name + " bad value animation: " + nom + " speed: " + speed);
			return 0;
		}
		if(!this.anim)
			return 0;
		// Example: if "walk" was played at time 10 with stopTime 2, an identical call at time 11
		// returns 1 and changes nothing.
		if(lastAnim == nom && lastSpeed == speed && NetworkManager.time < lastFinish)
		{
			return lastFinish - NetworkManager.time;
		}
		
		Initialise ();
		
		float stopTime = 0;
		
		if(lookup.ContainsKey(nom))
		{
			Queue q = lookup[nom];
			if(q.animations.Length > 0)
			{

				if(!anim[q.animations[0]])
				{
					Debug.LogError(this.name + " does not contain animation " + q.animations[0]);
					return 0;
				}
				if(rewindMeFirst.Contains(q.animations[0]))
				{
					anim.Rewind(q.animations[0]);
					rewindMeFirst.Remove(q.animations[0]);
				}
				float toset = speed * globalAnimationSpeedModifier;
				// A negative speed starts the clip from its end so it plays backwards.
				if(toset < 0)
					anim[q.animations[0]].time = anim[q.animations[0]].length;
				// Only the first clip counts: a 2 s clip at speed 1 with modifier 0.5 gives toset
				// 0.5 and stopTime 4, while zero speed leaves stopTime at 0.
				if(toset != 0) stopTime += anim[q.animations[0]].length / Mathf.Abs(toset);
				anim[q.animations[0]].speed = toset;
				// A blending queue ignores the crossfade flag.
				if(q.blend)
				{
					anim.Blend(q.animations[0]);
				}
				else if(crossfade)
				{
					anim.CrossFade(q.animations[0]);
				}
				else
					anim.Play(q.animations[0]);
				for(int i = 1; i < q.animations.Length; ++i)
				{
					if(rewindMeFirst.Contains(q.animations[i]))
					{
						anim.Rewind(q.animations[i]);
						rewindMeFirst.Remove(q.animations[i]);
					}
					if(crossfadequeue)
					{
						anim.CrossFadeQueued(q.animations[i]);						
					}
					else
						anim.PlayQueued(q.animations[i]);	
				}
			}
		}
		
		// An unknown queue name is still recorded, with a finish time of now, and returns 0.
		this.lastFinish = NetworkManager.time + stopTime;
		this.lastAnim = nom;
		this.lastSpeed = speed;
		
		return stopTime;
	}
	
	public void Stop(string nom)
	{
		if(!this.anim)
			return;
		if(nom == lastAnim) lastFinish = 0; // a stopped animation plays again
		if(lookup.ContainsKey(nom))
		{
			Queue q = lookup[nom];
			for(int i = 0; i < q.animations.Length; ++i)
			{
				if(anim[q.animations[i]])
				{
					anim.Stop(q.animations[i]);
				}
			}
		}
	}
	
	HashSet<string> rewindMeFirst = new HashSet<string>();
	
	public void OnRecycling()
	{
		this.Interrupt();
	}
	
	public void Stop()
	{
		if(this.anim != null && this.anim.clip != null && anim[anim.clip.name])
		{
			// Freezes the default clip at speed 0 instead of stopping it.
			anim[this.anim.clip.name].speed = 0;
		}
		lastFinish = 0;
	}
	
	public void Interrupt()
	{
		// Stops every clip on the Animation, not just queued ones.
		anim.Stop();
		lastFinish = 0;
	}
	
	public float GetLength(string nom)
	{
		if(!this.anim)
			return 0;
		// Scans the array rather than the lookup, so it works before Initialise.
		foreach(Queue q in animationQueues)
		{
			if(q.name == nom)
			{
				float total = 0;
				for(int i = 0; i < q.animations.Length; ++i)
				{
					if(anim[q.animations[i]])
					{
						// Sums every clip in the queue and ignores the speed passed to Play; for
						// example, clips of 1 s and 2 s with modifier 2 give 1.5.
						total += anim[q.animations[i]].length / this.globalAnimationSpeedModifier;
					}
				}
				return total;
			}
		}
		return 0;
		
	}


}

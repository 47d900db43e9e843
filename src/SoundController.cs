/*
 * Plays named groups of audio clips through one AudioSource, picking a random variant and scaling
 * pitch by a play rate. Every public entry point first runs Initialise if it has not yet run, so
 * name lookups work even before Start. A static count is shared by all controllers: it rises once
 * per initialised controller and once per started sound, and drops when an initialised controller
 * is destroyed. Play zeroes it once more than resetTime seconds of NetworkManager.time have passed
 * since this instance's last reset. CullSound multiplies a pseudo-random fraction by that count
 * and compares it with per-priority thresholds from PerformanceManager to drop sounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SoundController : MonoBehaviour
{
    public AudioSource source;
    /// <summary>
    /// Guards the lazy Initialise calls so the lookup is built and count raised only once per
    /// controller.
    /// </summary>
    bool initialised;
    public ControlledClip[] clips;
    
    public static int count = 0;
    /// <summary>
    /// Built from clips by name; a later clip with a duplicate name replaces the earlier entry.
    /// </summary>
    IDictionary<string, ControlledClip> lookup = new Dictionary<string, ControlledClip>();
    
    /// <summary>
    /// Shared by all instances; rval is the cursor into the table.
    /// </summary>
    private static float[] randoms;
    private static int rval;

    private float resetTime = 5;
    private float lastReset;
    
    public void Start()
    {
        if(!initialised)
            Initialise();
    }

    public void Initialise()
    {
        count++;
        
        if(source == null)
            source = GetComponent<AudioSource> ();
        
        foreach(ControlledClip c in clips)
            lookup[c.name] = c;

        initialised = true;
    }

    public void OnDestroy()
    {
        if(initialised)
            count--;
    }
    
    /// <summary>
    /// The table is filled once on first use, then cycled. rval advances before the read, so the
    /// first call returns entry 1 and values repeat every 100 calls.
    /// </summary>
    float QuickRandom()
    {
        if(randoms == null)
        {
            randoms = new float[100];
            for(int i=0;i<randoms.Length;i++)
                randoms[i] = UnityEngine.Random.value;
        }

        rval = (rval + 1) % randoms.Length;
        return randoms[rval];
    }
    
    /// <summary>
    /// Priorities at or beyond the threshold table's length are never culled. For example, count 10
    /// and a random value of 0.5 give 5, which culls the sound if that priority's threshold is
    /// below 5.
    /// </summary>
    public bool CullSound(int priority)
    {
        if(priority < PerformanceManager.instance.soundPriorityCullLevels.Length && QuickRandom() * count > PerformanceManager.instance.soundPriorityCullLevels[priority])
            return true;

        return false;
    }

    public void SetPriority(string nom, int priority)
    {
        if(!initialised)
            Initialise();

        if(lookup.ContainsKey(nom))
            lookup[nom].priority = priority;
    }

    public float Play(string nom)
    {
        if(!initialised)
            Initialise();
        
        if(lookup.ContainsKey(nom))
        {
            ControlledClip cl = lookup[nom];
            return Play(cl, 1);
        }
        
        // An unknown name plays nothing and reports zero length.
        return 0;
    }
    
    public float Play(string nom, float playRate)
    {
        if(!initialised)
            Initialise();

        if(lookup.ContainsKey(nom))
        {
            ControlledClip cl = lookup[nom];
            return Play(cl, playRate);
        }
        
        return 0;
    }
    
    public float Play(string nom, float playRate, bool looping)
    {
        if(!initialised)
            Initialise();

        if(lookup.ContainsKey(nom))
        {
            ControlledClip cl = lookup[nom];
            return Play(cl, playRate, looping);
        }
        
        return 0;
    }

    public void Stop()
    {
        if(!initialised)
            Initialise();
        
        source.Stop();
        source.clip = null;
    }

    public void OnDisable()
    {

    }

    public void OnEnable()
    {

    }


    public void Loop(string nom)
    {
        Play(nom, 1, true);
    }

    [Serializable]
    public class ControlledClip
    {
        public AudioClip[] sounds;
        public string name = string.Empty;
        public bool onlyRepeatAfterFinished = true;

        /// <summary>
        /// Time and length of this entry's most recent play, used by the repeat gate in Play.
        /// </summary>
        internal float lastPlay;
        internal float lastClipLength;

        public int priority;

        /// <summary>
        /// A zero value is treated as 1 when playing.
        /// </summary>
        public float pitchModifier = 1;
    }

    public float Play(ControlledClip c, float playRate)
    {
        return Play(c, playRate, false);
    }
    
    public float Play(ControlledClip c, float playRate, bool looping)
    {
        // Each controller keeps its own lastReset but zeroes the shared count.
        if(NetworkManager.time - lastReset > resetTime)
        { 
            count = 0;
            lastReset = NetworkManager.time;
        }

        if(CullSound(c.priority))
            return 0;
        
        if(playRate <= 0)
            return 0;
        
        // Rates above 1 are clamped, so clips can only be slowed.
        if(playRate > 1)
            playRate = 1;
        
        // The wait scales with the rate: a 2 second clip played at rate 0.5 blocks repeats until 4
        // seconds after lastPlay.
        if(!c.onlyRepeatAfterFinished || NetworkManager.time > c.lastPlay + (c.lastClipLength / playRate))
        {
            if(!source.enabled)
                source.enabled = true;
            
            // Counted even when the entry has no sounds and nothing plays.
            count++;
            if(c.sounds.Length > 0)
            {
                // The modulo keeps the index in range if the random value is exactly 1.
                AudioClip cl = c.sounds[Mathf.FloorToInt(QuickRandom() * c.sounds.Length) % c.sounds.Length];

                float pm = c.pitchModifier;
                
                if(pm == 0)
                    pm = 1;

                source.pitch = playRate * pm;

                source.clip = cl;
                source.loop = looping;
                source.Play();
                c.lastClipLength = cl.length;
                c.lastPlay = NetworkManager.time;
            }
        }
        
        // If the repeat gate skipped playback, this is still the previous clip's length.
        return c.lastClipLength;
    }
    
    public void OnRecycling()
    {
        source.Stop();
    }
}

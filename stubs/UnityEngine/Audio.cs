// Stand-in for Unity 4's AudioSource, AudioClip and AudioListener (engine not available here).
// Nothing is heard; a source plays for its clip's length in simulated unscaled time (Time.realtimeSinceStartup).

namespace UnityEngine {
	public enum AudioRolloffMode { Logarithmic, Linear, Custom }

	public class AudioClip : Object {
		int _samples, _frequency = 44100;
		public float length { get { return _frequency > 0 ? (float)_samples / _frequency : 0f; } }
		public int samples { get { return _samples; } }
		public int frequency { get { return _frequency; } }
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream) {
			AudioClip c = new AudioClip();
			c.name = name; c._samples = lengthSamples; c._frequency = frequency;
			return c;
		}
	}

	public class AudioListener : Behaviour {
		public static float volume = 1f;
		public static bool pause;
		static AudioListener() { Engine.OnReset += () => { volume = 1f; pause = false; }; }
	}

	public class AudioSource : Behaviour {
		public AudioClip clip;
		public float volume = 1f, pitch = 1f, panLevel = 1f, pan, spread, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
		public bool loop, mute, playOnAwake = true, ignoreListenerVolume, bypassEffects;
		public int priority = 128;
		public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
		// playing state (not copied to clones): position 'pos' in the clip at real time 'stamp'; PlayOneShot clips end at 'oneShotEnd'
		[System.NonSerialized] bool playing, paused;
		[System.NonSerialized] float pos, stamp, oneShotEnd = -1f;

		static float Now { get { return Time.realtimeSinceStartup; } }
		float Length { get { return clip != null ? clip.length : 0f; } }
		bool Live() {
			if (playing && (!enabled || !gameObject.activeInHierarchy)) playing = paused = false;
			if (playing && !paused && !loop && Raw() >= Length) { playing = false; pos = 0f; }
			return playing;
		}
		float Raw() { return paused ? pos : pos + Mathf.Max(0f, Now - stamp) * Mathf.Abs(pitch); }
		public bool isPlaying { get { return Live() && !paused || Now < oneShotEnd && enabled && gameObject.activeInHierarchy; } }
		public float time {
			get {
				if (!Live()) return pos;
				float t = Raw();
				return loop && Length > 0f ? Mathf.Repeat(t, Length) : t;
			}
			set { Live(); pos = value; stamp = Now; }
		}
		public int timeSamples {
			get { return clip != null ? (int)(time * clip.frequency) : 0; }
			set { time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f; }
		}
		// resumes after Pause, otherwise starts from the beginning
		public void Play() {
			if (clip == null) return;
			if (!(Live() && paused)) pos = 0f;
			playing = true; paused = false; stamp = Now;
		}
		public void Stop() { playing = paused = false; pos = 0f; oneShotEnd = -1f; }
		// a temporary object at the point plays the clip and goes when it ends
		public static void PlayClipAtPoint(AudioClip c, Vector3 position) { PlayClipAtPoint(c, position, 1f); }
		public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) {
			if (c == null) return;
			GameObject go = new GameObject("One shot audio");
			go.transform.position = position;
			AudioSource s = go.AddComponent<AudioSource>();
			s.clip = c; s.volume = volume; s.Play();
			Destroy(go, c.length);
		}
		// a source with a clip plays on awake: as a clone, and again whenever it becomes active and enabled (pooled sounds)
		internal override void Attached() { if (playOnAwake && clip != null && enabled && gameObject.activeInHierarchy) Play(); }
		internal override void Activated() { Attached(); }
	}
}

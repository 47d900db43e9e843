// Stand-in for Unity 4's legacy Animation, AnimationState, AnimationClip (engine not available here).
// Poses are not applied; states keep time in simulated game time (Time.time) so lengths, wrap modes,
// queues and isPlaying behave as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
	public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
	public enum AnimationBlendMode { Blend = 0, Additive = 1 }

	public class AnimationClip : Object {
		Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();
		public WrapMode wrapMode;
		// length is where the last curve ends
		public float length {
			get { float l = 0f; foreach (AnimationCurve c in curves.Values) if (c.length > 0) l = Mathf.Max(l, c[c.length - 1].time); return l; }
		}
		public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) {
			string key = relativePath + "|" + type.Name + "|" + propertyName;
			if (curve == null) curves.Remove(key); else curves[key] = curve;
		}
	}

	public class AnimationState {
		bool on;
		float t0, stamp;		// time t0 at game time stamp (a stamp in the future: queued, not started yet)
		float _speed = 1f;
		public string name;
		public AnimationClip clip;
		public float weight;
		public int layer;
		public WrapMode wrapMode;
		public AnimationBlendMode blendMode;
		internal List<Transform> mixing = new List<Transform>();

		static float Now { get { return Time.time; } }
		public float length { get { return clip != null ? clip.length : 0f; } }
		bool Once { get { return wrapMode == WrapMode.Once || wrapMode == WrapMode.Default; } }
		float Raw() { return on ? t0 + Mathf.Max(0f, Now - stamp) * _speed : t0; }
		void Rebase() { t0 = Raw(); stamp = Mathf.Max(stamp, Now); }
		// a non-looping state stops and rewinds when it runs past its end
		bool Check() {
			if (on && Once && Now >= stamp) {
				float t = Raw();
				if (_speed >= 0 ? t >= length : t <= 0f) { on = false; t0 = 0f; }
			}
			return on;
		}
		public bool enabled {
			get { return Check() && Now >= stamp; }
			set { Check(); if (value == on) return; t0 = Raw(); on = value; stamp = Now; }
		}
		public float time {
			get {
				Check();
				float t = Raw();
				if (length <= 0f) return t;
				if (wrapMode == WrapMode.ClampForever) return Mathf.Clamp(t, 0f, length);
				return t;
			}
			set { Check(); t0 = value; stamp = Mathf.Max(stamp, Now); }
		}
		public float normalizedTime { get { return length > 0f ? time / length : 0f; } set { time = value * length; } }
		public float speed { get { return _speed; } set { Check(); Rebase(); _speed = value; } }
		public float normalizedSpeed { get { return length > 0f ? _speed / length : 0f; } set { speed = value * length; } }
		public void AddMixingTransform(Transform mix) { mixing.Add(mix); }
		// seconds until it ends (a looping state: until the end of its current cycle)
		internal float Remaining() {
			if (!Check() || _speed == 0f || length <= 0f) return 0f;
			float t = Raw(), left = _speed > 0 ? length - (Once || wrapMode == WrapMode.ClampForever ? t : Mathf.Repeat(t, length)) : (Once ? t : Mathf.Repeat(t, length));
			return Mathf.Max(0f, stamp - Now) + Mathf.Max(0f, left) / Mathf.Abs(_speed);
		}
		// keeps a time set before playing; a queued start plays from the beginning
		internal void Start(float at, bool rewind) { if (rewind) t0 = _speed < 0 ? length : 0f; on = true; stamp = at; }
		internal void Stop() { on = false; t0 = 0f; stamp = Now; }
		public static implicit operator bool(AnimationState s) { return s != null; }
	}

	public class Animation : Behaviour, IEnumerable {
		public AnimationClip clip;
		public bool playAutomatically = true;
		public WrapMode wrapMode;
		List<AnimationClip> clips = new List<AnimationClip>();
		List<string> names = new List<string>();
		[NonSerialized] List<AnimationState> states;
		[NonSerialized] bool auto;
		[NonSerialized] float born = Time.time;

		List<AnimationState> States() {
			if (states == null) {
				states = new List<AnimationState>();
				for (int i = 0; i < clips.Count; i++) Make(clips[i], names[i]);
			}
			// the default clip has a state of its own name
			if (clip != null && !clips.Contains(clip)) { clips.Insert(0, clip); names.Insert(0, clip.name); Make(clip, clip.name); }
			// playAutomatically: the default clip has played since the component was made
			if (!auto && clip != null) {
				auto = true;
				AnimationState s = states.Find(e => e.name == clip.name);
				if (playAutomatically && s != null) { s.Start(born, false); s.weight = 1f; }
			}
			return states;
		}
		AnimationState Make(AnimationClip c, string n) {
			var s = new AnimationState { clip = c, name = n, wrapMode = c.wrapMode != WrapMode.Default ? c.wrapMode : wrapMode };
			states.RemoveAll(e => e.name == n);
			states.Add(s);
			return s;
		}
		public AnimationState this[string name] { get { return States().Find(s => s.name == name); } }
		public IEnumerator GetEnumerator() { return States().ToArray().GetEnumerator(); }
		public void AddClip(AnimationClip c, string newName) {
			States();
			int i = names.IndexOf(newName);
			if (i >= 0) { clips[i] = c; } else { clips.Add(c); names.Add(newName); }
			Make(c, newName);
		}
		public bool isPlaying { get { return States().Exists(s => s.enabled); } }
		public bool IsPlaying(string name) { AnimationState s = this[name]; return s != null && s.enabled; }

		void StopOthers(AnimationState keep, PlayMode mode) {
			foreach (AnimationState s in States()) if (s != keep && (mode == PlayMode.StopAll || s.layer == keep.layer)) s.Stop();
		}
		public bool Play() { return clip != null && Play(clip.name); }
		public bool Play(string name) { return Play(name, PlayMode.StopSameLayer); }
		// an already playing state keeps its time; a stopped one plays from its time (0 after Stop or after it ended)
		public bool Play(string name, PlayMode mode) {
			AnimationState s = this[name];
			if (s == null) return false;
			StopOthers(s, mode);
			if (!s.enabled) s.Start(Time.time, false);
			s.weight = 1f;
			return true;
		}
		// fades are not drawn: the faded-out states stop at once
		public void CrossFade(string name) { Play(name); }
		public void Blend(string name) { Blend(name, 1f); }
		public void Blend(string name, float targetWeight) { Blend(name, targetWeight, 0.3f); }
		public void Blend(string name, float targetWeight, float fadeLength) {
			AnimationState s = this[name];
			if (s == null) return;
			if (!s.enabled) s.Start(Time.time, false);
			s.weight = targetWeight;
		}
		// CompleteOthers: starts when the states now playing have ended
		public AnimationState PlayQueued(string name) { return PlayQueued(name, QueueMode.CompleteOthers, PlayMode.StopSameLayer); }
		public AnimationState PlayQueued(string name, QueueMode queue) { return PlayQueued(name, queue, PlayMode.StopSameLayer); }
		public AnimationState PlayQueued(string name, QueueMode queue, PlayMode mode) {
			AnimationState s = this[name];
			if (s == null) return null;
			float wait = 0f;
			if (queue == QueueMode.CompleteOthers) foreach (AnimationState o in States()) if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) wait = Mathf.Max(wait, o.Remaining());
			if (wait <= 0f) StopOthers(s, mode);
			s.Start(Time.time + wait, true);
			s.weight = 1f;
			return s;
		}
		public AnimationState CrossFadeQueued(string name) { return PlayQueued(name); }
		public void Stop() { foreach (AnimationState s in States()) s.Stop(); }
		public void Stop(string name) { AnimationState s = this[name]; if (s != null) s.Stop(); }
		public void Rewind(string name) { AnimationState s = this[name]; if (s != null) s.time = 0f; }
		// applies the current pose in Unity; there is no pose here
		public void Sample() { States(); }
	}
}

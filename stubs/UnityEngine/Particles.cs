// Stand-in for Unity 4's ParticleSystem (Shuriken) and the legacy ParticleEmitter/ParticleAnimator (engine not available here).
// Particles are not drawn; their number follows from the emission rate, lifetime and simulated game time (Time.time),
// plus the particles given explicitly (ParticleSystem.Emit, SetParticles), each living its lifetime.
using System.Collections.Generic;

namespace UnityEngine {
	// particles born at a constant rate over [from, to] and living 'life' seconds: how many are alive now
	struct Emission {
		public float from, to, rate;
		public bool open;
		public void Begin(float now, float r) { from = now; open = true; rate = r; }
		public void End(float now) { if (open) { to = now; open = false; } }
		public int Alive(float now, float life, float until) {
			float a = Mathf.Max(from, now - life), b = Mathf.Min(open ? now : to, until);
			return b > a ? Mathf.FloorToInt((b - a) * rate) : 0;
		}
	}

	public class ParticleSystem : Component {
		public struct Particle {
			public Vector3 position, velocity;
			public float size, lifetime, startLifetime;
			public Color32 color;
		}
		public float duration = 5f, startLifetime = 5f, startDelay, startSpeed = 5f, startSize = 1f;
		public bool loop = true, playOnAwake = true;
		public int maxParticles = 1000;
		float _rate = 10f;
		bool _emission = true;
		// running state, not copied to clones
		[System.NonSerialized] bool begun, playing;
		[System.NonSerialized] float playStart, born = Time.time;
		[System.NonSerialized] Emission flow;
		[System.NonSerialized] List<float> deaths = new List<float>();
		static float Now { get { return Time.time; } }

		void Begin() { if (!begun) { begun = true; if (playOnAwake) { Play(); playStart = born; flow.from = born + startDelay; } } }
		// an object switched on again starts afresh: empty, and playing if it plays on awake
		internal override void Activated() { begun = playing = false; born = Time.time; deaths.Clear(); flow = new Emission(); }
		float EmitUntil { get { return loop ? float.MaxValue : playStart + startDelay + duration; } }
		public bool isPlaying {
			get {
				Begin();
				if (playing && !loop && Now >= EmitUntil + startLifetime && particleCount == 0) playing = false;
				return playing;
			}
		}
		public float time { get { Begin(); return playing ? (loop ? Mathf.Repeat(Now - playStart, duration) : Mathf.Min(Now - playStart, duration)) : 0f; } }
		public bool enableEmission {
			get { return _emission; }
			set { Begin(); if (value == _emission) return; _emission = value; if (!value) flow.End(Now); else if (playing) flow.Begin(Now, _rate); }
		}
		public float emissionRate {
			get { return _rate; }
			set { Begin(); _rate = value; if (flow.open) { flow.End(Now); flow.Begin(Now, value); } }
		}
		public int particleCount {
			get {
				Begin();
				Prune();
				return Mathf.Min(maxParticles, deaths.Count + flow.Alive(Now, startLifetime, EmitUntil));
			}
		}
		void Prune() { deaths.RemoveAll(d => d <= Now); }
		public void Play() { Play(true); }
		public void Play(bool withChildren) {
			begun = true;
			// a finished one-shot system starts over
			if (!isPlaying) { playing = true; playStart = Now; if (_emission) flow.Begin(Now + startDelay, _rate); }
			if (withChildren) foreach (ParticleSystem p in Children()) p.Play(false);
		}
		public void Clear() { Clear(true); }
		public void Clear(bool withChildren) {
			begun = true; deaths.Clear(); flow = new Emission();
			if (playing && _emission) flow.Begin(Now, _rate);
			if (withChildren) foreach (ParticleSystem p in Children()) p.Clear(false);
		}
		IEnumerable<ParticleSystem> Children() {
			foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) if (p != this) yield return p;
		}
		public void Emit(int count) { Begin(); for (int i = 0; i < count; i++) deaths.Add(Now + startLifetime); }
		void Add(Particle p) { Begin(); deaths.Add(Now + p.lifetime); }
		// replaces the explicit particles with the first 'size' of the array
		public void SetParticles(Particle[] particles, int size) {
			deaths.Clear();
			for (int i = 0; i < size && i < particles.Length; i++) Add(particles[i]);
		}
	}

	public class ParticleEmitter : Component {
		public bool oneShot;
		public float minEnergy = 3f, maxEnergy = 3f, minEmission = 50f, maxEmission = 50f;
		bool _emit = true;
		[System.NonSerialized] Emission flow;
		[System.NonSerialized] bool begun;
		[System.NonSerialized] float born = Time.time;
		[System.NonSerialized] List<float> deaths = new List<float>();
		static float Now { get { return Time.time; } }
		float Rate { get { return (minEmission + maxEmission) * 0.5f; } }

		void Begin() { if (!begun) { begun = true; if (_emit) Burst(born); } }
		// one-shot: a burst once; otherwise a steady flow while emitting
		void Burst(float at) {
			if (oneShot) { for (int i = Mathf.RoundToInt(Rate); i > 0; i--) deaths.Add(at + maxEnergy); }
			else flow.Begin(at, Rate);
		}
		public bool emit {
			get { return _emit; }
			set { Begin(); if (value == _emit) return; _emit = value; if (value) Burst(Now); else flow.End(Now); }
		}
		public int particleCount {
			get {
				Begin();
				deaths.RemoveAll(d => d <= Now);
				return deaths.Count + flow.Alive(Now, maxEnergy, float.MaxValue);
			}
		}
		public void ClearParticles() { Begin(); deaths.Clear(); bool on = flow.open; flow = new Emission(); if (on) flow.Begin(Now, Rate); }
	}

	public class ParticleAnimator : Component {
		public bool autodestruct;
	}
}

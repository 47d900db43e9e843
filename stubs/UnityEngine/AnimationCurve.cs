// Stand-in for Unity 4's UnityEngine.AnimationCurve, Keyframe and WrapMode (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	/// <summary>
	/// Curves keep their keys sorted by time and evaluate each gap between neighbouring keys as a
	/// cubic Hermite segment, with the tangents scaled by the gap's length; times outside the keys
	/// are clamped or wrapped by the curve's pre- and post-wrap modes.
	/// </summary>
	public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

	public struct Keyframe {
		public float time, value, inTangent, outTangent;
		public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
		public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value) { this.inTangent = inTangent; this.outTangent = outTangent; }
	}

	[Serializable]
	public class AnimationCurve {
		List<Keyframe> k = new List<Keyframe>();
		public WrapMode preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever;
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
		public AnimationCurve() { }
		public Keyframe[] keys { get { return k.ToArray(); } set { k = new List<Keyframe>(value ?? new Keyframe[0]); k.Sort((a, b) => a.time.CompareTo(b.time)); } }
		public int length { get { return k.Count; } }
		public Keyframe this[int i] { get { return k[i]; } }
		public static AnimationCurve Linear(float t0, float v0, float t1, float v1) {
			float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
			return new AnimationCurve(new Keyframe(t0, v0, 0, s), new Keyframe(t1, v1, s, 0));
		}
		static float Wrap(float t, float a, float b, WrapMode m) {
			float len = b - a;
			if (len <= 0f) return a;
			if (m == WrapMode.Loop) return a + Mathf.Repeat(t - a, len);
			if (m == WrapMode.PingPong) return a + Mathf.PingPong(t - a, len);
			return Mathf.Clamp(t, a, b);
		}
		// cubic Hermite between neighbouring keys, using their out/in tangents
		public float Evaluate(float time) {
			if (k.Count == 0) return 0f;
			if (k.Count == 1) return k[0].value;
			float a = k[0].time, b = k[k.Count - 1].time;
			if (time < a) time = Wrap(time, a, b, preWrapMode);
			else if (time > b) time = Wrap(time, a, b, postWrapMode);
			int i = 1;
			while (i < k.Count - 1 && k[i].time < time) i++;
			Keyframe p = k[i - 1], q = k[i];
			float dt = q.time - p.time;
			if (dt <= 0f) return q.value;
			float s = (time - p.time) / dt, s2 = s * s, s3 = s2 * s;
			if (float.IsInfinity(p.outTangent) || float.IsInfinity(q.inTangent)) return s < 1f ? p.value : q.value;
			return (2 * s3 - 3 * s2 + 1) * p.value + (s3 - 2 * s2 + s) * dt * p.outTangent + (-2 * s3 + 3 * s2) * q.value + (s3 - s2) * dt * q.inTangent;
		}
	}
}

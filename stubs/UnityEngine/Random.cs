// Stand-in for Unity 4's UnityEngine.Random (engine not available here).
namespace UnityEngine {
	public static class Random {
		/// <summary>
		/// No seed property here, unlike Unity's Random.seed, so a sequence of draws cannot be
		/// replayed.
		/// </summary>
		static System.Random rng = new System.Random();
		// [0, 1], both ends included
		public static float value { get { return rng.Next(0x1000001) / (float)0x1000000; } }
		public static float Range(float min, float max) { return min + (max - min) * value; }
		// max excluded
		public static int Range(int min, int max) { return max > min ? rng.Next(min, max) : min; }
		public static Vector3 insideUnitSphere {
			get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
		}
		public static Vector2 insideUnitCircle {
			get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
		}
		public static Vector3 onUnitSphere {
			get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-4f); return v.normalized; }
		}
	}
}

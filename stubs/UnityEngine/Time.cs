// Stand-in for Unity 4's UnityEngine.Time (engine not available here): simulated, every frame adds 1/60 s times timeScale.
namespace UnityEngine {
	public static class Time {
		public const float frameStep = 1f / 60f;
		internal static double t, fixedT, realT, levelT, dt;
		internal static bool inFixed;
		static float scale = 1f;
		public static float time { get { return (float)(inFixed ? fixedT : t); } }
		public static float deltaTime { get { return inFixed ? fixedDeltaTime : (float)dt; } }
		/// <summary>
		/// Equals deltaTime; Unity smooths it over recent frames.
		/// </summary>
		public static float smoothDeltaTime { get { return deltaTime; } }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float timeScale { get { return scale; } set { scale = value < 0f ? 0f : value; } }
		/// <summary>
		/// Grows 1/60 s per frame, not with wall-clock time as in Unity.
		/// </summary>
		public static float realtimeSinceStartup { get { return (float)realT; } }
		public static float timeSinceLevelLoad { get { return (float)(t - levelT); } }
		public static int frameCount { get; private set; }

		internal static void Advance() {
			frameCount++;
			dt = (double)frameStep * scale;
			t += dt;
			realT += frameStep;
		}
		internal static void Reset() {
			t = fixedT = realT = levelT = dt = 0;
			inFixed = false;
			scale = 1f;
			fixedDeltaTime = 0.02f;
			frameCount = 0;
		}
	}
}

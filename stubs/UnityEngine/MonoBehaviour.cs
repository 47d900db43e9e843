// Stand-in for Unity 4's UnityEngine.MonoBehaviour (engine not available here): coroutines, Invoke timers, print.
using System.Collections;
using System.Reflection;

namespace UnityEngine {
	public class MonoBehaviour : Behaviour {
		internal Engine.Hooks hooks;
		internal bool awoken, started, isOn;
		public bool useGUILayout { get; set; } = true;

		/// <summary>
		/// Unlike Unity, no StopCoroutine here.
		/// </summary>
		public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartRoutine(this, routine, null); }
		public void StopAllCoroutines() { Engine.StopRoutines(this, null); }

		public void Invoke(string methodName, float time) { Engine.AddTimer(this, methodName, time, -1f); }
		public void CancelInvoke() { Engine.timers.ForEach(t => { if (t.owner == (object)this) t.dead = true; }); }

	}
}

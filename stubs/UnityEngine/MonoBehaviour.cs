// Stand-in for Unity 4's UnityEngine.MonoBehaviour (engine not available here): coroutines, Invoke timers, print.
using System.Collections;
using System.Reflection;

namespace UnityEngine {
	public class MonoBehaviour : Behaviour {
		internal Engine.Hooks hooks;
		internal bool awoken, started, isOn;
		public bool useGUILayout { get; set; } = true;

		public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartRoutine(this, routine, null); }
		public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
		public Coroutine StartCoroutine(string methodName, object value) {
			MethodInfo m = Engine.Pick(GetType(), methodName, value);
			if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType)) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			object r = Engine.Invoke(this, m, m.GetParameters().Length == 1 ? new[] { value } : null, false);
			return r is IEnumerator e ? Engine.StartRoutine(this, e, methodName) : null;
		}
		public void StopCoroutine(string methodName) { Engine.StopRoutines(this, c => c.method == methodName); }
		public void StopCoroutine(IEnumerator routine) { Engine.StopRoutines(this, c => c.routine == routine); }
		public void StopCoroutine(Coroutine routine) { Engine.StopRoutines(this, c => c == routine); }
		public void StopAllCoroutines() { Engine.StopRoutines(this, null); }

		public void Invoke(string methodName, float time) { Engine.AddTimer(this, methodName, time, -1f); }
		public void InvokeRepeating(string methodName, float time, float repeatRate) { Engine.AddTimer(this, methodName, time, repeatRate); }
		public void CancelInvoke() { Engine.timers.ForEach(t => { if (t.owner == (object)this) t.dead = true; }); }
		public void CancelInvoke(string methodName) { Engine.timers.ForEach(t => { if (t.owner == (object)this && t.name == methodName) t.dead = true; }); }
		public bool IsInvoking() { return Engine.timers.Exists(t => !t.dead && t.owner == (object)this); }
		public bool IsInvoking(string methodName) { return Engine.timers.Exists(t => !t.dead && t.owner == (object)this && t.name == methodName); }

		public static void print(object message) { Debug.Log(message); }
	}
}

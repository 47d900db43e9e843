// Stand-in for Unity 4's yield instructions, Coroutine and AsyncOperation (engine not available here).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	// anything a coroutine may yield that waits until keepWaiting is false (WWW, AsyncOperation)
	internal interface IYieldWait { bool keepWaiting { get; } }

	public class YieldInstruction { }
	public sealed class WaitForSeconds : YieldInstruction {
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public sealed class WaitForFixedUpdate : YieldInstruction { }
	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public sealed class Coroutine : YieldInstruction {
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal string method;
		internal bool done, finished;   // done: stopped or ended; finished: ran to its end (waiters resume)
		internal object wait;
		internal double until;
		internal int frame;
		internal List<Coroutine> waiters;
	}

	public class AsyncOperation : YieldInstruction, IYieldWait {
		internal bool done;
		public bool isDone { get { return done; } }
		public float progress { get { return done ? 1f : 0f; } }
		bool IYieldWait.keepWaiting { get { return !done; } }
	}
}

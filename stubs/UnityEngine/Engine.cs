// The engine stand-in's own surface (no Unity counterpart): the frame loop, lifecycle calls, messages, cloning, level loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
#pragma warning disable SYSLIB0050 // [Serializable]/[NonSerialized] are how Unity scripts mark what Instantiate copies

namespace UnityEngine {
	public static partial class Engine {
		public static event Action OnReset;
		public static event Action OnFrame;
		public static bool quitRequested;
		public static string dataFolder = Environment.GetEnvironmentVariable("MCDROID_DATA") ?? "mcdroid-data";
		public static RuntimePlatform platform = Enum.Parse<RuntimePlatform>(Environment.GetEnvironmentVariable("MCDROID_PLATFORM") ?? "WindowsPlayer");	// Application.platform
		public static readonly List<string> openedURLs = new List<string>();   // Application.OpenURL calls
		public static readonly List<Exception> exceptions = new List<Exception>();   // exceptions thrown by game callbacks (logged, not rethrown)

		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<Timer> timers = new List<Timer>();
		internal static readonly List<KeyValuePair<Object, double>> doomed = new List<KeyValuePair<Object, double>>();
		static readonly Dictionary<string, Action> builds = new Dictionary<string, Action>();
		static readonly List<string> extraLevels = new List<string>();
		static string pendingLevel;
		static readonly List<AsyncOperation> pendingOps = new List<AsyncOperation>();
		static bool quitSent, building;	// building: a level's build is running, its objects wake after it

		internal sealed class Timer { public MonoBehaviour owner; public string name; public double due; public float rate; public bool dead; }
		internal sealed class Hooks { public MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDestroy; }

		// ---- host / test surface ----
		public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }
		public static void Step() {
			Time.Advance();
			Guard(OnFrame);
			Guard(Input.BeginFrame);
			MonoBehaviour[] all = behaviours.ToArray();
			foreach (MonoBehaviour b in all) Ready(b);
			while (Time.fixedDeltaTime > 0f && Time.fixedT + Time.fixedDeltaTime <= Time.t + 1e-9) {
				Time.fixedT += Time.fixedDeltaTime;
				Time.inFixed = true;
				Run(behaviours.ToArray(), h => h.FixedUpdate);
				Guard(() => Physics.Simulate(Time.fixedDeltaTime));
				Resume(1);
				Time.inFixed = false;
			}
			Run(behaviours.ToArray(), h => h.Update);
			RunTimers();
			Resume(0);
			Run(behaviours.ToArray(), h => h.LateUpdate);
			// OnGUI of each script runs only once per Step here, unlike Unity, which calls OnGUI
			// once for every GUI event in a frame, with at least a layout and a repaint pass.
			Guard(GUI.BeginFrame);
			// each script's OnGUI starts from Unity's default GUI state
			foreach (MonoBehaviour b in behaviours.ToArray()) { MethodInfo m = b.hooks.OnGUI; if (m != null && Ready(b)) { GUI.BeginOnGUI(); Call(b, m); } }
			Guard(GUI.EndFrame);
			Resume(2);
			for (int i = 0; i < doomed.Count; i++)
				if (doomed[i].Value <= Time.t + 1e-9) { Object o = doomed[i].Key; doomed.RemoveAt(i--); DestroyNow(o); }
			if (pendingLevel != null) LoadPending();
			if (quitRequested && !quitSent) {
				quitSent = true;
				foreach (MonoBehaviour b in behaviours.ToArray()) if (!b.destroyed) Call(b, "OnApplicationQuit", null);
			}
			Compact();
		}
		public static void RegisterLevel(string name, Action build) {
			builds[name] = build;
			if (LevelIndex(name) < 0) extraLevels.Add(name);
		}
		// turns a GameObject hierarchy into a prefab asset: out of the scene, no lifecycle, Instantiate makes live copies.
		// Make it a prefab before adding components (or build it inactive), so that their Awake does not run.
		public static GameObject Prefab(GameObject g) {
			foreach (Transform t in g.GetComponentsInChildren<Transform>(true)) {
				GameObject o = t.gameObject;
				o.prefab = true;
				objects.Remove(o);
				foreach (Component c in o.components) if (c is MonoBehaviour b) { behaviours.Remove(b); b.isOn = false; StopRoutines(b, null); }
			}
			return g;
		}
		public static GameObject NewPrefab(string name, params System.Type[] components) {
			GameObject g = new GameObject(name, true);
			foreach (System.Type t in components) g.AddComponent(t);
			return g;
		}
		public static void Reset() {
			foreach (GameObject g in objects.ToArray()) if ((object)g.transform.parentT == null) DestroyNow(g);
			objects.Clear(); behaviours.Clear(); coroutines.Clear(); timers.Clear(); doomed.Clear();
			builds.Clear(); extraLevels.Clear(); pendingLevel = null; pendingOps.Clear();
			Time.Reset(); Application.loadedLevel = 0; Application.loadedLevelName = LevelName(0) ?? "";
			quitRequested = quitSent = false;
			Screen.width = 1024; Screen.height = 768; Screen.fullScreen = false;
			PlayerPrefs.Unload();
			exceptions.Clear(); openedURLs.Clear();
			Guard(OnReset);
		}

		// ---- levels ----
		internal static int LevelIndex(string name) {
			int i = Array.IndexOf(ProjectSettings.levels, name);
			if (i >= 0) return i;
			i = extraLevels.IndexOf(name);
			return i < 0 ? -1 : ProjectSettings.levels.Length + i;
		}
		internal static string LevelName(int index) {
			if (index >= 0 && index < ProjectSettings.levels.Length) return ProjectSettings.levels[index];
			index -= ProjectSettings.levels.Length;
			return index >= 0 && index < extraLevels.Count ? extraLevels[index] : null;
		}
		internal static AsyncOperation RequestLevel(string name) {
			AsyncOperation op = new AsyncOperation();
			if (name == null || LevelIndex(name) < 0) { Debug.LogError("Level '" + name + "' couldn't be loaded because it is not in the level list"); return op; }
			pendingLevel = name;
			pendingOps.Add(op);
			return op;
		}
		static void LoadPending() {
			string name = pendingLevel;
			pendingLevel = null;
			AsyncOperation[] ops = pendingOps.ToArray();
			pendingOps.Clear();
			foreach (GameObject g in objects.ToArray()) if (!g.destroyed && (object)g.transform.parentT == null && !g.keep) DestroyNow(g);
			int index = LevelIndex(name);
			Application.loadedLevel = index;
			Application.loadedLevelName = name;
			Time.levelT = Time.t;
			Action build;
			building = true;
			if (builds.TryGetValue(name, out build)) Guard(build);
			building = false;
			foreach (MonoBehaviour b in behaviours.ToArray()) Sync(b);	// Awake, OnEnable of what the build made, in the order made
			foreach (MonoBehaviour b in behaviours.ToArray())
				if (!b.destroyed && b.go.activeInHierarchy) Call(b, "OnLevelWasLoaded", index);
			foreach (AsyncOperation op in ops) op.done = true;
		}

		// ---- lifecycle ----
		static readonly Dictionary<System.Type, Hooks> hookCache = new Dictionary<System.Type, Hooks>();
		static Hooks HooksOf(System.Type t) {
			Hooks h;
			if (hookCache.TryGetValue(t, out h)) return h;
			h = new Hooks();
			foreach (FieldInfo f in typeof(Hooks).GetFields()) f.SetValue(h, Array.Find(Methods(t, f.Name), m => m.GetParameters().Length == 0));
			return hookCache[t] = h;
		}
		// called when a component joins a GameObject (AddComponent)
		internal static void Attach(Component c) {
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null) b.hooks = HooksOf(b.GetType());
			if (b != null && !c.go.prefab) behaviours.Add(b);
			try { c.Attached(); } catch (Exception e) { Report(e); }
			if (b != null) Sync(b);
		}
		// brings Awake / OnEnable / OnDisable in line with the behaviour's enabled and its GameObject's activeInHierarchy
		internal static void Sync(MonoBehaviour b) {
			if (b.destroyed || b.go.prefab) return;
			if (!b.awoken) {
				if (!b.go.activeInHierarchy || building) return;
				b.awoken = true;
				Call(b, b.hooks.Awake);
				if (b.destroyed) return;
			}
			bool on = b._enabled && b.go.activeInHierarchy;
			if (on == b.isOn) return;
			b.isOn = on;
			Call(b, on ? b.hooks.OnEnable : b.hooks.OnDisable);
		}
		// after activeSelf or parent changed: every behaviour below whose state changed
		internal static void ActivationChanged(GameObject g) {
			bool act = g.activeInHierarchy;
			foreach (Component c in g.components.ToArray())
				if (c is MonoBehaviour b) { if (!act) StopRoutines(b, null); Sync(b); }
				else if (act) c.Activated();
			foreach (Transform t in g.transform.children.ToArray())
				if (t.gameObject.activeSelf) ActivationChanged(t.gameObject);
		}
		static bool Ready(MonoBehaviour b) {
			if (b.destroyed || !b.isOn) return false;
			if (!b.started) {
				b.started = true;
				Call(b, b.hooks.Start);
				return b.isOn && !b.destroyed;
			}
			return true;
		}
		static void Run(MonoBehaviour[] all, Func<Hooks, MethodInfo> pick) {
			foreach (MonoBehaviour b in all) { MethodInfo m = pick(b.hooks); if (m != null && Ready(b)) Call(b, m); }
		}

		// ---- destruction ----
		internal static void DestroyNow(Object o) {
			if ((object)o == null || o.destroyed) return;
			if (o is GameObject g) Kill(g);
			else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead");
			else if (o is Component c) { KillComponent(c); c.go.components.Remove(c); }
			else o.destroyed = true;
		}
		static void Kill(GameObject g) {
			if (g.destroyed) return;
			foreach (Transform t in g.transform.children.ToArray()) Kill(t.gameObject);
			foreach (Component c in g.components.ToArray()) KillComponent(c);
			g.destroyed = true;
			Transform p = g.transform.parentT;
			if ((object)p != null) p.children.Remove(g.transform);
		}
		static void KillComponent(Component c) {
			if (c.destroyed) return;
			if (c is MonoBehaviour b) {
				if (b.isOn) { b.isOn = false; Call(b, b.hooks.OnDisable); }
				if (b.awoken) Call(b, b.hooks.OnDestroy);
				StopRoutines(b, null);
			}
			try { c.Detached(); } catch (Exception e) { Report(e); }
			c.destroyed = true;
		}
		static void Compact() {
			objects.RemoveAll(g => g.destroyed);
			behaviours.RemoveAll(b => b.destroyed);
			coroutines.RemoveAll(c => c.done);
			timers.RemoveAll(t => t.dead);
		}

		// ---- reflection calls ----
		static readonly Dictionary<(System.Type, string), MethodInfo[]> methodCache = new Dictionary<(System.Type, string), MethodInfo[]>();
		// methods of that name with 0 or 1 parameter, any visibility, most derived first, the stand-in's base classes excluded
		internal static MethodInfo[] Methods(System.Type type, string name) {
			MethodInfo[] r;
			if (methodCache.TryGetValue((type, name), out r)) return r;
			List<MethodInfo> l = new List<MethodInfo>();
			for (System.Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && !m.IsGenericMethodDefinition && !m.IsAbstract && m.GetParameters().Length <= 1) l.Add(m);
			return methodCache[(type, name)] = l.ToArray();
		}
		// the overload for that argument: one parameter that takes it, else none
		internal static MethodInfo Pick(System.Type type, string name, object arg) {
			MethodInfo none = null, any = null;
			foreach (MethodInfo m in Methods(type, name)) {
				ParameterInfo[] ps = m.GetParameters();
				if (ps.Length == 0) { none = none ?? m; continue; }
				any = any ?? m;
				System.Type pt = ps[0].ParameterType;
				if (arg == null ? !pt.IsValueType : pt.IsInstanceOfType(arg)) return m;
			}
			return none ?? any;
		}
		internal static object Invoke(object target, MethodInfo m, object[] args, bool startRoutine) {
			if (m == null) return null;
			try {
				ParameterInfo[] ps = m.GetParameters();
				if (ps.Length == 0) args = null;
				else if (args[0] != null && !ps[0].ParameterType.IsInstanceOfType(args[0])) args = new[] { Convert.ChangeType(args[0], ps[0].ParameterType) };
				object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
				if (startRoutine && r is IEnumerator e && target is MonoBehaviour b) StartRoutine(b, e, m.Name);
				return r;
			} catch (Exception e) { Report(e); return null; }
		}
		// lifecycle hooks: no parameters
		static void Call(MonoBehaviour b, MethodInfo m) {
			if (m == null) return;
			try {
				if (m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null) is IEnumerator e) StartRoutine(b, e, m.Name);
			} catch (Exception e) { Report(e); }
		}
		internal static bool Call(MonoBehaviour b, string name, object arg) {
			MethodInfo m = Pick(b.GetType(), name, arg);
			if (m == null) return false;
			Invoke(b, m, new[] { arg }, true);
			return true;
		}
		// SendMessage (dir 0), BroadcastMessage (1: children too), SendMessageUpwards (-1: parents too); every MonoBehaviour, enabled or not, of active objects
		internal static void Send(GameObject g, string name, object arg, SendMessageOptions options, int dir) {
			if (!Send(g, name, arg, dir) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + name + " has no receiver!");
		}
		static bool Send(GameObject g, string name, object arg, int dir) {
			bool got = false;
			if (g.activeInHierarchy)
				foreach (Component c in g.components.ToArray())
					if (c is MonoBehaviour b && !b.destroyed) got |= Call(b, name, arg);
			if (dir > 0) foreach (Transform t in g.transform.children.ToArray()) got |= Send(t.gameObject, name, arg, 1);
			if (dir < 0 && (object)g.transform.parentT != null) got |= Send(g.transform.parentT.gameObject, name, arg, -1);
			return got;
		}
		internal static void Report(Exception e) {
			if (exceptions.Count < 1000) exceptions.Add(e);
			Debug.LogException(e);
		}
		static void Guard(Action a) {
			if (a == null) return;
			foreach (Action d in a.GetInvocationList()) try { d(); } catch (Exception e) { Report(e); }
		}

		// ---- coroutines and timers ----
		internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine, string method) {
			if (routine == null) return null;
			if (!owner.go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return null; }
			Coroutine c = new Coroutine { owner = owner, routine = routine, method = method };
			coroutines.Add(c);
			Advance(c);
			return c;
		}
		internal static void StopRoutines(MonoBehaviour owner, Predicate<Coroutine> which) {
			foreach (Coroutine c in coroutines) if (c.owner == (object)owner && (which == null || which(c))) c.done = true;
		}
		static void Advance(Coroutine c) {
			if (c.done) return;
			if (c.owner.destroyed) { c.done = true; return; }
			c.frame = Time.frameCount;
			bool more;
			try { more = c.routine.MoveNext(); } catch (Exception e) { Report(e); more = false; }
			if (c.done) return;
			if (!more) {
				c.done = c.finished = true;
				if (c.waiters != null) foreach (Coroutine w in c.waiters.ToArray()) if (w.wait == c) Advance(w);
				return;
			}
			object y = c.routine.Current;
			if (y is IEnumerator nested) y = StartRoutine(c.owner, nested, null);
			c.wait = y;
			if (y is WaitForSeconds ws) c.until = Time.t + ws.seconds;
			if (y is Coroutine child && !child.finished) (child.waiters = child.waiters ?? new List<Coroutine>()).Add(c);
		}
		// phase 0: after Update (null, WaitForSeconds, nested, IYieldWait, anything else); 1: after physics (WaitForFixedUpdate); 2: end of frame
		static void Resume(int phase) {
			foreach (Coroutine c in coroutines.ToArray()) {
				if (c.done) continue;
				object y = c.wait;
				bool go;
				if (y is WaitForFixedUpdate) go = phase == 1;
				else if (y is WaitForEndOfFrame) go = phase == 2;
				else if (phase != 0 || c.frame == Time.frameCount) go = false;
				else if (y is WaitForSeconds) go = Time.t + 1e-9 >= c.until;
				else if (y is Coroutine ch) go = ch.finished;
				else if (y is IYieldWait yw) go = !yw.keepWaiting;
				else go = true;
				if (go) Advance(c);
			}
		}
		internal static void AddTimer(MonoBehaviour owner, string name, float delay, float rate) {
			timers.Add(new Timer { owner = owner, name = name, due = Time.t + delay, rate = rate });
		}
		static void RunTimers() {
			foreach (Timer t in timers.ToArray()) {
				if (t.dead || t.due > Time.t + 1e-9) continue;
				if (t.owner.destroyed) { t.dead = true; continue; }
				if (t.rate > 0f) t.due += t.rate; else if (t.rate < 0f) t.dead = true; else t.due = Time.t;
				MethodInfo m = Array.Find(Methods(t.owner.GetType(), t.name), x => x.GetParameters().Length == 0);
				if (m == null) { Debug.LogError("Trying to Invoke method: " + t.owner.GetType().Name + "." + t.name + " couldn't be called."); t.dead = true; }
				else Invoke(t.owner, m, null, false);
			}
		}

		// ---- Instantiate ----
		internal static Object Clone(Object original, bool place, Vector3 position, Quaternion rotation) {
			if ((object)original == null) throw new ArgumentException("The thing you want to instantiate is null.");
			GameObject src = original as GameObject ?? (original as Component)?.go;
			if ((object)src == null) { Object a = original.CloneAsset(); a.name = original.name + "(Clone)"; return a; }
			Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
			GameObject root = CloneTree(src, null, map, pairs);
			root.name = src.name + "(Clone)";
			root.transform.lp = place ? position : src.transform.position;
			root.transform.lr = place ? rotation : src.transform.rotation;
			foreach (KeyValuePair<Component, Component> p in pairs) {
				if (p.Key is Behaviour bk) ((Behaviour)p.Value)._enabled = bk._enabled;
				CopyFields(p.Key, p.Value, p.Key.GetType(), map, 0);
			}
			// into the scene, then attach hooks, then Awake/OnEnable (in hierarchy order)
			foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) { t.go.prefab = false; objects.Add(t.go); }
			foreach (KeyValuePair<Component, Component> p in pairs) if (p.Value is MonoBehaviour b) { b.hooks = HooksOf(b.GetType()); behaviours.Add(b); }
			foreach (KeyValuePair<Component, Component> p in pairs) { try { p.Value.Attached(); } catch (Exception e) { Report(e); } }
			foreach (KeyValuePair<Component, Component> p in pairs) if (p.Value is MonoBehaviour b) Sync(b);
			return (Object)map[original];
		}
		static GameObject CloneTree(GameObject s, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs) {
			GameObject d = new GameObject(s.name, true);
			d.tag = s.tag; d.layer = s.layer; d.SetActiveRaw(s.activeSelf); d.hideFlags = s.hideFlags;
			Transform st = s.transform, dt = d.transform;
			dt.lp = st.lp; dt.lr = st.lr; dt.ls = st.ls;
			if ((object)parent != null) { dt.parentT = parent; parent.children.Add(dt); }
			map[s] = d; map[st] = dt;
			foreach (Component c in s.components) {
				if (c is Transform || c.destroyed) continue;
				Component n;
				try { n = (Component)Activator.CreateInstance(c.GetType(), true); } catch (Exception e) { Report(e); continue; }
				n.go = d;
				d.components.Add(n);
				map[c] = n;
				pairs.Add(new KeyValuePair<Component, Component>(c, n));
			}
			foreach (Transform ch in st.children) CloneTree(ch.gameObject, dt, map, pairs);
			return d;
		}
		static readonly Assembly engineAsm = typeof(Object).Assembly;
		// serialized fields: public and not [NonSerialized], or [SerializeField]; for the engine's own types every field of a copyable type
		static void CopyFields(object from, object to, System.Type type, Dictionary<object, object> map, int depth) {
			for (System.Type t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (f.IsInitOnly || f.IsNotSerialized || !Copyable(f.FieldType, 0)) continue;
					if (!f.IsPublic && t.Assembly != engineAsm && !f.IsDefined(typeof(SerializeField), false)) continue;
					f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
				}
		}
		static bool Copyable(System.Type t, int nest) {
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
			if (nest > 0 && (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return false;
			if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType(), 1);
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0], 1);
			return t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType && t.Assembly != typeof(object).Assembly && (t.IsSerializable || t.Assembly == engineAsm);
		}
		static object CopyValue(object v, Dictionary<object, object> map, int depth) {
			if (v == null || v is string || v.GetType().IsValueType) return v;
			object m;
			if (v is Object) return map.TryGetValue(v, out m) ? m : v;
			if (v is Array a) {
				Array n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth), i);
				return n;
			}
			if (v is IList l && v.GetType().IsGenericType) {
				IList n = (IList)Activator.CreateInstance(v.GetType());
				foreach (object e in l) n.Add(CopyValue(e, map, depth));
				return n;
			}
			if (depth >= 7) return null;
			System.Type t = v.GetType();
			object c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null
				? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
			CopyFields(v, c, t, map, depth + 1);
			return c;
		}
	}
}

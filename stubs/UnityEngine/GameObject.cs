// Stand-in for Unity 4's UnityEngine.GameObject (engine not available here): components, activation, tags, layers, messages.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public sealed partial class GameObject : Object {
		internal readonly List<Component> components = new List<Component>();
		internal bool prefab;   // an asset made with Engine.Prefab: outside the scene, no lifecycle
		internal bool keep;     // DontDestroyOnLoad
		bool _active = true;
		Transform _transform;
		/// <summary>
		/// Any string is accepted here; Unity throws when a tag not defined in the project's tag
		/// list is assigned.
		/// </summary>
		public string tag = "Untagged";
		/// <summary>
		/// Any int is kept here; Unity rejects a layer outside 0 to 31 with an error and leaves the
		/// layer as it was.
		/// </summary>
		public int layer;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, false) { }
		public GameObject(string name, params Type[] components) : this(name, false) { foreach (Type t in components) AddComponent(t); }
		internal GameObject(string name, bool limbo) {
			this.name = name;
			prefab = limbo;
			_transform = new Transform();
			_transform.gameObject = this;
			this.components.Add(_transform);
			if (!limbo) Engine.objects.Add(this);
		}

		public Transform transform { get { return _transform; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return _active; } }
		public bool activeInHierarchy {
			get { return _active && !prefab && !destroyed && ((object)_transform.parentT == null || _transform.parentT.gameObject.activeInHierarchy); }
		}
		public bool active { get { return activeInHierarchy; } set { SetActive(value); } }
		internal void SetActiveRaw(bool v) { _active = v; }
		public void SetActive(bool value) {
			if (_active == value) return;
			bool was = activeInHierarchy;
			_active = value;
			if (was != activeInHierarchy) Engine.ActivationChanged(this);
		}

		public Component AddComponent(Type type) {
			if (type == typeof(Transform)) return _transform;
			foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
					if (need != null && GetComponent(need) == null) AddComponent(need);
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			Engine.Attach(c);
			return c;
		}
		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component GetComponent(Type type) {
			foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
			return null;
		}
		public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }
		public Component GetComponent(string type) {
			foreach (Component c in components) if (c.GetType().Name == type) return c;
			return null;
		}
		public Component[] GetComponents(Type type) { return Collect(type, false, false, false).ToArray(); }
		public T[] GetComponents<T>() where T : Component { return Collect(typeof(T), false, false, false).ConvertAll(c => (T)c).ToArray(); }
		public Component GetComponentInChildren(Type type) { List<Component> l = Collect(type, true, false, true); return l.Count > 0 ? l[0] : null; }
		public T GetComponentInChildren<T>() where T : Component { return (T)GetComponentInChildren(typeof(T)); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return Collect(type, true, includeInactive, false).ToArray(); }
		public T[] GetComponentsInChildren<T>() where T : Component { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component { return Collect(typeof(T), true, includeInactive, false).ConvertAll(c => (T)c).ToArray(); }

		// depth first; without includeInactive a GameObject that is not activeSelf is skipped with its children
		List<Component> Collect(Type type, bool children, bool includeInactive, bool first) {
			List<Component> l = new List<Component>();
			Collect(this, type, children, includeInactive, first, l);
			return l;
		}
		static void Collect(GameObject g, Type type, bool children, bool inactive, bool first, List<Component> l) {
			if (children && !inactive && !g._active) return;
			foreach (Component c in g.components) {
				if (!type.IsInstanceOfType(c)) continue;
				l.Add(c);
				if (first) return;
			}
			if (!children) return;
			foreach (Transform ch in g._transform.children) {
				Collect(ch.gameObject, type, true, inactive, first, l);
				if (first && l.Count > 0) return;
			}
		}

		public void SendMessage(string methodName) { Engine.Send(this, methodName, null, SendMessageOptions.RequireReceiver, 0); }
		public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver) { Engine.Send(this, methodName, value, options, 0); }
		public void SendMessage(string methodName, SendMessageOptions options) { Engine.Send(this, methodName, null, options, 0); }
		public void BroadcastMessage(string methodName) { Engine.Send(this, methodName, null, SendMessageOptions.RequireReceiver, 1); }
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options = SendMessageOptions.RequireReceiver) { Engine.Send(this, methodName, parameter, options, 1); }
		public void BroadcastMessage(string methodName, SendMessageOptions options) { Engine.Send(this, methodName, null, options, 1); }

		public static GameObject Find(string name) {
			string[] path = name.Trim('/').Split('/');
			foreach (GameObject g in Engine.objects) {
				if (g.destroyed || !g.activeInHierarchy || g.name != path[path.Length - 1]) continue;
				// the path must match the parents upwards, the first part being a root when the name starts with '/'
				Transform t = g._transform;
				bool ok = true;
				for (int i = path.Length - 2; i >= 0 && ok; i--) { t = t.parentT; ok = (object)t != null && t.name == path[i]; }
				if (ok && name.StartsWith("/") && (object)t.parentT != null) ok = false;
				if (ok) return g;
			}
			return null;
		}
		/// <summary>
		/// The tag is never checked against a defined list: Unity throws for an undefined tag,
		/// while here it is a plain string comparison that gives an empty array when no active
		/// object carries it.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag(string tag) {
			return Engine.objects.FindAll(g => !g.destroyed && g.tag == tag && g.activeInHierarchy).ToArray();
		}
	}
}

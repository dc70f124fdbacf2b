// Stand-in for the Unity engine: GameObject — components, activation (Awake/OnEnable/OnDisable), tags, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal List<Component> m_components = new List<Component>();
		internal Transform m_transform;
		internal bool m_activeSelf = true;
		string m_tag = "Untagged";
		public int layer;
		[NonSerialized] internal bool m_asset;
		[NonSerialized] internal bool m_dontDestroy;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			m_asset = Engine.assetMode;
			// Every object gets a RectTransform here, so a cast of any transform to RectTransform
			// succeeds. Unity gives a plain Transform unless a RectTransform is asked for.
			m_transform = new RectTransform { m_gameObject = this };
			m_components.Add(m_transform);
			if (!m_asset) Engine.objects.Add(this);
			foreach (var t in components) AddComponent(t);
		}

		public GameObject gameObject => this;
		public Transform transform => m_transform;
		/// <summary>
		/// Any string is accepted as a tag, and CompareTag and the tag searches just compare
		/// strings. Unity throws for a tag not defined in its tag manager.
		/// </summary>
		public string tag { get => m_tag; set => m_tag = value; }
		public bool CompareTag(string t) => m_tag == t;
		public bool activeSelf => m_activeSelf;
		public bool active { get => activeInHierarchy; set => SetActive(value); }
		public bool activeInHierarchy
		{
			get
			{
				for (var t = m_transform; t != null; t = t.m_parent) if (!t.gameObject.m_activeSelf) return false;
				return !m_asset && !m_destroyed;
			}
		}

		public void SetActive(bool value)
		{
			if (value == m_activeSelf) return;
			bool was = activeInHierarchy;
			if (!value && was) Engine.Deactivate(this);
			m_activeSelf = value;
			if (value && activeInHierarchy) Engine.Activate(this);
		}

		// ---- components ----
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			if (typeof(Transform).IsAssignableFrom(type)) return m_transform;
			foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
					if (req != null && GetComponent(req) == null) AddComponent(req);
			var c = (Component)Activator.CreateInstance(type, true);
			c.m_gameObject = this;
			m_components.Add(c);
			if (activeInHierarchy) Engine.Awaken(c);
			return c;
		}

		public T GetComponent<T>() { foreach (var c in m_components) if (c is T t && c) return t; return default; }
		public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c) && c) return c; return null; }
		public Component GetComponent(string type) { foreach (var c in m_components) if (c.GetType().Name == type && c) return c; return null; }
		public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
		public Component[] GetComponents(Type type) => m_components.Where(type.IsInstanceOfType).ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var list = new List<T>();
			Walk(m_transform, includeInactive, list);
			return list.ToArray();
		}
		static void Walk<T>(Transform t, bool includeInactive, List<T> list)
		{
			var g = t.gameObject;
			if (!includeInactive && !g.activeInHierarchy) return;
			foreach (var c in g.m_components) if (c is T x && c) list.Add(x);
			foreach (var ch in t.m_children.ToList()) Walk(ch, includeInactive, list);
		}
		public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
		public T[] GetComponentsInParent<T>(bool includeInactive = false)
		{
			var list = new List<T>();
			for (var t = m_transform; t != null; t = t.m_parent)
				if (includeInactive || t.gameObject.activeInHierarchy)
					foreach (var c in t.gameObject.m_components) if (c is T x && c) list.Add(x);
			return list.ToArray();
		}

		// ---- find ----
		public static GameObject Find(string name)
		{
			string[] parts = name.TrimStart('/').Split('/');
			foreach (var go in Engine.objects.ToList())
			{
				if (go.name != parts[0] || !go.activeInHierarchy || (name.StartsWith("/") && go.transform.parent != null)) continue;
				if (parts.Length == 1) return go;
				var t = go.transform.Find(string.Join("/", parts.Skip(1)));
				if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
			}
			return null;
		}
		public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
		public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.objects.Where(g => g.m_tag == tag && g.activeInHierarchy).ToArray();
	}
}

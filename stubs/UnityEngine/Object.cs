// Stand-in for the Unity engine: UnityEngine.Object — identity, destroyed objects compare equal to null,
// Instantiate (deep clone of a GameObject tree), deferred Destroy, DontDestroyOnLoad, FindObjectOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public class Object
	{
		static int s_nextId;
		[NonSerialized] internal int m_id = NewId();
		[NonSerialized] internal bool m_destroyed;
		string m_name = "";

		internal static int NewId() => System.Threading.Interlocked.Increment(ref s_nextId);
		public virtual string name { get => m_name; set => m_name = value ?? ""; }
		public override int GetHashCode() => m_id;
		public override bool Equals(object o) => o is Object u ? this == u : o == null && m_destroyed;
		public override string ToString() => name + " (" + GetType().FullName + ")";

		static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
		public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !Dead(o);

		// ---- Instantiate ----
		public static Object Instantiate(Object original) => Clone(original, null, false);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Place(Clone(original, null, false), position, rotation);
		public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false);
		public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Place(Clone(original, null, false), position, rotation);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Place(Clone(original, parent, false), position, rotation);

		static Object Place(Object o, Vector3 position, Quaternion rotation)
		{
			var t = o is GameObject g ? g.transform : (o as Component)?.transform;
			if (t != null) { t.position = position; t.rotation = rotation; }
			return o;
		}

		static Object Clone(Object original, Transform parent, bool worldStays)
		{
			if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			var go = original as GameObject ?? (original as Component)?.gameObject;
			if (go == null)
			{
				var copy = (Object)CloneShallow(original);
				map[original] = copy;
				CopyFields(original, copy, map);
				copy.m_id = NewId();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var gos = new List<GameObject>();
			Collect(go.transform, gos);
			foreach (var g in gos)
			{
				map[g] = CloneShallow(g);
				foreach (var c in g.m_components)
					map[c] = Activator.CreateInstance(c.GetType(), true);
			}
			foreach (var pair in map.ToList()) CopyFields(pair.Key, pair.Value, map);
			var root = (GameObject)map[go];
			root.name = go.name + "(Clone)";
			root.transform.m_parent = null;
			bool asset = Engine.assetMode;
			foreach (var g in gos)
			{
				var ng = (GameObject)map[g];
				ng.m_id = NewId(); ng.m_asset = asset; ng.m_dontDestroy = false;
				if (!asset) Engine.objects.Add(ng);
			}
			if (parent != null) root.transform.SetParent(parent, worldStays);
			if (root.activeInHierarchy) Engine.Activate(root);
			return map[original] as Object ?? root;
		}

		static void Collect(Transform t, List<GameObject> list)
		{
			list.Add(t.gameObject);
			foreach (var c in t.m_children) Collect(c, list);
		}

		static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
		static object CloneShallow(object o) => s_memberwise.Invoke(o, null);

		/// <summary>Copies what Unity serializes: every field of the engine's own classes, and the public or
		/// [SerializeField] fields of project classes; references into the cloned tree are re-pointed.</summary>
		static void CopyFields(object from, object to, Dictionary<object, object> map)
		{
			for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
			{
				bool engine = t.Assembly == typeof(Object).Assembly;
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsDefined(typeof(NonSerializedAttribute), false) || (!engine && f.IsInitOnly)) continue;
					if (!engine && !((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType))) continue;
					f.SetValue(to, CloneValue(f.GetValue(from), map, 0));
				}
			}
		}

		static bool Serializable(Type t)
		{
			if (t.IsArray) return Serializable(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object) || t.IsGenericType) return false;
			return t.Assembly == typeof(Object).Assembly || typeof(Events.UnityEventBase).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false);
		}

		static object CloneValue(object v, Dictionary<object, object> map, int depth)
		{
			if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
			if (map.TryGetValue(v, out var mapped)) return mapped;
			if (v is Object) return v;
			if (v is Delegate d) return CloneDelegate(d, map, depth);
			if (v is Array a)
			{
				var na = (Array)a.Clone();
				if (!a.GetType().GetElementType().IsPrimitive)
					for (int i = 0; i < a.Length; i++) na.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
				return na;
			}
			var t = v.GetType();
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				var nl = (IList)Activator.CreateInstance(t);
				foreach (var e in (IList)v) nl.Add(CloneValue(e, map, depth + 1));
				return nl;
			}
			bool ownData = t.Assembly == typeof(Object).Assembly || t.IsDefined(typeof(CompilerGeneratedAttribute), false)
				|| (t.IsDefined(typeof(SerializableAttribute), false) && !t.Assembly.GetName().Name.StartsWith("System"));
			if (t.IsValueType || !ownData || depth > 8) return v;
			var copy = CloneShallow(v);
			map[v] = copy;
			for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
				foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					f.SetValue(copy, CloneValue(f.GetValue(v), map, depth + 1));
			return copy;
		}

		/// <summary>Listeners bound to an object of the cloned tree (or to a closure over one) follow the clone.</summary>
		static Delegate CloneDelegate(Delegate d, Dictionary<object, object> map, int depth)
		{
			Delegate result = null;
			foreach (var one in d.GetInvocationList())
			{
				var target = one.Target == null ? null : CloneValue(one.Target, map, depth + 1);
				var nd = ReferenceEquals(target, one.Target) ? one : Delegate.CreateDelegate(one.GetType(), target, one.Method);
				result = Delegate.Combine(result, nd);
			}
			return result;
		}

		// ---- Destroy ----
		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (Dead(obj)) return;
			Engine.pendingDestroys.Add((obj, Time.time + t));
		}
		public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
		/// <summary>
		/// allowDestroyingAssets is ignored here and the object goes straight to Engine.DestroyNow,
		/// unlike Unity, which refuses to destroy an asset unless this flag is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);
		public static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.transform.root.gameObject.m_dontDestroy = true;
		}

		// ---- Find ----
		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
		public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
		public static Object FindObjectOfType(Type type) => Find(type).FirstOrDefault();
		public static Object[] FindObjectsOfType(Type type) => Find(type).ToArray();
		static IEnumerable<Object> Find(Type type)
		{
			foreach (var go in Engine.objects.ToList())
			{
				if (Dead(go) || !go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) yield return go;
				foreach (var c in go.m_components) if (!Dead(c) && type.IsInstanceOfType(c)) yield return c;
			}
		}
	}
}

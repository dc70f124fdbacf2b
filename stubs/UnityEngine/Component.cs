// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour (coroutines, Invoke), yield instructions
// and the script attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject m_gameObject;
		public GameObject gameObject => m_gameObject;
		public Transform transform => m_gameObject?.m_transform;
		public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
		public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
		public bool CompareTag(string t) => m_gameObject.CompareTag(t);
		public T GetComponent<T>() => m_gameObject.GetComponent<T>();
		public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
		public Component GetComponent(string type) => m_gameObject.GetComponent(type);
		public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
		public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		bool m_enabled = true;
		[NonSerialized] internal bool m_awoken, m_enabledCalled, m_started;
		public bool enabled
		{
			get => m_enabled;
			set
			{
				if (m_enabled == value) return;
				m_enabled = value;
				if (m_awoken && gameObject.activeInHierarchy) { if (value) Engine.Enable(this); else Engine.Disable(this); }
			}
		}
		public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed;
	}

	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal List<Coroutine> m_routines = new List<Coroutine>();
		[NonSerialized] internal List<Engine.Invocation> m_invokes = new List<Engine.Invocation>();

		public static void print(object message) => Debug.Log(message);

		public Coroutine StartCoroutine(IEnumerator routine) => StartCoroutine(routine, null);
		public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
		public Coroutine StartCoroutine(string methodName, object value)
		{
			var m = Engine.FindMethod(GetType(), methodName);
			if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			var e = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null);
			return StartCoroutine(e, methodName);
		}
		Coroutine StartCoroutine(IEnumerator routine, string methodName)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			var co = new Coroutine { owner = this, root = routine, methodName = methodName };
			co.stack.Push(routine);
			m_routines.Add(co);
			Engine.routines.Add(co);
			Engine.Step(co);
			return co;
		}
		public void StopCoroutine(IEnumerator routine) { foreach (var c in m_routines.Where(c => c.root == routine).ToList()) c.Stop(); }
		public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
		public void StopCoroutine(string methodName) { foreach (var c in m_routines.Where(c => c.methodName == methodName).ToList()) c.Stop(); }
		public void StopAllCoroutines() { foreach (var c in m_routines.ToList()) c.Stop(); }

		public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);
		public void InvokeRepeating(string methodName, float time, float repeatRate) =>
			m_invokes.Add(new Engine.Invocation { method = methodName, due = Time.time + time, rate = repeatRate });
		public void CancelInvoke() => m_invokes.Clear();
		public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.method == methodName);
		public bool IsInvoking() => m_invokes.Count > 0;
		public bool IsInvoking(string methodName) => m_invokes.Any(i => i.method == methodName);
	}

	// ---- coroutines and what they yield ----
	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator root;
		internal string methodName;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done, endOfFrame;
		internal int resumeFrame;
		internal float resumeTime;
		internal object waitOn;
		internal void Stop() { done = true; owner?.m_routines.Remove(this); }
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	/// <summary>
	/// Yielded, this waits one frame like any value the frame loop does not know. Unity resumes the
	/// coroutine after the next fixed-step physics update instead.
	/// </summary>
	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public virtual void Reset() { }
	}
	public sealed class WaitForSecondsRealtime : CustomYieldInstruction
	{
		readonly float m_until;
		public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
		public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
	}
	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> m_predicate;
		public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
		public override bool keepWaiting => !m_predicate();
	}
	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> m_predicate;
		public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
		public override bool keepWaiting => m_predicate();
	}

	/// <summary>Done when its work is over; yielded on, the coroutine waits for it.</summary>
	public class AsyncOperation : YieldInstruction
	{
		internal bool m_done = true;
		public bool isDone => m_done;
		/// <summary>
		/// Jumps straight from 0 to 1. Unity reports values in between while the work runs.
		/// </summary>
		public float progress => m_done ? 1f : 0f;
		public int priority { get; set; }
		/// <summary>
		/// Only handlers added before Complete run. Unity calls a handler added after completion at
		/// once, but here a later handler never runs.
		/// </summary>
		public event Action<AsyncOperation> completed;
		internal void Complete() { m_done = true; completed?.Invoke(this); }
	}

	// ---- attributes ----
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0, m_Type1, m_Type2;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
	}
	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
	public sealed class ExecuteInEditMode : Attribute { }
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
}

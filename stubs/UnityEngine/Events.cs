// Stand-in for the Unity engine: UnityEngine.Events — UnityEvent with listeners, UnityAction delegates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
	public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

	/// <summary>Listeners are called in the order added; one that throws is logged and the rest still run.
	/// Instantiate copies the listeners, re-pointed at the clone.</summary>
	[Serializable]
	public abstract class UnityEventBase
	{
		/// <summary>
		/// Only runtime listeners are held. Unity's UnityEvent also keeps persistent calls set in
		/// the Inspector, which its RemoveAllListeners leaves in place, and this stub has none.
		/// </summary>
		internal List<Delegate> m_calls = new List<Delegate>();
		protected void Add(Delegate d) { if (d != null) m_calls.Add(d); }
		protected void Remove(Delegate d) => m_calls.RemoveAll(x => Equals(x, d));
		public void RemoveAllListeners() => m_calls.Clear();
		protected void Fire(params object[] args)
		{
			foreach (var d in m_calls.ToList())
			{
				try { d.DynamicInvoke(args); }
				catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
			}
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => Add(call);
		public void RemoveListener(UnityAction call) => Remove(call);
		public void Invoke() => Fire();
	}
	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => Add(call);
		public void RemoveListener(UnityAction<T0> call) => Remove(call);
		public void Invoke(T0 arg0) => Fire(arg0);
	}
	[Serializable]
	public class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) => Add(call);
		public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
		public void Invoke(T0 arg0, T1 arg1) => Fire(arg0, arg1);
	}
	[Serializable]
	public class UnityEvent<T0, T1, T2> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
		public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
		public void Invoke(T0 arg0, T1 arg1, T2 arg2) => Fire(arg0, arg1, arg2);
	}
}

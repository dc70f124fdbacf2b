// Stand-in for TouchScript's tap gesture: no touch input is recognised; a host or test taps through
// SimulateTap with the hit it wants.
using System;
using UnityEngine;

namespace TouchScript.Hit
{
	public interface ITouchHit
	{
	}

	public interface ITouchHit3D : ITouchHit
	{
		Vector3 Point { get; }
		Vector3 Normal { get; }
	}
}

namespace TouchScript.Gestures
{
	using TouchScript.Hit;

	public class TapGesture : MonoBehaviour
	{
		public event EventHandler<EventArgs> Tapped;

		ITouchHit hit;

		public bool GetTargetHitResult(out ITouchHit hit)
		{
			hit = this.hit;
			return hit != null;
		}

		/// <summary>Host/test hook: a tap on this object that hit what hit says (null: nothing).</summary>
		public void SimulateTap(ITouchHit hit)
		{
			this.hit = hit;
			Tapped?.Invoke(this, EventArgs.Empty);
		}
	}
}

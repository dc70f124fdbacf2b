// Stand-in for Lean Touch's LeanScale: the pinch-to-scale component, configured but idle (no fingers).
using UnityEngine;

namespace Lean.Touch
{
	public class LeanScale : MonoBehaviour
	{
		public Camera Camera;
		public int RequiredFingerCount;
	}
}

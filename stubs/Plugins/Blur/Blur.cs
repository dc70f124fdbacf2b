// Stand-in for the Standard Assets image effect Blur: the component Main turns on and off; nothing is
// drawn.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
	public class Blur : MonoBehaviour
	{
	}
}

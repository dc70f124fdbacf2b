/*
 * Destroys its GameObject one second after it starts, removing the particle effect.
 */
using UnityEngine;

namespace RensaVex.WhackAMole.Server
{
	public class ExplosionController : MonoBehaviour {
	
		// パーティクルが消滅するための記述
		void Start () {
			Destroy (gameObject, 1.0f);
		}
	}
}

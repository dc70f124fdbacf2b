/*
 * Shakes the camera up and down over seven frames: y moves by 0.4 times the sine of 0, 60, up to
 * 360 degrees around the position saved in Start, ending at that position.
 */
using UnityEngine;
using System.Collections;

namespace RensaVex.WhackAMole.Server
{
	public class CameraController : MonoBehaviour {
					
			/// <summary>
			/// screen shake magnitude
			/// </summary>
			private const float MAGNITUDE = 0.4f;

			private Vector3 defaultPos;
			
			public void Shake () {

					StartCoroutine (_Shake ());
			}
			
			/// <summary>
			///  ハンマーをくらった時に画面を揺らすためのコルーチン
			/// </summary>
			IEnumerator _Shake () {
					// Seven steps; the peak offset is 0.4 × sin 60° ≈ 0.35 and the last step, at
					// 360°, returns to about zero.
					for (int i = 0; i <= 360; i+= 60) {                
							gameObject.transform.position = new Vector3 (defaultPos.x ,defaultPos.y + MAGNITUDE * Mathf.Sin (i * Mathf.Deg2Rad), defaultPos.z);
							yield return null;
					}
			}

			// Use this for initialization
			void Start () {
					defaultPos = this.transform.position;
			}
	}
}

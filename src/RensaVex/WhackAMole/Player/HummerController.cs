/*
 * Swings a hammer onto the mole and hides what was hit. StartAnim starts a coroutine that moves
 * the hammer over 0.17 s from StartPosition (its local position at Start) to the mole's x and z at
 * height 60. It then plays the particle and hit sound, calls MoleController.Hit, waits 0.5 s and
 * disables the renderers and colliders under the hammer's parent, the hammer included.
 * PlayerController uses StartPosition to put the hammer back when tracking is lost.
 */
using UnityEngine;
using System.Collections;

namespace RensaVex.WhackAMole.Player
{
	public class HummerController : MonoBehaviour {
			
		public ParticleSystem particle;
		public AudioClip hitSE;
		private AudioSource audio;
		public GameObject mole;

		public Vector3 StartPosition;

		// Use this for initialization
		void Start () {
				
			audio = gameObject.AddComponent<AudioSource>();
			StartPosition = this.transform.localPosition;
		}
		
		/// <summary>
		/// ハンマーアニメーション擬似コルーチン
		/// </summary>
		IEnumerator Hit(Vector3 target) {
				
			Vector3 targetPosition = new Vector3(target.x, 60f, target.z);
				
			float timeElapsed = 0f;
			float totalTime = 0.17f;
				
			while(timeElapsed < totalTime) {
			
				// Fraction of the swing done so far, so at 0.085 s the hammer is halfway between
				// StartPosition and the target.
				transform.localPosition = Vector3.Lerp(StartPosition, targetPosition, timeElapsed / totalTime);
				timeElapsed += Time.deltaTime;
				yield return null;
			}
			transform.localPosition = targetPosition;
			particle.Play();
			audio.PlayOneShot(hitSE);
			mole.GetComponent<MoleController>().Hit();

			yield return new WaitForSeconds(0.5f);

			// モグラを非表示にする
			Renderer[] rendererComponents = transform.parent.GetComponentsInChildren<Renderer>(true);
			Collider[] colliderComponents = transform.parent.GetComponentsInChildren<Collider>(true);
			// Renderer
			foreach (Renderer component in rendererComponents) {
				component.enabled = false;
			}
			
			// Collider
			foreach (Collider component in colliderComponents) {
				component.enabled = false;
			}
		}
		
		public void StartAnim () {
				
				StartCoroutine(Hit(mole.transform.localPosition));
		}
	
		// Update is called once per frame
		void Update () {
		}
	}
}

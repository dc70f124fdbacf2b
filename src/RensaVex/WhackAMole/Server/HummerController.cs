/*
 * Animates a hammer striking the assigned mole. StartAnim starts a coroutine that moves the hammer
 * to the mole, plays particles and a sound, and calls the mole's Hit. Half a second later it hides
 * everything under the parent and turns off its collision.
 */
using UnityEngine;
using System.Collections;
using MoleController = RensaVex.WhackAMole.Player.MoleController;

namespace RensaVex.WhackAMole.Server
{
	public class HummerController : MonoBehaviour
	{
		public ParticleSystem particle;
		public AudioClip hitSE;
		private AudioSource audio;
		public GameObject mole;
		public Vector3 StartPosition;

		void Start ()
		{
			// The AudioSource is added at runtime, so hitSE needs no source set up in the scene.
			audio = gameObject.AddComponent<AudioSource> ();
			StartPosition = transform.localPosition;
		}

		IEnumerator Hit(Vector3 target)
		{
			Vector3 targetPosition = new Vector3 (target.x, 60f, target.z);
			float timeElapsed = 0f;
			// The Lerp fraction runs from 0 to 1 over 0.17 s, which is about 10 frames at 60 fps.
			float totalTime = 0.17f;
			while (timeElapsed < totalTime) {
				transform.localPosition = Vector3.Lerp (StartPosition, targetPosition, timeElapsed / totalTime);
				timeElapsed += Time.deltaTime;
				yield return null;
			}
			// Snap to the target, because the last loop frame usually stops short of fraction 1.
			transform.localPosition = targetPosition;
			particle.Play();
			audio.PlayOneShot (hitSE);
			mole.GetComponent<MoleController> ().Hit ();
			yield return new WaitForSeconds (0.5f);
			// Passing true includes inactive children, so the hammer and all its siblings are
			// hidden and lose collision.
			Renderer[] rendererComponents = transform.parent.GetComponentsInChildren<Renderer>( true );
			Collider[] colliderComponents = transform.parent.GetComponentsInChildren<Collider>( true );
			foreach( Renderer component in rendererComponents )
			{
				component.enabled = false;
			}
			foreach( Collider component in colliderComponents )
			{
				component.enabled = false;
			}
		}

		public void StartAnim()
		{
			StartCoroutine (Hit (mole.transform.localPosition));
		}

		void Update ()
		{
		}
	}
}

using UnityEngine;
using System.Collections;

namespace RensaVex.WhackAMole.Server
{
	/// <summary>
	/// The big screen's moles: while generating, one plate at a time shows its mole for stayTime
	/// seconds, then its hammer whacks it back under ground (HummerController.StartAnim).
	/// </summary>
	public class MoleManager : MonoBehaviour {

		public Transform plates;
		public HummerController[] hummers;

		private float stayTime = 1f;
		private Vector3[] molePositions;

		void Start () {
			// Each mole pops up where the prefab puts it.
			molePositions = new Vector3[hummers.Length];
			for (int i = 0; i < hummers.Length; i++) {
				molePositions[i] = hummers[i].mole.transform.localPosition;
			}
		}

		public void SetStayTime (float stayTime) {
			this.stayTime = stayTime;
		}

		public void SetMoveSpeed (float moveSpeed) {
			foreach (HummerController hummer in hummers) {
				hummer.mole.GetComponent<Player.MoleController>().moveSpeed = moveSpeed;
			}
		}

		public void SetPlatesPosition (float x, float y, float z) {
			plates.localPosition = new Vector3(x, y, z);
		}

		public void SetPlatesScale (float x, float y, float z) {
			plates.localScale = new Vector3(x, y, z);
		}

		public void StartGenerate () {
			StopGenerate();
			StartCoroutine("Generate");
		}

		public void StopGenerate () {
			StopCoroutine("Generate");
		}

		IEnumerator Generate () {
			while (true) {
				int i = Random.Range(0, hummers.Length);
				HummerController hummer = hummers[i];
				// The last whack hid the plate's whole group, hammer included.
				foreach (Renderer component in hummer.transform.parent.GetComponentsInChildren<Renderer>(true)) {
					component.enabled = true;
				}
				foreach (Collider component in hummer.transform.parent.GetComponentsInChildren<Collider>(true)) {
					component.enabled = true;
				}
				hummer.transform.localPosition = hummer.StartPosition;
				hummer.mole.transform.localPosition = molePositions[i];
				yield return new WaitForSeconds(stayTime);
				hummer.StartAnim();
				// The whack takes 0.17 s down and 0.5 s before the group hides.
				yield return new WaitForSeconds(0.7f);
			}
		}
	}
}

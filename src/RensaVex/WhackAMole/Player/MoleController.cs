/*
 * Moves one mole through a small state machine. StartMove, or Up when the mole is UNDER_GROUND,
 * sets UP. The next Update lifts the mole to local y 30, marks it ON_GROUND and starts the
 * hammer's StartAnim. The hammer then calls Hit, which drops the mole to y -66, hides its
 * renderers and colliders and sets UNDER_GROUND, so the cycle can run again. In DOWN, the mole
 * sinks by moveSpeed each frame.
 */
using UnityEngine;

namespace RensaVex.WhackAMole.Player
{
	public class MoleController : MonoBehaviour {
	
		private const float TOP = 30f;
		private const float BOTTOM = -66f;
		
		public float moveSpeed = 0.1f;
		public float waitTime = 1f;
		public GameObject hummer;

		private float tmpTime;
	
		private State state;
		private enum State {
			UNDER_GROUND,
			UP,
			ON_GROUND,
			DOWN,
			HIT
		}
		
		public void Up () {
			// Unlike StartMove, this only starts a rise from UNDER_GROUND, so a call in any other
			// state is ignored.
			if(state==State.UNDER_GROUND)state=State.UP;
		}
		
		public void Hit () {
			this.transform.localPosition = new Vector3(this.transform.localPosition.x, BOTTOM, this.transform.localPosition.z);
			// モグラを非表示にする
			Renderer[] rendererComponents = GetComponentsInChildren<Renderer>(true);
			Collider[] colliderComponents = GetComponentsInChildren<Collider>(true);
			// Renderer
			foreach (Renderer component in rendererComponents) {
				component.enabled = false;
			}
			
			// Collider
			foreach (Collider component in colliderComponents) {
				component.enabled = false;
			}

			state = State.UNDER_GROUND;
		}
		
		// Use this for initialization
		void Start () {

			state = State.UNDER_GROUND;
		}

		public void StartMove()
		{
			state = State.UP;
		}
	
		// Update is called once per frame
		void Update () {
			if (state == State.UP) {
				// アルターを顔出すところから始めるように高さを調整
				transform.localPosition = new Vector3(transform.localPosition.x, TOP, transform.localPosition.z);
				state = State.ON_GROUND;
				// 時間計測開始(best practiceではない...)
				tmpTime = 0;
				// モグラたたきアニメーション開始
				hummer.GetComponent<HummerController>().StartAnim();
			} else if (state == State.ON_GROUND) {
			} else if (state == State.DOWN) {
				
				//　下へ下へ移動させるための記述
				this.transform.Translate (0, (float)-moveSpeed, 0);
				Vector3 pos = this.transform.position;
				// Checks the world-space y against BOTTOM, then clamps to it and ends the descent.
				if (pos.y < BOTTOM) {
					this.transform.position = new Vector3(transform.position.x, BOTTOM, transform.position.z);
					state = State.UNDER_GROUND;
				}
			}
		}
	}
}
//////////////
// End of MoleController.cs
//////////////

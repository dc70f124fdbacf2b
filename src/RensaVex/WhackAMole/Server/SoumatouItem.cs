/*
 * Holds one banner's text and image, and shows or hides it through the CanvasGroup alpha as its
 * state advances.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RensaVex.WhackAMole.Server
{
	public class SoumatouItem : MonoBehaviour {
	
		public Text nameText;
		public RawImage brandImage;
	
		public CanvasGroup canvasGroup;
	
		public State state = State.Ready;
		public enum State {Ready, Playing, Completed}
	
		float t;
	
		public void Set(string display, Texture2D tex) {
			nameText.text = display;
			brandImage.texture = tex;
		}
	
		public void Ready() {
			canvasGroup.alpha = 0.0f;
			state = State.Ready;
		}
	
		public void Play() {
			canvasGroup.alpha = 1.0f;
			state = State.Playing;
			// The start time is stored so that Completed can log how many seconds the item was
			// shown.
			t = Time.time;
		}
	
		public void Completed() {
			canvasGroup.alpha = 0.0f;
			state = State.Completed;
			Debug.Log(Time.time - t);
		}
	}
}

/*
 * Resets the shared static score on Awake and shows it in this Text every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RensaVex.WhackAMole.Server
{
	public class ScoreManager : MonoBehaviour {
	
		public static int score;
		Text text;
	
		void Awake () {
			text = GetComponent<Text>();
			score = 0;
		}
	
		void Update () {
			text.text = "Score: " + score;
		}
	}
}

/*
 * Drives the big-screen UI from gameManager.state every frame. It shows the matching ready,
 * countdown, in-game or game-over group and fills in the time, countdown and ready texts. On
 * entering play or game over, it fires fade triggers and starts or stops the music. Header and
 * prize images are downloaded on request, and the ranking texts are filled from the score and
 * display-name dictionaries.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

namespace RensaVex.WhackAMole.Server
{
	public class UIController : MonoBehaviour 
	{
		public GameManager gameManager;

		public CanvasGroup readyCanvasGroup;
		public CanvasGroup countdownCanvasGroup;
		public CanvasGroup inGameCanvasGroup;
		public CanvasGroup postGameCanvasGroup;

		public AudioSource bgm;
		public Text readyText;
		public Text timeText;
		public Text countdownText;
		public Animator fadeAnimator;
		public WebImageBehaviour headerWebImageBehaviour;
		public Image prizesImage;
		public WebImageBehaviour prizesWebImageBehaviour;

		public Text[] rankPlayerNames;

		public bool hide { get; set; }

		private void UpdateUI()
		{
			// hide forces every group to alpha 0 whatever the state. The ready group covers both
			// READY and PRE_START.
			readyCanvasGroup.alpha = hide ? 0 : (gameManager.state == State.READY || gameManager.state == State.PRE_START ? 1 : 0); 
			// None of the four groups takes input or blocks raycasts.
			readyCanvasGroup.interactable = false;
			readyCanvasGroup.blocksRaycasts = false;
	
			countdownCanvasGroup.alpha = hide ? 0 : (gameManager.state == State.COUNTDOWN ? 1 : 0); 
			countdownCanvasGroup.interactable = false;
			countdownCanvasGroup.blocksRaycasts = false;
	
			inGameCanvasGroup.alpha = hide ? 0 : (gameManager.state == State.PLAY ? 1 : 0);
			inGameCanvasGroup.interactable = false;
			inGameCanvasGroup.blocksRaycasts = false;
	
			postGameCanvasGroup.alpha = hide ? 0 : (gameManager.state == State.GAMEOVER ? 1 : 0);
			postGameCanvasGroup.interactable = false;
			postGameCanvasGroup.blocksRaycasts = false;

			if (gameManager.state == State.PLAY) {
				timeText.text = gameManager.timeRemaining.ToString ("F0");
			} else {
				timeText.text = string.Empty;
			}
			if (gameManager.state == State.COUNTDOWN) {
				// The value is rounded up, so 2.3 seconds left shows 3.
				countdownText.text = Mathf.CeilToInt(gameManager.countdownTime).ToString ("D1");
			}
			if (gameManager.state == State.READY) {
				readyText.text = LanguageManager.Instance.Get ("ar-games/whack-a-mole/display-bigscreen-joingame");
			} else if (gameManager.state == State.PRE_START) {
				// The localized format string receives the pre-start seconds, rounded up, as its
				// argument.
				readyText.text = string.Format(LanguageManager.Instance.Get ("ar-games/whack-a-mole/display-bigscreen-prestartcountdown"), Mathf.CeilToInt(gameManager.preStartRemaining).ToString ("F0"));
			} 

		}

		public void SetHeaderImageUrl(string url) {
			StartCoroutine (headerWebImageBehaviour.DownloadImageCoroutine (url, "whack-a-mole_header-cache", delegate(Texture2D tex) {
				if (tex != null) {
					// A null texture leaves the current sprite in place. The new sprite spans the
					// whole texture and has a centred pivot.
					headerWebImageBehaviour.image.sprite = Sprite.Create (tex, new Rect (0, 0, tex.width, tex.height), new Vector2 (0.5f, 0.5f));
				}
			}, true));

		}

		public void SetPrizeImageUrl(string url) {
			StartCoroutine (prizesWebImageBehaviour.DownloadImageCoroutine (url, "whack-a-mole_prizes-cache", delegate(Texture2D tex) {
				if (tex != null) {
					prizesWebImageBehaviour.image.sprite = Sprite.Create (tex, new Rect (0, 0, tex.width, tex.height), new Vector2 (0.5f, 0.5f));
				}
			}, true));
		}

		/// <summary>
		/// This holds the previous frame's state, which Update compares to detect transitions. It
		/// starts at the enum's default value.
		/// </summary>
		private State previousState;

		public void UpdateRanking(Dictionary<string, string> userDisplayNames, Dictionary<string, int> userScores) {
			// Fills the ranks by repeated selection: each pass takes the highest score not yet
			// chosen, and a tie goes to the entry the dictionary enumerates first. Only scores
			// above -1 qualify. Once users run out, the remaining slots get null. For example, a
			// 5, b 9, c 5 with three slots give b first, then a and c in enumeration order.
			int rankCount = rankPlayerNames.Length;

			List<string> rankUserNames = new List<string> ();
			for (int i = 0; i < rankCount; ++i) {
				int maxScore = -1;
				string maxUserName = null;
				foreach(KeyValuePair<string, int> pair in userScores) {
					if (rankUserNames.Contains (pair.Key)) {
						continue;
					} else if (pair.Value > maxScore) {
						maxScore = pair.Value;
						maxUserName = pair.Key;
					}
				}
				rankUserNames.Add (maxUserName);
			}
			for (int i = 0; i < rankCount; ++i) {
				string displayName = string.Empty;
				// A null slot shows an empty string. A user missing from userDisplayNames gets
				// TryGetValue's default, null.
				if (rankUserNames [i] != null) {
					userDisplayNames.TryGetValue (rankUserNames [i], out displayName);
				}
				rankPlayerNames [i].text = displayName;
			}

		}

		private void OnStateChange(State previousState, State currentState) {
			// This reads gameManager.state, which equals currentState when called from Update.
			if (gameManager.state == State.PLAY) {
				fadeAnimator.SetTrigger("StartTrigger");
				bgm.Play ();
			}
			if (gameManager.state == State.GAMEOVER) {
				fadeAnimator.SetTrigger("GameOverTrigger");
				bgm.Stop ();
			}
		}

		private void Update() {
			UpdateUI ();
			if (previousState != gameManager.state) {
				OnStateChange (previousState, gameManager.state);
			} 
			previousState = gameManager.state;
		}
	}
}

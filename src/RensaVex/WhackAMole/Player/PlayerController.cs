/*
 * Runs the player side of the multiplayer whack-a-mole. Setup stores the mole model, the Photon
 * room id, the brand mapping and the image targets. The join tap then connects and joins the room,
 * and the times from onGameGetReady move the state through COUNTDOWN, IN_GAME and POST_GAME
 * against photonManager.time, checked every frame. Image targets are enabled only IN_GAME. Finding
 * one moves the model onto it, starts the mole and sends a hit with brand id and running score.
 * After a game the coupon screen opens after 5 s unless a new game is chosen.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using SimpleJSON;

using Vuforia;

namespace RensaVex.WhackAMole.Player
{
	public class PlayerController : MonoBehaviour
	{
		public PhotonManager photonManager;

		private State state;

		private float startTime;
		private float endTime;

		public Text scoreText;
		private int score;
		public Button couponButton;

		public Text timerText;
		public Text countdownText;
		public CanvasGroup initCanvasGroup, readyCanvasGroup, countdownCanvasGroup, endGamePanel;

		/// <summary>
		/// Set by Setup; the join coroutine waits on it, so a join tapped before Setup just waits.
		/// </summary>
		private bool finishSetup;

		private string roomName;
		private string displayName = string.Empty;
		private string username = string.Empty;

		private GameObject model;
		private JSONArray brandMapping;
		private List<TrackableBehaviour> trackables;

		public CanvasGroup header;
		/// <summary>
		/// Set true when a game ends and cleared when the new-game prompt appears, so the 5 s end
		/// timer does not jump to the coupon over that prompt.
		/// </summary>
		private bool autoProceedToCoupon;

		private AugmentedRealityPanel arPanel
		{
			get
			{
				// Looked up with FindObjectOfType on every access rather than cached.
				return FindObjectOfType<AugmentedRealityPanel>();
			}
		}

		/// <summary>
		/// Measured on photonManager.time, the same clock the host uses when it computes the
		/// broadcast start and end times.
		/// </summary>
		private float timeRemaining
		{
			get
			{
				return endTime - photonManager.time;
			}
		}

		private float countdownTime
		{
			get
			{
				return startTime - photonManager.time;
			}
		}

		void Start()
		{
			state = State.INIT;
			score = 0;
			initCanvasGroup.alpha = 1.0f;
			// These are static events, so they are removed again in OnDisable; otherwise the
			// disabled controller would keep receiving tracking callbacks.
			DefaultTrackableEventHandler.onTrackingFoundEvent += DefaultTrackableEventHandler_onTrackingFoundEvent;
			DefaultTrackableEventHandler.onTrackingLostEvent += DefaultTrackableEventHandler_onTrackingLostEvent;

			// Limits Vuforia to tracking one image target at a time, so only one mole target is
			// active at once.
			VuforiaUnity.SetHint (VuforiaUnity.VuforiaHint.HINT_MAX_SIMULTANEOUS_IMAGE_TARGETS, 1);

			SetUsername();

			// Clearing first keeps repeated Start calls from stacking duplicate click handlers.
			couponButton.onClick.RemoveAllListeners();
			couponButton.onClick.AddListener(OnSelectProceedToCoupon);
			if (!arPanel.HasSavedCoupon()) {
				couponButton.gameObject.SetActive(false);
			}
		}

		void SetUsername(){

			username = PlayerPrefs.GetString("username");
			
			// A per-user display name is stored under "display_name_" plus the username; if
			// absent, the username itself is shown.
			bool displayName_IsExist = PlayerPrefs.HasKey("display_name_" + username);
			
			if (displayName_IsExist) {

				displayName = PlayerPrefs.GetString("display_name_" + username);

			} else {

				displayName = username;
			}
		}
		
		void OnDisable()
		{
			photonManager.DisconnectPhoton();

			DefaultTrackableEventHandler.onTrackingFoundEvent -= DefaultTrackableEventHandler_onTrackingFoundEvent;
			DefaultTrackableEventHandler.onTrackingLostEvent -= DefaultTrackableEventHandler_onTrackingLostEvent;

			VuforiaUnity.SetHint (VuforiaUnity.VuforiaHint.HINT_MAX_SIMULTANEOUS_IMAGE_TARGETS, 1);
		}

		public void OnJoinRoomTapped()
		{
			Spinner.Instance.Show();
			SwitchState(State.JOINING);
			StartCoroutine(ConnectPhotonAndDismissSpinner());
		}

		IEnumerator ConnectPhotonAndDismissSpinner()
		{
			// Setup must have supplied the room name before connecting.
			yield return new WaitUntil(() => finishSetup);

			// connect
			photonManager.ConnectPhoton();

			// wait
			yield return new WaitUntil(() => !photonManager.isConnecting);
			if(!photonManager.connected){
				// On failure the Back button hides the spinner and returns to INIT so the player
				// can tap join again.
				Popup.Alloc().Init(LanguageManager.Instance.Get("Error") + LanguageManager.Instance.Get("ar-games/whack-a-mole/photon-connect-failed"), LanguageManager.Instance.Get("Back"), null, "ar-game-whack-a-mole-canvas", (index)=>{
					Spinner.Instance.Hide();
					SwitchState(State.INIT);
				}, true);
				yield break;
			}

			// connect 成功
			// join
			photonManager.JoinRoom(roomName);

			// wait
			yield return new WaitUntil(() => !photonManager.isJoiningRoom);
			if(!photonManager.hasJoinedRoom){
				// Disconnect fully before showing the error so a retry starts a fresh connection.
				photonManager.DisconnectPhoton();
				yield return new WaitUntil(() => !photonManager.isDisconnecting);
				Popup.Alloc().Init(LanguageManager.Instance.Get("Error") + LanguageManager.Instance.Get("ar-games/whack-a-mole/gameroom-join-failed"), LanguageManager.Instance.Get("Back"), null, "ar-game-whack-a-mole-canvas", (index)=>{
					Spinner.Instance.Hide();
					SwitchState(State.INIT);
				}, true);
				yield break;
			}

			Spinner.Instance.Hide();
			SwitchState (State.READY);
			// Subscribed only after a successful join, so game times arrive only while in a room.
			photonManager.onGameGetReady += OnGameTimeUpdated;
		}
	
		public void Setup(GameObject model, JSONNode detailJson, List<TrackableBehaviour> trackables)
		{
			this.trackables = trackables;

			this.model = model;
			roomName = detailJson["photon_room_id"].Value;
			brandMapping = detailJson["brand_mapping"].AsArray;
			foreach (var tb in trackables)
			{
				// Targets stay off until IN_GAME so a card seen early triggers nothing;
				// OnStateChange turns them on.
				tb.enabled = false;
			}
			
			finishSetup = true;
		}
		
		public void SwitchState(State state)
		{
			Debug.Log("Switch State: " + this.state + ", " + state);
			var oldState = this.state;
			this.state = state;
			OnStateChange(oldState, state);
		}
		
		private void OnStateChange(State previousState, State currentState)
		{
			if (trackables != null) {
				foreach (var tb in trackables) {
					// Enabled only while IN_GAME and disabled in every other state.
					tb.enabled = (currentState == State.IN_GAME);
				}
			}

			if (currentState == State.IN_GAME) {
				score = 0;
			} else if (currentState == State.POST_GAME) {
				OnGameEnd();
			}
		}
		
		private void OnGameTimeUpdated(float countdownStartTime, float startTime, float endTime)
		{
			// After a game, a new start time prompts the player: choice 1 joins the new round, the
			// other goes to the coupon.
			if (state == State.POST_GAME)
			{
				autoProceedToCoupon = false;
				Popup.Alloc().Init(LanguageManager.Instance.Get("ar-games/whack-a-mole/prompt-newgame"), LanguageManager.Instance.Get("ar-games/whack-a-mole/prompt-newgame-coupon"), LanguageManager.Instance.Get("ar-games/whack-a-mole/prompt-newgame-join"), "ar-game-whack-a-mole-canvas", (idx) => {
					if(idx == 1){
						UpdateGameTime(startTime, endTime);
					}else{
						ProceedToCoupon();
					}
				}, false);
			}
			else
			{
				UpdateGameTime(startTime, endTime);
			}
		}
		
		private void UpdateGameTime(float startTime, float endTime)
		{
			this.startTime = startTime;
			this.endTime = endTime;
			// A player who receives the times after startTime skips COUNTDOWN and goes straight to
			// IN_GAME; countdownStartTime is not used here.
			if (photonManager.time < startTime)
			{
				SwitchState(State.COUNTDOWN);
			}
			else
			{
				SwitchState(State.IN_GAME);
			}
		}

		void SetCanvasGroupVisible(CanvasGroup canvasGroup, bool visible)
		{
			canvasGroup.alpha = visible ? 1 : 0;
			canvasGroup.interactable = visible ? true : false;
			canvasGroup.blocksRaycasts = visible ? true : false;
		}

		private void UpdateUI()
		{
			SetCanvasGroupVisible(header, true);
			SetCanvasGroupVisible(initCanvasGroup, state == State.INIT);
			SetCanvasGroupVisible(readyCanvasGroup, state == State.READY);
			SetCanvasGroupVisible(countdownCanvasGroup, state == State.COUNTDOWN);
			SetCanvasGroupVisible(endGamePanel, state == State.POST_GAME);

			// The header buttons work only before joining and after a game.
			header.interactable = state == State.INIT || state == State.POST_GAME;

			if (state == State.COUNTDOWN) {
				// COUNTDOWN starts as soon as the times arrive. With a 10 s wait and 3 s
				// countdown, countdownTime begins near 13, so the waiting text shows until the
				// digits 3, 2, 1 appear (2.3 s rounds up to "3").
				countdownText.text = Mathf.CeilToInt(countdownTime).ToString("D1");
				if(Mathf.CeilToInt(countdownTime) > 3){
					countdownText.text = LanguageManager.Instance.Get("ar-games/whack-a-mole/display-player-waitinguser");
				}
			}
			
			if (state == State.IN_GAME)
			{	
				// タイマーの部分を作成

				/** 変数説明
				 * sec_timer: 現在（ゲーム終了までの）総残り秒数
				 * minutes：　総残り秒数から分に直した秒数
				 * seconds: 総残り秒数から秒に直した秒からminutesに直した秒数を減算した余りの秒数
				 */
				int sec_timer = Mathf.CeilToInt(timeRemaining);
				// Example: 75.2 s left rounds up to 76, which is 1 minute and 16 seconds, shown as
				// "1:16".
				int minutes = Mathf.FloorToInt(sec_timer / 60);
				int seconds = sec_timer % 60;
				//繰り上がり（59秒→60秒）のケースへの対応（うまく動かないので無理矢理対応。。。）
				if(seconds >= 60) {
					minutes += 1;
					seconds -= 60;
				}
				timerText.text = string.Format("{0:0}:{1:00}", minutes, seconds);
			}
			else if (state == State.POST_GAME)
			{
				timerText.text = string.Format("{0:0}:{1:00}", 0, 0);
			}
			else
			{
				timerText.text = string.Empty;
			}

			scoreText.text = score.ToString();
		}

		void Update()
		{
			// if game is in countdown state
			if (state == State.COUNTDOWN)
			{
				// and it's now or past the counting down start time
				if (photonManager.time >= startTime)
				{
					// set to in-game
					SwitchState(State.IN_GAME);
				}
			}
			else if (state == State.IN_GAME)
			{
				// if it's now or past the game end time
				if (photonManager.time >= endTime)
				{
					// switch to post game
					SwitchState(State.POST_GAME);
				}
			}

			// Runs every frame after any state change, so the panels and texts always match the
			// current state.
			UpdateUI();
		}

		private void DefaultTrackableEventHandler_onTrackingFoundEvent(TrackableBehaviour tb)
		{
			// Ignores targets seen outside IN_GAME or not handed to Setup.
			if (state != State.IN_GAME)
				return;

			if (trackables == null)
				return;

			if (!trackables.Contains(tb))
				return;

			if (model != null)
			{
				Debug.Log("Found: " + tb.TrackableName);

				// remember previous transform
				var localPosition = model.transform.localPosition;
				var localRotation = model.transform.localRotation;
				var localScale = model.transform.localScale;
				model.transform.SetParent(tb.transform);

				// reset transform
				model.transform.localPosition = localPosition;
				model.transform.localRotation = localRotation;
				model.transform.localScale = localScale;

				// go through all component renderers
				foreach(Renderer component in model.GetComponentsInChildren<Renderer>()) {
				    // enable render unit
				    component.enabled = true;
				}

				// go through all collider units
				foreach(Collider component in model.GetComponentsInChildren<Collider>()) {
				    // enable collider
				    component.enabled = true;
				}

				MoleController mc = model.GetComponentInChildren<MoleController>();

				mc.StartMove();
				// The score counts target detections and rises before the hammer animation lands.
				score++;

				//　ロゴのあたり抽選
				JSONNode hitBrandMapping = null;
				// Finds the brand whose name matches the detected target's name to get the id sent
				// with the hit.
				foreach (JSONNode brand in brandMapping)
				{
					if (brand["name"].Value == tb.TrackableName)
					{
						hitBrandMapping = brand;
						break;
					}
				}

				// hitted
				// score / username / brand_id

				this.photonManager.SendHitAMoleMessage(this.displayName, hitBrandMapping["id"].Value, this.username, this.score);
			}
		}

		private void DefaultTrackableEventHandler_onTrackingLostEvent(TrackableBehaviour tb)
		{
			// Not state-gated: losing any listed target resets the hammer to where it started.
			if (trackables == null)
				return;

			if (!trackables.Contains(tb))
				return;

			if (model != null)
			{
				var hummerController = model.GetComponentInChildren<HummerController>();
				Debug.Log(hummerController, hummerController);
				hummerController.gameObject.transform.localPosition = hummerController.StartPosition;
			}
		}

		private void OnGameEnd()
		{
			// Arms the automatic coupon step; GameEndCoroutine fires it 5 s later unless a
			// new-game prompt cleared the flag.
			autoProceedToCoupon = true;

			StartCoroutine(GameEndCoroutine());
		}

		IEnumerator GameEndCoroutine()
		{
			yield return new WaitForSeconds(5);
			if (autoProceedToCoupon) {
				ProceedToCoupon();
			}
		}

		public void OnSelectProceedToCoupon()
		{
			// The button path opens the coupon only when one is saved; the automatic path does not
			// check.
			if (arPanel.HasSavedCoupon()) {
				ProceedToCoupon();
			}
		}

		private void ProceedToCoupon()
		{
			Debug.Log("TODO proceed to coupon pop");
			arPanel.ProceedToCoupon(score, true);
		}
	}
}
//////////////
// End of PlayerController.cs
//////////////

/*
 * Runs the host side of the game. Setup reads the room config into moleManager, brandsManager and
 * uiController. The connect coroutine then creates the Photon room and subscribes to hit, ready,
 * join and disconnect events. When the player count reaches 2, OnPlayerJoined broadcasts the
 * countdown-start, start and end times. OnGameGetReady stores those times, and Update steps
 * through PRE_START, COUNTDOWN, PLAY and GAMEOVER against photonManager.time. Hits feed soumatou,
 * the shared score and the ranking. GAMEOVER kicks players and returns to READY after
 * restartDelay.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

namespace RensaVex.WhackAMole.Server
{
	public class GameManager : MonoBehaviour {

		public int maxMole;

		public Canvas canvas;
		public MoleManager moleManager;
		public PhotonManager photonManager;
		public BrandsManager brandsManager;
		public UIController uiController;
		public Soumatou soumatou;

		public State state { get; private set; }

		private Dictionary<string, string> _usernameDisplayNameMap;
		private Dictionary<string, int> _userScoreMap;

		/// <summary>
		/// Defaults; Setup overwrites timeLimit and, when present in the config, readyCountdown and
		/// restartDelay.
		/// </summary>
		public float timeLimit = 30;
		public float readyCountdown = 10;
		public int countdown = 3;
		public int playerLimit = 3;
		public float restartDelay = 15;
	
		public float timeRemaining
		{
			get
			{
				return endTime - photonManager.time;
			}
		}

		public float countdownTime
		{
			get
			{
				return startTime - photonManager.time;
			}
		}

		public float preStartRemaining
		{
			get
			{
				return countdownStartTime - photonManager.time;
			}
		}

		public float countdownStartTime;
		public float startTime;
		public float endTime;

		/// <summary>
		/// 0 at startTime and 1 at endTime; with timeLimit 30, 15 s after the start gives 0.5.
		/// </summary>
		public float progress
		{
			get
			{
				return (photonManager.time - startTime) / timeLimit;
			}
		}

		private Dictionary<string, string> userDisplayNameMap
		{
			get
			{
				if (_usernameDisplayNameMap == null)
				{
					_usernameDisplayNameMap = new Dictionary<string, string>();
				}
				return _usernameDisplayNameMap;
			}
		}
		
		private Dictionary<string, int> userScoreMap
		{
			get
			{
				if (_userScoreMap == null)
				{
					_userScoreMap = new Dictionary<string, int>();
				}
				return _userScoreMap;
			}
		}

		private bool finishSetup;
		private string roomName;
		
		private void Start()
		{
			state = State.INIT;
			uiController.hide = true;
			Spinner.Instance.Show();
			StartCoroutine(ConnectPhotonAndDismissSpinner());
			// OnDisable sets this to true so the disconnect handler does not reconnect while
			// shutting down.
			quitting = false;
		}

		private bool quitting;

		private void OnPhotonDisconnect () {
			if (quitting)
			{
				return;
			}
			// All handlers are removed before reconnecting because the coroutine adds them again
			// on success; skipping this would double every callback.
			photonManager.onMoleHit -= ClientHitAMole;
			photonManager.onGameGetReady -= OnGameGetReady;
			photonManager.onPlayerJoined -= OnPlayerJoined;
			photonManager.onPhotonDisconnected -= OnPhotonDisconnect;

			this.SwitchState (State.INIT);
			Spinner.Instance.Show ();
			StartCoroutine(ConnectPhotonAndDismissSpinner());
		}

		void OnDisable()
		{
			quitting = true;
			photonManager.QuitRoom ();
			photonManager.DisconnectPhoton ();
		}
		
		public void Setup(JSONNode json)
		{
			timeLimit = json["time"].AsFloat;
			roomName = json["photon_room_id"].Value;
			playerLimit = json["player_limit"].AsInt;
			// Optional keys apply only when present; time, photon_room_id, player_limit, the brand
			// fields and prize_image_url are always read.
			if (json["stay_time"] != null)
			{
				moleManager.SetStayTime(json["stay_time"].AsFloat);
			}
			if (json["move_speed"] != null)
			{
				moleManager.SetMoveSpeed(json["move_speed"].AsFloat);
			}
			if (json["plate_position"] != null)
			{
				moleManager.SetPlatesPosition(json["plate_position"]["x"].AsFloat, json["plate_position"]["y"].AsFloat, json["plate_position"]["z"].AsFloat);
			}
			if (json["plate_scale"] != null)
			{
				moleManager.SetPlatesScale(json["plate_scale"]["x"].AsFloat, json["plate_scale"]["y"].AsFloat, json["plate_scale"]["z"].AsFloat);
			}
			brandsManager.SetBrands(json["brand_url_base"].Value, json["brands"].AsArray, json["brand_list_version"].AsInt);

			if (json["header_image_url"] != null)
			{
				uiController.SetHeaderImageUrl(json["header_image_url"].Value);
			}
			uiController.SetPrizeImageUrl(json["prize_image_url"].Value);

			if(json["restart_delay"] != null){
				restartDelay = json["restart_delay"].AsFloat;
			}

			if(json["join_wait_time"] != null){
				readyCountdown = json["join_wait_time"].AsFloat;
			}

			if(json["max_mole"] != null){
				maxMole = json["max_mole"].AsInt;
			}
			
			finishSetup = true;
		}

		IEnumerator ConnectPhotonAndDismissSpinner()
		{
			yield return new WaitUntil(() => finishSetup);

			// connect
			photonManager.ConnectPhoton();

			// wait
			yield return new WaitUntil(() => !photonManager.isConnecting);
			if(!photonManager.connected){
				// A failed connect offers no retry: Back closes the whole AR panel.
				Popup.Alloc().Init(LanguageManager.Instance.Get("Error") + LanguageManager.Instance.Get("ar-games/whack-a-mole/photon-connect-failed"), LanguageManager.Instance.Get("Back"), null, null, (index)=>{
					FindObjectOfType<AugmentedRealityPanel>().PopGameObject(true, null);
				}, true);
				yield break;
			}

			// connect 成功
			// create
			photonManager.CreateRoom(roomName, playerLimit);
			
			// wait
			yield return new WaitUntil(() => !photonManager.isCreatingRoom);
			// Success is judged by hasJoinedRoom once creation has finished.
			if(!photonManager.hasJoinedRoom){
				Popup.Alloc().Init(LanguageManager.Instance.Get("Error") + LanguageManager.Instance.Get("ar-games/whack-a-mole/gameroom-create-failed"), LanguageManager.Instance.Get("Back"), null, null, (index)=>{
					FindObjectOfType<AugmentedRealityPanel>().PopGameObject(true, null);
				}, true);
				yield break;
			}

			Spinner.Instance.Hide();
			SwitchState (State.READY);
			uiController.hide = false;

			photonManager.onMoleHit += ClientHitAMole;
			photonManager.onGameGetReady += OnGameGetReady;
			photonManager.onPlayerJoined += OnPlayerJoined;
			photonManager.onPhotonDisconnected += OnPhotonDisconnect;
		}

		public void OnPlayerJoined(PhotonPlayer player, int totalPlayerCount)
		{
			Debug.Log("Player joined (" + totalPlayerCount + ": " + player);
			// Example: readyCountdown 10, countdown 3 and timeLimit 30 at time 100 give 110, 113
			// and 143.
			if (totalPlayerCount == 2)
			{
				var countdownStartTime = photonManager.time + readyCountdown;
				var startTime = countdownStartTime + countdown;
				var endTime = startTime + timeLimit;
				photonManager.BroadcastReady(countdownStartTime, startTime, endTime);
				
			}
			else if (totalPlayerCount < playerLimit + 1)
			{
				// Any other count up to playerLimit re-sends the stored times so a late joiner
				// learns the current schedule; larger counts get nothing.
				photonManager.BroadcastReady(this.countdownStartTime, this.startTime, this.endTime);
			}
		}

		public void EarlyStart()
		{
			// Skips the join wait: the countdown begins now and play starts countdown seconds
			// later.
			var countdownStartTime = photonManager.time;
			var startTime = countdownStartTime + countdown;
			var endTime = startTime + timeLimit;
			photonManager.BroadcastReady(countdownStartTime, startTime, endTime);
		}

		public void SwitchState(State newState)
		{
			var oldState = state;
			state = newState;
			Debug.Log("State: " + oldState + " => " + newState);
			OnStateChange(oldState, newState);
		}

		public void OnStateChange(State previousState, State currentState)
		{
			if (currentState == State.READY) {
				// Each new round clears leftover players and reopens the room for joins.
				photonManager.KickAllOtherPlayers();
				photonManager.OpenRoom ();
			} else if (currentState == State.PRE_START) {
			}  else if (currentState == State.COUNTDOWN) {

				// Closing the room stops joins mid-game; scores and names reset here, before play.
				photonManager.CloseRoom ();
				userScoreMap.Clear ();
				userDisplayNameMap.Clear ();
				ScoreManager.score = 0;
				
			} else if (currentState == State.PLAY) {
				moleManager.StartGenerate();
			
			} else if (currentState == State.GAMEOVER) {
				photonManager.KickAllOtherPlayers ();
				// READY comes back only after restartDelay, which reopens the room.
				StartCoroutine (RestartAfterDelay(this.restartDelay)); //restartDelay秒後に再度プレイ可能にする。

			}
		}

		void Update()
		{
			if (state == State.PRE_START)
			{
				if (preStartRemaining <= 0)
				{
					SwitchState(State.COUNTDOWN);
				}
			}
			else if (state == State.COUNTDOWN)
			{
				if (countdownTime <= 0)
				{
					SwitchState(State.PLAY);
				}
			}
			else if (state == State.PLAY)
			{
				if (timeRemaining <= 0)
				{
					SwitchState(State.GAMEOVER);
					// Mole spawning stops in the same frame the game ends.
					moleManager.StopGenerate();

				}
			}
			else if (state == State.GAMEOVER) {
				
			}
		}
		
		IEnumerator RestartAfterDelay(float restartAfterDelay)
		{
			yield return new WaitForSeconds(restartAfterDelay);
			SwitchState(State.READY);
		}

		public void OnGameGetReady(float countdownStartTime, float startTime, float endTime)
		{
			Debug.Log("onGameREADY: " + countdownStartTime + ", " + startTime + ", " + endTime);
			this.countdownStartTime = countdownStartTime;
			this.startTime = startTime;
			this.endTime = endTime;
			// Times that arrive after countdownStartTime skip PRE_START; exactly equal still
			// enters PRE_START and moves on next frame.
			if (photonManager.time <= this.countdownStartTime)
			{
				SwitchState(State.PRE_START);
			}
			else
			{
				SwitchState(State.COUNTDOWN);
			}
		}

		public void ClientHitAMole(string displayName, string brandId, string username, int score)
		{
			Texture2D imageTexture = null;
			// Leaves null when the brand's image has not finished downloading or the id is
			// unknown; that null is what gets queued.
			brandsManager.brandTextures.TryGetValue(brandId, out imageTexture);
			soumatou.Enqueue(displayName, imageTexture);
			// The shared score counts every hit from every player.
			ScoreManager.score++;

			if (userDisplayNameMap.ContainsKey(username))
			{
				userDisplayNameMap[username] = displayName;
			}
			else
			{
				userDisplayNameMap.Add(username, displayName);
			}

			if (userScoreMap.ContainsKey(username))
			{
				// The client sends its running total, so the stored score is replaced, not added
				// to.
				userScoreMap[username] = score;
			}
			else
			{
				userScoreMap.Add(username, score);
			}

			uiController.UpdateRanking(userDisplayNameMap, userScoreMap);
		}
	}
}

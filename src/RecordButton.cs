/*
 * Press-and-hold audio recorder control that moves through PrepareRecord, Recording and Recorded,
 * driving a TimerLayout and telling CreateAudioSubPanel when recording starts and stops. After
 * release the recorded length is checked, and the latest file from the sub panel is loaded into
 * the AudioSource, whose length the timer then shows. The play button toggles playback and swaps
 * its sprite, and a failed length check resets both this control and the sub panel's buttons.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class RecordButton : MonoBehaviour {
	public enum RecordState
	{
		PrepareRecord, Recording, Recorded
	}

	private RecordState state = RecordState.PrepareRecord;

	public TimerLayout timer;

	private AudioSource source;

	public CreateAudioSubPanel audioSubPanel;

	public Image playButtonImage;
	public Sprite playButtonSprite;
	public Sprite stopButtonSprite;

	public GameObject noFile;
	public GameObject recordUiButton;
	public GameObject recordingUiButton;
	public GameObject playAudioButton;
	public GameObject deleteButton;

	public GameObject recordAudioDescription;

	public bool isMessageBoardMode;

	// Use this for initialization
	void Start () {
		source = gameObject.GetComponent<AudioSource>();
		// The timer is visible from the start only in message-board mode; otherwise it appears
		// when recording begins.
		timer.gameObject.SetActive(isMessageBoardMode);
		if (recordAudioDescription != null) {
			recordAudioDescription.SetActive(true);
		}
	}

	// Update is called once per frame
	void Update () {
	}
	
	public void OnClickPlayButton() {
		if (state == RecordState.Recorded) {
			PlaySound();
		}
	}

	/// <summary>
	/// Acts only from PrepareRecord, so presses during or after a recording are ignored.
	/// </summary>
	public void OnTouchButton() {
		if (state == RecordState.PrepareRecord) {
			timer.gameObject.SetActive(true);
			if (recordAudioDescription != null) {
				recordAudioDescription.SetActive(false);
			}

			state = RecordState.Recording;
			timer.StartTimer();
			audioSubPanel.RecordButtonTapped();
		}
	}

	public void OnReleaseButton() {
		if (state == RecordState.Recording) {
			state = RecordState.Recorded;
			timer.StopTimer();
			// The sub panel is notified through the same call on release as on press.
			audioSubPanel.RecordButtonTapped();

			if (IsAudioClipValid()) {
				StartCoroutine(LoadAudioClip());
			}
		}
	}

	/// <summary>
	/// Returns to PrepareRecord and hides and resets the timer; the loaded AudioClip is kept.
	/// </summary>
	public void Reset() {
		state = RecordState.PrepareRecord;
		timer.gameObject.SetActive(false);
		if (recordAudioDescription != null) {
			recordAudioDescription.SetActive(true);
		}
		timer.StopTimer();
		timer.Reset();
	}

	public IEnumerator LoadAudioClip() {
		string audioFile = audioSubPanel.LatestAudioFile;
		// Backslashes in the path become forward slashes so that it forms a file URL.
		while (audioFile != null && audioFile.Contains("\\")) {
			audioFile = audioFile.Replace("\\", "/");
		}

		if (audioFile != null) {
			WWW www = new WWW("file://" + audioFile);
			yield return www;
			source.clip = www.audioClip;

			// Length is rounded down to whole seconds, so a 12.7 second clip shows as 12.
			float time = source.clip.length;
			time = Mathf.Floor(time);
			
			timer.gameObject.SetActive(true);
			timer.SetTime(time, 96);
		}
	}

	private void PlaySound() {
		if (audioSubPanel != null) {
			// With no clip loaded yet, the file is opened without waiting for it, and playback
			// starts only if the clip is already ready; otherwise this tap does nothing more.
			if (source.clip == null) {
				string audioFile = audioSubPanel.LatestAudioFile;
				while (audioFile != null && audioFile.Contains("\\")) {
					audioFile = audioFile.Replace("\\", "/");
				}
				
				if (audioFile != null) {
					WWW www = new WWW("file://" + audioFile);
					source.clip = www.audioClip;

					if (!source.isPlaying) {
						if (source.clip.isReadyToPlay) {
							source.Play();
							playButtonImage.sprite = stopButtonSprite;
							StartCoroutine(WaitForAudioToEnd());
						}
					}
				}
			} else if (source.isPlaying) {
				// Stopping puts the timer back to the full clip length and restores the play
				// sprite.
				timer.StopTimer();
				source.Stop();

				float time = source.clip.length;
				time = Mathf.Floor(time);
				timer.SetTime(time, 96);

				playButtonImage.sprite = playButtonSprite;
			} else {
				source.Play();
				playButtonImage.sprite = stopButtonSprite;
				StartCoroutine(WaitForAudioToEnd());
			}
		}
	}

	public bool IsAudioClipValid() {
		// AudioClip Too Short
		if (timer.AudioClipLength > 0.0f && timer.AudioClipLength < 1.0f) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("AudioTooShort"), true, delegate(int index) {
				ResetUI();
			}, "Canvas");

			return false;
		} else if (timer.AudioClipLength > 0.0f && timer.AudioClipLength > 30.0f) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("AudioTooLong"), true, delegate(int index) {
				ResetUI();
			}, "Canvas");
			
			return false;
		}

		return true;
	}

	private void ResetUI() {
		audioSubPanel.RemoveButtonTapped();
		Reset();

		noFile.SetActive(true);
		recordUiButton.SetActive(true);
		recordingUiButton.SetActive(false);
		playAudioButton.SetActive(false);
		deleteButton.SetActive(false);
	}

	/// <summary>
	/// Polls once per frame until playback ends, then stops the timer and restores the play sprite.
	/// </summary>
	IEnumerator WaitForAudioToEnd() {
		timer.StartTimer();
		while (source.isPlaying) {
			yield return null;
		}

		timer.StopTimer();
		playButtonImage.sprite = playButtonSprite;
	}

	public void StopAudio() {
		source.Stop();
	}
}

/*
 * Shows the detail screen for one message board item: author, view and like counts, and an audio
 * clip that starts playing as soon as Start runs. Audio is read from a local file when one exists,
 * otherwise from its remote URL. It is loaded through an AudioClipFetcher coroutine and played on
 * the audio source returned by Main. The liked state in _isLiked is read from the server in
 * ViewDidLoad and toggled by LikePopActionButtonTapped, and both keep the like icon in step with
 * it. Playing records a view, while deleting removes the local file and the server record and then
 * returns to the previous screen.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System;
using System.IO;
using UnityEngine.UI;
using BestHTTP;
using UnityEngine.Networking;
using SimpleJSON;
using System.Linq;

public class MessageViewController : PopDetailViewController
{
	#region Delegates
	/// <summary>
	/// Raised only after a like request succeeds, not after an unlike.
	/// </summary>
	public delegate void OnLikeDelegate();
	public OnLikeDelegate onLike;

	/// <summary>
	/// Raised after the view history request returns a 2xx status.
	/// </summary>
	public delegate void OnViewDelegate();
	public OnViewDelegate onView;
	#endregion

	private Sprite _defaultProfilePicSprite;
	private float _audioLength;
	/// <summary>
	/// Write-only; each assignment also refreshes lengthText in mm:ss form.
	/// </summary>
	private float audioLength
	{
		set
		{
			_audioLength = value;
			lengthText.text = ConvertToMinSecString(_audioLength);
		}
	}

	#region UI elements
	public Text lengthText;
	public Image authorImage;
	public Image popTypeImage;
	public Text authorText;
	#endregion

	#region Properties
	private MessageBoardItem _item;
	public MessageBoardItem item
	{
		get
		{
			return _item;
		}
		set
		{
			_item = value;
		}
	}
	#endregion

	public Button playButton;

	private Sprite mPlaySprite;

	private Sprite mStopRecordSprite;

	public Sprite likeSprite;

	public Sprite likedSprite;

	public bool isAuthorMessage;

	public Image playButtonImage;
	public Sprite playButtonSprite;
	public Sprite stopButtonSprite;

	public TimerLayout timer;
	public Button deleteButton;
	public Image likeIcon;

	public string popId;
	public string popImageUrl;
	public JSONNode popNode;

	#region Life cycle
	public void Start()
	{
		_defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");

		// Without an item nothing is filled in and playback is not started.
		if (item != null)
		{
			// The default picture stays until the remote one loads; a null sprite from the fetch
			// leaves it in place.
			authorImage.sprite = _defaultProfilePicSprite; 

			var providerUserId = item.profileImageUrl;
			if (providerUserId != null && !providerUserId.Equals(string.Empty))
			{
				StartCoroutine(Utilities.FetchNetworkImage(
					providerUserId,
					(theSprite) =>
					{
						if (theSprite != null)
						{
							authorImage.sprite = theSprite;
						}
					},
					"/images/profile_images/",
                    true));
			}

			popTypeImage.sprite = Utilities.Instance.SpriteForPopType(0);

			authorText.text = item.authorName != null ? item.authorName : string.Empty;

			viewsValueText.text = item.viewCount != null ? item.viewCount : "0";
			likesValueText.text = item.likeCount != null ? item.likeCount : "0";

			// Starts playback right away, which also counts a view.
			PlayButtonTapped();

			// Delete is shown only when isAuthorMessage is false and the message's user id equals
			// the username saved in PlayerPrefs.
			deleteButton.gameObject.SetActive(!isAuthorMessage && item.userId.Equals(PlayerPrefs.GetString("username")));

			likeIcon.sprite = likedSprite;
		}
	}

	public override void ViewDidLoad()
	{
		base.ViewDidLoad();

		// Asks for at most one history entry of this user, with the given action type, for this
		// pop action; any returned entry is taken as an existing like.
		RestStore.Instance.SendJSONRequest(
            "https://api.popservice.example/service//histories?user=" + PlayerPrefs.GetString("username") + "&action_type=1d55aca4-5388-4bce-ac66-c82834874304&primary_reference_id=" + item.popActionId +
			 "&$select=history_id&$top=1",
			HTTPMethods.Get,
            null, null, (getReq, getResp) =>
			{
                // The callback can arrive after the view is destroyed or hidden, so Unity's
                // overloaded null check and the active flags keep it away from stale UI; only 2xx
                // responses are parsed.
                if (this != null && getResp.StatusCode.ToString().StartsWith("2") && gameObject.activeSelf && gameObject.activeInHierarchy)
				{
					var json = JSONNode.Parse(getResp.DataAsText);
					if (json.Count > 0)
					{
                        likeIcon.sprite = likeSprite;
						_isLiked = true;
					}
					else
					{
						likeIcon.sprite = likedSprite;
						_isLiked = false;
					}
				}
			});
	}

	public override void ViewDidAppear()
	{
		LogManager.Instance.PageEnter(LogReference.Event.PageMessageDetail);
	}

	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		// Hides a spinner that a fetch or delete request may still be showing.
		Spinner.Instance.Hide();
	}

	public override void ViewDidDisappear()
	{
		LogManager.Instance.PageExit(LogReference.Event.PageMessageDetail);
	}
	#endregion

	#region Back button events
	public void BackButtonTapped()
	{
		var Main = FindObjectOfType<Main>();
		// Stops the audio source first so the clip does not keep playing after this screen is
		// popped.
		Main.GetAudioSource().Stop();

		navigationController.PopGameObject();   
	}
	#endregion

	#region Helper functions
	void ConfigureLikeButton()
	{
		if (_isLiked) // Liked
            likeIcon.sprite = likeSprite;
		else
            likeIcon.sprite = likedSprite;
	}
	#endregion

	#region Like button events
	public void LikePopActionButtonTapped()
	{
		// Kept disabled until a request answers, so repeated taps cannot send overlapping like and
		// unlike requests.
		likeButton.interactable = false;

		StartCoroutine(
			RestStore.Instance.CheckInternetConnection(
				(isConnected) =>
				{
					if (isConnected)
					{
						var popActionId = item.popActionId;
						if (popActionId != null)
						{
							// The current state picks the verb: DELETE removes an existing like,
							// POST adds one; on success the flag flips, the icon updates and the
							// counts are fetched again.
							if (_isLiked)
							{
								RestStore.Instance.SendJSONRequest(
                                    "https://api.popservice.example/service/peeppop/1.0/pop_actions/" + popActionId + "/like",
									HTTPMethods.Delete, null, null, (theReq, theResp) =>
									{
										var Main = FindObjectOfType<Main>();
										if (Main.HandleRequestError(theReq, theResp))
										{
											// Change to unlike
											_isLiked = false;

											ConfigureLikeButton();

											GetViewCountAndLikeCount(popActionId, "pop_actions");
										}

										// Re-enabled whether or not the unlike succeeded.
										likeButton.interactable = true;
									});
							}
							else
							{
								RestStore.Instance.SendJSONRequest(
                                    "https://api.popservice.example/service/peeppop/1.0/pop_actions/" + popActionId + "/like",
									HTTPMethods.Post, null, null, (theReq, theResp) =>
									{
										var Main = FindObjectOfType<Main>();
										if (Main.HandleRequestError(theReq, theResp))
										{
											// Change to like
											_isLiked = true;

											likeButton.interactable = true;

											ConfigureLikeButton();

											GetViewCountAndLikeCount(popActionId, "pop_actions");

											if (onLike != null)
											{
												onLike();
											}
										}
										else
										{
											likeButton.interactable = true;
										}
									});
							}
						}
					}
					else
					{
						likeButton.interactable = true;

						Popup.Alloc().Init(
							LanguageManager.Instance.Get("OfflineMessage"),
							LanguageManager.Instance.Get("Close"),
							null, // Right button title
							null,
							null,
							true);	
					}
				}
			)
		);

		LogManager.Instance.ButtonClick(LogReference.Event.ButtonMessageDetailLike);
	}
	#endregion

	#region Play button events
	public void PlayButtonTapped()
	{
		Debug.Log("Play button tapped");
		var audioFileUrl = item.audioFileUrl;
		var Main = FindObjectOfType<Main>();

        if (audioFileUrl == null)
        {
            Main.ShowPopup("Audio file not found");
            return;
        }

		// A tap while audio plays acts as stop: the timer is reset to the clip's whole seconds and
		// playback is halted.
		if (Main.GetAudioSource().isPlaying)
		{
			timer.StopTimer();

			float fTime = Main.GetAudioSource().clip.length;
			fTime = Mathf.Floor(fTime);

			timer.SetTime(fTime, 96, true);
			Main.GetAudioSource().Stop();
			ChangePlayButtonImage(true);
		}
		else
		{
			StartCoroutine(FetchAudioAndPlay(audioFileUrl));

			var popActionId = item.popActionId; 
			// A missing count is taken as 0; the incremented value is shown at once, before the
			// server has recorded the view.
			var viewCount = int.Parse(item.viewCount ?? "0");

			viewCount++;
			item.viewCount = viewCount + string.Empty;
			viewsValueText.text = viewCount + string.Empty;

			GetMain().CreateHistory(
				"pop_actions",
				popActionId,
                Global.ACTION_TYPE.VIEW,
				(theRequest, theResponse) =>
				{
					if (theResponse != null)
					{
                        if (theResponse.StatusCode.ToString().StartsWith("2"))
						{
							// Persists a flag marking that the view count changed.
							PlayerPrefs.SetInt("message_detail_update_view_count", 1);

							if (onView != null)
							{
								onView();
							}
						}
					}
				});
		}

		LogManager.Instance.ButtonClick(LogReference.Event.ButtonMessageDetailPlay);
	}

	private string GetLastDirectoryWithFileName(string audioFileUrl)
	{
		// Uri.Segments splits the path, so for a path /media/x/clip.wav the last segment is
		// clip.wav and the result is audio/clip.wav; a relative or malformed URL makes the Uri
		// constructor throw.
		var pieces = (new Uri(audioFileUrl)).Segments;
		var lastOne = pieces.Last();
		return "audio/" + lastOne;
	}

	private string GetLocalPath(string audioFileUrl)
	{
		return SavWav.GetLocalPath(GetLastDirectoryWithFileName(audioFileUrl));
	}

	private IEnumerator FetchAudioAndPlay(string audioFileUrl)
	{
		var main = FindObjectOfType<Main>();

		if (audioFileUrl != null)
		{
			// Play starts only after the fetch coroutine completes, because each one is yielded in
			// turn.
			var url = GetUrl(audioFileUrl);
			yield return StartCoroutine(FetchAudio(url));
			yield return StartCoroutine(Play());
		}
	}

	private string GetUrl(string audioFileUrl)
	{
		var localAudioFilePath = GetLocalPath(audioFileUrl);
		string url = string.Empty;	

		if (File.Exists(localAudioFilePath))
		{
			Debug.Log("Audio exist");
			// Backslashes from a Windows-style path become forward slashes so the file URL is well
			// formed.
			if (localAudioFilePath.Contains("\\"))
			{
				localAudioFilePath = localAudioFilePath.Replace("\\", "/");	
			}
			url = "file://" + localAudioFilePath;
		}
		else
		{
			// Without a local copy the remote URL is used as given.
			url = audioFileUrl;
		}

		return url;
	}

	private IEnumerator FetchAudio(string url)
	{
		Spinner.Instance.Show();
		// Reuses a fetcher already on this object and adds one only when none exists.
		AudioClipFetcher fetcher = GetComponent<AudioClipFetcher>();

		if (fetcher == null)
		{
			fetcher = gameObject.AddComponent<AudioClipFetcher>();
		}

		yield return StartCoroutine(fetcher.FetchAudio(
			url, 
			(theAudioClip) =>
			{
				if (theAudioClip != null)
				{
					var main = FindObjectOfType<Main>();
					main.GetAudioSource().clip = theAudioClip;
					audioLength = theAudioClip.length;

					float fTime = theAudioClip.length;
					fTime = Mathf.Floor(fTime);

					this.timer.SetTime(fTime, 96, true);
					this.timer.StartTimer();
				}
				// Hidden whether or not a clip arrived.
				Spinner.Instance.Hide();
			}));
	}

	private IEnumerator Play()
	{
		var main = FindObjectOfType<Main>();
		main.GetAudioSource().Play();

		yield return StartCoroutine(WaitForAudioToEnd());
	}

	private string ConvertToMinSecString(float timeInSecond)
	{
		// Fractions are truncated and hours are dropped: 125.7 becomes 125, giving 2 min 5 s and
		// "02:05"; 3725 also gives "02:05" because minutes wrap at 60.
		var totalSec = (int)timeInSecond;

		var sec = totalSec % 60;
		var min = (totalSec / 60) % 60;

		var minString = string.Empty + min;
		if (min < 10)
		{
			minString = "0" + minString;
		}

		var secString = string.Empty + sec;
		if (sec < 10)
		{
			secString = "0" + secString;
		}

		return string.Format("{0}:{1}", minString, secString);
	}

	private IEnumerator WaitForAudioToEnd()
	{
		var main = FindObjectOfType<Main>();

		ChangePlayButtonImage(true);

		// Polls once per frame; the loop also ends when playback is stopped elsewhere, such as by
		// the play or back button.
		while (main.GetAudioSource().isPlaying)
		{
			yield return null;
		}

		timer.StopTimer();
		ChangePlayButtonImage(false);
	}

	private void ChangePlayButtonImage(bool isStop)
	{
		// True shows the stop sprite and false shows the play sprite.
		playButtonImage.sprite = !isStop ? playButtonSprite : stopButtonSprite;
	}
	#endregion

	#region Delete events
	public void DeleteAudio()
	{
		// The server record is deleted only when the audio file exists at the local path.
		var localPath = GetLocalPath(item.audioFileUrl);

		localPath = localPath.Replace("\\", "/");

		if (File.Exists(localPath))
		{
			var audioSource = GetMain().GetAudioSource();
			if (audioSource.isPlaying)
			{
				audioSource.Stop();	
			}

			File.Delete(localPath);

			DeletePopMessage(item.popActionId);

			LogManager.Instance.ButtonClick(LogReference.Event.ButtonMessageBoardDetailRemove);
		}
	}

	private void DeletePopMessage(string id)
	{
		Spinner.Instance.Show();

		RestStore.Instance.SendJSONRequest(
            "https://api.popservice.example/service/peeppop/1.0/pop_actions/" + id + "/",
			HTTPMethods.Delete, null, null, (request, response) =>
			{
				// On a false result the spinner is hidden and the screen stays open.
				if (!GetMain().HandleRequestError(request, response))
				{
					Spinner.Instance.Hide();
					return;
				}

				Spinner.Instance.Hide();

				// Success leaves the detail screen, which also stops the audio source.
				BackButtonTapped();
			});

    }

    public void ShowReportDialog()
    {
        var reportGameObject = Instantiate(Resources.Load("Prefabs/ReportDialog") as GameObject);
        // Placed under the same parent as this view; passing false keeps the prefab's local layout
        // instead of its world position.
        reportGameObject.transform.SetParent(this.gameObject.transform.parent, false);

        var reportDialog = reportGameObject.GetComponent<ReportDialog>();
        reportDialog.popNode = popNode;
        reportDialog.popActionNode = item.popActionJSONNode;

        // The dialog also receives the sharing settings for a message board message.
        var parameters = new Dictionary<string, object>();
        parameters.Add("sharing_type", TalmeRenFacebookUtils.SharingType.MessageBoardMessage);
        parameters.Add("object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_SAY_SOMETHING);
        parameters.Add("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POP_ACTIONS_URL_TEMPLATE);
        parameters.Add("action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE);
        reportDialog.sharingParams = parameters;
    }
	#endregion
}

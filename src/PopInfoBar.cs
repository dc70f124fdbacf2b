/*
 * Drives the info bar under a pop or ad: author picture, business badge, view and like counts, and
 * a like toggle backed by REST calls. Start fetches the counts and asks the history endpoint
 * whether the current user already liked the resource. A like tap then sends a POST or DELETE
 * depending on _isLiked, and on success redraws the button sprite and refetches the counts.
 * Network callbacks check that the bar still exists and is active before touching its UI.
 */
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using SimpleJSON;

//this component is preset what resourceid with it's link to [pops|adv]
public class PopInfoBar : MonoBehaviour {
	public delegate void OnCrossButtonTapped ();
	/// <summary>
	/// The events are static, so subscribers hear taps from every PopInfoBar instance, and each is
	/// null-checked because an event with no subscribers is null.
	/// </summary>
	public static event OnCrossButtonTapped OnCrossButtonTappedEvent;
	public delegate void OnLikeButtonTapped ();
	public static event OnLikeButtonTapped OnLikeButtonTappedEvent;
	public delegate void OnMoreButtonTapped ();
	public static event OnMoreButtonTapped OnMoreButtonTappedEvent;
	public bool shouldFireViewHistory = true;
	public Image authorImage;
	public Image userTypeImage;
	public Text authorText;
	public Text likesValueText;
	public Text viewsValueText;
	public Button likeButton;

	/// <summary>
	/// Set by GetLikeStatus and flipped by successful like or unlike responses; it picks the HTTP
	/// method in LikeButtonTapped and the sprite in ConfigureLikeButton.
	/// </summary>
	private bool _isLiked;
	/// <summary>
	/// Both build the like URL as resourceName/primaryReferenceId/like, so resourceName "pops" with
	/// id "42" gives ".../1.0/pops/42/like".
	/// </summary>
	public string primaryReferenceId;
	public string resourceName;

	public Sprite likeOnSprite;
	public Sprite likeOffSprite;

	private string _loadingText;

	void Start(){
		// configure loading text
		_loadingText = LanguageManager.Instance.Get("Loading");

		// The Unity null check catches a destroyed component, so requests are started only for a
		// live, active bar.
		if (this != null && this.gameObject.activeSelf && this.gameObject.activeInHierarchy) {
			GetViewCountAndLikeCount (primaryReferenceId, resourceName);
			GetLikeStatus ();
		}
	}

	void Update(){

	}

	public void CrossButtonTapped(){
		if (OnCrossButtonTappedEvent != null) {
			OnCrossButtonTappedEvent ();
		}
	}

	public void LikeButtonTapped(){
		if (likeButton != null) {
			// The button stays disabled until the response arrives, so a second tap cannot send
			// another request in the meantime.
			likeButton.interactable = false;
		}
		if (primaryReferenceId != null) {
			if (_isLiked) {
				// send an unlike post
				RestStore.Instance.SendJSONRequest ("https://api.service.example/org/app/1.0/"+resourceName+"/"+primaryReferenceId+"/like", HTTPMethods.Delete, null, null, delegate (HTTPRequest theReq, HTTPResponse theResp) {
					Main theMain = GameObject.FindObjectOfType<Main>();
					// HandleRequestError returning true counts as success; only then is the state
					// flipped and the counts reloaded, while the button is re-enabled either way.
					if (theMain.HandleRequestError(theReq, theResp)) {
						_isLiked = false;

						// configure the like button
						ConfigureLikeButton();
						GetViewCountAndLikeCount(primaryReferenceId, resourceName);
					}

					if (likeButton != null) {
						likeButton.interactable = true;
					}
				});	

			} else {
				// send a like post
				RestStore.Instance.SendJSONRequest ("https://api.service.example/org/app/1.0/"+resourceName+"/"+primaryReferenceId+"/like", HTTPMethods.Post, null, null, delegate (HTTPRequest theReq, HTTPResponse theResp) {
					if (Main.Instance.HandleRequestError(theReq, theResp)) {
						_isLiked = true;
						
						if (likeButton != null) {
							likeButton.interactable = true;
						}
						
						// configure the like button
						ConfigureLikeButton ();
						GetViewCountAndLikeCount(primaryReferenceId, resourceName);
					}
					else if (likeButton != null) {
						likeButton.interactable = true;
					}
				});
			}
		}
		// Listeners are told right away, before the request answers, and even when
		// primaryReferenceId is null and nothing was sent.
		if (OnLikeButtonTappedEvent != null) {
			OnLikeButtonTappedEvent ();
		}
	}

	public void MoreButtonTapped(){
		if (OnMoreButtonTappedEvent != null) {
			OnMoreButtonTappedEvent ();
		}
	}

	public void SetAuthorImage(string url){
		if (authorImage != null) {
			// The default picture is shown first and stays if the URL is empty or the download
			// yields no sprite.
			authorImage.sprite = Utilities.Instance.defaultProfilePicSprite;

			if (!string.IsNullOrEmpty(url)) {
				StartCoroutine(Utilities.FetchNetworkImage("" + url, delegate (Sprite theSprite) {
					if(theSprite != null){
						authorImage.sprite = theSprite;
					}
				}, "/images/profile_images/", true));
			}

		}
	}

	public void SetUserTypeImage(int userType){
		if (userTypeImage != null) {
			// Only userType 1 shows the badge, labelled with the localized "Business" text; any
			// other value hides it.
			if (userType == 1) {
				userTypeImage.gameObject.SetActive(true);
				Text theText = userTypeImage.gameObject.GetComponentInChildren<Text>();
				if(theText != null){
					theText.text = LanguageManager.Instance.Get("Business");
				}
			} 
			else {
				userTypeImage.gameObject.SetActive(false);
			}
		}
	}

	public void UpdateViewLikeText(JSONNode pop){
		if (pop == null) {
			return;
		}

		if (viewsValueText != null) {
			// A missing key counts as 0, so view_count 12 shows "12 " followed by the localized
			// "Views".
			viewsValueText.text = "" + pop.GetValueAsInt("view_count", 0) + " " + LanguageManager.Instance.Get("Views");
		}
			
		if (likesValueText != null) {
			likesValueText.text = "" + pop.GetValueAsInt("like_count", 0) + " " + LanguageManager.Instance.Get("Likes");
		}
	}

	private void ConfigureLikeButton(){
		if (likeButton != null) {
			// GetComponentInChildren checks the button's own GameObject first, so an Image on the
			// button itself is the one swapped.
			Image theImage = likeButton.GetComponentInChildren<Image>();
			if (theImage != null) {
				if (_isLiked) {
					theImage.sprite = likeOnSprite;
				} else {
					theImage.sprite = likeOffSprite;
				}
			}
		}
	}

	/// <summary>
	/// Start passes resourceName explicitly, so the "pops" default applies only to calls that omit
	/// the argument.
	/// </summary>
	private void GetViewCountAndLikeCount(string resourceId, string resourcePath = "pops"){
		Utilities.Instance.GetViewAndLike (resourceId, delegate(HTTPRequest request, HTTPResponse response) {
			if (this != null && this.gameObject.activeSelf && this.gameObject.activeInHierarchy && !HTTPStatus.IsError(request, response)) {
				JSONNode theNode = JSONNode.Parse(response.DataAsText);
				UpdateViewLikeText(theNode);
			}
		}, resourcePath);
	}

	private void LoadingViewLike(){
		if (likesValueText != null) {
			likesValueText.text = _loadingText;
		}
		if (viewsValueText != null) {
			viewsValueText.text = _loadingText;
		}
	}

	// configure the like button for this pop if user has already liked it
	private void GetLikeStatus(){
		if (likeButton != null) {
			// The button is held disabled until the current like state is known.
			likeButton.interactable = false;
		}

		StartCoroutine (RestStore.Instance.CheckInternetConnection (delegate(bool isConnected) {
			if(isConnected){
				// A non-empty array of history records for this reference, the fixed action type
				// and the stored username means the user has already liked it.
				RestStore.Instance.SendJSONRequest ("https://api.service.example/org/histories?" + "primary_reference_id=" + primaryReferenceId + "&action_type=" + "1d55aca4-5388-4bce-ac66-c82834874304" + "&user=" + PlayerPrefs.GetString ("username"), HTTPMethods.Get, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp) {
					// Reset first, so a failed request or an empty result leaves the bar showing
					// not liked.
					_isLiked = false;
					
					if (this != null && this.gameObject.activeSelf && this.gameObject.activeInHierarchy) {
						Main theMain = GameObject.FindObjectOfType<Main>();
						if (theMain.HandleRequestError(theReq, theResp, false) && theResp != null) {
							string theString = theResp.DataAsText;
							
							JSONNode theJSON = JSONNode.Parse (theString);
							
							if (theJSON != null) {
								if (theJSON.AsArray != null) {
									JSONArray theArray = theJSON.AsArray;
									
									if (theArray != null) {
										if (theArray.Count > 0) {
											_isLiked = true;
										}
									}
								}
							}
						}
						
						if (likeButton != null) {
							likeButton.interactable = true;
						}
						
					}
					
					
					
					// configure the like button
					ConfigureLikeButton ();
				});	
			}
			else if (likeButton != null) {
				// When offline the button is re-enabled but _isLiked and the sprite are left as
				// they were.
				likeButton.interactable = true;
			}
		}));
	}
}

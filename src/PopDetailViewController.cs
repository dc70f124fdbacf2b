/*
 * Runs the detail screen for one resource: it records a view, shows view and like counts, and
 * toggles the current user's like. ViewDidLoad caches the like sprites and loading text, then each
 * ViewDidAppear calls PerformViewLikeActions. That first posts a view history record (once per
 * instance, guarded by shouldFireViewHistory), then fetches counts. Alongside it, GetLikeStatus
 * asks the server whether this user already liked the resource. Subclasses redirect every request
 * by overriding GetResourceName and GetResourcePrimaryReferenceId.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using BestHTTP;

public class PopDetailViewController : ViewController {

	public delegate void OnLikeButtonTapped();
	/// <summary>
	/// Invoked at the end of LikeButtonTapped right after the connection check starts, so it runs
	/// before the like request has been answered.
	/// </summary>
	public OnLikeButtonTapped onLikeButtonTappedDelegate;

	public Button likeButton;
	public Text likesValueText;
	public Text viewsValueText;
	/// <summary>
	/// True until the first view history callback returns, so later appearances only refresh counts
	/// instead of posting another view.
	/// </summary>
	[HideInInspector]
	public bool shouldFireViewHistory = true;

	/// <summary>
	/// Decides the request in LikeButtonTapped: true sends a DELETE, false sends a POST.
	/// </summary>
	protected bool _isLiked;
	protected Sprite _likeOnSprite;
	protected Sprite _likeOffSprite;
	private string _loadingText;
	private Main mMain;

	private void Awake() {
	}

	/// <summary>
	/// Base version shows the pop whose id was stored under the current_pop_id preference;
	/// subclasses return other ids.
	/// </summary>
	protected virtual string GetResourcePrimaryReferenceId() {
		return PlayerPrefs.GetString("current_pop_id");
	}

	protected virtual string GetResourceName() {
		return "pops";
	}

	protected virtual void LogLikePop() {}

	protected virtual Image GetLikeButtonImage() {
		if (likeButton == null)
			return null;
		
		return likeButton.GetComponent<Image>();
	}

	/// <summary>
	/// Sprites and loading text must be ready before ViewDidAppear reaches LoadingViewLike and
	/// ConfigureLikeButton.
	/// </summary>
	public override void ViewDidLoad () {
		base.ViewDidLoad ();

		LoadLikeSprites ();

		this._loadingText = LanguageManager.Instance.Get ("Loading");
	}

	public virtual void LoadLikeSprites() {
		this._likeOffSprite = Resources.Load ("Graphics/cny/@3x/btn-like", typeof(Sprite)) as Sprite;
		this._likeOnSprite = Resources.Load ("Graphics/cny/@3x/btn-liked-author", typeof(Sprite)) as Sprite;
	}

	public override void ViewDidAppear() {
		base.ViewDidAppear ();

		PerformViewLikeActions (GetResourcePrimaryReferenceId());
	}

	public void PerformViewLikeActions() {
		PerformViewLikeActions (GetResourcePrimaryReferenceId());
	}

	public void PerformViewLikeActions(string primaryReferenceId) {
		string resourcePath = GetResourceName ();
		string resourceId = Utilities.GetResourceId (resourcePath);

		if (shouldFireViewHistory) {
			LoadingViewLike ();
			
			if (primaryReferenceId != null) {
				// A failed history request is still recorded through LogManager, and the counts
				// refresh in either case.
				Main.Instance.CreateHistory (resourcePath, primaryReferenceId, Global.ACTION_TYPE.VIEW, delegate(HTTPRequest request, HTTPResponse response) {
					if (HTTPStatus.IsError(request, response)) {
						LogManager.Instance.View (resourceId, primaryReferenceId);
					}

					// The response can arrive after the view was destroyed or hidden; Unity's
					// overloaded null check catches the destroyed case.
					if (this != null && gameObject.activeSelf && gameObject.activeInHierarchy) {
						GetViewCountAndLikeCount (primaryReferenceId, resourcePath);
					}

					// Cleared even when the request failed, so a view is posted at most once per
					// instance.
					shouldFireViewHistory = false;
				});
			}
		} else {
			GetViewCountAndLikeCount (primaryReferenceId, resourcePath);
		}

		// Runs without waiting for the history request, so counts and like state load in parallel.
		GetLikeStatus ();
	}

	/// <summary>
	/// Receives the primary reference id despite the parameter name.
	/// </summary>
	protected void GetViewCountAndLikeCount(string resourceId, string resourcePath = "pops") {
		Utilities.Instance.GetViewAndLike(resourceId, delegate(HTTPRequest request, HTTPResponse response) {
			if (this != null && gameObject.activeSelf && gameObject.activeInHierarchy) {
				if (!HTTPStatus.IsError (request, response)) {
					JSONNode popJSON = JSON.Parse (response.DataAsText);
					UpdateViewLikeText(popJSON);
				}
			}
		}, resourcePath);
	}

	/// <summary>
	/// Restores the full font size that LoadingViewLike shrank to 28, e.g. like_count 12 shows as
	/// "12".
	/// </summary>
	protected virtual void UpdateViewLikeText(JSONNode pop) {
		if (pop == null)
			return;

		if (viewsValueText != null) {
			viewsValueText.fontSize = 42;
			viewsValueText.text = pop["view_count"].AsInt + "";
		}

		if (likesValueText != null) {
			likesValueText.fontSize = 42;
			likesValueText.text = pop ["like_count"].AsInt + "";
		}
	}

	protected virtual void LoadingViewLike() {
		if (likesValueText != null) {
			likesValueText.fontSize = 28;
			likesValueText.text = _loadingText;
		}

		if (viewsValueText != null) {
			viewsValueText.fontSize = 28;
			viewsValueText.text = _loadingText;
		}
	}

	public Main GetMain () {
		if (mMain == null) {
			mMain = Camera.main.GetComponent<Main> ();
		}
		return mMain;
	}

	private void Update () {
		OnUpdate ();
	}

	/// <summary>
	/// Escape (the Android back key) closes the screen unless a spinner is showing.
	/// </summary>
	protected virtual void OnUpdate () {
		if (Input.GetKeyDown(KeyCode.Escape) && ! Spinner.Instance.IsShowing()) {
			navigationController.PopGameObject(true);
		}
	}

	/// <summary>
	/// Keeps the button disabled until the server says whether this user has a history entry of the
	/// fixed like action type; any non-empty array counts as liked.
	/// </summary>
	private void GetLikeStatus() {
		if (likeButton != null)
			likeButton.interactable = false;

		StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) =>
        {
			if (isConnected)
			{
				RestStore.Instance.SendJSONRequest("https://api.popservice.example/cynero/histories?primary_reference_id=" + GetResourcePrimaryReferenceId() + "&action_type=1d55aca4-5388-4bce-ac66-c82834874304&user=" + PlayerPrefs.GetString("username"), HTTPMethods.Get, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp)
				{
					// Reset on every response, so an error or empty reply leaves the button in the
					// not-liked state.
					_isLiked = false;
					
					if (this != null && gameObject.activeSelf && gameObject.activeInHierarchy) {
						Main main = FindObjectOfType<Main>();
						
						// A true result from HandleRequestError means the request succeeded.
						if (main.HandleRequestError(theReq, theResp)){
							if (theResp != null){
								string strResponse = theResp.DataAsText;
								JSONNode rootNode = JSON.Parse(strResponse);
								
								if (rootNode != null && rootNode.AsArray != null) {
									JSONArray histories = rootNode.AsArray;
									
									if (histories != null && histories.Count > 0) {
										_isLiked = true;
									}
								}
							}
						}
						
						if (likeButton != null)
							likeButton.interactable = true;
					}

					// Called even when the view is inactive.
					ConfigureLikeButton();
				}, 0);
			}
			else
			{
				// Offline, _isLiked keeps its previous value.
				if (likeButton != null)
					likeButton.interactable = true;
			}
		}));
	}

	private void ConfigureLikeButton() {
		if (likeButton != null) {
			Image image = likeButton.GetComponentInChildren<Image>();
			
			if (image != null) {
				if (_isLiked) {
					image.sprite = _likeOnSprite;
				} else {
					image.sprite = _likeOffSprite;
				}
			}
		}
	}

	/// <summary>
	/// Toggles the like on the server; only a successful reply flips _isLiked, swaps the sprite and
	/// reloads the counts.
	/// </summary>
	public void LikeButtonTapped() {
		if (likeButton != null)
			likeButton.interactable = false;

		StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) =>
		{
			if (isConnected)
			{
				string primaryReferenceId = GetResourcePrimaryReferenceId();
				
				if (primaryReferenceId != null) {
					if (_isLiked) {
						RestStore.Instance.SendJSONRequest("https://api.popservice.example/cynero/peeppop/1.0/" + GetResourceName() + "/" + primaryReferenceId + "/like", HTTPMethods.Delete, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp) {
							Main main = FindObjectOfType<Main>();
							
							if (main.HandleRequestError(theReq, theResp, true)) {
								_isLiked = false;
								ConfigureLikeButton();
								
								GetViewCountAndLikeCount(primaryReferenceId, GetResourceName());
							}
							
							// The unlike path re-enables the button whether or not the request
							// succeeded.
							if (likeButton != null)
								likeButton.interactable = true;
							
						});
					} else {
						RestStore.Instance.SendJSONRequest("https://api.popservice.example/cynero/peeppop/1.0/" + GetResourceName() + "/" + primaryReferenceId + "/like", HTTPMethods.Post, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp) {
							Main main = FindObjectOfType<Main>();
							
							if (main.HandleRequestError(theReq, theResp, true)) {
								_isLiked = true;

								if (likeButton != null)
									likeButton.interactable = true;

								ConfigureLikeButton();

								GetViewCountAndLikeCount(primaryReferenceId, GetResourceName());
							} else {
								if (likeButton != null)
									likeButton.interactable = true;
							}
							
						});
					}
				}
			}
			else
			{
				if (likeButton != null)
					likeButton.interactable = true;
				
				// Offline taps change nothing and show a closable message instead.
				Popup.Alloc ().Init (LanguageManager.Instance.Get ("OfflineMessage"), LanguageManager.Instance.Get ("Close"));
			}
		}));

		if (onLikeButtonTappedDelegate != null) {
			onLikeButtonTappedDelegate ();
		}		
	}
}

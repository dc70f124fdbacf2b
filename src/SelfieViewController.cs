/*
 * Drives an AR selfie screen. On enable it subscribes to screenshot and save-popup events and
 * forces landscape. Once the screen is wider than tall it sets shouldCreateUI, so the next
 * OnUpdate builds the dismiss spinner and the frame thumbnail list and then loads the backdrop.
 * ViewWillAppear seeds an auto-dismiss countdown from data.DismissAfterSeconds, ViewDidAppear
 * starts it, and FixedUpdate ticks it down and pops the view at zero unless the camera button was
 * pressed. CameraButtonTapped hides most children and requests a screenshot; the taken and saved
 * events restore the UI and either push a share view or keep the texture and path for the
 * save-success popup's Facebook and gallery buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using Facebook.Unity;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Vuforia;
using LitJson;

public class SelfieViewController : PopDetailViewController {

	public Image navigationBarImage;
	public Image bikeImage;
	public Image backdropImage;
	public Image flashButtonImageComponent;

	public Sprite toTurnOffFlashSprite;
	public Sprite toTurnOnFlashSprite;

	public ScanModeData data;
	public JSONNode popNode;
	/// <summary>
	/// When true, OnDisable turns the QCAR behaviour off; GoBack clears it for views opened from
	/// the camera view so that behaviour is left running.
	/// </summary>
	public bool shouldDisableQCARBehaviourWhenDismiss = true;
	public bool isFromCameraView;

	public GameObject spinnerPrefab;
	public GameObject verticalLayoutGroupGameObject;
	public GameObject layoutElementPrefab;

	private Text dismissText;

	/// <summary>
	/// Set by CameraButtonTapped and cleared again in ViewDidAppear; while it is set the
	/// auto-dismiss countdown is paused.
	/// </summary>
	private bool _isCameraButtonTapped;
	/// <summary>
	/// True while a backdrop download is holding the shared spinner, so OnDisable knows it has to
	/// hide it.
	/// </summary>
	private bool _isLoadingBackdrop;

	#region Auto dismiss feature
	/// <summary>
	/// Remaining auto-dismiss seconds, set from data.DismissAfterSeconds in ViewWillAppear; zero or
	/// less means the view never dismisses itself (see HasDismissTime).
	/// </summary>
	private float _time;
	/// <summary>
	/// Only set once the view has fully appeared; cleared when the timer expires so GoBack is
	/// called a single time.
	/// </summary>
	private bool _count;
	private const float kDefaultDismissTime = 30f;
	private string _dismissTextFormat;
	/// <summary>
	/// Set by ChangeOrientationCoroutine once the screen is landscape and consumed by OnUpdate, so
	/// the UI is built once per enable.
	/// </summary>
	bool shouldCreateUI = false;
	#endregion

	/// <summary>
	/// Fetched from LanguageManager on first use and cached; it is formatted with the remaining
	/// seconds as its single argument.
	/// </summary>
	private string dismissTextFormat {
		get {
			if (_dismissTextFormat == null) {
				_dismissTextFormat = LanguageManager.Instance.Get ("DismissText");
			}
			return _dismissTextFormat;
		}
	}

	#region Unity methods

	void Start()
    {
		_count = false;

		// load naviagtion bar
		if (data != null && data.NavigationBarImageUrl != null && !string.Equals(data.NavigationBarImageUrl, string.Empty)) {
			StartCoroutine(Utilities.FetchNetworkImage(data.NavigationBarImageUrl, delegate(Sprite theSprite) {
				if (theSprite != null && base.gameObject.activeSelf && base.gameObject.activeInHierarchy) {
					navigationBarImage.sprite = theSprite;
				}
            }, "/images/selfie_navigation_bar_images/"));
		}
	}

	protected override void OnUpdate() {

		// The back key closes the view, except while the shared spinner is showing, for example
		// during a backdrop download.
		if (Input.GetKeyDown (KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
			GoBack();
		}
		// The thumbnail list must be configured before LoadBackdropImages because it picks the
		// random selectedFrameIndex that the backdrop load uses.
		if (shouldCreateUI)
		{
			CreateSelfieUI();
			ConfigureSelfieFrameThumbnailLayoutGroup();

			LoadBackdropImages();
			shouldCreateUI = false;
		}
    }

	/// <summary>
	/// Each subscription here is undone in OnDisable. The orientation coroutine restarts on every
	/// enable, which also triggers UI creation again.
	/// </summary>
	void OnEnable() {
		ScreenshotManager.OnScreenshotTaken += ScreenshotManager_OnScreenshotTaken;
		ScreenshotManager.OnScreenshotSaved += this.ScreenshotManager_OnScreenshotSaved;
		SaveImageSuccessPopup.OnFacebookButtonTappedEvent += SaveImageSuccessPopup_OnFacebookButtonTappedEvent;
		SaveImageSuccessPopup.OnGalleryButtonTappedEvent += SaveImageSuccessPopup_OnGalleryButtonTappedEvent;

		StartCoroutine (ChangeOrientationCoroutine ());
		Utilities.SetQCARBehaviourEnabled (true);
	}

	void OnDisable () {
		ScreenshotManager.OnScreenshotTaken -= ScreenshotManager_OnScreenshotTaken;
		ScreenshotManager.OnScreenshotSaved -= this.ScreenshotManager_OnScreenshotSaved;
		SaveImageSuccessPopup.OnFacebookButtonTappedEvent -= SaveImageSuccessPopup_OnFacebookButtonTappedEvent;
		SaveImageSuccessPopup.OnGalleryButtonTappedEvent -= SaveImageSuccessPopup_OnGalleryButtonTappedEvent;

		if (shouldDisableQCARBehaviourWhenDismiss) {
			Utilities.SetQCARBehaviourEnabled (false);
		}

		// Coroutines stop when the object is deactivated, so the download callback that would hide
		// the shared spinner may never run; it is hidden here instead.
		if (_isLoadingBackdrop) {
			_isLoadingBackdrop = false;
			Spinner.Instance.Hide();
		}
	}

	/// <summary>
	/// Closes a save-success popup that is still open so it does not outlive this view.
	/// </summary>
	void OnDestroy () {
		if (showingPopup != null) {
			showingPopup.Dismiss();
		}
	}

	private string savedPath;
	private Texture2D savedScreenshot;
	private SaveImageSuccessPopup showingPopup;

	/// <summary>
	/// Inside FixedUpdate, Time.deltaTime gives the fixed timestep. Example: with 30 seconds the
	/// label shows 30 until _time falls to 29 or below, because CeilToInt rounds 29.98 up to 30;
	/// once _time goes below zero the view is popped.
	/// </summary>
	void FixedUpdate () {
		// Auto dismiss.
		if (HasDismissTime () && _count && !_isCameraButtonTapped) {
			if (dismissText != null) {
				dismissText.text = string.Format(dismissTextFormat, Mathf.CeilToInt (_time).ToString ());
			}

			_time -= Time.deltaTime;
			if (_time < 0) {
				Debug.Log ("Timer expired");
				_count = false;
				GoBack ();
			}
		}
	}
	#endregion

	#region Navigation
	/// <summary>
	/// Clearing the flag before popping means the check in OnDisable leaves the QCAR behaviour
	/// enabled for views opened from the camera view.
	/// </summary>
	private void GoBack () {
		if (isFromCameraView) {
			shouldDisableQCARBehaviourWhenDismiss = false;
		}

		PopGameObject ();
	}
	#endregion


	/// <summary>
	/// Switches the torch off when the app is paused and sets the flash button to the state
	/// SwitchTorchTo returns.
	/// </summary>
	void OnApplicationPause (bool isPause)
	{
		if (isPause) {
			ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		}
	}

	public override void ViewWillDisappear ()
	{
		base.ViewWillDisappear ();
		ConfigureTorchUI (Utilities.Instance.SwitchTorchTo (false));
	}

	#region UI events
	private bool HasDismissTime() {
		return _time > 0;
	}

	
	/// <summary>
	/// data is read without a null check, so it must be assigned before the view appears. The label
	/// shows the raw seconds here; FixedUpdate later shows rounded-up values.
	/// </summary>
	public override void ViewWillAppear() {
		base.ViewWillAppear ();

		_time = data.DismissAfterSeconds;
		if (dismissText != null && HasDismissTime ()) {
			dismissText.text = string.Format(dismissTextFormat, _time.ToString());
		}

		if (data.ShouldShowSlideAnimation) {
			// Reuses an existing SlideAnimator or adds one; ViewDidAppear looks it up again to
			// start the download and the animation.
			SlideAnimator animator = GetComponent <SlideAnimator> ();
			if (animator == null) {
				animator = gameObject.AddComponent <SlideAnimator> ();
			}

			animator.AssignImageAndSetInitialValues (bikeImage);
		}
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();

		// Resetting the camera flag lets the countdown resume when the user returns to this view
		// after a capture.
		_isCameraButtonTapped = false;
		_count = true;

		if (data.ShouldShowSlideAnimation) {
			SlideAnimator animator = GetComponent <SlideAnimator> ();
			if (animator == null) {
				animator = gameObject.AddComponent <SlideAnimator> ();
			}

			animator.DownloadAndStartAnimation (data.SlideAnimationUrl);
		}

		Utilities.Instance.SetCameraReflection (VuforiaRenderer.VideoBackgroundReflection.DEFAULT);
	}

	public void FlashButtonTapped() {
		bool isOn = Utilities.Instance.ToggleTorch ();
		ConfigureTorchUI (isOn);
	}

	public void TurnCameraButtonTapped() {
		Utilities.Instance.TurnCamera(VuforiaRenderer.VideoBackgroundReflection.DEFAULT);
	}

	public void SearchPopAtBackground() {
		
	}

	/// <summary>
	/// The controls are hidden so they stay out of the screenshot;
	/// ScreenshotManager_OnScreenshotTaken shows them again.
	/// </summary>
	public void CameraButtonTapped() {
		_isCameraButtonTapped = true;
		ToggleUIActive (false);
		
		ScreenshotManager.SaveScreenshot ("selfie-screenshot", "../../../../DCIM/TalmeRen");

		Utilities.Instance.PlayShutterSound();

		// Logs the backdrop URL of the selected frame, or an empty string when the index lies
		// beyond the array.
		if (data != null) {
			string backdropUrl = string.Empty;
			if (data.BackdropUrlArray != null && selectedFrameIndex < data.BackdropUrlArray.Count) {
				backdropUrl = (string)(data.BackdropUrlArray[selectedFrameIndex]);
			}
			LogManager.Instance.TakeSelfie(data.ImageId, backdropUrl);
		}
	}

	private void ScreenshotManager_OnScreenshotTaken(Texture2D obj)
	{
		Debug.Log ("Screenshot taken, re-show the UI here");
		ToggleUIActive (true);

		DoActionOnScreenshotTaken(obj);
	}

	/// <summary>
	/// With share instructions on, the texture goes straight to a pushed share view, whose Facebook
	/// result comes back through HandleSharePhotoResult. Otherwise it is kept for the gallery flow
	/// in SaveImageSuccessPopup_OnGalleryButtonTappedEvent.
	/// </summary>
	private void DoActionOnScreenshotTaken(Texture2D screenshot) {
		if (data.ShowShareInstruction) {
			navigationController.PushGameObject("Prefabs/ShareViewControllerV2", true, null, (gameObject) => {
				
				ShareViewControllerV2 shareViewController = gameObject.GetComponent<ShareViewControllerV2>();
				if (shareViewController != null) {
					shareViewController.popNode = popNode;
					
					SelfieData selfieData = new SelfieData();
					selfieData.SelfieTexture = screenshot;
					selfieData.Hashtag = data.Hashtag;
					selfieData.ShareInstructionUrl = data.ShareInstructionUrl;
					
					shareViewController.Selfie = selfieData;
					shareViewController.fbShareDelegate = HandleSharePhotoResult;
				}

			});
		} else {
			savedScreenshot = screenshot;
		}
	}

	/// <summary>
	/// Fills a SelfieData for the ShareViewController on the given object; if the object has no
	/// such component, nothing is set. galleryPopId may be null when no matching pop was found.
	/// </summary>
	private void InitShareViewController (GameObject go, Texture2D obj, ShareViewController.SHARE_VIEW_CONTROLLER_MODE shareMode, string galleryPopId = null, FacebookManager.PostFormat format = FacebookManager.PostFormat.NoPost) {

		ShareViewController shareViewController = go.GetComponent<ShareViewController>();
		if (shareViewController != null) {
			
			SelfieData selfieData = new SelfieData();
			selfieData.ShareMode = shareMode;
			selfieData.SelfieTexture = obj;
			selfieData.FacebookPostFormat = format;
			selfieData.ChineseCaption = data.ChineseCaption;
			selfieData.EnglishCaption = data.EnglishCaption;
			selfieData.SimplifiedChineseCaption = data.SimplifiedChineseCaption;
			selfieData.SkipRelatedPopsList = data.SkipRelatedPopsList;
			selfieData.GalleryPopId = galleryPopId;

			shareViewController.Selfie = selfieData;
		}
	}

	/// <summary>
	/// DENIED and TIMEOUT are failure codes and are shown after the localized error prefix; any
	/// other string is taken as the saved file path. With share instructions on, the share view was
	/// already pushed on capture, so no popup follows.
	/// </summary>
	private void ScreenshotManager_OnScreenshotSaved(string obj)
	{
		if (obj == "DENIED" || obj == "TIMEOUT") {
			Popup.Alloc ().Init (LanguageManager.Instance.Get ("SaveImageError") + obj, LanguageManager.Instance.Get ("Close"), null, null, null, true);
		} else if (!data.ShowShareInstruction) {
	            Debug.Log("AR screenshot saved at: " + obj);
				savedPath = obj;
				// The Facebook button is offered only when the post format is not NoPost; the
				// gallery button follows AddToGallery.
				showingPopup = SaveImageSuccessPopup.Show("Canvas", "Saved", "FindInGallery", data.FacebookPostFormat != FacebookManager.PostFormat.NoPost, data.AddToGallery);
		}
	}

	/// <summary>
	/// The backdrop and the navigation bar's parent stay active so they remain in the captured
	/// image; every other direct child is toggled.
	/// </summary>
	private void ToggleUIActive(bool isActive) {
		foreach (Transform child in transform) {
			if (child.gameObject != backdropImage.gameObject && child.gameObject != navigationBarImage.transform.parent.gameObject) {
				child.gameObject.SetActive (isActive);
			}	
		}
	}

	public void OnFinishTakePhoto(Texture2D screenshot)
	{
		DoActionOnScreenshotTaken (screenshot);
	}

	public void DismissButtonTapped() {
		GoBack();
	}
	#endregion

	#region Photo Taking
	/// <summary>
	/// The sprite shows the action the button performs next: while the torch is on, the turn-off
	/// sprite.
	/// </summary>
	private void ConfigureTorchUI (bool isOn) {
		if (isOn) {
			if (flashButtonImageComponent != null && toTurnOffFlashSprite != null) {
				flashButtonImageComponent.sprite = toTurnOffFlashSprite;
			}
		} else {
			if (flashButtonImageComponent != null && toTurnOnFlashSprite != null) {
				flashButtonImageComponent.sprite = toTurnOnFlashSprite;
			}
		}
	}
	#endregion

	#region Auto Orientation

	/// <summary>
	/// Forces landscape again every 0.1 s until the width is at least the height, then allows
	/// auto-rotation between the landscape sides and flags UI creation. If the object is inactive
	/// it exits at once and no UI is created.
	/// </summary>
	private IEnumerator ChangeOrientationCoroutine () {

		if (!base.gameObject.activeSelf || !base.gameObject.activeInHierarchy) {
			yield break;
		}
		while (Screen.width < Screen.height) {
			ChangeToLandscape ();
			yield return new WaitForSeconds (0.1f);
		}

		ChangeToAutoRotate ();
		shouldCreateUI = true;
	}

	/// <summary>
	/// Anchors the dismiss spinner at the bottom-right corner, 20 units in and 40 up. Its
	/// LocalizedText is removed so it cannot overwrite the countdown text. Without a dismiss time
	/// the label is a fixed Dismiss text instead.
	/// </summary>
	private  void CreateSelfieUI()
	{
		if (spinnerPrefab != null) {
			GameObject spinner = Instantiate (spinnerPrefab) as GameObject;
			spinner.transform.SetParent (this.transform);
			spinner.transform.localScale = new Vector3 (1f, 1f, 1f);
			RectTransform rect = (RectTransform)spinner.transform;
			rect.anchorMin = new Vector2 (1f, 0);
			rect.anchorMax = new Vector2 (1f, 0);
			rect.pivot = new Vector2 (1f, 0);
			rect.anchoredPosition = new Vector2 (-20f, 40f);

			dismissText = spinner.GetComponentInChildren<Text> ();
			LocalizedText lt = dismissText.GetComponent<LocalizedText> ();
			Destroy (lt);

			ScanModeDownloadIndicator indicator = spinner.GetComponent<ScanModeDownloadIndicator> ();
			if (!HasDismissTime()) {
				indicator.Show (true, false);
				dismissText.text = LanguageManager.Instance.Get ("Dismiss");
			} else {
				indicator.Show (true, true);
			}

			Button button = spinner.GetComponent <Button> ();
			button.interactable = true;
			button.onClick.AddListener (() => {
				DismissButtonTapped ();
			});
		}
	}

	/// <summary>
	/// Shows the thumbnail column only when there are two or more thumbnails; with one or none it
	/// hides the parent and leaves selectedFrameIndex unchanged. Otherwise it picks a random
	/// starting frame, destroys the old elements and builds one element per URL.
	/// </summary>
	public void ConfigureSelfieFrameThumbnailLayoutGroup()
	{
		if (data == null) {
			return;
		}
		if (data.BackdropUrlThumbnailArray == null || data.BackdropUrlThumbnailArray.Count <= 1) {
			verticalLayoutGroupGameObject.transform.parent.gameObject.SetActive (false);
			return;
		}

		GameObject verticalLayoutGroup = null;

		verticalLayoutGroup = verticalLayoutGroupGameObject;
		verticalLayoutGroup.transform.parent.gameObject.SetActive (true);

		int layoutElementCount = data.BackdropUrlThumbnailArray.Count;

		// get selected from random
		selectedFrameIndex = UnityEngine.Random.Range (0, layoutElementCount);

		// destroy existing elements
		foreach (Transform child in verticalLayoutGroup.transform) {
			Destroy (child.gameObject);
		}

		layoutElementArray = new SelfieFrameThumbnailLayoutElement[layoutElementCount];

		for (int i = 0; i < layoutElementCount; i++) {
			GameObject newLayoutElement = Instantiate (layoutElementPrefab) as GameObject;
			newLayoutElement.transform.SetParent (verticalLayoutGroup.transform);
			newLayoutElement.transform.localScale = new Vector3 (1f, 1f, 1f);

			SelfieFrameThumbnailLayoutElement selfieFrameThumbnailLayoutElement = newLayoutElement.GetComponent <SelfieFrameThumbnailLayoutElement> ();
			if (selfieFrameThumbnailLayoutElement != null) {
				selfieFrameThumbnailLayoutElement.onButtonTappedDelegate += OnSelfieFrameThumbnailLayoutElementButtonTapped;
				// If the cast fails, the exception is ignored and the element stays in the list
				// without a URL.
				try {
                    selfieFrameThumbnailLayoutElement.Url = (string)data.BackdropUrlThumbnailArray[i];
				} catch (Exception) {

				}
				// Index 1 marks the selected frame and index 0 the others, so
				// selectionIndicationSpriteArray needs at least two sprites.
				selfieFrameThumbnailLayoutElement.SetSelectionIndicationSprite (selectionIndicationSpriteArray [(i == selectedFrameIndex ? 1 : 0)]);
				selfieFrameThumbnailLayoutElement.Index = i;
			}
			layoutElementArray [i] = selfieFrameThumbnailLayoutElement;

			// adjust the height of last node to highliht content height.
			if (i == (layoutElementCount - 1)) {
				if (verticalLayoutGroup.GetComponent<VerticalLayoutGroup> () != null ) {
					LayoutElement elementLayoutElement = newLayoutElement.GetComponent<LayoutElement> ();
					VerticalLayoutGroup group = verticalLayoutGroup.GetComponent<VerticalLayoutGroup> ();
					float contentHeight = (float)(group.padding.top) + elementLayoutElement.preferredHeight * (float)(layoutElementCount) + group.spacing * (float)(layoutElementCount - 1) + group.padding.bottom;
					Debug.Log ("Content height: " + (float)contentHeight);

					// This only defines the height, with the scroll function enabled.

					RectTransform rt = verticalLayoutGroup.GetComponent <RectTransform> ();
					rt.sizeDelta = new Vector2 (rt.sizeDelta.x, contentHeight);
				
					float scrollRectHeight = rt.parent.GetComponent<RectTransform>().sizeDelta.y;
					// Content that fits is pinned to the top; otherwise it scrolls toward the
					// selected element, clamped so the last screenful fills the view. Example:
					// content 556, view 300 and offset 400 leave 156 < 300, so the offset becomes
					// 256.
					if (contentHeight < scrollRectHeight) {
						rt.anchoredPosition = new Vector2(0, 0);
					} else {
						float selectedElementOffsetHeight = elementLayoutElement.preferredHeight * (float)selectedFrameIndex + group.spacing * Mathf.Min(0 , (int)(selectedFrameIndex - 1));
						float scrollOffsetHeight = selectedElementOffsetHeight;
						if (contentHeight - selectedElementOffsetHeight < scrollRectHeight) {
							
							scrollOffsetHeight = contentHeight - scrollRectHeight;
						}
						rt.anchoredPosition = new Vector2(0, scrollOffsetHeight);
					}
				}
			}
		}
	}

	public void OnSelfieFrameThumbnailLayoutElementButtonTapped (SelfieFrameThumbnailLayoutElement e) {
		if (e != null) {
			ChangeSelfieFrame(e.Index);
		}
	}

	public Sprite[] selectionIndicationSpriteArray;

	private int selectedFrameIndex;

	SelfieFrameThumbnailLayoutElement[] layoutElementArray;

	/// <summary>
	/// Moves the highlight from the old thumbnail to the new one and reloads the backdrop; tapping
	/// the frame that is already selected does nothing. It needs layoutElementArray to have been
	/// built first.
	/// </summary>
	private void ChangeSelfieFrame(int index) {

		if (index == selectedFrameIndex) {
			return;
		}

		layoutElementArray[selectedFrameIndex].SetSelectionIndicationSprite(selectionIndicationSpriteArray[0]);
		selectedFrameIndex = index;

		layoutElementArray [index].SetSelectionIndicationSprite (selectionIndicationSpriteArray [1]);

		LoadBackdropImages ();
	}

	/// <summary>
	/// Uses the selected entry of BackdropUrlArray when the array has items and falls back to
	/// BackdropUrl when it is empty; a null array or an out-of-range index loads nothing. The old
	/// sprite is destroyed and the image hidden until the new one arrives.
	/// </summary>
	private void LoadBackdropImages()
	{
		if (data == null || data.BackdropUrlArray == null) {
			return;
		}
		string url = null;
		if (data.BackdropUrlArray.Count > 0) {
			if (selectedFrameIndex >= data.BackdropUrlArray.Count) {
				return;
			}

			if (backdropImage.sprite != null) {
				Destroy (backdropImage.sprite);
				backdropImage.sprite = null;
				backdropImage.enabled = false;
			}
			url = (string)(data.BackdropUrlArray [selectedFrameIndex]);
		} else {
			url = data.BackdropUrl;
		}

		if (!string.IsNullOrEmpty(url)) {
			Spinner.Instance.Show();
			_isLoadingBackdrop = true;
			
			// The spinner is hidden and the flag cleared whether or not a sprite arrived; a sprite
			// is applied only while the view is active, and the backdrop must carry a CanvasGroup.
			StartCoroutine(Utilities.FetchNetworkImage(url, delegate(Sprite theSprite) {
				if (theSprite != null && base.gameObject.activeSelf && base.gameObject.activeInHierarchy) {
					backdropImage.enabled = true;
					backdropImage.sprite = theSprite;
					CanvasGroup canvasGroup = backdropImage.GetComponent <CanvasGroup >();
					canvasGroup.alpha = 1;
				}
				_isLoadingBackdrop = false;
				Spinner.Instance.Hide();
			}, "/images/selfie_backdrop_images/"));
		}
	}
	#endregion

	private void ChangeOrientationIfNecessary () {
		ChangeToLandscape ();
		ChangeToAutoRotate ();
	}

	/// <summary>
	/// Locks to LandscapeRight when the device reports that orientation and to LandscapeLeft in
	/// every other case.
	/// </summary>
	private void ChangeToLandscape() {

		DeviceOrientation currentOrientation = DeviceChange.Instance.GetCurrentOrientation ();
		if (currentOrientation == DeviceOrientation.LandscapeRight) {
			Screen.orientation = ScreenOrientation.LandscapeRight;
		} else {
			Screen.orientation = ScreenOrientation.LandscapeLeft;
		}
	}
	
	/// <summary>
	/// Reconfigures only when auto-rotation is not already set; rotation is limited to the two
	/// landscape sides.
	/// </summary>
	private void ChangeToAutoRotate() {

		if (Screen.orientation != ScreenOrientation.AutoRotation) {
			Screen.autorotateToPortrait = false;
			Screen.autorotateToLandscapeLeft = true;
			Screen.autorotateToLandscapeRight = true;
			Screen.autorotateToPortraitUpsideDown = false;
			Screen.orientation = ScreenOrientation.AutoRotation;
		}
	}

	#region FB SDK
	/// <summary>
	/// Cancelled shares are ignored. A success shows the shared popup without extra buttons. An
	/// error shows its text, except when Utilities reports the Facebook app is missing, which gets
	/// an install prompt instead.
	/// </summary>
	public void HandleSharePhotoResult (IShareResult result) {
		if (result.Cancelled) {
		} else if (result.Error == null) {
			SaveImageSuccessPopup.Show("Canvas", "Shared", "SharedCaption", false, false);
		} else if (!Utilities.Instance.IsFbAppNotInstalled(result)){
			Debug.Log ("raw result: " + result.RawResult);
			Popup.Alloc().Init(LanguageManager.Instance.Get("ShareError") + result.Error, LanguageManager.Instance.Get("Close"), null, null, null, true);
		} else {
			Popup.Alloc ().Init (LanguageManager.Instance.Get ("InstallFbApp"), LanguageManager.Instance.Get ("Close"), null, null, null, true);
		}
	}
	#endregion

	/// <summary>
	/// savedPath is only set after a successful save without share instructions, so before that the
	/// button does nothing.
	/// </summary>
	private void SaveImageSuccessPopup_OnFacebookButtonTappedEvent () {
		Debug.Log ("SelfieViewController - FB Button Tapped Event");
		if (!string.IsNullOrEmpty(savedPath))
		{
			StartCoroutine (FacebookManager.Instance.SharePhoto (savedPath, data.Hashtag, HandleSharePhotoResult));
		}
	}

	private void SaveImageSuccessPopup_OnGalleryButtonTappedEvent() {
		Debug.Log("SelfieViewController - Gallery Button Tapped Event");

		// Takes the first pop whose pop_type equals the fixed identifier as the gallery pop; if
		// none matches, galleryPopId stays null and the panel still opens with the kept
		// screenshot.
		if (data.AddToGallery) {
			Spinner.Instance.Show();
			Global.SearchPopWithImageId(data.ImageId,
									    delegate(JSONArray pops) {
											string galleryPopId = null;
											foreach (JSONNode pop in pops) {
												string popType = pop.GetValueAsString("pop_type");
												if (string.Equals(popType, "f37a38eb-e6bf-4cf1-a70b-7e70a83a2fa0")) {
													galleryPopId = pop.GetValueAsString("pop_id");
													break;
												}
											}

											navigationController.PushGameObject("Prefabs/SharePanel", true, null, (gameObject) => {
												InitShareViewController (gameObject, savedScreenshot, ShareViewController.SHARE_VIEW_CONTROLLER_MODE.CREATE_GALLERY_POP_ACTION, galleryPopId);
 											});
											// The search results are stored globally and the
											// camera is reset before the spinner is hidden.
											Main.Instance.galleryPops = pops;
											Main.Instance.ResetCamera();

											Spinner.Instance.Hide();
										});
		}
	}
}

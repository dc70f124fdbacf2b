/*
 * Handles the screen where a user turns a captured image into a pop. On appearing it uploads the
 * captured PNG once as base64 JSON, keeps the response in imageJsonData and shows the response's
 * extracted_features count as a 0 to 5 star rating. The pop-type buttons push other view
 * controllers and hand them that same image data. In the say-something and lucky-draw variant,
 * submitting checks the recorded audio and then either adds an action to the current pop (message
 * board mode) or passes a pop_action array to CreatePopManager, whose result events re-enable the
 * delete button. The SetPopImage overloads fade in a sharp image and a blurred backdrop; the URL
 * form caches both on disk.
 */
using UnityEngine;
using UnityEngine.UI;
using LitJson;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using BestHTTP;
using SimpleJSON;

public class CreatePanel : ViewController {
	/// <summary>
	/// Invoked in SubmitButtonTapped only after a message-board action is created; it is skipped
	/// when no handler is attached.
	/// </summary>
	public delegate void OnCreateDelegate();
	public OnCreateDelegate onCreate;
	
	public Text navigationBarText;
	/// <summary>
	/// Set by the controller that pushes this panel; lucky_draw changes the title in
	/// ViewWillAppear, and the value is passed to CreatePop on submit.
	/// </summary>
	public Main.POP_TYPE popType;
	/// <summary>
	/// Parsed response of the image upload. It is handed to every controller pushed from here, so
	/// they reuse the uploaded image rather than sending it again.
	/// </summary>
	private JsonData _imageJsonData;
	/// <summary>
	/// Kept as a field so the next SetPopImageFromUrl call can dispose of a load still held from
	/// the previous one.
	/// </summary>
	private WWW www; // loads the image
	
	private Sprite starOffSprite;
	private Sprite starOnSprite;
	
	public GameObject mCreatePanel;
	public GameObject mSelectPopTypeSubPanel;
	public GameObject mSelectActionsSubPanel;
	
	/// <summary>
	/// When true, ViewDidLoad hides the tags and share buttons, and submit adds an action to an
	/// existing pop instead of creating a new one.
	/// </summary>
	public bool isMessageBoardMode = false;
	
	public RawImage aspectImage;
	public RawImage blurredImage;
	
	/// <summary>
	/// Rating slots; slot i shows the on sprite when i is below the rating.
	/// </summary>
	public GameObject[] stars;
	
	public Button deleteButton;
	
	public JsonData imageJsonData
	{
		get { return _imageJsonData; }
		set { _imageJsonData = value; }
	}
	
	/// <summary>
	/// ViewDidAppear uploads the image only when these bytes are non-null.
	/// </summary>
	private byte[] _capturedImagePngData;
	/// <summary>
	/// Held so BackButtonTapped can abort an upload that is still running.
	/// </summary>
	private HTTPRequest _currentRequest = null;
	
	/// <summary>
	/// SubmitButtonTapped refuses to continue until this is true.
	/// </summary>
	public bool didRecordAudio = false;
	
	public byte[] capturedImagePngData
	{
		get{ return _capturedImagePngData;}
		set{ _capturedImagePngData = value;}
	}
	
	/// <summary>
	/// ConfigurePanels shows the sub panel that matches the current state and hides the other.
	/// </summary>
	public enum STATE
	{
		select_pop,
		select_action
	}
	
	public STATE mState = STATE.select_pop;
	
	/// <summary>
	/// Fade time in seconds for every CrossFadeAlpha call here; the two blur values are passed
	/// straight to SPBlurEffect.Blur.
	/// </summary>
	private static float ANIMATION_DURATION = 0.2f;
	private static int BLUR_SPREAD = 4;
	private static int BLUR_ITERATIONS = 2;
	
	private GameObject _richImageFillInContentViewController = null;
	/// <summary>
	/// Instantiates the prefab on first access and calls Init once on the new instance; later reads
	/// return the cached object.
	/// </summary>
	private GameObject richImageFillInContentViewController
	{
		get
		{
			if (_richImageFillInContentViewController == null)
			{
				UnityEngine.Object prefab = Resources.Load("Prefabs/CreateRichImagePanel");
				_richImageFillInContentViewController = (GameObject) Instantiate(prefab);
				RichImageFillInContentViewController richImageFillInContentViewController = _richImageFillInContentViewController.GetComponent<RichImageFillInContentViewController>();
				if (richImageFillInContentViewController != null)
				{
					richImageFillInContentViewController.Init();
				}
			}
			return _richImageFillInContentViewController;
		}
		
		set { _richImageFillInContentViewController = value; }
	}
	
	private GameObject _sharePanel = null;
	public RecordButton recordButton;
	public Button submitButton;
	public TimerLayout timer;
	/// <summary>
	/// Instantiated from the prefab on first read and cached after that.
	/// </summary>
	private GameObject sharePanel
	{
		get
		{
			if (_sharePanel == null)
			{
				UnityEngine.Object prefab = Resources.Load("Prefabs/SharePanel");
				_sharePanel = (GameObject) Instantiate(prefab);
			}
			return _sharePanel;
		}
		
		set { _sharePanel = value; }
	}

	/// <summary>
	/// Loads the star sprites before any rating can be drawn.
	/// </summary>
	void Awake()
	{
		starOnSprite = Resources.Load<Sprite>("Graphics/cny/@3x/star-on");
		starOffSprite = Resources.Load<Sprite>("Graphics/cny/@3x/star-off");
	}
	
	/// <summary>
	/// Subscribes here and unsubscribes in OnDisable, so disabling and re-enabling the object does
	/// not stack duplicate handlers.
	/// </summary>
	void OnEnable()
	{
		CreatePopManager createPopManager = GetComponent<CreatePopManager>();
		if (createPopManager != null)
		{
			createPopManager.onCreatePopSucceeded += OnCreatePopSucceeded;
			createPopManager.onCreatePopFailed += OnCreatePopFailed;
		} 
	}
	
	void OnDisable()
	{
		CreatePopManager createPopManager = GetComponent<CreatePopManager>();
		if (createPopManager != null)
		{
			createPopManager.onCreatePopSucceeded -= OnCreatePopSucceeded;
			createPopManager.onCreatePopFailed -= OnCreatePopFailed;
		} 
	}
	
	void Start()
	{
		ConfigurePanels();	
	}
	
	/// <summary>
	/// Set to false after a successful upload. Later appearances, such as returning from a pushed
	/// panel, then skip the upload and redraw the stars from imageJsonData.
	/// </summary>
	private bool _shouldAddImage = true;

	/// <summary>
	/// Runs on each load. It resets the tag count to 0 and restores the default share text, and in
	/// message board mode it also hides the tag and share buttons.
	/// </summary>
	public override void ViewDidLoad()
	{
		base.ViewDidLoad();
		CreatePopManager manager = GetComponent<CreatePopManager>();
		if(this.isMessageBoardMode)
		{
			if(manager!=null)
			{
				manager.tagsButtonGameObject.SetActive(false);
				manager.shareButtonGameObject.SetActive(false);
			}
		}
		if(manager!=null)
		{
			//Reset the number of tags to 0
			manager.SetNumberOfTags(0);
			manager.SetDefaultShareButtonText();
		}
	}
	
	/// <summary>
	/// Blocks input on the pop-type panel through its CanvasGroup while the upload is running.
	/// </summary>
	private void SetScrollRectInteractable(bool able) {
		if (mSelectPopTypeSubPanel != null)
		{
			CanvasGroup cg = mSelectPopTypeSubPanel.GetComponent<CanvasGroup>();
			
			if (cg != null)
			{
				cg.interactable = able;
			}
		}
	}
	
	/// <summary>
	/// Turns the delete Button component off while a pop is being created and back on when the
	/// result arrives.
	/// </summary>
	private void SetDeleteButtonInteractable(bool able) {
		if (deleteButton != null)
		{
			deleteButton.enabled = able;
		}
	}
	
	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		
		if (capturedImagePngData != null && _shouldAddImage)
		{	
			// The PNG is sent as one string: MIME-style headers, a blank line, then the base64
			// body, all placed inside the JSON field file_url.
			Hashtable file_url = new Hashtable();
			file_url.Add("file_url", "Content-Type:image/png\r\nContent-Disposition:attachment;filename=image.png\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(capturedImagePngData));
			
			Hashtable image_body = new Hashtable();
			image_body.Add("file", file_url);
			image_body.Add("searchable", true);
			image_body.Add("create_thumbnail", true);
			
			SetScrollRectInteractable(false);
			Spinner.ShowStatic(true);
			
			// The upload starts only after the connectivity check. When offline, the spinner is
			// hidden, an offline popup is shown and the panel pops.
			StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) =>
			{
				if(isConnected)
				{
					_currentRequest = RestStore.Instance.SendJSONRequest(
						"https://images-api.example/app/1.0/images",
						HTTPMethods.Post,
						null,
						System.Text.Encoding.Default.GetBytes(JsonMapper.ToJson(image_body)),
						(HTTPRequest request, HTTPResponse response) =>
						{
							Spinner.Instance.Hide();
							SetScrollRectInteractable(true);
							
							Main main = FindObjectOfType<Main>();
							// When HandleRequestError returns false, the panel pops back instead
							// of staying without image data.
							if (main.HandleRequestError(request, response, true) == false)
							{
								navigationController.PopGameObject(true);
								return;
							}
							
							string responseString = response.DataAsText;
							// The response is parsed twice: LitJson data is stored for forwarding,
							// and a SimpleJSON node is used to read the feature count.
							imageJsonData = JsonMapper.ToObject(responseString);
							JSONNode responseJSONNode = JSONNode.Parse(responseString);
							
							JSONNode extractedFeatures = responseJSONNode["extracted_features"];
							if (extractedFeatures!= null)
							{
								// For example, 1200 extracted features gives 3 stars.
								SetNumberOfFeatures(extractedFeatures.AsInt);
							}
			
							_shouldAddImage = false;
						},
						0,
						true
					);	
				}
				else
				{
					Spinner.Instance.Hide();
					Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
					navigationController.PopGameObject(true);
				}
			}));
		}
		else if (imageJsonData != null)
		{
			// No upload on this path; uses image data from an earlier upload or from the
			// controller that pushed this panel.
			JsonData extractedFeatures = this.imageJsonData["extracted_features"];
			if (extractedFeatures != null)
			{
				SetNumberOfFeatures(int.Parse(extractedFeatures.ToString()));
			}
		}
		
		LogManager.Instance.PageEnter(LogReference.Event.PageSaySomething);
	}

	/// <summary>
	/// Cancels pending creation, aborts any upload, hides the spinner and stops audio before
	/// popping. CloseButtonTapped and the Escape key also end up here.
	/// </summary>
	public void BackButtonTapped()
	{
		CreatePopManager manager = GetComponent<CreatePopManager>();
		if(manager!=null)
			manager.Cancel();
		
		if(_currentRequest != null)
		{
			_currentRequest.Abort();
			_currentRequest = null;
		}
		
		Spinner.HideStatic();
		if(recordButton!=null){
			recordButton.StopAudio();
		}
		navigationController.PopGameObject(true);
	}
	
	/// <summary>
	/// Turns off the AR camera's AudioListener while this panel is shown (ViewWillAppear) and turns
	/// it back on in ViewWillDisappear; nothing happens if there is no ARCamera object.
	/// </summary>
	private void SetARCameraAudioListenerEnabled(bool isEnabled) {
		GameObject ARCameraGO = GameObject.Find("ARCamera");
		
		if (ARCameraGO != null)
		{
			AudioListener audioListener = ARCameraGO.GetComponent<AudioListener>();
			if (audioListener != null)
			{
				audioListener.enabled = isEnabled;
			}
		}
	}
	
	public override void ViewWillAppear()
	{
		base.ViewWillAppear();
		SetARCameraAudioListenerEnabled(false);
		
		if (navigationBarText != null)
		{
			LocalizedText newTitleTextLocalized = navigationBarText.GetComponent<LocalizedText>();
			if (popType == Main.POP_TYPE.lucky_draw)
			{
				newTitleTextLocalized.SetLocalizedID("LuckyDraw");
			}
			else
			{
				newTitleTextLocalized.SetLocalizedID("SaySomething");
			}
		}
	}
	
	/// <summary>
	/// Bands of 500: 0 to 500 gives 1 star, 501 to 1000 gives 2, and so on up to 2001 to 2500 for
	/// 5. Negative values or values above 2500 give 0, so 2600 shows no stars.
	/// </summary>
	public void SetNumberOfFeatures(int theNumberOfFeatures)
	{
		if (theNumberOfFeatures >= 0 && theNumberOfFeatures <= 500)
		{
			SetNumberOfStars(1);
		}
		else if (theNumberOfFeatures >= 501 && theNumberOfFeatures <= 1000)
		{
			SetNumberOfStars(2);
		}
		else if (theNumberOfFeatures >= 1001 && theNumberOfFeatures <= 1500)
		{
			SetNumberOfStars(3);
		}
		else if (theNumberOfFeatures >= 1501 && theNumberOfFeatures <= 2000)
		{	
			SetNumberOfStars(4);
		}
		else if (theNumberOfFeatures >= 2001 && theNumberOfFeatures <= 2500)
		{
			SetNumberOfStars(5);
		}
		else
		{
			SetNumberOfStars(0);
		}
	}
	
	/// <summary>
	/// Lights the first number slots and dims the rest. Slots without an Image are skipped, and a
	/// number of stars.Length or more lights them all.
	/// </summary>
	private void SetNumberOfStars(int number)
	{
		for (int i = 0; i < stars.Length; i++)
		{
			GameObject star = stars[i];
			
			Image starImage = star.GetComponent<Image>();
			if (starImage == null)
			{
				continue;
			}
			
			if (i < number)
			{
				starImage.sprite = starOnSprite;
			}
			else
			{
				starImage.sprite = starOffSprite;
			}
		}
	}
	
	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		SetARCameraAudioListenerEnabled(true);
		LogManager.Instance.PageExit(LogReference.Event.PageSaySomething);
		Spinner.Instance.Hide();
	}
	
	/// <summary>
	/// Pushes a new CreatePanel from the same prefab, set to lucky_draw and sharing this panel's
	/// image data.
	/// </summary>
	public void LuckyDrawButtonTapped()
	{
		ConfigurePanels();
		
		navigationController.PushGameObject(
			"Prefabs/CreateSaySomethingViewController",
			true,
			null,
			(GameObject gameObject) =>
			{
				CreatePanel createPanel = gameObject.GetComponent<CreatePanel>();
				createPanel.popType = Main.POP_TYPE.lucky_draw;
				createPanel.imageJsonData = this.imageJsonData;
			}
		);
	}
	
	public void SaySomethingButtonTapped()
	{
		ConfigurePanels();
		
		navigationController.PushGameObject(
			"Prefabs/CreateSaySomethingViewController",
			true,
			null,
			(GameObject gameObject) =>
			{
				CreatePanel createPanel = gameObject.GetComponent<CreatePanel>();
				createPanel.popType = Main.POP_TYPE.message_board;
				createPanel.imageJsonData = this.imageJsonData;
			}
		);
		
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonSelectPopTypeSaySomething);
	}
	
	/// <summary>
	/// Pushes the details panel with input limited to fewer tabs and the uploaded image data; the
	/// PNG bytes are not passed.
	/// </summary>
	public void ExtendedMultiMediaButtonTapped()
	{
		navigationController.PushGameObject(
			"Prefabs/EnterPopDetailsPanel",
			true,
			null,
			(GameObject gameObject) =>
			{
				EnterPopDetailsViewController createPanel = gameObject.GetComponent<EnterPopDetailsViewController>();
				createPanel.imageJsonData = this.imageJsonData;
				createPanel.isAllowInputInAllTabs = false;
			}
		);
		
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonSelectPopTypeMultimedia);
	}
	
	/// <summary>
	/// Also forwards the raw PNG bytes, which the other pushes do not do.
	/// </summary>
	public void BusinessCardButtonTapped()
	{
		navigationController.PushGameObject(
			"Prefabs/EnterPopDetailsPanel",
			true,
			null,
			(GameObject gameObject) =>
			{
				EnterPopDetailsViewController createPanel = gameObject.GetComponent<EnterPopDetailsViewController>();
				createPanel.imageJsonData = this.imageJsonData;
				createPanel.popType = Main.POP_TYPE.business_card;
				createPanel.capturedImagePngData = this.capturedImagePngData;
			}
		);
		
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonSelectPopTypeSnapAndContact);
	}
	
	public void GamingButtonTapped()
	{
	}
	
	public void ShoppingButtonTapped()
	{
	}
	
	public void StoryTellingButtonTapped()
	{
	}
	
	public void SnapAndShopButtonTapped()
	{
		navigationController.PushGameObject(
			"Prefabs/CreateSnapAndShopViewController",
			true,
			null,
			(GameObject gameObject) =>
			{
				CreateSnapAndShopViewController createPanel = gameObject.GetComponent<CreateSnapAndShopViewController>();
				createPanel.imageJsonData = this.imageJsonData;
			}
		);
		
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonSelectPopTypeSnapAndShop);
	}
	
	public void CloseButtonTapped()
	{
		BackButtonTapped();
	}
	
	/// <summary>
	/// Changing state always reapplies panel visibility through ConfigurePanels.
	/// </summary>
	public void SetState(STATE state)
	{
		mState = state;
		ConfigurePanels();		
	}
	
	/// <summary>
	/// Audio checks in order: a length above 0 but under 1 is too short (0.5 fails), and a length
	/// above 30 is too long (31 fails). A length of 0 passes both checks and is then stopped by
	/// didRecordAudio.
	/// </summary>
	public void SubmitButtonTapped(){
	
		if(timer.AudioClipLength>0 && timer.AudioClipLength<1){
			Popup.Alloc().Init(LanguageManager.Instance.Get("AudioTooShort"),true,null);
			return;
		}
		
		if(timer.AudioClipLength>0 && timer.AudioClipLength>30){
				Popup.Alloc().Init(LanguageManager.Instance.Get("AudioTooLong"),true,null);
			return;
		}
		Main main = Camera.main.GetComponent<Main>();
		if(!didRecordAudio){
			main.ShowPopup(LanguageManager.Instance.Get("PleaseRecordAudio"));
			return;
		}
		
		
		if(isMessageBoardMode)
		{
			// Id of the pop that the new action is attached to, read from PlayerPrefs.
			string io = PlayerPrefs.GetString("current_pop_id");
			if(io!=null)
			{
				main.CreatePopAction(io);
				if(onCreate!=null){
					onCreate();
				}
			}
			else
			{
				Debug.Log("current pop id is null");
			}
			LogManager.Instance.ButtonClick(LogReference.Event.ButtonMessageBoardDetailSubmit);
		}
		else
		{
		
			// Stops playback before the pop request is built.
			if(recordButton!=null){
				recordButton.StopAudio();
			}
		
			

			
			// Builds a one-element array holding {"pop_action": ...} for a new pop of the chosen type.
			JsonData jsonData = new JsonData();
			
			// The single element is {"pop_action": ...}, built by Main from the current
			// message-board input.
			JsonData messageBoardMessagesPopAction = main.CreateMessageBoardMessagesPopAction();
			JsonData messagePopJSON = new JsonData();
			messagePopJSON["pop_action"] = messageBoardMessagesPopAction;
			
			jsonData = new JsonData();
			jsonData.Add(messagePopJSON);
			
			CreatePopManager createPopManager = GetComponent<CreatePopManager>();
			if (createPopManager != null)
			{
				// The delete button stays off until OnCreatePopSucceeded or OnCreatePopFailed
				// fires.
				SetDeleteButtonInteractable(false);
				createPopManager.CreatePop(popType, jsonData, imageJsonData);
			}
			
			LogManager.Instance.ButtonClick(LogReference.Event.ButtonSaySomethingNext);
		}
	}
	
	public void OnCreatePopSucceeded()
	{
		SetDeleteButtonInteractable(true);
	}
	
	public void OnCreatePopFailed()
	{
		SetDeleteButtonInteractable(true);
	}
	
	/// <summary>
	/// Adding an action goes back one screen, while creating a whole pop goes back to the root.
	/// </summary>
	public void DidCreatePopActionSuccessfully()
	{
		navigationController.PopGameObject(true);
	}
	
	public void DidCreatePopSuccessfully()
	{
		navigationController.PopToRootGameObject(true);
	}
	
	private void ConfigurePanels()
	{
		bool selectPopState = (mState == STATE.select_pop);
		bool selectActionState = (mState == STATE.select_action);
		
		if (mSelectPopTypeSubPanel != null)
		{
			mSelectPopTypeSubPanel.SetActive(selectPopState);
		}
		
		if (mSelectActionsSubPanel != null)
		{
			mSelectActionsSubPanel.SetActive(selectActionState);
		}
	}
	
	public void VideoTapped()
	{
	}
	
	public void AudioTapped()
	{
	}
	
	public void LocationTapped()
	{
	}
	
	public void ImageTapped()
	{
	}
	
	public void ContactTapped()
	{
	}
	
	public void DateTapped()
	{
	}
	
	/// <summary>
	/// Both images start fully transparent and fade in together over ANIMATION_DURATION. When there
	/// is no blurred image, the single-texture overload is used instead.
	/// </summary>
	public void SetPopImage(Texture2D texture, Texture2D blurredTexture)
	{
		if (blurredImage == null)
		{
			SetPopImage (texture);
			return;
		}
		
		aspectImage.canvasRenderer.SetAlpha(0.0f);
		Utilities.Instance.SetRawImageTexture(aspectImage, texture);
		aspectImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);

		blurredImage.canvasRenderer.SetAlpha(0.0f);
		blurredImage.texture = blurredTexture;
		blurredImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);
	}
	
	/// <summary>
	/// Reuses an existing SPBlurEffect on this object, or adds one the first time.
	/// </summary>
	private SPBlurEffect GetBlurEffectComponent()
	{
		SPBlurEffect blurEffect = GetComponent<SPBlurEffect>();
		if (blurEffect == null)
		{
			blurEffect = gameObject.AddComponent<SPBlurEffect>();
		}
		return blurEffect;
	}
	

	/// <summary>
	/// The sharp image fades in at once. The backdrop stays transparent until the blur callback
	/// returns the blurred texture.
	/// </summary>
	public void SetPopImage(Texture2D texture)
	{
		aspectImage.canvasRenderer.SetAlpha(0.0f);
		blurredImage.canvasRenderer.SetAlpha(0.0f);
		
		Utilities.Instance.SetRawImageTexture(aspectImage, texture);
		aspectImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);

		SPBlurEffect blurEffect = GetBlurEffectComponent();
		if(blurEffect != null)
		{
			blurEffect.Blur(texture, BLUR_SPREAD, BLUR_ITERATIONS, (Texture2D theTexture) =>
				{
					if (texture != null)
					{
						blurredImage.texture = theTexture;
						blurredImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);
					}
				});
		}
	}
	
	public void SetPopImage(string url)
	{
		StartCoroutine(SetPopImageFromUrl(url));
	}
	
	/// <summary>
	/// Two-level disk cache keyed on the file name: pop_images holds downloads and cropped_images
	/// holds blurred backdrops. The old textures are destroyed first so repeated calls do not leak
	/// them.
	/// </summary>
	public IEnumerator SetPopImageFromUrl(string url)
	{
		if (url == null)
		{
			yield break;
		}
		
		aspectImage.canvasRenderer.SetAlpha(0.0f);
		blurredImage.canvasRenderer.SetAlpha(0.0f);
		
		Texture texture = aspectImage.texture;
		aspectImage.texture = null;
		Destroy(texture);
		
		texture = blurredImage.texture;
		blurredImage.texture = null;
		Destroy(texture);

		texture = null;
		if(www != null)
		{
			www.Dispose();
			www = null;
		}
		
		string filename = null;
		string path = Application.persistentDataPath + "/images/pop_images/";
		string cropped = Application.persistentDataPath + "/images/cropped_images/";
		try
		{
			// For example, a URL ending in /abc.png makes path .../images/pop_images/abc.png. A
			// malformed URL leaves filename null and the paths as bare folders, so the remote URL
			// is used.
			filename = new Uri(url).Segments.Last();
			path += filename;

			cropped +=  filename;
		}
		catch (UriFormatException exception)
		{		
		}
		
		string target = null;
		
		if (System.IO.File.Exists(path))
		{
			target = Uri.UriSchemeFile + Uri.SchemeDelimiter + path;
		}
		else
		{
			target = url;
		}

	target = target.Replace("legacy-images.example", "images-api.example");
		HTTPRequest req = new HTTPRequest(new Uri(target), HTTPMethods.Get);
		req.Send();
		// Waits for the request; any status code below 400 counts as success.
		yield return StartCoroutine(req);
		if(req.State == HTTPRequestStates.Finished &&
		   req.Response != null && req.Response.StatusCode < 400)
		{
			Texture2D texture2D = req.Response.DataAsTexture2D;
			// Writes the download to the cache only when it was not already there.
			if (!File.Exists(path))
			{
				Utilities.SaveTextureToFile(texture2D, "/images/pop_images/", filename);
			}	

			Utilities.Instance.SetRawImageTexture(aspectImage, texture2D);
			aspectImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);
			
			bool displayed = false;
			
			// A blurred backdrop cached by an earlier call is loaded from disk, which avoids
			// blurring again.
			if (File.Exists(cropped)) 
			{
				target = Uri.UriSchemeFile + Uri.SchemeDelimiter + cropped;
				www = new WWW(target);
				
				yield return www;
				
				if (www.isDone && www.error == null) {
					RectTransform theMask = blurredImage.GetComponent<RectTransform>();
	
					texture2D = www.texture;
					blurredImage.texture = texture2D;
					blurredImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);

					displayed = true;
				}
			}
			
			// No cached backdrop: a blurred version is built from the texture, saved to
			// cropped_images so the next call finds it at cropped, and then shown.
			if (!displayed)
			{
				Texture2D tex = Utilities.GetTextureForRawImage(blurredImage, texture2D, true);
			
				SPBlurEffect blurEffect = GetBlurEffectComponent();
				if(blurEffect != null)
				{
					blurEffect.Blur(tex, BLUR_SPREAD, BLUR_ITERATIONS, (Texture2D theTexture) =>
						{
							if (theTexture != null)
							{
								Utilities.SaveTextureToFile(theTexture, "/images/cropped_images/", filename);
								blurredImage.texture = theTexture;
								blurredImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);
							}
						});
				}
				else
				{
					Utilities.SaveTextureToFile(tex, "/images/cropped_images/", filename);
					blurredImage.texture = tex;
					blurredImage.CrossFadeAlpha(1.0f, ANIMATION_DURATION, false);
				}
			}
		}
	}
	
	/// <summary>
	/// Pressing Escape acts like the back button.
	/// </summary>
	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			BackButtonTapped();
		}
	}
	
}

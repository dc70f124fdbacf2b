/*
 * Shows a scrollable list of pops that comes from one of three sources, chosen by _mode: a search
 * that posts the captured screenshot, the related pops passed in through galleryPops, or a query
 * by image id, which may first play a slide animation. ViewDidAppear starts the right request.
 * Each response goes through OnSearchPopRequestFinished and HandleSearchResult into
 * ReceivePopJSON, which rebuilds itemList. HandleUnique may then open a single pop on its own. The
 * table callbacks read itemList directly, _shouldSearchPop keeps each instance from searching
 * again once a result is handled, and _presentingPopIndex lets the view-and-like counts of the pop
 * that was opened be refreshed when the list appears again.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Prinovio;
using BestHTTP;
using LitJson;
using SimpleJSON;
using System.IO;

/// <summary>
/// A list of pops to display. It can be either a list of search result or a list of related pops to a pop.
/// </summary>
public class PopList : ViewController, ITableViewDataSource
{

	/// <summary>
	/// The mode picks both where the data comes from and how rows are laid out: SEARCH uses
	/// PopListCell rows and ends with a captured-image row, while the other two modes use
	/// DiscoverCell rows only.
	/// </summary>
	public enum POP_LIST_MODE
	{
		SEARCH,
		RELATED_POPS,
		SEARCH_WITH_IMAGE_ID
	}

	public string animationUri;

	public Image slideAnimationImage;
	public bool shouldShowSlideAnimation;

	/// <summary>
	/// Appended to the image-id query with the double's default string form, so a value such as 42
	/// is sent as "42".
	/// </summary>
	public double imageIdToSearchPopWith;

	public LocalizedText navigationTitle;
	public Button crossBackButton;
	public Button arrowBackButton;
	/// <summary>
	/// Used only in RELATED_POPS mode: null makes the view query by image id, an empty array shows
	/// an empty table, and anything else is shown as it is without a request.
	/// </summary>
	public JSONArray galleryPops;

	static float ANIMATION_DURATION = 0.2f;
	static int BLUR_SPREAD = 4;
	static int BLUR_ITERATIONS = 2;

	public POP_LIST_MODE _mode = POP_LIST_MODE.SEARCH;
	/// <summary>
	/// Blocks a second tap in OnButtonClicked until the view appears again or the permission popup
	/// is closed.
	/// </summary>
	public bool _clicked = false;

	public Text navigationBarText;
	public TableView tableView;
	private TableViewStates state;

	public PopListCell cellPrefab;
	public DiscoverCell discoverCellPrefab;
	public LoadMoreCell loadMoreCellPrefab;
	public PopListCapturedImageCell capturedImageCellPrefab;
	private bool _didTriggerSlideToReload = false;

	private float RELOAD_Y_OFFSET = -150f;
	/// <summary>
	/// Only used to give each newly instantiated cell a distinct name.
	/// </summary>
	private int numInstancesCreated;

	/// <summary>
	/// -1 means no pop is being presented; OnItemClicked stores the row and
	/// UpdateViewAndLikeOfPresentingPop reads it and resets it.
	/// </summary>
	private int _presentingPopIndex = -1;

	/// <summary>
	/// Stays true until a result has been handled, so coming back from a pop detail does not search
	/// again or rebuild the list.
	/// </summary>
	private bool _shouldSearchPop = true;

	private JsonData _imageJsonData;
	public JsonData imageJsonData {
		get { return _imageJsonData; }
		set { _imageJsonData = value; }
	}

	// set this to scan an image from the received camera input
	private Texture2D _screenshot;
	public Texture2D screenshot {
		get { return _screenshot; }
		set { _screenshot = value; }
	}

	/// <summary>
	/// PNG bytes re-encoded from the saved screenshot; they are sent to the search and handed to
	/// the create panel when the captured-image row's add button is tapped.
	/// </summary>
	private byte[] capturedImagePngData;

	/* Below is from PopListOld */
	public GameObject buttonPrefab;

	public List<Item> itemList;

	//load pop here
	public Transform contentPanel;
	public GameObject mPopListPanel;
	public JSONArray mJson;

	private static PopList mInstance;

	public RawImage blurredImage;
	public RawImage aspectImage;

	// Set this variable to force the Image Search.
	private string _searchResult;
	/// <summary>
	/// In auto-snap mode this JSON text is parsed in place of a network response.
	/// </summary>
	public string searchResult {
		get { return _searchResult; }
		set { _searchResult = value; }
	}

	private bool autoSnap;
	public bool isAutoSnap {
		get { return autoSnap; }
		set { autoSnap = value; }
	}

	/// <summary>
	/// Holds the most recent request so CloseButtonTapped can abort it before the view is
	/// dismissed.
	/// </summary>
	protected HTTPRequest _currentRequest;

	/// <summary>
	/// Looks up the scene object on first use and caches it; Unity's overloaded null check makes a
	/// destroyed cached object trigger a new lookup.
	/// </summary>
	public static PopList Instance {
		get {
			if (mInstance == null) {
				mInstance = FindObjectOfType<PopList> ();
			}
			return mInstance;
		}
	}

	WWW www;
	Texture2D texture;
	string textureUrl;
	Main mMain;

	string popImageUrlString;
	Texture2D _defaultPopTexture;
	/// <summary>
	/// Destroys the previous texture before taking the new one, and clears textureUrl so the
	/// texture is what SetPopImage shows.
	/// </summary>
	public Texture2D popImage {
		set {
			if (texture != null) {
				Destroy (texture);
				texture = null;
			}
			texture = value;
			textureUrl = null;
		}
	}

	/// <summary>
	/// Only drops the texture reference and does not destroy it, unlike the popImage setter.
	/// </summary>
	public string popImageUrl {
		set {
			textureUrl = value;
			texture = null;
		}
	}

	public override void ViewWillDisappear ()
	{
		base.ViewWillDisappear ();
		// Hides any spinner left by a pending request so it does not stay over the next view.
		Spinner.Instance.Hide ();
	}

	public override void ViewWillAppear ()
	{
		base.ViewWillAppear ();

		// Only sets up the animator here; ViewDidAppear starts the download and the animation.
		if (shouldShowSlideAnimation && _mode == POP_LIST_MODE.SEARCH_WITH_IMAGE_ID) {
			
			GetSlideAnimator ().AssignImageAndSetInitialValues (slideAnimationImage);
		}
	}

	/// <summary>
	/// Adds the animator on first use only, so the finish handler is subscribed once; when the
	/// animation finishes, the image-id search runs.
	/// </summary>
	SlideAnimator GetSlideAnimator ()
	{
		SlideAnimator anim = GetComponent<SlideAnimator> ();
		if (anim == null) {
			anim = gameObject.AddComponent<SlideAnimator> ();
			anim.onSlideAnimatorAnimationFinish += OnSlideAnimatorAnimationFinish;
			anim.shouldShowSpinnerWhenDownloadImage = true;
		}

		return anim;
	}

	public void OnSlideAnimatorAnimationFinish ()
	{
		SearchPopWithImageId ();
	}

	/// <summary>
	/// Responsible for searching pop based on the receieved image, or get the related pops
	/// </summary>
	public override void ViewDidAppear ()
	{

		base.ViewDidAppear ();

		Debug.Log ("PopList ViewDidAppear 0");

		if (_mode == POP_LIST_MODE.RELATED_POPS) {
 
			// Related pops have no captured image, so the blurred backdrop is hidden.
			blurredImage.transform.parent.gameObject.SetActive (false);

			if (galleryPops == null) {
				SearchPopWithImageId ();
			} else if (galleryPops.Count == 0) {
				itemList = new List<Item> ();
				tableView.ReloadData ();
			} else if (_shouldSearchPop) {
				ReceivePopJSON (galleryPops, null);
				HandleUnique ();
				_shouldSearchPop = false;
			}

		} else if (_mode == POP_LIST_MODE.SEARCH) {
			// auto trigger search
			if (isAutoSnap) {
				// Auto-snap already has a search result, so no image is sent.
				if (_shouldSearchPop) {
					HandleSearchResult (searchResult);
				}
			} else {
				SearchPopWithImage ();
			}
		} else {
			Debug.Log ("PopList ViewDidAppear 1");
			if (shouldShowSlideAnimation) {
				Debug.Log ("PopList ViewDidAppear 2");
				// The search then runs from OnSlideAnimatorAnimationFinish, and clearing the flag
				// makes later appearances query directly.
				GetSlideAnimator ().DownloadAndStartAnimation (animationUri);

				shouldShowSlideAnimation = false;
			} else {
				SearchPopWithImageId ();
			}

			if (isAutoSnap) {
				blurredImage.transform.parent.gameObject.SetActive (false);
			}

		}

		// Refreshes the counts of a pop opened from this list, because the detail view may have
		// changed them.
		UpdateViewAndLikeOfPresentingPop ();

		_clicked = false;

		LogManager.Instance.PageEnter (LogReference.Event.PagePopList);
	}

	void SearchPopWithImageId ()
	{
		if (_shouldSearchPop) {
			Spinner.ShowStatic (true);

			// Expands the related author, owner, image and action records in one response and
			// filters by the image id.
			string searchRequest = "https://api.sample.example/org/app/1.0/pops?enabled=true&$expand=pop_images/image/file,pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,author/profile_image/file,owner/profile_image/file,access_control_entries,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content&pop_images/image=" + imageIdToSearchPopWith;

			// Restricts results to the valid pop types, joined by commas; for example a list of
			// "a" and "b" gives "a,b".
			string popTypesStr = String.Join (",", Utilities.Instance.validPopTypes.ToArray ());         
			searchRequest = searchRequest + "&pop_type[in]=" + popTypesStr;

			// Results share the same completion path as the image search.
			_currentRequest = RestStore.Instance.SendJSONRequest (searchRequest, HTTPMethods.Get, null, null, (request, response) => {
				OnSearchPopRequestFinished (request, response);
			});
		}
	}

	void SearchPopWithImage ()
	{

		// Don't snap photo if we already have a result
		if (_shouldSearchPop) {

			// With no screenshot nothing is sent and no spinner is shown.
			if (screenshot != null) {

				// The JPEG is written to the same file each time and read back by LoadImage.
				byte[] bytes = screenshot.EncodeToJPG ();
				string filePath = Application.persistentDataPath + "/Screenshot.jpg";
				File.WriteAllBytes (filePath, bytes);

				StartCoroutine (LoadImage (filePath));
			}
		}
	}

	void UpdateViewAndLikeOfPresentingPop ()
	{

		var index = _presentingPopIndex;

		if (index != -1) {
			
			// The index is still valid because itemList is not rebuilt while _shouldSearchPop is
			// false.
			var pop = itemList [index];

			Utilities.Instance.GetViewAndLike (pop.popId, (getReq, getResp) => {

				if (getResp != null) {

					// Only 2xx status codes are accepted; other responses leave the counts as they
					// were.
					if (getResp.StatusCode.ToString ().StartsWith ("2")) {

						var jsonResp = JSONNode.Parse (getResp.DataAsText);

						// AsInt plus an empty string turns a number such as 12 into the text "12"
						// that the cells display.
						pop.viewCount = jsonResp ["view_count"].AsInt + string.Empty;
						pop.likeCount = jsonResp ["like_count"].AsInt + string.Empty;

						tableView.ReloadData ();
					}
				}
					
			}, "pops");
		}

		// Reset so the counts are fetched once for each return from a detail view.
		_presentingPopIndex = -1;
	}

	public override void ViewDidDisappear ()
	{
		base.ViewDidDisappear ();

		LogManager.Instance.PageExit (LogReference.Event.PagePopList);
	}

	// Load the imageSource from the filePath
	IEnumerator LoadImage (string filepath)
	{
		// Polls once per frame until the written file can be seen.
		while (!File.Exists (filepath)) {
			Debug.Log ("Saving");
			yield return null;
		}

		// load the image from file
		WWW www = new WWW ("file://" + filepath);
		yield return www;

		Debug.Log ("bytes length: " + www.bytes.Length);

		// The search body and the create panel both expect PNG data, so the loaded JPEG is
		// re-encoded.
		capturedImagePngData = www.texture.EncodeToPNG ();
		Destroy (www.texture);

		// The unused-asset cleanup runs as its own coroutine alongside the rest of this method.
		StartCoroutine (CleanUp ());

		// set the captured image cell image
		SetCapturedImage ();

		// search pops based on the current image
		SearchPop (capturedImagePngData);
	}

	/// <summary>
	/// Waits for Unity to finish unloading unused assets before forcing a managed garbage
	/// collection.
	/// </summary>
	IEnumerator CleanUp ()
	{
		AsyncOperation op = Resources.UnloadUnusedAssets ();
		while (!op.isDone) {
			yield return 0;
		}

		GC.Collect ();
	}

	Texture2D SetCapturedImage ()
	{
		Texture2D tmpTex = new Texture2D (2, 2);
		// In auto-snap mode tmpTex becomes the screenshot texture itself, so the Destroy below
		// releases that texture.
		if (isAutoSnap) {
			tmpTex = screenshot;
		} else {
			tmpTex.LoadImage (capturedImagePngData);
		}
		// Shrinks the image by passing 200 to ScaleToThumbnail; the original is destroyed and only
		// the thumbnail is kept.
		Texture2D thumbTex = Global.ScaleToThumbnail (200, tmpTex);
		Destroy (tmpTex);

		StartCoroutine (CleanUp ());

		// Assigning through popImage destroys the previous texture, so the thumbnail returned here
		// must not be destroyed by its caller.
		popImage = thumbTex;
		SetPopImage ();

		return thumbTex;
	}

	void SearchPop (byte[] pngData)
	{
		string uri = null;
		// Posts to the search endpoint with the same expansions as the image-id query so both
		// responses have the same shape.
		uri = "https://api.sample.example/org/app/1.0/pops/search?enabled=true&$expand=pop_images/image/file,pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,author/profile_image/file,owner/profile_image/file,access_control_entries,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content";

		StringBuilder sb = new StringBuilder ();
		JsonWriter writer = new JsonWriter (sb);

		// Builds a body of the form {"image":{"url":..., "searchable":true,
		// "create_thumbnail":true},
		// "features":[{"type":"FEATURE_DETECTION"},{"type":"BUSINESS_CARD_DETECTION"}]}.
		writer.WriteObjectStart ();

		writer.WritePropertyName ("image");

		writer.WriteObjectStart ();

		// "image" object data
		writer.WritePropertyName ("url");
		// The url field carries the image inline as MIME-style header lines, a blank line, and
		// then the base64 text of the PNG.
		writer.Write ("Content-Type:image/png\r\nContent-Disposition:attachment;filename=image.png\r\nContent-Transfer-Encoding: base64\r\n\r\n" + System.Convert.ToBase64String (pngData));

		writer.WritePropertyName ("searchable");
		writer.Write (true);

		writer.WritePropertyName ("create_thumbnail");
		writer.Write (true);

		writer.WriteObjectEnd ();

		writer.WritePropertyName ("features");
		writer.WriteArrayStart ();
		writer.WriteObjectStart ();
		writer.WritePropertyName ("type");
		writer.Write ("FEATURE_DETECTION");
		writer.WriteObjectEnd ();
		writer.WriteObjectStart ();
		writer.WritePropertyName ("type");
		writer.Write ("BUSINESS_CARD_DETECTION");
		writer.WriteObjectEnd ();
		writer.WriteArrayEnd ();

		writer.WriteObjectEnd ();

		string jsonString = sb.ToString ();
		// The body holds only ASCII characters here, such as fixed keys and base64 text, so the
		// default encoding does not change its bytes.
		Byte[] rawData = System.Text.Encoding.Default.GetBytes (jsonString);

		// send search pop request
		Spinner.ShowStatic (true);
		// Connectivity is checked before sending; when offline the spinner is hidden, and closing
		// the popup pops this view.
		StartCoroutine (RestStore.Instance.CheckInternetConnection ((isConnected) => {
			if(isConnected) {
				_currentRequest = RestStore.Instance.SendJSONRequest(uri, HTTPMethods.Post, null, rawData, (request, response)=> {
					OnSearchPopRequestFinished(request, response);
				});

			} else {
				Spinner.Instance.Hide ();
				Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, (index) => {
					navigationController.PopGameObject(true);
				
				},true);
			}
		}));
	}

	void OnSearchPopRequestFinished (HTTPRequest request, HTTPResponse response)
	{
		Spinner.Instance.Hide ();

		// Every completed request hides the blurred backdrop, whether it succeeded or not.
		blurredImage.transform.parent.gameObject.SetActive (false);

		Main main = FindObjectOfType<Main> ();
		// A false result from HandleRequestError takes the error path, which leaves an empty list.
		if (!main.HandleRequestError (request, response)) {
			itemList = new List<Item> ();
			if (_mode == POP_LIST_MODE.SEARCH) {
				// Search mode keeps one empty Item so the table still has its last row, the
				// captured-image cell.
				itemList.Add (new Item ());
			}
			tableView.ReloadData ();
			return;
		}


		var returnedString = response.DataAsText;

		HandleSearchResult (returnedString);

	}

	public void HandleSearchResult (string json)
	{

		// The response is expected to be a top-level JSON array of pops.
		var result = JSONNode.Parse (json);

		var jsonArray = result.AsArray;
		// An empty result keeps the placeholder row in search mode; in the other modes it shows a
		// no-result popup and leaves the view.
		if (jsonArray.Count == 0) {
			itemList = new List<Item> ();
			if (_mode == POP_LIST_MODE.SEARCH) {
				itemList.Add (new Item ());
			} else {
				Popup.Alloc ().Init (LanguageManager.Instance.Get ("NoResultFound"), LanguageManager.Instance.Get ("Close"), null, null, null, true);
				navigationController.PopGameObject (true);
			}
			tableView.ReloadData ();
		} else {
			// The raw text is passed on as well, so ReceivePopJSON can read each pop's image data
			// with LitJson.
			ReceivePopJSON (jsonArray, json);
			HandleUnique ();
		}

		// Set on both the empty and the non-empty path, so neither result triggers a new search.
		_shouldSearchPop = false;
	}

	/// <summary>
	/// Handles the "Unique" images.
	/// - On "highest scoring images", if one image is unique, it should auto scan to this image.
	/// - If multiple unique images are tied at the same highest score, the user should be given a list of the tie, BUT the list should start with the unique images.
	/// - If no scans are above the unique threshold, and there's one very good text track, show it, but below any images the user has that are Unique, including images below the threshold. (Just make sure that the ones above it are ahead in the list... whether that's images, then text, then unique images, or the other way around, is whatever works with the display system that you program.)
	/// </summary>
	void HandleUnique ()
	{
		// The first pass picks the unique item with the highest score among those that beat their
		// own threshold; because the comparison is strict, a tie keeps the earlier row.
		float highestUniqueScore = 0f;
		int uniqueIndex = -1;

		// if unique image is found
		for (int i = 0; i < itemList.Count; i++) {
			var item = itemList [i];
			var score = item.score;
			// For example, scores 80 and 90 with thresholds 50 and 95 pick the first item, because
			// 90 does not beat 95.
			if (item.imageIsUnique && score > item.imageUniqueThreshold && score > highestUniqueScore) {
				highestUniqueScore = score;
				uniqueIndex = i;
			}
		}

		// When nothing beats its threshold, a single unique item is chosen whatever its score,
		// while two or more unique items cancel the auto-open.
		if (uniqueIndex == -1) {

			// found tied
			for (int i = 0; i < itemList.Count; i++) {

				var item = itemList [i];
				if (item.imageIsUnique) {
					if (uniqueIndex != -1) {
						// repeated. tied. exit now. do not auto scan
						uniqueIndex = -1;
						break;
					}

					// first scan. save this.
					uniqueIndex = i;
				}
			}
		}

		// Opens the chosen pop as if its row had been tapped.
		if (uniqueIndex > -1) {
			// single most unique one 
			OnItemClicked (uniqueIndex);
		}
	}
		
	/// <summary>
	/// Sets the pop image.
	/// </summary>
	public void SetPopImage ()
	{

		// reset first if there has any old alpha values 
		aspectImage.canvasRenderer.SetAlpha (0);
		// Both images start fully transparent so the new textures can fade in.
		blurredImage.canvasRenderer.SetAlpha (0);

		// destroy old textures
		// app may crash if there are many capture image cells (> 20) being events posted one by one and not being immediately destroyed
		var oldTex = aspectImage.texture;
		aspectImage.texture = null;
		// Old textures are destroyed explicitly because replacing the reference does not free
		// them.
		Destroy (oldTex);

		oldTex = blurredImage.texture;
		blurredImage.texture = null;
		Destroy (oldTex);

		oldTex = null;

		// With no texture, both images are left empty and transparent.
		if (texture != null) {

			// set the image and fade in the aspect image
			Utilities.Instance.SetRawImageTexture (aspectImage, texture);
			aspectImage.CrossFadeAlpha (1, ANIMATION_DURATION, false);
	
			// [simple blur] rescale & draw the same image with nearby pixel content
			Texture2D _resizedTexture = Utilities.GetTextureForRawImage (blurredImage, texture, true);
			SPBlurEffect blurEffect = GetComponent<SPBlurEffect> ();
			if (blurEffect == null) { 
				blurEffect = gameObject.AddComponent<SPBlurEffect> ();
			}
			if (blurEffect != null) { 
				// Blurring finishes in a callback, so the blurred image only fades in once the
				// blurred texture is ready.
				blurEffect.Blur (_resizedTexture, BLUR_SPREAD, BLUR_ITERATIONS, theTexture => {

					if (theTexture != null) {

						// reveal the blur image after the blurring is done
						blurredImage.texture = theTexture;
						blurredImage.CrossFadeAlpha (1, ANIMATION_DURATION, false);
					}
				});
			}
				
		}
	}


	/// <summary>
	/// Open the Pop detail panel
	/// </summary>
	/// <param name="index">The index of the pop in the popslist</param>
	public void OnItemClicked (int index)
	{
		var item = itemList [index];

		// Inaccessible pops show a permission popup, where button index 1 ("Request") asks Main
		// for access.
		if (!item.isAccessible) {
			Popup.Alloc ().Init (LanguageManager.Instance.Get ("NeedPermissionMessage"), LanguageManager.Instance.Get ("Cancel"), LanguageManager.Instance.Get ("Request"), null, (theIndex) => {
				if (theIndex == 1) {
					GetMain ().RequestPopAccess (item.popId);
				}
			}, true);
			return;
		}

		// check if pop id exist (should only exist on SearchWithID)
		var popId = item.popId;
		if (popId != null) {
			// save current pop id
			PlayerPrefs.SetString ("current_pop_id", popId);
			PlayerPrefs.Save ();
		}

		// Remembered so the counts for this row are refreshed when the list appears again.
		_presentingPopIndex = index;

		// The unique flag is passed along, so auto-opened unique pops can be told apart from plain
		// taps, which pass false.
		Utilities.GoToPopDetail (item.popJsonNode, item.imageIsUnique);

	}

	/// <summary>
	/// Does nothing when json is null; otherwise it replaces itemList with one Item for each pop,
	/// in response order.
	/// </summary>
	public void ReceivePopJSON (JSONArray json, string jsonString)
	{
		if (json != null) {

			mJson = json;

			itemList = new List<Item> ();

			JsonData imageJsonData = null;

			if (jsonString != null) {
				// The same response is also parsed with LitJson, so entry i in both trees is the
				// same pop.
				imageJsonData = JsonMapper.ToObject (jsonString);
			}

			for (var i = 0; i < json.Count; i++) {

				var pop = json [i];

				var author = pop ["author"];
				// "User" is kept as the name when the pop has no author.
				var name = "User";

				Item item = new Item ();
				item.popJsonNode = pop;
				item.popId = pop ["pop_id"];

				if (author != null) {

					name = Utilities.GetDisplayName (author);

					var type = author ["type"];
					if (type != null) {
						item.userType = type.AsInt;
					}

					item.profileImageUrl = Global.GetProfileImageUrlWithUser (author);

				}

				itemList.Add (item);


				//set values 
				item.name = name;

				var viewCount = pop ["view_count"];
				if (viewCount != null) {
					item.viewCount = viewCount.Value;
				}

				var likeCount = pop ["like_count"];
				if (likeCount != null) {
					item.likeCount = likeCount.Value;
				}

				var expireDate = pop ["expire_date"];
				if (expireDate != null) {

					var expireDateUTCTiemStamp = expireDate.AsDouble;

					// Pops without an expire date get an empty days-left text.
					item.daysLeftCount = Utilities.DaysLeft (expireDateUTCTiemStamp);
				} else {

					item.daysLeftCount = string.Empty;
				}

				var popType = pop ["pop_type"];
				string theType = null;
				if (popType != null) {
					theType = popType.Value;
				}

				item.popType = theType;

				// permission
				var isPrivatePop = Global.IsAccessible (pop);
				// The result of Global.IsAccessible decides whether a tap opens the pop or shows
				// the permission popup.
				item.isAccessible = isPrivatePop;

				// should be renamed as pop score
				var score = pop ["score"];
				if (score != null) {
					item.score = score.AsFloat;
				}


				var image = Global.GetPopImage (pop);

				var _imageUrl = Global.GetPopImageThumbnailUrl (pop, image);
				item.imageFileUrl = _imageUrl;

				// Falls back to the full image URL when there is no thumbnail URL.
				if (item.imageFileUrl == null) {
					// try get image if no thumbnail url
					item.imageFileUrl = Global.GetPopImageUrl (pop, image);
				}

				if (image != null) {

					var imageExtractedFeatures = image ["extracted_features"];
					if (imageExtractedFeatures != null) {
						item.imageExtractedFeatures = imageExtractedFeatures.AsInt;
					}

					var imageIsUnique = image ["unique"];
					if (imageIsUnique != null)
						item.imageIsUnique = imageIsUnique.AsBool;

					var imageUniqueThreshold = image ["unique_threshold"];
					if (imageUniqueThreshold != null) {
						// The threshold is read as an int and later compared with the float score
						// in HandleUnique.
						item.imageUniqueThreshold = imageUniqueThreshold.AsInt;
					}
				}

				if (imageJsonData != null) {
					// Takes the image of the pop's first pop_images entry; the create panel uses
					// it when that row's add button is tapped.
					item.imageJsonData = imageJsonData [i] ["pop_images"] [0] ["image"]; 
				}
			}

			// Moves accessible pops ahead of inaccessible ones; the LINQ sort is stable, so each
			// group keeps the response order, and the image data assigned above stays with its
			// item.
			itemList = itemList.OrderByDescending (obj => obj.isAccessible).ToList ();

			if (_mode == POP_LIST_MODE.SEARCH) {
				// Appended after sorting, so the captured-image placeholder is always the last
				// row.
				itemList.Add (new Item ());
			}


			tableView.ReloadData ();



		}
	}

	void Start ()
	{
		if (tableView != null) {
			// Wires the table to this data source; the row callbacks all read itemList.
			tableView.dataSource = this;
			tableView.onCellVisibilityChanged.AddListener (TableViewCellVisibilityChanged);
			tableView.onScrollYChanged.AddListener (TableViewScrollYChanged);
			state = new TableViewStates ();
		}

		// The related and image-id modes show the arrow back button and a related-pops title,
		// while search shows the cross button.
		if (_mode == POP_LIST_MODE.RELATED_POPS || _mode == POP_LIST_MODE.SEARCH_WITH_IMAGE_ID) {
			Global.EnableCanvasGroup (crossBackButton.GetComponent<CanvasGroup> (), false);
			Global.EnableCanvasGroup (arrowBackButton.GetComponent<CanvasGroup> (), true);

			navigationTitle.SetLocalizedID ("RelatedPops");
		} else {
			Global.EnableCanvasGroup (crossBackButton.GetComponent<CanvasGroup> (), true);
			Global.EnableCanvasGroup (arrowBackButton.GetComponent<CanvasGroup> (), false);
		}

	}

	void OnEnable ()
	{
		// The list is always shown in portrait.
		Screen.orientation = ScreenOrientation.Portrait;
	}

	public void CreateButtonTapped (JsonData theImageJsonData)
	{
		navigationController.PushGameObject ("Prefabs/ChoosePopTypePanel", true, null, (GameObject gameObject) => {

			// set the pop image
			CreatePanel createPanel = gameObject.GetComponent<CreatePanel> ();

			// A null image means the locally captured PNG and texture are handed over; otherwise
			// the image's file URL is used.
			if (theImageJsonData == null) {
			
				// No image has been passed, so use the locally captured image
				createPanel.capturedImagePngData = capturedImagePngData;
				createPanel.SetPopImage (texture);
			} else {
			
				// An image has been passed in, so use it
				createPanel.imageJsonData = theImageJsonData;
				var popImageUrlDataObject = theImageJsonData ["file"] ["file_url"];
				var popImageUrl = popImageUrlDataObject.ToString ();
				createPanel.SetPopImage (popImageUrl);
			}
		});

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonPopListAdd);
	}

	public void CloseButtonTapped ()
	{
		if (_currentRequest != null) {
			// Aborting the request keeps its callback from running against a dismissed view.
			_currentRequest.Abort (); 
			_currentRequest = null;
		}

		Spinner.HideStatic ();

		DismissPopListPanels ();
		GetMain ().OnDismissModalViews ();

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonPopListCancel);
	}

	void DismissPopListPanels ()
	{
		navigationController.PopGameObject (true);
	}

	Main GetMain ()
	{
		if (mMain == null) {
			// Main is looked up once on the main camera and cached.
			mMain = Camera.main.GetComponent<Main> ();
		}
		return mMain;
	}

	void Update ()
	{
		if (Input.GetKeyDown (KeyCode.Escape)) {
			// The back key is ignored while the spinner shows, so a pending request cannot be left
			// behind by it.
			if (!Spinner.Instance.IsShowing ()) {			
				
				CloseButtonTapped ();
			
			}
		}
	
	}

	// ===============================

	#region View Controller Overrides

	public int GetNumberOfRowsForTableView (TableView tableView)
	{
		// In search mode this count includes the trailing placeholder row.
		return itemList.Count;
	}

	public float GetHeightForRowInTableView (TableView tableView, int row)
	{
		
		if (_mode == POP_LIST_MODE.RELATED_POPS || _mode == POP_LIST_MODE.SEARCH_WITH_IMAGE_ID) {
			var rectTransform = discoverCellPrefab.transform as RectTransform;
			var rect = rectTransform.rect;
			return rect.height;
		} else {
			// In search mode the last row is the captured-image cell, which has its own height.
			if (row == itemList.Count - 1){
				var rectTransform = capturedImageCellPrefab.transform as RectTransform;
				var rect = rectTransform.rect;
				return rect.height;
			} else {
				var rectTransform = cellPrefab.transform as RectTransform;
				var rect = rectTransform.rect;
				return rect.height;
			}

		}
	}
	 

	public TableViewCell GetCellForRowInTableView (TableView tableView, int row)
	{
		TableViewCell cell = null; 

		if (_mode == POP_LIST_MODE.RELATED_POPS || _mode == POP_LIST_MODE.SEARCH_WITH_IMAGE_ID) { 
			// Cells are reused; delegates are attached only when a cell is instantiated, so a
			// reused cell never gets a handler twice.
			cell = tableView.GetReusableCell (discoverCellPrefab.reuseIdentifier) as DiscoverCell; 
			if (cell == null) {
				cell = UnityEngine.Object.Instantiate (discoverCellPrefab) as DiscoverCell; 
				cell.name = "VisibleCounterCellInstance_" + (++numInstancesCreated);


				(cell as DiscoverCell).onThumbnailTappedDelegate += OnDiscoverCellThumbnailTapped;
				(cell as DiscoverCell).onTappedDelegate += OnDiscoverCellButtonClicked; 
				(cell as DiscoverCell).index++; 

			}

		} else {
			if (row == itemList.Count - 1) {
				cell = tableView.GetReusableCell (capturedImageCellPrefab.reuseIdentifier) as PopListCapturedImageCell;
				if (cell == null) {
					cell = UnityEngine.Object.Instantiate (capturedImageCellPrefab) as PopListCapturedImageCell;
					cell.name = "CapturedImageCell";

					(cell as PopListCapturedImageCell).SetPopImage (SetCapturedImage ());
					(cell as PopListCapturedImageCell).onAddButtonTappedDelegate += OnPopListCapturedImageCellAddButtonTapped;
	
				}
			} else {
				cell = tableView.GetReusableCell (cellPrefab.reuseIdentifier) as PopListCell;
				if (cell == null) {
					cell = UnityEngine.Object.Instantiate (cellPrefab) as PopListCell;
					cell.name = "VisibleCounterCellInstance_" + (++numInstancesCreated);
				

					(cell as PopListCell).onThumbnailTappedDelegate += OnThumbnailTapped;
					(cell as PopListCell).onAddButtonTappedDelegate += OnPopListCellAddButtonTapped;
					(cell as PopListCell).onTappedDelegate += OnButtonClicked;
					(cell as PopListCell).index++;

					(cell as PopListCell).SetMoreButtonActive (false);
				}
			}

		}
			
		
		return cell; 
	}

	public void OnThumbnailTapped (PopListCell cell)
	{
	
	}

	public void OnDiscoverCellThumbnailTapped (DiscoverCell cell)
	{
		int row = cell.row; 
		// Rows past the end of itemList are ignored; the full-size view opens only for a non-empty
		// image URL.
		if (row < itemList.Count) {

			Item item = itemList [row];
			SimpleJSON.JSONNode pop = item.popJsonNode;
		
			string fileUrlValue = Global.GetPopImageUrl(pop);				

			if (fileUrlValue != null && !fileUrlValue.Equals (string.Empty)) {

				navigationController.PushGameObject ("Prefabs/FullSizeImagePanel", true, null, (theGameObject) => {

					if (theGameObject != null) {
						var fullSizeImageViewController = theGameObject.GetComponent<FullSizeImageViewController> ();
						if (fullSizeImageViewController != null) {
							fullSizeImageViewController.imageUrl = fileUrlValue;
						}
					}
				});
			}
		}
	}

	public void OnPopListCellAddButtonTapped (PopListCell cell)
	{
		int row = cell.row;
		Item item = itemList [row];
		
		// Passes the row's image data, so a row without it falls back to the locally captured
		// image.
		CreateButtonTapped (item.imageJsonData);
	}

	public void OnPopListCapturedImageCellAddButtonTapped (PopListCapturedImageCell cell)
	{
		CreateButtonTapped (null);
	}


	public void OnDiscoverCellButtonClicked (DiscoverCell cell)
	{
		// Discover cells pass a null cell; only the row index is used.
		OnButtonClicked (null, cell.row);
	}
	public void OnButtonClicked (PopListCell cell, int index)
	{
		if (_clicked == true) {
			return;
		} else {
			_clicked = true;
		}

		var canvasGroup = GetComponent<CanvasGroup> (); 
		// Input to the whole panel is turned off while a pop opens; only the permission popup's
		// callback turns it back on.
		canvasGroup.interactable = false; 
		 
		Main main = UnityEngine.Camera.main.GetComponent<Main> (); 
		string popId = null;

		Item item = itemList [index]; 
		popId = item.popId;

		if (!item.isAccessible) {
			Popup.Alloc ().Init (LanguageManager.Instance.Get ("NeedPermissionMessage"), LanguageManager.Instance.Get ("Cancel"), LanguageManager.Instance.Get ("Request"), null, (theIndex) => {
				
				if (theIndex == 1) {
					main.RequestPopAccess (item.popId);
				}

				// Closing the popup in either way allows taps again.
				_clicked = false;
				var canvasGroup2 = GetComponent<CanvasGroup> (); 
				canvasGroup2.interactable = true;

				
				
			}, true);
		} else {

			
			// check if pop id exist (should only exist on SearchWithID)
			if (popId != null) {
				// save current pop id
				PlayerPrefs.SetString ("current_pop_id", popId);
				PlayerPrefs.Save ();
			}

			// Plain taps never pass the unique flag, unlike HandleUnique's auto-open.
			Utilities.GoToPopDetail (item.popJsonNode, false);
			
		}
	}

	public void TableViewCellVisibilityChanged (int row, bool isVisible)
	{ 
		if (isVisible == true) { 
			TableViewCell cell = tableView.GetCellAtRow (row); 
			// Only pop and discover cells are refreshed here; the captured-image cell keeps the
			// image it was created with.
			if (cell is DiscoverCell) {
				(cell as DiscoverCell).RefreshCellContentFromItem (itemList [row], row); 
			} 


			//regular popList
			if (cell is PopListCell) {
				(cell as PopListCell).RefreshCellContentFromItem (itemList [row], row); 
			} 

		} 
	}

	/// <summary>
	/// Registered in Start for scroll changes but does nothing.
	/// </summary>
	public void TableViewScrollYChanged (float yPos)
	{
	}

	#endregion
	 
}

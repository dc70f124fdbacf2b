using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using Facebook.Unity;
using LitJson;
using SimpleJSON;
using Vuforia;

/// <summary>
/// Scene singleton holding the shared inspector assets and settings, with the helpers the screens
/// share: pop-type art, image download and caching, pop JSON, routing to a pop's screen, camera
/// and tracker control, and time and location.
/// </summary>
public class Utilities : MonoBehaviour
{
	public const string PEEP_POP_ACTIONS = Global.RESOURCE_NAME_POP_ACTIONS;
	public const string PEEP_POP_POP_ACTIONS = Global.POP_FIELD_POP_POP_ACTIONS;
	public const string PEEP_POP_ACTIONS_TYPE = Global.POP_ACTION_FIELD_POP_ACTION_TYPE;
	public const string PEEP_POP_ACTIONS_ACTIONS_TYPE_PHOTO = Global.VOCAB_ID_POP_ACTION_IMAGE;
	public const string PEEP_POP_ACTIONS_FILES = Global.POP_ACTION_FIELD_POP_ACTION_FILES;
	public const string PEEP_POP_ACTIONS_ACTION_CONTENT = Global.POP_ACTION_FIELD_POP_ACTION_CONTENT;
	public const string PEEP_POP_ACTION_AR_FILE_CONTENTS = Global.POP_ACTION_FIELD_AR_FILE_CONTENT;
	public const string PEEP_POP_USERNAME = Global.PLAYER_PREFS_USERNAME_KEY;
	public const string PEEP_CACHED_IMAGES_DIRECTORY_NAME_GALLERY_IMAGES = Global.GALLERY_IMAGES_FOLDER;
	public const string PEEP_CACHED_IMAGES_DIRECTORY_NAME_GALLERY_THUMBNAIL = Global.GALLERY_THUMBNAIL_IMAGES_FOLDER;
	public const string PEEP_CACHED_IMAGES_DIRECTORY_NAME_PROFILE_IMAGES = Global.PROFILE_IMAGES_FOLDER;

	/// <summary>
	/// The user "type" numbers, as in Global.UserType.
	/// </summary>
	public enum USER_TYPE
	{
		PERSONAL = 0,
		BUSINESS = 1,
		ANONYMOUS = 2
	}

	public delegate void OnFinishFetchImageDelegate(Sprite sprite);

	private const string POP_TYPE_ART_PATH = Global.RESOURCE_IMAGE_BASE_PATH + "type-";
	private const string POP_ATTRIBUTE_AGE_RESTRICTED = "age_restricted";
	private const int IMAGE_MAX_HEIGHT = 839;
	private const double SECONDS_PER_DAY = 24 * 60 * 60;
	private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// For each pop type: the art name (Graphics/cny/@3x/type-name...) and the language key of its
	/// label.
	/// </summary>
	private static readonly Dictionary<string, string[]> POP_TYPE_NAMES = new Dictionary<string, string[]>() {
		{ Global.VOCAB_ID_MESSAGE_BOARD, new string[] { "saysomething", "SaySomething" } },
		{ Global.VOCAB_ID_POSTER, new string[] { "poster", "Poster" } },
		{ Global.VOCAB_ID_BUSINESS_CARD, new string[] { "businesscard", "BusinessCard" } },
		{ Global.VOCAB_ID_RICH_IMAGE, new string[] { "richimage", "RichImage" } },
		{ Global.VOCAB_ID_LUCKY_DRAW, new string[] { "luckydraw", "LuckyDraw" } },
		{ Global.VOCAB_ID_SNAP_AND_SHOP, new string[] { "snapandshop", "SnapAndShop" } },
		{ Global.VOCAB_ID_AUGMENTED_REALITY, new string[] { "ar", "AugmentedReality" } },
		{ Global.VOCAB_ID_AR_VIDEO, new string[] { "arvideo", "ArVideo" } },
		{ Global.VOCAB_ID_AR_POP_COLLECTION, new string[] { "arcollection", "ArPopCollection" } },
		{ Global.VOCAB_ID_AUDIO_BOOK, new string[] { "audiobook", "AudioBook" } },
		{ Global.VOCAB_ID_GALLERY, new string[] { "gallery", "Gallery" } }
	};

	/// <summary>
	/// The pop types the lists and searches ask for, joined into pop_type[in]. Message board comes
	/// first, so SpriteForPopType(0) is its art.
	/// </summary>
	public List<string> validPopTypes = new List<string>() {
		Global.VOCAB_ID_MESSAGE_BOARD,
		Global.VOCAB_ID_POSTER,
		Global.VOCAB_ID_BUSINESS_CARD,
		Global.VOCAB_ID_RICH_IMAGE,
		Global.VOCAB_ID_LUCKY_DRAW,
		Global.VOCAB_ID_SNAP_AND_SHOP,
		Global.VOCAB_ID_AUGMENTED_REALITY,
		Global.VOCAB_ID_AR_VIDEO,
		Global.VOCAB_ID_AR_POP_COLLECTION,
		Global.VOCAB_ID_AUDIO_BOOK,
		Global.VOCAB_ID_GALLERY
	};

	public Sprite defaultProfilePicSprite;
	public Texture defaultVideoPreviewTexture;
	/// <summary>
	/// Unchecked at 0, checked at 1.
	/// </summary>
	public Sprite[] checkImages;
	public AudioClip dingSound;
	public AudioClip shutterSound;

	/// <summary>
	/// Width of the CanvasScaler's reference resolution (1080x1920).
	/// </summary>
	public float canvasReferenceWidth = 1080f;
	/// <summary>
	/// The menu slides in from the left, one canvas width away.
	/// </summary>
	public float menuInitialX = -1080f;
	public float menuInitialY = 0f;

	public bool skipTracking;
	public bool IsLocationDirty;
	public bool useTestingScanModeAsset;

	public List<ScanModeDatasets> ScanModeDatasets { get; set; }

	private bool _isTorchOn;

	private static Utilities mInstance;
	public static Utilities Instance
	{
		get
		{
			if (mInstance == null)
			{
				mInstance = FindObjectOfType<Utilities>();
				if (mInstance == null)
				{
					mInstance = new GameObject("Utilities").AddComponent<Utilities>();
				}
			}
			return mInstance;
		}
	}

	void Awake()
	{
		if (defaultProfilePicSprite == null)
		{
			defaultProfilePicSprite = Resources.Load<Sprite>(Global.RESOURCE_PATH_DEFAULT_PROFILE_PIC);
		}
		if (defaultVideoPreviewTexture == null)
		{
			defaultVideoPreviewTexture = Resources.Load<Texture2D>(Global.RESOURCE_PATH_DEFAULT_POP_PIC);
		}
		if (checkImages == null || checkImages.Length < 2)
		{
			checkImages = new Sprite[] { Resources.Load<Sprite>(Global.RESOURCE_PATH_BUTTON_UNCHECKED), Resources.Load<Sprite>(Global.RESOURCE_PATH_BUTTON_CHECKED) };
		}
		if (dingSound == null)
		{
			dingSound = Resources.Load<AudioClip>("Sounds/ding");
		}
		if (shutterSound == null)
		{
			shutterSound = Resources.Load<AudioClip>("Sounds/shutter");
		}
	}

	#region Pop-type art

	public Sprite SpriteForPopType(string popType)
	{
		return PopTypeSprite(popType, string.Empty);
	}

	/// <summary>
	/// The index counts in validPopTypes.
	/// </summary>
	public Sprite SpriteForPopType(int index)
	{
		return SpriteForPopType(index >= 0 && index < validPopTypes.Count ? validPopTypes[index] : null);
	}

	public Sprite LongSpriteForPopType(string popType)
	{
		return PopTypeSprite(popType, "-long");
	}

	public Sprite ShortSpriteForPopType(string popType)
	{
		return PopTypeSprite(popType, "-short");
	}

	public Sprite ShortNoFeetSpriteForPopType(string popType)
	{
		return PopTypeSprite(popType, "-short-nofeet");
	}

	public Sprite MiddleNoFeetSpriteForPopType(string popType)
	{
		return PopTypeSprite(popType, "-middle-nofeet");
	}

	public Sprite LongNoFeetSpriteForPopType(string popType)
	{
		return PopTypeSprite(popType, "-long-nofeet");
	}

	public Sprite GetSmallBusinessSprite()
	{
		return Resources.Load<Sprite>(Global.RESOURCE_IMAGE_BASE_PATH + "business-small");
	}

	public Sprite GetBigBusinessSprite()
	{
		return Resources.Load<Sprite>(Global.RESOURCE_IMAGE_BASE_PATH + "business-big");
	}

	/// <summary>
	/// An unknown type gives an empty key.
	/// </summary>
	public string GetLocalizedIdForPopType(string popType)
	{
		string[] names;
		return popType != null && POP_TYPE_NAMES.TryGetValue(popType, out names) ? names[1] : string.Empty;
	}

	private Sprite PopTypeSprite(string popType, string variant)
	{
		string[] names;
		string artName = popType != null && POP_TYPE_NAMES.TryGetValue(popType, out names) ? names[0] : "unknown";
		return Resources.Load<Sprite>(POP_TYPE_ART_PATH + artName + variant);
	}

	#endregion

	#region Images and media

	/// <summary>
	/// Reads the cached copy under persistentDataPath + cacheFolder (named after the URL's last
	/// segment) when there is one, else downloads the URL (file:// URLs are read directly) and,
	/// when cache is set, keeps the bytes there. The delegate gets null when nothing loads.
	/// </summary>
	public static IEnumerator FetchNetworkImage(string url, OnFinishFetchImageDelegate onFinish, string cacheFolder = null, bool cache = true)
	{
		Sprite sprite = null;
		if (!string.IsNullOrEmpty(url))
		{
			string fileName = null;
			if (cacheFolder != null && !url.StartsWith("file://"))
			{
				try
				{
					fileName = new Uri(url).Segments.Last();
				}
				catch (UriFormatException)
				{
				}
			}
			string cachePath = fileName != null ? Application.persistentDataPath + cacheFolder + "/" + fileName : null;
			bool isCached = cachePath != null && File.Exists(cachePath);

			WWW www = new WWW(isCached ? "file://" + cachePath : url);
			yield return www;
			if (www.error == null)
			{
				Texture2D texture = new Texture2D(2, 2);
				if (texture.LoadImage(www.bytes))
				{
					sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
					if (cache && fileName != null && !isCached)
					{
						Global.SaveBytesToFile(www.bytes, cacheFolder, fileName);
					}
				}
			}
			www.Dispose();
		}
		if (onFinish != null)
		{
			onFinish(sprite);
		}
	}

	/// <summary>
	/// A new texture showing the centre of the given one at the RawImage's aspect ratio, at most
	/// the RawImage's size. A copy meant to be blurred is made at a quarter of that size, which
	/// the blur does not show and which makes it much cheaper. Without a laid-out RawImage the
	/// texture comes back unchanged.
	/// </summary>
	public static Texture2D GetTextureForRawImage(RawImage rawImage, Texture2D texture, bool isForBlur = false)
	{
		if (rawImage == null || texture == null)
		{
			return texture;
		}
		Rect rect = rawImage.rectTransform.rect;
		if (rect.width <= 0 || rect.height <= 0)
		{
			return texture;
		}

		// Part of the texture, in UV, that has the RawImage's aspect ratio.
		float uvWidth = 1f, uvHeight = 1f;
		float rectRatio = rect.width / rect.height;
		float textureRatio = (float)texture.width / (float)texture.height;
		if (textureRatio > rectRatio)
		{
			uvWidth = rectRatio / textureRatio;
		}
		else
		{
			uvHeight = textureRatio / rectRatio;
		}

		float scale = Mathf.Min(1f, rect.width / (uvWidth * texture.width));
		if (isForBlur)
		{
			scale *= 0.25f;
		}
		int width = Mathf.Max(1, Mathf.RoundToInt(uvWidth * texture.width * scale));
		int height = Mathf.Max(1, Mathf.RoundToInt(uvHeight * texture.height * scale));

		Color[] colors = new Color[width * height];
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				colors[y * width + x] = texture.GetPixelBilinear((1f - uvWidth) / 2f + uvWidth * (x + 0.5f) / width, (1f - uvHeight) / 2f + uvHeight * (y + 0.5f) / height);
			}
		}
		Texture2D result = new Texture2D(width, height);
		result.SetPixels(colors);
		result.Apply();
		return result;
	}

	public static void SaveTextureToFile(Texture2D texture, string folder, string fileName)
	{
		Global.SaveTextureToFile(texture, folder, fileName);
	}

	/// <summary>
	/// Shows the whole texture, sized to fit the canvas width and IMAGE_MAX_HEIGHT, as ImageCell
	/// does for its cells.
	/// </summary>
	public void SetRawImageTexture(RawImage rawImage, Texture2D texture)
	{
		if (rawImage != null && texture != null)
		{
			float ratio = Mathf.Min(canvasReferenceWidth / texture.width, (float)IMAGE_MAX_HEIGHT / texture.height);
			rawImage.texture = texture;
			rawImage.rectTransform.sizeDelta = new Vector2(ratio * texture.width, ratio * texture.height);
		}
	}

	/// <summary>
	/// The part of the texture under the finder, where the texture fills the raw rect.
	/// </summary>
	public Texture2D CropImage(Texture2D texture, RectTransform rawImageRectTransform, RectTransform viewFinderRectTransform)
	{
		Vector3[] raw = new Vector3[4];
		Vector3[] finder = new Vector3[4];
		rawImageRectTransform.GetWorldCorners(raw);
		viewFinderRectTransform.GetWorldCorners(finder);

		float scaleX = texture.width / (raw[2].x - raw[0].x);
		float scaleY = texture.height / (raw[2].y - raw[0].y);
		int x = Mathf.Clamp(Mathf.RoundToInt((finder[0].x - raw[0].x) * scaleX), 0, texture.width - 1);
		int y = Mathf.Clamp(Mathf.RoundToInt((finder[0].y - raw[0].y) * scaleY), 0, texture.height - 1);
		int width = Mathf.Clamp(Mathf.RoundToInt((finder[2].x - finder[0].x) * scaleX), 1, texture.width - x);
		int height = Mathf.Clamp(Mathf.RoundToInt((finder[2].y - finder[0].y) * scaleY), 1, texture.height - y);

		Color[] colors = new Color[width * height];
		for (int j = 0; j < height; j++)
		{
			for (int i = 0; i < width; i++)
			{
				colors[j * width + i] = texture.GetPixel(x + i, y + j);
			}
		}
		Texture2D cropped = new Texture2D(width, height);
		cropped.SetPixels(colors);
		cropped.Apply();
		return cropped;
	}

	public void PlayMovie(string url)
	{
		Handheld.PlayFullScreenMovie(url, Color.black, FullScreenMovieControlMode.Full, FullScreenMovieScalingMode.AspectFit);
	}

	public void PlayDingSound()
	{
		PlaySound(dingSound);
	}

	public void PlayShutterSound()
	{
		PlaySound(shutterSound);
	}

	private void PlaySound(AudioClip clip)
	{
		AudioSource audioSource = GetComponent<AudioSource>();
		if (audioSource == null)
		{
			audioSource = gameObject.AddComponent<AudioSource>();
		}
		audioSource.PlayOneShot(clip);
	}

	#endregion

	#region Pop JSON

	public static JSONNode GetPopActionOfType(JSONNode pop, string popActionType)
	{
		return pop.GetPopAction(popActionType);
	}

	public static JSONNode GetJsonAttributes(JSONNode popAction)
	{
		return popAction.GetJsonAttributes();
	}

	/// <summary>
	/// The display name, or the username when there is none.
	/// </summary>
	public static string GetDisplayName(JSONNode user)
	{
		string displayName = user.GetValueAsString(Global.USER_FIELD_DISPLAY_NAME);
		if (string.IsNullOrEmpty(displayName))
		{
			displayName = user.GetValueAsString(Global.USER_FIELD_USERNAME);
		}
		return displayName;
	}

	public static string GetResourceId(string resourceName)
	{
		if (resourceName == Global.RESOURCE_NAME_POPS)
		{
			return Global.RESOURCE_ID_POPS;
		}
		if (resourceName == Global.RESOURCE_NAME_POP_ACTIONS)
		{
			return Global.RESOURCE_ID_POP_ACTIONS;
		}
		return null;
	}

	/// <summary>
	/// A local video file is uploaded with the action; with no file, the link (a YouTube URL) goes
	/// into json_attributes as the consume screen reads it. A missing file gives null.
	/// </summary>
	public static JsonData CreateVideoPopAction(string path, string link, string previewUrl)
	{
		JsonData popAction = null;
		if (path != null)
		{
			string contentType = path.ToLower().EndsWith(".mov") ? "video/quicktime" : "video/mp4";
			popAction = CreateFilePopAction(Global.VOCAB_ID_POP_ACTION_VIDEO, path, string.Format("Content-Type:{0}\r\nContent-Disposition:attachment;filename={1}\r\nContent-Transfer-Encoding: base64\r\n\r\n", contentType, Path.GetFileName(path).ToLower()));
		}
		else
		{
			JsonData videoLink = new JsonData();
			videoLink["type"] = "youtube";
			videoLink["url"] = link;
			videoLink["preview_url"] = previewUrl;
			JsonData videoLinks = new JsonData();
			videoLinks.Add(videoLink);
			JsonData attributes = new JsonData();
			attributes["video_links"] = videoLinks;
			popAction = CreatePopAction(Global.VOCAB_ID_POP_ACTION_VIDEO, attributes);
		}
		return popAction;
	}

	/// <summary>
	/// Uploads the PNG at path. A missing file gives null.
	/// </summary>
	public static JsonData CreateImagePopAction(string path)
	{
		return CreateFilePopAction(Global.VOCAB_ID_POP_ACTION_IMAGE, path, Global.POST_PNG_IMAGE_FILE_URL_PREFIX);
	}

	public static JsonData CreateTextPopAction(string text)
	{
		JsonData attributes = new JsonData();
		attributes["text"] = text;
		return CreatePopAction(Global.VOCAB_ID_POP_ACTION_TEXT, attributes);
	}

	public static JsonData CreateWebPopAction(string url)
	{
		JsonData attributes = new JsonData();
		attributes["web"] = url;
		return CreatePopAction(Global.VOCAB_ID_POP_ACTION_DETAIL, attributes);
	}

	private static JsonData CreatePopAction(string popActionType, JsonData attributes)
	{
		JsonData popAction = new JsonData();
		popAction[Global.POP_ACTION_FIELD_POP_ACTION_TYPE] = popActionType;
		if (attributes != null)
		{
			popAction[Global.POP_ACTION_FIELD_JSON_ATTRIBUTES] = JsonMapper.ToJson(attributes);
		}
		popAction[Global.POP_ACTION_FIELD_OWNER] = PlayerPrefs.GetString(Global.PLAYER_PREFS_USERNAME_KEY);
		return popAction;
	}

	/// <summary>
	/// The file goes inline in file_url: the MIME header block, then the base64 bytes.
	/// </summary>
	private static JsonData CreateFilePopAction(string popActionType, string path, string fileUrlPrefix)
	{
		if (!File.Exists(path))
		{
			return null;
		}
		JsonData file = new JsonData();
		file[Global.FILE_FIELD_FILE_URL] = fileUrlPrefix + Convert.ToBase64String(File.ReadAllBytes(path));
		JsonData popActionFile = new JsonData();
		popActionFile[Global.POP_ACTION_FILE_FIELD_FILE] = file;
		JsonData popActionFiles = new JsonData();
		popActionFiles.Add(popActionFile);

		JsonData popAction = CreatePopAction(popActionType, null);
		popAction[Global.POP_ACTION_FIELD_POP_ACTION_FILES] = popActionFiles;
		return popAction;
	}

	/// <summary>
	/// The pop_pop_actions of a new pop action that belongs to the pop popId.
	/// </summary>
	public JsonData CreatePopPopActionsJsonData(string popId)
	{
		JsonData popPopAction = new JsonData();
		popPopAction[Global.POP_POP_ACTION_FIELD_POP] = popId;
		JsonData popPopActions = new JsonData();
		popPopActions.Add(popPopAction);
		return popPopActions;
	}

	/// <summary>
	/// The file of the action's first pop_action_files entry.
	/// </summary>
	public JSONNode GetFileNodeWithPopActionNode(JSONNode popAction)
	{
		if (popAction == null)
		{
			return null;
		}
		JSONArray popActionFiles = popAction[Global.POP_ACTION_FIELD_POP_ACTION_FILES].AsArray;
		if (popActionFiles == null || popActionFiles.Count == 0)
		{
			return null;
		}
		return popActionFiles[0][Global.POP_ACTION_FILE_FIELD_FILE];
	}

	public string GetFileUrlWithFileNode(JSONNode file)
	{
		return file.GetValueAsString(Global.FILE_FIELD_FILE_URL);
	}

	/// <summary>
	/// The file's preview_image is itself an image with a file.
	/// </summary>
	public string GetPreviewImageUrlWithFileNode(JSONNode file)
	{
		return file == null ? null : file[Global.FILE_FIELD_PREVIEW_IMAGE].GetImageUrl();
	}

	public string GetFileUrlWithPopActionNode(JSONNode popAction)
	{
		return GetFileUrlWithFileNode(GetFileNodeWithPopActionNode(popAction));
	}

	public string GetPopThumbnailImageUrl(JSONNode pop)
	{
		return Global.GetPopImageThumbnailUrl(pop);
	}

	/// <summary>
	/// Works on any node with an owner, pop or pop action.
	/// </summary>
	public string GetOwnerDisplayNameWithPopActionNode(JSONNode node)
	{
		return node == null ? null : GetDisplayName(node[Global.POP_ACTION_FIELD_OWNER]);
	}

	/// <summary>
	/// The first file's URL when the action is the AR bundle action this device loads for the pop
	/// type; otherwise null.
	/// </summary>
	public string GetArBundleFileUrl(JSONNode popAction, string popActionType, string popType, bool isBigScreen)
	{
		if (!string.Equals(popActionType, GetArBundlePopActionType(popType, isBigScreen)))
		{
			return null;
		}
		return GetFileUrlWithPopActionNode(popAction);
	}

	/// <summary>
	/// Bundles are built per platform, with separate ones for big screens; every pop type uses the
	/// same ones.
	/// </summary>
	public string GetArBundlePopActionType(string popType, bool isBigScreen = false)
	{
		if (Application.platform == RuntimePlatform.Android)
		{
			return isBigScreen ? Global.VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_ANDROID_BIGSCREEN : Global.VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_ANDROID;
		}
		return isBigScreen ? Global.VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_IOS_BIGSCREEN : Global.VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_IOS;
	}

	#endregion

	#region Server calls

	/// <summary>
	/// Asks for the view and like counts of the pop (or pop action, by resource) with this id.
	/// </summary>
	public void GetViewAndLike(string id, OnRequestFinishedDelegate callback, string resource)
	{
		if (resource == null)
		{
			resource = Global.RESOURCE_NAME_POPS;
		}
		RestStore.Instance.SendJSONRequest(RestStore.serverUrlV1_0 + resource + "/" + id + "?$select=" + Global.POP_FIELD_VIEW_COUNT + "," + Global.POP_FIELD_LIKE_COUNT, HTTPMethods.Get, null, null, callback);
	}

	/// <summary>
	/// The count requests ask for one row; the caller reads the total from Content-Range. Pops
	/// are counted as the user's pop list shows them.
	/// </summary>
	public void GetPopCountByUser(OnRequestFinishedDelegate callback)
	{
		RestStore.Instance.SendJSONRequest(Main.ROOT + "/pop_overview?owner_id=" + PlayerPrefs.GetString(Global.PLAYER_PREFS_USERNAME_KEY) + "&pop_type[in]=" + string.Join(",", validPopTypes.ToArray()) + "&$top=1", HTTPMethods.Get, null, null, callback);
	}

	/// <summary>
	/// The friends collection answers with the signed-in user's friends, as the friend list asks.
	/// </summary>
	public void GetFriendCountByUser(OnRequestFinishedDelegate callback)
	{
		RestStore.Instance.SendJSONRequest(Global.HostPath + "friends?$top=1", HTTPMethods.Get, null, null, callback);
	}

	/// <summary>
	/// The likes the user has given pops, from the histories.
	/// </summary>
	public void GetLikeCountByUser(OnRequestFinishedDelegate callback)
	{
		RestStore.Instance.SendJSONRequest(Global.GetHistoriesOnPopsUri(Global.VOCAB_ID_ACTION_TYPE_LIKE) + "&$top=1", HTTPMethods.Get, null, null, callback);
	}

	public string GetVersion()
	{
		Main main = FindObjectOfType<Main>();
		return main != null ? main.mAppVersion : Application.version;
	}

	#endregion

	#region Navigation and dialogs

	/// <summary>
	/// Pushes the screen that shows a pop of this type and hands it the pop. An age-restricted pop
	/// goes through the age check first, unless a birthday is already stored for the user (the age
	/// check stores it only at 18 or older). A pop opened straight from its unique image goes back
	/// to the root, past the list it skipped.
	/// </summary>
	public static void GoToPopDetail(JSONNode pop, bool imageIsUnique = false, NavigationController.OnGameObjectShown onShown = null, NavigationController.OnGameObjectInstantiated onInstantiated = null)
	{
		NavigationController navigationController = FindObjectOfType<NavigationController>();
		if (pop == null || navigationController == null)
		{
			return;
		}

		if (IsAgeRestricted(pop) && !PlayerPrefs.HasKey(Global.PLAYER_PREFS_BIRTHDAY_KEY + PlayerPrefs.GetString(Global.PLAYER_PREFS_USERNAME_KEY)))
		{
			navigationController.PushGameObject("Prefabs/VerifyAgeViewController", true, null, delegate(GameObject gameObject) {
				VerifyAgeViewController verifyAgeViewController = gameObject.GetComponent<VerifyAgeViewController>();
				if (verifyAgeViewController != null)
				{
					verifyAgeViewController.popNode = pop;
				}
			});
			return;
		}

		string popType = pop[Global.POP_FIELD_POP_TYPE].Value;
		string path = "Prefabs/ConsumeMultimediaPopPanel";
		if (popType == Global.VOCAB_ID_MESSAGE_BOARD)
		{
			path = "Prefabs/ActionPanel";
		}
		else if (popType == Global.VOCAB_ID_BUSINESS_CARD)
		{
			path = "Prefabs/BusinessCardViewController";
		}
		else if (popType == Global.VOCAB_ID_SNAP_AND_SHOP)
		{
			path = "Prefabs/ConsumeSnapAndShopViewController";
		}
		else if (popType == Global.VOCAB_ID_GALLERY)
		{
			path = "Prefabs/GalleryViewController";
		}
		else if (popType == Global.VOCAB_ID_COUPON)
		{
			path = "Prefabs/CouponPanel";
		}
		else if (popType == Global.VOCAB_ID_RICH_IMAGE && pop.GetPopAction(Global.VOCAB_ID_POP_ACTION_BUY_BUTTON) != null)
		{
			// Rich images made with a buy button; the others are multimedia pops.
			path = "Prefabs/ConsumeRichImageViewController";
		}

		navigationController.PushGameObject(path, true, onShown, delegate(GameObject gameObject) {
			foreach (ViewController viewController in gameObject.GetComponents<ViewController>())
			{
				viewController.shouldPopToRoot = imageIsUnique;
			}

			ActionPanel actionPanel = gameObject.GetComponent<ActionPanel>();
			if (actionPanel != null)
			{
				actionPanel.popImageUrl = Global.GetPopImageUrl(pop);
				actionPanel.popNode = pop;
			}
			ConsumeMultimediaPopPanel multimediaPopPanel = gameObject.GetComponent<ConsumeMultimediaPopPanel>();
			if (multimediaPopPanel != null)
			{
				multimediaPopPanel.popNode = pop;
			}
			ConsumeSnapAndShopViewController snapAndShopViewController = gameObject.GetComponent<ConsumeSnapAndShopViewController>();
			if (snapAndShopViewController != null)
			{
				snapAndShopViewController.popNode = pop;
			}
			ConsumeRichImageViewController richImageViewController = gameObject.GetComponent<ConsumeRichImageViewController>();
			if (richImageViewController != null)
			{
				richImageViewController.pop = pop;
			}
			CouponViewController couponViewController = gameObject.GetComponent<CouponViewController>();
			if (couponViewController != null)
			{
				couponViewController.popNode = pop;
			}
			GalleryViewController galleryViewController = gameObject.GetComponent<GalleryViewController>();
			if (galleryViewController != null)
			{
				galleryViewController.popJSONNode = pop;
			}

			if (onInstantiated != null)
			{
				onInstantiated(gameObject);
			}
		});
	}

	/// <summary>
	/// A pop action opened on its own is a gallery photo of the pop.
	/// </summary>
	public static void GoToPopActionDetail(JSONNode popAction, JSONNode pop, bool imageIsUnique)
	{
		NavigationController navigationController = FindObjectOfType<NavigationController>();
		if (popAction == null || navigationController == null)
		{
			return;
		}
		navigationController.PushGameObject("Prefabs/GalleryDetailViewController", true, null, delegate(GameObject gameObject) {
			GalleryDetailViewController galleryDetailViewController = gameObject.GetComponent<GalleryDetailViewController>();
			if (galleryDetailViewController != null)
			{
				galleryDetailViewController.shouldPopToRoot = imageIsUnique;
				galleryDetailViewController.item = GalleryItem.CreateItem(popAction);
				galleryDetailViewController.popJSONNode = pop;
			}
		});
	}

	/// <summary>
	/// Asks whether to request access; the delegate gets the button (0 cancel, 1 request) and the
	/// item.
	/// </summary>
	public static void ShowPermissionPopup(object item, Action<int, object> onButtonTapped, string messageKey)
	{
		Popup.Alloc().Init(LanguageManager.Instance.Get(messageKey), LanguageManager.Instance.Get("Cancel"), LanguageManager.Instance.Get("Request"), null, delegate(int index) {
			if (onButtonTapped != null)
			{
				onButtonTapped(index, item);
			}
		}, true);
	}

	/// <summary>
	/// Closes every open popup as if cancelled.
	/// </summary>
	public void ClearAlertViews()
	{
		foreach (Popup popup in FindObjectsOfType<Popup>())
		{
			popup.DismissWithClickedButtonIndex(0);
		}
	}

	public bool RectContainsScreenPoint(Vector3 screenPoint, Canvas canvas, RectTransform rectTransform, Camera camera)
	{
		if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay)
		{
			camera = null;
		}
		Vector2 localPoint;
		return RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, camera, out localPoint) && rectTransform.rect.Contains(localPoint);
	}

	/// <summary>
	/// The share failed because the Facebook app it needs is not installed.
	/// </summary>
	public bool IsFbAppNotInstalled(IShareResult result)
	{
		return result != null && !string.IsNullOrEmpty(result.Error) && result.Error.ToLower().Contains("install");
	}

	private static bool IsAgeRestricted(JSONNode pop)
	{
		JSONArray attributes = pop[Global.POP_FIELD_POP_ATTRIBUTES].AsArray;
		if (attributes != null)
		{
			foreach (JSONNode attribute in attributes)
			{
				if (attribute[Global.POP_ATTRIBUTES_FIELD_NAME].Value == POP_ATTRIBUTE_AGE_RESTRICTED)
				{
					return attribute.GetValueAsBool(Global.POP_ATTRIBUTES_FIELD_VALUE);
				}
			}
		}
		return false;
	}

	#endregion

	#region Serial unlock

	/// <summary>
	/// A recorded serial keeps the device on the serial's pop: this opens it again.
	/// </summary>
	public void PerformSerialAction()
	{
		PerformSerialActionForceToPop(Global.serialDetail);
	}

	/// <summary>
	/// Fetches the serial's pop (pop_id in its details) and shows it over the root screen.
	/// </summary>
	public void PerformSerialActionForceToPop(JSONNode serialDetail)
	{
		string popId = serialDetail.GetValueAsString(Global.POP_FIELD_POP_ID);
		if (string.IsNullOrEmpty(popId))
		{
			return;
		}
		Spinner.ShowStatic(false);
		Main.Instance.GetSinglePopFromServer(popId, delegate(HTTPRequest request, HTTPResponse response) {
			Spinner.HideStatic();
			if (HTTPStatus.IsError(request, response))
			{
				Popup.ShowWithOneButton(HTTPStatus.GetErrorDescription(request, response));
				return;
			}
			JSONNode pop = JSON.Parse(response.DataAsText);
			PlayerPrefs.SetString("current_pop_id", popId);
			PlayerPrefs.Save();
			NavigationController navigationController = FindObjectOfType<NavigationController>();
			if (navigationController.GameObjectAtIndex(1) == null)
			{
				GoToPopDetail(pop);
			}
			else
			{
				navigationController.PopToRootGameObject(false, delegate {
					GoToPopDetail(pop);
				});
			}
		});
	}

	public string GetSerialUnlockKey()
	{
		return Global.serialDetail.GetValueAsString("unlock_key");
	}

	#endregion

	#region Camera and Vuforia

	/// <summary>
	/// Returns whether the torch is on now.
	/// </summary>
	public bool ToggleTorch()
	{
		return SwitchTorchTo(!_isTorchOn);
	}

	/// <summary>
	/// Returns whether the torch is on now; a camera that refuses leaves it off.
	/// </summary>
	public bool SwitchTorchTo(bool isOn)
	{
		_isTorchOn = CameraDevice.Instance.SetFlashTorchMode(isOn) && isOn;
		return _isTorchOn;
	}

	/// <summary>
	/// Switches between the front and back cameras.
	/// </summary>
	public void TurnCamera(VuforiaRenderer.VideoBackgroundReflection reflection)
	{
		bool isFront = CameraDevice.Instance.GetCameraDirection() == CameraDevice.CameraDirection.CAMERA_FRONT;
		RestartCamera(isFront ? CameraDevice.CameraDirection.CAMERA_BACK : CameraDevice.CameraDirection.CAMERA_FRONT, reflection);
	}

	/// <summary>
	/// The tracker pauses while the camera restarts; the torch is off afterwards.
	/// </summary>
	public void RestartCamera(CameraDevice.CameraDirection direction, VuforiaRenderer.VideoBackgroundReflection reflection)
	{
		bool wasTrackerActive = IsTrackerActive();
		SetTrackerStart(false);
		CameraDevice.Instance.Stop();
		CameraDevice.Instance.Deinit();
		CameraDevice.Instance.Init(direction);
		SetCameraReflection(reflection);
		CameraDevice.Instance.Start();
		_isTorchOn = false;
		if (wasTrackerActive)
		{
			SetTrackerStart(true);
		}
	}

	public void SetCameraReflection(VuforiaRenderer.VideoBackgroundReflection reflection)
	{
		VuforiaRenderer.VideoBGCfgData config = VuforiaRenderer.Instance.GetVideoBackgroundConfig();
		config.reflection = reflection;
		VuforiaRenderer.Instance.SetVideoBackgroundConfig(config);
	}

	public static bool IsTrackerActive()
	{
		ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		return objectTracker != null && objectTracker.IsActive;
	}

	public static void SetTrackerStart(bool isStart)
	{
		ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		if (objectTracker == null)
		{
			return;
		}
		if (isStart)
		{
			objectTracker.Start();
		}
		else
		{
			objectTracker.Stop();
		}
	}

	public static void SetQCARBehaviourEnabled(bool isEnabled)
	{
		VuforiaBehaviour.Instance.enabled = isEnabled;
	}

	public static bool QCARBehaviourEnabled()
	{
		return VuforiaBehaviour.Instance.enabled;
	}

	/// <summary>
	/// The active data set with this name, or null.
	/// </summary>
	public static DataSet IsDataSetActivated(string dataSetName)
	{
		ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		if (objectTracker == null)
		{
			return null;
		}
		return objectTracker.GetActiveDataSets().FirstOrDefault(dataSet => GetDataSetName(dataSet) == dataSetName);
	}

	/// <summary>
	/// The name of the data set's files, e.g. ".../shop.xml" gives "shop".
	/// </summary>
	public static string GetDataSetName(DataSet dataSet)
	{
		return Path.GetFileNameWithoutExtension(dataSet.Path);
	}

	/// <summary>
	/// Names the data set files (.xml with its .dat) in an AR bundle folder after the pop, so data
	/// sets of different bundles never share a name.
	/// </summary>
	public static void RenameDataSetFiles(string folder, JSONNode pop)
	{
		string popId = pop.GetValueAsString(Global.POP_FIELD_POP_ID);
		if (string.IsNullOrEmpty(popId) || !Directory.Exists(folder))
		{
			return;
		}
		foreach (string xmlPath in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
		{
			string directory = Path.GetDirectoryName(xmlPath);
			string datPath = Path.ChangeExtension(xmlPath, ".dat");
			string newXmlPath = Path.Combine(directory, popId + ".xml");
			string newDatPath = Path.Combine(directory, popId + ".dat");
			if (File.Exists(datPath) && !File.Exists(newXmlPath) && !File.Exists(newDatPath))
			{
				File.Move(xmlPath, newXmlPath);
				File.Move(datPath, newDatPath);
			}
		}
	}

	#endregion

	#region Time, prefs, location

	/// <summary>
	/// Seconds since the Unix epoch, the unit of the server's expire_date.
	/// </summary>
	public static double Now()
	{
		return (DateTime.UtcNow - EPOCH).TotalSeconds;
	}

	/// <summary>
	/// Whole days, rounded up, until the date; "0" once it has passed.
	/// </summary>
	public static string DaysLeft(double expireDate)
	{
		return Math.Max(0, Math.Ceiling((expireDate - Now()) / SECONDS_PER_DAY)).ToString(CultureInfo.InvariantCulture);
	}

	public static string ConvertToDateString(long milliseconds)
	{
		return EPOCH.AddMilliseconds(milliseconds).ToLocalTime().ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Doubles are kept as text, since PlayerPrefs holds only floats. A missing key reads 0.
	/// </summary>
	public static double GetDouble(string key)
	{
		double value;
		return double.TryParse(PlayerPrefs.GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
	}

	public static void SetDouble(string key, double value)
	{
		PlayerPrefs.SetString(key, value.ToString("R", CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Calls back once with the device's latitude and longitude, or with an error text. Only the
	/// phones have a location service; elsewhere it reports it disabled.
	/// </summary>
	public IEnumerator GetLocationCoroutine(Action<float, float, string> onFinish, float timeout)
	{
#if (UNITY_IOS || UNITY_ANDROID) && !UNITY_EDITOR
		if (Input.location.isEnabledByUser)
		{
			Input.location.Start();
			float waited = 0f;
			while (Input.location.status == LocationServiceStatus.Initializing && waited < timeout)
			{
				yield return new WaitForSeconds(0.5f);
				waited += 0.5f;
			}
			bool isRunning = Input.location.status == LocationServiceStatus.Running;
			LocationInfo location = Input.location.lastData;
			Input.location.Stop();
			if (isRunning)
			{
				IsLocationDirty = false;
				onFinish(location.latitude, location.longitude, null);
			}
			else
			{
				onFinish(0f, 0f, LanguageManager.Instance.Get("LocationUnavailable"));
			}
			yield break;
		}
#endif
		onFinish(0f, 0f, LanguageManager.Instance.Get("LocationDisabled"));
		yield break;
	}

	#endregion
}

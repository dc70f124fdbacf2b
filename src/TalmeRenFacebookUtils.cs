/*
 * Shares content to Facebook as an Open Graph story through a chain of asynchronous calls on the
 * scene's FacebookManager. Share obtains an app access token, and CreateAppLinkHostAndShare uses
 * it to create an app link host whose iOS, Android and web links point at urlTemplate plus the
 * reference id. The new host's id becomes the URL of an Open Graph object built from a title,
 * description and image, and PerformAction then publishes an action on that object. Each step
 * starts only from the previous step's callback, and a failure reports through ShareResultDelegate
 * with isSuccess false. FacebookManager is looked up with FindObjectOfType at each step.
 */
using System.Collections.Generic;

using Facebook.Unity;
using LitJson;
using SimpleJSON;
using UnityEngine;

public class TalmeRenFacebookUtils : MonoBehaviour {
	// Message board constants
	private static string FACEBOOK_OPEN_GRAPH_OBJECT_DEFAULT_VALUE_MESSAGE_BOARDS_TITLE = "Take a look at my Pop message board!";
	/// <summary>
	/// Description used for every Open Graph object crafted here, whatever the sharing type.
	/// </summary>
	private static string FACEBOOK_OPEN_GRAPH_OBJECT_DEFAULT_VALUE_MESSAGE_BOARDS_DESCRIPTION = "Join me at TalmeRen, an image-based networking platform!";
	// Post field constants
	private static string FIELD_VALUE_IOS_APP_NAME = "TalmeRen";
	private static int FIELD_VALUE_IOS_APP_STORE_ID = 0;
	// Android field constants
	private static string FIELD_VALUE_ANDROID_APP_NAME = "TalmeRen";
	private static string FIELD_VALUE_ANDROID_PACKAGE = "com.cynero.talmeren";
	/// <summary>
	/// Namespace passed both when creating the Open Graph object and when performing the action, so
	/// the two calls share it.
	/// </summary>
	private static string PEEPPOP_NAMESPACE_ON_FACEBOOK = "talmeren_production";
	public static string FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POP_MESSAGE_BOARDS = "message_boards";
	public static string FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS = "pops";
	public static string FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_GALLERY_PHOTO = "gallery_photo";
	public static string FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_SAY_SOMETHING = "say_something";
	/// <summary>
	/// Used as a urlTemplate; the reference id is appended directly, with no separator.
	/// </summary>
	public static string FIELD_VALUE_VIEW_POPS_URL_TEMPLATE = "talmeren://pages/view_pops/";
	public static string FIELD_VALUE_VIEW_POP_ACTIONS_URL_TEMPLATE = "talmeren://pages/view_pop_actions/";

	// Custom action types
	public static string FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_CREATE = "create";
	public static string FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE = "share";

	// Special field values
	private static string FIELD_NAME_ID = "id";

	// Fallback
	private static string WEB_FALLBACK_URL = "http://www.photoshare.example/download";

	/// <summary>
	/// Chooses the story title wording in GetStoryTitle; MessageBoardMessage and MessageBoardPop
	/// produce the same title.
	/// </summary>
	public enum SharingType {
		MessageBoardPop,
		MessageBoardMessage,
		GalleryPop,
		GalleryPhoto,
		SnapAndContactPop,
		ExtendedMediaPop,
		AugmentedRealityPop,
		ReadAlongPop,
		SnapAndShopPop
	}

	/// <summary>
	/// Receives isSuccess true only after the action is performed. On failure, error may be null or
	/// empty.
	/// </summary>
	public delegate void ShareResultDelegate(bool isSuccess, string error);

	public static void Share (
		string creatorName,
		string primaryReferenceId,
		ImageObject imgObj,
		SharingType type,
		string actionType,
		string objectType,
		Dictionary<string, string> extraParams,
		string urlTemplate,
		ShareResultDelegate theDelegate
	)
	{
		FacebookManager manager = GameObject.FindObjectOfType<FacebookManager>();

		manager.GetClientAccessToken(
			(IGraphResult tokenResult) => {
				// Text is returned only when the token result has no error. That JSON must then
				// hold an access_token field for the share to continue.
				string jsonString = GetTextFromResult(tokenResult);

				if (jsonString != null) {
					JSONNode jsonNode = JSONNode.Parse(jsonString);

					if (jsonNode != null) {
						JSONNode accessTokenNode = jsonNode["access_token"];

						if (accessTokenNode != null) {
							CreateAppLinkHostAndShare(
								creatorName,
								primaryReferenceId,
								imgObj,
								accessTokenNode.Value,
								type,
								actionType,
								objectType,
								extraParams,
								urlTemplate,
								theDelegate
							);

							// Returning here matters because the rest of the chain reports the
							// outcome itself; falling through would also report a failure.
							return;
						}
					}
				}

				// Reached when the result had an error, the body gave no node, or access_token was
				// missing. In the last two cases tokenResult.Error can be empty, so the failure
				// has no message.
				if (theDelegate != null) theDelegate(false, tokenResult.Error);
			}
		);
	}

	public static void CreateAppLinkHostAndShare (
		string creatorName,
		string primaryReferenceId,
		ImageObject imageObj,
		string appAccessToken,
		SharingType type,
		string actionType,
		string objectType,
		Dictionary<string, string> extraParams,
		string urlTemplate,
		ShareResultDelegate theDelegate
	)
	{
		// A missing token or reference id fails at once with a fixed message, before any request
		// is sent.
		if (appAccessToken != null) {
			if (primaryReferenceId != null) {
				CreateAppLinkHost(
					primaryReferenceId,
					appAccessToken,
					urlTemplate,
					(rawResult, error) => {
						// The id of the new app link host becomes the story object's URL. A failed
						// host creation or a missing id ends the share with the failure callback.
						string appLinkHostId = GetStringValueOfField(FIELD_NAME_ID, rawResult);
						if (!string.IsNullOrEmpty(error) || appLinkHostId == null) {
							if (theDelegate != null) theDelegate(false, error);
							return;
						}
						CreateOpenGraphObjectAndShare(
							creatorName,
							imageObj,
							appLinkHostId,
							type,
							actionType,
							objectType,
							extraParams,
							theDelegate
						);
					}
				);
			} else {
				if (theDelegate != null) theDelegate(false, "Create App Link Host - Primary reference ID is null.");
			}
		} else {
			if (theDelegate != null) theDelegate(false, "Create App Link Host - App access token is null.");
		}
	}

	public static void CreateOpenGraphObjectAndShare (
		string creatorName,
		ImageObject imgObj,
		string appLinkHostId,
		SharingType type,
		string actionType,
		string objectType,
		Dictionary<string, string> extraParams,
		ShareResultDelegate theDelegate
	)
	{
		JsonData openGraphMessageBoard = CraftOpenGraphMessageBoard(creatorName, imgObj, appLinkHostId, type, extraParams);

        FacebookManager manager = GameObject.FindObjectOfType<FacebookManager>();
		// The Open Graph object is created with the signed-in user's token, not the app token used
		// for the link host.
		CreateOpenGraphObject(openGraphMessageBoard, AccessToken.CurrentAccessToken.TokenString, manager, objectType,
			(rawResult, error) => {
				// Any non-null raw result goes on to PerformAction, even if it holds no string id;
				// in that case the id passed is null.
				if (rawResult != null) {
					string openGraphObjectId = GetStringValueOfField(FIELD_NAME_ID, rawResult);
					PerformAction(openGraphObjectId, actionType, objectType, theDelegate);
				} else {
					if (theDelegate != null) theDelegate(false, error);
				}
			}
		);
	}

	/// <summary>
	/// Parses jsonObjectString with LitJson and returns the field only when the root is an object
	/// holding that field as a string. {"id":"42"} gives "42", while {"id":42}, a missing field or
	/// null input give null.
	/// </summary>
	public static string GetStringValueOfField(string field, string jsonObjectString)
	{
		string value = null;

		if (jsonObjectString != null)
		{
			JsonData jd = JsonMapper.ToObject(jsonObjectString);

			if (jd != null && jd.IsObject && jd.ContainsKey(field))
			{
				JsonData jdField = jd[field];
				if (jdField != null)
				{
					if (jdField.IsString)
					{
						value = (string)jdField;
					}
				}
			}
		}

		return value;
	}

	public static string GetTextFromResult(IGraphResult result)
	{
		string value = null;

		// Success is judged by Error alone, so an empty Error returns RawResult even when that is
		// null.
		if (string.IsNullOrEmpty(result.Error))
		{
			// Success
			Debug.Log("Success Response");

			value = result.RawResult;
		} else {
			// Error
			Debug.Log("Failed Response:\n" + result.Error);
		}

		return value;
	}

	private static JsonData CraftOpenGraphMessageBoard(
		string creatorName,
		ImageObject imgObj,
		string appLinkHostId,
		SharingType type,
		Dictionary<string, string> extraParams
	)
	{
        // The object's URL is the Graph object base reference followed by the app link host id.
        string urlId = FacebookManager.FACEBOOK_OBJECT_API_BASE_REFERENCE + appLinkHostId;

		return CraftOpenGraphObject(GetStoryTitle(type, creatorName, extraParams), FACEBOOK_OPEN_GRAPH_OBJECT_DEFAULT_VALUE_MESSAGE_BOARDS_DESCRIPTION, urlId, imgObj);
	}

	private static JsonData CraftOpenGraphObject(
		string title,
		string description,
		string url,
		ImageObject imgObj
	)
	{
		JsonData openGraphMessageBoard = new JsonData();
		openGraphMessageBoard[FacebookManager.FIELD_NAME_TITLE] = title;
		openGraphMessageBoard[FacebookManager.FIELD_NAME_DESCRIPTION] = description;
		openGraphMessageBoard[FacebookManager.FIELD_NAME_URL] = url;
		openGraphMessageBoard[FacebookManager.FIELD_NAME_IMAGE] = imgObj.url;
		// A width or height of zero is left out of the object.
		if (imgObj.width != 0) openGraphMessageBoard["og:image:width"] = imgObj.width;
		if (imgObj.height != 0) openGraphMessageBoard["og:image:height"] = imgObj.height;

		return openGraphMessageBoard;
	}

	private static void CreateOpenGraphObject(JsonData openGraphMessageBoard, string facebookUserAccessToken, FacebookManager manager, string objectType, System.Action<string, string> theDelegate)
	{
        // The object is created in the app's namespace under objectType, with the all-friends
        // privacy level. theDelegate receives the raw result and the error.
        manager.CreateUserOwnedOpenGraphObject(
            PEEPPOP_NAMESPACE_ON_FACEBOOK,
            objectType,
            FacebookManager.FIELD_VALUE_PRIVACY_LEVEL_ALL_FRIENDS,
            openGraphMessageBoard,
            facebookUserAccessToken,
            theDelegate
        );
	}

	private static void CreateAppLinkHost(string primaryReferenceId, string clientAccessToken, string urlTemplate, System.Action<string, string> theDelegate)
	{
		Dictionary<string, JsonData> dict = CraftAppLinkHost(urlTemplate, primaryReferenceId);

		FacebookManager facebookManger = GameObject.FindObjectOfType<FacebookManager>();

		// With no FacebookManager in the scene, no request is sent.
		if (facebookManger == null)
		{
			return;
		}

		facebookManger.CreateAppLinkHost(
		    primaryReferenceId,
		    clientAccessToken,
		    dict,
		    theDelegate
		);
	}

	private static Dictionary<string, JsonData> CraftAppLinkHost(string urlTemplate, string primaryReferenceId)
	{
		// A null id gives a null dictionary; CreateAppLinkHostAndShare already rejects a null id
		// before reaching here.
		if (primaryReferenceId == null)
		{
			return null;
		}

		string constructedLink = urlTemplate + primaryReferenceId;
        
		//set it as the iphone app link
		JsonData supportedIosPlatform = new JsonData();
		JsonData iosAppLink = CreateIosAppLink(constructedLink, FIELD_VALUE_IOS_APP_NAME, FIELD_VALUE_IOS_APP_STORE_ID);
		// Add turns the new JsonData into an array, so each mobile platform is sent as a
		// one-element list while the web entry stays a single object.
		supportedIosPlatform.Add(iosAppLink);

		//set it as the android app link
		JsonData supportedAndroidPlatform = new JsonData();
		JsonData androidAppLink = CreateAndroidAppLink(constructedLink, FIELD_VALUE_ANDROID_APP_NAME, FIELD_VALUE_ANDROID_PACKAGE);
		supportedAndroidPlatform.Add(androidAppLink);

		JsonData webLink = CreateWebObject(WEB_FALLBACK_URL, true);

		Dictionary<string, JsonData> dict = new Dictionary<string, JsonData>();
		dict.Add(FacebookManager.PLATFORM_NAME_IOS, supportedIosPlatform);
		dict.Add(FacebookManager.PLATFORM_NAME_ANDROID, supportedAndroidPlatform);
		dict.Add(FacebookManager.PLATFORM_WEB, webLink);

		return dict;
    }

	private static JsonData CreateWebObject(string url, bool shouldFallback)
	{
		JsonData webObject = new JsonData();
		webObject[FacebookManager.FIELD_NAME_URL] = url;
		webObject[FacebookManager.FIELD_WEB_FALLBACK] = shouldFallback;

		return webObject;
	}

	private static JsonData CreateAndroidAppLink(string url, string appName, string packageName)
	{
		JsonData androidAppLink = new JsonData();
		androidAppLink[FacebookManager.FIELD_NAME_URL] = url;
		// The app name and package written here come from the class constants.
		androidAppLink[FacebookManager.FIELD_NAME_APP_NAME] = FIELD_VALUE_ANDROID_APP_NAME;
		androidAppLink[FacebookManager.FIELD_NAME_PACKAGE] = FIELD_VALUE_ANDROID_PACKAGE;

		return androidAppLink;
	}

	private static JsonData CreateIosAppLink(string url, string appName, int appStoreId)
	{
		JsonData iosAppLink = new JsonData();
		iosAppLink[FacebookManager.FIELD_NAME_URL] = url;
		// The app name written here comes from the class constant; the store id comes from the
		// argument.
		iosAppLink[FacebookManager.FIELD_NAME_APP_NAME] = FIELD_VALUE_IOS_APP_NAME;
		iosAppLink[FacebookManager.FIELD_NAME_APP_STORE_ID] = appStoreId;

		return iosAppLink;
	}

	private static void PerformAction(string openGraphObjectId, string actionType, string objectType, ShareResultDelegate theDelegate)
	{
		// The action has no location, tags or extra targets, is flagged as an action and notifies
		// the user.
		List<string> additionalTargetIds = null;
		List<string> additionalTags = null;
		string actionLocationId = null;
		bool isAction = true;
		bool shouldNotifyUser = true;

		FacebookManager manager = GameObject.FindObjectOfType<FacebookManager>();
        manager.PerformAction(
            PEEPPOP_NAMESPACE_ON_FACEBOOK,
            actionType,
            objectType,
            openGraphObjectId,
            actionLocationId,
            additionalTags,
            additionalTargetIds,
            isAction,
            shouldNotifyUser,
			(rawResult, error) => 
			{
				// Success needs both a non-null raw result and a null error.
				if (rawResult == null || error != null)
				{
					if (theDelegate != null) theDelegate(false, error);
				}
				else
				{
					if (theDelegate != null) theDelegate(true, error);
				}
			}
        );
    }

	private static string GetPopTypeString(SharingType type)
	{
		// A type not listed in the switch leaves the empty string.
		string value = string.Empty;

		switch (type)
		{
			case SharingType.AugmentedRealityPop: value = "Augmented Reality Pop"; break;
			case SharingType.ExtendedMediaPop: value = "Extended Media Pop"; break;
			case SharingType.GalleryPhoto: value = "Gallery Image"; break;
			case SharingType.GalleryPop: value = "Gallery Pop"; break;
			case SharingType.MessageBoardMessage:
			case SharingType.MessageBoardPop: value = "Say Something Pop"; break;
			case SharingType.ReadAlongPop: value = "Read Along Pop"; break;
			case SharingType.SnapAndContactPop: value = "Snap & Contact Pop"; break;
			case SharingType.SnapAndShopPop: value = "Snap & Shop Pop"; break;
		}

		return value;
	}

	private static string GetStoryTitle(SharingType type, string creatorName, Dictionary<string, string> extraParams)
	{
		string value = string.Empty;
		switch (type)
		{
			case SharingType.MessageBoardPop:
			case SharingType.MessageBoardMessage:
			case SharingType.GalleryPop:
			case SharingType.GalleryPhoto:
			case SharingType.SnapAndContactPop:
			case SharingType.ExtendedMediaPop:
			case SharingType.AugmentedRealityPop:
			case SharingType.ReadAlongPop:
				// For example, creator "Creator" with GalleryPhoto gives "Creator's Gallery Image
				// by TalmeRen".
				value = creatorName + "'s " + GetPopTypeString(type) + " by TalmeRen";
				break;

			// Snap and Shop
			case SharingType.SnapAndShopPop:
				// Without extraParams, SnapAndShopPop uses the same wording as the other types.
				if (extraParams == null)
				{
					value = creatorName + "'s " + GetPopTypeString(type) + " by TalmeRen";
				}
				else
				{
					string productName = "This product";
					string price = "this price";
					
					if (extraParams != null)
					{
						// An absent "product_name" or "price" keeps its default value.
						if (extraParams.ContainsKey("product_name")) productName = extraParams["product_name"];
						if (extraParams.ContainsKey("price")) price = extraParams["price"];
					}

					// A null or empty product name falls back to "This product". Price has no such
					// check, so a null price leaves nothing between "at " and ".".
					if (productName == null || string.Equals(productName, string.Empty))
					{
						productName = "This product";
					}

					// For example, "Lamp" and "$10" give "Lamp is only at $10. You can download
					// TalmeRen to check out the full price list".
					value = productName + " is only at " + price + ". You can download TalmeRen to check out the full price list";
				}
				break;
		}

		return value;
	}
}

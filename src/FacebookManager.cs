/*
 * Runs a Unity component that publishes to the Facebook Graph API, either through raw BestHTTP
 * requests or through the Facebook Unity SDK. The share entry points store the pending share in
 * instance fields, subscribe to the static permission-verify events and to
 * FacebookAccountUpgradeManager's events, and then call PrepareFacebookAccount. When that manager
 * reports success, failure or a token, CheckPermission reads me/permissions and asks for
 * publish_actions if it is not granted. The outcome raises the static verify events, whose
 * handlers call ExecuteShare. ExecuteShare reads the stored fields, picks a path by `format` and
 * then resets `format`, so the fields must hold their values until that point.
 */
using BestHTTP;
using LitJson;
using SimpleJSON;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using Facebook.Unity;
using UnityEngine;

public class FacebookManager : MonoBehaviour
{
    /// <summary>
    /// ResetPostFormat and GetPostFormat fall back to this. It is also enum value 0, so a `format`
    /// field that was never set already equals it.
    /// </summary>
    private const FacebookManager.PostFormat DEFAULT_POST_FORMAT = FacebookManager.PostFormat.CustomOpenGraphStory;

	/// <summary>
	/// Every raw request is this base plus an endpoint without a leading slash, plus "?" and a
	/// query string, for example base + "me/photos?url=...".
	/// </summary>
	private string GRAPH_API_URI = "https://graph.facebook.com/";
	private string ABOUT_ME_RESOURCE_ENDPOINT = "me";
	private string OPEN_GRAPH_OBJECTS_RESOURCE_ENDPOINT = "me/objects";
	private string APP_LINK_HOSTS_RESOURCE_ENDPOINT = "app/app_link_hosts";

	/// <summary>
	/// Query keys and separators used when building Graph API query strings by concatenation.
	/// </summary>
	private string FIELD_NAME_FB_EXPLICITLY_SHARED = "fb:explicitly_shared";
	private string FIELD_NAME_ACCESS_TOKEN = "access_token";
	private string FIELD_NAME_MESSAGE = "message";
	private string FIELD_NAME_USER_GENERATED = "user_generated";
	private string FIELD_NAME_VALUE = "value";
	private string FIELD_NAME_PRIVACY = "privacy";
	private string FIELD_NAME_OBJECT = "object";
	private string FIELD_NAME_ID = "id";
	private string FIELD_NAME_NAME = "name";
	private string AMPERSAND = "&";
	private string POPS_OBJECT_TYPE = "pops";
	private string FACEBOOK_APP_NAMESPACE = "YOUR_FACEBOOK_APP_NAMESPACE";
	private string appId = "YOUR_FACEBOOK_APP_ID";

	public static string FIELD_VALUE_PRIVACY_LEVEL_ALL_FRIENDS = "ALL_FRIENDS";

	public static string FACEBOOK_OBJECT_API_BASE_REFERENCE = "http://fb.me/"; 

	/// <summary>
	/// PerformAction also uses IMAGE and URL to build indexed keys such as image[0][url].
	/// </summary>
	public static string FIELD_NAME_IMAGE = "image";
	public static string FIELD_NAME_URL = "url";
	public static string FIELD_NAME_APP_NAME = "app_name";
	public static string FIELD_NAME_PACKAGE = "package";
	public static string FIELD_NAME_TITLE = "title";
	public static string FIELD_NAME_DESCRIPTION = "description";
	public static string FIELD_WEB_FALLBACK = "should_fallback";
	public static string PLATFORM_NAME_IOS = "ios";
	public static string PLATFORM_NAME_ANDROID = "android";
	public static string PLATFORM_WEB = "web";
	public static string FIELD_NAME_APP_STORE_ID = "app_store_id";


	/// <summary>
	/// VerifyClient joins these into a client-credentials query for the oauth/access_token
	/// endpoint.
	/// </summary>
	protected static string VERIFY_CLIENT_GRANT_TYPE = "grant_type";
	protected static string VERIFY_CLIENT_GRANT_TYPE_CLIENT_CREDENTIALS = "client_credentials";
	protected static string VERIFY_TOKEN_QUERY_PARAMETER_ACCESS_TOKEN = "access_token";
	protected static string VERIFY_CLIENT_CLIENT_ID = "client_id";
	protected static string VERIFY_CLIENT_CLIENT_SECRET = "client_secret";
	protected static string VERIFY_CLIENT_RESOURCE_ENDPOINT = "oauth/access_token";

	/// <summary>
	/// VerifyClient returns without making a request if either of these is null.
	/// </summary>
	protected static string PROVIDER_APP_CLIENT_ID = "YOUR_FACEBOOK_APP_ID";
	protected static string PROVIDER_APP_CLIENT_SECRET = "YOUR_FACEBOOK_APP_SECRET";

	/// <summary>
	/// Cached by the Instance getter on first access.
	/// </summary>
	private static FacebookManager mInstance = null;
	
	/// <summary>
	/// Never assigned.
	/// </summary>
	private SimpleJSON.JSONNode popActionNode;
	private int width;			
	private int height;
	/// <summary>
	/// These fields, down to caption, hold one pending share from its entry point until
	/// ExecuteShare reads them. Starting another share before then overwrites them.
	/// </summary>
	private string creatorDisplayName;
	private string creatorUsername;
	private string primaryReferenceId;
	private string objectType;
	private string urlTemplate;
	private ImageObject imgObj;
    private TalmeRenFacebookUtils.SharingType sharingType;
	private string actionType;
	private Dictionary<string, string> sharingExtraParams;
	/// <summary>
	/// Chooses the path ExecuteShare takes. Only PublishSinglePhotoStory and ShowFeedDialog set it;
	/// the pop, message-board and gallery entry points rely on it being at the default.
	/// </summary>
	private PostFormat format;
	private string photoUrl;
	private string caption;

	/// <summary>
	/// The verify events are static, so every subscribed handler hears every outcome.
	/// GetPermissionsCallback and LoginWithPublishActionsCallback raise them, and each handler
	/// unsubscribes itself on the first outcome it receives.
	/// </summary>
	public delegate void OnPublicActionsPermissionVerifySuccess();
	public static event FacebookManager.OnPublicActionsPermissionVerifySuccess OnPublicActionsPermissionVerifySuccessEvent;
	public delegate void OnPublicActionsPermissionVerifyFailed(string error);					
	public static event FacebookManager.OnPublicActionsPermissionVerifyFailed OnPublicActionsPermissionVerifyFailedEvent;
	/// <summary>
	/// GetPostFormat casts an integer to this enum, so member order fixes the meaning: 0
	/// CustomOpenGraphStory, 1 SinglePhotoStory, 2 NoPost, 3 FeedDialog. ExecuteShare has no branch
	/// for NoPost, so that format only resets.
	/// </summary>
	public enum PostFormat
	{
		CustomOpenGraphStory,
		SinglePhotoStory,
		NoPost,
		FeedDialog
	}

    /// <summary>
    /// The result callbacks are built once, on first use, and reused by every later share. They
    /// only show a popup and hide the spinner, so they read no per-share state.
    /// </summary>
    private static TalmeRenFacebookUtils.ShareResultDelegate mShareToFbCheckerCallback;
    private static Action<string, string> mSinglePhotoStoryCallback;


	/// <summary>
	/// The first access looks up a GameObject named "Facebook Manager" and caches its component.
	/// GameObject.Find returns null when no such object exists, and the GetComponent call on that
	/// null then throws.
	/// </summary>
	public static FacebookManager Instance
	{
		get
		{
			if(mInstance == null) 
			{
				GameObject aGameObject = GameObject.Find("Facebook Manager");
				mInstance = aGameObject.GetComponent<FacebookManager>();
			}
			return mInstance;
		}
	}

	
	/// <summary>
	/// Does nothing, and never calls the delegate, if the action name, object type or object id is
	/// null or there is no current access token. For example, namespace "ns", action "share", type
	/// "pops" and id "42" with explicit sharing give a POST to the base +
	/// "me/ns:share?pops=42&amp;fb:explicitly_shared=true&amp;access_token=...".
	/// </summary>
	public void PerformAction(
		string facebookApplicationNamespace,
		string actionName,
		string objectType,
		string objectId,
		string message,
		List<string> mentionTags,
		List<string> imageURLs,
		bool userGenerated,
		bool explicitlyShared,
		Action<string, string> theDelegate)
	{
		if (actionName != null && objectType != null && objectId != null && AccessToken.CurrentAccessToken != null) 
		{
			string aResourceEndpoint = ABOUT_ME_RESOURCE_ENDPOINT + "/" + facebookApplicationNamespace + ":" + actionName;
			
			// explicitlyShared is written as lowercase "true" or "false", and the object id and
			// token are percent-encoded.
			string aQueryString = objectType + "=" + Uri.EscapeDataString(objectId) +
				AMPERSAND + FIELD_NAME_FB_EXPLICITLY_SHARED + "=" + (explicitlyShared == false ? "false" : "true") +
				AMPERSAND + FIELD_NAME_ACCESS_TOKEN + "=" + Uri.EscapeDataString(AccessToken.CurrentAccessToken.TokenString);
			
			// Each mention tag is appended with a leading space. A null message first becomes
			// empty, so tags ["a","b"] produce " @[a] @[b]", and a message key is then always
			// sent.
			if (mentionTags != null)
			{
				if (message == null) {
					message = string.Empty;
				}
				foreach (string aMentionTag in mentionTags)
				{
					message += " @[" + aMentionTag + "]";
                }
			}
			
			if (message != null)
			{
				aQueryString += AMPERSAND + FIELD_NAME_MESSAGE + "=" + Uri.EscapeDataString(message);
			}
			
			// Images are numbered from 0. The user_generated value comes from bool-to-string
			// concatenation, so it is "True" or "False", unlike the lowercase explicitly_shared
			// value above.
			if (imageURLs != null)
			{
				int aIndex = 0;
				foreach (string aImageURL in imageURLs)
				{
					aQueryString += AMPERSAND + FIELD_NAME_IMAGE + "[" + aIndex + "][" + FIELD_NAME_URL + "]=" + Uri.EscapeDataString(aImageURL);
					aQueryString += AMPERSAND + FIELD_NAME_IMAGE + "[" + aIndex + "][" + FIELD_NAME_USER_GENERATED + "]=" + userGenerated;
					aIndex++;
				}
			}
	
			// Every parameter travels in the URL; the request body is a single zero byte.
			StartCoroutine(
				RequestCoroutine(GRAPH_API_URI + aResourceEndpoint + "?" + aQueryString, HTTPMethods.Post, new byte[1], theDelegate));
		}
	}

	/// <summary>
	/// If any argument is null the method returns without a request, and the delegate is never
	/// called. The privacy string is wrapped as JSON, so "ALL_FRIENDS" becomes
	/// {"value":"ALL_FRIENDS"}, and that JSON and the payload JSON are each percent-encoded.
	/// </summary>
	public void CreateUserOwnedOpenGraphObject(string facebookApplicationNamespace, string objectType, string privacy, JsonData payload, string facebookUserAccessToken, Action<string, string> theDelegate) 
	{
		if (facebookApplicationNamespace != null && objectType != null && privacy != null && payload != null && facebookUserAccessToken != null)
		{
			JsonData aPrivacyJsonData = new JsonData();
			aPrivacyJsonData[FIELD_NAME_VALUE] = privacy;
			
			string aResourceEndpoint = OPEN_GRAPH_OBJECTS_RESOURCE_ENDPOINT + "/" + facebookApplicationNamespace + ":" + objectType;
			string aQueryString = FIELD_NAME_ACCESS_TOKEN + "=" + Uri.EscapeDataString(facebookUserAccessToken) +
				AMPERSAND + FIELD_NAME_PRIVACY + "=" + Uri.EscapeDataString(aPrivacyJsonData.ToJson()) +
				AMPERSAND + FIELD_NAME_OBJECT + "=" + Uri.EscapeDataString(payload.ToJson());

            // The log line replaces the token with *** through MaskAccessToken.
            Debug.Log("Create Custom Open Graph Object query:" + MaskAccessToken(aQueryString, facebookUserAccessToken));

			aResourceEndpoint += "?" + aQueryString;
			
			StartCoroutine(RequestCoroutine(GRAPH_API_URI + aResourceEndpoint, HTTPMethods.Post, new byte[1], theDelegate));
		}
	}

	/// <summary>
	/// The name and the token are placed first. Each app-link entry then adds key=JSON text of its
	/// value, in the dictionary's enumeration order, and a null appLinks adds nothing. No argument
	/// is checked, so the request is always sent.
	/// </summary>
	public void CreateAppLinkHost(string name, string clientAccessToken, Dictionary<string, JsonData> appLinks, Action<string, string> theDelegate) 
	{
		string aQueryString = FIELD_NAME_ACCESS_TOKEN + "=" + clientAccessToken + AMPERSAND + FIELD_NAME_NAME + "=" + name;
		if (appLinks != null) 
		{
			var appLinkKeys = appLinks.Keys;
			foreach (var appLinkKey in appLinkKeys) 
			{
				var appLinkValue = appLinks[appLinkKey];
				aQueryString += AMPERSAND + appLinkKey + "=" + appLinkValue.ToJson();
			}
		}

		Debug.Log("Create App Link Hosts query:" + MaskAccessToken(aQueryString, clientAccessToken));

		StartCoroutine(RequestCoroutine(GRAPH_API_URI + APP_LINK_HOSTS_RESOURCE_ENDPOINT + "?" + aQueryString, HTTPMethods.Post, new byte[1], theDelegate));
	}

	/// <summary>
	/// Replaces every occurrence of the token, so "access_token=abc&amp;name=x" with token "abc"
	/// becomes "access_token=***&amp;name=x". A null or empty query or token returns the query
	/// unchanged.
	/// </summary>
	private static string MaskAccessToken(string query, string token)
	{
		if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(token))
		{
			return query;
		}
		return query.Replace(token, "***");
	}

	/// <summary>
	/// Must be run with StartCoroutine. The delegate receives (body, null) when the request
	/// finished with a status below 400, and (body, status message) for any other state that has a
	/// response. It receives (null, null) when there is no response at all. A null postData leaves
	/// the request body unset.
	/// </summary>
	public IEnumerator RequestCoroutine(
		string url, 
		HTTPMethods method, 
		byte[] postData, 
		Action<string, string> theDelegate)
    {
		HTTPRequest req = null; 

		req = new HTTPRequest(new Uri(url), method);
		if (postData != null)
		{
			req.RawData = postData;
		}
		req.Send();
		// BestHTTP's HTTPRequest is itself an enumerator, so running it as a nested coroutine
		// suspends this one until the request ends.
		yield return StartCoroutine(req);

		// A finished request that returned, for example, 404 or 500 falls to the else branch with
		// its response message as the error.
		if(req.State == HTTPRequestStates.Finished && req.Response != null && req.Response.StatusCode < 400) 
		{
			if (theDelegate != null) 
			{
				theDelegate(req.Response.DataAsText, null);
			}
		} 
		else 
		{
			if (theDelegate != null) 
			{
				if (req.Response != null) 
				{
					theDelegate(req.Response.DataAsText, req.Response.Message);
				} 
				else 
				{
					theDelegate(null, null);
				}
			}
		}
	}

	/// <summary>
	/// Sends a GET through FB.API to the oauth/access_token endpoint with the client id, client
	/// secret and the client_credentials grant type, and passes the result to theDelegate. If
	/// either credential is null the method returns, and the delegate is never called.
	/// </summary>
	public void VerifyClient(
		FacebookDelegate<IGraphResult> theDelegate) 
	{
		string aProviderAppClientId = PROVIDER_APP_CLIENT_ID;
		if (aProviderAppClientId == null) 
		{
			return;
		}
		
		string aProviderAppClientSecret = PROVIDER_APP_CLIENT_SECRET;
		if (aProviderAppClientSecret == null) 
		{
			return;
		}
	
		string aQueryParameters = 
			VERIFY_CLIENT_CLIENT_ID + "=" + aProviderAppClientId +
			AMPERSAND +	VERIFY_CLIENT_CLIENT_SECRET + "=" + aProviderAppClientSecret + 
			AMPERSAND + VERIFY_CLIENT_GRANT_TYPE + "=" + VERIFY_CLIENT_GRANT_TYPE_CLIENT_CREDENTIALS;
		
		Facebook.Unity.FB.API(VERIFY_CLIENT_RESOURCE_ENDPOINT + "?" + aQueryParameters, HttpMethod.GET, theDelegate);
	}

	/// <summary>
	/// Forwards straight to VerifyClient, so the delegate receives that request's result.
	/// </summary>
	public void GetClientAccessToken(
		FacebookDelegate<IGraphResult> theDelegate) 
	{
		string aFacebookAccessToken = null;
		VerifyClient(theDelegate);
	}

	/// <summary>
	/// Subscriptions add up: each call adds another handler. Every handler below removes all three
	/// after the first event it gets, so one account-preparation outcome is handled per
	/// registration.
	/// </summary>
	private void RegisterFacebookAccountUpgradeManagerEvents()
	{
		FacebookAccountUpgradeManager.OnUpgradeAccountSuccess += OnUpgradeAccountSuccess;
		FacebookAccountUpgradeManager.OnUpgradeAccountFailed += OnUpgradeAccountFailed;
		FacebookAccountUpgradeManager.OnGetFacebookTokenEvent += OnGetFacebookToken;
	}

	private void UnregisterFacebookAccountUpgradeManagerEvents()
	{
		FacebookAccountUpgradeManager.OnUpgradeAccountSuccess -= OnUpgradeAccountSuccess;
		FacebookAccountUpgradeManager.OnUpgradeAccountFailed -= OnUpgradeAccountFailed;
		FacebookAccountUpgradeManager.OnGetFacebookTokenEvent -= OnGetFacebookToken;
	}

	/// <summary>
	/// Both upgrade outcomes, and a token event, lead to the same permission check. The share flow
	/// therefore continues whether or not the upgrade succeeded; only success also shows a popup.
	/// </summary>
	public void OnUpgradeAccountSuccess(HTTPRequest request, HTTPResponse response) 
	{
		CheckPermission();
		UnregisterFacebookAccountUpgradeManagerEvents();
		Popup.Alloc().Init(LanguageManager.Instance.Get("AccountUpgradeSuccessWithFb"), LanguageManager.Instance.Get("Close"), null, null, null);
	}

	public void OnUpgradeAccountFailed(HTTPRequest request, HTTPResponse response) 
	{
		CheckPermission();
		UnregisterFacebookAccountUpgradeManagerEvents();
	}

	public void OnGetFacebookToken(string token) 
	{
		CheckPermission();
		UnregisterFacebookAccountUpgradeManagerEvents();
	}

	/// <summary>
	/// Reads the user's permissions through the SDK; the answer decides between raising success and
	/// asking for publish_actions.
	/// </summary>
	private void CheckPermission() 
	{
		Debug.Log("Checking granted permissions...");
		FB.API("me/permissions", HttpMethod.GET, GetPermissionsCallback);
	}
		
	/// <summary>
	/// An error or a logged-out state raises the failed event, with the error or with null.
	/// Otherwise the code scans data for an entry whose permission is "publish_actions" and whose
	/// status is "granted". For example,
	/// {"data":[{"permission":"publish_actions","status":"declined"}]} matches nothing and leads to
	/// a publish login prompt.
	/// </summary>
	private void GetPermissionsCallback (IGraphResult result) 
	{
		if (result.Error != null) 
		{
			Debug.Log("Error Response:\n" + result.Error);
			if (OnPublicActionsPermissionVerifyFailedEvent != null) 
			{
				OnPublicActionsPermissionVerifyFailedEvent(result.Error);
			}
			return;
		}
		else if (!FB.IsLoggedIn) 
		{
			Debug.Log("Login cancelled by Player");
			if (OnPublicActionsPermissionVerifyFailedEvent != null) 
			{
				OnPublicActionsPermissionVerifyFailedEvent(null);
			}
			return;
		}

		Debug.Log("result " + result);
		string aRawResult = result.RawResult;

		bool aHasPermission = false;
		if (aRawResult != null)
		{
			JsonData aJsonData = JsonMapper.ToObject(aRawResult);
			if (aJsonData != null)
			{
				aJsonData = aJsonData["data"];
				
				// if we have permissions
				if (aJsonData != null && aJsonData.IsArray)
				{
					for (int i = 0; i < aJsonData.Count; i++) 
					{
						JsonData aPermissionData = aJsonData[i];
						JsonData aPermissionName = aPermissionData["permission"];
						JsonData aPermissionStatus = aPermissionData["status"];

						if (aPermissionName != null && aPermissionName.IsString &&
						    aPermissionStatus != null && aPermissionStatus.IsString &&
						    string.Equals((string)aPermissionName, "publish_actions") && string.Equals((string)aPermissionStatus, "granted")) 
						{
							if (OnPublicActionsPermissionVerifySuccessEvent != null) 
							{
								OnPublicActionsPermissionVerifySuccessEvent();
							}
							return;
						}
					}
				}
			}
		}				
		
		// Reached when no granted entry was found, when RawResult is null, or when data is missing
		// or not an array.
		List<string> aPermissions = new List<string>() { "publish_actions" };
		
		FB.LogInWithPublishPermissions(
			aPermissions, 
			LoginWithPublishActionsCallback);
	}

	/// <summary>
	/// Any result that has no error and leaves the user logged in counts as success. The granted
	/// permissions in the result are not inspected here.
	/// </summary>
	private void LoginWithPublishActionsCallback (ILoginResult result) 
	{
		if (result.Error != null) 
		{
			if (OnPublicActionsPermissionVerifyFailedEvent != null) 
			{
				OnPublicActionsPermissionVerifyFailedEvent(result.Error);
			}
			return;
		}
		else if (!FB.IsLoggedIn) 
		{
			if (OnPublicActionsPermissionVerifyFailedEvent != null) 
			{
				OnPublicActionsPermissionVerifyFailedEvent(null);
			}
			return;
		}
		else
		{
			if (OnPublicActionsPermissionVerifySuccessEvent != null) 
			{
				OnPublicActionsPermissionVerifySuccessEvent();
			}
		}
	}

    private const string GUEST_DISPLAY_NAME = "A Guest";

	/// <summary>
	/// Decides by the current player's user_type in PlayerPrefs, not by the node. An anonymous
	/// player therefore gets the guest name even when the node belongs to someone else.
	/// </summary>
	private string GetCreatorDisplayName(JSONNode node) 
	{
		string aCreatorDisplayName = string.Empty;
		if (PlayerPrefs.GetInt("user_type") == (int)Global.UserType.Anonymous) 
		{
            aCreatorDisplayName = GUEST_DISPLAY_NAME;
		}
		else 
		{
            aCreatorDisplayName = Global.GetOwnerDisplayName(node);
		}
		return aCreatorDisplayName;
	}

    /// <summary>
    /// Returns silently if either node is null. The ids and the creator come from popActionNode and
    /// the image from popNode. sharingParams must contain sharing_type, object_type and
    /// url_template, because a Dictionary indexer throws on a missing key. The action type is
    /// always the share action.
    /// </summary>
    public void ShareMessageBoardMessageToFb(JSONNode popNode, JSONNode popActionNode, Dictionary<string, object> sharingParams, Dictionary<string, string> sharingExtraParams)
    {
        if (popNode == null || popActionNode == null)
        {
            return;
        }

        this.creatorDisplayName = this.GetCreatorDisplayName(popActionNode);
        this.creatorUsername = popActionNode.GetUsername();

        this.primaryReferenceId = popActionNode["pop_action_id"].Value;
        this.sharingType = (TalmeRenFacebookUtils.SharingType)sharingParams["sharing_type"];
        this.actionType = TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE;
        this.objectType = (string)sharingParams["object_type"];
        this.urlTemplate = (string)sharingParams["url_template"];

        this.imgObj = new ImageObject(popNode, ImageObject.ParamType.PopNode);

        this.sharingExtraParams = sharingExtraParams;

        this.RegisterPublicActionsPermissionVerifyEvents();
        this.RegisterFacebookAccountUpgradeManagerEvents();
        FacebookAccountUpgradeManager.Instance.PrepareFacebookAccount();
    }


    /// <summary>
    /// Reads everything from popNode. Unlike the message-board path, this one also takes the action
    /// type from sharingParams["action_type"].
    /// </summary>
    public void SharePopToFB(JSONNode popNode, Dictionary<string, object> sharingParams, Dictionary<string, string> sharingExtraParams)
    {
        if (popNode == null)
        {
            return;
        }

        this.creatorDisplayName = this.GetCreatorDisplayName(popNode);
        this.creatorUsername = popNode.GetUsername();

        this.primaryReferenceId = popNode["pop_id"].Value;
        this.sharingType = (TalmeRenFacebookUtils.SharingType)sharingParams["sharing_type"];
        this.actionType = (string)sharingParams["action_type"];
        this.objectType = (string)sharingParams["object_type"];
        this.urlTemplate = (string)sharingParams["url_template"];

        this.imgObj = new ImageObject(popNode, ImageObject.ParamType.PopNode);

        this.sharingExtraParams = sharingExtraParams;

        this.RegisterPublicActionsPermissionVerifyEvents();
        this.RegisterFacebookAccountUpgradeManagerEvents();
        FacebookAccountUpgradeManager.Instance.PrepareFacebookAccount();
    }

	/// <summary>
	/// Uses the fixed gallery photo type, the fixed pop-action URL template and the caller's width
	/// and height. sharingExtraParams is not assigned here, so it keeps whatever an earlier share
	/// left in it.
	/// </summary>
	public void ShareGalleryImageToFB(JSONNode popActionNode, int width, int height)
	{
		if (popActionNode == null)
		{
			return;
		}

		this.creatorDisplayName = this.GetCreatorDisplayName(popActionNode);
        this.creatorUsername = popActionNode.GetUsername();
		this.primaryReferenceId = popActionNode["pop_action_id"].Value;
        this.sharingType = TalmeRenFacebookUtils.SharingType.GalleryPhoto;
		this.actionType = TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE;
		this.objectType = TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_GALLERY_PHOTO;
		this.urlTemplate = TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POP_ACTIONS_URL_TEMPLATE;

		this.imgObj = new ImageObject();
		imgObj.url = Global.GetPopActionImageUrl(popActionNode);
		imgObj.width = width;
		imgObj.height = height;

		this.RegisterPublicActionsPermissionVerifyEvents();
		this.RegisterFacebookAccountUpgradeManagerEvents();
		FacebookAccountUpgradeManager.Instance.PrepareFacebookAccount();
	}
	
	/// <summary>
	/// Unsubscribes first, so a later verify event from another flow does not rerun this share. If
	/// the creator is the current registered user and no display_name is cached, the name is
	/// fetched before sharing, and ExecuteShare runs whether or not the fetch succeeds. Every other
	/// case shares right away with the stored name.
	/// </summary>
	private void PermissionVerifySuccess() 
	{
		Debug.Log("PermissionVerifySuccess");
		this.UnregisterPublicActionsPermissionVerifyEvents();
        if (this.creatorUsername == PlayerPrefs.GetString("username"))
		{
			if (PlayerPrefs.GetInt("user_type") != (int)Global.UserType.Anonymous) 
			{
				string aDisplayName = PlayerPrefs.GetString("display_name");
				if (string.IsNullOrEmpty(aDisplayName))
				{
					RestStore.Instance.SendJSONRequest("https://api.photoshare.example/app/users/" + this.creatorUsername, HTTPMethods.Get, null, null, (request, response) =>
					{
						if (!HTTPStatus.IsError(request, response))
						{
							string aEntity = response.DataAsText;
							// A response without display_name keeps the name chosen by
							// GetCreatorDisplayName; a found name is also cached in PlayerPrefs
							// for later shares.
							JSONNode aJSONNode = JSONNode.Parse(aEntity);
							if (aJSONNode != null) 
							{
								aJSONNode = aJSONNode["display_name"];
								if (aJSONNode != null) 
								{
									this.creatorDisplayName = aJSONNode.Value;
									PlayerPrefs.SetString("display_name", aJSONNode.Value);
									PlayerPrefs.Save();
								}
							}
						}
						ExecuteShare();
					},0, true);
				}
				else        
				{
					ExecuteShare();
				}
			}
            else
            {
				ExecuteShare();
            }
        }
        else
        {
			ExecuteShare();
        }
    }
	
	/// <summary>
	/// A null error leaves the localized message followed by a trailing space. The pending share
	/// fields stay as they are, and only the format is reset.
	/// </summary>
	private void PermissionVerifyFailed(string error)
	{
		UnregisterPublicActionsPermissionVerifyEvents();
		Popup.Alloc().Init(LanguageManager.Instance.Get("FacebookVerifyPublishActionsPermissionsFailed") + " " + error, LanguageManager.Instance.Get("Close"), null, null, null);
		ResetPostFormat();
		Spinner.Instance.Hide();
	}

	/// <summary>
	/// These are instance handlers on static events, so they must be removed on every outcome;
	/// otherwise they keep running for later, unrelated shares.
	/// </summary>
	private void RegisterPublicActionsPermissionVerifyEvents()
	{
		FacebookManager.OnPublicActionsPermissionVerifySuccessEvent += this.PermissionVerifySuccess;
		FacebookManager.OnPublicActionsPermissionVerifyFailedEvent += this.PermissionVerifyFailed;
	}
	
	private void UnregisterPublicActionsPermissionVerifyEvents()
	{
		FacebookManager.OnPublicActionsPermissionVerifySuccessEvent -= this.PermissionVerifySuccess;
		FacebookManager.OnPublicActionsPermissionVerifyFailedEvent -= this.PermissionVerifyFailed;
	}
	
	/// <summary>
	/// Each branch is tested separately, and a value with no branch (NoPost or an unnamed cast
	/// value) runs nothing. The reset afterwards means the next share is a custom story unless its
	/// entry point sets the format again.
	/// </summary>
	private void ExecuteShare()
	{
		if (format == PostFormat.CustomOpenGraphStory)
		{
			ExecuteShareCustomOpenGraphStory();
		}
		if (format == PostFormat.SinglePhotoStory)
		{
			ExecuteShareSinglePhotoStory();
		}
		if (format == PostFormat.FeedDialog)
		{
			ExecuteShowFeedDialog();
		}
		ResetPostFormat();
	}

	private void ResetPostFormat()
	{
		format = DEFAULT_POST_FORMAT;
	}

	/// <summary>
	/// Copies the pending fields into locals, then passes them to TalmeRenFacebookUtils.Share along
	/// with the cached result callback.
	/// </summary>
	private void ExecuteShareCustomOpenGraphStory()
	{
		string aCreatorDisplayName = creatorDisplayName;
		string aPrimaryReferenceId = primaryReferenceId;
		ImageObject aImgObj = imgObj;
		TalmeRenFacebookUtils.SharingType aSharingType = sharingType;
		string aActionType = actionType;
		string aObjectType = objectType;
		Dictionary<string, string> aSharingExtraParams = sharingExtraParams;
		string aUrlTemplate = urlTemplate;
		if (mShareToFbCheckerCallback == null) 
		{
			mShareToFbCheckerCallback = (bool shareSuccess, string error) =>
			{
				if (shareSuccess)
				{
					Popup.Alloc().Init(LanguageManager.Instance.Get("FacebookShareSucceeded"), LanguageManager.Instance.Get("Close"), null, null, null);
				}
				else
				{
					Popup.Alloc().Init(LanguageManager.Instance.Get("FacebookShareFailed") + " " + error, LanguageManager.Instance.Get("Close"), null, null, null);
				}
				Spinner.Instance.Hide();
			};
		}
		TalmeRenFacebookUtils.Share(aCreatorDisplayName, aPrimaryReferenceId, aImgObj, aSharingType, aActionType, aObjectType, aSharingExtraParams, aUrlTemplate, mShareToFbCheckerCallback);
	}

	/// <summary>
	/// Stores the photo and caption, then starts the same permission flow. The upload itself
	/// happens in ExecuteShareSinglePhotoStory once permission is verified.
	/// </summary>
	public void PublishSinglePhotoStory(string photoUrl, string caption)
	{
		format = PostFormat.SinglePhotoStory;
		this.photoUrl = photoUrl;
		this.caption = caption;
		RegisterPublicActionsPermissionVerifyEvents();
		RegisterFacebookAccountUpgradeManagerEvents();
		FacebookAccountUpgradeManager.Instance.PrepareFacebookAccount();
	}

	/// <summary>
	/// Requires a current access token; a null token throws here. The caption, URL and token are
	/// each percent-encoded into the query string.
	/// </summary>
	private void ExecuteShareSinglePhotoStory()
	{
		string aResourceEndpoint = "me/photos";
		string aQueryString = "url=" + Uri.EscapeDataString(photoUrl);
		// A null caption would make Uri.EscapeDataString throw; GetCaption returns empty rather
		// than null.
		aQueryString += AMPERSAND + "caption=" + Uri.EscapeDataString(caption);
		aQueryString += AMPERSAND + FIELD_NAME_ACCESS_TOKEN + "=" + Uri.EscapeDataString(AccessToken.CurrentAccessToken.TokenString);
		string url = GRAPH_API_URI + aResourceEndpoint + "?" + aQueryString;
		HTTPMethods method = HTTPMethods.Post;
		if(mSinglePhotoStoryCallback == null)
		{
			// A null error with a body counts as success; a request with no response (both values
			// null) shows the failure popup.
			mSinglePhotoStoryCallback = (string rawResult, string error) =>
			{
				if (error == null && rawResult != null)
				{
					Popup.Alloc().Init(LanguageManager.Instance.Get("FacebookShareSucceeded"), LanguageManager.Instance.Get("Close"), null, null, null);
				}
				else
				{
					Popup.Alloc().Init(LanguageManager.Instance.Get("FacebookShareFailed") + " " + error, LanguageManager.Instance.Get("Close"), null, null, null);
				}
				Spinner.Instance.Hide();
			};
		}
		// A null postData means no RawData is set; the URL, caption and token all travel in the
		// query string.
		StartCoroutine(RequestCoroutine(url, method, null, mSinglePhotoStoryCallback));
	}

	/// <summary>
	/// Returns the default for null attributes or a null facebook_post_format. For example,
	/// {"facebook_post_format":1} gives SinglePhotoStory. The cast does no range check, so 7 yields
	/// an unnamed value that ExecuteShare matches to nothing.
	/// </summary>
	public static PostFormat GetPostFormat(JSONNode jsonAttributes)
	{
		FacebookManager.PostFormat aPostFormat = DEFAULT_POST_FORMAT;
		if (jsonAttributes != null)
		{
			JSONNode aPostFormatValue = jsonAttributes["facebook_post_format"];
			if (!aPostFormatValue.IsNull())
			{
				aPostFormat = (FacebookManager.PostFormat)aPostFormatValue.AsInt;
			}
		}
		return aPostFormat;
	}

	/// <summary>
	/// Picks caption_en, caption_zh or caption_zhcn by the selected language, so "zh" style
	/// Traditional Chinese reads caption_zh. Any other language, or a missing value, gives an empty
	/// string and never null.
	/// </summary>
	public static string GetCaption(JSONNode jsonAttributes)
	{
        string selectedLanguage = LanguageManager.GetSelectedLanguage();
		string aCaption = null;

		if(selectedLanguage == LanguageManager.ENGLISH_LANGUAGE)
		{
			aCaption = jsonAttributes.GetValueAsString("caption_en");
		}
		if(selectedLanguage == LanguageManager.TRADITIONAL_CHINESE_LANGUAGE)
		{
			aCaption = jsonAttributes.GetValueAsString("caption_zh");
		}
		if(selectedLanguage == LanguageManager.SIMPLIFIED_CHINESE_LANGUAGE)
		{
			aCaption = jsonAttributes.GetValueAsString("caption_zhcn");
		}
		if (aCaption == null)
		{
			aCaption = string.Empty;
		}
		return aCaption;
	}

	/// <summary>
	/// Stores the photo and caption and runs the permission flow with FeedDialog, so ExecuteShare
	/// ends in ExecuteShowFeedDialog.
	/// </summary>
	public void ShowFeedDialog(string photoUrl, string caption)
	{
		format = PostFormat.FeedDialog;
		this.photoUrl = photoUrl;
		this.caption = caption;
		RegisterPublicActionsPermissionVerifyEvents();
		RegisterFacebookAccountUpgradeManagerEvents();
		FacebookAccountUpgradeManager.Instance.PrepareFacebookAccount();
	}

	private void ExecuteShowFeedDialog()
	{
		Dictionary<string, string[]> aQuery = null;
	}

	/// <summary>
	/// share the texture to facebook.
	/// </summary>
	/// <returns>The photo.</returns>
	/// <param name="texture">Texture.</param>
	/// <param name="hashTag">Hash tag.</param>
	/// <param name="callback">Callback.</param>
	public IEnumerator SharePhoto(Texture2D texture, string hashTag, FacebookDelegate<IShareResult> callback)
	{
		// save the texture.
		byte[] aPng = texture.EncodeToPNG();
		// Always writes to the same file under persistentDataPath, replacing the image from any
		// earlier share.
		string aFileName = Application.persistentDataPath + "/shareTex.png";
		File.WriteAllBytes(Application.persistentDataPath + "/shareTex.png", aPng);
		// Waits until the path overload has handed the file to the SDK.
		yield return StartCoroutine(SharePhoto(aFileName, hashTag, callback));
	}

	/// <summary>
	/// share the photo to facebook.
	/// </summary>
	/// <returns>The photo.</returns>
	/// <param name="path">Path.</param>
	/// <param name="hashTag">Hash tag.</param>
	/// <param name="callback">Callback.</param>
	public IEnumerator SharePhoto(string path, string hashTag, FacebookDelegate<IShareResult> callback)
	{
		// Polls up to 20 times at 0.1 s intervals, about two seconds. A file that appears after
		// 0.35 s is found after four waits. FB.SharePhoto is called even if the file never
		// appears.
		int aCount = 0;
		while (!File.Exists(path)) 
		{
			if (aCount >= 20)
				break;
			yield return new WaitForSeconds(0.1f);
			aCount++;
		}
		FB.SharePhoto(path, hashTag, callback);
	}
}

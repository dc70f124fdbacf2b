/*
 * Signs users in through Facebook and the app's own token service in a Unity scene, and opens pop
 * and pop-action screens from Facebook app links. Awake starts the Facebook SDK, whose init
 * callback reports the session state and fetches any app link; a link is either acted on at once
 * or parked in unhandledDeepLinkId until HandlePreviousDeepLinks replays it. A Facebook login
 * result passes through a coroutine that stores the Facebook token and, for a normal login, posts
 * it to the auth URL for exchange. StoreAuthenticationInfo keeps the reply's tokens and identity
 * claims in PlayerPrefs, and authenticateStateChangeDelegate hears 0, 1 or 2 as sign-in
 * progresses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Facebook.Unity;
using BestHTTP;
using SimpleJSON;
using System.Text;

public class LoginManager : MonoBehaviour
{
	/// <summary>
	/// Token endpoint shared by the Facebook exchange, refresh and client-credentials requests
	/// below.
	/// </summary>
	private const string AUTH_URL = Global.DOMAIN_URL + "cynero/auth";
	private const string REVOKE_TOKEN_URL = Global.DOMAIN_URL + "cynero/token/revoke";
	/// <summary>
	/// Sent Base64-encoded in the Basic Authorization header of every request to the auth and
	/// revoke URLs.
	/// </summary>
	private const string BASIC = "CLIENT_ID:CLIENT_SECRET";
	/// <summary>
	/// Cached Facebook token; GetFBToken fills it from the FBToken preference when it is still
	/// null.
	/// </summary>
	private string mFBToken;

	public enum DeepLinkType {
		Pop,
		PopAction,
	}

	private const string DEEP_LINK_VIEW_POPS_PREFIX = "talmeren://pages/view_pops/";
	private const string DEEP_LINK_VIEW_POP_ACTIONS_PREFIX = "talmeren://pages/view_pop_actions/";

	public string debugDeepLinkId = string.Empty;

	/// <summary>
	/// Id of an app link that arrived before the app could open it; HandlePreviousDeepLinks replays
	/// it, and it is cleared by logout and by each server fetch.
	/// </summary>
	public string unhandledDeepLinkId;
	/// <summary>
	/// Tells HandlePreviousDeepLinks which fetch to replay for unhandledDeepLinkId.
	/// </summary>
	public DeepLinkType deepLinkType;

	#region UnifiedAuthService OnCallback

	public delegate void AuthenticateStateChangeDelegate(int state);
	/// <summary>
	/// Called with 0 when there is no Facebook session, on logout or on a failed exchange, with 1
	/// once a Facebook token is stored, and with 2 once a server access token is in place.
	/// </summary>
	public AuthenticateStateChangeDelegate authenticateStateChangeDelegate;

	public delegate void OnGetFBToken(string token);

	public static event OnGetFBToken onGetFBTokenEvent;

	/// <summary>
	/// Set when a successful login result starts a token exchange.
	/// </summary>
	private bool _haveReceivedFacebookAuthenticationCallback = false;
	private const int MAX_NUMBER_OF_TIMES_OF_WAIT = 10;
	/// <summary>
	/// Shared across coroutine runs; incremented before the half-second wait and reset to 0 before
	/// the result is acted on.
	/// </summary>
	private int _numberOfTimesOfWait = 0;

	#endregion

	#region Singleton

	private static LoginManager mInstance;
	/// <summary>
	/// Looks up the scene object named "Login Manager" on first use and caches its component;
	/// returns null while no such object exists, and keeps retrying on later calls.
	/// </summary>
	public static LoginManager Instance
	{
		get
		{
			if (mInstance == null)
			{
				// find the root game object manager
				GameObject loginManager = GameObject.Find("Login Manager");
				if (loginManager != null)
				{
					mInstance = loginManager.GetComponent<LoginManager>();
				}
			}

			return mInstance;
		}
	}
	#endregion

	void Awake ()
	{
		// SetInit runs once the SDK is ready; OnHideUnity runs whenever the Facebook UI hides or
		// shows the game.
		FB.Init(SetInit, OnHideUnity);

	}

	private void SetInit()
	{
		// Reports 2 only when Facebook has a session and a server access token is stored; a
		// Facebook session without one reports nothing.
		if(FB.IsLoggedIn) {
			if (PlayerPrefs.HasKey("access_token")) {
				if (authenticateStateChangeDelegate != null) {
					authenticateStateChangeDelegate(2);
				}
				Main main = Camera.main.GetComponent<Main>();
				main.CheckAndRegisterPushNotification();
			}
		} else {
			if (authenticateStateChangeDelegate != null) {
				authenticateStateChangeDelegate(0);
			}
		}

		// Asked on every init, so a link that launched the app is handled even if no one is signed
		// in yet.
		FB.GetAppLink(GetAppLinkCallback);
	}

	void OnApplicationPause(bool isPaused) {
	}

	/// <summary>
	/// Returns the text between the prefix and the first '?', or the end of the link. For a link
	/// made of the prefix followed by "42?x=1", questionMarkIndex is the prefix length plus 2, so
	/// the result is "42". The caller must already have checked that the link starts with the
	/// prefix.
	/// </summary>
	private string GetPrimaryReferenceId(string link, string prefix) {
		int questionMarkIndex = link.IndexOf("?");
		if (questionMarkIndex < 0) {
			questionMarkIndex = link.Length;
		}
		return link.Substring(prefix.Length, questionMarkIndex - prefix.Length);
	}

	/// <summary>
	/// True only when the navigation stack's first object carries a TabBarViewController, meaning
	/// the main tabbed screen is the root.
	/// </summary>
	bool IsFirstGameObjectTabBar() {
		TabBarViewController firstGameObject = null;
		NavigationController nc = FindObjectOfType<NavigationController>();
		if (nc != null) {
			GameObject go = nc.GameObjectAtIndex (0);
			if (go != null) {
				firstGameObject = go.GetComponent<TabBarViewController>();
			}
		}
		if (firstGameObject == null) {
			return false;
		}
		return true;
	}

	private void HandleViewPopsLink(string link) {
		string popId = GetPrimaryReferenceId(link, DEEP_LINK_VIEW_POPS_PREFIX);
		// The pop is fetched now only with a stored access token and the tab bar at the root;
		// otherwise the id is parked for HandlePreviousDeepLinks.
		if (PlayerPrefs.HasKey("access_token") && IsFirstGameObjectTabBar()) {
			GetDeepLinkPopFromServer(popId);
		} else {
			unhandledDeepLinkId = popId;
			deepLinkType = DeepLinkType.Pop;
		}
	}

	private void HandleViewPopActionsLink(string link) {
		string popActionId = GetPrimaryReferenceId(link, DEEP_LINK_VIEW_POP_ACTIONS_PREFIX);
		if (PlayerPrefs.HasKey("access_token") && IsFirstGameObjectTabBar()) {
			GetDeepLinkPopActionFromServer(popActionId);
		} else {
			unhandledDeepLinkId = popActionId;
			deepLinkType = DeepLinkType.PopAction;
		}
	}

	public void GetAppLinkCallback(IAppLinkResult result) {
		if (result == null) {
			return;
		}

		string link = result.Url;

		if (link != null) {
			Debug.Log("Got deep link call back: " + link);

			// The two prefix checks are independent, so a link matching neither is only logged.
			if (link.StartsWith(DEEP_LINK_VIEW_POPS_PREFIX)) {
				HandleViewPopsLink(link);
			}
			if (link.StartsWith(DEEP_LINK_VIEW_POP_ACTIONS_PREFIX)) {
				HandleViewPopActionsLink(link);
			}
		}
	}

	/// <summary>
	/// An empty or null id returns before the spinner is shown, so nothing is left to hide.
	/// </summary>
	public void GetDeepLinkPopActionFromServer(string popActionId) {
		if (string.IsNullOrEmpty(popActionId)) {
			return;
		}
		Spinner.Instance.Show();

		// The query selects only the linked action's parent pop and expands its images, owner
		// images, access entries, attributes and every action's files and owners, giving
		// "?$select=pop_pop_actions/pop&$expand=..." with the expansions joined by commas.
		string popPath = "pop_pop_actions/pop";
		string popActionPath = "/pop_pop_actions/pop_action";
		string contentOwnerFile = "/owner/profile_image/file";
		string selectString = "$select=" + popPath;
		string[] expands = {
			popPath + "/pop_images/image/file",
			popPath + popActionPath + "/pop_action_files/file/preview_image/file",
			popPath + popActionPath + contentOwnerFile,
			popPath + contentOwnerFile,
			popPath + "/access_control_entries",
			popPath + "/pop_attributes",
		};
		string expandString = "$expand=" + string.Join(",", expands);
		string[] queries = {
			selectString, expandString
		};
		string queryString = "?" + string.Join("&", queries);

		RestStore.Instance.SendJSONRequest(Global.DOMAIN_URL + "cynero/peeppop/1.0/pop_actions/" + popActionId + queryString, BestHTTP.HTTPMethods.Get, null, null, delegate(HTTPRequest request, HTTPResponse response) {
			if (!HTTPStatus.IsError(request, response)) {
				string responseString = response.DataAsText;
				try {
					JSONNode json = JSONNode.Parse(responseString);
					// The parent pop is read from the first pop_pop_actions entry of the reply.
					JSONNode pop = json["pop_pop_actions"][0]["pop"];
					if (pop != null) {
						// An accessible pop opens its detail screen, and the callback then
						// searches that pop's actions for the one whose pop_action_id matches the
						// link before opening it or asking for permission.
						if (Global.IsAccessible(pop)) {
							Utilities.GoToPopDetail(pop, false, delegate {
								JSONNode popActions = pop["pop_pop_actions"];
								JSONNode popAction = null;
								for (int i = 0; i < popActions.Count; i++) {
									popAction = popActions[i]["pop_action"];
									if (popAction["pop_action_id"].Value == popActionId) {
										break;
									}
								}

								if (popAction != null) {
									if (Global.IsAccessible(popAction)) {
										Utilities.GoToPopActionDetail(popAction, pop, false);
									} else {
										GalleryItem item = GalleryItem.CreateItem(popAction);
										// Button index 1 is the request button; it asks Main to
										// request access to the action.
										Utilities.ShowPermissionPopup(item, delegate(int buttonIndex, object theItem) {
											if (buttonIndex == 1) {
												Main mainScript = FindObjectOfType<Main>();
												mainScript.RequestPopActionAccess(item.popActionId);
											}
										}, "GalleryImageNeedPermissionMessage");
									}
								}
							}, null);
						} else {
							string popId = pop["pop_id"].Value;
							// When the pop itself is not accessible, the same popup flow requests
							// access to the whole pop instead.
							Utilities.ShowPermissionPopup(popId, delegate(int buttonIndex, object theItem) {
								if (buttonIndex == 1) {
									Main mainScript = FindObjectOfType<Main>();
									mainScript.RequestPopAccess(popId);
								}
							}, "NeedPermissionMessage");
						}
					}
				} catch (Exception ex) {
					Debug.Log("Exception caught in GetDeepLinkPopActionFromServer: " + ex.Message);
				}
			}
			// Runs for error responses too, so every Show above is paired with a Hide.
			Spinner.Instance.Hide();
		});
		// Cleared as soon as the request is sent, not when it succeeds, so a failed fetch is not
		// replayed.
		unhandledDeepLinkId = null;
	}
	public void GetDeepLinkPopFromServer(string popId) {
		Spinner.Instance.Show();
		// Fetches the pop with its images, attributes, access entries, owner image and each
		// action's files, owners and AR content in one request.
		RestStore.Instance.SendJSONRequest(Global.DOMAIN_URL + "cynero/peeppop/1.0/pops/" + popId + "?$expand=pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/owner/profile_image/file,owner/profile_image/file,pop_images/image/file,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content,access_control_entries", BestHTTP.HTTPMethods.Get, null, null, delegate(HTTPRequest request, HTTPResponse response) {
			if (!HTTPStatus.IsError(request, response)) {
				string responseString = response.DataAsText;
				JSONNode json = JSONNode.Parse(responseString);

				if (Global.IsAccessible(json)) {
					if (popId != null) {
						// Remembered as current_pop_id only when the pop is accessible and about
						// to be shown.
						PlayerPrefs.SetString("current_pop_id", popId);
						PlayerPrefs.Save();
					}
					Utilities.GoToPopDetail(json, false, null, null);
				} else {
					Popup.Alloc().Init(LanguageManager.Instance.Get("NeedPermissionMessage"),
						LanguageManager.Instance.Get("Cancel"), LanguageManager.Instance.Get("Request"), null,
						delegate(int theIndex) {
						// Index 1 is the "Request" button, which asks Main to request access to
						// the pop.
						if (theIndex == 1) {
							Main mainScript = FindObjectOfType<Main>();
							mainScript.RequestPopAccess(popId);
						}
					}, true);
				}
			}
			Spinner.Instance.Hide();
		});
		unhandledDeepLinkId = null;
	}

	/// <summary>
	/// Replays a link parked by HandleViewPopsLink or HandleViewPopActionsLink; each fetch clears
	/// unhandledDeepLinkId, so a second call does nothing.
	/// </summary>
	public void HandlePreviousDeepLinks () {
		if (!string.IsNullOrEmpty(unhandledDeepLinkId)) {
			if (deepLinkType == DeepLinkType.Pop) {
				GetDeepLinkPopFromServer(unhandledDeepLinkId);
			}
			if (deepLinkType == DeepLinkType.PopAction) {
				GetDeepLinkPopActionFromServer(unhandledDeepLinkId);
			}
		}
	}

	/// <summary>
	/// With isExchangeToken false the Facebook token is stored and announced but not exchanged for
	/// a server token. When a Facebook session already exists this call only logs out, so the
	/// caller must call again to show the login dialog.
	/// </summary>
	public void LoginFacebook (bool isExchangeToken = true)
	{
		if(!FB.IsLoggedIn) {
			FacebookDelegate<ILoginResult> AuthCallback =null;

			if(isExchangeToken)
			{
				AuthCallback = this.AuthCallback;
			}else{
				AuthCallback = UpgradeAccountOnAuthCallback;
			}

			List<string> permissions = new List<string>();
			permissions.Add("user_about_me");
			permissions.Add("user_birthday");
			FB.LogInWithReadPermissions(permissions, AuthCallback);
		} else {
			// if session is still open, then close it to make sure that next time user login, it will display the dialog
			LogoutFacebook();
		}
	}


	public void LogoutFacebook()
	{
		FB.LogOut();
	    // Reset so the next successful login result is allowed to start an exchange again.
	    _haveReceivedFacebookAuthenticationCallback = false;
		if (authenticateStateChangeDelegate != null) {
			authenticateStateChangeDelegate(0);
		}
	}

	/// <summary>
	/// When the result has no token yet or the SDK is not logged in, waits half a second once
	/// before going on with the same result.
	/// </summary>
	IEnumerator DoActionOnAuthCallbackAfterDelay(ILoginResult result, bool isExchangeToken = true) {
		// add some time to wait for facebook return access token
		if (result.AccessToken == null || !FB.IsLoggedIn) {
			if (_numberOfTimesOfWait < MAX_NUMBER_OF_TIMES_OF_WAIT) {
				_numberOfTimesOfWait++;
				yield return new WaitForSeconds(0.5f);
			}
		}

		// Shows the timeout popup only when the shared counter has reached 10.
		if (_numberOfTimesOfWait >= MAX_NUMBER_OF_TIMES_OF_WAIT) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("FacebookLoginFailedExceedMaxTimeWait"), LanguageManager.Instance.Get("Close"), null, null, null, true);
			_numberOfTimesOfWait = 0;
			yield break;
		}

		_numberOfTimesOfWait = 0;

		// This flag stops a second callback for the same sign-in from exchanging the token twice.
		// It is cleared only by LogoutFacebook and by a failed exchange in OnLoginTalmeRenFinish.
		if (!_haveReceivedFacebookAuthenticationCallback) {
			if (result.AccessToken != null && result.Error == null) {
				Debug.Log("FB Auth callback success");

				_haveReceivedFacebookAuthenticationCallback = true;

				// Kept in memory and in the FBToken preference, so GetFBToken and Reauthenticate
				// can reuse it after a restart.
				mFBToken = result.AccessToken.TokenString;
				PlayerPrefs.SetString("FBToken", mFBToken);
				PlayerPrefs.Save();

				if (authenticateStateChangeDelegate != null) {
					authenticateStateChangeDelegate(1);
				}

				if (onGetFBTokenEvent != null) {
					onGetFBTokenEvent(GetFBToken());
				}
				if (isExchangeToken) {
					// OnLoginTalmeRenFinish handles the server reply and hides the spinner shown
					// by AuthCallback.
					LoginWithFBToken(GetFBToken(), "facebook", new OnRequestFinishedDelegate(OnLoginTalmeRenFinish));
				}

			} else {
				// The failure branch hides the spinner itself because no server request follows.
				Spinner.Instance.Hide();
				Debug.Log("Facebook login call back\ntext: " + result.RawResult + "\nerror" + result.Error);

				// special for iOS
				bool handled = false;
				if (result.RawResult != null && !string.Equals(result.RawResult, string.Empty)) {
					SimpleJSON.JSONNode node = SimpleJSON.JSONNode.Parse(result.RawResult);
					if (node != null) {
						SimpleJSON.JSONNode accessTokenNode = node["access_token"];
						// A reply whose access_token has this exact marker value gets the separate
						// FbErrorMessage popup.
						if (accessTokenNode != null && string.Equals(accessTokenNode.Value, "NOT_USED_ON_IOS_FACEBOOK")) {
							Main.Instance.ShowPopup(LanguageManager.Instance.Get("FbErrorMessage"));
							handled = true;
						}
					}
				}

				if (!handled) {
					Main.Instance.ShowPopup(LanguageManager.Instance.Get("FbLoginError2"));
				}
			}
		}
	}

	private void AuthCallback(ILoginResult result)
	{
		if (!IsUserCancelled(result)) {
			Spinner.Instance.Show();
			// A cancelled login shows no spinner and just passes the current, possibly stored,
			// Facebook token to listeners.
			StartCoroutine(DoActionOnAuthCallbackAfterDelay(result));
		} else if (onGetFBTokenEvent != null) {
			onGetFBTokenEvent(GetFBToken());
		}
	}

	/// <summary>
	/// Treats the result as cancelled when its raw JSON has is_logged_in false, or an empty
	/// user_id, or an empty access_token. An empty or null raw result counts as not cancelled, so
	/// it goes on to the token checks in the coroutine.
	/// </summary>
	private bool IsUserCancelled(ILoginResult result)
	{
		string text = result.RawResult;
		bool isUserCancelled = false;
		if (!string.IsNullOrEmpty(text)) {
			SimpleJSON.JSONNode node = SimpleJSON.JSONNode.Parse(text);
			SimpleJSON.JSONNode isLoggedInNode = node["is_logged_in"];
			SimpleJSON.JSONNode userIdNode = node["user_id"];
			SimpleJSON.JSONNode accessTokenNode = node["access_token"];
			if ((isLoggedInNode != null && !isLoggedInNode.AsBool) || (userIdNode != null && string.IsNullOrEmpty(userIdNode.Value)) || (accessTokenNode != null && string.IsNullOrEmpty(accessTokenNode.Value))) {
				isUserCancelled = true;
			} 
		}
		return isUserCancelled;
	}

	private void UpgradeAccountOnAuthCallback(ILoginResult result)
	{
		if (!IsUserCancelled(result)) {
			Spinner.Instance.Show();
			StartCoroutine(DoActionOnAuthCallbackAfterDelay(result, false));
		} else if (onGetFBTokenEvent != null) {
			onGetFBTokenEvent(GetFBToken());
		}

	}

	/// <summary>
	/// Setting timeScale to 0 freezes time-based updates while the Facebook UI covers the game, and
	/// 1 resumes them.
	/// </summary>
	private void OnHideUnity(bool isGameShown)
	{
		if (!isGameShown) {
			Time.timeScale = 0;
		} else {
			Time.timeScale = 1;
		}
	}

	public void Logout() {
		Main main = Camera.main.GetComponent<Main>();
		main.mSearchStatus = Main.SEARCH_STATUS.not_start;
		main.shouldRefreshMyPopsUserProfile = true;
		main.shouldRefreshSettingsUserProfile = true;
		// Resetting the root to the login panel removes every screen above it.
		if (main != null && main.navigationController != null) {
			// remove all game objects from navigation controller
			main.navigationController.SetRootGameObject("Prefabs/LoginPanelV2");
		}

		// Sent before access_token is deleted below, because RevokeToken reads that key when it
		// builds the request; its reply is ignored.
		RevokeToken (delegate (HTTPRequest request, HTTPResponse response) {
		});

		PlayerPrefs.DeleteKey("is_anonymous");
		PlayerPrefs.DeleteKey("access_token");
		PlayerPrefs.DeleteKey("username");
		PlayerPrefs.DeleteKey("display_name");
		PlayerPrefs.DeleteKey("profile_image_url");
		PlayerPrefs.DeleteKey("is_from_fb");
		// HasKey guards only this key; DeleteKey on the others is harmless when they are absent.
		if (PlayerPrefs.HasKey("refresh_token")) {
			PlayerPrefs.DeleteKey("refresh_token");
		}
		PlayerPrefs.Save();

		LogoutFacebook();
		unhandledDeepLinkId = null;

		// Sign-out also clears the Facebook session, the parked link, saved coupons and AR data
		// sets, so nothing from this user is reused.
		Coupon.ClearSavedCoupons(); // also clean coupons bound to the user when log out

		ARManager.Instance.DeactivateAllDataSets();
	}


	public void RevokeToken(OnRequestFinishedDelegate callback)
	{
		// The wrapper lets callers pass null and still get a valid request callback.
		HTTPRequest request = new HTTPRequest(new Uri(REVOKE_TOKEN_URL), HTTPMethods.Post, delegate(HTTPRequest req, HTTPResponse resp) {
			if (callback != null) {
				callback(req, resp);
			}
		});

		string encoded64Basic = Base64Encode(BASIC);
		request.SetHeader("Authorization", "Basic " + encoded64Basic);
		request.SetHeader("Content-Type", "application/x-www-form-urlencoded");

		string accessToken = PlayerPrefs.GetString("access_token");
		// Sent as a form field; if no access token is stored, Unity's GetString yields an empty
		// string.
		request.AddField("token", accessToken);

		request.Send();

	}

	/// <summary>
	/// Sends a refresh-token grant when refreshToken is given, otherwise re-exchanges the stored
	/// Facebook token.
	/// </summary>
	public void Reauthenticate(OnRequestFinishedDelegate callback, string refreshToken = null) {
		LoginWithFBToken(GetFBToken(), "facebook", callback, refreshToken);
	}

	public OnRequestFinishedDelegate switchAccountCallback;

	/// <summary>
	/// The callback is held in a field because the single-callback overload below carries only
	/// OnSwitchAccountToFacebookFinish; a second call before the reply replaces the first callback.
	/// </summary>
	public void SwitchAccountToFacebookWithFBToken(OnRequestFinishedDelegate callback) {
		switchAccountCallback = callback;
		LoginWithFBToken(OnSwitchAccountToFacebookFinish);
	}

	public void LoginWithFBToken(OnRequestFinishedDelegate callback) {
		LoginWithFBToken(GetFBToken(), "facebook", callback);
	}

	/// <summary>
	/// With a refresh token this posts a refresh_token grant; otherwise it posts the Facebook token
	/// as an OAuth token-exchange grant with provider and audience. create_new_user is sent in both
	/// cases. A null callback sends the request without any reply handler.
	/// </summary>
	public void LoginWithFBToken (string FBToken, string provider, OnRequestFinishedDelegate callback, string refreshToken = null)
	{
		Debug.Log("Login with FB Token");

		HTTPRequest request = null;

		if (callback != null) {
			request = new HTTPRequest(new Uri(AUTH_URL), callback);
		} else {
			request = new HTTPRequest(new Uri(AUTH_URL));
		}
		string encoded64Basic = Base64Encode(BASIC);
		request.SetHeader("Authorization", "Basic " + encoded64Basic);
		request.SetHeader("Content-Type", "application/x-www-form-urlencoded");
		request.SetHeader("Accept", "application/json");

		request.MethodType = HTTPMethods.Post;
		if (refreshToken != null) {
			request.AddField("grant_type", "refresh_token");
			request.AddField("refresh_token", refreshToken);
		} else {
			request.AddField("token", FBToken);
			request.AddField("provider", provider);
			request.AddField("grant_type", "urn:ietf:params:oauth:grant-type:token-exchange");
			request.AddField("audience", "peeppop.cynero.example");
			request.AddField("token_type", "Bearer");
		}
		request.AddField("create_new_user", "true");

		request.Send();
	}

	public delegate void OnRequestSuccessDelegate(HTTPRequest req, HTTPResponse resp);
	public delegate void OnRequestFailureDelegate(HTTPRequest req, HTTPResponse resp);

	/// <summary>
	/// The target user is the username stored in PlayerPrefs; success or failure is chosen by
	/// HTTPStatus.IsError, and both delegates must be non-null.
	/// </summary>
	public void UpgradeAccount(string postBody, OnRequestSuccessDelegate success, OnRequestFailureDelegate failure) {
		string createUserURL = string.Format(Global.DOMAIN_URL + "cynero/users/{0}/upgrade_anonymous_user", PlayerPrefs.GetString("username"));
		Debug.Log("Upgrade user POST body " + postBody);
		byte[] rawData = Encoding.Default.GetBytes(postBody);

		RestStore.Instance.SendJSONRequest(createUserURL, HTTPMethods.Post, null, rawData, delegate(HTTPRequest req, HTTPResponse resp) {
			if (HTTPStatus.IsError(req, resp)) {
				failure(req, resp);
			} else {
				success (req, resp);
			}
		});
	}

	/// <summary>
	/// On success the reply's tokens are stored, the account is marked as Facebook and no longer
	/// anonymous, and push registration is retried. The saved callback runs on success and failure
	/// alike and is then cleared.
	/// </summary>
	private void OnSwitchAccountToFacebookFinish(HTTPRequest request, HTTPResponse response) {
		if (!HTTPStatus.IsError(request, response)) {
			string responseBody = response.DataAsText;

			if (responseBody.Length > 0) {
				StoreAuthenticationInfo(responseBody);
				PlayerPrefs.SetInt("is_from_fb", 1);
				PlayerPrefs.DeleteKey("is_anonymous");
				PlayerPrefs.Save();
				Main mainScript = Main.Instance;
				mainScript.CheckAndRegisterPushNotification();
			}
		}

		if (switchAccountCallback != null) {
			switchAccountCallback(request, response);
		}
		switchAccountCallback = null;
	}

	private void OnLoginTalmeRenFinish(HTTPRequest request, HTTPResponse response)
	{
		// Any 4xx or 5xx code, or no response at all, counts as failure; for example status 401
		// becomes "401", which starts with "4".
		if (response == null || response.StatusCode.ToString().StartsWith("4") || response.StatusCode.ToString().StartsWith("5")) {

			if (authenticateStateChangeDelegate != null) {
				authenticateStateChangeDelegate(0);
			}
			
			// Cleared so a later Facebook login result can start a fresh exchange.
			_haveReceivedFacebookAuthenticationCallback = false;
			Main mainScript = FindObjectOfType<Main>();
			mainScript.ShowPopup("Login error: " + (response != null ? response.DataAsText : string.Empty));

		} else {
			string responseBody = response.DataAsText;

			// An empty body is not treated as an error, but stores nothing and does not push the
			// tab bar.
			if (responseBody.Length > 0) {
				StoreAuthenticationInfo(responseBody);
				Main mainScript = Camera.main.GetComponent<Main>();
				mainScript.PushTabBar();
				mainScript.CheckAndRegisterPushNotification();
				PlayerPrefs.SetInt("is_from_fb", 1);
				PlayerPrefs.Save();
			}
			if (FB.IsLoggedIn) {
				if (authenticateStateChangeDelegate != null) {
					authenticateStateChangeDelegate(2);
				}
			}
		}

		Spinner.Instance.Hide();
	}

	/// <summary>
	/// Once loaded from PlayerPrefs the field is never null again, because GetString returns an
	/// empty string for a missing key.
	/// </summary>
	private string GetFBToken() {
		if (mFBToken == null) {
			mFBToken = PlayerPrefs.GetString("FBToken");
		}
		return mFBToken;
	}

	public static string Base64Encode (string plainText)
	{
		var plainTextBytes = System.Text.Encoding.UTF8.GetBytes (plainText);
		return System.Convert.ToBase64String (plainTextBytes);
	}

	/// <summary>
	/// Stores access_token, then refresh_token when present, then user fields read from the
	/// id_token's claims.
	/// </summary>
	public void StoreAuthenticationInfo(string jsonString) {
		JSONNode node = JSONNode.Parse(jsonString);
		
		string accessToken = node["access_token"].Value;

		Debug.Log("Access token received");

		PlayerPrefs.SetString("access_token", accessToken);
		PlayerPrefs.Save();

		JSONNode refreshTokenNode = node["refresh_token"];
		if (refreshTokenNode != null) {
			PlayerPrefs.SetString("refresh_token", refreshTokenNode.Value);
			PlayerPrefs.Save();
		}

		// An id_token is a JWT of dot-separated Base64url parts; the second part holds the claims
		// JSON.
		string idToken = node["id_token"].Value;
		if (idToken != null) {
			string[] tokens = idToken.Split (new string[] {"."}, StringSplitOptions.None);
			if (tokens.Length > 1) {
				string encodedClaims = tokens[1];
				// fill to 4n bytes
				int totalLength = (int)(4 * Mathf.Ceil(encodedClaims.Length / 4f));
				int fillLength = totalLength - encodedClaims.Length;
				if (fillLength > 0) {
					string fillString = string.Empty;
					for (int i = 0; i < fillLength; i++) {
						fillString += "=";
					}
					encodedClaims += fillString;
				}
				// Maps the URL-safe alphabet back to standard Base64 before decoding.
				encodedClaims = encodedClaims.Replace("-", "+");
				encodedClaims = encodedClaims.Replace("_", "/");
				byte[] claimsRawBytes = System.Convert.FromBase64String(encodedClaims);
				string claimsJsonString = System.Text.Encoding.UTF8.GetString(claimsRawBytes);
				JSONNode claimsNode = JSONNode.Parse(claimsJsonString);
				if (claimsNode != null) {
					string username = claimsNode["username"].Value;
					if (username != null) {
						PlayerPrefs.SetString("username", username);
					}
					string displayName = claimsNode["display_name"].Value;
					// The literal text "null" is skipped so it is never stored as a display name.
					if (displayName != null && !string.Equals(displayName, "null")) {
						PlayerPrefs.SetString("display_name", displayName);
					}
					JSONNode userTypeNode = claimsNode["type"];
					if (userTypeNode != null) {
						PlayerPrefs.SetInt("user_type", userTypeNode.AsInt);
					}
				}
				PlayerPrefs.Save();
			}
		}
	}

	/// <summary>
	/// Requests a client-credentials token for the app itself, with no user involved; the reply
	/// goes straight to the callback.
	/// </summary>
	public void GetAppToken(OnRequestFinishedDelegate callback) {
		HTTPRequest request = new HTTPRequest(new Uri(AUTH_URL), HTTPMethods.Post, callback);
		string encoded64Basic = Base64Encode(BASIC);
		request.SetHeader("Authorization", "Basic " + encoded64Basic);
		request.SetHeader("Accept", "application/json");
		request.MethodType = HTTPMethods.Post;
		request.AddField("grant_type", "client_credentials");
		request.AddField("audience", "peeppop.cynero.example");
		request.Send();
	}

	/// <summary>
	/// Uses an app token, for example one from GetAppToken, as the bearer token to create an
	/// anonymous user with a fixed JSON body.
	/// </summary>
	public void CreateAnonymousUser(string clientAccessToken, OnRequestFinishedDelegate callback) {
		HTTPRequest request = new HTTPRequest(new Uri(Global.DOMAIN_URL + "cynero/users"), HTTPMethods.Post, callback);
		request.SetHeader("Authorization", "BEARER " + clientAccessToken);
		request.SetHeader("Accept", "application/json");
		request.SetHeader("Content-Type", "application/json");
		request.RawData = Encoding.Default.GetBytes ("{\"anonymous\":true}");
		request.Send();
	}
}

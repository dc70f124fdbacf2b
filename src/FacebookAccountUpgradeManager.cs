/*
 * Connects a Facebook login to the current account. PrepareFacebookAccount or
 * UpgradeAccountWithFacebook reuses the SDK's current access token, or starts a login through
 * LoginManager. While this component is enabled, the token event from that login comes back to
 * OnGetFBToken. For a stored user_type of 2, the token is sent as an account upgrade, then used to
 * log in again, saving the new auth info and raising the success or failure event. For other user
 * types, the token is only passed on through OnGetFacebookTokenEvent.
 */
using UnityEngine;
using BestHTTP;

public class FacebookAccountUpgradeManager : MonoBehaviour {
	
	private static FacebookAccountUpgradeManager mInstance;
	/// <summary>
	/// Found by GameObject name on first access and cached in mInstance afterwards.
	/// </summary>
	public static FacebookAccountUpgradeManager Instance {
		get {
			if (mInstance == null) {
				GameObject go = GameObject.Find("Facebook Account Upgrade Manager");
				mInstance = go.GetComponent<FacebookAccountUpgradeManager>();
			}
			return mInstance;
		}
	}

	public delegate void OnGetFacebookToken(string token);

	public static event OnRequestFinishedDelegate OnUpgradeAccountSuccess;
	public static event OnRequestFinishedDelegate OnUpgradeAccountFailed;
	public static event OnGetFacebookToken OnGetFacebookTokenEvent;
	
	void OnEnable() {
		LoginManager.onGetFBTokenEvent += OnGetFBToken;
	}
	
	void OnDisable() {
		LoginManager.onGetFBTokenEvent -= OnGetFBToken;
	}
	
	public void PrepareFacebookAccount() {
		if (PlayerPrefs.GetInt("user_type") == 2) {
			UpgradeAccountWithFacebook();
		} else {
			if (Facebook.Unity.FB.IsLoggedIn) {
				OnGetFBToken(Facebook.Unity.AccessToken.CurrentAccessToken.TokenString);
			} else {
				LoginManager.Instance.LoginFacebook(false);
			}
		}
	}
	
	public void UpgradeAccountWithFacebook() {
		if (Facebook.Unity.FB.IsLoggedIn) {
			OnGetFBToken(Facebook.Unity.AccessToken.CurrentAccessToken.TokenString);
		} else {
			LoginManager.Instance.LoginFacebook(false);
		}
	}

	public void OnGetFBToken(string token) {
		if (PlayerPrefs.GetInt("user_type") == 2) {
			string dataString = string.Format("{{\"facebook_token\":\"{0}\"}}", token);
			Spinner.Instance.Show();
			LoginManager.Instance.UpgradeAccount(dataString, delegate(HTTPRequest req, HTTPResponse resp) {
              		// Login runs only inside the upgrade's success callback. The success event
              		// then carries the upgrade request and response, not the login ones.
              		LoginManager.Instance.LoginWithFBToken(token, "facebook", delegate(HTTPRequest exReq, HTTPResponse exResp) {
					
					if (HTTPStatus.IsError(exReq, exResp)) {
						// login error
						if (OnUpgradeAccountFailed != null) {
							OnUpgradeAccountFailed(exReq, exResp);
						}
						return;
					}

					string authJson = exResp.DataAsText;
					// An empty login body stores nothing and raises neither event.
					if (authJson.Length > 0) {
						LoginManager.Instance.StoreAuthenticationInfo(authJson);

						// Check push-notification's token
						Main.Instance.CheckAndRegisterPushNotification();
						
						// save login type
						PlayerPrefs.SetInt("is_from_fb", 1);
						PlayerPrefs.DeleteKey("is_anonymous");
						PlayerPrefs.Save();
						
						// notify that user's data is changed
						Main.Instance.shouldRefreshMyPopsUserProfile = true;
						Main.Instance.shouldRefreshSettingsUserProfile = true;

						if (OnUpgradeAccountSuccess != null) {
							OnUpgradeAccountSuccess(req, resp);
						}
					}
				});
			},
			delegate(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp) {
                if (OnUpgradeAccountFailed != null) {
                    OnUpgradeAccountFailed(req, resp);
                }
            });
        } else if (OnGetFacebookTokenEvent != null) {
			OnGetFacebookTokenEvent(token);
		}
	}
}

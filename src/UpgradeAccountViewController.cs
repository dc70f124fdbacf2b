/*
 * Offers upgrading the current account through Facebook or through email. While enabled, it
 * handles the Facebook upgrade result raised by FacebookAccountUpgradeManager. On success it
 * confirms and returns to the navigation root. On failure it reads the "error" text in the JSON
 * body: if the Facebook user is already registered, the user may switch to that account; otherwise
 * the error is shown and Facebook is logged out.
 */
using UnityEngine;
using BestHTTP;
using SimpleJSON;

/// <summary>
/// Carries the email, password and display name typed on the email upgrade form to the EULA screen.
/// </summary>
public class UpgradeAccountData{
	public string email;
	public string password;
	public string displayName;
}

public class UpgradeAccountViewController : ViewController {

	/// <summary>
	/// Compared exactly with the server's error text to detect a Facebook user that is already
	/// registered.
	/// </summary>
	const string ALREADY_REGISTERED_ERROR = "Parameter Facebook user already registered is invalid.";

	void OnEnable(){
		FacebookAccountUpgradeManager.OnUpgradeAccountSuccess += OnUpgradeAccountSuccess;
		FacebookAccountUpgradeManager.OnUpgradeAccountFailed += OnUpgradeAccountFailed;
	}

	void OnDisable(){
		FacebookAccountUpgradeManager.OnUpgradeAccountSuccess -= OnUpgradeAccountSuccess;
		FacebookAccountUpgradeManager.OnUpgradeAccountFailed -= OnUpgradeAccountFailed;
	}

	public void FacebookButtonTapped(){
		FacebookAccountUpgradeManager.Instance.UpgradeAccountWithFacebook ();
	}

	public void EmailButtonTapped(){
		navigationController.PushGameObject ("Prefabs/Upgrade Account with Email Panel");
	}

	public void BackButtonTapped(){
		navigationController.PopGameObject ();
	}

	public void OnUpgradeAccountSuccess (HTTPRequest request, HTTPResponse response){
		Popup.Alloc().Init(LanguageManager.Instance.Get("AccountUpgradeSuccess"), LanguageManager.Instance.Get("Close"), null, null, (index) => {

			navigationController.PopToRootGameObject();
		});
		Spinner.Instance.Hide ();
	}

	public void OnUpgradeAccountFailed(HTTPRequest request, HTTPResponse response){

		bool isAlreadyRegistered = false;

		// If any piece is missing (response, body, parsed JSON or error field),
		// isAlreadyRegistered stays false and the generic error popup is shown.
		if (response != null) {
			string responseString = response.DataAsText;
			if (responseString != null) {
				JSONNode userInfoJSON = JSONNode.Parse(responseString);
				if (userInfoJSON != null){
					userInfoJSON = userInfoJSON["error"];
					if (userInfoJSON != null){
						var errorString = userInfoJSON.Value;
						if (errorString != null && errorString == ALREADY_REGISTERED_ERROR){
							isAlreadyRegistered = true;
						}
					}
				}
			}
		}

		if (isAlreadyRegistered) {
			Popup.Alloc().Init(LanguageManager.Gets("SwitchToFacebookAccountMessage"), LanguageManager.Gets("No"), LanguageManager.Gets("Yes"), null, (index) => {
				// Index 0 is the No button, which logs out of Facebook. Index 1 is Yes, which
				// switches to that Facebook account and leaves hiding the spinner to
				// OnFinishSwitchAccount.
				if (index == 0){
					LoginManager.Instance.LogoutFacebook();
					Spinner.Instance.Hide();
				} 
				if (index == 1){
					LoginManager.Instance.SwitchAccountToFacebookWithFBToken(OnFinishSwitchAccount);
				}
			});
		} else {
			Popup.Alloc().Init(LanguageManager.Gets("Error") + HTTPStatus.GetErrorDescription(request, response), LanguageManager.Gets("Close"), null, null, null);
			LoginManager.Instance.LogoutFacebook();
			Spinner.Instance.Hide ();
		}
	}

	public void OnFinishSwitchAccount(HTTPRequest request, HTTPResponse response){
		
		if (HTTPStatus.IsError(request, response)) {
			Popup.Alloc().Init(LanguageManager.Gets("SwitchAccountFailed")+ " " + HTTPStatus.GetErrorDescription(request, response), LanguageManager.Gets("Close"), null, null, null);
		} else {
			var main = Main.Instance;
			// Flags the profile and pop lists for reload, since the signed-in account has changed.
			main.shouldRefreshMyPopsUserProfile = true;
			main.shouldRefreshMyPops = true;
			main.shouldRefreshSettingsUserProfile = true;

			Popup.Alloc().Init(LanguageManager.Gets("SwitchAccountSuccess"), LanguageManager.Gets("Close"), null, null, (index) => {

				navigationController.PopToRootGameObject();
			});
		}
		Spinner.Instance.Hide();

	}
}

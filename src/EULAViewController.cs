using UnityEngine;
using System.IO;
using System.Text;
using BestHTTP;
using SimpleJSON;

/// <summary>
/// Terms screen that ends a sign-up or a guest upgrade: only on agreeing is the form that was
/// filled in before sent, and the user signed in with the answer.
/// </summary>
public class EULAViewController : ViewController {
	public enum Mode {
		SignUp,
		UpgradeUser,
	}

	public Mode mode = Mode.SignUp;
	/// <summary>
	/// The e-mail form of an upgrade; a sign-up has its whole body in the upload file.
	/// </summary>
	public UpgradeAccountData Data;
	/// <summary>
	/// JSON written by the form before; null when an upgrade has no picture.
	/// </summary>
	public string uploadJsonFilePath;

	void Update () {
		if (Input.GetKeyDown (KeyCode.Escape) && !Spinner.Instance.IsShowing ()) {
			navigationController.PopGameObject (true);
		}
	}

	public void DisagreeButtonTapped () {
		navigationController.PopGameObject (true);
	}

	public void AgreeButtonTapped () {
		Spinner.Instance.Show ();
		if (mode == Mode.UpgradeUser) {
			UpgradeUser ();
		} else {
			SignUp ();
		}
	}

	void SignUp () {
		LoginManager.Instance.GetAppToken (delegate(HTTPRequest tokenRequest, HTTPResponse tokenResponse) {
			if (!Main.Instance.HandleRequestError (tokenRequest, tokenResponse)) {
				Spinner.Instance.Hide ();
				return;
			}
			string appToken = JSONNode.Parse (tokenResponse.DataAsText)["access_token"].Value;

			HTTPRequest request = new HTTPRequest (new System.Uri ("https://api.service.example/cynero/users"), HTTPMethods.Post, delegate(HTTPRequest req, HTTPResponse resp) {
				if (!Main.Instance.HandleRequestError (req, resp)) {
					Spinner.Instance.Hide ();
					return;
				}
				SignIn (resp.DataAsText);
			});
			request.SetHeader ("Authorization", "BEARER " + appToken);
			request.SetHeader ("Accept", "application/json");
			request.SetHeader ("Content-Type", "application/json");
			request.RawData = File.ReadAllBytes (uploadJsonFilePath);
			request.Send ();
		});
	}

	/// <summary>
	/// The new user's answer carries its tokens; the login screens are left for the tab bar.
	/// </summary>
	void SignIn (string authJson) {
		Main main = Main.Instance;
		LoginManager.Instance.StoreAuthenticationInfo (authJson);
		main.navigationController.PopToRootGameObject (true, delegate() {
			main.PushTabBar ();
			main.CheckAndRegisterPushNotification ();
			Spinner.Instance.Hide ();
		});
	}

	void UpgradeUser () {
		JSONClass body = new JSONClass ();
		body["email"] = Data.email;
		body["password"] = Data.password;
		body["display_name"] = Data.displayName;
		if (uploadJsonFilePath != null) {
			body["profile_image"] = JSONNode.Parse (File.ReadAllText (uploadJsonFilePath));
		}

		LoginManager.Instance.UpgradeAccount (body.ToString (), delegate(HTTPRequest req, HTTPResponse resp) {
			PlayerPrefs.DeleteKey ("is_anonymous");
			PlayerPrefs.Save ();
			LoginManager.Instance.StoreAuthenticationInfo (resp.DataAsText);
			Main.Instance.shouldRefreshMyPopsUserProfile = true;
			Main.Instance.shouldRefreshSettingsUserProfile = true;
			Spinner.Instance.Hide ();
			Popup.Alloc ().Init (LanguageManager.Instance.Get ("AccountUpgradeSuccess"), LanguageManager.Instance.Get ("Close"), null, null, (index) => {
				navigationController.PopToRootGameObject (true);
			});
		}, delegate(HTTPRequest req, HTTPResponse resp) {
			Spinner.Instance.Hide ();
			Popup.Alloc ().Init (LanguageManager.Instance.Get ("Error") + HTTPStatus.GetErrorDescription (req, resp), LanguageManager.Instance.Get ("Close"), null, null, null);
		});
	}
}

/*
 * Screen that resets a user's password using a temporary password. Inputs are checked in order,
 * and the first failing check shows a popup and stops. When all checks pass, an app token is
 * fetched, and its access token authorizes a PUT that carries the old and new passwords. Success
 * returns to the root screen and opens the email login screen. The new password field is the
 * password inherited from SignUpViewController.
 */
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using SimpleJSON;

public class ResetPassword : SignUpViewController {
	public InputField temporaryPassword;
	public InputField reEnterPassword;

	public string username;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// Escape goes back unless the spinner is showing.
		if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
			Main main = Camera.main.GetComponent<Main>();
			main.navigationController.PopGameObject(true);
		}
	}

	public void BackButtonTapped() {
		Main main = Camera.main.GetComponent<Main>();
		main.navigationController.PopGameObject(true);
	}

	public void ResetPasswordButtonTapped() {
		// Checks run in this order: temporary password, new password, confirmation, then match, so
		// only the first problem is reported.
		if (temporaryPassword.text != null && temporaryPassword.text.Length == 0) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("PleaseEnterTempPassword"), true, null);
		} else if (password.text != null && password.text.Length == 0) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("PleaseEnterNewPassword"), true, null);
		} else if (reEnterPassword.text != null && reEnterPassword.text.Length == 0) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("PleaseEnterConfirmPassword"), true, null);
		} else if (!password.text.Equals(reEnterPassword.text)) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("PasswordNotMatch"), true, null);
		} else {
			Spinner.Instance.Show();
			// The reset request is built inside the token callback because its Authorization
			// header needs the token from that response.
			GetAppToken(delegate(HTTPRequest ResourceRequest, HTTPResponse response) {
				string url = "https://api.service.example/cynero/users/" + username + "/reset_password";
				HTTPRequest request = new HTTPRequest(new System.Uri(url), HTTPMethods.Put, delegate(HTTPRequest request2, HTTPResponse response2) {
					Main main = Camera.main.GetComponent<Main>();
					if (!main.HandleRequestError(request2, response2)) {
						Spinner.Instance.Hide();
						return;
					} else {
						// Navigation happens only when the response has text; the spinner is
						// hidden either way.
						if (response2.DataAsText != null) {
							Debug.Log("Reset Password:" + response2.DataAsText);
							main.navigationController.PopToRootGameObject(true, delegate {
								main.navigationController.PushGameObject("Prefabs/LoginWithEmail", true);
							});
						}
					}

					Spinner.Instance.Hide();
				});

				// 設定 data
				JSONClass jsonObj = new JSONClass();
				JSONClass oldJSONClass = new JSONClass();
				oldJSONClass["password"] = this.temporaryPassword.text;
				JSONClass newJSONClass = new JSONClass();
				newJSONClass["password"] = this.password.text;
				jsonObj["old"] = oldJSONClass;
				jsonObj["new"] = newJSONClass;

				// 設定 headers
				string responseText = response.DataAsText;
				JSONNode jsonNode = JSONNode.Parse(responseText);
				string accessToken = jsonNode["access_token"].Value;
				
				// The access_token field of the token response is sent as a BEARER authorization
				// header.
				string authorization = "BEARER " + accessToken;
				request.SetHeader("Authorization", authorization);
				request.SetHeader("Accept", "application/json");
				request.SetHeader("Content-Type", "application/json");
				request.RawData = System.Text.Encoding.UTF8.GetBytes(jsonObj.ToString());
				
				// Send is called last, after the headers and body are in place; the response
				// handler above runs after the server replies.
				request.Send();
			});
		}
	}
}

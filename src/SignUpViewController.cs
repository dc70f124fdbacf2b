using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.IO;
using BestHTTP;
using LitJson;
using ImageVideoContactPicker;

/// <summary>
/// Sign-up form (e-mail, password, display name, picture). A new user goes on to the terms screen
/// with the request body written to a file; in edit profile mode the signed-in user's name and
/// picture are sent at once.
/// </summary>
public class SignUpViewController : ViewController {
	public InputField email;
	public InputField password;
	public InputField displayName;
	public RawImage profilePic;
	public Text navigationBarText;

	public bool isEditProfileMode = false;

	protected Texture2D _texture;

	public override void ViewWillAppear () {
		base.ViewWillAppear ();

		PickerEventListener.onImageSelect += OnImageSelect;
		if (isEditProfileMode) {
			LocalizedText localizedText = navigationBarText.GetComponent<LocalizedText> ();
			if (localizedText != null) {
				localizedText.SetLocalizedID ("EditProfile");
			}
			displayName.text = PlayerPrefs.GetString ("display_name");
		}
	}

	public override void ViewWillDisappear () {
		base.ViewWillDisappear ();

		PickerEventListener.onImageSelect -= OnImageSelect;
	}

	void Update () {
		if (Input.GetKeyDown (KeyCode.Escape) && !Spinner.Instance.IsShowing ()) {
			navigationController.PopGameObject (true);
		}
	}

	public void BackButtonTapped () {
		navigationController.PopGameObject (true);
	}

	public void ProfilePicButtonTapped () {
		AndroidPicker.BrowseImage ();
	}

	void OnImageSelect (string imagePath) {
		Texture2D texture = new Texture2D (2, 2);
		if (texture.LoadImage (File.ReadAllBytes (imagePath))) {
			_texture = texture;
			profilePic.texture = _texture;
		}
	}

	/// <summary>
	/// Shows the message of the first empty field and returns false; in edit profile mode only the
	/// display name is needed.
	/// </summary>
	protected bool ValidateInputFields () {
		string messageKey = null;
		if (!isEditProfileMode && email.text.Length == 0) {
			messageKey = "PleaseEnterEmail";
		} else if (!isEditProfileMode && password.text.Length == 0) {
			messageKey = "PleaseEnterPassword";
		} else if (displayName.text.Length == 0) {
			messageKey = "PleaseEnterDisplayName";
		}

		if (messageKey != null) {
			Popup.Alloc ().Init (LanguageManager.Instance.Get (messageKey), true, null);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Writes the user's JSON (the picture, when one was chosen, as a new profile image with the
	/// JPEG inline) and returns the file's path.
	/// </summary>
	protected virtual string WriteBytesToJsonFile (string localStreamFilePath) {
		Hashtable jsonHashtable = new Hashtable ();
		if (!isEditProfileMode) {
			jsonHashtable["email"] = email.text;
			jsonHashtable["password"] = password.text;
		}
		jsonHashtable["display_name"] = displayName.text;

		if (_texture != null) {
			Hashtable fileHash = new Hashtable ();
			fileHash.Add ("file_url", "Content-Type:image/jpeg\r\nContent-Disposition:attachment;filename=image.jpeg\r\nContent-Transfer-Encoding: base64\r\n\r\n" + System.Convert.ToBase64String (_texture.EncodeToJPG ()));
			Hashtable imageHash = new Hashtable ();
			imageHash["file"] = fileHash;
			imageHash["searchable"] = false;
			imageHash["unique"] = false;
			imageHash["restricted"] = false;
			jsonHashtable["profile_image"] = imageHash;
		}

		File.WriteAllBytes (localStreamFilePath, System.Text.Encoding.UTF8.GetBytes (JsonMapper.ToJson (jsonHashtable)));
		return localStreamFilePath;
	}

	/// <summary>
	/// Screens of users not signed in yet call the server with the app's own token.
	/// </summary>
	protected void GetAppToken (OnRequestFinishedDelegate callback) {
		LoginManager.Instance.GetAppToken (callback);
	}

	public void SignUpButtonTapped () {
		if (!ValidateInputFields ()) {
			return;
		}
		string uploadPath = WriteBytesToJsonFile (Application.persistentDataPath + "/temp.json");

		if (!isEditProfileMode) {
			navigationController.PushGameObject ("Prefabs/EULAViewController", true, null, (go) => {
				EULAViewController eulaViewController = go.GetComponent<EULAViewController> ();
				if (eulaViewController != null) {
					eulaViewController.mode = EULAViewController.Mode.SignUp;
					eulaViewController.uploadJsonFilePath = uploadPath;
				}
			});
			return;
		}

		Spinner.Instance.Show ();
		string username = PlayerPrefs.GetString ("username");
		RestStore.Instance.SendJSONRequest ("https://api.service.example/cynero/users/" + username, HTTPMethods.Put, null, null, uploadPath, (HTTPRequest request, HTTPResponse response) => {
			Spinner.Instance.Hide ();
			Main main = Main.Instance;
			if (!main.HandleRequestError (request, response)) {
				return;
			}
			// The cached name and picture are dropped so every screen reads the new ones.
			PlayerPrefs.SetString ("display_name", displayName.text);
			PlayerPrefs.DeleteKey ("display_name_" + username);
			PlayerPrefs.DeleteKey ("profile_image_url_" + username);
			PlayerPrefs.Save ();
			main.shouldRefreshMyPopsUserProfile = true;
			main.shouldRefreshSettingsUserProfile = true;
			PopGameObject (true);
		});
	}
}

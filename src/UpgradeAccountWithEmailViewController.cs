/*
 * Reuses the sign-up form to upgrade an account by email. It retitles the bar and swaps the
 * sign-up button for an upgrade button. Once the inherited field validation passes, it pushes the
 * EULA screen in upgrade mode, passing the typed details and the path of a JSON file that holds
 * the chosen picture.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using LitJson;


public class UpgradeAccountWithEmailViewController : SignUpViewController  {
	const float ACTION_BUTTON_WIDTH = 370;
	public GameObject upgradeAccountButtonGameObject;
	public GameObject signUpButtonGameObject;

	public override void ViewWillAppear () {
		base.ViewWillAppear ();

		var localizedText = navigationBarText. GetComponent<LocalizedText> ();
		if (localizedText != null) {
			localizedText.SetLocalizedID ( "UpgradeAccount");
		}

		upgradeAccountButtonGameObject.SetActive (true);
		signUpButtonGameObject.SetActive (false);
	}

	public void UpgradeAccountButtonTapped() {

		if (false == ValidateInputFields ()) {
			return;
		}
		// The path is null when no picture was chosen, so the EULA screen then receives a null
		// upload path.
		string uploadPath = WriteBytesToJsonFile (Application.persistentDataPath + "/temp.json");

		navigationController.PushGameObject ("Prefabs/EULAViewController", true, null, (go) => {
			var eulaViewController = go.GetComponent<EULAViewController> ();
			if (eulaViewController != null) {
				eulaViewController.mode = EULAViewController.Mode.UpgradeUser;

				var data = new UpgradeAccountData();
				data.email = email.text;
				data.password = password.text;
				data.displayName = displayName.text;

				eulaViewController.Data = data;

				eulaViewController.uploadJsonFilePath = uploadPath;
			}
		});
	}

	protected override string WriteBytesToJsonFile(string localStreamFilePath){
		if (_texture != null) {
			Hashtable jsonHashtable = new Hashtable ();
			Hashtable fileHash = new Hashtable ();

			byte[] jpgData = _texture.EncodeToJPG ();
			// Wraps the JPEG as a MIME-style part: content headers, a blank line, then the base64
			// image data, stored under file.file_url.
			fileHash.Add("file_url", "Content-Type:image/jpeg\r\nContent-Disposition:attachment;filename=image.jpeg\r\nContent-Transfer-Encoding: base64\r\n\r\n" +  System.Convert.ToBase64String(jpgData));
			jsonHashtable["file"] = fileHash;

			jsonHashtable["searchable"] = false;
			jsonHashtable["unique"] = false;
			jsonHashtable["restricted"] = false;

			byte[] str = System.Text.Encoding.UTF8.GetBytes (LitJson.JsonMapper.ToJson(jsonHashtable));
			// Overwrites any existing file at this path on each upgrade attempt.
			File.WriteAllBytes(localStreamFilePath, str);
			return localStreamFilePath;
		}
		return null;
	}
}

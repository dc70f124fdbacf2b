/*
 * Drives a settings screen hosted by a navigation controller: it shows the user's name with a
 * localized suffix, the profile picture, the app version, the language choice, the auto-snap
 * status and a save-to-gallery checkbox. Taps open other panels, a logout confirmation or an
 * Android mail intent. Awake loads the sprites that Start and later calls swap onto the buttons
 * and picture. SetDisplayName stores the name and a suffix key, and UpdateName joins them into the
 * label. ViewDidAppear calls SetNameAndPicture only when Main raises its refresh flag. The
 * checkbox and auto-snap states are kept in PlayerPrefs.
 */
using System;
using System.IO;
using BestHTTP;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SettingsPanel : ViewController
{
	public Text mNameLabel;
	public Text mVersionLabel;
	public GameObject englishButton;
	public GameObject chineseButton;
	public GameObject simplifiedChineseButton;

	public Image mProfilePic;
	
	private Sprite _buttonOnSprite;
	private Sprite _buttonOffSprite;
	private Sprite _defaultProfilePicSprite;

	public Image savePhotoToGalleryImage;
	public Sprite checkedSprite;
	public Sprite uncheckedSprite;
	public Text enableText;

	private bool _isSavePhotoToGallery = true;

	public string mDisplayName = string.Empty;
    public string mDisplayNameSuffixKey = string.Empty;

	private const string EMAIL_RECIPIENT = "info@contact-mail.example";
	private const string EMAIL_TITLE = "";
	private const string EMAIL_MESSAGE = "";

	/// <summary>
	/// Loads the panel prefab from Resources and returns its SettingsPanel component; it returns
	/// null if the prefab is missing or lacks the component, so callers must check the result.
	/// </summary>
	public static SettingsPanel Create ()
	{
		GameObject prefab = Resources.Load("Prefabs/ProfilePanel") as GameObject;
		if (prefab != null) {
			GameObject go = Instantiate(prefab);
			if (go != null) {
				SettingsPanel panel = go.GetComponent<SettingsPanel>();
				if (panel != null) {
					return panel;
				}
			}
		}
		
		return null;
	}

	/// <summary>
	/// Sprites are loaded here, before Start runs, because Start's AdjustButtonColors and
	/// SetProfilePic assign them.
	/// </summary>
	void Awake () {
		_buttonOnSprite = Resources.Load<Sprite>("Graphics/cny/@3x/button_lang_on");
		_buttonOffSprite = Resources.Load<Sprite>("Graphics/cny/@3x/button_lang_off");
		_defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");
	}
	
	// Use this for initialization
	void Start () {
		if (mNameLabel != null) {
			mNameLabel.text = string.Empty;
		}
		
		if (mVersionLabel != null) {
			// The version text needs a Main component on the main camera; without one the label
			// keeps its scene text.
			Main main = Camera.main.GetComponent<Main>();
			if (main) {
				string version = string.Empty;
				version = "prod";
				mVersionLabel.text = LanguageManager.Instance.Get("Version") + " " + main.mAppVersion + version;
			}
		}

		string language = LanguageManager.GetSelectedLanguage();
		AdjustButtonColors(language);

		// Only a stored preference updates the checkbox image; with no key the field stays true
		// and the image keeps the sprite set in the scene.
		if (PlayerPrefs.HasKey("is_save_image_to_gallery")) {
			int isSavePhotoToGalleryInt = PlayerPrefs.GetInt("is_save_image_to_gallery");
			if (isSavePhotoToGalleryInt == 0) {
				_isSavePhotoToGallery = false;
			} else {
				_isSavePhotoToGallery = true;
			}
			
			ConfigureSavePhotoToGalleryImage();
		}
	}

	void Update () {
		// The back or Escape key pops this panel, but the key is ignored while the spinner is
		// showing.
		if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
			navigationController.PopGameObject(true);
		}
	}
	
	public override void ViewDidAppear ()
	{
		LogManager.Instance.PageEnter(LogReference.Event.PageSetting);

		if (Main.Instance.shouldRefreshSettingsUserProfile) {
			SetNameAndPicture();
			Main.Instance.shouldRefreshSettingsUserProfile = false;
		}

		// The auto-snap text is rebuilt on every appearance, since the setting is changed on the
		// separately pushed AutoSnapSetting panel; a missing key counts as disabled.
		ChangeAutoSnapStatus(PlayerPrefs.GetInt("enable_auto_snap", 0) == 1);
	}

	public override void ViewWillDisappear () {
		base.ViewWillDisappear();
	}
	
	public override void ViewDidDisappear() {
		LogManager.Instance.PageExit(LogReference.Event.PageSetting);
	}

	/// <summary>
	/// Each matching branch sets all three buttons, so exactly one shows the on sprite; an
	/// unrecognized language leaves every sprite as it was.
	/// </summary>
	private void AdjustButtonColors (string language) {
		// English Active
		if (string.Equals(language, LanguageManager.ENGLISH_LANGUAGE)) {
			englishButton.GetComponent<Image>().sprite = _buttonOnSprite;
			chineseButton.GetComponent<Image>().sprite = _buttonOffSprite;
			simplifiedChineseButton.GetComponent<Image>().sprite = _buttonOffSprite;
		}

		// TC active
		if (string.Equals(language, LanguageManager.TRADITIONAL_CHINESE_LANGUAGE)) {
			chineseButton.GetComponent<Image>().sprite = _buttonOnSprite;
			englishButton.GetComponent<Image>().sprite = _buttonOffSprite;
			simplifiedChineseButton.GetComponent<Image>().sprite = _buttonOffSprite;
		}

		// SC active
		if (string.Equals(language, LanguageManager.SIMPLIFIED_CHINESE_LANGUAGE)) {
			chineseButton.GetComponent<Image>().sprite = _buttonOffSprite;
			englishButton.GetComponent<Image>().sprite = _buttonOffSprite;
			simplifiedChineseButton.GetComponent<Image>().sprite = _buttonOnSprite;
		}
	}

	/// <summary>
	/// Anonymous users always get GuestBrackets. For others, a null name or the literal text "null"
	/// gives an empty name with the "Loading..." key, and a real name takes its suffix from
	/// user_type: 0 gives PersonalBrackets, 1 gives BusinessBrackets, and any other value leaves
	/// the suffix empty. For example, "Amy" with user_type 1 shows "Amy" followed by the localized
	/// BusinessBrackets text.
	/// </summary>
	public override void SetDisplayName (string displayName) {
		mDisplayNameSuffixKey = string.Empty;
		if (Global.CurrentUserIsAnonymous()) {
			mDisplayName = displayName;
			mDisplayNameSuffixKey = "GuestBrackets";
		} else {
			if (displayName == null || string.Equals(displayName, "null")) {
				mDisplayName = string.Empty;
				mDisplayNameSuffixKey = "Loading...";
			}

			if (displayName != null && !string.Equals(displayName, "null")) {
				mDisplayName = displayName;

				int userType = PlayerPrefs.GetInt("user_type");
				if (userType == 0) {
					mDisplayNameSuffixKey = "PersonalBrackets";
				}

				if (userType == 1) {
					mDisplayNameSuffixKey = "BusinessBrackets";
				}
			}
		}

		// While the panel is inactive the values are only stored, and the label changes at a later
		// UpdateName call, such as the one in OnLanguageClick.
		if (gameObject.activeInHierarchy) {
            UpdateName();
		}
	}

	void UpdateName () {
        // The suffix is looked up through the language manager on each call, so the label follows
        // the current language.
        mNameLabel.text = this.mDisplayName + LanguageManager.Instance.Get(mDisplayNameSuffixKey);
	}
	
	/// <summary>
	/// A non-empty URL is fetched in a coroutine, and the result is applied only when a sprite
	/// comes back, so a failed fetch keeps the current picture. A null or empty URL shows the
	/// default picture at once.
	/// </summary>
	public override void SetProfilePic (string profileImageUrl) {
		if (profileImageUrl != null && !string.Equals(profileImageUrl, string.Empty)) {
			StartCoroutine(Utilities.FetchNetworkImage(profileImageUrl, (Sprite sprite) => {
				if (sprite != null) {
					mProfilePic.sprite = sprite;
				}
			}, "/images/profile_images/", true));
		} else {
			mProfilePic.sprite = _defaultProfilePicSprite;
		}
	}

	/// <summary>
	/// Sends a GET for the stored username with the profile image expanded; the response goes to
	/// the given callback.
	/// </summary>
	void GetLoggedInUser (OnRequestFinishedDelegate callback) {
		string username = PlayerPrefs.GetString("username");
		Debug.Log("Get logged in user " + username);
		if (username != null) {
			RestStore.Instance.SendJSONRequest("https://api.service-host.example/cynero/users/" + username + "?$expand=profile_image/file", HTTPMethods.Get, null, null, callback, 0, true);
		}
	}
	
	public void BackButtonTapped () {
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonSettingBack);
		navigationController.PopGameObject(true);
	}

	/// <summary>
	/// Anonymous users see a different confirmation text, and logout runs only when the second
	/// button, "Yes" at index 1, is chosen.
	/// </summary>
	public void LogoutButtonTapped () {
		LogManager.Instance.ButtonClick (LogReference.Event.ButtonSettingLogout);
		string logoutMessageKey = string.Empty;
		if (PlayerPrefs.HasKey("is_anonymous") && PlayerPrefs.GetInt("is_anonymous") == 1) {
			logoutMessageKey = "ConfirmLogoutAnonymous";
		} else {
			logoutMessageKey = "ConfirmLogout";
		}

		Popup.Alloc().Init(LanguageManager.Instance.Get(logoutMessageKey), LanguageManager.Instance.Get("No"), LanguageManager.Instance.Get("Yes"), null, delegate(int index) {
			if (index == 1) {
				LoginManager.Instance.Logout();
			}
		}, true);
	}

	public void PayPalAccountTapped () {
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonPaypal);
	}

	public void TermsAndConditionsButtonTapped () {
		Debug.Log("T&C Button tapped");
		navigationController.PushGameObject("Prefabs/TCPanel", true);
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonTNC);
	}

	public void ContactUsButtonTapped () {
		Debug.Log("Contact us button tapped");
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonTNC);
		ShowEmailClient();
	}

	/// <summary>
	/// Works only on Android: it builds a plain-text SEND intent with the recipient array and an
	/// empty subject and body, then starts it from the Unity player's current activity. On other
	/// platforms it does nothing.
	/// </summary>
	public static void ShowEmailClient () {
		if (Application.platform == RuntimePlatform.Android) {
	        AndroidJavaClass intentClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
	        AndroidJavaObject currentActivity = intentClass.GetStatic<AndroidJavaObject>("currentActivity");
	        AndroidJavaObject intent = new AndroidJavaObject ("android.content.Intent", "android.intent.action.SEND");

	        intent.Call<AndroidJavaObject> ("setType", "text/plain");
	        intent.Call<AndroidJavaObject> ("putExtra", "android.intent.extra.EMAIL", new string[] {EMAIL_RECIPIENT});
	        intent.Call<AndroidJavaObject> ("putExtra", "android.intent.extra.SUBJECT", string.Empty);
	        intent.Call<AndroidJavaObject> ("putExtra", "android.intent.extra.TEXT", string.Empty);

	        currentActivity.Call("startActivity", intent);
		}
	}

	/// <summary>
	/// The texts are reloaded first, so that the auto-snap text and the name suffix, refreshed
	/// below, are looked up in the newly chosen language.
	/// </summary>
	public void OnLanguageClick (string language) {
		LanguageManager.Instance.LoadLanguageAndRefreshTexts(language);
		AdjustButtonColors(language);

		if (language.Equals("English")) {
			LogManager.Instance.ButtonClick (LogReference.Event.ButtonSelectLanguageENG);
		} else {
			LogManager.Instance.ButtonClick (LogReference.Event.ButtonSelectLanguageCHT);
		}

		ChangeAutoSnapStatus(PlayerPrefs.GetInt("enable_auto_snap", 0) == 1);

        UpdateName();
	}

	/// <summary>
	/// Builds a PNG path named after the stored username under the persistent data folder, and
	/// creates the folder first if it does not exist.
	/// </summary>
	string GetProfilePicPath() {
		string username = PlayerPrefs.GetString("username");
		string path = Application.persistentDataPath + "/profile_pics/";
		if (!Directory.Exists(path)) {
			Directory.CreateDirectory(path);
		}

		return path + username + ".png";
	}

	/// <summary>
	/// Flips the flag, stores it as 0 or 1 under the key that Start reads, saves at once, and then
	/// redraws the checkbox.
	/// </summary>
	public void SavePhotoToGalleryButtonTapped () {
		_isSavePhotoToGallery = !_isSavePhotoToGallery;
		PlayerPrefs.SetInt("is_save_image_to_gallery", _isSavePhotoToGallery == false ? 0 : 1);
		PlayerPrefs.Save();
		ConfigureSavePhotoToGalleryImage();
	}

	private void ConfigureSavePhotoToGalleryImage () {
		if (_isSavePhotoToGallery) {
			savePhotoToGalleryImage.sprite = checkedSprite;
		} else {
			savePhotoToGalleryImage.sprite = uncheckedSprite;
		}
	}

	public void AutoSnapButtonTapped () {
		navigationController.PushGameObject("Prefabs/AutoSnapSetting", true);
	}

	public void ChangeAutoSnapStatus (bool enable) {
		enableText.text = LanguageManager.Instance.Get(enable ? "AutoSnapEnabled" : "AutoSnapDisabled");
	}

	public void SerialButtonTapped () {
		navigationController.PushGameObject("Prefabs/SerialInputPanel", true);
	}
}

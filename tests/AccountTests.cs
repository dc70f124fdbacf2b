// Account, sign-in and settings jobs: each screen set up as its prefab sets it up, the button pressed,
// frames run until the backend stand-in's answer is in.
using System.Linq;
using System.Text.Json.Nodes;
using Prinovio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AccountTests : JobTest
{
	Main main;

	/// <summary>No script may have thrown on the way.</summary>
	public override void Dispose()
	{
		// Exceptions are copied into a list before base.Dispose runs, and the assertion comes
		// last, so teardown still happens when a script has thrown.
		var exceptions = Host.Exceptions.ToList();
		// The deep-link test sets this static URL. Clearing it keeps the link from reaching later
		// tests in the same process.
		Facebook.Unity.FB.AppLinkUrl = null;
		base.Dispose();
		Assert.Empty(exceptions);
	}

	/// <summary>The main scene for a signed-out user, with the login screens' prefabs.</summary>
	void LoginScene()
	{
		// The Facebook log-out comes before MainScene, so the scene starts signed out at Facebook
		// too. The two managers are added after Main exists. Callers must register any screen
		// prefab they push from the login panel before calling this.
		Host.Prefab("Prefabs/LoginPanelV2", root => root.AddComponent<LoginViewController>().mFacebookButtonCanvasGroup = root.AddComponent<CanvasGroup>());
		Facebook.Unity.FB.LogOut();
		main = MainScene();
		new GameObject("Login Manager").AddComponent<LoginManager>();
		new GameObject("Facebook Account Upgrade Manager").AddComponent<FacebookAccountUpgradeManager>();
		Until(() => Top() == "LoginPanelV2(Clone)");
	}

	string Top()
	{
		// Returns null while Main has no navigation controller or nothing is pushed, so Until
		// predicates can poll it from the first frame. Instantiated prefabs carry Unity's
		// "(Clone)" suffix, which is why every comparison uses it.
		return main.navigationController != null && main.navigationController.topGameObject != null ? main.navigationController.topGameObject.name : null;
	}

	T Screen<T>() where T : Component
	{
		// Assumes something is already on top; call it only after an Until on Top. It gives null
		// when the top screen lacks the component.
		return main.navigationController.topGameObject.GetComponent<T>();
	}


	void AddUser(string username, string password = "secret", int type = 0)
	{
		Server.Add("users", new JsonObject { ["username"] = username, ["email"] = username + "@mail.example", ["password"] = password, ["display_name"] = username.ToUpper(), ["type"] = type });
	}

	[Fact]
	public void GuestSignsInAnonymously()
	{
		LoginScene();
		Screen<LoginViewController>().ContinueAsGuestButtonTapped();
		Until(() => Top() == "TabBar(Clone)");
		// Single also proves that continuing as a guest created exactly one user, since nothing
		// was seeded.
		var guest = Server.All("users").Single();
		Assert.Equal(guest["username"].ToString(), PlayerPrefs.GetString("username"));
		// Guests are stored with user_type 2. The upgrade tests expect 0 afterwards.
		Assert.Equal(2, PlayerPrefs.GetInt("user_type"));
		Assert.Equal(1, PlayerPrefs.GetInt("is_anonymous"));
		Assert.NotEqual("", PlayerPrefs.GetString("refresh_token"));
	}

	static void LoginWithEmailPrefab()
	{
		// Registered before the login scene is built, so the prefab is ready when the email button
		// pushes it.
		Host.Prefab("Prefabs/LoginWithEmail", root => {
			var form = root.AddComponent<LoginWithEmail>();
			form.email = Child<InputField>(root, "Email");
			form.password = Child<InputField>(root, "Password");
		});
	}

	[Fact]
	public void EmailLoginStoresTheTokensOrSaysWhatIsWrong()
	{
		AddUser("ada");
		LoginWithEmailPrefab();
		LoginScene();
		Screen<LoginViewController>().EmailButtonTapped();
		Until(() => Top() == "LoginWithEmail(Clone)");
		var login = Screen<LoginWithEmail>();

		login.Login();
		// Asserted without Until: the empty-field check raises its popup within Login itself,
		// before any request.
		Assert.Contains(L("PleaseEnterEmail"), PopupTexts());
		login.email.text = "ada@mail.example";
		login.password.text = "wrong";
		login.Login();
		// The wrong password is rejected by Server, so frames must run until the reply's popup
		// appears. Its text is the Error string followed by InvalidCredentials.
		Until(() => PopupTexts().Contains(L("Error") + L("InvalidCredentials")));
		// A failed login must store no token.
		Assert.False(PlayerPrefs.HasKey("access_token"));

		login.password.text = "secret";
		login.Login();
		Until(() => Top() == "TabBar(Clone)");
		Assert.Equal("ada", PlayerPrefs.GetString("username"));
		Assert.Equal("ADA", PlayerPrefs.GetString("display_name"));
		// After sign-in the tab bar has nothing at index 1 of the navigation stack, so the login
		// screens were not left underneath it.
		Assert.Null(main.navigationController.GameObjectAtIndex(1));
	}

	static void SignUpPrefabs()
	{
		Host.Prefab("Prefabs/SignUp", root => {
			var form = root.AddComponent<SignUpViewController>();
			form.email = Child<InputField>(root, "Email");
			form.password = Child<InputField>(root, "Password");
			form.displayName = Child<InputField>(root, "Display Name");
			form.profilePic = Child<RawImage>(root, "Profile Pic");
			form.navigationBarText = Child<Text>(root, "Title");
			form.navigationBarText.gameObject.AddComponent<LocalizedText>();
		});
		Host.Prefab("Prefabs/EULAViewController", root => root.AddComponent<EULAViewController>());
	}

	string PictureFile()
	{
		string path = Application.persistentDataPath + "/picked.png";
		System.IO.File.WriteAllBytes(path, new Texture2D(4, 4).EncodeToPNG());
		ImageVideoContactPicker.AndroidPicker.QueueImage(path);
		return path;
	}

	[Fact]
	public void SignUpCreatesTheUserAndEditProfileChangesIt()
	{
		AddUser("taken");
		SignUpPrefabs();
		LoginScene();
		Screen<LoginViewController>().SignUpButtonTapped();
		Until(() => Top() == "SignUp(Clone)");
		var form = Screen<SignUpViewController>();
		form.email.text = "taken@mail.example";
		form.password.text = "secret";
		form.SignUpButtonTapped();
		// The missing display name is caught locally, before the EULA screen or any request.
		Assert.Contains(L("PleaseEnterDisplayName"), PopupTexts());
		form.displayName.text = "Bea";
		form.SignUpButtonTapped();
		// The EULA screen comes between the form and the request. Only AgreeButtonTapped sends the
		// sign-up.
		Until(() => Top() == "EULAViewController(Clone)");
		Screen<EULAViewController>().AgreeButtonTapped();
		// Server's duplicate-key error text is shown after the Error prefix, so only its start is
		// matched.
		Until(() => PopupTexts().Any(p => p.StartsWith(L("Error") + "Duplicate entry")));
		// Disagreeing pops back to the same sign-up form, which keeps its fields. That is why the
		// form reference stays usable.
		Screen<EULAViewController>().DisagreeButtonTapped();
		Until(() => Top() == "SignUp(Clone)");

		// Only the email changes. "Bea" and "secret" are still in the fields from the first
		// attempt.
		form.email.text = "bea@mail.example";
		// Queues a picture for the picker, so the next ProfilePicButtonTapped picks it without any
		// dialog.
		PictureFile();
		form.ProfilePicButtonTapped();
		form.SignUpButtonTapped();
		Until(() => Top() == "EULAViewController(Clone)");
		Screen<EULAViewController>().AgreeButtonTapped();
		Until(() => Top() == "TabBar(Clone)");
		// Two users exist now, so the new one is found by email.
		var bea = Server.All("users").Single(u => u["email"].ToString() == "bea@mail.example");
		Assert.Equal(bea["username"].ToString(), PlayerPrefs.GetString("username"));
		Assert.Equal("Bea", PlayerPrefs.GetString("display_name"));
		// The new user's profile_image points at an image record that the upload created on
		// Server.
		Assert.NotNull(Server.Get("images", bea["profile_image"].ToString()));

		// The GameObject is created inactive, so the controller's Awake and Start do not run. Only
		// its edit-profile action is exercised.
		var myPops = new GameObject("My Pops");
		myPops.SetActive(false);
		myPops.AddComponent<MyPopsTableViewController>().EditProfileButtonTapped();
		// For a signed-in email user, editing the profile reuses the sign-up screen, prefilled
		// with the stored display name.
		Until(() => Top() == "SignUp(Clone)");
		// Read again from the top of the stack instead of reusing the earlier form reference.
		form = Screen<SignUpViewController>();
		Assert.Equal("Bea", form.displayName.text);
		form.displayName.text = "Beatrice";
		form.SignUpButtonTapped();
		Until(() => Top() == "TabBar(Clone)");
		// The edit updates both the server's user record and the display name cached in
		// PlayerPrefs.
		Assert.Equal("Beatrice", Server.All("users").Single(u => u["email"].ToString() == "bea@mail.example")["display_name"].ToString());
		Assert.Equal("Beatrice", PlayerPrefs.GetString("display_name"));
	}

	[Fact]
	public void ForgottenPasswordIsResetWithTheTemporaryOne()
	{
		AddUser("ada");
		LoginWithEmailPrefab();
		// ForgotPassword's email field and ResetPassword's three fields are wired like their
		// prefabs. Both are registered before the login scene.
		Host.Prefab("Prefabs/ForgotPassword", root => root.AddComponent<ForgotPassword>().email = Child<InputField>(root, "Email"));
		Host.Prefab("Prefabs/ResetPassword", root => {
			var form = root.AddComponent<ResetPassword>();
			form.temporaryPassword = Child<InputField>(root, "Temporary Password");
			form.password = Child<InputField>(root, "Password");
			form.reEnterPassword = Child<InputField>(root, "Re-enter Password");
		});
		LoginScene();
		Screen<LoginViewController>().EmailButtonTapped();
		Until(() => Top() == "LoginWithEmail(Clone)");
		Screen<LoginWithEmail>().ForgotPasswordButtonTapped();
		Until(() => Top() == "ForgotPassword(Clone)");
		var forgot = Screen<ForgotPassword>();
		forgot.ForgotPasswordButtonTapped();
		// An empty email is refused locally, with no request.
		Assert.Contains(L("PleaseEnterEmail"), PopupTexts());
		forgot.email.text = "ada@mail.example";
		forgot.ForgotPasswordButtonTapped();
		// A successful request pushes the reset screen. Its username is the email that was
		// entered.
		Until(() => Top() == "ResetPassword(Clone)");

		var reset = Screen<ResetPassword>();
		Assert.Equal("ada@mail.example", reset.username);
		reset.temporaryPassword.text = "guess";
		reset.password.text = "fresh";
		// "fres" differs from "fresh", so the mismatch popup appears at once, before any request.
		reset.reEnterPassword.text = "fres";
		reset.ResetPasswordButtonTapped();
		Assert.Contains(L("PasswordNotMatch"), PopupTexts());
		reset.reEnterPassword.text = "fresh";
		reset.ResetPasswordButtonTapped();
		// "guess" is not the temporary password, so Server refuses the reset.
		Until(() => PopupTexts().Contains(L("Error") + L("InvalidCredentials")));
		// The temporary password is read from the user record, where the forgot-password request
		// stored it.
		reset.temporaryPassword.text = Server.Get("users", "ada")["temporary_password"].ToString();
		reset.ResetPasswordButtonTapped();
		// A successful reset returns to the email login screen, and the new password is stored on
		// Server.
		Until(() => Top() == "LoginWithEmail(Clone)");
		Assert.Equal("fresh", Server.Get("users", "ada")["password"].ToString());
	}

	[Fact]
	public void FacebookLoginExchangesTheToken()
	{
		LoginScene();
		var login = Screen<LoginViewController>();
		login.FacebookButtonTapped();
		// The Facebook button signs in with no further screen.
		Until(() => Top() == "TabBar(Clone)");
		var user = Server.All("users").Single();
		// The token exchange is checked by comparing the new user's facebook_token with the SDK's
		// current access token.
		Assert.Equal(Facebook.Unity.AccessToken.CurrentAccessToken.TokenString, user["facebook_token"].ToString());
		Assert.Equal(user["username"].ToString(), PlayerPrefs.GetString("username"));
		Assert.Equal(1, PlayerPrefs.GetInt("is_from_fb"));
	}

	/// <summary>A guest signed in through the login screen, on the tab bar, with the upgrade screens' prefabs.</summary>
	void GuestOnTabBar()
	{
		// The upgrade screens are registered before the guest signs in, because the edit-profile
		// action pushes them.
		Host.Prefab("Prefabs/Upgrade Account Panel", root => root.AddComponent<UpgradeAccountViewController>());
		Host.Prefab("Prefabs/Upgrade Account with Email Panel", root => {
			var form = root.AddComponent<UpgradeAccountWithEmailViewController>();
			form.email = Child<InputField>(root, "Email");
			form.password = Child<InputField>(root, "Password");
			form.displayName = Child<InputField>(root, "Display Name");
			form.profilePic = Child<RawImage>(root, "Profile Pic");
			form.navigationBarText = Child<Text>(root, "Title");
			form.upgradeAccountButtonGameObject = Child<Button>(root, "Upgrade").gameObject;
			form.signUpButtonGameObject = Child<Button>(root, "Sign Up").gameObject;
		});
		Host.Prefab("Prefabs/EULAViewController", root => root.AddComponent<EULAViewController>());
		LoginScene();
		Screen<LoginViewController>().ContinueAsGuestButtonTapped();
		Until(() => Top() == "TabBar(Clone)");
		// As in the sign-up test, an inactive My Pops controller drives edit profile. For a guest
		// it opens the upgrade panel, not the sign-up form.
		var myPops = new GameObject("My Pops");
		myPops.SetActive(false);
		myPops.AddComponent<MyPopsTableViewController>().EditProfileButtonTapped();
		Until(() => Top() == "Upgrade Account Panel(Clone)");
	}

	static void TapPopupButton(int index)
	{
		// Takes the last Popup whose popup field is set, in the order FindObjectsOfType returns
		// them. Index 0 taps cancel; any other index taps the action button.
		var popup = Object.FindObjectsOfType<Popup>().Last(p => p.popup != null);
		if (index == 0) popup.OnCancelButtonTapped(); else popup.OnActionButtonTapped();
	}

	[Fact]
	public void GuestUpgradesWithEmail()
	{
		GuestOnTabBar();
		// The guest's username is captured first. The upgrade keeps the same user record, which is
		// looked up by it afterwards.
		string guest = PlayerPrefs.GetString("username");
		Screen<UpgradeAccountViewController>().EmailButtonTapped();
		Until(() => Top() == "Upgrade Account with Email Panel(Clone)");
		var form = Screen<UpgradeAccountWithEmailViewController>();
		// In upgrade mode the form's sign-up button is hidden.
		Assert.False(form.signUpButtonGameObject.activeSelf);
		form.email.text = "cai@mail.example";
		form.password.text = "secret";
		form.displayName.text = "Cai";
		PictureFile();
		form.ProfilePicButtonTapped();
		form.UpgradeAccountButtonTapped();
		Until(() => Top() == "EULAViewController(Clone)");
		Screen<EULAViewController>().AgreeButtonTapped();
		Until(() => PopupTexts().Contains(L("AccountUpgradeSuccess")));
		// Cancel dismisses the success popup, which lets the flow return to the tab bar.
		TapPopupButton(0);
		Until(() => Top() == "TabBar(Clone)");
		var user = Server.Get("users", guest);
		Assert.Equal("cai@mail.example", user["email"].ToString());
		Assert.NotNull(Server.Get("images", user["profile_image"].ToString()));
		// The upgraded account has user_type 0 (it was 2 as a guest) and is no longer anonymous.
		Assert.Equal(0, PlayerPrefs.GetInt("user_type"));
		Assert.False(Global.CurrentUserIsAnonymous());
		Assert.Equal("Cai", PlayerPrefs.GetString("display_name"));
	}

	[Fact]
	public void GuestUpgradesWithFacebook()
	{
		GuestOnTabBar();
		string guest = PlayerPrefs.GetString("username");
		Screen<UpgradeAccountViewController>().FacebookButtonTapped();
		Until(() => PopupTexts().Contains(L("AccountUpgradeSuccess")));
		TapPopupButton(0);
		Until(() => Top() == "TabBar(Clone)");
		Assert.Equal(Facebook.Unity.AccessToken.CurrentAccessToken.TokenString, Server.Get("users", guest)["facebook_token"].ToString());
		// Upgrading through Facebook keeps the guest's username and attaches the token to that
		// record.
		Assert.Equal(guest, PlayerPrefs.GetString("username"));
		Assert.Equal(0, PlayerPrefs.GetInt("user_type"));
		Assert.Equal(1, PlayerPrefs.GetInt("is_from_fb"));
	}

	[Fact]
	public void GuestUpgradingWithARegisteredFacebookUserSwitchesToThatAccount()
	{
		// Logging in to Facebook and running one frame gives CurrentAccessToken a value. The
		// seeded user "fay" holds that token string, so the upgrade finds an existing account.
		Facebook.Unity.FB.LogInWithReadPermissions(new[] { "email" }, null);
		Host.Frame();
		Server.Add("users", new JsonObject { ["username"] = "fay", ["facebook_token"] = Facebook.Unity.AccessToken.CurrentAccessToken.TokenString, ["type"] = 0 });
		GuestOnTabBar();
		Screen<UpgradeAccountViewController>().FacebookButtonTapped();
		Until(() => PopupTexts().Contains(L("SwitchToFacebookAccountMessage")));
		// The action button accepts switching to the Facebook account.
		TapPopupButton(1);
		Until(() => PopupTexts().Contains(L("SwitchAccountSuccess")));
		Assert.Equal("fay", PlayerPrefs.GetString("username"));
		Assert.Equal(1, PlayerPrefs.GetInt("is_from_fb"));
		// Only the guest and the seeded user exist: the switch created no account.
		Assert.Equal(2, Server.All("users").Count);
	}

	/// <summary>
	/// Two distinct sprites, so Assert.Same can tell the checked state from the unchecked one.
	/// </summary>
	static readonly Sprite On = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
	static readonly Sprite Off = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

	/// <summary>A signed-in user on the tab bar with the settings screen (Prefabs/ProfilePanel) pushed.</summary>
	SettingsPanel SettingsScene(System.Action signedIn = null)
	{
		// The login panel is registered here too, because the logout and failed-refresh tests end
		// on it.
		Host.Prefab("Prefabs/LoginPanelV2", root => root.AddComponent<LoginViewController>().mFacebookButtonCanvasGroup = root.AddComponent<CanvasGroup>());
		Host.Prefab("Prefabs/ProfilePanel", root => {
			var panel = root.AddComponent<SettingsPanel>();
			panel.mNameLabel = Child<Text>(root, "Name");
			panel.mVersionLabel = Child<Text>(root, "Version");
			panel.englishButton = Child<Image>(root, "English").gameObject;
			panel.chineseButton = Child<Image>(root, "Chinese").gameObject;
			panel.simplifiedChineseButton = Child<Image>(root, "Simplified Chinese").gameObject;
			panel.mProfilePic = Child<Image>(root, "Profile Pic");
			panel.savePhotoToGalleryImage = Child<Image>(root, "Save Photo");
			panel.checkedSprite = On;
			panel.uncheckedSprite = Off;
			panel.enableText = Child<Text>(root, "Auto Snap");
			var title = Child<Text>(root, "Title").gameObject.AddComponent<LocalizedText>();
			title.localizedID = "Settings";
		});
		SignIn("ada");
		// The callback runs after SignIn but before MainScene, so it can change stored tokens
		// before the scene makes its first requests.
		signedIn?.Invoke();
		main = MainScene();
		Until(() => Top() == "TabBar(Clone)");
		main.navigationController.PushGameObject("Prefabs/ProfilePanel", true);
		// The panel fills the version and auto-snap labels after it is pushed. Waiting for both
		// keeps the caller's assertions from racing them.
		Until(() => Top() == "ProfilePanel(Clone)" && Screen<SettingsPanel>().mVersionLabel.text != "" && Screen<SettingsPanel>().enableText.text != "");
		return Screen<SettingsPanel>();
	}

	[Fact]
	public void SettingsShowTheVersionSwitchLanguageAndKeepChoices()
	{
		Host.Prefab("Prefabs/AutoSnapSetting", root => {
			var autoSnap = root.AddComponent<AutoSnapSettingController>();
			autoSnap.enableAutoSnapImage = Child<Image>(root, "Check");
			autoSnap.checkedSprite = On;
			autoSnap.uncheckedSprite = Off;
		});
		Host.Prefab("Prefabs/TCPanel", root => root.AddComponent<TCViewController>().text = Child<Text>(root, "Text"));
		var settings = SettingsScene();
		Assert.Equal(L("Version") + " 1.0.65prod", settings.mVersionLabel.text);
		Assert.Equal(L("AutoSnapDisabled"), settings.enableText.text);

		// The title is overwritten with "stale" first, so the later assertion proves that the
		// language change rewrote localized texts.
		var title = settings.transform.Find("Title").GetComponent<Text>();
		title.text = "stale";
		settings.OnLanguageClick(LanguageManager.TRADITIONAL_CHINESE_LANGUAGE);
		// The Traditional Chinese choice is stored as "TraditionalChinese". chineseButton is the
		// one that gets the "on" sprite.
		Assert.Equal("TraditionalChinese", PlayerPrefs.GetString("language"));
		Assert.Equal(L("Settings"), title.text);
		Assert.Equal("button_lang_on", settings.chineseButton.GetComponent<Image>().sprite.name);
		Assert.Equal("button_lang_off", settings.englishButton.GetComponent<Image>().sprite.name);

		// A SkipDragHandler with index 4 acts as the save-photo row. A click on it toggles
		// is_save_image_to_gallery.
		var row = Child<Button>(settings.gameObject, "Save Photo Row").gameObject.AddComponent<SkipDragHandler>();
		row.index = 4;
		row.OnPointerClick(null);
		// GetInt defaults to 1 here, so reading 0 proves that the click switched the setting off
		// instead of leaving it unset.
		Assert.Equal(0, PlayerPrefs.GetInt("is_save_image_to_gallery", 1));
		Assert.Same(Off, settings.savePhotoToGalleryImage.sprite);
		row.parentScrollRect = Child<ScrollRect>(settings.gameObject, "List");
		// While its scroll view moves (velocity 40), a press and click on the row are ignored, so
		// the value stays 0.
		row.parentScrollRect.velocity = new Vector2(0, 40);
		row.OnPointerDown(null);
		row.OnPointerClick(null);
		Assert.Equal(0, PlayerPrefs.GetInt("is_save_image_to_gallery"));
		// The panel's own button still toggles the setting, from 0 back to 1.
		settings.SavePhotoToGalleryButtonTapped();
		Assert.Equal(1, PlayerPrefs.GetInt("is_save_image_to_gallery"));

		settings.AutoSnapButtonTapped();
		// Pushing the auto-snap screen deactivates the settings panel beneath it.
		Until(() => Top() == "AutoSnapSetting(Clone)" && !settings.gameObject.activeSelf);
		var autoSnapSetting = Screen<AutoSnapSettingController>();
		Assert.Same(Off, autoSnapSetting.enableAutoSnapImage.sprite);
		autoSnapSetting.ToogleCheckBox();
		autoSnapSetting.BackButtonTapped();
		// Coming back re-reads the setting, so the label reads AutoSnapEnabled after the toggle.
		Until(() => Top() == "ProfilePanel(Clone)" && settings.enableText.text == L("AutoSnapEnabled"));

		settings.TermsAndConditionsButtonTapped();
		Until(() => Top() == "TCPanel(Clone)" && !settings.gameObject.activeSelf);
		Screen<TCViewController>().BackButtonTapped();
		Until(() => Top() == "ProfilePanel(Clone)");
	}

	[Fact]
	public void SignedInUsersNameAndPictureShowAndAreCached()
	{
		// Seeds a file, an image record pointing at it and a user whose profile_image is that
		// record's id. This chains the ids the way Server links them.
		var file = Server.AddFile("ada.png", new Texture2D(3, 3).EncodeToPNG(), "image/png");
		var image = Server.Add("images", new JsonObject { ["file"] = file["file_id"].ToString() });
		Server.Add("users", new JsonObject { ["username"] = "ada", ["password"] = "secret", ["display_name"] = "Ada", ["profile_image"] = image["image_id"].GetValue<long>() });
		var settings = SettingsScene();
		// The name label is the display name followed by the PersonalBrackets string. A
		// 3-pixel-wide texture proves the picture was downloaded.
		Until(() => settings.mNameLabel.text == "Ada" + L("PersonalBrackets") && settings.mProfilePic.sprite.texture.width == 3);
		// Both values are cached under keys that end with the username.
		Assert.Equal("Ada", PlayerPrefs.GetString("display_name_ada"));
		Assert.Equal(file["file_url"].ToString(), PlayerPrefs.GetString("profile_image_url_ada"));
	}

	[Fact]
	public void AnExpiredTokenIsRefreshedAndAFailedRefreshLogsOut()
	{
		string refreshToken = null;
		// The callback keeps the refresh token SignIn stored and swaps in an unusable access token
		// before the scene starts.
		var settings = SettingsScene(() => {
			refreshToken = PlayerPrefs.GetString("refresh_token");
			PlayerPrefs.SetString("access_token", "expired");
		});
		Until(() => settings.mNameLabel.text == "ada" + L("PersonalBrackets"));
		// The panel's lookup only succeeded after a refresh, which replaced both the access token
		// and the refresh token.
		Assert.NotEqual("expired", PlayerPrefs.GetString("access_token"));
		Assert.NotEqual(refreshToken, PlayerPrefs.GetString("refresh_token"));

		PlayerPrefs.SetString("access_token", "expired");
		// Restoring the refresh token that was already replaced makes the next refresh fail.
		// Deleting the cached name forces the panel to request again.
		PlayerPrefs.SetString("refresh_token", refreshToken);
		PlayerPrefs.DeleteKey("display_name_ada");
		settings.SetNameAndPicture();
		// A request queued behind the failed refresh still hears back.
		int status = 0;
		RestStore.Instance.SendJSONRequest(Server.Url + "/users/ada", BestHTTP.HTTPMethods.Get, null, null, (request, response) => status = response.StatusCode);
		// Both must hold: the failed refresh signs the user out to the login panel, and the
		// request queued behind it is still answered with 401.
		Until(() => Top() == "LoginPanelV2(Clone)" && status == 401);
		Assert.False(PlayerPrefs.HasKey("access_token"));
		Assert.False(PlayerPrefs.HasKey("username"));
	}

	[Fact]
	public void LogoutRevokesTheTokenAndShowsTheLoginScreen()
	{
		var settings = SettingsScene();
		// Kept so that, after logout, the revoked token can be tried directly.
		string token = PlayerPrefs.GetString("access_token");
		settings.LogoutButtonTapped();
		// The confirmation appears within LogoutButtonTapped. The action button (1) confirms it.
		Assert.Contains(L("ConfirmLogout"), PopupTexts());
		TapPopupButton(1);
		Until(() => Top() == "LoginPanelV2(Clone)");
		Assert.False(PlayerPrefs.HasKey("access_token"));
		Assert.False(PlayerPrefs.HasKey("refresh_token"));
		using var http = new System.Net.Http.HttpClient();
		http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
		// Polls Server with its own HttpClient and the old bearer token until it is refused,
		// because revocation can finish after the login screen shows.
		Until(() => http.GetAsync(Server.Url + "/users/ada").Result.StatusCode == System.Net.HttpStatusCode.Unauthorized);
	}

	[Fact]
	public void DeepLinksWaitForTheSignInThenOpenThePopOrItsAction()
	{
		// Server assigns the pop's id and its nested action's id. The next two lines read them
		// back.
		Server.Add("pops", new JsonObject { ["owner"] = "ada", ["pop_pop_actions"] = new JsonArray(new JsonObject { ["pop_action"] = new JsonObject { ["owner"] = "ada" } }) });
		string popId = Server.All("pops").Single()["pop_id"].ToString();
		string popActionId = Server.All("pop_actions").Single()["pop_action_id"].ToString();
		// A share link to the pop action is set before the scene, so the login manager sees it
		// while signed out.
		Facebook.Unity.FB.AppLinkUrl = "talmeren://pages/view_pop_actions/" + popActionId + "?source=share";
		LoginScene();
		// While signed out, the link is only remembered as unhandledDeepLinkId, not opened.
		Until(() => LoginManager.Instance.unhandledDeepLinkId == popActionId);

		Screen<LoginViewController>().ContinueAsGuestButtonTapped();
		Until(() => Top() == "TabBar(Clone)");
		// Once signed in, handling the stored link opens the action's detail screen with the pop's
		// screen beneath it at index 1.
		LoginManager.Instance.HandlePreviousDeepLinks();
		Until(() => Top() == "GalleryDetailViewController(Clone)");
		Assert.Equal("ConsumeMultimediaPopPanel(Clone)", main.navigationController.GameObjectAtIndex(1).name);

		Facebook.Unity.FB.AppLinkUrl = "talmeren://pages/view_pops/" + popId;
		// The second link, to the pop itself, is delivered through the app-link callback while
		// already signed in.
		Facebook.Unity.FB.GetAppLink(LoginManager.Instance.GetAppLinkCallback);
		Until(() => LoginManager.Instance.unhandledDeepLinkId == popId);
		// The stack is popped to the root first, so the pop's screen ends on top.
		main.navigationController.PopToRootGameObject(false);
		LoginManager.Instance.HandlePreviousDeepLinks();
		Until(() => Top() == "ConsumeMultimediaPopPanel(Clone)" && PlayerPrefs.GetString("current_pop_id") == popId);
	}

	[Fact]
	public void PushRegistrationSendsTheDeviceTokenOnce()
	{
		SignIn("ada");
		main = MainScene();
		// One frame lets the scene start before the push keys are set.
		Host.Frame();
		string token = System.Guid.NewGuid().ToString("N");
		PlayerPrefs.SetString("PushNotificationKey", token);
		PlayerPrefs.SetString("PushNotificationProvider", "FCM");
		main.CheckAndRegisterPushNotification();
		// The key is deleted once the device is registered, so its absence marks success.
		Until(() => !PlayerPrefs.HasKey("PushNotificationKey"));
		var device = Server.All("devices").Single();
		Assert.Equal(token, device["token"].ToString());
		Assert.Equal("ada", device["owner"].ToString());

		// Registering the same token again fails on Server. The error only goes to the log: no
		// popup is shown and the key stays.
		PlayerPrefs.SetString("PushNotificationKey", token);
		main.CheckAndRegisterPushNotification();
		Until(() => Host.Logs.Contains("An error occurred in register device"));
		Assert.Empty(PopupTexts());
		Assert.True(PlayerPrefs.HasKey("PushNotificationKey"));
	}

	[Fact]
	public void SerialCodeIsRecordedAndOpensItsPopThenUnlocks()
	{
		var pop = Server.Add("pops", new JsonObject { ["owner"] = "ada" });
		// The serial key's attributes are stored as a JSON string that holds the pop id and the
		// unlock key.
		Server.Add("serial_keys", new JsonObject { ["serial_key_id"] = "SPRING-1", ["json_attributes"] = new JsonObject {
			["serial_key"] = "SPRING-1", ["pop_id"] = pop["pop_id"].ToString(), ["unlock_key"] = "open-sesame" }.ToJsonString() });
		Host.Prefab("Prefabs/SerialInputPanel", root => {
			var panel = root.AddComponent<SerialInputPanel>();
			panel.serialField = Child<InputField>(root, "Serial");
			panel.currentSerialText = Child<Text>(root, "Current Serial");
			panel.inputSerialLabels = new[] { Child<Text>(root, "Enter Serial") };
			panel.inputUnlockSerialLables = new[] { Child<Text>(root, "Enter Unlock Key") };
		});
		var settings = SettingsScene();
		settings.SerialButtonTapped();
		Until(() => Top() == "SerialInputPanel(Clone)");
		var serial = Screen<SerialInputPanel>();
		serial.serialField.text = "WINTER-9";
		serial.Submit();
		Until(() => PopupTexts().Contains("The serial code is not valid. "));
		// The surrounding spaces are trimmed: " SPRING-1 " is accepted and shown without them.
		serial.serialField.text = " SPRING-1 ";
		serial.Submit();
		Until(() => PopupTexts().Contains("The serial code has been recorded successfully. ") && serial.currentSerialText.text == "Current Serial: SPRING-1");
		// Cancel on the success popup opens the serial's pop and records it as current_pop_id.
		TapPopupButton(0);
		Until(() => Top() == "ConsumeMultimediaPopPanel(Clone)" && PlayerPrefs.GetString("current_pop_id") == pop["pop_id"].ToString());

		// The callback sets InputForUnlock on the new instance, which switches the panel to unlock
		// mode. In that mode the serial labels are hidden.
		main.navigationController.PushGameObject("Prefabs/SerialInputPanel", true, null, go => go.GetComponent<SerialInputPanel>().InputForUnlock = true);
		Until(() => Top() == "SerialInputPanel(Clone)");
		var unlock = Screen<SerialInputPanel>();
		Assert.False(unlock.inputSerialLabels[0].gameObject.activeSelf);
		unlock.serialField.text = "SPRING-1";
		unlock.Submit();
		// The serial code is not the unlock key. The popup appears within Submit, so two
		// invalid-code popups now exist: this one and the earlier one.
		Assert.Equal(2, PopupTexts().Count(p => p == "The serial code is not valid. "));
		unlock.serialField.text = "open-sesame";
		unlock.Submit();
		// The right unlock key returns to the tab bar.
		Until(() => Top() == "TabBar(Clone)");
	}

	static TableView DateTable(GameObject parent, string name)
	{
		// The table is a child of a CanvasGroup object. The pick helper reads that group's alpha
		// to tell whether the drop-down is open.
		return Table(Child<CanvasGroup>(parent, name).gameObject, "TableView", 300, 2400);
	}

	static Button DateButton(GameObject parent, string name, string placeholder)
	{
		// The button's Label text starts as the placeholder. The age-gate test overwrites it
		// directly to set a year.
		var button = Child<Button>(parent, name);
		button.gameObject.AddComponent<Image>();
		Child<Image>(button.gameObject, "Arrow");
		Child<Text>(button.gameObject, "Label").text = placeholder;
		return button;
	}

	[Fact]
	public void AgeGateLetsAdultsIntoARestrictedPop()
	{
		Host.Prefab("Cells/DropDownCell", root => root.AddComponent<DropDownCell>().text = Child<Text>(root, "Text"));
		Host.Prefab("Prefabs/VerifyAgeViewController", root => {
			var gate = root.AddComponent<VerifyAgeViewController>();
			gate.tableViews = new[] { DateTable(root, "Table Date"), DateTable(root, "Table Month"), DateTable(root, "Table Year") };
			gate.dateButtons = new[] { DateButton(root, "Day", "DD"), DateButton(root, "Month", "MM"), DateButton(root, "Year", "YY") };
			gate.arrowSprites = new[] { Off, On };
			gate.cellPrefab = Resources.Load<GameObject>("Cells/DropDownCell").GetComponent<DropDownCell>();
		});
		SignIn("ada");
		main = MainScene();
		Until(() => Top() == "TabBar(Clone)");
		// The pop's age_restricted attribute sends GoToPopDetail to the age gate first.
		Utilities.GoToPopDetail(SimpleJSON.JSON.Parse("{\"pop_id\":\"p1\",\"pop_attributes\":[{\"name\":\"age_restricted\",\"value\":true}]}"));
		Until(() => Top() == "VerifyAgeViewController(Clone)");
		var gate = Screen<VerifyAgeViewController>();
		// Waits until every table has made its first row before any scrolling or picking.
		Until(() => gate.tableViews.All(t => t.GetCellAtRow(0) != null));
		TableView years = gate.tableViews[2];
		int cells = years.GetComponentsInChildren<DropDownCell>(true).Length;
		// Scrolling by 75 * 60 brings row 60 into view and recycles row 0. Year rows count back
		// from 18 years ago, so row 60 reads Year - 78, and the cell count does not change.
		years.scrollY = 75 * 60;
		Host.Frame();
		Assert.Null(years.GetCellAtRow(0));
		Assert.Equal((System.DateTime.Now.Year - 18 - 60).ToString(), ((DropDownCell)years.GetCellAtRow(60)).text.text);
		Assert.Equal(cells, years.GetComponentsInChildren<DropDownCell>(true).Length);
		// Scrolling back to 0 brings the low rows the picks use back into view.
		years.scrollY = 0;
		Host.Frame();
		gate.EnterButtonTapped();
		// With nothing picked, Enter reports IncompleteAge.
		Assert.Contains(L("IncompleteAge"), PopupTexts());

		// Opening a drop-down shows its group (alpha 1), and tapping a cell hides it again (alpha
		// 0).
		System.Action<int, int> pick = (table, row) => {
			gate.DateButtonTapped(table);
			Assert.Equal(1f, gate.tableViews[table].transform.parent.GetComponent<CanvasGroup>().alpha);
			((DropDownCell)gate.tableViews[table].GetCellAtRow(row)).CellTapped();
			Assert.Equal(0f, gate.tableViews[table].transform.parent.GetComponent<CanvasGroup>().alpha);
		};
		// Rows are zero-based, so day row 30 is 31 and month row 1 is 02. The 31st of February is
		// refused as InvalidAge.
		pick(0, 30);
		pick(1, 1);
		pick(2, 11);
		gate.EnterButtonTapped();
		Assert.Contains(L("InvalidAge"), PopupTexts());
		// The year label is set directly to 17 years ago and the day to 07 (row 6). Too young
		// means no birthday is stored.
		gate.dateButtons[2].GetComponentInChildren<Text>().text = (System.DateTime.Now.Year - 17).ToString();
		pick(0, 6);
		gate.EnterButtonTapped();
		Assert.Contains(L("NotOldEnough"), PopupTexts());
		Assert.False(PlayerPrefs.HasKey("birthday_ada"));

		// Year row 11 is Year - 29, and month row 2 is 03. The birthday is stored as
		// day-month-year, "07-03-" plus that year, and the pop opens.
		pick(2, 11);
		pick(1, 2);
		gate.EnterButtonTapped();
		Assert.Equal("07-03-" + (System.DateTime.Now.Year - 18 - 11), PlayerPrefs.GetString("birthday_ada"));
		Until(() => Top() == "ConsumeMultimediaPopPanel(Clone)");
	}

	static RectTransform Marker(GameObject parent, string name, float x)
	{
		// Positions an image's rect horizontally, so the scroller's left, center and right
		// references sit at fixed x offsets.
		var marker = Child<Image>(parent, name).rectTransform;
		marker.anchoredPosition = new Vector2(x, 0);
		return marker;
	}

	[Fact]
	public void TutorialPagesToTheEndAndIsNotShownAgain()
	{
		Host.Prefab("Prefabs/Tutorial Page", root => root.AddComponent<TutorialPage>().screenImage = Child<Image>(root, "Screen"));
		Host.Prefab("Prefabs/Tutorial Panel V2", root => {
			var panel = root.AddComponent<TutorialPanel>();
			panel.skipOrStartButtonText = Child<Text>(root, "Skip");
			// Five sprites give five pages and five page-control dots.
			panel.spriteArray = Enumerable.Range(0, 5).Select(i => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero)).ToArray();
			panel.tutorialPagePrefab = Resources.Load<GameObject>("Prefabs/Tutorial Page");
			panel.scrollRectTransform = Child<Image>(root, "Scroll").rectTransform;
			panel.scrollRectTransform.sizeDelta = new Vector2(1080, 1920);
			panel.horizontalLayoutGroupTransform = Child<CanvasGroup>(panel.scrollRectTransform.gameObject, "Pages").transform;
			panel.scroller = panel.scrollRectTransform.gameObject.AddComponent<HorizontalScroll>();
			panel.scroller.layoutGroup = (RectTransform)panel.horizontalLayoutGroupTransform;
			panel.scroller.left = Marker(root, "Left", -100);
			panel.scroller.center = Marker(root, "Center", 0);
			panel.scroller.right = Marker(root, "Right", 100);
			// The prefab holds one Dot toggle. After the first frame there are five, one for each
			// sprite.
			Child<Toggle>(Child<PageControl2>(root, "Page Control").gameObject, "Dot");
			panel.doneButtonAnimator = Child<Animator>(root, "Done");
		});
		main = MainScene();
		var tutorial = (GameObject)Object.Instantiate(Resources.Load("Prefabs/Tutorial Panel V2"));
		tutorial.transform.SetParent(GameObject.Find("Canvas").transform);
		Host.Frame();
		var panel = tutorial.GetComponent<TutorialPanel>();
		// After the first frame, pages are placed one scroll width apart: page i at i × 1080, so
		// page 4 sits at 4320.
		for (int i = 0; i < 5; i++) panel.scroller.bttn[i].anchoredPosition = new Vector2(i * 1080, 0);
		var dots = tutorial.GetComponentInChildren<PageControl2>().GetComponentsInChildren<Toggle>();
		Assert.Equal(5, dots.Length);
		Assert.True(dots[0].isOn);

		panel.scroller.StartDrag();
		// Moving the layout to -4320 brings page 4 to the center. EndDrag then selects the last
		// dot.
		panel.scroller.layoutGroup.anchoredPosition = new Vector2(-4 * 1080, 0);
		Host.Frame();
		panel.scroller.EndDrag();
		Assert.True(dots[4].isOn && !dots[0].isOn);
		// On the last page the skip button reads "Start" and the done animator's "Show Bool" is
		// set.
		Assert.Equal("Start", panel.skipOrStartButtonText.text);
		Assert.True(panel.doneButtonAnimator.GetBool("Show Bool"));

		panel.QuitTutorial();
		// Unity destroys objects at the end of the frame, so the panel compares equal to null only
		// after Host.Frame.
		Host.Frame();
		Assert.True(tutorial == null);
		Assert.Equal(1, PlayerPrefs.GetInt("has_shown_tutorial"));
	}

	[Fact]
	public void RemoteConfigShowsTheMessagesWhoseConditionsHold()
	{
		Server.AddFile("talmeren_config.json", System.Text.Encoding.UTF8.GetBytes(@"{""messages"":[
			{""createddate"":1500000000000,""repeat_count"":2,""body"":[{""language"":""zh"",""text"":""請更新""},{""language"":""en"",""text"":""Please upgrade""}],
			 ""negative_button"":[{""language"":""en"",""text"":""Later""}],""positive_button"":[{""language"":""en"",""text"":""Upgrade""}],""positive_action"":""market://details?id=app"",
			 ""parameters"":[{""name"":""version"",""condition"":""<"",""value"":""1.1.0""},{""name"":""platform"",""condition"":""="",""value"":""android""}]},
			{""createddate"":1500000000001,""body"":[{""language"":""en"",""text"":""Old news""}],""parameters"":[{""name"":""version"",""condition"":""<"",""value"":""1.0.9""}]}]}"));
		main = MainScene();
		new GameObject("Configuration").AddComponent<SPConfiguration>();
		new GameObject("Configuration Requester").AddComponent<SPConfigurationRequester>();
		Until(() => PopupTexts().Length > 0);
		// Five more frames give a second message time to appear before asserting that only the
		// matching one shows.
		Host.Frames(5);
		Assert.Equal(new[] { "Please upgrade" }, PopupTexts());
		// The count kept under the message's createddate key reads 2 after the first showing and 3
		// after the second. At 3, a third request shows nothing.
		Assert.Equal("2", PlayerPrefs.GetString("app-upgrade-message-1500000000000"));
		TapPopupButton(1);
		// The action button opens the message's positive_action URL.
		Assert.Contains("Application.OpenURL: market://details?id=app", Host.Logs);

		new GameObject("Configuration Requester").AddComponent<SPConfigurationRequester>();
		// Each new requester logs "Should show message" once it has checked the messages. Counting
		// these lines tells when each requester has run.
		Until(() => Host.Logs.Count(l => l == "Should show message") == 2 && PopupTexts().Length > 0);
		Assert.Equal("3", PlayerPrefs.GetString("app-upgrade-message-1500000000000"));
		TapPopupButton(0);
		new GameObject("Configuration Requester").AddComponent<SPConfigurationRequester>();
		Until(() => Host.Logs.Count(l => l == "Should show message") == 3);
		Host.Frames(5);
		Assert.Empty(PopupTexts());
	}

	[Fact]
	public void MessagesShowOneAfterAnotherPastOnesShownEnough()
	{
		// The first message's count is preset to 2 while its repeat_count is 1, so it is skipped.
		PlayerPrefs.SetString("app-upgrade-message-1500000000000", "2");
		Server.AddFile("talmeren_config.json", System.Text.Encoding.UTF8.GetBytes(@"{""messages"":[
			{""createddate"":1500000000000,""repeat_count"":1,""body"":[{""language"":""en"",""text"":""Seen""}]},
			{""createddate"":1500000000001,""body"":[{""language"":""en"",""text"":""First""}]},
			{""createddate"":1500000000002,""title"":[{""language"":""en"",""text"":""Second""}]}]}"));
		main = MainScene();
		new GameObject("Configuration").AddComponent<SPConfiguration>();
		new GameObject("Configuration Requester").AddComponent<SPConfigurationRequester>();
		Until(() => PopupTexts().Length > 0);
		Assert.Equal(new[] { "First" }, PopupTexts());
		TapPopupButton(0);
		// Messages show one at a time: the next appears only after the previous popup is
		// dismissed. A message with only a title shows that title.
		Until(() => PopupTexts().SequenceEqual(new[] { "Second" }));
		TapPopupButton(0);
		Until(() => PopupTexts().Length == 0);
	}
}

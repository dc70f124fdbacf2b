// Jobs of the create screens: each test builds the screens as their prefabs hold
// them, calls the handler the button calls, runs frames and checks what the backend stand-in stored.
using System.Linq;
using System.Text.Json.Nodes;
using Prinovio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CreateTests : JobTest
{
	Main main;

	/// <summary>Signs in, starts the main scene (its tab bar slides in) and registers the create screens.</summary>
	void Start()
	{
		// The signed-in user ann is the owner the server rows below are tied to.
		SignIn("ann");
		main = MainScene();
		// The pick-type screen and the say-something screen are built the same way, as CreatePanel
		// screens.
		Host.Prefab("Prefabs/ChoosePopTypePanel", root => CreatePanelPrefab(root));
		Host.Prefab("Prefabs/CreateSaySomethingViewController", root => CreatePanelPrefab(root));
		Host.Prefab("Prefabs/EnterPopDetailsPanel", EnterPopDetailsPrefab);
		// AddMedia checks the animator's "Open" flag to see that the dialog opened.
		Host.Prefab("Prefabs/MediaDialog", root => root.AddComponent<MediaDialog>().animator = root.AddComponent<Animator>());
		Host.Prefab("Cells/EnterPopDetailsCell", root => {
			var cell = root.AddComponent<EnterPopDetailsCell>();
			cell.mediaTypeImage = Child<Image>(root, "Type");
			cell.trashButton = Child<Button>(root, "Trash");
			cell.mediaNameText = Child<Text>(root, "Name");
			cell.arrowButton = Child<Button>(root, "Arrow");
			cell.youtubeLinkInputField = Child<InputField>(root, "Link");
			// Type invokes onEndEdit, so the listener has to be added here for typed links to
			// reach the cell's handler.
			cell.youtubeLinkInputField.onEndEdit.AddListener(cell.OnYoutubeLinkInputFieldEndEdit);
		});
		Host.Prefab("Cells/UploadCell", root => root.AddComponent<UploadCell>().button = Child<Button>(root, "Upload"));
		Host.Prefab("Cells/AddItemCell", root => {
			var cell = root.AddComponent<AddItemTableViewCell>();
			// The LocalizedText on the label is what the business card test matches by localizedID
			// to pick the Add email or Add phone row.
			Child<Text>(root, "Label").gameObject.AddComponent<LocalizedText>();
		});
		Host.Prefab("Cells/NewItemCell", root => {
			var cell = root.AddComponent<NewItemTableViewCell>();
			cell.inputField = Child<InputField>(root, "InputField");
			cell.activateButton = Child<Button>(root, "Activate");
			cell.inputFieldText = Child<Text>(root, "Text");
			// The placeholder's localizedID lets a test tell apart the new email and new phone
			// rows.
			cell.inputFieldPlaceholderLocalizedText = Child<Text>(root, "Placeholder").gameObject.AddComponent<LocalizedText>();
			// Added by hand so that Type reaches the cell through onEndEdit.
			cell.inputField.onEndEdit.AddListener(cell.OnInputFieldFinishEdit);
		});
		Host.Prefab("Cells/LoadMoreCell", root => root.AddComponent<LoadMoreCell>());
		Host.Prefab("Prefabs/CreateRichImagePanel", RichImagePrefab);
		Host.Prefab("Prefabs/CropPanel", CropPanelPrefab);
		Host.Prefab("Prefabs/PopListPanel", root => {
			var popList = root.AddComponent<PopList>();
			popList.navigationTitle = Child<Text>(root, "Title").gameObject.AddComponent<LocalizedText>();
			popList.crossBackButton = Child<CanvasGroup>(root, "Close").gameObject.AddComponent<Button>();
			popList.arrowBackButton = Child<CanvasGroup>(root, "Back").gameObject.AddComponent<Button>();
			popList.aspectImage = Child<RawImage>(root, "Picture");
			popList.blurredImage = Child<RawImage>(root, "Blurred");
		});
		Host.Prefab("Prefabs/AddTagPanel", root => root.AddComponent<AddTagViewController>().textInputField = Child<InputField>(root, "Tags"));
		Host.Prefab("Prefabs/SendMessagePanel", root => {
			// The message screen is the details screen with a title, a short message field and a
			// send button added on top.
			EnterPopDetailsPrefab(root);
			var vc = root.GetComponent<EnterPopDetailsViewController>();
			vc.titleCell = Child<InputField>(root, "Title").gameObject;
			vc.shortMessageCell = Child<InputField>(root, "Short message").gameObject;
			vc.sendButton = Child<Button>(root, "Send");
		});
		Host.Prefab("Prefabs/SelectMessageRecipientPanel", root => {
			var vc = root.AddComponent<SelectMessageRecipientViewController>();
			vc.tableView = Table(root, "Table");
			vc.cellPrefab = Cell<MyPopsSimpleCell>("Cells/MyPopsSimpleCell");
			vc.loadMoreCellPrefab = Cell<LoadMoreCell>("Cells/LoadMoreCell");
		});
		Host.Prefab("Cells/MyPopsSimpleCell", root => {
			var cell = root.AddComponent<MyPopsSimpleCell>();
			cell.aspectImage = Child<RawImage>(root, "Image");
			cell.popTypeText = Child<Text>(root, "Type");
			cell.popTypeImage = Child<Image>(root, "Type icon");
			cell.checkImage = Child<Image>(root, "Check");
			cell.viewCount = Child<Text>(root, "Views");
			cell.likeCount = Child<Text>(root, "Likes");
			cell.daysLeftText = Child<Text>(root, "Days");
		});
		Host.Prefab("Prefabs/SharePanel", SharePanelPrefab);
		Host.Prefab("Cells/ShareCell", root => {
			var cell = root.AddComponent<ShareCellPrefab>();
			cell.friendName = Child<Text>(root, "Name");
			cell.friendRawImage = Child<RawImage>(root, "Picture");
			cell.letter = Child<Text>(root, "Letter");
			cell.personalBusinessImage = Child<Image>(root, "Type");
			cell.tickButton = Child<Button>(root, "Tick");
			// The tick button also gets an Image for the cell to set.
			cell.tickButtonImage = cell.tickButton.gameObject.AddComponent<Image>();
		});
		Host.Prefab("Prefabs/CreateSnapAndShopViewController", SnapAndShopPrefab);
		Host.Prefab("Cells/InputFieldCell", root => InputCell(root.AddComponent<InputFieldCell>()));
		Host.Prefab("Cells/AddressInputFieldCell", root => InputCell(root.AddComponent<AddressInputFieldCell>()));
		Host.Prefab("Cells/MultiLineInputFieldCell", root => InputCell(root.AddComponent<MultiLineInputFieldCell>()));
		// Frames for the tab bar to finish sliding in before a test starts pushing screens.
		Host.Frames(20);
	}

	/// <summary>
	/// Loads the registered prefab and returns its component of type T; Resources.Load gives null
	/// for an unknown path, which then throws here.
	/// </summary>
	static T Cell<T>(string path) where T : Component => Resources.Load<GameObject>(path).GetComponent<T>();

	/// <summary>
	/// Gives a create screen the tags and share buttons; the tags text is what
	/// TagsComeBackToTheNewPop reads back after two rounds of tagging.
	/// </summary>
	static void Managed(GameObject root)
	{
		var manager = root.AddComponent<CreatePopManager>();
		manager.tagsButtonText = Child<Text>(root, "Tags");
		manager.tagsButtonGameObject = manager.tagsButtonText.gameObject;
		manager.shareButtonText = Child<Text>(root, "Share");
		manager.shareButtonGameObject = manager.shareButtonText.gameObject;
	}

	static void CreatePanelPrefab(GameObject root)
	{
		var panel = root.AddComponent<CreatePanel>();
		Managed(root);
		panel.aspectImage = Child<RawImage>(root, "Picture");
		panel.blurredImage = Child<RawImage>(root, "Blurred");
		panel.navigationBarText = Child<Text>(root, "Title");
		panel.navigationBarText.gameObject.AddComponent<LocalizedText>();
		// Five star images, Star0 to Star4; the upload test counts how many of them show the lit
		// sprite.
		panel.stars = Enumerable.Range(0, 5).Select(i => Child<Image>(root, "Star" + i).gameObject).ToArray();
		panel.timer = Child<Text>(root, "Timer").gameObject.AddComponent<TimerLayout>();
		panel.deleteButton = Child<Button>(root, "Delete");
		var record = Child<AudioSource>(root, "Record").gameObject.AddComponent<RecordButton>();
		panel.recordButton = record;
		// The record button and the panel share one timer.
		record.timer = panel.timer;
		record.audioSubPanel = Child<CreateAudioSubPanel>(root, "Audio");
		// The audio sub panel is given a back reference to the panel it sits in.
		record.audioSubPanel.mCreatePanel = panel;
		record.playButtonImage = Child<Image>(root, "Play");
		record.noFile = Child<Text>(root, "No file").gameObject;
		record.recordUiButton = Child<Button>(root, "Hold to record").gameObject;
		record.recordingUiButton = Child<Button>(root, "Recording").gameObject;
		record.playAudioButton = record.playButtonImage.gameObject;
		record.deleteButton = panel.deleteButton.gameObject;
	}

	/// <summary>Holds the record button down for the seconds given (game time) and lets it go.</summary>
	static void Record(CreatePanel panel, float seconds)
	{
		panel.recordButton.OnTouchButton();
		// Frames are counted from game time: with a step of 0.02 s, 2 s rounds to 100 frames, and
		// 0.5 s to 25.
		Host.Frames(Mathf.RoundToInt(seconds / Host.DeltaTime));
		panel.recordButton.OnReleaseButton();
		// Two more frames for the release to be handled before the test goes on.
		Host.Frames(2);
	}

	/// <summary>The capture screen after a picture was taken, once the picture is uploaded.</summary>
	CreatePanel Captured()
	{
		var picture = Picture(64);
		// The PNG bytes and the picture are set in the push callback, before the screen shows, as
		// the capture flow would hand them over.
		main.navigationController.PushGameObject("Prefabs/ChoosePopTypePanel", true, null, go => {
			go.GetComponent<CreatePanel>().capturedImagePngData = picture.EncodeToPNG();
			go.GetComponent<CreatePanel>().SetPopImage(picture);
		});
		var panel = Top<CreatePanel>();
		// imageJsonData becomes non-null once the upload answer has come back; the upload test
		// then compares its image_id with the stored image row.
		Until(() => panel.imageJsonData != null);
		return panel;
	}

	static TableView Table(GameObject parent, string name)
	{
		// Default table size of 1080 by 1500.
		return Table(parent, name, 1080, 1500);
	}

	static void InputCell(InputFieldCell cell)
	{
		cell.inputField = Child<InputField>(cell.gameObject, "InputField");
		cell.activateButton = Child<Button>(cell.gameObject, "Activate");
		cell.localizedText = Child<Text>(cell.gameObject, "Placeholder").gameObject.AddComponent<LocalizedText>();
		// The handler takes no argument, so the typed text is dropped here and the cell reads its
		// own field.
		cell.inputField.onEndEdit.AddListener(text => cell.OnInputFieldFinishEdit());
	}

	static void SnapAndShopPrefab(GameObject root)
	{
		var vc = root.AddComponent<CreateSnapAndShopViewController>();
		Managed(root);
		vc.tableViewGameObject = Table(root, "Table").gameObject;
		vc.inputFieldCellPrefab = Cell<InputFieldCell>("Cells/InputFieldCell");
		vc.addressInputFieldCellPrefab = Cell<AddressInputFieldCell>("Cells/AddressInputFieldCell");
		vc.multiLineInputFieldCellPrefab = Cell<MultiLineInputFieldCell>("Cells/MultiLineInputFieldCell");
	}

	static void EnterPopDetailsPrefab(GameObject root)
	{
		var vc = root.AddComponent<EnterPopDetailsViewController>();
		root.AddComponent<CanvasGroup>();
		Managed(root);
		var media = Child<CanvasGroup>(root, "Media tab");
		vc._tableView = Table(media.gameObject, "Table");
		// Order matters: index 0 is the media tab, 1 the text tab and 2 the URL tab, matching the
		// TabButtonTapped numbers and the array indexes the tests use.
		vc.tableViewGameObjectArray = new[] { media.gameObject, Child<CanvasGroup>(root, "Text tab").gameObject, Child<CanvasGroup>(root, "URL tab").gameObject };
		// Each of the text and URL tabs holds exactly one InputField, which the tests find with
		// GetComponentInChildren.
		Child<InputField>(vc.tableViewGameObjectArray[1], "Text");
		Child<InputField>(vc.tableViewGameObjectArray[2], "URL");
		vc.indicators = Enumerable.Range(0, 3).Select(i => Child<Image>(root, "Indicator" + i).gameObject).ToArray();
		foreach (var indicator in vc.indicators) indicator.AddComponent<CanvasRenderer>();
		vc.tabBarButtons = Enumerable.Range(0, 3).Select(i => Child<Button>(root, "Tab" + i).gameObject).ToArray();
		vc.businessCardTableView = Child<CanvasGroup>(root, "Card tab").gameObject;
		// The card tab holds its own table, separate from the media table.
		Table(vc.businessCardTableView, "Table");
		vc.cellPrefab = Cell<EnterPopDetailsCell>("Cells/EnterPopDetailsCell");
		vc.uploadCellPrefab = Cell<UploadCell>("Cells/UploadCell");
		vc.addItemTableViewCellPrefab = Cell<AddItemTableViewCell>("Cells/AddItemCell");
		vc.newItemTableViewCellPrefab = Cell<NewItemTableViewCell>("Cells/NewItemCell");
		vc.inputFieldCellPrefab = Cell<InputFieldCell>("Cells/InputFieldCell");
		vc.loadMoreCellPrefab = Cell<LoadMoreCell>("Cells/LoadMoreCell");
	}

	static void RichImagePrefab(GameObject root)
	{
		var vc = root.AddComponent<RichImageFillInContentViewController>();
		vc.videoView = Child<CanvasGroup>(root, "Video").gameObject;
		vc.textView = Child<CanvasGroup>(root, "Text").gameObject;
		vc.buySomethingView = Child<CanvasGroup>(root, "Buy").gameObject;
		vc.fileSizeText = Child<Text>(vc.videoView, "Size");
		vc.textInputField = Child<InputField>(vc.textView, "Text");
		vc.textPanelActionButton = Child<Button>(vc.textView, "Next");
		vc.textPanelActionButtonText = Child<Text>(vc.textPanelActionButton.gameObject, "Label");
		vc.priceInputField = Child<InputField>(vc.buySomethingView, "Price");
		vc.productDescriptionInputField = Child<InputField>(vc.buySomethingView, "Description");
		vc.currencyText = Child<Text>(vc.buySomethingView, "Currency");
		// The currency label starts filled in with HKD.
		vc.currencyText.text = "HKD";
		var buySwitch = Child<Switch>(vc.buySomethingView, "Switch");
		buySwitch.slider = Child<Slider>(buySwitch.gameObject, "Slider");
		// The buy switch starts on, and the rich image test expects a buy button action among the
		// pop's actions.
		buySwitch.slider.value = 1f;
		vc.buySwitchGameObject = buySwitch.gameObject;
		vc.pointerText = Child<Text>(root, "Pointer");
		vc.stepSelectorRectTransform = (RectTransform)Child<Image>(root, "Step").transform;
		Child<Button>(root, "Button (Buy Something)");
	}

	/// <summary>
	/// Anchors at 0,0 and 1,1 with zero sizeDelta make the rect exactly fill its parent.
	/// </summary>
	static RectTransform Stretched(RectTransform rect)
	{
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.sizeDelta = Vector2.zero;
		return rect;
	}

	static RectTransform TopLeft(RectTransform rect)
	{
		// Anchors and pivot at the top-left corner make anchoredPosition count from the parent's
		// top-left, so zero puts the rect in that corner.
		rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
		return rect;
	}

	static void CropPanelPrefab(GameObject root)
	{
		var vc = root.AddComponent<CropViewController>();
		// The crop screen and its picture fill the canvas, so the finder's size in parent units
		// maps onto the shown picture.
		Stretched((RectTransform)root.transform);
		vc.rawImage = Child<RawImage>(root, "Picture");
		Stretched(vc.rawImage.rectTransform);
		vc.viewFinderParent = TopLeft((RectTransform)Child<CanvasGroup>(vc.rawImage.gameObject, "Finder area").transform).gameObject;
		vc.viewFinder = TopLeft((RectTransform)Child<Image>(vc.viewFinderParent, "Finder").transform).gameObject;
		vc.bottomBar = Child<Image>(root, "Bottom bar").gameObject;
		((RectTransform)vc.bottomBar.transform).sizeDelta = new Vector2(1080, 200);
	}

	static void SharePanelPrefab(GameObject root)
	{
		var vc = root.AddComponent<ShareViewController>();
		vc.shareButton = Child<Button>(root, "Share");
		Child<Text>(vc.shareButton.gameObject, "Label").gameObject.AddComponent<LocalizedText>();
		vc.shareOnFacebookYesButtonText = Child<Text>(root, "Yes");
		vc.shareOnFacebookNoButtonText = Child<Text>(root, "No");
		vc.shareOnFacebookYesButtonUnderlineText = Child<Text>(root, "Yes line");
		vc.shareOnFacebookNoButtonUnderlineText = Child<Text>(root, "No line");
		vc.shareOnFacebookPanel = Child<CanvasGroup>(root, "Facebook").gameObject;
		// The friends table sits in its own Friends group; the share cells go into it.
		vc.m_tableView = Table(Child<CanvasGroup>(root, "Friends").gameObject, "Table");
		vc.m_cellPrefab = Cell<ShareCellPrefab>("Cells/ShareCell");
	}

	/// <summary>Taps the media table's upload row and the dialog's option, the picker answering with the file queued.</summary>
	static void AddMedia(GameObject screen, System.Action<MediaDialog> option)
	{
		// Counting rows first lets the wait below finish on exactly one new row per call.
		int count = screen.GetComponentsInChildren<EnterPopDetailsCell>().Length;
		screen.GetComponentInChildren<UploadCell>().button.onClick.Invoke();
		var dialog = Object.FindObjectOfType<MediaDialog>();
		// One frame for the dialog's open flag to be set.
		Host.Frames(1);
		Assert.True(dialog.animator.GetBool("Open"));
		option(dialog);
		// Each call waits for one more media row, so a picked file or link that does not add a row
		// keeps the test waiting here.
		Until(() => screen.GetComponentsInChildren<EnterPopDetailsCell>().Length == count + 1);
	}

	/// <summary>
	/// Gives null when the top screen has no T, which the tests use with ?. and == null to wait for
	/// screens to come and go.
	/// </summary>
	T Top<T>() where T : Component => main.navigationController.topGameObject.GetComponent<T>();

	static void Type(InputField field, string text)
	{
		field.text = text;
		// Setting text does not raise onEndEdit in Unity's InputField, so it is invoked by hand as
		// if the user finished typing.
		field.onEndEdit.Invoke(text);
	}

	static InputField Field(GameObject screen, string placeholderKey) =>
		screen.GetComponentsInChildren<InputFieldCell>().Single(c => c.localizedText.localizedID == placeholderKey).inputField;

	static Popup[] Shown() => Object.FindObjectsOfType<Popup>().Where(p => p.popup).ToArray();

	/// <summary>The texts of the popups shown, which are then dismissed.</summary>
	static string[] Dismissed()
	{
		// Texts are read before dismissing, since dismissed popups no longer count in Shown.
		var texts = PopupTexts();
		foreach (var popup in Shown()) popup.OnCancelButtonTapped();
		// One frame for the dismissals to be applied before the next step.
		Host.Frames(1);
		return texts;
	}

	/// <summary>
	/// json_attributes holds a JSON document as a string, so it is parsed again to reach its
	/// fields.
	/// </summary>
	static JsonObject Attributes(JsonObject popAction) => JsonNode.Parse((string)popAction["json_attributes"]).AsObject();

	static Texture2D Picture(int size)
	{
		var texture = new Texture2D(size, size);
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
				texture.SetPixel(x, y, new Color(x * 7 % 256 / 255f, y * 13 % 256 / 255f, x * y % 256 / 255f));
		return texture;
	}

	static byte[] Png(int size) => Picture(size).EncodeToPNG();

	[Fact]
	public void CapturedImageIsUploadedRatedAndRoutedToTheChosenScreen()
	{
		Start();
		var panel = Captured();
		Until(() => panel.blurredImage.texture != null);
		Assert.Equal(64, panel.aspectImage.texture.width);
		var image = Server.All("images").Single();
		int features = (int)image["extracted_features"];
		int lit = panel.stars.Count(s => s.GetComponent<Image>().sprite.name.EndsWith("star-on"));
		// Expected stars come from the stored feature count: over 2500 gives 0, otherwise
		// ceil(features / 500) with at least 1, so 1200 gives 3, 0 gives 1 and 2501 gives 0.
		Assert.Equal(features > 2500 ? 0 : Mathf.Max(1, Mathf.CeilToInt(features / 500f)), lit);

		panel.SnapAndShopButtonTapped();
		Until(() => Top<CreateSnapAndShopViewController>() != null);
		// The shop screen is expected to receive the same image row the capture screen uploaded.
		Assert.Equal((long)image["image_id"], (long)Top<CreateSnapAndShopViewController>().imageJsonData["image_id"]);
	}

	[Fact]
	public void SnapAndShopPopAndQuoteAreCreated()
	{
		Start();
		// The image row is owned by ann, the signed-in user.
		var popImage = Server.Add("images", new JsonObject { ["owner"] = "ann" });
		main.navigationController.PushGameObject("Prefabs/CreateSnapAndShopViewController", true, null,
			go => go.GetComponent<CreateSnapAndShopViewController>().imageJsonData = LitJson.JsonMapper.ToObject(popImage.ToJsonString()));
		var screen = Top<CreateSnapAndShopViewController>().gameObject;
		// Five input rows in the full shop screen; the lite mode below shows three.
		Until(() => screen.GetComponentsInChildren<InputFieldCell>().Length == 5);
		Type(Field(screen, "EnterPrice"), "12.5");
		Type(Field(screen, "EnterPlaceName"), "Corner shop");
		screen.GetComponent<CreateSnapAndShopViewController>().SubmitButtonTapped();
		// Waiting on the stored pop rather than on the screen, which closes afterwards.
		Until(() => Server.All("pops").Count == 1);

		var pop = Server.All("pops")[0];
		Assert.Equal(Global.GetVocabId(Main.POP_TYPE.shop), (string)pop["pop_type"]);
		Assert.Equal("Corner shop", (string)Attributes(Server.All("pop_actions").Single())["place_name"]);
		Until(() => Top<CreateSnapAndShopViewController>() == null);

		// A quote added to that pop (the lite mode the shop screen opens).
		bool quoted = false;
		main.navigationController.PushGameObject("Prefabs/CreateSnapAndShopViewController", true, null, go => {
			var vc = go.GetComponent<CreateSnapAndShopViewController>();
			// Lite mode and the pop id are set in the push callback, before the screen lays out
			// its rows.
			vc.isLiteMode = true;
			vc.popId = (string)pop["pop_id"];
			vc.onFinishAddQuotedPriceDelegate += () => quoted = true;
		});
		screen = Top<CreateSnapAndShopViewController>().gameObject;
		Until(() => screen.GetComponentsInChildren<InputFieldCell>().Length == 3);
		Type(Field(screen, "EnterPrice"), "9");
		Type(Field(screen, "EnterPlaceName"), "Market");
		screen.GetComponent<CreateSnapAndShopViewController>().SubmitButtonTapped();
		Until(() => quoted);
		var quote = Server.All("pop_actions").Last();
		Assert.Equal("9", (string)Attributes(quote)["price"]);
		// The quote is tied to the first pop through a pop_pop_actions row whose pop_action is the
		// quote's id.
		Assert.Equal((string)pop["pop_id"], (string)Server.All("pop_pop_actions").Single(p => (string)p["pop_action"] == (string)quote["pop_action_id"])["pop"]);
	}

	[Fact]
	public void VoiceMessagePopAndReplyAreCreated()
	{
		Start();
		Captured().LuckyDrawButtonTapped();
		// ?. because the top screen may not be a CreatePanel while the next screen is still being
		// pushed.
		Until(() => Top<CreatePanel>()?.popType == Main.POP_TYPE.lucky_draw);
		var panel = Top<CreatePanel>();
		// Frames for the screen to settle before the record button is held.
		Host.Frames(20);
		Record(panel, 2f);
		panel.SubmitButtonTapped();
		Until(() => Server.All("pops").Count == 1);
		var pop = Server.All("pops")[0];
		Assert.Equal(Global.GetVocabId(Main.POP_TYPE.lucky_draw), (string)pop["pop_type"]);
		var voice = Server.All("files").Last();
		// The recording is expected to be uploaded as a WAV file.
		Assert.Equal("audio/x-wav", (string)voice["content_type"]);
		Until(() => Top<CreatePanel>() == null && PopupTexts().Contains(L("PopCreated")));

		// A reply on the pop's message board (ActionPanel opens the screen in that mode).
		PlayerPrefs.SetString("current_pop_id", (string)pop["pop_id"]);
		main.navigationController.PushGameObject("Prefabs/CreateSaySomethingViewController", true, null, go => go.GetComponent<CreatePanel>().isMessageBoardMode = true);
		panel = Top<CreatePanel>();
		Host.Frames(20);
		Record(panel, 3f);
		panel.SubmitButtonTapped();
		// Two actions: the pop's own voice action and this reply.
		Until(() => Server.All("pop_actions").Count == 2 && Top<CreatePanel>() == null);
		var reply = Server.All("pop_actions").Last();
		// The reply links to the pop through its pop_pop_actions row.
		Assert.Equal((string)pop["pop_id"], (string)Server.All("pop_pop_actions").Single(p => (string)p["pop_action"] == (string)reply["pop_action_id"])["pop"]);
	}

	[Fact]
	public void VoiceMessageNeedsAClipOfOneToThirtySeconds()
	{
		Start();
		Captured().SaySomethingButtonTapped();
		Until(() => Top<CreatePanel>()?.popType == Main.POP_TYPE.message_board);
		var panel = Top<CreatePanel>();
		Host.Frames(20);
		panel.SubmitButtonTapped();
		// Submitting with no recording shows a single PleaseRecordAudio popup.
		Assert.Equal(new[] { L("PleaseRecordAudio") }, Dismissed());
		Record(panel, 0.5f);
		panel.SubmitButtonTapped();
		// Dismissed runs only after both the half-second recording and the submit, and the test
		// expects those two steps to leave two popups with the same text.
		Assert.Equal(new[] { L("AudioTooShort"), L("AudioTooShort") }, Dismissed());
		Assert.False(panel.didRecordAudio);
		// A too-short clip leaves the panel as if nothing was recorded, with the record control
		// showing again.
		Assert.True(panel.recordButton.recordUiButton.activeSelf);

		Record(panel, 31f);
		// A 31-second hold is expected to raise AudioTooLong while recording, before any submit.
		Assert.Equal(new[] { L("AudioTooLong") }, PopupTexts());
		panel.SubmitButtonTapped();
		Host.Frames(20);
		// The over-long clip is not kept, so no pop is stored.
		Assert.Empty(Server.All("pops"));
	}

	[Fact]
	public void MultimediaPopIsCreatedWithItsActions()
	{
		Start();
		Captured().ExtendedMultiMediaButtonTapped();
		Until(() => Top<EnterPopDetailsViewController>() != null);
		var screen = Top<EnterPopDetailsViewController>().gameObject;
		Until(() => screen.GetComponentInChildren<UploadCell>() != null);
		string picture = System.IO.Path.Combine(Application.persistentDataPath, "picked.png");
		System.IO.File.WriteAllBytes(picture, Png(32));
		// The file is queued with the picker first, so the dialog's pick option gets it back as
		// the chosen image.
		ImageVideoContactPicker.AndroidPicker.QueueImage(picture);
		AddMedia(screen, dialog => dialog.PickImage());
		AddMedia(screen, dialog => dialog.EnterYoutubeLink());
		// Only the link row has its link field active, which picks it out from the image row.
		Type(screen.GetComponentsInChildren<EnterPopDetailsCell>().Single(c => c.youtubeLinkInputField.gameObject.activeSelf).youtubeLinkInputField, "https://youtu.be/abc123");
		var vc = screen.GetComponent<EnterPopDetailsViewController>();
		vc.TabButtonTapped(1);
		// The text tab's field is set directly; SubmitButtonTapped reads it from there.
		vc.tableViewGameObjectArray[1].GetComponentInChildren<InputField>().text = "Hello";
		vc.SubmitButtonTapped();
		Until(() => Server.All("pops").Count == 1);

		Assert.Equal(Global.GetVocabId(Main.POP_TYPE.rich_image), (string)Server.All("pops")[0]["pop_type"]);
		var actions = Server.All("pop_actions");
		// Actions are expected in the order the content was added: the image, the video link, then
		// the text.
		Assert.Equal(new[] { Global.VOCAB_ID_POP_ACTION_IMAGE, Global.VOCAB_ID_POP_ACTION_VIDEO, Global.VOCAB_ID_POP_ACTION_TEXT }, actions.Select(a => (string)a["pop_action_type"]));
		Assert.Equal("image/png", (string)Server.Get("files", (string)Server.All("pop_action_files")[0]["file"])["content_type"]);
		// The preview URL is expected to carry the video id typed above.
		Assert.Equal("https://i1.ytimg.com/vi/abc123/hqdefault.jpg", (string)Attributes(actions[1])["video_links"][0]["preview_url"]);
		Assert.Equal("Hello", (string)Attributes(actions[2])["text"]);
	}

	[Fact]
	public void RichImagePopIsCreatedWithItsActions()
	{
		Start();
		// The user type setting is stored before the screen opens, so Init sees it.
		PlayerPrefs.SetInt(USER_SETTINGS.user_type.ToString(), 1);
		main.navigationController.PushGameObject("Prefabs/CreateRichImagePanel", true, null, go => go.GetComponent<RichImageFillInContentViewController>().Init());
		var vc = Top<RichImageFillInContentViewController>();
		Host.Frames(20);
		string clip = System.IO.Path.Combine(Application.persistentDataPath, "clip.mp4");
		// The clip is 2048 zero bytes; the test checks only its type and the steps around it.
		System.IO.File.WriteAllBytes(clip, new byte[2048]);
		ImageVideoContactPicker.AndroidPicker.QueueVideo(clip);
		vc.BrowseVideoButtonTapped();
		vc.NextButtonTapped();
		vc.textInputField.text = "Look at this";
		// Two Next taps move from the video step to the text step and then to the buy step.
		vc.NextButtonTapped();
		vc.priceInputField.text = "20";
		vc.productDescriptionInputField.text = "Mug";
		vc.SubmitButtonTapped();
		// The share screen opens after submit, and the pop is only created once its table has rows
		// and Share is tapped.
		Until(() => Top<ShareViewController>()?.m_tableView.GetCellAtRow(0) != null);
		Top<ShareViewController>().ShareButtonTapped();
		Until(() => Server.All("pops").Count == 1);

		var actions = Server.All("pop_actions");
		Assert.Equal(new[] { Global.VOCAB_ID_POP_ACTION_VIDEO, Global.VOCAB_ID_POP_ACTION_TEXT, Global.VOCAB_ID_POP_ACTION_BUY_BUTTON }, actions.Select(a => (string)a["pop_action_type"]));
		Assert.Equal("video/mp4", (string)Server.Get("files", (string)Server.All("pop_action_files")[0]["file"])["content_type"]);
		Assert.Equal("Look at this", (string)Attributes(actions[1])["text"]);
		// Checked on the raw JSON text: the price is expected as the number 20, not the string
		// "20".
		Assert.Contains("\"price\":20", (string)actions[2]["json_attributes"]);
		Until(() => Top<RichImageFillInContentViewController>() == null && PopupTexts().Contains(L("PopCreated")));
	}

	[Fact]
	public void BusinessCardPopIsCreatedFromTheCardTable()
	{
		Start();
		Captured().BusinessCardButtonTapped();
		Until(() => Top<EnterPopDetailsViewController>() != null);
		var screen = Top<EnterPopDetailsViewController>().gameObject;
		var card = screen.GetComponent<EnterPopDetailsViewController>().businessCardTableView;
		// The card screen reads the captured picture first; the wait lets that answer arrive and
		// the spinner close before typing.
		Until(() => Host.Logs.Any(line => line.Contains("Annotate response")) && !Spinner.Instance.IsShowing());
		Type(Field(card, "EnterNameAndSurname"), "Ann Lee");
		Type(Field(card, "EnterCompanyName"), "Lee Ltd");
		// Emails and phone numbers are added through their Add rows, each adding one new item row.
		card.GetComponentsInChildren<AddItemTableViewCell>().Single(c => c.GetComponentInChildren<LocalizedText>().localizedID == "AddEmail").AddButtonTapped();
		Until(() => card.GetComponentInChildren<NewItemTableViewCell>() != null);
		Type(card.GetComponentInChildren<NewItemTableViewCell>().inputField, "ann@lee.example");
		card.GetComponentsInChildren<AddItemTableViewCell>().Single(c => c.GetComponentInChildren<LocalizedText>().localizedID == "AddPhoneNumber").AddButtonTapped();
		Until(() => card.GetComponentsInChildren<NewItemTableViewCell>().Length == 2);
		Type(card.GetComponentsInChildren<NewItemTableViewCell>().Single(c => c.inputFieldPlaceholderLocalizedText.localizedID == "EnterPhoneNumber").inputField, "5550100");
		Type(Field(card, "EnterCompanyWebsite"), "lee.example");
		screen.GetComponent<EnterPopDetailsViewController>().SubmitButtonTapped();
		Until(() => Server.All("pops").Count == 1);

		var pop = Server.All("pops")[0];
		Assert.Equal(Global.GetVocabId(Main.POP_TYPE.business_card), (string)pop["pop_type"]);
		var attributes = Attributes(Server.All("pop_actions").Single());
		Assert.Equal("Ann Lee", (string)attributes["name"]);
		Assert.Equal("ann@lee.example", (string)attributes["emails"][0]);
		Assert.Equal("5550100", (string)attributes["phone_numbers"][0]);
		Assert.Equal("lee.example", (string)attributes["company_website"]);
		// The last name is expected to be split out of "Ann Lee" into the pop's attributes.
		Assert.Equal("Lee", (string)pop["pop_attributes"].AsArray().Single(a => (string)a["name"] == "last_name")["value"]);
	}

	[Fact]
	public void CapturedCardPictureFillsTheCardFields()
	{
		Start();
		string picture = (string)Server.AddFile("card.png", Png(64))["file_id"];
		// A business card row pointing at the stored picture, for the card screen to read its
		// fields from.
		Server.Add("business_cards", JsonNode.Parse("{\"file\":\"" + picture + "\",\"name\":[{\"first_name\":\"Ann\",\"last_name\":\"Lee\"}],\"company\":[{\"value\":\"Lee Ltd\"}],"
			+ "\"email_address\":[{\"value\":\"ann@lee.example\"}],\"phone\":[{\"value\":\"5550100\"}],\"address\":[{\"street_address\":\"1 Main St\",\"city\":\"Hong Kong\"}]}").AsObject());
		Captured().BusinessCardButtonTapped();
		Until(() => Top<EnterPopDetailsViewController>() != null);
		var card = Top<EnterPopDetailsViewController>().businessCardTableView;
		// Two new item rows, one for the email and one for the phone, show that the card fields
		// were filled.
		Until(() => card.GetComponentsInChildren<NewItemTableViewCell>().Length == 2);
		Assert.Equal("Ann Lee", Field(card, "EnterNameAndSurname").text);
		Assert.Equal("Lee Ltd", Field(card, "EnterCompanyName").text);
		// The street and city are expected joined with a comma and a space.
		Assert.Equal("1 Main St, Hong Kong", Field(card, "EnterOfficeAddress").text);
		Assert.Equal(new[] { "ann@lee.example", "5550100" }, card.GetComponentsInChildren<NewItemTableViewCell>().Select(c => c.inputField.text));
	}

	[Fact]
	public void PopRestrictedToFriendsAtCreationGrantsThemAccess()
	{
		// The friends are seeded before Start, so they are in place before any screen opens.
		foreach (var friend in new[] { "bob", "cat" })
		{
			Server.Add("users", new JsonObject { ["username"] = friend, ["display_name"] = friend });
			Server.Add("friends", new JsonObject { ["user"] = "ann", ["friend"] = friend });
		}
		Start();
		main.navigationController.PushGameObject("Prefabs/CreateSnapAndShopViewController", true, null, null);
		var screen = Top<CreateSnapAndShopViewController>().gameObject;
		Until(() => screen.GetComponentsInChildren<InputFieldCell>().Length == 5);
		Type(Field(screen, "EnterPrice"), "3");
		Type(Field(screen, "EnterPlaceName"), "Stall");
		screen.GetComponent<CreatePopManager>().ShareSettingsButtonTapped();
		// The wait on row 3 means the share table has laid out its rows down to that one.
		Until(() => Top<ShareViewController>()?.m_tableView.GetCellAtRow(3) != null);
		Host.Frames(20);
		((ShareCellPrefab)Top<ShareViewController>().m_tableView.GetCellAtRow(1)).tickButton.onClick.Invoke();  // "All"
		Top<ShareViewController>().ShareButtonTapped();
		Until(() => Top<CreateSnapAndShopViewController>() != null);
		screen.GetComponent<CreateSnapAndShopViewController>().SubmitButtonTapped();
		Until(() => Server.All("pops").Count == 1);
		Assert.True((bool)Server.All("pops")[0]["restricted"]);
		// Access is expected for the owner and both friends, in that order.
		Assert.Equal(new[] { "ann", "bob", "cat" }, Server.All("access_control_entries").Select(e => (string)e["user"]));
	}

	[Fact]
	public void MessageGoesToTheViewersOfTheChosenPops()
	{
		Start();
		string view = "16a43d76-5cd4-4776-b723-42ff76978e11";
		var parent = Server.Add("pops", new JsonObject { ["owner"] = "ann", ["pop_type"] = Global.VOCAB_ID_MESSAGE_BOARD });
		var other = Server.Add("pops", new JsonObject { ["owner"] = "ann", ["pop_type"] = Global.VOCAB_ID_POSTER });
		// bob has a history row on the message board pop and cat one on the other pop, both with
		// the same action type string.
		foreach (var (user, pop) in new[] { ("bob", parent), ("cat", other) })
		{
			Server.Add("users", new JsonObject { ["username"] = user, ["display_name"] = user });
			Server.Add("histories", new JsonObject { ["user"] = user, ["action_type"] = view, ["primary_reference_id"] = (string)pop["pop_id"] });
		}
		var item = new MyPopsItem { popID = (string)parent["pop_id"], popType = Global.VOCAB_ID_MESSAGE_BOARD };
		main.navigationController.PushGameObject("Prefabs/SelectMessageRecipientPanel", true, null, go => go.GetComponent<SelectMessageRecipientViewController>().parentMyPopsItem = item);
		var recipients = Top<SelectMessageRecipientViewController>();
		Until(() => recipients.GetComponentInChildren<MyPopsSimpleCell>() != null);
		// Only one of ann's two pops is expected in the recipient list.
		Assert.Single(recipients.GetComponentsInChildren<MyPopsSimpleCell>());
		recipients.GetComponentInChildren<MyPopsSimpleCell>().MainButtonTapped();
		recipients.NextButtonTapped();
		Until(() => Top<EnterPopDetailsViewController>() != null);
		var vc = Top<EnterPopDetailsViewController>();
		Host.Frames(20);
		vc.titleCell.GetComponent<InputField>().text = "Sale";
		vc.shortMessageCell.GetComponent<InputField>().text = "Half price";
		vc.tableViewGameObjectArray[1].GetComponentInChildren<InputField>().text = "All week";
		vc.SendButtonTapped();
		// Waits for both messages and the MessageSent popup.
		Until(() => Server.All("messages").Count == 2 && PopupTexts().Contains(L("MessageSent")));

		var child = Server.All("pops").Single(p => (string)p["pop_type"] == Global.GetVocabId(Main.POP_TYPE.imageless));
		// Sorted before comparing, since the order the messages are stored in is not fixed.
		Assert.Equal(new[] { "bob", "cat" }, Server.All("messages").Select(m => (string)m["user"]).OrderBy(u => u));
		// Every message points at the new imageless pop made for it.
		Assert.All(Server.All("messages"), m => Assert.Equal((string)child["pop_id"], (string)m["child_primary_reference_id"]));
		Assert.Equal("Half price", (string)Server.All("messages")[0]["content"]);
	}

	[Fact]
	public void TagsComeBackToTheNewPop()
	{
		Start();
		main.navigationController.PushGameObject("Prefabs/CreateSnapAndShopViewController", true, null, null);
		var screen = Top<CreateSnapAndShopViewController>().gameObject;
		var manager = screen.GetComponent<CreatePopManager>();
		Until(() => screen.GetComponentsInChildren<InputFieldCell>().Length == 5);
		for (int i = 0; i < 2; i++)
		{
			manager.TagButtonTapped();
			Until(() => Top<AddTagViewController>() != null);
			var tags = Top<AddTagViewController>();
			// The second round opens with the first round's tags already in the field.
			Assert.Equal(i == 0 ? "" : "#food, hk", tags.textInputField.text);
			tags.textInputField.text = "#food, hk";
			Host.Frames(20);
			tags.DoneButtonTapped();
			Until(() => Top<CreateSnapAndShopViewController>() != null);
			Host.Frames(20);
		}
		// "#food, hk" counts as two tags.
		Assert.Equal(string.Format(L("NumberOfTagsFormat"), 2), manager.tagsButtonText.text);
		Type(Field(screen, "EnterPrice"), "3");
		Type(Field(screen, "EnterPlaceName"), "Stall");
		screen.GetComponent<CreateSnapAndShopViewController>().SubmitButtonTapped();
		Until(() => Server.All("pops").Count == 1);
		// The stored tags are expected without the # and the space.
		Assert.Equal(new[] { "food", "hk" }, Server.All("pops")[0]["tags"].AsArray().Select(t => (string)t["value"]));
	}

	[Fact]
	public void CropKeepsThePartUnderTheFinder()
	{
		// The screen size is set before Start so the screens are laid out at 270 by 480.
		Host.ScreenSize(270, 480);
		Start();
		var picture = new Texture2D(200, 100);
		for (int y = 0; y < 100; y++)
			for (int x = 0; x < 200; x++)
				picture.SetPixel(x, y, x < 100 ? Color.red : Color.blue);
		main.navigationController.PushGameObject("Prefabs/CropPanel", true, null, go => go.GetComponent<CropViewController>().SetUncroppedTexture(picture, 1));
		var crop = Top<CropViewController>();
		Host.Frames(20);
		// The user drags the finder over the left half of the picture.
		var finder = (RectTransform)crop.viewFinder.transform;
		finder.anchoredPosition = Vector2.zero;
		// Half the shown picture's width and its full height: over a 200 by 100 picture that is
		// the red left half.
		finder.sizeDelta = new Vector2(crop.rawImage.rectTransform.rect.width / 2, crop.rawImage.rectTransform.rect.height);
		crop.CropButtonTapped();
		Until(() => Top<PopList>()?.screenshot != null);
		var cropped = Top<PopList>().screenshot;
		// The 100 by 100 result is the left half, so its middle pixel is red.
		Assert.Equal((100, 100), (cropped.width, cropped.height));
		Assert.Equal(Color.red, cropped.GetPixel(50, 50));
		// Exactly one saved file is expected in the folder.
		string saved = System.IO.Directory.GetFiles(System.IO.Path.Combine(Application.persistentDataPath, "DCIM/TalmeRen")).Single();
		Assert.Contains("talmeren_image", saved);

		// The camera screen's crop control cuts its finder out of the captured screen.
		new GameObject("Device Change").AddComponent<DeviceChange>();
		var control = Child<RawImage>(GameObject.Find("Canvas"), "Camera view").gameObject.AddComponent<CropControl>();
		Stretched((RectTransform)control.transform);
		control.viewFinderParent = TopLeft((RectTransform)Child<CanvasGroup>(control.gameObject, "Finder area").transform).gameObject;
		control.viewFinder = Child<Image>(control.viewFinderParent, "Finder").gameObject;
		Host.Frames(20);
		// The control's default bounds decide the cut; the test expects a 250 by 40 result from
		// the capture.
		control.SetDefaultBounds();
		main.CaptureScreenshotUsingReadPixels();
		// Waits until the screenshot is replaced by the new capture.
		Until(() => Top<PopList>().screenshot != cropped);
		Assert.Equal((250, 40), (Top<PopList>().screenshot.width, Top<PopList>().screenshot.height));
		control.enabled = false;
	}

	[Fact]
	public void CreateScreensRefuseMissingOrWrongInput()
	{
		Start();
		main.navigationController.PushGameObject("Prefabs/CreateSnapAndShopViewController", true, null, null);
		var shop = Top<CreateSnapAndShopViewController>();
		// Opening the shop screen raises a location popup first, which is dismissed before the
		// checks.
		Until(() => PopupTexts().Contains(L("LocationDisabled")));
		Dismissed();
		shop.SubmitButtonTapped();
		Assert.Equal(new[] { L("FillInPriceAndPlaceName") }, Dismissed());
		// "ten" is not a number, so the price is rejected even with a place name filled in.
		Type(Field(shop.gameObject, "EnterPrice"), "ten");
		Type(Field(shop.gameObject, "EnterPlaceName"), "Stall");
		shop.SubmitButtonTapped();
		Assert.Equal(new[] { L("PriceIncorrectFormat") }, Dismissed());
		shop.BackButtonTapped();
		Until(() => Top<CreateSnapAndShopViewController>() == null);

		// Multimedia, as the capture screen opens it: some content is needed, a URL excludes the
		// other tabs and must be a reachable address.
		main.navigationController.PushGameObject("Prefabs/EnterPopDetailsPanel", true, null, go => go.GetComponent<EnterPopDetailsViewController>().isAllowInputInAllTabs = false);
		var vc = Top<EnterPopDetailsViewController>();
		Host.Frames(20);
		vc.SubmitButtonTapped();
		Assert.Equal(new[] { L("NoContent") }, Dismissed());
		vc.TabButtonTapped(1);
		var text = vc.tableViewGameObjectArray[1].GetComponentInChildren<InputField>();
		text.text = "Hi";
		vc.TabButtonTapped(2);
		// Moving to the URL tab while the text tab has content shows EitherOnly.
		Assert.Equal(new[] { L("EitherOnly") }, Dismissed());
		// Emptying the text lets the tab change go through.
		text.text = "";
		vc.TabButtonTapped(2);
		var url = vc.tableViewGameObjectArray[2].GetComponentInChildren<InputField>();
		url.text = "menu page";
		vc.SubmitButtonTapped();
		Assert.Equal(new[] { L("InvalidUrl") }, Dismissed());
		url.text = "localhost/menu";
		// An address without a scheme is accepted and stored as typed under web.
		vc.SubmitButtonTapped();
		Until(() => Server.All("pops").Count == 1);
		Assert.Equal("localhost/menu", (string)Attributes(Server.All("pop_actions").Single())["web"]);
		Until(() => Top<EnterPopDetailsViewController>() == null);

		// A message needs its title and short message.
		main.navigationController.PushGameObject("Prefabs/SendMessagePanel", true, null, go => go.GetComponent<EnterPopDetailsViewController>().Init(new MyPopsItem { popID = (string)Server.All("pops")[0]["pop_id"] }));
		vc = Top<EnterPopDetailsViewController>();
		Host.Frames(20);
		// Clears any popup shown when the screen opened, so only the send checks remain.
		Dismissed();
		vc.SendButtonTapped();
		Assert.Equal(new[] { L("TitleEmpty") }, Dismissed());
		vc.titleCell.GetComponent<InputField>().text = "Hi";
		vc.SendButtonTapped();
		Assert.Equal(new[] { L("ShortMessageEmpty") }, Dismissed());
		vc.BackButtonTapped();
		Until(() => Top<EnterPopDetailsViewController>() == null);
		// Neither refused send stored a message.
		Assert.Empty(Server.All("messages"));
	}
}

// The pop screens: each pop is stored in the backend stand-in, fetched as the
// app fetches it and opened through Utilities.GoToPopDetail; the prefabs are built with the fields
// their inspectors set.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ConsumeTests : JobTest
{
	/// <summary>
	/// Action-type ids that the tests pass to Act as pop_action_type, alongside the
	/// Global.VOCAB_ID_* ids.
	/// </summary>
	const string Image = "edebdf9a-c94e-4139-8b66-f01473aeafa0", Detail = "8fabfbdb-87f1-4071-a86e-6b9a58f26657";

	/// <summary>
	/// Set by Scene. Shown, Top and the tests read it, so every test must call Scene before it
	/// opens any screen.
	/// </summary>
	NavigationController navigation;


	/// <summary>The main scene with "ada" signed in, the tab bar at the root.</summary>
	NavigationController Scene()
	{
		MainScene();
		SignIn("ada");
		// Both parts must be non-null before returning, because Shown and Top dereference the
		// controller and its top screen.
		Until(() => Main.Instance.navigationController != null && Main.Instance.navigationController.topGameObject != null);
		Host.Frames(20);  // the tab bar's slide-in (0.3 s) ends; its end would count as the next screen's too
		// The returned controller is also kept in the field, so the helpers below work on the same
		// stack the test sees.
		return navigation = Main.Instance.navigationController;
	}

	/// <summary>The top screen has moved in: the screens under it are hidden.</summary>
	bool Shown()
	{
		// Walks the stack from index 0 up to the top screen. Any lower screen that is still active
		// means the push or pop animation has not finished. For a stack of [TabBar, Panel], the
		// check passes only once TabBar is inactive. If the top is null, the loop runs until an
		// index also yields null, and the method then returns false.
		for (int i = 0; navigation.GameObjectAtIndex(i) != navigation.topGameObject; i++)
			if (navigation.GameObjectAtIndex(i).activeSelf) return false;
		return navigation.topGameObject != null;
	}

	T Top<T>() where T : Component
	{
		// Returns null both when nothing is on top and when the top screen lacks T, so it can sit
		// inside Until predicates without throwing.
		return navigation.topGameObject == null ? null : navigation.topGameObject.GetComponent<T>();
	}

	/// <summary>A pop action as stored: type, json_attributes (as the text the app parses) and an optional file.</summary>
	static JsonObject Act(string type, string attributes = null, JsonObject file = null)
	{
		// Every action is owned by "ada" unless a test overrides it afterwards with Let, as Quote
		// and the gallery and message tests do.
		var action = new JsonObject { ["pop_action_type"] = type, ["owner"] = "ada" };
		if (attributes != null) action["json_attributes"] = attributes;
		// Only the file's id is stored in the action, so the file argument must be the object
		// returned by Server.AddFile, which carries "file_id".
		if (file != null) action["pop_action_files"] = new JsonArray(new JsonObject { ["file"] = file["file_id"].GetValue<string>() });
		// The action is wrapped under "pop_action", which is the shape Pop puts into
		// pop_pop_actions.
		return new JsonObject { ["pop_action"] = action };
	}

	string Pop(string type, params JsonObject[] actions)
	{
		// Actions are stored in argument order. The returned pop_id is whatever id Server.Add
		// assigned, and Open and the assertions use it.
		return Server.Add("pops", new JsonObject { ["pop_type"] = type, ["owner"] = "ada", ["pop_pop_actions"] = new JsonArray(actions) })["pop_id"].GetValue<string>();
	}

	JsonObject Png(string name, int size = 4)
	{
		// Produces a blank size-by-size PNG. The size is what lets tests tell pictures apart;
		// EachPictureOfAPopShowsItself uses widths 4 and 6.
		return Server.AddFile(name, new Texture2D(size, size).EncodeToPNG());
	}

	/// <summary>Fetches the pop as Main does and opens it; returns when its screen is on top.</summary>
	T Open<T>(string popId) where T : Component
	{
		JSONNode pop = null;
		// The response text is parsed as SimpleJSON, and the resulting node is what GoToPopDetail
		// receives.
		Main.Instance.GetSinglePopFromServer(popId, (req, resp) => pop = JSON.Parse(resp.DataAsText));
		Until(() => pop != null);
		// Stored before GoToPopDetail, so the id is already under "current_pop_id" when the screen
		// is opened.
		PlayerPrefs.SetString("current_pop_id", popId);
		Utilities.GoToPopDetail(pop);
		// Waits for both the component and the end of the transition, so the test acts only on a
		// settled screen.
		Until(() => Top<T>() != null && Shown());
		return Top<T>();
	}

	static byte[] Zip(int files)
	{
		var bytes = new System.IO.MemoryStream();
		// Each entry is named frameN.png but holds plain text, not image data. Zip(2) therefore
		// yields frame0.png and frame1.png, and the AR test checks that frame1.png was unpacked.
		using (var zip = new System.IO.Compression.ZipArchive(bytes, System.IO.Compression.ZipArchiveMode.Create))
			for (int i = 0; i < files; i++)
				using (var w = new System.IO.StreamWriter(zip.CreateEntry("frame" + i + ".png").Open())) w.Write("frame " + i);
		// ToArray is called after the archive is disposed, which writes its central directory.
		// MemoryStream.ToArray still works on the closed stream.
		return bytes.ToArray();
	}

	/// <summary>Half a second of silence as 16-bit mono PCM.</summary>
	static byte[] Wav()
	{
		var bytes = new System.IO.MemoryStream();
		var w = new System.IO.BinaryWriter(bytes);
		// The RIFF size is 36 + 8000 = 8036, the whole 44-byte header plus 8000 data bytes minus
		// the 8 bytes of "RIFF" and the size field. Next come a 16-byte fmt chunk, format 1 (PCM)
		// and 1 channel. The char arrays are written as single ASCII bytes.
		w.Write("RIFF".ToCharArray()); w.Write(36 + 8000); w.Write("WAVEfmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
		// The sample rate is 8000 Hz and the byte rate is 16000 (8000 samples × 2 bytes). Block
		// align is 2 and samples are 16 bits. The 8000 zero data bytes are 4000 samples, which is
		// 0.5 s.
		w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(8000); w.Write(new byte[8000]);
		return bytes.ToArray();
	}

	static Sprite Art()
	{
		return Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
	}

	// ---- prefabs ----

	static Text Label(GameObject parent, string name)
	{
		// The LocalizedText on the label is what tests read through
		// GetComponentInChildren<LocalizedText>(), for example the download button's localizedID.
		var text = Child<Text>(parent, name);
		text.gameObject.AddComponent<LocalizedText>();
		return text;
	}

	/// <summary>The multimedia pop prefab (also under the business card).</summary>
	static ConsumeMultimediaPopPanel Multimedia(ConsumeMultimediaPopPanel p)
	{
		// Next and Previous sit under an "Arrows" image, and the multimedia test checks whether
		// each is active.
		GameObject arrows = Child<Image>(p.gameObject, "Arrows").gameObject;
		p.nextButton = Child<Button>(arrows, "Next");
		p.prevButton = Child<Button>(arrows, "Previous");
		p.likeButton = Child<Button>(p.gameObject, "Like Button");
		Child<Image>(p.likeButton.gameObject, "Image");
		p.downloadButton = Child<Button>(p.gameObject, "Download Button");
		// The download button gets an Image and a localized "Text" label. The AR, lucky-draw and
		// snap-and-win tests read that label's localizedID.
		p.downloadButton.gameObject.AddComponent<Image>();
		Label(p.downloadButton.gameObject, "Text");
		Inspect(p).iAmInterestedText.enabled = false;
		// Returns the same panel, so the business-card prefab can pass its
		// BusinessCardViewController through Multimedia as well.
		return p;
	}

	static void MultimediaPrefab()
	{
		// Registers the builder under the resource path. Each test calls this before Scene, so the
		// prefab exists when the pop screen is instantiated.
		Host.Prefab("Prefabs/ConsumeMultimediaPopPanel", root => Multimedia(root.AddComponent<ConsumeMultimediaPopPanel>()));
	}

	/// <summary>A table as tall as the screen, so every row has its cell.</summary>
	static Prinovio.TableView Table(GameObject parent, string name)
	{
		return Table(parent, name, 1080, 4000);
	}

	/// <summary>The tabs of a list screen (DiscoverViewController): a tab with or without its table, and its indicator.</summary>
	static Prinovio.TableView[] Tabs(ListViewDownloader list, params bool[] tables)
	{
		// Both arrays are sized to the number of tabs. Index i of each belongs to tab i.
		list.tableViewGameObjectArray = new GameObject[tables.Length];
		list.indicators = new GameObject[tables.Length];
		var found = new System.Collections.Generic.List<Prinovio.TableView>();
		for (int i = 0; i < tables.Length; i++)
		{
			list.tableViewGameObjectArray[i] = Child<CanvasGroup>(list.gameObject, "Tab " + i).gameObject;
			list.tableViewGameObjectArray[i].AddComponent<Image>();
			list.indicators[i] = Child<CanvasRenderer>(list.gameObject, "Indicator " + i).gameObject;
			list.indicators[i].AddComponent<Image>();
			// A table is created only where the flag is true. Tabs(shop, true, false) therefore
			// leaves tab 1 without one, which the empty About tab test relies on.
			if (tables[i]) found.Add(Table(list.tableViewGameObjectArray[i], "Table"));
		}
		list.loadMoreCellPrefab = Child<LoadMoreCell>(list.gameObject, "Load More");
		// Returns only the tables that were made, in tab order. The tests find them again through
		// tableViewGameObjectArray[i] instead.
		return found.ToArray();
	}

	// ---- multimedia pop ----

	[Fact]
	public void MultimediaPopStepsThroughItsMediaAndTogglesInterest()
	{
		MultimediaPrefab();
		Scene();
		// Two picture actions and one text action. The text goes to textView and does not count as
		// a step between media.
		string popId = Pop(Global.VOCAB_ID_POSTER, Act(Image, file: Png("b.png")), Act(Image, file: Png("a.png")),
			Act(Global.VOCAB_ID_POP_ACTION_TEXT, "{\"text\":\"Hello\"}"));
		var panel = Open<ConsumeMultimediaPopPanel>(popId);

		Assert.Equal("Hello", panel.textView.text);
		// On the first medium, Previous is hidden.
		Assert.False(panel.prevButton.gameObject.activeSelf);
		// The first picture has to load before stepping, so stepping starts from a shown image.
		Until(() => panel.imageObject.GetComponent<Image>().sprite != null);
		// One step forward shows Previous and hides Next, which marks the second of the two
		// pictures as the last.
		panel.LoadData(true);
		Assert.True(panel.prevButton.gameObject.activeSelf);
		Assert.False(panel.nextButton.gameObject.activeSelf);
		// A forward step on the last picture followed by one step back ends on the first picture,
		// with Previous hidden again.
		panel.LoadData(true);
		panel.LoadData(false);
		Assert.False(panel.prevButton.gameObject.activeSelf);

		// The first tap records exactly one "interested" history for this pop. The second tap
		// removes it and switches back to interestedText.
		panel.InterestedButtonTapped();
		Until(() => panel.iAmInterestedText.enabled);
		Assert.Single(Server.All("histories"), h => (string)h["action_type"] == Global.VOCAB_ID_ACTION_TYPE_INTERESTED && (string)h["primary_reference_id"] == popId);
		panel.InterestedButtonTapped();
		Until(() => panel.interestedText.enabled);
		Assert.DoesNotContain(Server.All("histories"), h => (string)h["action_type"] == Global.VOCAB_ID_ACTION_TYPE_INTERESTED);
	}

	[Fact]
	public void EachPictureOfAPopShowsItself()
	{
		MultimediaPrefab();
		Scene();
		// both named as the app uploads every picture
		var panel = Open<ConsumeMultimediaPopPanel>(Pop(Global.VOCAB_ID_POSTER, Act(Image, file: Png("image.png", 4)), Act(Image, file: Png("image.png", 6))));
		Image image = panel.imageObject.GetComponent<Image>();
		Until(() => image.sprite != null);
		int first = image.sprite.texture.width;
		panel.LoadData(true);
		Until(() => image.sprite != null);
		// The widths are sorted so that display order does not matter. Both 4 and 6 must appear,
		// even though both files share the name image.png.
		Assert.Equal(new[] { 4, 6 }, new[] { first, image.sprite.texture.width }.OrderBy(width => width));
	}

	[Fact]
	public void ArPopDownloadsItsBundleThenOpensTheArPanelAndAWebPopShowsItsPage()
	{
		MultimediaPrefab();
		Scene();
		// Zip(2) gives the entries frame0.png and frame1.png.
		var bundle = Server.AddFile("bundle.zip", Zip(2));
		var panel = Open<ConsumeMultimediaPopPanel>(Pop(Global.VOCAB_ID_AUGMENTED_REALITY, Act(Global.VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_IOS, file: bundle)));
		LocalizedText label = panel.downloadButton.GetComponentInChildren<LocalizedText>();
		// An AR pop shows the download button and hides the interested button.
		Assert.True(panel.downloadButton.gameObject.activeSelf);
		Assert.False(panel.interestedButton.gameObject.activeSelf);

		panel.DownloadButtonTapped();
		// The label switches to "Downloading" within the tap itself, before any wait. It turns to
		// "ViewAr" once the bundle is unpacked.
		Assert.Equal("Downloading", label.localizedID);
		Until(() => label.localizedID == "ViewAr");
		// The bundle is unpacked under persistentDataPath/ar/ into a folder named after the zip
		// file without its extension, so bundle.zip goes to "bundle".
		Assert.True(System.IO.File.Exists(Application.persistentDataPath + "/ar/bundle/frame1.png"));
		panel.DownloadButtonTapped();
		// The second tap opens the AR panel. The "(Clone)" suffix is the name Unity gives an
		// instantiated prefab.
		Until(() => navigation.topGameObject.name == "AugmentedRealityPanelNew(Clone)" && Shown());

		var web = Open<ConsumeMultimediaPopPanel>(Pop(Global.VOCAB_ID_POSTER, Act(Detail, "{\"web\":\"shop.example/offers\"}")));
		UniWebView view = web.GetComponent<UniWebView>();
		Until(() => view.currentUrl == "http://shop.example/offers");
		Assert.True(view.Visible);
		// The multimedia panel is hidden while the web page is shown.
		Assert.False(web.multimediaPanel.activeSelf);
		var broken = Open<ConsumeMultimediaPopPanel>(Pop(Global.VOCAB_ID_POSTER, Act(Detail, "{\"web\":\"shop example\"}")));
		// An address containing a space fails to load. The failure shows a popup naming the
		// http-prefixed address and leaves the view hidden.
		Until(() => PopupText() == "Cannot load http://shop example");
		Assert.False(broken.GetComponent<UniWebView>().Visible);
		Tap(0);
		// Dismissing the popup takes the broken pop's screen off the stack, so the working web pop
		// is on top again.
		Until(() => navigation.topGameObject == web.gameObject && Shown());
	}

	[Fact]
	public void LuckyDrawOpensTheWheelAndALockedDeviceGoesBackToThePop()
	{
		MultimediaPrefab();
		Host.Prefab("Prefabs/WheelOfFortune", root => {
			// The chained assignment sets the panel's manager and passes that manager to Inspect,
			// which then gets the wheel transform.
			Inspect(root.AddComponent<WheelOfFortunePanel>().manager = root.AddComponent<FortuneWheelManager>()).wheel = Child<Image>(root, "Wheel").transform;
		});
		Host.Prefab("Prefabs/SerialInputPanel", root => {
			var serial = Inspect(root.AddComponent<SerialInputPanel>());
			serial.inputSerialLabels = new[] { Child<Text>(root, "Serial Label") };
			serial.inputUnlockSerialLables = new[] { Child<Text>(root, "Unlock Label") };
		});
		Scene();
		// A wheel-of-fortune action plus an 18-frame archive action. The archive is what the
		// download button fetches.
		string popId = Pop(Global.VOCAB_ID_LUCKY_DRAW, Act(Global.VOCAB_ID_POP_ACTION_WHEEL_OF_FORTUNE),
			Act(Global.VOCAB_ID_ARCHIVE_POP, file: Server.AddFile("frames.zip", Zip(18))));
		var panel = Open<ConsumeMultimediaPopPanel>(popId);
		Assert.Equal("JoinNow", panel.downloadButton.GetComponentInChildren<LocalizedText>().localizedID);

		// The first tap downloads the archive and relabels the button. The second tap pushes the
		// wheel.
		panel.DownloadButtonTapped();
		Until(() => panel.downloadButton.GetComponentInChildren<LocalizedText>().localizedID == "EnterWheelOfFortune");
		panel.DownloadButtonTapped();
		Until(() => Top<WheelOfFortunePanel>() != null && Shown());
		// The archive is unpacked under persistentDataPath/frame/ into a folder named after the
		// zip without its extension, so frames.zip goes to "frames".
		Assert.Equal(Application.persistentDataPath + "/frame/frames", Top<WheelOfFortunePanel>().path);

		navigation.PushGameObject("Prefabs/SerialInputPanel");
		Until(() => Top<SerialInputPanel>() != null && Shown());
		// The key's json_attributes are stored as text. It links serial "S-1" to this pop with
		// unlock key "4321".
		Server.Add("serial_keys", new JsonObject { ["serial_key_id"] = "S-1", ["json_attributes"] = new JsonObject { ["serial_key"] = "S-1", ["unlock_key"] = "4321", ["pop_id"] = popId }.ToJsonString() });
		Top<SerialInputPanel>().serialField.text = "S-1";
		Top<SerialInputPanel>().Submit();
		Until(() => PopupText() == "The serial code has been recorded successfully. ");
		// This is the same dismissal Tap(0) performs, picking the last popup that still has a
		// popup object.
		UnityEngine.Object.FindObjectsOfType<Popup>().Last(p => p.popup != null).OnCancelButtonTapped();
		// Index 2 being null means only two screens remain, so the serial panel was removed and
		// the pop panel sits directly above the tab bar.
		Until(() => Top<ConsumeMultimediaPopPanel>() != null && Shown() && navigation.GameObjectAtIndex(2) == null);

		// Going back from the pop now leads to the serial panel in unlock mode, with the unlock
		// label shown.
		Top<ConsumeMultimediaPopPanel>().BackButtonTapped();
		Until(() => Top<SerialInputPanel>() != null && Shown());
		var unlock = Top<SerialInputPanel>();
		Assert.True(unlock.inputUnlockSerialLables[0].gameObject.activeSelf);
		// A wrong unlock code is refused within Submit itself, as the popup text is checked
		// without waiting.
		unlock.serialField.text = "1111";
		unlock.Submit();
		Assert.Equal("The serial code is not valid. ", PopupText());
		// Leaving the unlock panel returns to the same pop, as the pop_id check confirms.
		unlock.BackButtonTapped();
		Until(() => Top<ConsumeMultimediaPopPanel>() != null && Shown());
		Assert.Equal(popId, Top<ConsumeMultimediaPopPanel>().popNode["pop_id"].Value);
		Top<ConsumeMultimediaPopPanel>().BackButtonTapped();
		Until(() => Top<SerialInputPanel>() != null && Shown());
		// The right unlock code clears the stack back to the tab bar.
		Top<SerialInputPanel>().serialField.text = "4321";
		Top<SerialInputPanel>().Submit();
		Until(() => navigation.topGameObject.name == "TabBar(Clone)" && Shown());
	}

	// ---- business card ----

	[Fact]
	public void BusinessCardListsItsRowsAndAddsToContacts()
	{
		Host.Prefab("Prefabs/BusinessCardViewController", root => {
			var card = root.AddComponent<BusinessCardViewController>();
			card.tableView = Table(root, "Table");
			card.authorCell = Child<Prinovio.TableViewCell>(root, "Author Cell");
			card.mediaCell = Child<Prinovio.TableViewCell>(root, "Media Cell");
			card.cellPrefab = Child<ConsumeBusinessCardCell>(root, "Cell");
			card.cellPrefab.gameObject.AddComponent<LayoutElement>();
			card.cellPrefab.valueText = Child<Text>(card.cellPrefab.gameObject, "Value Text");
			Inspect(card.cellPrefab);
			// The multimedia parts are added to the same root, so the card prefab carries both
			// sets of fields.
			Multimedia(card);
		});
		Scene();
		var card = Open<BusinessCardViewController>(Pop(Global.VOCAB_ID_BUSINESS_CARD, Act(Global.VOCAB_ID_POP_ACTION_BUSINESS_CARD,
			"{\"name\":\"Ada Lovelace\",\"company_name\":\"Engines\",\"emails\":[\"ada@engines.example\",\"ada@home.example\"],\"phone_numbers\":[\"555 0101\"],\"skype_id\":\"ada.l\"}")));
		// Row 9 is the last field row. Waiting for it ensures every row has been laid out.
		Until(() => card.tableView.GetCellAtRow(9) != null);

		// Rows 2 to 9 are the eight field rows, read as business-card cells.
		var rows = Enumerable.Range(2, 8).Select(r => (ConsumeBusinessCardCell)card.tableView.GetCellAtRow(r)).ToList();
		// All eight fields get a row, including office address, LinkedIn and website, which the
		// stored card leaves out.
		Assert.Equal(new[] { "NameColon", "CompanyNameColon", "EmailColon", "PhoneColon", "OfficeAddress", "SkypeId", "LinkedInId", "Website" },
			rows.Select(c => c.titleLocalizedText.localizedID));
		Assert.Equal("Ada Lovelace", rows[0].valueText.text);
		// Both emails appear as separate "Value Text" labels inside one row, so names are matched
		// by prefix.
		Assert.Equal(new[] { "ada@engines.example", "ada@home.example" }, rows[2].GetComponentsInChildren<Text>().Where(t => t.name.StartsWith("Value Text")).Select(t => t.text));
		// The two-email row is 170 tall, against 120 for the one-value company row.
		Assert.Equal(170, rows[2].GetComponent<RectTransform>().sizeDelta.y);
		Assert.Equal(120, rows[1].GetComponent<RectTransform>().sizeDelta.y);
		Assert.Equal("ada.l", rows[5].valueText.text);
		Assert.Null(card.tableView.GetCellAtRow(10));

		// A MessageHandler object is created before the add-contacts call.
		new GameObject("MessageHandler").AddComponent<MessageHandler>();
		card.AddToContactsButtonTapped();
		// Absent fields appear as empty gaps in the logged line, for example "address  skype".
		Assert.Contains("CRBinding: add contact Ada Lovelace (Engines) emails ada@engines.example, ada@home.example phones 555 0101 address  skype ada.l linkedin  website ", Host.Logs);
		Until(() => PopupText() == LanguageManager.Instance.Get("ContactAdded"));
	}

	// ---- rich image ----

	[Fact]
	public void RichImageShowsItsPriceAndBuysThroughThePaymentPage()
	{
		Host.Prefab("Prefabs/ConsumeRichImageViewController", root => {
			var rich = root.AddComponent<ConsumeRichImageViewController>();
			rich.buyButton = Child<Button>(root, "Buy Button");
			Child<Text>(rich.buyButton.gameObject, "Text");
			Inspect(rich);
		});
		Scene();
		// Product "print" has a variant whose payment_processor_item_id is the id of purchasable
		// item "print-a4". That item supplies the description, price and currency.
		Server.Add("products", new JsonObject { ["product_id"] = "print", ["product_variants"] = new JsonArray(new JsonObject { ["payment_processor_item_id"] = "print-a4" }) });
		Server.Add("purchasable_items", new JsonObject { ["purchasable_item_id"] = "print-a4", ["description"] = "An A4 print", ["price"] = "4.99", ["currency"] = "USD" });
		var rich = Open<ConsumeRichImageViewController>(Pop(Global.VOCAB_ID_RICH_IMAGE, Act(Global.VOCAB_ID_POP_ACTION_TEXT, "{\"text\":\"Sunset\"}"),
			Act(Global.VOCAB_ID_POP_ACTION_BUY_BUTTON, "{\"product_id\":\"print\"}")));
		Text buy = rich.buyButton.GetComponentInChildren<Text>();
		// The button text joins currency and price with no space between them, as in "USD4.99".
		Until(() => buy.text == "Buy (USD4.99)");
		Assert.Equal("An A4 print", rich.productDescriptionInputField.text);
		Assert.Equal("Sunset", rich.textInputField.text);

		rich.BuyButtonTapped();
		// Buying adds a UniWebView to the controller and starts loading a URL.
		Until(() => rich.GetComponent<UniWebView>() != null && rich.GetComponent<UniWebView>().currentUrl != null);
		var payment = Server.All("payments").Single();
		// The single payment refers to the buy-button action's id.
		Assert.Equal(rich.pop.GetPopAction(Global.VOCAB_ID_POP_ACTION_BUY_BUTTON)["pop_action_id"].Value, (string)payment["pop_action"]);
		UniWebView page = rich.GetComponent<UniWebView>();
		Assert.True(page.Visible);
		// Reaching payments/ok.html on the server hides the page and reports success.
		page.SimulateNavigation(Server.Url + "/payments/ok.html");
		Until(() => !page.Visible);
		Assert.Equal("Payment is successful", PopupText());
	}

	// ---- snap and shop ----

	static JsonObject Quote(string owner, string price, string place)
	{
		// The JSON is built by concatenation, so price and place must not contain quotes. Let
		// replaces the default owner.
		return Act("quote", "{\"price\":\"" + price + "\",\"place_name\":\"" + place + "\",\"product_title\":\"Kettle\",\"item_description\":\"Steel\",\"address\":\"1 Harbour Road\"}").Let(a => a["pop_action"]["owner"] = owner);
	}

	static void SnapAndShopPrefabs()
	{
		Host.Prefab("Prefabs/ConsumeSnapAndShopViewController", root => {
			var shop = Inspect(root.AddComponent<ConsumeSnapAndShopViewController>());
			// A CanvasGroup and a PopDetailViewController are added to the same root as the shop
			// controller.
			root.AddComponent<CanvasGroup>();
			Inspect(root.AddComponent<PopDetailViewController>());
			// Tab 0 gets a table for the quotes. Tab 1 has none.
			Tabs(shop, true, false);
			shop.shopCellPrefab = Inspect(Child<ShopCell>(root, "Shop Cell"));
		});
		Host.Prefab("Prefabs/SnapAndShopDetailViewController", root => Inspect(root.AddComponent<SnapAndShopDetailViewController>()));
	}

	[Fact]
	public void SnapAndShopListsQuotesByPriceSubscribesAndShowsAQuote()
	{
		SnapAndShopPrefabs();
		Scene();
		// Both users sign in, with "ada" signing in last.
		SignIn("bea");
		SignIn("ada");
		// Quotes are stored with prices in the order 30, 12.5, 19.
		var shop = Open<ConsumeSnapAndShopViewController>(Pop(Global.VOCAB_ID_SNAP_AND_SHOP, Quote("ada", "30", "Kiosk"), Quote("bea", "12.5", "Market"), Quote("ada", "19", "Mall")));
		Prinovio.TableView table = shop.tableViewGameObjectArray[0].GetComponentInChildren<Prinovio.TableView>();
		Until(() => table.GetCellAtRow(2) != null);
		// The rows come back sorted by ascending price, each prefixed with "HKD $".
		Assert.Equal(new[] { "HKD $12.5", "HKD $19", "HKD $30" }, Enumerable.Range(0, 3).Select(r => ((ShopCell)table.GetCellAtRow(r)).priceText.text));
		Assert.Equal("bea", ((ShopCell)table.GetCellAtRow(0)).nameText.text);
		// The cheapest quote fills the header: its price, its place and the product title.
		Assert.Equal("HKD $12.5", shop.lowestPriceValueText.text);
		Assert.Equal("Market", shop.placeNameText.text);
		Assert.Equal("Kettle", shop.productTitleText.text);

		// Subscribing is possible only once the button becomes interactable. It records one
		// subscribe-price-update history.
		Until(() => shop.subscribeButton.interactable);
		shop.SubscribePriceUpdateTapped();
		Until(() => shop.subscribeCheckmarkImage.sprite == shop.checkmarkCheckedSprite);
		Assert.Single(Server.All("histories"), h => (string)h["action_type"] == Global.VOCAB_ID_ACTION_TYPE_SUBSCRIBE_PRICE_UPDATE);

		((ShopCell)table.GetCellAtRow(1)).button.onClick.Invoke();
		Until(() => Top<SnapAndShopDetailViewController>() != null);
		var detail = Top<SnapAndShopDetailViewController>();
		Assert.Equal("HKD $19", detail.priceValueText.text);
		Assert.Equal("Mall", detail.placeNameValueText.text);
		Assert.Equal("1 Harbour Road", detail.addressValueText.text);
		Assert.Equal("HKD $12.5", detail.lowestPrice);
	}

	[Fact]
	public void SnapAndShopRefusesAnEmptyAboutTabAndHidesFacebookWhenThePopSaysNoPost()
	{
		SnapAndShopPrefabs();
		Scene();
		// A facebook_post_format of 2 is the setting under which the Facebook button stays hidden
		// on both screens.
		var shop = Open<ConsumeSnapAndShopViewController>(Pop(Global.VOCAB_ID_SNAP_AND_SHOP, Act(Detail, "{\"facebook_post_format\":2}")));
		Prinovio.TableView table = shop.tableViewGameObjectArray[0].GetComponentInChildren<Prinovio.TableView>();
		Until(() => table.GetCellAtRow(0) != null);
		Assert.False(shop.facebookButtonGameObject.activeSelf);
		// Tab 1 has no table, and opening it shows the "AboutEmpty" popup within the call.
		shop.TabButtonTapped(1);
		Assert.Equal(LanguageManager.Instance.Get("AboutEmpty"), PopupText());

		((ShopCell)table.GetCellAtRow(0)).button.onClick.Invoke();
		Until(() => Top<SnapAndShopDetailViewController>() != null);
		var detail = Top<SnapAndShopDetailViewController>();
		Assert.False(detail.facebookButtonGameObject.activeSelf);
		// Tapping the hidden button does not start the spinner.
		detail.FacebookButtonTapped();
		Assert.False(Spinner.Instance.IsShowing());
	}

	// ---- message board ----

	static void MessageBoardPrefabs()
	{
		Host.Prefab("Prefabs/ActionPanel", root => {
			var board = root.AddComponent<ActionPanel>();
			board.m_tableView = Table(root, "Messages");
			board.m_cellPrefab = Inspect(Child<MessageBoardButtonPrefab>(root, "Message Cell"));
			Inspect(board);
		});
		Host.Prefab("Prefabs/MessagePanel", root => Inspect(root.AddComponent<MessageViewController>()));
	}

	[Fact]
	public void MessageBoardPlaysTheAuthorsMessageThenAMessageIsPlayedLikedAndDeleted()
	{
		MessageBoardPrefabs();
		Scene();
		SignIn("bea");
		SignIn("ada");
		const string Message = Global.VOCAB_ID_POP_ACTION_MESSAGE_BOARD_MESSAGES;
		// The first message is owned by "bea" and the second by "ada".
		string popId = Pop(Global.VOCAB_ID_MESSAGE_BOARD, Act(Message, file: Server.AddFile("hello.wav", Wav())).Let(a => a["pop_action"]["owner"] = "bea"),
			Act(Message, file: Server.AddFile("reply.wav", Wav())));
		var board = Open<ActionPanel>(popId);
		// Two rows exist, and playback starts without any tap.
		Until(() => board.m_tableView.GetCellAtRow(1) != null && Main.Instance.GetAudioSource().isPlaying);
		// ada's message is listed first, although it was stored second.
		Assert.Equal(new[] { "ada", "bea" }, Enumerable.Range(0, 2).Select(r => ((MessageBoardButtonPrefab)board.m_tableView.GetCellAtRow(r)).authorName.text));
		// The message ids are taken in the order Server.All returns the pop_actions.
		string[] messageIds = Server.All("pop_actions").Select(a => (string)a["pop_action_id"]).ToArray();
		// Playback records a history for messageIds[0]. The test then waits for playback to end
		// before tapping a row.
		Until(() => Server.All("histories").Any(h => (string)h["primary_reference_id"] == messageIds[0]));
		Until(() => !Main.Instance.GetAudioSource().isPlaying);

		((MessageBoardButtonPrefab)board.m_tableView.GetCellAtRow(0)).button.onClick.Invoke();
		Until(() => Top<MessageViewController>() != null && Shown());
		var message = Top<MessageViewController>();
		// Opening a message records a view for it, and the view count reads "1".
		Until(() => Server.All("histories").Any(h => (string)h["primary_reference_id"] == messageIds[1]));
		Assert.Equal("1", message.viewsValueText.text);
		// The delete button is shown for ada's own message.
		Assert.True(message.deleteButton.gameObject.activeSelf);
		message.LikePopActionButtonTapped();
		Until(() => message.likeIcon.sprite == message.likeSprite);
		Until(() => message.likesValueText.text == "1");
		// The like is stored on the server's pop_action record as like_count 1.
		Assert.Equal(1L, (long)Server.Get("pop_actions", messageIds[1])["like_count"]);

		// Deletion waits until the audio file has been saved locally.
		Until(() => System.IO.File.Exists(SavWav.GetLocalPath("audio/reply.wav")));
		message.DeleteAudio();
		// Deleting pops back to the board, removes the record from the server and leaves only
		// bea's row.
		Until(() => Top<ActionPanel>() != null && Shown());
		Assert.Null(Server.Get("pop_actions", messageIds[1]));
		Until(() => board.m_tableView.GetCellAtRow(0) != null && board.m_tableView.GetCellAtRow(1) == null);
		Assert.Equal("bea", ((MessageBoardButtonPrefab)board.m_tableView.GetCellAtRow(0)).authorName.text);
	}

	// ---- report ----

	static void ReportPrefabs()
	{
		// The same builder serves both report dialog prefabs.
		Action<GameObject> sheet = root => Inspect(root.AddComponent<ReportDialog>());
		Host.Prefab("Prefabs/ReportDialog", sheet);
		Host.Prefab("Prefabs/ReportDialog2", sheet);
		Host.Prefab("Prefabs/ReportPanel", root => {
			root.AddComponent<ReportPanel>();
			// The label's localizedID "Spam" is what ends up as the report's report_message.
			Label(root, "Spam").GetComponent<LocalizedText>().localizedID = "Spam";
		});
	}

	static void Tap(int button)
	{
		// Picks the newest popup whose popup object is set. Button 0 cancels it, and any other
		// value taps its action button.
		Popup popup = UnityEngine.Object.FindObjectsOfType<Popup>().Last(p => p.popup != null);
		if (button == 0) popup.OnCancelButtonTapped(); else popup.OnActionButtonTapped();
	}

	[Fact]
	public void ReportDialogReportsThePopWithTheChosenReason()
	{
		MultimediaPrefab();
		ReportPrefabs();
		Scene();
		string popId = Pop(Global.VOCAB_ID_POSTER, Act(Global.VOCAB_ID_POP_ACTION_TEXT, "{\"text\":\"Hello\"}"));
		var panel = Open<ConsumeMultimediaPopPanel>(popId);
		panel.PushReportDialog();
		// One frame lets the dialog appear before it is searched for.
		Host.Frame();
		var dialog = UnityEngine.Object.FindObjectOfType<ReportDialog>();
		// For a pop, the dialog shows report and share and hides delete and see-more.
		Assert.Equal(new[] { true, false, true, false }, new[] { dialog.reportButton, dialog.deleteButton, dialog.shareButton, dialog.seeMoreButton }.Select(b => b.activeSelf));
		// Cancelling removes the dialog and leaves the same panel on top.
		dialog.CancelButtonTapped();
		Host.Frame();
		Assert.Null(UnityEngine.Object.FindObjectOfType<ReportDialog>());
		Assert.Same(panel, Top<ConsumeMultimediaPopPanel>());

		panel.PushReportDialog();
		UnityEngine.Object.FindObjectOfType<ReportDialog>().ReportButtonTapped();
		Until(() => Top<ReportPanel>() != null && Shown());
		// Clicking the Spam label asks for confirmation. Tap(1) confirms and the report is sent.
		Top<ReportPanel>().ItemClick(Top<ReportPanel>().GetComponentInChildren<LocalizedText>());
		Assert.Equal(LanguageManager.Instance.Get("ReportDialogMessage"), PopupText());
		Tap(1);
		Until(() => PopupText() == LanguageManager.Instance.Get("ReportSuccess"));
		var report = Server.All("reports").Single();
		Assert.Equal(popId, (string)report["pop"]);
		Assert.Equal("Spam", (string)report["report_message"]);
		Assert.Equal(Global.VOCAB_ID_POSTER, (string)report["pop_type"]);
		Assert.Equal("ada", (string)report["reporting_user_display_name"]);
		// Dismissing the success popup returns to the tab bar.
		Tap(0);
		Until(() => navigation.topGameObject.name == "TabBar(Clone)" && Shown());
	}

	// ---- coupons ----

	static void CouponPrefab()
	{
		Host.Prefab("Prefabs/CouponPanel", root => {
			var coupon = Inspect(root.AddComponent<CouponViewController>());
			// The WebImageBehaviour is given the controller's own image to fill, so the won
			// template's picture appears in coupon.image.
			coupon.image.gameObject.AddComponent<WebImageBehaviour>().image = coupon.image;
		});
	}

	/// <summary>A coupon pop: templates won at a score of at least 100 (gold) or 50 (silver), else the default.</summary>
	string CouponPop(string defaultCoupon)
	{
		// The templates are added only once, because one test calls CouponPop twice.
		if (Server.Get("coupon_templates", "gold") == null)
			foreach (var id in new[] { "gold", "silver" })
				Server.Add("coupon_templates", new JsonObject { ["coupon_template_id"] = id, ["description"] = id == "gold" ? "Gold coupon" : "Silver coupon", ["store_code"] = "STORE-1" });
		string image = (string)Png("gold.png")["file_url"];
		// Type 2 picks a template by score. Gold needs at least 100 and silver at least 50.
		// defaultCoupon is inserted as raw JSON, either "null" or an object.
		string coupon = "{\"type\":2,\"coupon_templates\":[{\"coupon_template_id\":\"gold\",\"title\":\"Gold\",\"image\":\"" + image
			+ "\",\"conditions\":[{\"name\":\"score\",\"condition\":\">=\",\"value\":100}]},{\"coupon_template_id\":\"silver\",\"title\":\"Silver\",\"conditions\":[{\"name\":\"score\",\"condition\":\">=\",\"value\":50}]}],\"default\":" + defaultCoupon + "}";
		// The coupon is parsed and nested, and the whole attribute object is then stored as text.
		return Pop(Global.VOCAB_ID_COUPON, Act(Detail, new JsonObject { ["coupon"] = JsonNode.Parse(coupon) }.ToJsonString()));
	}

	CouponViewController ShowCoupon(string popId, int score)
	{
		// The previous top is remembered, so the wait needs a new coupon screen even when one is
		// already on top.
		GameObject shown = navigation.topGameObject;
		CouponViewController.ShowCouponPop(popId, score);
		Until(() => Top<CouponViewController>() != null && navigation.topGameObject != shown && Shown());
		return Top<CouponViewController>();
	}

	[Fact]
	public void CouponIsIssuedByScoreRedeemedWithTheStoreCodeAndRestored()
	{
		CouponPrefab();
		Scene();
		string popId = CouponPop("null");
		// A score of 120 meets gold's 100, so one gold instance owned by "ada" is issued and saved
		// locally.
		var coupon = ShowCoupon(popId, 120);
		Until(() => coupon.titleText.text == "Gold" && coupon.image.sprite != null);
		var issued = Server.All("coupon_instances").Single();
		Assert.Equal("gold", (string)issued["coupon_template"]);
		Assert.Equal("ada", (string)issued["owner"]);
		Assert.True(Coupon.HasSavedCoupon(popId));

		// Redeem reveals the store-code field. Ending the edit submits the code.
		coupon.RedeemButtonTapped();
		Assert.True(coupon.storeCodeInputField.gameObject.activeSelf);
		coupon.storeCodeInputField.text = "STORE-1";
		coupon.OnStoreCodeInputFieldEndEdit(coupon.storeCodeInputField.text);
		Until(() => PopupText() == LanguageManager.Instance.Get("RedeemSuccess"));
		// The redeemed status is kept both on the server and in the local copy.
		Assert.Equal("redeemed", (string)Server.All("coupon_instances").Single()["status"]);
		Assert.Equal("redeemed", Coupon.NewFromPlayerPrefs(popId).Status);
		Tap(0);

		// With the coupon saved locally, a score of 0 still shows the won Gold coupon.
		coupon = ShowCoupon(popId, 0);
		Until(() => coupon.titleText.text == "Gold");
		// Without the local copy, the coupon is restored from the server. The title comes from the
		// template's description, "Gold coupon", no new instance is created, and the local status
		// is redeemed again.
		Coupon.ClearSavedCoupons();
		coupon = ShowCoupon(popId, 0);
		Until(() => coupon.titleText.text == "Gold coupon");
		Assert.Single(Server.All("coupon_instances"));
		Assert.Equal("redeemed", Coupon.NewFromPlayerPrefs(popId).Status);
	}

	[Fact]
	public void CouponLosersGetTheDefaultOrNothingAndAWrongStoreCodeIsRefused()
	{
		CouponPrefab();
		Scene();
		// A score of 10 is below both thresholds, so the default shows with no redeem button and
		// no instance.
		var coupon = ShowCoupon(CouponPop("{\"title\":\"Thanks for playing\"}"), 10);
		Until(() => coupon.titleText.text == "Thanks for playing");
		Assert.False(coupon.redeemButton.gameObject.activeSelf);
		Assert.Empty(Server.All("coupon_instances"));

		string silverPop = CouponPop("null");
		// A score of 60 meets silver's 50 but not gold's 100.
		coupon = ShowCoupon(silverPop, 60);
		Until(() => Coupon.HasSavedCoupon(silverPop));
		Assert.Equal("silver", (string)Server.All("coupon_instances").Single()["coupon_template"]);
		coupon.RedeemButtonTapped();
		// An empty code is refused within the call with "StoreCodeEmpty".
		coupon.OnStoreCodeInputFieldEndEdit("");
		Assert.Equal(LanguageManager.Instance.Get("StoreCodeEmpty"), PopupText());
		Tap(0);
		coupon.RedeemButtonTapped();
		coupon.storeCodeInputField.text = "WRONG";
		coupon.OnStoreCodeInputFieldEndEdit(coupon.storeCodeInputField.text);
		// A wrong code is refused and the instance stays "issued".
		Until(() => PopupText() != null && PopupText().Contains("Invalid store code"));
		Assert.Equal("issued", (string)Server.All("coupon_instances").Single()["status"]);
		Tap(0);

		// A percentage coupon wins with the percentage as its chance: never at 0, always at 100.
		System.Func<int, string> chancePop = percentage => Pop(Global.VOCAB_ID_COUPON, Act(Detail, new JsonObject { ["coupon"] = JsonNode.Parse(
			"{\"type\":1,\"coupon_templates\":[{\"coupon_template_id\":\"gold\",\"title\":\"Gold\",\"percentage\":" + percentage + "}],\"default\":{\"title\":\"Thanks for playing\"}}") }.ToJsonString()));
		// Type 1 ignores the score.
		coupon = ShowCoupon(chancePop(0), 0);
		Until(() => coupon.titleText.text == "Thanks for playing");
		coupon = ShowCoupon(chancePop(100), 0);
		Until(() => coupon.titleText.text == "Gold");
		// The winning draw issues one more instance, this time for the gold template.
		Assert.Equal("gold", (string)Server.All("coupon_instances").Last()["coupon_template"]);
	}

	// ---- snap and win ----

	static string En(string text)
	{
		// A one-entry English text array. The text is not escaped, so it must not contain quotes.
		return "[{\"language\":\"en\",\"text\":\"" + text + "\"}]";
	}

	[Fact]
	public void SnapAndWinTakesAnAnswerAndTheDetailsThenParticipatesOnce()
	{
		MultimediaPrefab();
		Host.Prefab("Prefabs/SnapAndWinViewController", root => {
			var quiz = Inspect(root.AddComponent<SnapAndWinViewController>());
			Tabs(quiz, true, true);
			quiz.answerCellPrefab = Inspect(Child<AnswerCell>(root, "Answer Cell"));
			quiz.inputFieldCellPrefab = Inspect(Child<InputFieldCell>(root, "Field Cell"));
		});
		Host.Prefab("Prefabs/TCPanel", root => Inspect(root.AddComponent<TCViewController>()));
		Scene();
		// With English chosen, the "en" entries are the ones displayed.
		PlayerPrefs.SetString("language", LanguageManager.ENGLISH_LANGUAGE);
		string popId = Pop(Global.VOCAB_ID_LUCKY_DRAW,
			Act(Global.VOCAB_ID_POP_ACTION_MULTIPLE_CHOICE, "[{\"question\":" + En("Which colour?") + ",\"answers\":[" + En("Red") + "," + En("Blue") + "]}]"),
			Act(Detail, "{\"description\":" + En("Win a kettle") + ",\"terms_and_conditions\":" + En("One entry each")
				+ ",\"required_user_information\":[{\"key\":\"email\",\"placeholder_text\":" + En("E-mail") + "}]}"));
		var panel = Open<ConsumeMultimediaPopPanel>(popId);
		// The detail description fills the pop's text view, and the download button opens the
		// quiz.
		Assert.Equal("Win a kettle", panel.textView.text);
		panel.DownloadButtonTapped();
		Until(() => Top<SnapAndWinViewController>() != null && Shown());
		var quiz = Top<SnapAndWinViewController>();
		Prinovio.TableView answers = quiz.tableViewGameObjectArray[0].GetComponentInChildren<Prinovio.TableView>();
		Prinovio.TableView fields = quiz.tableViewGameObjectArray[1].GetComponentInChildren<Prinovio.TableView>();
		Until(() => answers.GetCellAtRow(1) != null && fields.GetCellAtRow(0) != null);
		// The question is prefixed by the localized "QuestionColon" label and a newline.
		Assert.Equal(LanguageManager.Instance.Get("QuestionColon") + "\nWhich colour?", quiz.questionText.text);
		Assert.Equal("Blue", ((AnswerCell)answers.GetCellAtRow(1)).answerText.text);
		Assert.Equal("E-mail", ((InputFieldCell)fields.GetCellAtRow(0)).localizedText.GetComponent<Text>().text);

		// Submit checks in this order: an answer is selected, the terms are agreed, then the
		// required fields are filled.
		quiz.SubmitButtonTapped();
		Assert.Equal(LanguageManager.Instance.Get("NoAnswerSelectedMessage"), PopupText());
		((AnswerCell)answers.GetCellAtRow(1)).CheckButtonTapped();
		// Each TCAgreeButtonTapped flips agreement. After this first tap submit still reports not
		// agreed, and after the second it moves on to the fields.
		quiz.TCAgreeButtonTapped();
		quiz.SubmitButtonTapped();
		Assert.Equal(LanguageManager.Instance.Get("NotAgreeTcMessage"), PopupText());
		quiz.TCAgreeButtonTapped();
		quiz.SubmitButtonTapped();
		Assert.Equal(LanguageManager.Instance.Get("MissingFieldsMessage"), PopupText());

		quiz.TCButtonTapped();
		Until(() => Top<TCViewController>() != null && Shown());
		Assert.Equal("One entry each", Top<TCViewController>().text.text);
		Top<TCViewController>().BackButtonTapped();
		Until(() => Top<SnapAndWinViewController>() != null && Shown());

		var email = (InputFieldCell)fields.GetCellAtRow(0);
		email.inputField.text = "ada@mail.example";
		// The email is only taken once the edit is finished.
		email.OnInputFieldFinishEdit();
		quiz.SubmitButtonTapped();
		Until(() => PopupText() == LanguageManager.Instance.Get("SuccessfullyParticipatedMessage"));
		var entry = Server.All("histories").Single(h => (string)h["primary_reference_id"] == popId && (string)h["action_type"] == "participate");
		// The answer is stored as its zero-based index, 1 for "Blue", next to the personal
		// information.
		Assert.Equal("{\"personal_information\":{\"email\":\"ada@mail.example\"},\"answers\":[1]}", entry["json_attributes"].ToJsonString());
		// A second submission is refused.
		quiz.SubmitButtonTapped();
		Until(() => PopupText() == LanguageManager.Instance.Get("CanOnlyParticipateOnceMessage"));
	}

	// ---- gallery ----

	static void GalleryPrefabs()
	{
		Host.Prefab("Prefabs/GalleryViewController", root => {
			var gallery = Inspect(root.AddComponent<GalleryViewController>());
			root.AddComponent<CanvasGroup>();
			Inspect(root.AddComponent<GalleryPopDetailViewController>());
			Tabs(gallery, true, true);
			var cell = gallery.galleryCellPrefab = Child<GalleryCell>(root, "Gallery Cell");
			// Each grid row holds three photo sub-cells.
			cell.subCells = Enumerable.Range(0, 3).Select(i => Inspect(Child<GallerySubCell>(cell.gameObject, "Photo " + i))).ToList();
		});
		Host.Prefab("Prefabs/GalleryDetailViewController", root => Inspect(root.AddComponent<GalleryDetailViewController>()));
	}

	[Fact]
	public void GalleryOpensAPhotoThatIsLikedAndTheOwnersOwnIsDeleted()
	{
		GalleryPrefabs();
		ReportPrefabs();
		Scene();
		SignIn("bea");
		SignIn("ada");
		Func<string, JsonObject> photo = owner => Act(Image, file: Png(owner + ".png")).Let(a => a["pop_action"]["owner"] = owner);
		// cy's photo is restricted, so only its slot is locked.
		string popId = Pop(Global.VOCAB_ID_GALLERY, photo("bea"), photo("cy").Let(a => a["pop_action"]["restricted"] = true), photo("ada"));
		// The photo ids are taken in the order Server.All returns the pop_actions.
		string[] photos = Server.All("pop_actions").Select(a => (string)a["pop_action_id"]).ToArray();
		var gallery = Open<GalleryViewController>(popId);
		Prinovio.TableView grid = gallery.tableViewGameObjectArray[0].GetComponentInChildren<Prinovio.TableView>();
		Until(() => grid.GetCellAtRow(0) != null && ((GalleryCell)grid.GetCellAtRow(0)).subCells[2].gameObject.activeSelf);
		// One more frame lets the lock images settle before they are read.
		Host.Frame();
		var row = ((GalleryCell)grid.GetCellAtRow(0)).subCells;
		Assert.Equal(new[] { false, true, false }, row.Select(c => c.lockImage.gameObject.activeSelf));

		// A locked photo asks for permission, and accepting records an access entry for "ada" on
		// photos[1].
		row[1].ButtonTapped();
		Assert.Equal(LanguageManager.Instance.Get(Popup.NEED_PERMISSION_GALLERY_IMAGE_MESSAGE), PopupText());
		Tap(1);
		Until(() => Server.All("access_control_entries").Any(e => (string)e["primary_reference_id"] == photos[1] && (string)e["user"] == "ada"));

		row[2].ButtonTapped();
		Until(() => Top<GalleryDetailViewController>() != null && Shown());
		var detail = Top<GalleryDetailViewController>();
		// Opening a photo records a view and loads its image. The title names its owner, bea.
		Until(() => detail.image.sprite != null && detail.viewsValueText.text == "1");
		Assert.Equal("Photo by bea", detail.navigationBarTitle.text);
		Until(() => detail.likeButton.interactable);
		detail.LikeButtonTapped();
		Until(() => detail.likesValueText.text == "1");
		detail.ShowReportDialog();
		Host.Frame();
		var dialog = UnityEngine.Object.FindObjectOfType<ReportDialog>();
		// On another user's photo, the dialog hides both delete and report.
		Assert.False(dialog.deleteButton.activeSelf);
		Assert.False(dialog.reportButton.activeSelf);
		dialog.CancelButtonTapped();
		detail.BackButtonTapped();
		// Going back rebuilds the grid, which is why the row is read again and its new like is
		// checked in slot 0.
		Until(() => Top<GalleryViewController>() != null && Shown() && grid.GetCellAtRow(0) != null && ((GalleryCell)grid.GetCellAtRow(0)).subCells[0].likeCount.text == "1");
		Host.Frame();
		row = ((GalleryCell)grid.GetCellAtRow(0)).subCells;

		row[1].ButtonTapped();
		Until(() => Top<GalleryDetailViewController>() != null && Shown());
		Top<GalleryDetailViewController>().ShowReportDialog();
		Host.Frame();
		dialog = UnityEngine.Object.FindObjectOfType<ReportDialog>();
		// This photo's dialog shows delete, and deleting removes photos[2] from the server.
		Assert.True(dialog.deleteButton.activeSelf);
		dialog.DeleteButtonTapped();
		Until(() => Top<GalleryViewController>() != null && Shown());
		Assert.Null(Server.Get("pop_actions", photos[2]));
	}
}

static class JsonLet
{
	/// <summary>
	/// Changes the object in place and returns it, so overrides can be chained inside Pop's
	/// argument list.
	/// </summary>
	public static JsonObject Let(this JsonObject o, Action<JsonObject> change) { change(o); return o; }
}

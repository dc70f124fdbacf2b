// Discover jobs: discover tabs, opening a pop from a list, tags, snap and search, auto-snap,
// related pops, the full-size image, likes and views. The screens are built as their prefabs hold
// them: each inspector field of a UI type gets a child of that type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Prinovio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DiscoverTests : JobTest
{
	const string Poster = Global.VOCAB_ID_POSTER;
	readonly Main main;

	public DiscoverTests()
	{
		// Bob owns every pop that AddPop and PicturePop add, so cells showing "Bob" in nameText
		// prove the owner's display name was looked up; Ann is the signed-in user, so histories,
		// access entries and likes are all keyed on "ann".
		Server.Add("users", new JsonObject { ["username"] = "bob", ["password"] = "secret", ["display_name"] = "Bob", ["type"] = 1 });
		SignIn("ann");
		main = MainScene();
		Host.Frames(20); // the tab bar slides in
		// DiscoverCell serves three screens (the discover tabs, SearchResult and PopList's
		// discoverCellPrefab), so Row's cast to DiscoverCell works on all of them.
		Host.Prefab("Prefabs/DiscoverCell", root => Inspect(root.AddComponent<DiscoverCell>()));
		Host.Prefab("Prefabs/LoadMoreCell", root => root.AddComponent<LoadMoreCell>());
		// checkBox is wired by name here on top of what Inspect does, because the tag cell needs
		// that particular child.
		Host.Prefab("Prefabs/TagCell", root => Inspect(root.AddComponent<TagCell>()).checkBox = Child<CheckBox>(root, "checkBox"));
		Host.Prefab("Prefabs/SelectTagPanel", root => {
			var tags = Inspect(root.AddComponent<SearchTagViewController>());
			// The search panel receives the whole panel GameObject from Table, not the TableView
			// inside it.
			tags.tableViewGameObject = Table(root, "Tags");
			tags.cellPrefab = Asset<TagCell>("Prefabs/TagCell");
			tags.loadMoreCellPrefab = Asset<LoadMoreCell>("Prefabs/LoadMoreCell");
		});
		Host.Prefab("Prefabs/SearchResult", root => {
			var result = root.AddComponent<SearchResult>();
			result.tableViewGameObjects = Table(root, "Pops");
			result.resultGameObject = Child<Image>(root, "Result").gameObject;
			result.noResultGameObject = Child<Image>(root, "No Result").gameObject;
			result.cellPrefab = Asset<DiscoverCell>("Prefabs/DiscoverCell");
			result.loadMoreCellPrefab = Asset<LoadMoreCell>("Prefabs/LoadMoreCell");
		});
		Host.Prefab("Prefabs/PopListCell", root => Inspect(root.AddComponent<PopListCell>()));
		Host.Prefab("Prefabs/PopListCapturedImageCell", root => Inspect(root.AddComponent<PopListCapturedImageCell>()));
		Host.Prefab("Prefabs/PopListPanel", root => {
			root.AddComponent<CanvasGroup>();
			var list = root.AddComponent<PopList>();
			// Unlike the other screens, PopList takes the TableView component itself; passing true
			// lets GetComponentInChildren also search inactive children.
			list.tableView = Table(root, "Pops").GetComponentInChildren<TableView>(true);
			list.itemList = new List<Item>();
			var blur = Child<Image>(root, "Blur").gameObject;
			list.blurredImage = Child<RawImage>(blur, "Blurred");
			list.aspectImage = Child<RawImage>(blur, "Aspect");
			// The title is a Text child with a LocalizedText added on, and that LocalizedText is
			// what PopList is given.
			list.navigationTitle = Child<Text>(root, "Title").gameObject.AddComponent<LocalizedText>();
			list.slideAnimationImage = Child<Image>(root, "Slide");
			// This CanvasGroup's alpha is what PopsByImageIdAfterTheSlideAnimation polls, waiting
			// for 1, to tell that the slide has faded in.
			list.slideAnimationImage.gameObject.AddComponent<CanvasGroup>();
			list.crossBackButton = Child<Button>(root, "Cross");
			list.arrowBackButton = Child<Button>(root, "Arrow");
			list.cellPrefab = Asset<PopListCell>("Prefabs/PopListCell");
			list.discoverCellPrefab = Asset<DiscoverCell>("Prefabs/DiscoverCell");
			list.capturedImageCellPrefab = Asset<PopListCapturedImageCell>("Prefabs/PopListCapturedImageCell");
			list.loadMoreCellPrefab = Asset<LoadMoreCell>("Prefabs/LoadMoreCell");
		});
		Host.Prefab("Prefabs/FullSizeImagePanel", root => Inspect(root.AddComponent<FullSizeImageViewController>()));
		Host.Prefab("Prefabs/DiscoverPanelV4", root => {
			var discover = root.AddComponent<DiscoverViewController>();
			root.AddComponent<CanvasGroup>();
			// Tab order is Latest, Viewed, Featured, which matches the indexes 0, 1 and 2 that
			// TabButtonTapped receives in DiscoverTabsPageAndRefresh.
			discover.tableViewGameObjectArray = new[] { Table(root, "Latest"), Table(root, "Viewed"), Table(root, "Featured") };
			// There is one indicator per tab, in the same order as the tables.
			discover.indicators = new[] { "I0", "I1", "I2" }.Select(n => Child<Image>(root, n).gameObject).ToArray();
			discover.cellPrefab = Asset<DiscoverCell>("Prefabs/DiscoverCell");
			discover.loadMoreCellPrefab = Asset<LoadMoreCell>("Prefabs/LoadMoreCell");
		});
	}

	/// <summary>The camera panel's scripts leave DeviceChange's and AutoSnapItem's static events, as they do when disabled.</summary>
	public override void Dispose()
	{
		// GameObject.Find only returns active objects, so a panel that a test never made gives
		// null and the ?. skips it. Deactivating happens before base.Dispose tears the rest down.
		foreach (var name in new[] { "Camera Panel", "AutoSnap(Clone)" }) GameObject.Find(name)?.SetActive(false);
		base.Dispose();
	}

	static T Asset<T>(string path) where T : Component
	{
		// Resources.Load returns an Object, so the cast to GameObject is needed before the
		// component on the prefab's root can be fetched.
		return ((GameObject)Resources.Load(path)).GetComponent<T>();
	}

	/// <summary>A tab: panel (Image, CanvasGroup) holding a TableView whose viewport shows 15 rows of 100.</summary>
	static GameObject Table(GameObject parent, string name)
	{
		// The panel, not the inner TableView, is returned, so callers such as Row reach the table
		// through GetComponentInChildren.
		var panel = Child<Image>(parent, name).gameObject;
		panel.AddComponent<CanvasGroup>();
		Table(panel, "TableView", 1080, 1500);
		return panel;
	}

	/// <summary>
	/// The view count doubles as a readable marker: cells print it in viewCount, which is how the
	/// tests tell pops apart and check their order.
	/// </summary>
	JsonObject AddPop(int views = 0, bool featured = false, int score = 0, bool restricted = false, string tag = "none")
	{
		// Every pop carries exactly one tag; those added without a tag get "none", which no tag
		// search in these tests asks for.
		return Server.Add("pops", new JsonObject { ["owner"] = "bob", ["pop_type"] = Poster, ["view_count"] = views, ["featured"] = featured, ["feature_score"] = score, ["restricted"] = restricted,
			["tags"] = new JsonArray(new JsonObject { ["value"] = tag }) });
	}

	/// <summary>The camera's blank 100 x 100 frame as the search sends it: through the JPG file the list writes, or straight.</summary>
	static byte[] Shot(bool viaJpg)
	{
		var picture = new Texture2D(100, 100);
		// JPEG is lossy, so the decode-and-re-encode can change pixels. The two kinds of PNG are
		// therefore not assumed equal, and each test sends the kind its search path produces.
		if (viaJpg) picture.LoadImage(picture.EncodeToJPG());
		return picture.EncodeToPNG();
	}

	/// <summary>A pop whose picture is the one sent.</summary>
	JsonObject PicturePop(byte[] png, bool unique)
	{
		// The file, the image row and the pop are chained by id. The "unique" flag decides whether
		// a snap opens the pop straight away (SnapAndSearchOpensUniqueMatch) or shows a result
		// list (AutoSnapWhenSteadyThenOpensResultList).
		var file = Server.AddFile("picture.png", png);
		var image = Server.Add("images", new JsonObject { ["file"] = Id(file, "file_id"), ["unique"] = unique, ["unique_threshold"] = 0 });
		return Server.Add("pops", new JsonObject { ["owner"] = "bob", ["pop_type"] = Poster, ["pop_images"] = new JsonArray(new JsonObject { ["image"] = Id(image, "image_id") }) });
	}

	/// <summary>The camera panel's view finder: a 100 x 100 frame in a screen-sized picture.</summary>
	static void ViewFinder()
	{
		// The object is named "Camera Panel" so that Dispose can find and deactivate it.
		var panel = new GameObject("Camera Panel");
		((RectTransform)panel.transform).sizeDelta = new Vector2(1080, 1920);
		panel.AddComponent<CropControl>().viewFinder = Child<Image>(panel, "View Finder").gameObject;
	}

	/// <summary>
	/// Rows that Server.Add returns carry their id under a table-specific key: pop_id is the
	/// default, and file_id and image_id are passed where needed.
	/// </summary>
	static string Id(JsonObject row, string key = "pop_id") => row[key].ToString();

	DiscoverViewController OpenDiscover()
	{
		// Steps are done in order by hand: create, parent under the Canvas, wait one frame, then
		// call ViewWillAppear before ViewDidAppear.
		var discover = DiscoverViewController.Create();
		discover.transform.SetParent(GameObject.Find("Canvas").transform);
		Host.Frame();
		discover.ViewWillAppear();
		discover.ViewDidAppear();
		return discover;
	}

	/// <summary>
	/// Row gives null both when the row is not built yet and when the cell there is not a
	/// DiscoverCell, so tests use null to mean "not loaded yet" or "no such row".
	/// </summary>
	static DiscoverCell Row(GameObject tab, int row) => tab.GetComponentInChildren<TableView>().GetCellAtRow(row) as DiscoverCell;

	[Fact]
	public void DiscoverTabsPageAndRefresh()
	{
		// There are twelve pops, pop i having i views and score i. Only pops 0, 4 and 8 are
		// featured, since i % 4 == 0.
		var pops = Enumerable.Range(0, 12).Select(i => AddPop(views: i, featured: i % 4 == 0, score: i)).ToList();
		// Ann's view histories on pops 3 and 7 are what fill the Viewed tab.
		foreach (int i in new[] { 3, 7 })
			Server.Add("histories", new JsonObject { ["owner"] = "ann", ["user"] = "ann", ["action_type"] = Global.VOCAB_ID_ACTION_TYPE_VIEW, ["resource"] = Global.VOCAB_ID_RESOURCE_POPS, ["primary_reference_id"] = Id(pops[i]) });
		var discover = OpenDiscover();
		var tabs = discover.tableViewGameObjectArray;
		// Latest: ten a page, the load-more row brings the other two.
		Until(() => Row(tabs[0], 11) != null);
		// Pop 11, added last, is in row 0, so Latest is newest first. With no expire_date set, its
		// days-left text reads "30".
		Assert.Equal("11", Row(tabs[0], 0).viewCount.text);
		Assert.Equal("Bob", Row(tabs[0], 0).nameText.text);
		Assert.Equal("30", Row(tabs[0], 0).daysLeftText.text);

		discover.TabButtonTapped(1);
		Until(() => Row(tabs[1], 1) != null);
		// Viewed lists pop 7 before pop 3.
		Assert.Equal(new[] { "7", "3" }, new[] { Row(tabs[1], 0).viewCount.text, Row(tabs[1], 1).viewCount.text });

		discover.TabButtonTapped(2);
		Until(() => Row(tabs[2], 2) != null);
		// Featured holds only pops 8, 4 and 0, highest score first; a null row 3 proves the
		// unfeatured pops stay out.
		Assert.Equal(new[] { "8", "4", "0" }, Enumerable.Range(0, 3).Select(r => Row(tabs[2], r).viewCount.text));
		Assert.Null(Row(tabs[2], 3));

		// Pull to refresh: past the offset and back to the top.
		discover.TabButtonTapped(0);
		// This pop is added after Latest has loaded, so it can reach row 0 only through the
		// refresh.
		AddPop(views: 99);
		var table = tabs[0].GetComponentInChildren<TableView>();
		table.scrollY = -200;
		table.scrollY = 0;
		Until(() => Row(tabs[0], 0).viewCount.text == "99");
	}

	static void Tap(string buttonName)
	{
		// Only active buttons are searched by FindObjectsOfType, and Last picks the final match
		// when several share the name.
		UnityEngine.Object.FindObjectsOfType<Button>().Last(b => b.name == buttonName).onClick.Invoke();
	}

	/// <summary>
	/// This is null when the navigation stack has no top object.
	/// </summary>
	string Top => main.navigationController.topGameObject?.name;

	/// <summary>
	/// The popup text is compared with the localized string for the key, so the check holds in any
	/// language.
	/// </summary>
	static bool PopupSays(string key) => PopupTexts().Any(text => text.Contains(L(key)));

	[Fact]
	public void OpenPopFromListOrAskForAccess()
	{
		var open = AddPop(views: 1);
		var locked = AddPop(restricted: true);
		var tab = OpenDiscover().tableViewGameObjectArray[0];
		Until(() => Row(tab, 1) != null);
		// The restricted pop was added last, so it sits in row 0 and shows the lock image.
		Assert.True(Row(tab, 0).permitImage.gameObject.activeSelf);

		Row(tab, 0).button.onClick.Invoke();
		Tap("Action Button");
		// The Action button on the access popup must create Ann's access entry for the locked pop
		// on the server.
		Until(() => Server.All("access_control_entries").Any(e => e["user"]?.ToString() == "ann" && e["primary_reference_id"]?.ToString() == Id(locked)));

		// When the server cannot be reached, the next tap on the post still opens it.
		Server.Stop();
		Row(tab, 1).button.onClick.Invoke();
		// The re-enabled ScrollRect marks the failed open as finished, which lets the popup be
		// dismissed and the tap retried.
		Until(() => tab.GetComponentInChildren<ScrollRect>().enabled);
		Tap("Cancel Button");
		StartServer();
		Row(tab, 1).button.onClick.Invoke();
		Until(() => Top == "ConsumeMultimediaPopPanel(Clone)");
		// Opening a pop records its id in PlayerPrefs under current_pop_id.
		Assert.Equal(Id(open), PlayerPrefs.GetString("current_pop_id"));
	}

	[Fact]
	public void TagsListAndSearchByTag()
	{
		// Only vocabularies labelled predefined_tag are listed; "red" is a colour, so row 2 stays
		// null.
		foreach (var (label, tag) in new[] { ("predefined_tag", "food"), ("predefined_tag", "sport"), ("colour", "red") })
			Server.Add("vocabularies", new JsonObject { ["term"] = new JsonObject { ["label"] = label }, ["text_value"] = tag });
		AddPop(views: 5, tag: "food");
		AddPop(views: 6, tag: "sport");
		OpenDiscover().SearchButtonTapped();
		Until(() => Top == "SelectTagPanel(Clone)");
		var tags = main.navigationController.topGameObject.GetComponentInChildren<TableView>();
		Until(() => tags.GetCellAtRow(1) != null);
		Assert.Equal(new[] { "food", "sport" }, new[] { 0, 1 }.Select(r => ((TagCell)tags.GetCellAtRow(r)).tagName.text));
		Assert.Null(tags.GetCellAtRow(2));

		((TagCell)tags.GetCellAtRow(0)).button.onClick.Invoke();
		Until(() => Top == "SearchResult(Clone)");
		var result = main.navigationController.topGameObject.GetComponent<SearchResult>();
		Until(() => Row(result.tableViewGameObjects, 0) != null);
		Assert.Equal("5", Row(result.tableViewGameObjects, 0).viewCount.text);
		Assert.Equal("Bob", Row(result.tableViewGameObjects, 0).nameText.text);
		Assert.Null(Row(result.tableViewGameObjects, 1));
	}

	[Fact]
	public void TagResultsLoadTheNextPage()
	{
		for (int i = 0; i < 6; i++) AddPop(views: i, tag: "food");
		// The callback sets tagValue on the pushed SearchResult, which is how it knows what to
		// search for without the tag panel.
		main.navigationController.PushGameObject("Prefabs/SearchResult", true, null, go => go.GetComponent<SearchResult>().tagValue = "food");
		var pops = main.navigationController.topGameObject.GetComponent<SearchResult>().tableViewGameObjects;
		Until(() => Row(pops, 5) != null);
		// Pop 0, the oldest, lands in row 5, so all six food pops came back.
		Assert.Equal("0", Row(pops, 5).viewCount.text);
	}

	[Fact]
	public void AnsweredPermissionPopupUnlocksTheList()
	{
		AddPop(restricted: true);
		var tab = OpenDiscover().tableViewGameObjectArray[0];
		Until(() => Row(tab, 0) != null);
		Row(tab, 0).button.onClick.Invoke();
		Tap("Cancel Button");
		// There is no wait here: Cancel re-enables scrolling on the spot.
		Assert.True(tab.GetComponentInChildren<ScrollRect>().enabled);
	}

	[Fact]
	public void SnapAndSearchOpensUniqueMatch()
	{
		// The view finder must exist before Main's search can take its picture, and the pop's
		// picture went through the JPG round trip, just as the search sends it.
		ViewFinder();
		var pop = PicturePop(Shot(viaJpg: true), unique: true);
		main.SearchButtonTapped();
		Until(() => Top == "ConsumeMultimediaPopPanel(Clone)");
		Assert.Equal(Id(pop), PlayerPrefs.GetString("current_pop_id"));
		// The result PopList stays one step below the opened pop at index 1, so going back lands
		// on the list.
		Assert.NotNull(main.navigationController.GameObjectAtIndex(1).GetComponent<PopList>());

		// An auto-snapped unique match opens once: back from it, the list stays.
		string result = main.navigationController.GameObjectAtIndex(1).GetComponent<PopList>().mJson.ToString();
		main.ShowViewController("Prefabs/PopListPanel", go => {
			go.GetComponent<PopList>().searchResult = result;
			go.GetComponent<PopList>().isAutoSnap = true;
		});
		// Index 3 being filled shows that the new list pushed its own pop panel above itself.
		Until(() => Top == "ConsumeMultimediaPopPanel(Clone)" && main.navigationController.GameObjectAtIndex(3) != null);
		main.navigationController.PopGameObject(false, null);
		Host.Frames(30);
		// After going back and 30 more frames, the list is still on top, so the unique match was
		// not reopened.
		Assert.Equal("PopListPanel(Clone)", Top);
	}

	[Fact]
	public void AutoSnapWhenSteadyThenOpensResultList()
	{
		// DeviceChange and an object tagged MainPanel are set up before the auto-snap controller
		// is instantiated.
		new GameObject("Device Change").AddComponent<DeviceChange>();
		new GameObject("Main Panel") { tag = "MainPanel" }.AddComponent<CanvasGroup>();
		ViewFinder();
		PicturePop(Shot(viaJpg: false), unique: false);
		Host.Prefab("Prefabs/AutoSnapImageItem", root => {
			var item = Inspect(root.AddComponent<AutoSnapItem>());
			item.progressBar = Child<Image>(root, "Progress").gameObject;
			item.badge = Inspect(Child<Image>(root, "Badge").gameObject.AddComponent<Badge>());
		});
		Host.Prefab("Test/AutoSnap", root => {
			var snap = root.AddComponent<AutoSnapController>();
			snap.progressBar = Child<Image>(root, "Progress").gameObject.AddComponent<ProgressBar>();
			snap.horizontalLayoutGroup = (RectTransform)Child<Image>(root, "Row").transform;
			snap.verticalLayoutGroup = (RectTransform)Child<Image>(root, "Column").transform;
		});
		UnityEngine.Object.Instantiate(Resources.Load("Test/AutoSnap"));
		// Auto-snap runs only when this preference is 1.
		PlayerPrefs.SetInt("enable_auto_snap", 1);

		// While the device reads as moving, no AutoSnapItem appears even after 150 frames. Once
		// acceleration drops to zero, a snap is taken and an item fills in its json.
		Host.Acceleration(new Vector3(2, 0, 0));
		Host.Frames(150);
		Assert.Null(UnityEngine.Object.FindObjectOfType<AutoSnapItem>());
		Host.Acceleration(Vector3.zero);
		Until(() => UnityEngine.Object.FindObjectOfType<AutoSnapItem>()?.json != null);
		var found = UnityEngine.Object.FindObjectOfType<AutoSnapItem>();
		// The badge shows 1, the single non-unique pop whose picture matches.
		Assert.Equal("1", found.badge.badge.text);

		found.ImageItemClick();
		Until(() => Top == "PopListPanel(Clone)");
		var list = main.navigationController.topGameObject.GetComponent<PopList>();
		Until(() => list.tableView.GetCellAtRow(0) is PopListCell);
		Assert.Equal("Bob", ((PopListCell)list.tableView.GetCellAtRow(0)).nameText.text);
		// Below the matching pop's row comes the captured-picture cell.
		Assert.IsType<PopListCapturedImageCell>(list.tableView.GetCellAtRow(1));
	}

	[Fact]
	public void PopsByImageIdAfterTheSlideAnimation()
	{
		var pop = PicturePop(Shot(viaJpg: false), unique: false);
		AddPop(views: 3);
		// The slide's file URL becomes the animation source the list fades in.
		string slide = Server.AddFile("slide.png", Shot(viaJpg: false))["file_url"].ToString();
		// As TabBarViewController.PushPopListSearchWithImageId opens it for a scanned picture.
		main.navigationController.PushGameObject("Prefabs/PopListPanel", true, null, go => {
			var pushed = go.GetComponent<PopList>();
			pushed._mode = PopList.POP_LIST_MODE.SEARCH_WITH_IMAGE_ID;
			// PicturePop made the only image row, and its id is parsed as a double because that is
			// the field's type.
			pushed.imageIdToSearchPopWith = double.Parse(Server.All("images").Single()["image_id"].ToString());
			pushed.shouldShowSlideAnimation = true;
			pushed.animationUri = slide;
		});
		var list = main.navigationController.topGameObject.GetComponent<PopList>();
		Until(() => list.slideAnimationImage.GetComponent<CanvasGroup>().alpha == 1f);
		// While the slide plays, no rows are shown; afterwards exactly one DiscoverCell appears,
		// the pop using that image, and the views-3 pop stays out.
		Assert.Null(list.tableView.GetCellAtRow(0));
		Until(() => list.tableView.GetCellAtRow(0) is DiscoverCell);
		Assert.Null(list.tableView.GetCellAtRow(1));

		((DiscoverCell)list.tableView.GetCellAtRow(0)).button.onClick.Invoke();
		Until(() => Top == "ConsumeMultimediaPopPanel(Clone)");
		Assert.Equal(Id(pop), PlayerPrefs.GetString("current_pop_id"));
	}

	[Fact]
	public void FullSizeImageFromTheThumbnail()
	{
		PicturePop(Shot(viaJpg: false), unique: false);
		var tab = OpenDiscover().tableViewGameObjectArray[0];
		Until(() => Row(tab, 0) != null);
		Row(tab, 0).OnThumbnailTapped();
		Until(() => Top == "FullSizeImagePanel(Clone)");
		var image = main.navigationController.topGameObject.GetComponent<FullSizeImageViewController>().image;
		Until(() => image.sprite != null);
		// Width 100 shows that the full picture from Shot was loaded into the sprite.
		Assert.Equal(100, image.sprite.texture.width);
	}

	[Fact]
	public void ViewsCountedAndLikeToggled()
	{
		var pop = AddPop(views: 4);
		PlayerPrefs.SetString("current_pop_id", Id(pop));
		Host.Prefab("Test/PopDetail", root => Inspect(root.AddComponent<PopDetailViewController>()));
		main.navigationController.PushGameObject("Test/PopDetail");
		var detail = main.navigationController.topGameObject.GetComponent<PopDetailViewController>();
		// Opening the detail counts one view, taking 4 to 5, and records exactly one view history
		// for Ann.
		Until(() => detail.viewsValueText.text == "5" && detail.likeButton.interactable);
		Assert.Equal("0", detail.likesValueText.text);
		Assert.Single(Server.All("histories"), h => h["user"].ToString() == "ann" && h["action_type"].ToString() == Global.VOCAB_ID_ACTION_TYPE_VIEW);

		detail.LikeButtonTapped();
		Until(() => detail.likesValueText.text == "1" && detail.likeButton.interactable);
		// Once liked, the button shows the sprite named btn-liked-author.
		Assert.Equal("btn-liked-author", detail.likeButton.GetComponent<Image>().sprite.name);

		// The info bar over a shared picture reads the same counts and takes the like back.
		var bar = Inspect(new GameObject("Info Bar").AddComponent<PopInfoBar>());
		// The bar learns which pop to read only through these two fields, set after it is created.
		bar.primaryReferenceId = Id(pop);
		bar.resourceName = "pops";
		Until(() => bar.likesValueText.text == "1 " + LanguageManager.Instance.Get("Likes") && bar.likeButton.interactable);
		// Ann already likes the pop, so this tap takes the like back, down to 0 on the server as
		// well.
		bar.LikeButtonTapped();
		Until(() => bar.likesValueText.text == "0 " + LanguageManager.Instance.Get("Likes"));
		Assert.Equal("5 " + LanguageManager.Instance.Get("Views"), bar.viewsValueText.text);
		Assert.Equal(0, Server.Get("pops", Id(pop))["like_count"].GetValue<long>());
	}

	[Fact]
	public void ListsLeaveOutExpiredPopsAndLockRestrictedOnes()
	{
		// This pop expired a minute ago, so the list leaves it out and only two rows appear.
		Server.Add("pops", new JsonObject { ["owner"] = "bob", ["pop_type"] = Poster, ["expire_date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60 });
		var shared = AddPop(restricted: true);
		// An entry with state 1 grants Ann access, so the shared pop shows no lock. The second
		// restricted pop, added last, sits in row 0 with the lock.
		Server.Add("access_control_entries", new JsonObject { ["resource"] = Global.VOCAB_ID_RESOURCE_POPS, ["primary_reference_id"] = Id(shared), ["user"] = "ann", ["state"] = 1 });
		AddPop(restricted: true);
		var tab = OpenDiscover().tableViewGameObjectArray[0];
		Until(() => Row(tab, 1) != null);
		Assert.Null(Row(tab, 2));
		Assert.True(Row(tab, 0).permitImage.gameObject.activeSelf);
		Assert.False(Row(tab, 1).permitImage.gameObject.activeSelf);

		// Asking twice for the same pop: the second answer says it was asked already.
		Row(tab, 0).button.onClick.Invoke();
		Tap("Action Button");
		Until(() => PopupSays("AccessSuccessfullyRequested"));
		Row(tab, 0).button.onClick.Invoke();
		Tap("Action Button");
		Until(() => PopupSays("AlreadyRequestedAccess"));
	}

	[Fact]
	public void SearchesWithoutResults()
	{
		// A tag typed in that no pop carries: the empty state.
		main.navigationController.PushGameObject("Prefabs/SelectTagPanel");
		var field = main.navigationController.topGameObject.GetComponent<SearchTagViewController>().searchField;
		field.text = "nothing";
		// Invoking onEndEdit stands in for finishing the typed entry, which starts the tag search.
		field.onEndEdit.Invoke(field.text);
		Until(() => Top == "SearchResult(Clone)");
		var result = main.navigationController.topGameObject.GetComponent<SearchResult>();
		// A search with no results shows the empty state and hides the result table.
		Until(() => result.noResultGameObject.activeSelf && !result.resultGameObject.activeSelf);

		// A snapped picture on no pop: only the captured picture's row, to make a pop of it.
		ViewFinder();
		// No pop has a picture in this test, so the snap finds nothing.
		main.SearchButtonTapped();
		Until(() => Top == "PopListPanel(Clone)");
		var list = main.navigationController.topGameObject.GetComponent<PopList>();
		Until(() => list.tableView.GetCellAtRow(0) is PopListCapturedImageCell);
		// Only the captured picture's row is shown.
		Assert.Null(list.tableView.GetCellAtRow(1));

		// An image id with no pops: told so, and the list closes.
		main.navigationController.PushGameObject("Prefabs/PopListPanel", true, null, go => {
			go.GetComponent<PopList>()._mode = PopList.POP_LIST_MODE.SEARCH_WITH_IMAGE_ID;
			// No images exist in this test, so this id matches no pop.
			go.GetComponent<PopList>().imageIdToSearchPopWith = 42;
		});
		Until(() => PopupSays("NoResultFound"));
		// After the "no result" popup, the pushed list closes and the earlier list is back on top.
		Until(() => Top == "PopListPanel(Clone)" && main.navigationController.topGameObject == list.gameObject);
	}
}

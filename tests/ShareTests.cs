// Share jobs: the share options screen in its modes, who has access, Facebook
// sharing through the SDK stand-in (Graph posts land in the backend stand-in's "graph_posts"), and
// the selfie share page.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using LitJson;
using Prinovio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using JSON = SimpleJSON.JSON;
using Mode = ShareViewController.SHARE_VIEW_CONTROLLER_MODE;

/// <summary>
/// Drives the share screens end to end against the backend that Server holds, checking both what
/// each screen shows and what lands in the backend's collections. Each test seeds users, friends
/// and pops with Server.Add and then calls Start, which signs ann in, loads the main scene, adds
/// the two Facebook managers and registers the share prefabs. Push opens a screen through the
/// NavigationController and Top waits for it, while Rows, Tick and Ticked read and tap the screen's
/// TableView. Facebook posts are checked as records in the graph_posts collection, and Dispose
/// fails the test if the Host recorded any exception during it.
/// </summary>
public class ShareTests : JobTest
{
	const string GalleryPopType = "f37a38eb-e6bf-4cf1-a70b-7e70a83a2fa0";
	/// <summary>
	/// Set by Start. Push, Top and every check on nav.topGameObject go through it, so Start must
	/// run before any of them.
	/// </summary>
	NavigationController nav;

	/// <summary>
	/// The exception texts are copied out before base.Dispose runs, so the check does not depend on
	/// the host after teardown. An exception thrown by any screen during the test fails it, with
	/// all messages joined one per line.
	/// </summary>
	public override void Dispose()
	{
		var errors = Host.Exceptions.Select(e => e.ToString()).ToList();
		base.Dispose();
		Assert.True(errors.Count == 0, string.Join("\n", errors));
	}

	/// <summary>Main with ann signed in (the tab bar is the root screen) and the screens' prefabs.</summary>
	void Start()
	{
		// Logging out first means each test starts with no current access token. A token seen
		// later, such as the publish_actions permission checked after SharePopToFB, was therefore
		// obtained within that test.
		Facebook.Unity.FB.LogOut();
		SignIn("ann", displayName: "Ann");
		MainScene();
		// FacebookManager.Instance, which the Facebook tests call directly, comes from this
		// object, so it has to exist before those tests share anything.
		new GameObject("Facebook Manager").AddComponent<FacebookManager>();
		new GameObject("Facebook Account Upgrade Manager").AddComponent<FacebookAccountUpgradeManager>();
		// The prefab builders are registered before any push, because a screen's prefab is built
		// when it is first loaded.
		Prefabs();
		// The two frames let the new components start up. The wait then ensures the navigation
		// controller has a top screen for Push and Top to compare against.
		Host.Frames(2);
		nav = Object.FindObjectOfType<NavigationController>();
		Until(() => nav.topGameObject != null);
	}

	void User(string name)
	{
		// The display name is the username in capitals, so a row for bob reads "BOB". The
		// assertions compare against these upper-case names.
		Server.Add("users", new JsonObject { ["username"] = name, ["display_name"] = name.ToUpper(), ["type"] = 0 });
	}

	void Friend(string name)
	{
		User(name);
		// The friendship is stored in both directions, so bob counts as ann's friend and ann as
		// bob's.
		Server.Add("friends", new JsonObject { ["user"] = "ann", ["friend"] = name });
		Server.Add("friends", new JsonObject { ["user"] = name, ["friend"] = "ann" });
	}

	static ShareCellPrefab Cell(GameObject parent)
	{
		// Each child is named after the cell field it fills, so the controller writes names,
		// badges and ticks into real components.
		var cell = Child<ShareCellPrefab>(parent, "Cell");
		cell.personalBusinessImage = Child<Image>(cell.gameObject, "Badge");
		cell.friendRawImage = Child<RawImage>(cell.gameObject, "Picture");
		cell.friendName = Child<Text>(cell.gameObject, "Name");
		cell.letter = Child<Text>(cell.gameObject, "Letter");
		cell.tickButton = Child<Button>(cell.gameObject, "Tick");
		// The tick state is read from the sprite of the Image on the tick button itself, which is
		// what Ticked compares.
		cell.tickButtonImage = cell.tickButton.gameObject.AddComponent<Image>();
		// The template is deactivated so that it never shows as a row of its own.
		cell.gameObject.SetActive(false);
		return cell;
	}

	static TableView Table(GameObject parent)
	{
		// The table sits under its own "List" object. The Facebook-only test checks that parent's
		// active state to see whether the friend list is hidden.
		return Table(Child<RectTransform>(parent, "List").gameObject, "Table", 1000, 2000);
	}

	static Button LabelledButton(GameObject parent, string name)
	{
		var button = Child<Button>(parent, name);
		// The Text child gives the button a label for the controller to write into.
		Child<Text>(button.gameObject, "Text");
		return button;
	}

	static void Prefabs()
	{
		// Each builder adds the controller to the prefab root and fills its serialized fields with
		// plain named children. The real prefabs hold these through the inspector.
		Host.Prefab("Prefabs/SharePanel", root => {
			var vc = root.AddComponent<ShareViewController>();
			vc.m_tableView = Table(root);
			vc.m_cellPrefab = Cell(root);
			vc.shareButton = LabelledButton(root, "Share Button");
			// The Facebook question panel is a bare GameObject parented to the root, holding the
			// four yes/no texts the controller toggles.
			vc.shareOnFacebookPanel = new GameObject("Share On Facebook");
			vc.shareOnFacebookPanel.transform.SetParent(root.transform);
			vc.shareOnFacebookYesButtonText = Child<Text>(vc.shareOnFacebookPanel, "Yes");
			vc.shareOnFacebookNoButtonText = Child<Text>(vc.shareOnFacebookPanel, "No");
			vc.shareOnFacebookYesButtonUnderlineText = Child<Text>(vc.shareOnFacebookPanel, "Yes Underline");
			vc.shareOnFacebookNoButtonUnderlineText = Child<Text>(vc.shareOnFacebookPanel, "No Underline");
		});
		Host.Prefab("Prefabs/ShareSettingPanel", root => {
			var vc = root.AddComponent<ShareSettingViewController>();
			vc.m_tableView = Table(root);
			vc.m_cellPrefab = Cell(root);
			vc.cancelButton = LabelledButton(root, "Cancel");
			vc.selectAllButton = LabelledButton(root, "Select All");
			vc.removeButton = LabelledButton(root, "Remove");
			vc.addbutton = LabelledButton(root, "Add");
			vc.rejectButton = LabelledButton(root, "Reject");
			vc.approveButton = LabelledButton(root, "Approve");
			vc.whoHasAccessImage = Child<Image>(root, "Who Has Access Tab");
			vc.requestAccessImage = Child<Image>(root, "Request Access Tab");
			vc.whoHasAccessText = Child<Text>(vc.whoHasAccessImage.gameObject, "Text");
			vc.requestAccessText = Child<Text>(vc.requestAccessImage.gameObject, "Text");
		});
		Host.Prefab("Prefabs/ShareViewControllerV2", root => {
			var vc = root.AddComponent<ShareViewControllerV2>();
			// The info bar is built outside the root and handed over as a prefab. The selfie test
			// later finds a PopInfoBar among the screen's children, with the author text filled
			// in.
			var bar = new GameObject("Pop Info Bar");
			var info = bar.AddComponent<PopInfoBar>();
			info.authorText = Child<Text>(bar, "Author");
			info.likesValueText = Child<Text>(bar, "Likes");
			info.viewsValueText = Child<Text>(bar, "Views");
			vc.toolBarPrefab = bar;
			vc.bottomBarRectTransform = Child<RectTransform>(root, "Bottom Bar");
		});
		Host.Prefab("Prefabs/SaveImageSuccessPopup", root => {
			var popup = root.AddComponent<SaveImageSuccessPopup>();
			popup.titleText = Child<Text>(root, "Title");
			popup.messageText = Child<Text>(root, "Message");
			popup.facebookButton = Child<Button>(root, "Facebook Button").gameObject;
			popup.galleryButton = Child<Button>(root, "Gallery Button").gameObject;
		});
	}

	/// <summary>Pushes a screen as the app does and waits until it has appeared and loaded.</summary>
	T Push<T>(string path, System.Action<T> setUp) where T : ViewController
	{
		// The callback hands setUp the pushed screen's controller, which is where each test sets
		// the mode and parameters the screen works with. The screen is then awaited through Top.
		nav.PushGameObject(path, true, null, go => setUp(go.GetComponent<T>()));
		return Top<T>();
	}

	T Top<T>() where T : ViewController
	{
		T vc = null;
		// The assignment inside the lambda keeps the controller that was found. Once Until
		// returns, the result is an active and enabled T on top.
		Until(() => (vc = nav.topGameObject.GetComponent<T>()) != null && vc.isActiveAndEnabled);
		return vc;
	}

	static List<ShareCellPrefab> Rows(TableView table)
	{
		var rows = new List<ShareCellPrefab>();
		// Rows are read from 0 upward until GetCellAtRow returns null, and rows.Count doubles as
		// the next index. A table with no cells gives an empty list, and the cast throws if any
		// row is not a share cell.
		for (var cell = table.GetCellAtRow(0); cell != null; cell = table.GetCellAtRow(rows.Count))
			rows.Add((ShareCellPrefab)cell);
		return rows;
	}

	static void Tick(TableView table, string name)
	{
		// Single throws when zero or several rows carry the name, so names must be unique within
		// one table. Invoking onClick acts like a tap.
		Rows(table).Single(c => c.friendName.text == name).tickButton.onClick.Invoke();
	}

	static bool Ticked(TableView table, string name, Sprite tick)
	{
		// A row counts as ticked only when its tick image holds that very sprite instance.
		return Rows(table).Single(c => c.friendName.text == name).tickButtonImage.sprite == tick;
	}


	string Pop(string owner, string type = null, params string[] permitted)
	{
		// The listed usernames become permitted.users, and with no names the array is empty. A
		// null type is stored as a null pop_type.
		var pop = new JsonObject { ["owner"] = owner, ["pop_type"] = type, ["permitted"] = new JsonObject { ["users"] = new JsonArray(permitted.Select(p => (JsonNode)p).ToArray()) } };
		return (string)Server.Add("pops", pop)["pop_id"];
	}

	List<JsonObject> Entries(string popId)
	{
		return Server.All("access_control_entries").Where(e => (string)e["primary_reference_id"] == popId).ToList();
	}

	int State(string popId, string user)
	{
		// Single requires exactly one access entry for this user on the pop. State returns that
		// entry's state number.
		return (int)Entries(popId).Single(e => (string)e["user"] == user)["state"];
	}

	JsonObject GraphPost(string pathEnd)
	{
		// Posts are matched by the end of their Graph path, so callers pass a suffix that is
		// unique among the posts. Before the post arrives the result is null, which is what the
		// Until loops poll for; two matching posts throw.
		return Server.All("graph_posts").SingleOrDefault(p => ((string)p["path"]).EndsWith(pathEnd));
	}

	static SelfieData Selfie(Mode mode, FacebookManager.PostFormat format)
	{
		// The 4x3 texture is what later shows up as og:image:width 4 in the gallery story.
		return new SelfieData { ShareMode = mode, SelfieTexture = new Texture2D(4, 3), FacebookPostFormat = format, EnglishCaption = "My selfie" };
	}

	[Fact]
	public void CreateModeHandsTheChosenFriendsBack()
	{
		Friend("bob");
		Friend("cat");
		Start();
		JsonData permitted = null;
		bool? isPublic = null;
		var vc = Push<ShareViewController>("Prefabs/SharePanel", v => {
			v.shareViewControllerMode = Mode.CREATE;
			v.onFinishSelectShareOptionsDelegate = (c, p, pub, fb) => { permitted = p; isPublic = pub; };
		});
		// Four rows are expected: the Public and All rows come first, then one row per friend.
		Until(() => Rows(vc.m_tableView).Count == 4);
		Assert.Equal(new[] { L("Public"), L("All"), "BOB", "CAT" }, Rows(vc.m_tableView).Select(c => c.friendName.text));

		Tick(vc.m_tableView, "BOB");
		vc.ShareButtonTapped();

		Assert.False(isPublic);
		// ann is in the list as well as the ticked bob, so the owner is always part of what create
		// mode hands back.
		Assert.Equal("[\"ann\",\"bob\"]", permitted["users"].ToJson());
		// Tapping share also closes the screen.
		Until(() => nav.topGameObject != vc.gameObject);
	}

	[Fact]
	public void CreateModeKeepsPublicAllAndFriendsConsistent()
	{
		Friend("bob");
		Friend("cat");
		Start();
		var vc = Push<ShareViewController>("Prefabs/SharePanel", v => {
			v.shareViewControllerMode = Mode.CREATE;
			// With isSetupFromParam set, the screen takes its starting ticks from isPublicParam
			// and permittedParam. Because every friend is permitted, All starts ticked.
			v.isSetupFromParam = true;
			v.isPublicParam = false;
			v.permittedParam = JsonMapper.ToObject("{\"users\":[\"ann\",\"bob\",\"cat\"]}");
			// The tick sprite is created here so Ticked has a known instance to compare against.
			v.tickSprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
		});
		var table = vc.m_tableView;
		var tick = vc.tickSprite;
		Until(() => Rows(table).Count == 4);
		// the caller's friends come preselected, so "All" is too
		Assert.True(Ticked(table, L("All"), tick) && Ticked(table, "CAT", tick) && !Ticked(table, L("Public"), tick));

		// Unticking one friend clears All. Ticking Public clears every friend. Ticking All ticks
		// every friend again and clears Public.
		Tick(table, "CAT");
		Assert.False(Ticked(table, L("All"), tick));
		Tick(table, L("Public"));
		Assert.False(Ticked(table, "BOB", tick));
		Tick(table, L("All"));
		Assert.True(Ticked(table, "BOB", tick) && Ticked(table, "CAT", tick) && !Ticked(table, L("Public"), tick));
	}

	[Fact]
	public void GrantAccessModeGivesTheTickedFriendAccess()
	{
		Friend("bob");
		Friend("cat");
		Start();
		// The pop is permitted to ann and bob. The access settings list shows one row, bob, and
		// the owner ann is not listed.
		string popId = Pop("ann", null, "ann", "bob");
		var setting = Push<ShareSettingViewController>("Prefabs/ShareSettingPanel", v => v.PopOverview = JSON.Parse("{\"pop_id\":\"" + popId + "\"}"));
		Until(() => Rows(setting.m_tableView).Count == 1);

		// Add opens the share screen over the settings screen, which Top picks up as the new top
		// screen.
		setting.AddButtonTapped();
		var vc = Top<ShareViewController>();
		Until(() => Rows(vc.m_tableView).Count == 3);
		// bob already has access, so only cat is offered
		Assert.Equal(new[] { L("Public"), L("All"), "CAT" }, Rows(vc.m_tableView).Select(c => c.friendName.text));
		Tick(vc.m_tableView, "CAT");
		vc.ShareButtonTapped();

		// After the grant, the screen returns to the settings list, which now shows bob and cat.
		Until(() => nav.topGameObject == setting.gameObject && Rows(setting.m_tableView).Count == 2);
		Assert.Equal(L("AccessControlAddSuccess"), PopupText());
		// The test expects state 3 for the entry the grant creates, and the pop to be marked
		// restricted.
		Assert.Equal(3, State(popId, "cat"));
		Assert.True((bool)Server.Get("pops", popId)["restricted"]);
	}

	[Fact]
	public void GalleryPopActionModeAddsTheSelfieToTheGalleryAndPostsTheStory()
	{
		Start();
		// The pop gets GalleryPopType as its pop_type, and the selfie names it through
		// GalleryPopId.
		string galleryPopId = Pop("ann", GalleryPopType);
		var selfie = Selfie(Mode.CREATE_GALLERY_POP_ACTION, FacebookManager.PostFormat.CustomOpenGraphStory);
		selfie.GalleryPopId = galleryPopId;
		var vc = Push<ShareViewController>("Prefabs/SharePanel", v => v.Selfie = selfie);
		// Only one row is awaited here, not the four of create mode with two friends, because this
		// test adds no friends.
		Until(() => Rows(vc.m_tableView).Count == 1);
		// The Yes answer must come before Share, so the share also goes to Facebook.
		vc.ShareOnFacebookYesButtonTapped();
		vc.ShareButtonTapped();

		// The post whose path ends in ":share" is awaited first, because the records below are
		// checked only after it exists.
		Until(() => GraphPost(":share") != null);
		// One pop action is created and linked to the gallery pop through a single pop_pop_actions
		// record, and it is not restricted.
		var action = Server.All("pop_actions").Single();
		var galleryLink = Server.All("pop_pop_actions").Single();
		Assert.Equal(galleryPopId, (string)galleryLink["pop"]);
		Assert.Equal((string)action["pop_action_id"], (string)galleryLink["pop_action"]);
		Assert.False((bool)action["restricted"]);
		var file = Server.All("files").Single();
		// The story object is stored as a JSON string. Its image is the uploaded file's URL and
		// its width, 4, comes from the 4x3 selfie texture.
		var story = JsonNode.Parse((string)GraphPost("talmeren_production:gallery_photo")["object"]);
		Assert.Equal("Ann's Gallery Image by TalmeRen", (string)story["title"]);
		Assert.Equal((string)file["file_url"], (string)story["image"]);
		Assert.Equal(4, (int)story["og:image:width"]);
		// The app link points at the new pop action, so the link opens that action.
		Assert.Contains("talmeren://pages/view_pop_actions/" + action["pop_action_id"], (string)GraphPost("app_link_hosts")["android"]);
		Until(() => PopupText() == L("FacebookShareSucceeded"));
		// Once Facebook reports success, a save popup titled "Saved" appears and the share screen
		// is no longer on top.
		Until(() => Object.FindObjectOfType<SaveImageSuccessPopup>() != null);
		Assert.Equal(L("Saved"), Object.FindObjectOfType<SaveImageSuccessPopup>().titleText.text);
		Assert.Null(nav.topGameObject.GetComponent<ShareViewController>());
	}

	[Fact]
	public void FacebookOnlyModePostsTheImageAsASinglePhoto()
	{
		Start();
		var vc = Push<ShareViewController>("Prefabs/SharePanel", v => v.Selfie = Selfie(Mode.SHARE_TO_FACEBOOK_ONLY, FacebookManager.PostFormat.SinglePhotoStory));
		// In this mode the friend list's parent is hidden. The wait proves the screen offers
		// Facebook only.
		Until(() => !vc.m_tableView.transform.parent.gameObject.activeSelf);
		vc.ShareOnFacebookYesButtonTapped();
		vc.ShareButtonTapped();

		// The photo post carries the URL of the single uploaded file and the selfie's caption.
		// Exactly one image record is made.
		Until(() => GraphPost("me/photos") != null);
		var photo = GraphPost("me/photos");
		Assert.Equal((string)Server.All("files").Single()["file_url"], (string)photo["url"]);
		Assert.Equal("My selfie", (string)photo["caption"]);
		Assert.Single(Server.All("images"));
		Until(() => PopupText() == L("FacebookShareSucceeded"));
	}

	[Fact]
	public void WhoHasAccessListsRevokesApprovesAndRejects()
	{
		User("bob");
		User("dan");
		User("eve");
		Start();
		// bob is permitted, and dan and eve each get an entry with state 0. The request tab lists
		// both of them.
		string popId = Pop("ann", null, "ann", "bob");
		foreach (var asker in new[] { "dan", "eve" })
			Server.Add("access_control_entries", new JsonObject { ["resource"] = "e324020a-232b-4b5a-b70e-5c96d71addef", ["primary_reference_id"] = popId, ["user"] = asker, ["state"] = 0 });
		var vc = Push<ShareSettingViewController>("Prefabs/ShareSettingPanel", v => v.PopOverview = JSON.Parse("{\"pop_id\":\"" + popId + "\"}"));
		var table = vc.m_tableView;
		// The who-has-access tab shows only bob, not the owner ann.
		Until(() => Rows(table).Count == 1);
		Assert.Equal("BOB", Rows(table)[0].friendName.text);

		Tick(table, "BOB");
		vc.RemoveButtonTapped();
		Until(() => Rows(table).Count == 0);
		// Removing access leaves bob's entry in place with state 4 rather than deleting it.
		Assert.Equal(4, State(popId, "bob"));

		vc.RequestAccessSegmentControlButtonTapped();
		// Both requests are listed. Approving dan sets state 1 and rejecting eve sets state 2, and
		// each answered request leaves the list.
		Until(() => Rows(table).Count == 2);
		Tick(table, "DAN");
		vc.ApproveButtonTapped();
		Until(() => Rows(table).Count == 1);
		Tick(table, "EVE");
		vc.RejectButtonTapped();
		Until(() => Rows(table).Count == 0);
		Assert.Equal(1, State(popId, "dan"));
		Assert.Equal(2, State(popId, "eve"));

		vc.WhoHasAccessSegmentControlButtonTapped();
		// The approved dan now appears on the who-has-access tab.
		Until(() => Rows(table).Count == 1);
		Assert.Equal("DAN", Rows(table)[0].friendName.text);
	}

	[Fact]
	public void AccessChangesNeedATickedUserAndAGrantTheServerTakes()
	{
		User("dan");
		Friend("cat");
		Start();
		string popId = Pop("ann", null, "ann");
		Server.Add("access_control_entries", new JsonObject { ["resource"] = "e324020a-232b-4b5a-b70e-5c96d71addef", ["primary_reference_id"] = popId, ["user"] = "dan", ["state"] = 0 });
		var setting = Push<ShareSettingViewController>("Prefabs/ShareSettingPanel", v => v.PopOverview = JSON.Parse("{\"pop_id\":\"" + popId + "\"}"));
		setting.RequestAccessSegmentControlButtonTapped();
		Until(() => Rows(setting.m_tableView).Count == 1);
		// Nothing is ticked, so Approve only shows the NoUserSelected popup and dan's entry keeps
		// state 0.
		setting.ApproveButtonTapped();
		Assert.Equal(L("NoUserSelected"), PopupText());
		Assert.Equal(0, State(popId, "dan"));

		// the server cannot be reached when the grant is sent: nobody gets access, the button works again
		var vc = Push<ShareViewController>("Prefabs/SharePanel", v => {
			v.shareViewControllerMode = Mode.GRANT_ACCESS;
			v.popOverview = JSON.Parse("{\"pop_id\":\"" + popId + "\"}");
		});
		// The rows are Public, All and cat; dan is a user but not ann's friend, so dan is not
		// offered.
		Until(() => Rows(vc.m_tableView).Count == 3);
		Tick(vc.m_tableView, "CAT");
		// The backend is stopped after the list has loaded, so only the grant request fails.
		Server.Stop();
		vc.ShareButtonTapped();
		// The share button is disabled while the request runs and enabled again once it fails. The
		// popup shown is not the no-user message.
		Assert.False(vc.shareButton.interactable);
		Until(() => vc.shareButton.interactable);
		Assert.NotEqual(L("NoUserSelected"), PopupText());
		// The failed grant creates no entry for cat and leaves the share screen on top.
		Assert.DoesNotContain(Entries(popId), e => (string)e["user"] == "cat");
		Assert.Same(vc.gameObject, nav.topGameObject);
	}

	/// <summary>A pop of ann's with an 8x6 picture, as CreatePopManager reads it back before posting the story.</summary>
	SimpleJSON.JSONNode PictureAndPop(out string popId)
	{
		// A file, an image pointing at it and a pop listing that image are chained through the ids
		// Server.Add returns.
		string fileId = (string)Server.AddFile("pop.png", new Texture2D(8, 6).EncodeToPNG())["file_id"];
		string imageId = Server.Add("images", new JsonObject { ["file"] = fileId })["image_id"].ToString();
		popId = (string)Server.Add("pops", new JsonObject { ["owner"] = "ann", ["pop_images"] = new JsonArray(new JsonObject { ["image"] = imageId }) })["pop_id"];
		// The pop is fetched over HTTP with the $expand path, so the JSON nests the owner, the pop
		// images and their files. .Result blocks until the body arrives.
		string json = new System.Net.Http.HttpClient().GetStringAsync(Server.Url + "/pops/" + popId + "?$expand=owner/profile_image/file,pop_images/image/file").Result;
		return JSON.Parse(json);
	}

	static Dictionary<string, object> CreateStory()
	{
		// The dictionary sets the story's sharing type, action, object type and URL template. The
		// sharing type picks the title wording, for example "Say Something Pop" for
		// MessageBoardPop.
		return new Dictionary<string, object> {
			["sharing_type"] = TalmeRenFacebookUtils.SharingType.MessageBoardPop, ["action_type"] = TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_CREATE,
			["object_type"] = TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS, ["url_template"] = TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE };
	}

	[Fact]
	public void SharePopToFBPostsAnAppLinkAStoryObjectAndTheAction()
	{
		Start();
		var pop = PictureAndPop(out string popId);
		FacebookManager.Instance.SharePopToFB(pop, CreateStory(), null);

		// SharePopToFB makes three posts: an app link host named after the pop, a story object
		// whose url is built from the host's graph_post_id, and an action that names the object's
		// graph_post_id.
		Until(() => PopupText() == L("FacebookShareSucceeded"));
		var host = GraphPost("app/app_link_hosts");
		Assert.Equal(popId, (string)host["name"]);
		Assert.Contains("talmeren://pages/view_pops/" + popId, (string)host["android"]);
		var created = GraphPost("me/objects/talmeren_production:pops");
		var story = JsonNode.Parse((string)created["object"]);
		Assert.Equal("Ann's Say Something Pop by TalmeRen", (string)story["title"]);
		Assert.Equal("http://fb.me/" + host["graph_post_id"], (string)story["url"]);
		Assert.Equal((string)Server.All("files").Single()["file_url"], (string)story["image"]);
		// The width 8 comes from the 8x6 picture that PictureAndPop uploads.
		Assert.Equal(8, (int)story["og:image:width"]);
		var action = GraphPost("me/talmeren_production:create");
		Assert.Equal((string)created["graph_post_id"], (string)action["pops"]);
		Assert.True(Facebook.Unity.AccessToken.CurrentAccessToken.Permissions.Contains("publish_actions"));
	}

	[Fact]
	public void FacebookStoryThatCannotBePostedIsReportedAsFailed()
	{
		Start();
		var pop = PictureAndPop(out string popId);
		// With the backend stopped, the share reports failure, no Graph post is recorded and the
		// spinner is hidden again.
		Server.Stop();
		FacebookManager.Instance.SharePopToFB(pop, CreateStory(), null);

		Until(() => PopupText() != null && PopupText().StartsWith(L("FacebookShareFailed")));
		Assert.Empty(Server.All("graph_posts"));
		Assert.False(Spinner.Instance.IsShowing());
	}

	[Fact]
	public void FacebookTextsWithAmpersandAndHashArriveWhole()
	{
		Start();
		var pop = PictureAndPop(out _);
		var story = CreateStory();
		// The ampersand in "Snap & Shop" must reach the title intact. The photo caption likewise
		// keeps both the ampersand and the hash sign.
		story["sharing_type"] = TalmeRenFacebookUtils.SharingType.SnapAndShopPop;
		FacebookManager.Instance.SharePopToFB(pop, story, null);
		Until(() => PopupText() == L("FacebookShareSucceeded"));
		Assert.Equal("Ann's Snap & Shop Pop by TalmeRen", (string)JsonNode.Parse((string)GraphPost("me/objects/talmeren_production:pops")["object"])["title"]);

		FacebookManager.Instance.PublishSinglePhotoStory("https://files.example/tea.png", "Tea & cake #popfair");
		Until(() => GraphPost("me/photos") != null);
		Assert.Equal("Tea & cake #popfair", (string)GraphPost("me/photos")["caption"]);
	}

	[Fact]
	public void SelfieSharePageShowsTheInstructionsAndSharesThePhoto()
	{
		Start();
		var pop = PictureAndPop(out string popId);
		Facebook.Unity.IShareResult shared = null;
		var vc = Push<ShareViewControllerV2>("Prefabs/ShareViewControllerV2", v => {
			v.popNode = pop;
			// The selfie brings the instruction page URL that the web view loads, and the hashtag
			// for the share.
			v.Selfie = new SelfieData { SelfieTexture = new Texture2D(4, 3), Hashtag = "#pops", ShareInstructionUrl = "https://pages.example/how-to-share" };
			v.fbShareDelegate = result => shared = result;
		});
		Until(() => vc.GetComponent<UniWebView>() != null && vc.GetComponent<UniWebView>().currentUrl != null);
		Assert.Equal("https://pages.example/how-to-share", vc.GetComponent<UniWebView>().currentUrl);
		// The info bar shows the pop owner's display name, "Ann", read from the expanded owner in
		// the pop JSON.
		Assert.Equal("Ann", vc.GetComponentInChildren<PopInfoBar>().authorText.text);

		// The right bottom button shares the photo. The delegate gets a result with no error and a
		// postId, the texture is written to shareTex.png under persistentDataPath, and the screen
		// closes.
		vc.BottomBarRightButtonTapped();
		Until(() => shared != null);
		Assert.Null(shared.Error);
		Assert.Contains("postId", shared.RawResult);
		Assert.True(System.IO.File.Exists(Application.persistentDataPath + "/shareTex.png"));
		Until(() => nav.topGameObject != vc.gameObject);
	}
}

// Share jobs (issue 8, jobs 9-12): the share options screen in its modes, who has access, Facebook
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

public class ShareTests : JobTest
{
	const string GalleryPopType = "f37a38eb-e6bf-4cf1-a70b-7e70a83a2fa0";
	NavigationController nav;

	public override void Dispose()
	{
		var errors = Host.Exceptions.Select(e => e.ToString()).ToList();
		base.Dispose();
		Assert.Empty(errors);
	}

	/// <summary>Main with ann signed in (the tab bar is the root screen) and the screens' prefabs.</summary>
	void Start()
	{
		Facebook.Unity.FB.LogOut();
		SignIn("ann", displayName: "Ann");
		MainScene();
		new GameObject("Facebook Manager").AddComponent<FacebookManager>();
		new GameObject("Facebook Account Upgrade Manager").AddComponent<FacebookAccountUpgradeManager>();
		Prefabs();
		Host.Frames(2);
		nav = Object.FindObjectOfType<NavigationController>();
		Until(() => nav.topGameObject != null);
	}

	void User(string name)
	{
		Server.Add("users", new JsonObject { ["username"] = name, ["display_name"] = name.ToUpper(), ["type"] = 0 });
	}

	void Friend(string name)
	{
		User(name);
		Server.Add("friends", new JsonObject { ["user"] = "ann", ["friend"] = name });
		Server.Add("friends", new JsonObject { ["user"] = name, ["friend"] = "ann" });
	}

	static ShareCellPrefab Cell(GameObject parent)
	{
		var cell = Child<ShareCellPrefab>(parent, "Cell");
		cell.personalBusinessImage = Child<Image>(cell.gameObject, "Badge");
		cell.friendRawImage = Child<RawImage>(cell.gameObject, "Picture");
		cell.friendName = Child<Text>(cell.gameObject, "Name");
		cell.letter = Child<Text>(cell.gameObject, "Letter");
		cell.tickButton = Child<Button>(cell.gameObject, "Tick");
		cell.tickButtonImage = cell.tickButton.gameObject.AddComponent<Image>();
		cell.gameObject.SetActive(false);
		return cell;
	}

	static TableView Table(GameObject parent)
	{
		var list = new GameObject("List");
		list.transform.SetParent(parent.transform);
		var table = Child<TableView>(list, "Table");
		((RectTransform)table.transform).sizeDelta = new Vector2(1000, 2000);
		table.GetComponent<ScrollRect>().content = Child<RectTransform>(table.gameObject, "Content");
		return table;
	}

	static Button LabelledButton(GameObject parent, string name)
	{
		var button = Child<Button>(parent, name);
		Child<Text>(button.gameObject, "Text");
		return button;
	}

	static void Prefabs()
	{
		Host.Prefab("Prefabs/SharePanel", root => {
			var vc = root.AddComponent<ShareViewController>();
			vc.m_tableView = Table(root);
			vc.m_cellPrefab = Cell(root);
			vc.shareButton = LabelledButton(root, "Share Button");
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
		nav.PushGameObject(path, true, null, go => setUp(go.GetComponent<T>()));
		return Top<T>();
	}

	T Top<T>() where T : ViewController
	{
		T vc = null;
		Until(() => (vc = nav.topGameObject.GetComponent<T>()) != null && vc.isActiveAndEnabled);
		return vc;
	}

	static List<ShareCellPrefab> Rows(TableView table)
	{
		var rows = new List<ShareCellPrefab>();
		for (var cell = table.GetCellAtRow(0); cell != null; cell = table.GetCellAtRow(rows.Count))
			rows.Add((ShareCellPrefab)cell);
		return rows;
	}

	static void Tick(TableView table, string name)
	{
		Rows(table).Single(c => c.friendName.text == name).tickButton.onClick.Invoke();
	}

	static bool Ticked(TableView table, string name, Sprite tick)
	{
		return Rows(table).Single(c => c.friendName.text == name).tickButtonImage.sprite == tick;
	}

	static string PopupText()
	{
		var popup = Object.FindObjectsOfType<Popup>().LastOrDefault();
		return popup == null ? null : popup.GetText();
	}

	string Pop(string owner, string type = null, params string[] permitted)
	{
		var pop = new JsonObject { ["owner"] = owner, ["pop_type"] = type, ["permitted"] = new JsonArray(permitted.Select(p => (JsonNode)p).ToArray()) };
		return (string)Server.Add("pops", pop)["pop_id"];
	}

	List<JsonObject> Entries(string popId)
	{
		return Server.All("access_control_entries").Where(e => (string)e["primary_reference_id"] == popId).ToList();
	}

	int State(string popId, string user)
	{
		return (int)Entries(popId).Single(e => (string)e["user"] == user)["state"];
	}

	JsonObject GraphPost(string pathEnd)
	{
		return Server.All("graph_posts").SingleOrDefault(p => ((string)p["path"]).EndsWith(pathEnd));
	}

	static SelfieData Selfie(Mode mode, FacebookManager.PostFormat format)
	{
		return new SelfieData { ShareMode = mode, SelfieTexture = new Texture2D(4, 3), FacebookPostFormat = format, EnglishCaption = "My selfie" };
	}

	[Fact]
	public void Job9_CreateModeHandsTheChosenFriendsBack()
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
		Until(() => Rows(vc.m_tableView).Count == 4);
		Assert.Equal(new[] { "Public", "All", "BOB", "CAT" }, Rows(vc.m_tableView).Select(c => c.friendName.text));

		Tick(vc.m_tableView, "BOB");
		vc.ShareButtonTapped();

		Assert.False(isPublic);
		Assert.Equal("[\"ann\",\"bob\"]", permitted["users"].ToJson());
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
			v.isSetupFromParam = true;
			v.isPublicParam = false;
			v.permittedParam = JsonMapper.ToObject("{\"users\":[\"ann\",\"bob\",\"cat\"]}");
			v.tickSprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
		});
		var table = vc.m_tableView;
		var tick = vc.tickSprite;
		Until(() => Rows(table).Count == 4);
		// the caller's friends come preselected, so "All" is too
		Assert.True(Ticked(table, "All", tick) && Ticked(table, "CAT", tick) && !Ticked(table, "Public", tick));

		Tick(table, "CAT");
		Assert.False(Ticked(table, "All", tick));
		Tick(table, "Public");
		Assert.False(Ticked(table, "BOB", tick));
		Tick(table, "All");
		Assert.True(Ticked(table, "BOB", tick) && Ticked(table, "CAT", tick) && !Ticked(table, "Public", tick));
	}

	[Fact]
	public void Job9_GrantAccessModeGivesTheTickedFriendAccess()
	{
		Friend("bob");
		Friend("cat");
		Start();
		string popId = Pop("ann", null, "ann", "bob");
		var setting = Push<ShareSettingViewController>("Prefabs/ShareSettingPanel", v => v.PopOverview = JSON.Parse("{\"pop_id\":\"" + popId + "\"}"));
		Until(() => Rows(setting.m_tableView).Count == 1);

		setting.AddButtonTapped();
		var vc = Top<ShareViewController>();
		Until(() => Rows(vc.m_tableView).Count == 3);
		// bob already has access, so only cat is offered
		Assert.Equal(new[] { "Public", "All", "CAT" }, Rows(vc.m_tableView).Select(c => c.friendName.text));
		Tick(vc.m_tableView, "CAT");
		vc.ShareButtonTapped();

		Until(() => nav.topGameObject == setting.gameObject && Rows(setting.m_tableView).Count == 2);
		Assert.Equal("AccessControlAddSuccess", PopupText());
		Assert.Equal(3, State(popId, "cat"));
		Assert.True((bool)Server.Get("pops", popId)["restricted"]);
	}
}

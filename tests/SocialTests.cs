// Social jobs: the tab bar, the message center, friends, My Pops and buying days for a pop.
// Each screen is built as its prefab holds it (the helpers below) and run from its start.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Prinovio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Runs the app's social screens against the test's Server. Each test seeds Server collections such
/// as users, friends, messages, pops, histories and products, signs in as ann and builds the
/// prefabs the screens load, using the helpers below. It then drives a screen by calling its
/// handlers or invoking its button and input events. Because answers arrive over several frames,
/// checks wait through Until and Settle. Results are checked on the screens' tables and texts and
/// on the Server records the screens changed. The constructor and Dispose reset static state, so
/// one test's listeners and store outcome do not carry into the next.
/// </summary>
public class SocialTests : JobTest
{
	/// <summary>The app starts with nobody listening to the static events of the menu, the camera tab
	/// and the store; screens of earlier tests, gone without OnDestroy (Host.Reset calls no script),
	/// still listen.</summary>
	public SocialTests()
	{
		// Nulls every non-public static field of delegate type on the three classes, which
		// includes the backing fields of field-like static events. Setting each field to null
		// drops all of its handlers at once, so a screen left from an earlier test cannot react to
		// this test's notifications.
		foreach (var type in new[] { typeof(MenuViewController), typeof(MainViewController), typeof(GoogleIABManager) })
			foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
				field.SetValue(null, null);
	}

	/// <summary>
	/// The purchase switch is static, so it is reset before the base cleanup. Without this, a test
	/// that sets it to true would make every later test's store purchases succeed.
	/// </summary>
	public override void Dispose()
	{
		GoogleIAB.SimulatePurchaseSucceeds = false;
		base.Dispose();
	}

	// ---- the host's part: the prefabs and scene objects of these screens ----

	/// <summary>A page (Image, CanvasGroup) holding a screen-tall TableView over a ScrollRect.</summary>
	static GameObject Page(GameObject parent)
	{
		// The CanvasGroup sits on the same object as the page's Image. Table then builds a 1080 by
		// 1920 table under the page, one portrait screen in pixels.
		var page = Child<Image>(parent, "Page").gameObject;
		page.AddComponent<CanvasGroup>();
		Table(page, "Table", 1080, 1920);
		return page;
	}

	/// <summary>A cell prefab of its own, wired, as the screens' cell fields point at.</summary>
	static T Cell<T>(string path) where T : Component
	{
		// Registers the prefab under the path with a builder that adds T and wires it through
		// Inspect. It then loads the prefab back from Resources, so the caller stores the prefab's
		// own component, the one the screens clone from.
		Host.Prefab(path, root => Inspect(root.AddComponent<T>()));
		return Resources.Load<T>(path);
	}

	/// <summary>
	/// Tests compare this Text to a count written as a string, such as "3" for three unread
	/// messages.
	/// </summary>
	static Text Badge(Badge badge) => badge.badge;

	/// <summary>What the popups showing say.</summary>
	static string Popups() => string.Join("|", UnityEngine.Object.FindObjectsOfType<Popup>().SelectMany(p => p.GetComponentsInChildren<Text>()).Select(t => t.text));

	/// <summary>Runs frames for half a second, for answers that show nowhere until later.</summary>
	static void Settle() => Host.RunUntil(() => false, 0.5f);

	/// <summary>The main scene with a signed-in user: Main pushes Prefabs/TabBar, whose camera tab
	/// "MainPanel" holds the MainViewController. Returns once the tab bar has appeared.</summary>
	TabBarViewController TabBarScene()
	{
		// Builds the tab bar prefab: one data-set group per orientation, the flash button with its
		// torch toggle, and the MainPanel child that holds the camera tab.
		Host.Prefab("Prefabs/TabBar", root => {
			var tabBar = root.AddComponent<TabBarViewController>();
			// Each orientation gets its own group under an Image child named "<name> Data Sets".
			// The group is stored in the field for that orientation.
			foreach (var name in new[] { "Horizontal", "Vertical" })
			{
				var group = new GameObject(name);
				group.transform.SetParent(Child<Image>(root, name + " Data Sets").transform);
				if (name == "Horizontal") tabBar.dataSetHorizontalLayoutGroupGameObject = group; else tabBar.dataSetVerticalLayoutGroupGameObject = group;
			}
			// Two sprite slots, left empty.
			tabBar.dataSetActivationIndicatorSprites = new Sprite[2];
			tabBar.dataSetLayoutElementPrefab = Cell<DataSetLayoutElement>("Prefabs/Cells/DataSetLayoutElement").gameObject;
			var flash = Child<Image>(root, "Flash Button");
			tabBar.flashButtonImageComponent = flash;
			// The Torch toggle is given the flash button's own Image, the same one the tab bar
			// holds in flashButtonImageComponent.
			Child<Image>(flash.gameObject, "Torch").gameObject.AddComponent<SPToggle>().image = flash;
			Inspect(tabBar);
			// Tests reach the camera tab through GetComponentInChildren<MainViewController> on the
			// tab bar, so the controller must sit under the tab bar's root.
			var mainPanel = Child<CanvasGroup>(root, "MainPanel").gameObject;
			Inspect(mainPanel.AddComponent<MainViewController>());
		});
		Host.Prefab("Prefabs/MenuPanel", root => Inspect(root.AddComponent<MenuViewController>()));
		// The friends, message center and My Pops prefabs are registered here, before MainScene
		// starts, so they exist when a tab or the menu asks for them.
		FriendListPrefab();
		MessageCenterPrefab();
		MyPopsPrefab();
		// These two objects are created directly in the scene rather than as prefabs: a
		// DeviceChange object and an ARManager object that also carries SelfieImageMarkerManager.
		new GameObject("Device Change").AddComponent<DeviceChange>();
		var arManager = new GameObject("ARManager");
		arManager.AddComponent<ARManager>();
		arManager.AddComponent<SelfieImageMarkerManager>();
		// Signing in comes before MainScene, so Main starts with a signed-in user.
		SignIn("ann");
		Main main = MainScene();
		// Each link in the chain is checked for null, because the navigation controller and its
		// top object appear only after some frames.
		Until(() => main.navigationController != null && main.navigationController.topGameObject != null && main.navigationController.topGameObject.GetComponent<TabBarViewController>() != null);
		Host.Frames(30); // the push slides in for 0.3 s of game time, then the tab bar has appeared
		return main.navigationController.topGameObject.GetComponent<TabBarViewController>();
	}

	static void FriendListPrefab()
	{
		Host.Prefab("Prefabs/FriendListViewController", root => {
			root.AddComponent<CanvasGroup>();
			var list = root.AddComponent<FriendListViewController>();
			// The friend list has a single page and a single indicator, both at index 0.
			list.tableViewGameObjectArray = new[] { Page(root) };
			list.indicators = new[] { Child<Image>(root, "Indicator").gameObject };
			list.cellPrefab = FriendCell();
			list.loadMoreCellPrefab = Cell<LoadMoreCell>("Prefabs/Cells/LoadMoreCell");
			Inspect(list);
		});
		Host.Prefab("Prefabs/SearchFriendResult", root => {
			root.AddComponent<CanvasGroup>();
			var result = root.AddComponent<SearchFriendResult>();
			// Passing true makes the lookup find the TableView even if the page is inactive.
			result.tableView = Page(root).GetComponentInChildren<TableView>(true);
			result.cellPrefab = FriendCell();
			result.loadMoreCellPrefab = Cell<LoadMoreCell>("Prefabs/Cells/LoadMoreCell");
		});
		Host.Prefab("Prefabs/FindFriendPrefab", root => {
			var find = root.AddComponent<FindFriendViewController>();
			// The find screen is given the page object itself. The search and profile screens are
			// given the TableView found under their page.
			find.tableViewGameObjects = Page(root);
			find.cellPrefab = FriendCell();
			find.loadMoreCellPrefab = Cell<LoadMoreCell>("Prefabs/Cells/LoadMoreCell");
			Inspect(find);
		});
		Host.Prefab("Prefabs/UserProfile", root => {
			root.AddComponent<CanvasGroup>();
			var profile = root.AddComponent<UserProfilePanel>();
			profile.tableView = Page(root).GetComponentInChildren<TableView>(true);
			// The profile lists the user's pops as DiscoverCell rows and pages them with a
			// LoadMoreCell.
			profile.cellPrefab = Cell<DiscoverCell>("Prefabs/Cells/DiscoverCell");
			profile.loadMoreCellPrefab = Cell<LoadMoreCell>("Prefabs/Cells/LoadMoreCell");
			Inspect(profile);
		});
	}

	static void MyPopsPrefab()
	{
		Host.Prefab("Prefabs/MyPopsPanel", root => {
			root.AddComponent<CanvasGroup>();
			// PopIAPManager sits on the same root as the My Pops table controller.
			root.AddComponent<PopIAPManager>();
			var myPops = root.AddComponent<MyPopsTableViewController>();
			// Index 0 is the own-pops page, matching the "Mine" indicator, and index 1 is the
			// "Interested" page. Table(myPops, tab) and TabButtonTapped(1) rely on this order.
			myPops.tableViewGameObjectArray = new[] { Page(root), Page(root) };
			myPops.indicators = new[] { Child<Image>(root, "Mine").gameObject, Child<Image>(root, "Interested").gameObject };
			foreach (var indicator in myPops.indicators) indicator.AddComponent<CanvasGroup>();
			myPops.m_cellPrefab = Cell<MyPopsButtonPrefab_v2>("Prefabs/Cells/MyPopsButtonPrefab_v2");
			myPops.discoverCell = Cell<DiscoverCell>("Prefabs/Cells/DiscoverCell");
			myPops.loadMoreCellPrefab = Cell<LoadMoreCell>("Prefabs/Cells/LoadMoreCell");
			// The price panel is registered through Cell like a cell, but the field stores its
			// GameObject.
			myPops.m_ChangePricePanelPrefab = Cell<EnterPriceChangePanel>("Prefabs/EnterPriceChangePanel").gameObject;
			Inspect(myPops);
		});
		Host.Prefab("Prefabs/IapDialog", root => {
			var dialog = Inspect(root.AddComponent<IapDialog>());
			// A VerticalLayoutGroup on the scroll content stacks the IAPCell rows added under it
			// from top to bottom.
			Page(root).GetComponentInChildren<ScrollRect>(true).content.gameObject.AddComponent<VerticalLayoutGroup>();
			dialog.cellPrefab = Cell<IAPCell>("Prefabs/Cells/IAPCell");
			// The dialog's rect is the prefab root itself. The bottom bar is a separate Image
			// child.
			dialog.dialogRectTransform = (RectTransform)root.transform;
			dialog.bottomBarRectTransform = (RectTransform)Child<Image>(root, "Bottom Bar").transform;
		});
	}

	string Pop(string owner, JsonArray popActions = null)
	{
		// The pop expires five days less a minute from now: now + 432000 - 60 = now + 431940 s.
		// With this value, the My Pops row is expected to show "5" days left, and "35" after 30
		// days are bought.
		var pop = new JsonObject { ["owner"] = owner, ["pop_type"] = Global.VOCAB_ID_POSTER, ["expire_date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5 * 86400 - 60 };
		// The pop_pop_actions entry is added only when actions are given, so a pop has no actions
		// unless the caller passes some.
		if (popActions != null) pop["pop_pop_actions"] = popActions;
		// Server.Add returns the stored record, and the test reads the pop_id it was given.
		return (string)Server.Add("pops", pop)["pop_id"];
	}

	void History(string actionType, string pop)
	{
		// Every history belongs to ann and points at a pop by its id. Two view histories give the
		// menu's pop history badge "2", and an interested history puts the pop on the Interested
		// tab.
		Server.Add("histories", new JsonObject { ["user"] = "ann", ["action_type"] = actionType, ["resource"] = Global.VOCAB_ID_RESOURCE_POPS, ["primary_reference_id"] = pop });
	}

	/// <summary>The My Pops tab, once its own-pops list shows the rows.</summary>
	static MyPopsTableViewController MyPops(TabBarViewController tabBar, int rows)
	{
		// In these tests, tab 1 is friends, tab 3 is the message center and tab 4 is My Pops.
		tabBar.SetTabBarIndex(4);
		var myPops = tabBar.GetComponentInChildren<MyPopsTableViewController>();
		// Waits until the own-pops table reports the expected number of rows and the last row's
		// cell exists. This needs rows of at least 1, because row rows - 1 is asked for.
		Until(() => myPops.GetNumberOfRowsForTableView(Table(myPops, 0)) == rows && Table(myPops, 0).GetCellAtRow(rows - 1) != null);
		return myPops;
	}

	/// <summary>
	/// The lookup is made without includeInactive, so it finds the table only while that page is
	/// active.
	/// </summary>
	static TableView Table(ListViewDownloader screen, int tab) => screen.tableViewGameObjectArray[tab].GetComponentInChildren<TableView>();

	/// <summary>
	/// The cast assumes the row holds an own-pop cell.
	/// </summary>
	static MyPopsButtonPrefab_v2 MyPop(MyPopsTableViewController myPops, int row) => (MyPopsButtonPrefab_v2)Table(myPops, 0).GetCellAtRow(row);

	static FriendListItem FriendCell()
	{
		// The request button gets a CanvasGroup whose alpha the tests read. An alpha of 1 means
		// the button shows, and 0 means it is hidden once a request has been sent.
		Host.Prefab("Prefabs/Cells/FriendListItem", root => Inspect(root.AddComponent<FriendListItem>()).requestFriendButton.gameObject.AddComponent<CanvasGroup>());
		return Resources.Load<FriendListItem>("Prefabs/Cells/FriendListItem");
	}

	void Users(params string[] names)
	{
		foreach (var name in names)
			Server.Add("users", new JsonObject { ["username"] = name.ToLower(), ["display_name"] = name, ["type"] = 0 });
	}

	void Friends(params string[] names)
	{
		foreach (var name in names)
		{
			Users(name);
			// The friendship is stored in both directions, ann to the friend and the friend to
			// ann.
			Server.Add("friends", new JsonObject { ["user"] = "ann", ["friend"] = name.ToLower() });
			Server.Add("friends", new JsonObject { ["user"] = name.ToLower(), ["friend"] = "ann" });
		}
	}

	/// <summary>The screen pushed over the one given, once it has moved in (the one under is hidden).</summary>
	static T Top<T>(Component under) where T : Component
	{
		T screen = null;
		// Waits until T is on top of the navigation stack and the screen below is inactive, which
		// shows the push has finished moving in.
		Until(() => (screen = TopScreen<T>()) != null && !under.gameObject.activeSelf);
		return screen;
	}

	static T TopScreen<T>() where T : Component => UnityEngine.Object.FindObjectOfType<NavigationController>().topGameObject.GetComponent<T>();

	static FriendListItem Row(TableView table, string name)
	{
		// Walks rows from 0 until GetCellAtRow returns null, so only cells the table has created
		// are searched. The display name must match exactly, and null is returned when no cell
		// matches.
		for (int row = 0; table.GetCellAtRow(row) != null; row++)
			if (((FriendListItem)table.GetCellAtRow(row)).userName.text == name) return (FriendListItem)table.GetCellAtRow(row);
		return null;
	}

	static void MessageCenterPrefab()
	{
		Host.Prefab("Prefabs/MessageCenterPanel", root => {
			var center = root.AddComponent<MessageCenterViewController>();
			center.tableView = Page(root).GetComponentInChildren<TableView>(true);
			// The message center gets one cell prefab per kind of message: friend request, access
			// request, new pops and general.
			center.friendRequestCellPrefab = Cell<FriendRequestCell>("Prefabs/Cells/FriendRequestCell");
			center.accessRequestMessageCellPrefab = Cell<AccessRequestMessageCell>("Prefabs/Cells/AccessRequestMessageCell");
			center.newPopsMessageCellPrefab = Cell<NewPopsMessageCell>("Prefabs/Cells/NewPopsMessageCell");
			center.generalMessageCellPrefab = Cell<GeneralMessageCell>("Prefabs/Cells/GeneralMessageCell");
		});
	}

	/// <summary>A friend request from another user to ann, with the message the backend sends with it.</summary>
	string FriendRequest(string from, int state = 0)
	{
		// The display name is the uppercased sender and the username the lowercased one, so "bob"
		// gives "BOB" and "bob".
		Users(from.ToUpper());
		string id = (string)Server.Add("friend_requests", new JsonObject { ["owner"] = from.ToLower(), ["user"] = "ann", ["state"] = state })["friend_request_id"];
		// The message carries the sender's display name in json_attributes, and the request cell
		// shows it, as in the "BOB" check below. A state of 2 stands for an already answered
		// request.
		Server.Add("messages", new JsonObject { ["user"] = "ann", ["action_type"] = Global.VOCAB_ID_ACTION_TYPE_FRIEND_REQUEST, ["parent_resource"] = "friend_requests",
			["parent_primary_reference_id"] = id, ["json_attributes"] = "{\"user_display_name\":\"" + from.ToUpper() + "\",\"user_type\":0}" });
		return id;
	}

	MessageCenterViewController MessageCenter(TabBarViewController tabBar, int rows)
	{
		tabBar.SetTabBarIndex(3);
		var center = tabBar.GetComponentInChildren<MessageCenterViewController>();
		// Waits for the expected row count and the last row's cell, as in MyPops. This also needs
		// rows of at least 1.
		Until(() => center.GetNumberOfRowsForTableView(center.tableView) == rows && center.tableView.GetCellAtRow(rows - 1) != null);
		return center;
	}

	// ---- jobs ----

	[Fact]
	public void TabBarBuildsTabsLazilyShowsCountsMenuAndTutorial()
	{
		Users("Bob");
		// Three messages go to ann and one to bob. Only ann's three are counted on the camera
		// badge and the menu badge.
		for (int i = 0; i < 3; i++)
			Server.Add("messages", new JsonObject { ["user"] = "ann", ["action_type"] = Global.VOCAB_ID_ACTION_TYPE_MESSAGE_TO_ALL_POP_VIEWERS, ["json_attributes"] = "{}", ["title"] = "hi " + i });
		Server.Add("messages", new JsonObject { ["user"] = "bob", ["action_type"] = Global.VOCAB_ID_ACTION_TYPE_MESSAGE_TO_ALL_POP_VIEWERS, ["json_attributes"] = "{}" });
		// Two view histories give the menu's pop history badge "2".
		History(Global.VOCAB_ID_ACTION_TYPE_VIEW, "p1");
		History(Global.VOCAB_ID_ACTION_TYPE_VIEW, "p2");

		var tabBar = TabBarScene();
		var camera = tabBar.GetComponentInChildren<MainViewController>();
		Until(() => Badge(camera.messageCountBadge).text == "3");
		Settle();
		// No tutorial flag is set in this test, so the tutorial panel is cloned under the tab bar
		// on this first run.
		Assert.NotNull(tabBar.transform.Find("Tutorial Panel V2(Clone)"));

		// The friend list is built when its tab is first chosen, and the camera tab is hidden.
		tabBar.SetTabBarIndex(1);
		var friends = tabBar.GetComponentInChildren<FriendListViewController>();
		Assert.NotNull(friends);
		Assert.False(camera.gameObject.activeSelf);
		tabBar.SetTabBarIndex(2);
		tabBar.SetTabBarIndex(1);
		Assert.True(camera.gameObject.activeSelf == false && friends.gameObject.activeSelf);
		// After switching away and back, exactly one friend list exists, counting inactive ones,
		// so the tab is built once and then reused.
		Assert.Single(tabBar.GetComponentsInChildren<FriendListViewController>(true));

		tabBar.MenuButtonTapped();
		// The menu is pushed over the tab bar, and Top waits until the tab bar is hidden.
		var menu = Top<MenuViewController>(tabBar);
		Assert.Equal("3", Badge(menu.messageCenterCountBadge).text);
		Assert.Equal("2", Badge(menu.popHistoryCountBadge).text);
		// Menu cell 3 returns to the tab bar and opens the message center on tab 3, marked
		// fromMenu, with the friends tab hidden.
		menu.MenuCellButtonTapped(3);
		Until(() => tabBar.GetNav().topGameObject == tabBar.gameObject);
		var messages = tabBar.GetComponentInChildren<MessageCenterViewController>();
		Assert.True(messages.fromMenu && messages.gameObject.activeSelf && !friends.gameObject.activeSelf);
		Assert.Equal(3, tabBar.tabbarIndex);
	}

	[Fact]
	public void TheTutorialShowsOnlyOnTheFirstRun()
	{
		// The flag is set before the scene starts, so the tab bar finds the tutorial already
		// shown.
		PlayerPrefs.SetInt("has_shown_tutorial", 1);
		Assert.Null(TabBarScene().transform.Find("Tutorial Panel V2(Clone)"));
	}

	[Fact]
	public void MessageCenterListsTheUsersMessagesAndOpensTheirPop()
	{
		string pop = Pop("ann");
		FriendRequest("bob");
		// A general message to ann about her pop; its user_type of 1 is expected to show the user
		// type image.
		Server.Add("messages", new JsonObject { ["user"] = "ann", ["action_type"] = Global.VOCAB_ID_ACTION_TYPE_MESSAGE_TO_ALL_POP_VIEWERS, ["title"] = "Sale", ["content"] = "Half price",
			["parent_resource"] = Global.VOCAB_ID_RESOURCE_POPS, ["parent_primary_reference_id"] = pop, ["json_attributes"] = "{\"user_display_name\":\"Shop\",\"user_type\":1}" });
		// This message belongs to bob, so it is not listed, which leaves two rows.
		Server.Add("messages", new JsonObject { ["user"] = "bob", ["action_type"] = Global.VOCAB_ID_ACTION_TYPE_MESSAGE_TO_ALL_POP_VIEWERS, ["json_attributes"] = "{}" });

		var center = MessageCenter(TabBarScene(), 2);
		var message = Assert.IsType<GeneralMessageCell>(center.tableView.GetCellAtRow(0));
		Assert.Equal(new[] { "Shop", "Sale", "Half price" }, new[] { message.nameText.text, message.messageTitle.text, message.messageContent.text });
		Assert.True(message.userTypeImage.gameObject.activeSelf);
		Assert.Equal("BOB", Assert.IsType<FriendRequestCell>(center.tableView.GetCellAtRow(1)).nameText.text);

		// Tapping the parent pop pushes the pop panel and stores the pop's id under
		// "current_pop_id".
		message.ParentPopTapped();
		Until(() => center.navigationController.topGameObject.name == "ConsumeMultimediaPopPanel(Clone)");
		Assert.Equal(pop, PlayerPrefs.GetString("current_pop_id"));
	}

	[Fact]
	public void AnAccessRequestIsApprovedFromItsMessage()
	{
		Users("Carl");
		string pop = Pop("ann");
		// Carl's entry for ann's pop starts in state 0. The message points at it as its child
		// record.
		string entry = (string)Server.Add("access_control_entries", new JsonObject { ["resource"] = Global.VOCAB_ID_RESOURCE_POPS, ["primary_reference_id"] = pop, ["user"] = "carl", ["state"] = 0 })["access_control_entry_id"];
		Server.Add("messages", new JsonObject { ["user"] = "ann", ["action_type"] = Global.VOCAB_ID_ACTION_TYPE_REQUEST_ACCESS, ["parent_primary_reference_id"] = pop, ["child_resource"] = "access_control_entries",
			["child_primary_reference_id"] = entry, ["json_attributes"] = "{\"user_display_name\":\"Carl\",\"pop_type\":\"" + Global.VOCAB_ID_POSTER + "\"}" });
		var center = MessageCenter(TabBarScene(), 1);
		var request = Assert.IsType<AccessRequestMessageCell>(center.tableView.GetCellAtRow(0));
		Assert.Equal("Carl", request.nameText.text);

		// Allowing the request sets the entry to APPROVED and removes the message row.
		request.AllowButtonTapped();
		Until(() => center.GetNumberOfRowsForTableView(center.tableView) == 0);
		Assert.Equal((int)Global.ACCESS_CONTROL_ENTRY_STATE.APPROVED, (int)Server.Get("access_control_entries", entry)["state"]);
	}

	[Fact]
	public void FriendRequestsAreApprovedAndRejectedFromTheirMessages()
	{
		string fromBob = FriendRequest("bob");
		string fromCarl = FriendRequest("carl");
		var center = MessageCenter(TabBarScene(), 2);

		((FriendRequestCell)center.tableView.GetCellAtRow(1)).AllowButtonTapped();
		Until(() => center.GetNumberOfRowsForTableView(center.tableView) == 1);
		// An approved request is stored in state 1 and a denied one in state 2. Only approval adds
		// a friend record.
		Assert.Equal(1, (int)Server.Get("friend_requests", fromBob)["state"]);
		Assert.Contains(Server.All("friends"), f => (string)f["user"] == "ann" && (string)f["friend"] == "bob");

		((FriendRequestCell)center.tableView.GetCellAtRow(0)).DenyButtonTapped();
		Until(() => center.GetNumberOfRowsForTableView(center.tableView) == 0);
		Assert.Equal(2, (int)Server.Get("friend_requests", fromCarl)["state"]);
		Assert.DoesNotContain(Server.All("friends"), f => (string)f["friend"] == "carl");
		// Once both requests are answered, no message to ann remains on the Server.
		Assert.DoesNotContain(Server.All("messages"), m => (string)m["user"] == "ann");
	}

	[Fact]
	public void AnAnsweredFriendRequestKeepsItsMessageAndFreesTheScreen()
	{
		// The request is already in state 2, so allowing it is refused. A popup shows, the message
		// stays, the spinner is hidden and no friendship is made.
		FriendRequest("bob", 2);
		var center = MessageCenter(TabBarScene(), 1);

		((FriendRequestCell)center.tableView.GetCellAtRow(0)).AllowButtonTapped();
		Until(() => Popups().Contains("already answered"));
		Settle();
		Assert.Equal(1, center.GetNumberOfRowsForTableView(center.tableView));
		Assert.False(Spinner.Instance.IsShowing());
		Assert.Empty(Server.All("friends"));
	}

	[Fact]
	public void FriendListPagesUnfriendsSearchesAndOpensAProfile()
	{
		// Twelve friends, "Friend 01" to "Friend 12", with usernames "friend 01" and so on.
		Friends(Enumerable.Range(1, 12).Select(i => "Friend " + i.ToString("00")).ToArray());
		Users("Stranger");
		var tabBar = TabBarScene();
		tabBar.SetTabBarIndex(1);
		var list = tabBar.GetComponentInChildren<FriendListViewController>();
		var table = list.GetComponentInChildren<TableView>();
		Until(() => list.GetNumberOfRowsForTableView(table) == 12 && table.GetCellAtRow(11) != null);
		Assert.Equal("Friend 12", ((FriendListItem)table.GetCellAtRow(11)).userName.text);

		// On the friend list, the request button removes the friend. Both directions of the
		// friendship are deleted, and the row goes away.
		Row(table, "Friend 03").requestFriendButton.onClick.Invoke();
		Until(() => list.GetNumberOfRowsForTableView(table) == 11);
		Assert.Null(Row(table, "Friend 03"));
		Assert.DoesNotContain(Server.All("friends"), f => (string)f["friend"] == "friend 03" || (string)f["user"] == "friend 03");
		// Pull to reload refills the list instead of adding a page to it.
		table.scrollY = -200;
		// Setting scrollY to -200 and then 0 pulls and releases the table. The list keeps 11 rows
		// instead of growing to 22.
		table.scrollY = 0;
		Settle();
		Until(() => table.GetCellAtRow(10) is FriendListItem);
		Assert.Equal(11, list.GetNumberOfRowsForTableView(table));

		Row(table, "Friend 07").button.onClick.Invoke();
		// Opening a row pushes the profile with userId set to the friend's username.
		Assert.Equal("friend 07", Top<UserProfilePanel>(tabBar).userId);
		Top<UserProfilePanel>(tabBar).BackButtonTapped();
		Until(() => tabBar.GetNav().topGameObject == tabBar.gameObject);

		// "nd 1" matches the display names Friend 10, Friend 11 and Friend 12. Ending the edit
		// pushes the search result screen.
		list.searchField.text = "nd 1";
		list.searchField.onEndEdit.Invoke(list.searchField.text);
		var result = Top<SearchFriendResult>(tabBar);
		Until(() => result.friendItems.Count == 3);
		Assert.Equal(new[] { "Friend 10", "Friend 11", "Friend 12" }, result.friendItems.Select(f => f.name).OrderBy(n => n));
	}

	/// <summary>
	/// Eleven names, "Nadia 01" to "Nadia 11".
	/// </summary>
	static string[] Nadias() => Enumerable.Range(1, 11).Select(i => "Nadia " + i.ToString("00")).ToArray();

	[Fact]
	public void FriendSearchResultsPageWithTheSearchAndOpenAProfileWithItsName()
	{
		// Omar is a friend too, but "nad" must not match him.
		Friends(Nadias().Append("Omar").ToArray());
		var tabBar = TabBarScene();
		tabBar.SetTabBarIndex(1);
		var list = tabBar.GetComponentInChildren<FriendListViewController>();
		list.searchField.text = "nad";
		list.searchField.onEndEdit.Invoke(list.searchField.text);
		var result = Top<SearchFriendResult>(tabBar);
		Until(() => result.friendItems.Count == 11 && Row(result.tableView, "Nadia 11") != null);
		// Pull to reload refills the list with the same search.
		result.tableView.scrollY = -200;
		// After the pull, the names must equal exactly the eleven Nadias, so repeated rows or Omar
		// would fail the check.
		result.tableView.scrollY = 0;
		Settle();
		Until(() => result.friendItems.Count >= 11 && !Spinner.Instance.IsShowing());
		Assert.Equal(Nadias(), result.friendItems.Select(f => f.name).OrderBy(n => n));

		Row(result.tableView, "Nadia 11").button.onClick.Invoke();
		// The profile is pushed over the search result, and its name text shows the display name.
		var profile = Top<UserProfilePanel>(result);
		Until(() => profile.userName.text == "Nadia 11");
	}

	FindFriendViewController FindFriends(string text)
	{
		var tabBar = TabBarScene();
		tabBar.SetTabBarIndex(1);
		// Opens the find screen from the friends tab, types the text and ends the edit. It returns
		// without waiting for results.
		tabBar.GetComponentInChildren<FriendListViewController>().GoToFindFriend();
		var find = Top<FindFriendViewController>(tabBar);
		find.searchField.text = text;
		find.searchField.onEndEdit.Invoke(text);
		return find;
	}

	[Fact]
	public void FindFriendsSearchesUsersAndSendsAFriendRequest()
	{
		// "bo" matches Bob and Bobby but not Carl, giving two rows.
		Users("Bob", "Bobby", "Carl");
		var find = FindFriends("bo");
		var table = find.GetComponentInChildren<TableView>();
		Until(() => find.GetNumberOfRowsForTableView(table) == 2 && table.GetCellAtRow(1) != null);
		var bob = Row(table, "Bob");
		Assert.Equal(1, bob.requestFriendButton.GetComponent<CanvasGroup>().alpha);

		// Sending a request hides only Bob's button and stores a request from ann to bob in state
		// 0, with a friend request message to bob.
		bob.requestFriendButton.onClick.Invoke();
		Until(() => Row(table, "Bob").requestFriendButton.GetComponent<CanvasGroup>().alpha == 0);
		Assert.Contains(Server.All("friend_requests"), r => (string)r["owner"] == "ann" && (string)r["user"] == "bob" && (int)r["state"] == 0);
		Assert.Contains(Server.All("messages"), m => (string)m["user"] == "bob" && (string)m["action_type"] == Global.VOCAB_ID_ACTION_TYPE_FRIEND_REQUEST);
		Assert.Equal(1, Row(table, "Bobby").requestFriendButton.GetComponent<CanvasGroup>().alpha);

		// Pull to reload refills the list instead of adding the same users again.
		table.scrollY = -200;
		// Pulling after the request keeps two rows rather than adding the same users again.
		table.scrollY = 0;
		Until(() => !Spinner.Instance.IsShowing());
		Assert.Equal(2, find.GetNumberOfRowsForTableView(table));
	}

	[Fact]
	public void ANewFindFriendsSearchStartsAFreshList()
	{
		// These users are not friends; the find screen searches all users. Eleven Nadias fill rows
		// 0 to 10.
		Users(Nadias().Append("Omar").ToArray());
		var find = FindFriends("nad");
		var table = find.GetComponentInChildren<TableView>();
		Until(() => table.GetCellAtRow(10) is FriendListItem);
		find.searchField.text = "oma";
		// The new search replaces the list, leaving Omar's row alone.
		find.searchField.onEndEdit.Invoke("oma");
		Until(() => Row(table, "Omar") != null);
		Assert.Equal(1, find.GetNumberOfRowsForTableView(table));
	}

	[Fact]
	public void ARefusedFriendRequestShowsTheErrorAndKeepsTheButton()
	{
		Users("Bob");
		var find = FindFriends("Bob");
		var table = find.GetComponentInChildren<TableView>();
		Until(() => table.GetCellAtRow(0) != null);
		// The request is stored after the list shows and before the tap, so the Server refuses the
		// tap's request as a duplicate.
		Server.Add("friend_requests", new JsonObject { ["owner"] = "ann", ["user"] = "bob", ["state"] = 0 });

		Row(table, "Bob").requestFriendButton.onClick.Invoke();
		Until(() => Popups().Contains("Duplicate entry") && !Spinner.Instance.IsShowing());
		// After the refusal, the button stays visible and no second request is stored.
		Assert.Equal(1, Row(table, "Bob").requestFriendButton.GetComponent<CanvasGroup>().alpha);
		Assert.Single(Server.All("friend_requests"));
	}

	[Fact]
	public void ProfileListsPostsOpensOneAndSendsOneFriendRequest()
	{
		Users("Bob");
		for (int i = 0; i < 3; i++)
			Server.Add("pops", new JsonObject { ["owner"] = "bob", ["pop_type"] = Global.VOCAB_ID_POSTER });
		var find = FindFriends("Bob");
		var table = find.GetComponentInChildren<TableView>();
		Until(() => table.GetCellAtRow(0) != null);
		Row(table, "Bob").button.onClick.Invoke();
		var profile = Top<UserProfilePanel>(find);
		Until(() => profile.tableView.GetCellAtRow(2) != null);
		Assert.Equal(new[] { "Bob", "3" }, new[] { profile.userName.text, profile.popNumber.text });
		Assert.True(profile.addFriendButton.gameObject.activeSelf);

		((DiscoverCell)profile.tableView.GetCellAtRow(1)).button.onClick.Invoke();
		var post = Top<RectTransform>(profile);
		Assert.Equal("ConsumeMultimediaPopPanel(Clone)", post.name);
		profile.navigationController.PopGameObject();
		// Unity's bool check on a destroyed object is false, so !post becomes true once the popped
		// panel is gone.
		Until(() => TopScreen<UserProfilePanel>() != null && !post);
		Settle();
		// Coming back from the pop leaves the three rows as they were.
		Assert.Equal(3, profile.GetNumberOfRowsForTableView(profile.tableView));

		profile.addFriendButton.onClick.Invoke();
		// Sending the request hides the add friend button. One request is stored and no error
		// popup shows.
		Until(() => !profile.addFriendButton.gameObject.activeSelf);
		Settle();
		Assert.Single(Server.All("friend_requests"));
		Assert.DoesNotContain("Error", Popups());

		// Pull to reload refills the list from the first page, and the second page loads once.
		for (int i = 0; i < 8; i++)
			Server.Add("pops", new JsonObject { ["owner"] = "bob", ["pop_type"] = Global.VOCAB_ID_POSTER });
		// Eight more pops make eleven. The pull reloads from the first page, and the table ends
		// with 11 rows, not more.
		profile.tableView.scrollY = -200;
		profile.tableView.scrollY = 0;
		Until(() => profile.tableView.GetCellAtRow(10) is DiscoverCell);
		Settle();
		Assert.Equal(11, profile.GetNumberOfRowsForTableView(profile.tableView));
	}

	[Fact]
	public void MyPopsListsOwnAndInterestedPopsWithCountsAndOpensOne()
	{
		// Bob is a friend. Ann owns two pops and marks bob's pop as interested and liked. This
		// gives counts of 2 pops, 1 friend and 1 like.
		Friends("Bob");
		Pop("ann");
		Pop("ann");
		string bobs = Pop("bob");
		History(Global.VOCAB_ID_ACTION_TYPE_INTERESTED, bobs);
		History(Global.VOCAB_ID_ACTION_TYPE_LIKE, bobs);
		var myPops = MyPops(TabBarScene(), 2);
		Assert.Equal("5", MyPop(myPops, 0).daysLeftText.text);
		Until(() => myPops.popCountText.text == "2" && myPops.friendCountText.text == "1" && myPops.likeCountText.text == "1");

		// Tab 1 lists the pop ann is interested in. Opening it pushes the pop panel and stores its
		// id.
		myPops.TabButtonTapped(1);
		Until(() => Table(myPops, 1).GetCellAtRow(0) != null);
		Assert.Equal(1, myPops.GetNumberOfRowsForTableView(Table(myPops, 1)));
		((DiscoverCell)Table(myPops, 1).GetCellAtRow(0)).button.onClick.Invoke();
		Assert.Equal("ConsumeMultimediaPopPanel(Clone)", Top<RectTransform>(myPops.tabBarViewController).name);
		Assert.Equal(bobs, PlayerPrefs.GetString("current_pop_id"));
	}

	[Fact]
	public void APopIsDisabledAndEnabledAgain()
	{
		string pop = Pop("ann");
		var myPops = MyPops(TabBarScene(), 1);
		Assert.Equal("Disable", MyPop(myPops, 0).disableLocalizedText.localizedID);

		// The button switches the pop: its label changes from "Disable" to "Enable", the overlay
		// shows and the Server's enabled becomes false. A second tap switches it back.
		MyPop(myPops, 0).disabledButton.onClick.Invoke();
		Until(() => MyPop(myPops, 0).disableLocalizedText.localizedID == "Enable");
		Assert.True(MyPop(myPops, 0).disableOverlay.gameObject.activeSelf);
		Assert.False((bool)Server.Get("pops", pop)["enabled"]);

		MyPop(myPops, 0).disabledButton.onClick.Invoke();
		Until(() => MyPop(myPops, 0).disableLocalizedText.localizedID == "Disable");
		Assert.True((bool)Server.Get("pops", pop)["enabled"]);
	}

	[Fact]
	public void APopsPriceIsChangedThroughItsPurchasableItem()
	{
		// The chain runs product "Cake", then a variant whose payment item id is "cake-item", then
		// the purchasable item holding the price 25 HKD. The pop's buy-button action names the
		// product in its json_attributes.
		string product = (string)Server.Add("products", new JsonObject { ["name"] = "Cake" })["product_id"];
		Server.Add("product_variants", new JsonObject { ["product"] = product, ["payment_processor_item_id"] = "cake-item" });
		Server.Add("purchasable_items", new JsonObject { ["purchasable_item_id"] = "cake-item", ["price"] = 25, ["currency"] = "HKD" });
		Pop("ann", new JsonArray(new JsonObject { ["pop_action"] = new JsonObject {
			["pop_action_type"] = Global.VOCAB_ID_POP_ACTION_BUY_BUTTON, ["json_attributes"] = "{\"product_id\":\"" + product + "\"}" } }));
		new GameObject("Bottom Canvas").AddComponent<Canvas>();
		var myPops = MyPops(TabBarScene(), 1);

		MyPop(myPops, 0).changePriceButton.onClick.Invoke();
		EnterPriceChangePanel panel = null;
		Until(() => (panel = UnityEngine.Object.FindObjectOfType<EnterPriceChangePanel>()) != null);
		// The panel opens with the current price, 25. OK sends 30, and the panel is destroyed.
		Assert.Equal("25", panel.inputField.text);
		panel.inputField.text = "30";
		panel.OnOKClicked();
		Until(() => !panel);
		// The new price is read back as the string "30".
		Assert.Equal("30", (string)Server.Get("purchasable_items", "cake-item")["price"]);
	}

	/// <summary>A store product giving days, offered for posters.</summary>
	void DaysProduct(string sku, int days)
	{
		// Each days product is a variant with the given SKU and number of days, paid through
		// "google-play". It is offered for posters through a pop_products record.
		string variant = (string)Server.Add("product_variants", new JsonObject { ["payment_processor_item_id"] = sku, ["days"] = days, ["type"] = 0,
			["payment_method"] = new JsonObject { ["text_value"] = "google-play" } })["product_variant_id"];
		Server.Add("pop_products", new JsonObject { ["pop_type"] = Global.VOCAB_ID_POSTER, ["product_variant"] = variant });
	}

	static IapDialog BuyDays(MyPopsTableViewController myPops)
	{
		// Taps buy time, waits for the dialog and its first IAPCell, picks that cell and confirms.
		// It returns the dialog without waiting for the store's answer.
		MyPop(myPops, 0).buyTimeButton.onClick.Invoke();
		IapDialog dialog = null;
		Until(() => (dialog = UnityEngine.Object.FindObjectOfType<IapDialog>()) != null && dialog.GetComponentInChildren<IAPCell>() != null);
		dialog.GetComponentInChildren<IAPCell>().OnButtonClicked();
		dialog.OnOkClicked();
		return dialog;
	}

	[Fact]
	public void DaysAreBoughtOnlyWhenTheStoreTakesThePayment()
	{
		DaysProduct("days_30", 30);
		string pop = Pop("ann");
		long expires = (long)Server.Get("pops", pop)["expire_date"];
		var myPops = MyPops(TabBarScene(), 1);

		var dialog = BuyDays(myPops);
		// The cell's main text starts with the SKU, followed by " - ".
		Assert.Equal("days_30 - ", dialog.GetComponentInChildren<IAPCell>().MainText.text);
		// With purchases not simulated, the store cancels. A "User canceled" popup shows, the
		// dialog closes, and no purchase or new expiry is stored.
		Until(() => Popups().Contains("User canceled") && !dialog);
		Assert.Empty(Server.All("purchases"));
		Assert.Equal(expires, (long)Server.Get("pops", pop)["expire_date"]);

		GoogleIAB.SimulatePurchaseSucceeds = true;
		BuyDays(myPops);
		Until(() => MyPop(myPops, 0).daysLeftText.text == "35");
		// A successful buy adds 30 * 86400 = 2,592,000 s to the expiry, so the row shows 35 days
		// instead of 5. One purchase is stored, pointing at the days_30 variant.
		Assert.Equal(expires + 30 * 86400, (long)Server.Get("pops", pop)["expire_date"]);
		Assert.Equal("days_30", (string)Server.Get("product_variants", (string)Server.All("purchases").Single()["product_variant"])["payment_processor_item_id"]);
	}

	[Fact]
	public void APopTypeWithoutProductsSellsNothing()
	{
		Pop("ann");
		var myPops = MyPops(TabBarScene(), 1);
		MyPop(myPops, 0).buyTimeButton.onClick.Invoke();
		// With no pop_products for posters, the buy shows the "NoProduct" text, opens no dialog
		// and hides the spinner.
		Until(() => Popups().Contains(LanguageManager.Instance.Get("NoProduct")));
		Assert.Null(UnityEngine.Object.FindObjectOfType<IapDialog>());
		Assert.False(Spinner.Instance.IsShowing());
	}

	[Fact]
	public void TheOlderBillingPathExtendsTheCurrentPopWithAVerifiedReceipt()
	{
		DaysProduct("android.test.purchased", 30);
		string pop = Pop("ann");
		long expires = (long)Server.Get("pops", pop)["expire_date"];
		// This test uses the main scene without the tab bar, with an AndroidInAppBillingManager
		// object in the scene.
		new GameObject("IAP").AddComponent<AndroidInAppBillingManager>();
		SignIn("ann");
		Main main = MainScene();
		Host.Frames(2);
		// Loads the pop as the current pop and waits for the spinner to hide before buying.
		main.GetPopFromServer(pop);
		Until(() => !Spinner.Instance.IsShowing());

		main.BuyProduct();
		// The first buy is not simulated to succeed, so no purchase is stored.
		Settle();
		Assert.Empty(Server.All("purchases"));

		GoogleIAB.SimulatePurchaseSucceeds = true;
		main.BuyProduct();
		// The simulated buy stores one purchase and moves the expiry 30 days on. ConsumeProduct
		// runs last, and nothing is asserted after it.
		Until(() => Server.All("purchases").Count == 1);
		Assert.Equal(expires + 30 * 86400, (long)Server.Get("pops", pop)["expire_date"]);
		main.ConsumeProduct();
	}
}

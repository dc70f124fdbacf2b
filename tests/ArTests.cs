// Tests of the AR and scanning jobs: marker and scan-mode data sets, corner markers, the
// selfie camera, the AR pop viewer, image-target narration and animation, favourites, downloads.
// The Vuforia stand-in plays the camera: SetStatus on a target's TrackableBehaviour.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;
using Vuforia;
using Xunit;
using Prinovio;
using Object = UnityEngine.Object;

public class ArTests : JobTest
{
	/// <summary>The Vuforia stand-in lives as long as the process, as the SDK does: earlier tests' data sets go.</summary>
	public ArTests()
	{
		var tracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		foreach (var dataSet in tracker.GetDataSets())
			tracker.DestroyDataSet(dataSet, false);
		// Started after the loop, so each test begins with a running tracker that holds no data
		// sets.
		tracker.Start();
	}

	/// <summary>The signed-in camera scene: the marker managers (each with its ARManager), Main, and
	/// the tab bar Main pushes, with its camera tab "MainPanel".</summary>
	TabBarViewController CameraScene()
	{
		// Marks the tutorial as seen, the same key TutorialPanel sets when it quits.
		PlayerPrefs.SetInt("has_shown_tutorial", 1);
		Host.Prefab("Prefabs/TabBar", root => {
			var tabBar = root.AddComponent<TabBarViewController>();
			tabBar.flashButtonImageComponent = root.AddComponent<Image>();
			var flash = Child<SPToggle>(root, "Flash");
			flash.image = flash.gameObject.AddComponent<Image>();
			tabBar.dataSetHorizontalLayoutGroupGameObject = Node(Node(root, "H"), "Sets");
			tabBar.dataSetVerticalLayoutGroupGameObject = Node(Node(root, "V"), "Sets");
			tabBar.dataSetActivationIndicatorSprites = Sprites(2);
			// The data-set element template is a plain scene object, not a registered prefab.
			tabBar.dataSetLayoutElementPrefab = new GameObject("DataSetLayoutElement");
			var element = tabBar.dataSetLayoutElementPrefab.AddComponent<DataSetLayoutElement>();
			element.dataSetImage = Child<Image>(element.gameObject, "Icon");
			element.activationImage = Child<Image>(element.gameObject, "Activation");
			element.webImage = element.gameObject.AddComponent<WebImageBehaviour>();
			element.webImage.image = element.dataSetImage;
			var main = Child<MainViewController>(root, "MainPanel");
			main.dataSetCountBadge = Child<Badge>(main.gameObject, "Sets Badge");
			main.dataSetCountBadge.badge = Child<Text>(main.dataSetCountBadge.gameObject, "Text");
			main.messageCountBadge = Child<Badge>(main.gameObject, "Messages Badge");
			main.messageCountBadge.badge = Child<Text>(main.messageCountBadge.gameObject, "Text");
			main.scanModeLoadingIndicator = Node(main.gameObject, "Loading");
			// Only the camera mode selector is listed. The corner-marker tests read its activeSelf
			// to see whether tracking hid it.
			main.controlsHiddenWhileTracking = new[] { Node(main.gameObject, "Camera Mode Selector") };
			main.cropControl = Child<CropControl>(main.gameObject, "Crop");
			main.cropControl.viewFinderParent = Node(main.cropControl.gameObject, "Finder Area");
			main.cropControl.viewFinder = Node(main.cropControl.viewFinderParent, "View Finder");
		});
		new GameObject("Device Change").AddComponent<DeviceChange>();
		// The marker managers are added before SignIn and MainScene.
		new GameObject("Corner Image Marker Manager").AddComponent<ARManager>().gameObject.AddComponent<CornerImageMarkerManager>();
		new GameObject("Selfie Image Marker Manager").AddComponent<ARManager>().gameObject.AddComponent<SelfieImageMarkerManager>();
		SignIn("ann");
		MainScene();
		// Returns once the built-in data set is active, the point where the camera scene is
		// usable.
		Until(() => Utilities.IsDataSetActivated("TalmeRen-Roadshow-Peltatec") != null);
		return Object.FindObjectOfType<TabBarViewController>();
	}

	/// <summary>A zip of text or byte[] entries.</summary>
	static byte[] Zip(params (string name, object content)[] entries)
	{
		var bytes = new MemoryStream();
		// leaveOpen keeps the MemoryStream usable after the archive is disposed. ToArray runs only
		// after the using block has written the archive's central directory.
		using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
			foreach (var (name, content) in entries)
				using (var stream = zip.CreateEntry(name).Open())
					stream.Write(content as byte[] ?? Encoding.UTF8.GetBytes((string)content));
		return bytes.ToArray();
	}

	/// <summary>A mono 16-bit PCM WAV file of silence.</summary>
	static byte[] Wav(float seconds, int frequency = 8000)
	{
		// Two bytes per sample: 1 second at 8000 Hz is 16000 data bytes, and 0.5 s is 8000.
		int size = (int)(seconds * frequency) * 2;
		var wav = new MemoryStream();
		var w = new BinaryWriter(wav);
		w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + size); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
		// fmt chunk: size 16, PCM format 1, one channel, the sample rate, byte rate rate × 2,
		// block align 2, 16 bits.
		w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(frequency); w.Write(frequency * 2); w.Write((short)2); w.Write((short)16);
		// A zero-filled data chunk is silence. Its length sets the clip length the tests assert,
		// such as 1f or 0.5f.
		w.Write(Encoding.ASCII.GetBytes("data")); w.Write(size); w.Write(new byte[size]);
		return wav.ToArray();
	}

	static string DataSetXml(params string[] targets)
	{
		// One ImageTarget of size "1 1" per name. Target finds trackables by these names.
		return "<?xml version=\"1.0\"?><QCARConfig><Tracking>" + string.Concat(targets.Select(t => "<ImageTarget name=\"" + t + "\" size=\"1 1\" />")) + "</Tracking></QCARConfig>";
	}

	static Sprite[] Sprites(int count)
	{
		// Each sprite has its own texture, so Assert.Same can tell the sprites apart.
		return Enumerable.Range(0, count).Select(i => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero)).ToArray();
	}

	static byte[] Png(int width, int height)
	{
		return new Texture2D(width, height).EncodeToPNG();
	}

	/// <summary>A frame thumbnail of the selfie camera and the AR model selector.</summary>
	static GameObject FramePrefab()
	{
		var prefab = new GameObject("Frame");
		prefab.AddComponent<LayoutElement>();
		var frame = prefab.AddComponent<SelfieFrameThumbnailLayoutElement>();
		frame.image = prefab.AddComponent<Image>();
		frame.selectionIndicationImage = Child<Image>(prefab, "Selection");
		frame.webImage = prefab.AddComponent<WebImageBehaviour>();
		frame.webImage.image = frame.image;
		return prefab;
	}

	/// <summary>The selfie camera as its prefab holds it: the dismiss spinner and the frame thumbnails.</summary>
	static void SelfiePrefabs()
	{
		Host.Prefab("Prefabs/SelfieViewController", root => {
			var selfie = root.AddComponent<SelfieViewController>();
			selfie.navigationBarImage = Child<Image>(Node(root, "Navigation Bar"), "Image");
			selfie.bikeImage = Child<Image>(root, "Bike");
			selfie.backdropImage = Child<Image>(root, "Backdrop");
			selfie.backdropImage.gameObject.AddComponent<CanvasGroup>();
			selfie.verticalLayoutGroupGameObject = Node(Node(root, "Frames"), "Content");
			selfie.selectionIndicationSpriteArray = Sprites(2);
			selfie.spinnerPrefab = new GameObject("Dismiss Spinner");
			selfie.spinnerPrefab.AddComponent<ScanModeDownloadIndicator>();
			selfie.spinnerPrefab.AddComponent<Button>();
			Child<Text>(selfie.spinnerPrefab, "Text");
			selfie.layoutElementPrefab = FramePrefab();
		});
		Host.Prefab("Prefabs/SaveImageSuccessPopup", root => {
			var popup = root.AddComponent<SaveImageSuccessPopup>();
			popup.titleText = Child<Text>(root, "Title");
			popup.messageText = Child<Text>(root, "Message");
			popup.facebookButton = Node(root, "Facebook");
			popup.galleryButton = Node(root, "Gallery");
		});
	}

	/// <summary>The AR viewers as their prefabs hold them: the new one downloads its bundle itself, the
	/// audio books' one is opened once the pop's screen has downloaded and unzipped it.</summary>
	static void ArPanelPrefab()
	{
		// Two viewer prefabs: the "New" one gets downloadMode 2, the other 0. The lambda reads the
		// foreach variable, which C# scopes to each iteration, so each prefab keeps its own path.
		foreach (string path in new[] { "Prefabs/AugmentedRealityPanelNew", "Prefabs/AugmentedRealityPanel" })
			Host.Prefab(path, root => {
				var panel = root.AddComponent<AugmentedRealityPanel>();
				panel.downloadMode = path.EndsWith("New") ? 2 : 0;
				panel.isDownloaded = false;
				panel.splashImage = Child<Image>(root, "Splash");
				panel.authorText = Child<Text>(root, "Author");
				panel.authorMessageText = Child<Text>(root, "Author Message");
				panel.viewsValueText = Child<Text>(root, "Views");
				panel.likesValueText = Child<Text>(root, "Likes");
				panel.switchCameraButton = Node(root, "Switch Camera");
				panel.takePhotoButton = Node(root, "Take Photo");
				panel.flashButton = Node(root, "Flash");
				var toggle = Child<SPToggle>(panel.flashButton, "Toggle");
				toggle.image = toggle.gameObject.AddComponent<Image>();
				panel.favouriteListPanel = Node(root, "Favourites");
				panel.authorMessage = Node(root, "Author Message Bar");
				panel.scanInnerPageImage = Child<Image>(root, "Scan Inner Page");
				panel.innerPageMessage = Node(root, "Inner Page Message");
				panel.innerPageAdditionalText = Child<Text>(panel.innerPageMessage, "Additional Text");
				Child<TimerLayout>(panel.innerPageMessage, "Timer").gameObject.AddComponent<Text>();
				panel.playButtonImage = Child<Image>(root, "Play Button");
				panel.videoManagerPrefab = new GameObject("Video Manager").AddComponent<MediaPlayerCtrl>().gameObject;
				panel.playSprite = Sprites(1)[0];
				panel.stopSprite = Sprites(1)[0];
				var list = Child<vbPanalManager>(panel.favouriteListPanel, "List");
				// The favourites list starts inactive. The favourites test activates it to make
				// its cells load.
				list.gameObject.SetActive(false);
				list.tableView = list.gameObject.AddComponent<TableView>();
				list.GetComponent<ScrollRect>().content = (RectTransform)Node(list.gameObject, "Content").transform;
				list.m_cellPrefab = new GameObject("Favourite").AddComponent<vbCell>();
				list.m_cellPrefab.header = Child<Image>(list.m_cellPrefab.gameObject, "Header");
				var selector = Child<VerticalSelector>(root, "Model Selector");
				selector.verticalLayoutGroupGameObject = Node(Node(selector.gameObject, "Scroll"), "Content");
				selector.layoutElementPrefab = FramePrefab();
				selector.selectionIndicationSpriteArray = Sprites(2);
			});
		Host.Prefab("Prefabs/CouponPanel", root => {
			var coupon = root.AddComponent<CouponViewController>();
			coupon.storeCodeInputField = Child<InputField>(root, "Store Code");
			coupon.defaultMessageLocalizedText = Child<Text>(root, "Message").gameObject.AddComponent<LocalizedText>();
		});
	}

	/// <summary>An AR pop of bob's: its detail action's attributes and its bundle (a zip of the data set and the
	/// asset bundle named after the pop).</summary>
	JsonObject ArPop(string popType, string attributes, params (string name, object content)[] bundle)
	{
		// Each call uploads a new zip and adds the user bob. The pop id is always "ar-pop-1",
		// which is also the asset bundle entry name in the zip.
		var zip = Server.AddFile("bundle.zip", Zip(bundle));
		Server.Add("users", new JsonObject { ["username"] = "bob", ["display_name"] = "Bob" });
		var pop = new JsonObject {
			["pop_id"] = "ar-pop-1", ["pop_type"] = popType, ["view_count"] = 3, ["like_count"] = 1,
			["owner"] = "bob",
			["pop_pop_actions"] = new JsonArray(
				new JsonObject { ["pop_action"] = new JsonObject { ["pop_action_type"] = Global.VOCAB_ID_POP_ACTION_DETAIL, ["json_attributes"] = attributes, ["pop_action_contents"] = new JsonArray() } },
				new JsonObject { ["pop_action"] = new JsonObject { ["pop_action_type"] = Global.VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_IOS,
					["pop_action_files"] = new JsonArray(new JsonObject { ["file"] = (string)zip["file_id"] }), ["pop_action_contents"] = new JsonArray() } }) };
		return pop;
	}

	/// <summary>Opens the viewer as the pop's screen does, with the pop as the server stores and sends it; audio
	/// books have the original panel.</summary>
	AugmentedRealityPanel OpenArPop(JsonObject pop, string prefab = "Prefabs/AugmentedRealityPanelNew")
	{
		Server.Add("pops", pop);
		// The pop is fetched back with GET_POP_EXPAND, so the panel gets the node in the shape
		// Server returns. It is set in the push callback, on the new instance.
		var node = SimpleJSON.JSON.Parse(new System.Net.Http.HttpClient().GetStringAsync(Server.Url + "/pops/" + pop["pop_id"] + Global.GET_POP_EXPAND).Result);
		Object.FindObjectOfType<NavigationController>().PushGameObject(prefab, true, null, go => go.GetComponent<AugmentedRealityPanel>().popNode = node);
		return Top<AugmentedRealityPanel>();
	}

	/// <summary>A target of an activated data set, once its handlers have started (registered).</summary>
	static TrackableBehaviour Target(string targetName)
	{
		TrackableBehaviour target = null;
		// The predicate assigns target while polling the state manager. One more frame runs after
		// the trackable appears.
		Until(() => (target = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours().FirstOrDefault(t => t.TrackableName == targetName)) != null);
		Host.Frame();
		return target;
	}

	static TrackableBehaviour Show(string targetName)
	{
		TrackableBehaviour target = Target(targetName);
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		return target;
	}

	void CornerMarkersOnServer()
	{
		// "markers_v2/" is a directory entry. The data set has five targets, which become the
		// corner markers.
		var zip = Server.AddFile("markers_v2.zip", Zip(("markers_v2/", ""), ("markers_v2/TalmeRen.xml", DataSetXml("page1a", "page1b", "flyer2a", "flyer2b", "logo")), ("markers_v2/TalmeRen.dat", "")));
		Server.Add("archives", new JsonObject { ["lastmoddate"] = 1500000000000, ["file_url"] = (string)zip["file_url"] });
	}

	static T Top<T>() where T : Component
	{
		// Null when there is no navigation controller or nothing is on top, so it is safe inside
		// Until predicates.
		var top = Object.FindObjectOfType<NavigationController>()?.topGameObject;
		return top != null ? top.GetComponent<T>() : null;
	}

	static bool Shows(string text)
	{
		// Searches every Text in the scene, so messages can be found wherever the UI puts them.
		return Object.FindObjectsOfType<Text>().Any(t => t.text.Contains(text));
	}

	static GameObject Node(GameObject parent, string name)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform);
		return go;
	}

	[Fact]
	public void MarkerDataSetIsDownloadedUnzippedAndActivated()
	{
		CornerMarkersOnServer();
		CameraScene();
		// The last-modified time is stored only after the marker set is processed, so its presence
		// marks the end.
		Until(() => PlayerPrefs.HasKey("corner_image_marker_lastmoddate"));
		Assert.Equal(1500000000000, Utilities.GetDouble("corner_image_marker_lastmoddate"));
		// The stored path follows the folder inside the zip.
		Assert.Equal("/corner_image_markers/markers_v2", PlayerPrefs.GetString("corner_image_directory_path_key"));
		// Each target gets a "<name>_game_object" with a CornerTrackableEventHandler.
		Assert.NotNull(GameObject.Find("page1a_game_object").GetComponent<CornerTrackableEventHandler>());
		Assert.Null(ARManager.Instance.Download("/corner_image_markers"));
	}

	[Fact]
	public void ScannableDataSetsAreListedAndSwitchedOnTheTabBar()
	{
		var tabBar = CameraScene();
		// Both built-in sets end up active, but only Toy Gallery is listed on the tab bar, and the
		// badge counts that one.
		Until(() => Utilities.IsDataSetActivated("TalmeRen-Toy-Gallery") != null && tabBar.dataSetHorizontalLayoutGroupGameObject.transform.childCount == 1);
		Assert.NotNull(Utilities.IsDataSetActivated("TalmeRen-Roadshow-Peltatec"));
		var element = tabBar.dataSetHorizontalLayoutGroupGameObject.GetComponentInChildren<DataSetLayoutElement>();
		Assert.Equal("Toy Gallery", element.Dataset.name);
		Assert.Same(tabBar.dataSetActivationIndicatorSprites[1], element.activationImage.sprite);
		Assert.Equal("1", tabBar.GetComponentInChildren<MainViewController>().dataSetCountBadge.badge.text);

		// Each tap flips the set's activation and its indicator sprite between index 0 (off) and 1
		// (on).
		element.ButtonTapped();
		Assert.Null(Utilities.IsDataSetActivated("TalmeRen-Toy-Gallery"));
		Assert.Same(tabBar.dataSetActivationIndicatorSprites[0], element.activationImage.sprite);
		element.ButtonTapped();
		Assert.NotNull(Utilities.IsDataSetActivated("TalmeRen-Toy-Gallery"));
		Assert.Same(tabBar.dataSetActivationIndicatorSprites[1], element.activationImage.sprite);
	}

	[Fact]
	public void AGalleryPictureThatCannotBeReadTakesTheSpinnerAway()
	{
		CameraScene();
		// The queued path has no file, so reading it fails. The spinner shown during BrowseImage
		// must still go away.
		ImageVideoContactPicker.AndroidPicker.QueueImage(Application.persistentDataPath + "/missing.jpg");
		ImageVideoContactPicker.AndroidPicker.BrowseImage();
		Assert.True(Spinner.Instance.IsShowing());
		Until(() => !Spinner.Instance.IsShowing());
	}

	[Fact]
	public void LoadingDataSetsLeavesARunningTrackerRunning()
	{
		string folder = Application.persistentDataPath + "/sets";
		Directory.CreateDirectory(folder);
		// Only Sys is listed, as a system set. Broken.xml is not a data set at all.
		File.WriteAllText(folder + "/datasets.json", "[{\"dataset_name\": \"Sys\", \"is_system\": true}]");
		File.WriteAllText(folder + "/Sys.xml", DataSetXml("sys-target"));
		File.WriteAllText(folder + "/Broken.xml", "not a data set");
		// Loading from the folder yields one set. The tracker stays active after this call, after
		// a single load and after a failed one.
		Assert.Single(ARManager.Instance.LoadDataSets(folder));
		Assert.True(Utilities.IsTrackerActive());
		Assert.NotNull(ARManager.Instance.LoadDataSet(folder + "/Sys.xml", VuforiaUnity.StorageType.STORAGE_ABSOLUTE));
		Assert.True(Utilities.IsTrackerActive());
		Assert.Null(ARManager.Instance.LoadDataSet(folder + "/Broken.xml", VuforiaUnity.StorageType.STORAGE_ABSOLUTE));
		Assert.True(Utilities.IsTrackerActive());
	}

	[Fact]
	public void CornerMarkersHoldTheFinderAndSearchAfterTwoSteadySeconds()
	{
		CornerMarkersOnServer();
		var tabBar = CameraScene();
		var main = tabBar.GetComponentInChildren<MainViewController>();
		var finder = main.cropControl.viewFinder.GetComponent<RectTransform>();
		TrackableBehaviour a = Target("page1a"), b = Target("page1b"), logo = Target("logo");
		// The two targets sit at opposite corners at depth 10, and the finder frames the area
		// between them.
		a.transform.position = new Vector3(-1.5f, 2f, 10f);
		b.transform.position = new Vector3(1.5f, -2f, 10f);
		a.SetStatus(TrackableBehaviour.Status.TRACKED);
		// One corner alone does not hide the controls. The second corner of the pair does.
		Assert.True(main.controlsHiddenWhileTracking[0].activeSelf);
		b.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.False(main.controlsHiddenWhileTracking[0].activeSelf);
		Host.Frame();
		Assert.InRange(finder.sizeDelta.x, 490f, 510f);
		Assert.InRange(finder.sizeDelta.y, 655f, 675f);
		// Losing a corner after 50 frames restores the controls. The 100 frames that follow do not
		// trigger a search, so the wait restarts.
		Host.Frames(50);
		b.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		Assert.True(main.controlsHiddenWhileTracking[0].activeSelf);
		Host.Frames(100);
		Assert.False(Object.FindObjectOfType<Main>().IsSearchButtonClick());

		b.SetStatus(TrackableBehaviour.Status.TRACKED);
		// A tracked logo next to the pair does not stop the countdown. No search at 95 frames, a
		// search by 105, and auto snap-and-crop is set.
		logo.SetStatus(TrackableBehaviour.Status.TRACKED);
		Host.Frames(95);
		Assert.False(Object.FindObjectOfType<Main>().IsSearchButtonClick());
		Host.Frames(10);
		Assert.True(Object.FindObjectOfType<Main>().IsSearchButtonClick());
		Assert.True(Object.FindObjectOfType<CornerImageMarkerManager>().isAutoSnapAndCrop);
	}

	[Fact]
	public void CornerMarkersSeenAndLostCountInNoPair()
	{
		CornerMarkersOnServer();
		var main = CameraScene().GetComponentInChildren<MainViewController>();
		// page1a and flyer2b belong to different pairs, and both are lost before page1b shows. So
		// page1b has no tracked partner.
		TrackableBehaviour a = Show("page1a"), b = Show("flyer2b");
		a.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		b.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		Show("page1b");
		Assert.True(main.controlsHiddenWhileTracking[0].activeSelf);
		// 105 frames is past the point where a tracked pair triggers a search, so the missing
		// search shows no pair formed.
		Host.Frames(105);
		Assert.False(Object.FindObjectOfType<Main>().IsSearchButtonClick());
	}

	[Fact]
	public void ScanModeTargetOpensTheSelfieCameraThatTakesAPhoto()
	{
		Server.AddFile("roadshow-frame-1.png", Png(4, 4));
		Server.AddFile("roadshow-frame-2.png", Png(6, 6));
		Server.AddFile("roadshow-frame-1-thumb.png", Png(2, 2));
		Server.AddFile("roadshow-frame-2-thumb.png", Png(2, 2));
		SelfiePrefabs();
		var tabBar = CameraScene();
		// The poster target belongs to the built-in data set. Tracking it pushes the selfie camera
		// and hides the tab bar.
		Show("roadshow-poster");
		SelfieViewController selfie = null;
		Until(() => (selfie = Top<SelfieViewController>()) != null && !tabBar.gameObject.activeSelf);
		Assert.Equal(1001, selfie.data.ImageId);
		// With the screen size set, the two frame thumbnails load and a backdrop is shown.
		Host.ScreenSize(192, 108);
		Until(() => selfie.verticalLayoutGroupGameObject.transform.childCount == 2 && selfie.backdropImage.sprite != null);
		var frames = selfie.verticalLayoutGroupGameObject.GetComponentsInChildren<SelfieFrameThumbnailLayoutElement>();
		Until(() => frames.All(f => f.image.sprite != null));

		// Picks the frame that is not selected. Selecting it swaps the backdrop: index 0 gives
		// frame 1 (4 px wide), index 1 gives frame 2 (4 + 2 = 6 px).
		var other = frames.First(f => f.selectionIndicationImage.sprite == selfie.selectionIndicationSpriteArray[0]);
		other.ButtonTapped();
		Assert.Same(selfie.selectionIndicationSpriteArray[1], other.selectionIndicationImage.sprite);
		Until(() => selfie.backdropImage.sprite != null && selfie.backdropImage.sprite.texture.width == 4 + 2 * other.Index);
		// Taking the photo saves one file under DCIM/TalmeRen and shows the success popup.
		selfie.CameraButtonTapped();
		Until(() => Object.FindObjectOfType<SaveImageSuccessPopup>() != null);
		Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "DCIM/TalmeRen")));
	}

	[Fact]
	public void ArPopShowsItsModelOnTheTargetTakesAPhotoAndProceedsToTheCoupon()
	{
		var coupon = Server.Add("pops", new JsonObject { ["pop_type"] = Global.VOCAB_ID_LUCKY_DRAW });
		Host.Prefab("robot", root => Child<Animator>(root, "Body"));
		ArPanelPrefab();
		SelfiePrefabs();
		CameraScene();
		// On a 108 × 192 screen, the touch at (54, 96) is the centre, in line with the model
		// placed at (0, 0, 10).
		Host.ScreenSize(108, 192);
		var panel = OpenArPop(ArPop(Global.VOCAB_ID_AUGMENTED_REALITY, "{\"coupon_pop_id\": \"" + coupon["pop_id"] + "\", \"items\": [" +
			"{\"model_name\": \"robot\", \"logo\": \"robot-logo.png\", \"scale_x\": 2, \"scale_y\": 2, \"scale_z\": 2, \"col_size_x\": 2, \"col_size_y\": 2, \"col_size_z\": 2, " +
			"\"animations\": [\"wave\"], \"triggers\": [{\"trigger_name\": \"on_click\", \"animation_name\": \"wave\"}]}, {\"model_name\": \"cat\", \"logo\": \"cat-logo.png\"}]}",
			("shop.xml", DataSetXml("robot-marker")), ("shop.dat", ""), ("ar-pop-1", "robot\ncat\nrobot-logo.png\ncat-logo.png")));
		Assert.Equal("Bob", panel.authorText.text);
		var target = Target("robot-marker");
		target.transform.position = new Vector3(0f, 0f, 10f);
		Transform model = null;
		Until(() => target.GetComponent<DefaultTrackableEventHandler>() != null);
		var logos = panel.GetComponentInChildren<VerticalSelector>().GetComponentsInChildren<SelfieFrameThumbnailLayoutElement>();
		Assert.Equal(2, logos.Length);
		// The first item may already be placed. Its logo is tapped only if it is not.
		if (target.transform.Find("robot(Clone)") == null)
			logos[0].ButtonTapped();
		Until(() => (model = target.transform.Find("robot(Clone)")) != null);
		// The item's scale_x of 2 is applied to the model.
		Assert.Equal(2f, model.localScale.x);
		// The bundle's data set, shop.xml in the zip, is stored under the pop id.
		Assert.True(File.Exists(Application.persistentDataPath + "/ar/bundle/ar-pop-1.xml"));
		Host.Frame();
		// Losing the target disables the model's collider, and tracking it again enables it.
		// Touches only reach a model that is on screen.
		target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		Assert.False(model.GetComponent<BoxCollider>().enabled);
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.True(model.GetComponent<BoxCollider>().enabled);
		Host.Touches(new Touch { phase = TouchPhase.Began, position = new Vector2(54f, 96f) });
		Host.Frame();
		// Touching the model fires the animation trigger configured for "on_click".
		Assert.True(model.GetComponentInChildren<Animator>().GetBool("Touch Trigger"));

		logos[1].ButtonTapped();
		// Picking the second logo destroys the robot, which Unity then compares equal to null, and
		// places the cat.
		Until(() => target.transform.Find("cat(Clone)") != null && model == null);

		panel.TakePhotoButtonTapped();
		// The photo leads to the coupon screen for coupon_pop_id and saves one jpg.
		Until(() => Top<CouponViewController>() != null && Object.FindObjectOfType<SaveImageSuccessPopup>() != null);
		Assert.Equal((string)coupon["pop_id"], Top<CouponViewController>().popNode["pop_id"].Value);
		Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "DCIM/TalmeRen"), "*.jpg"));
	}

	[Fact]
	public void ArVideoPlaysOnItsTargetWithTheViewersControls()
	{
		ArPanelPrefab();
		CameraScene();
		// The 64-byte mp4 only needs to exist in the bundle.
		var panel = OpenArPop(ArPop(Global.VOCAB_ID_AR_VIDEO, "{}", ("clip.xml", DataSetXml("clip-marker")), ("clip.dat", ""), ("clip.mp4", new byte[64])));
		var target = Target("clip-marker");
		Until(() => target.GetComponent<DefaultTrackableEventHandler>() != null);
		Host.Frame();
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		var video = GameObject.Find("clip-marker").GetComponent<MediaPlayerCtrl>();
		Until(() => video.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING);
		Host.Frames(2);
		// The player is placed under the target, and the viewer's author text stays visible while
		// it plays.
		Assert.Same(target.transform, video.transform.parent);
		Assert.True(panel.authorText.gameObject.activeInHierarchy);
	}

	[Fact]
	public void AudioBookNarratesThePageItsTargetShows()
	{
		ArPanelPrefab();
		CameraScene();
		var bundle = new (string, object)[] { ("book.xml", DataSetXml("page1", "page2")), ("book.dat", ""), ("page1.mp3", Wav(1f)), ("page2.mp3", Wav(1f)) };
		var pop = ArPop(Global.VOCAB_ID_AUDIO_BOOK, "{\"title\": \"Tales\"}", bundle);
		Directory.CreateDirectory(Application.persistentDataPath + "/audio_books");
		// The original panel expects the bundle already downloaded and unzipped under audio_books,
		// so the test does that first.
		File.WriteAllBytes(Application.persistentDataPath + "/audio_books/bundle.zip", Zip(bundle));
		ARManager.Instance.Unzip(Application.persistentDataPath + "/audio_books/bundle.zip");
		((JsonArray)pop["pop_pop_actions"]).Add(new JsonObject { ["pop_action"] = new JsonObject { ["pop_action_type"] = Global.VOCAB_ID_POP_ACTION_AUDIO_BOOK_PAGE,
			["json_attributes"] = "{\"page_number\": 1, \"additional_text\": \"Once upon a time\", \"image_id\": \"page1\"}", ["pop_action_contents"] = new JsonArray() } });
		var panel = OpenArPop(pop, "Prefabs/AugmentedRealityPanel");
		TrackableBehaviour page1 = Target("page1"), page2 = Target("page2");
		Until(() => page2.GetComponent<ImageTargetPlayAudio>() != null);
		Host.Frame();

		page1.SetStatus(TrackableBehaviour.Status.TRACKED);
		var narration = page1.GetComponent<ImageTargetPlayAudio>();
		Until(() => narration.IsPlaying());
		Assert.Equal(1f, page1.GetComponent<AudioSource>().clip.length);
		Assert.Equal("Once upon a time", panel.innerPageAdditionalText.text);
		// While narration plays, the play button shows the stop sprite. Each tap then pauses or
		// resumes.
		Assert.Same(panel.stopSprite, panel.playButtonImage.sprite);
		panel.PlayButtonTapped();
		Assert.False(narration.IsPlaying());
		panel.PlayButtonTapped();
		Until(() => narration.IsPlaying());

		page2.SetStatus(TrackableBehaviour.Status.TRACKED);
		// Tracking another page stops the first narration at once. The second one's 1-second clip
		// plays and ends.
		Assert.False(narration.IsPlaying());
		Until(() => page2.GetComponent<ImageTargetPlayAudio>().IsPlaying());
		Until(() => !page2.GetComponent<ImageTargetPlayAudio>().IsPlaying());
	}

	[Fact]
	public void ArCollectionAddsFavouritesThatItsListShowsAndDeletes()
	{
		Host.Prefab("Prefabs/ARPlane", root => {
			// The plane's 100 × 100 collider and the button's 20 × 20 collider are what the screen
			// touches hit.
			root.AddComponent<BoxCollider>().size = new Vector3(100f, 100f, 1f);
			Child<MeshRenderer>(root, "Mesh");
		});
		Host.Prefab("Prefabs/AddToFavourListButton", root => {
			root.AddComponent<BoxCollider>().size = new Vector3(20f, 20f, 1f);
			root.AddComponent<MeshRenderer>();
			Child<MeshRenderer>(root, "Text");
		});
		ArPanelPrefab();
		CameraScene();
		// ann's favourite from another collection, which this collection's list leaves out
		Server.Add("user_favoured_ar_file_contents", new JsonObject { ["user"] = "ann", ["ar_file_content"] = new JsonObject { ["ar_file_content_id"] = "mug-elsewhere", ["marker_name"] = "mug" } });
		Host.ScreenSize(108, 192);
		var pop = ArPop(Global.VOCAB_ID_AR_POP_COLLECTION, "{}", ("gallery.xml", DataSetXml("toy")), ("gallery.dat", ""), ("toy.png", Png(3, 3)), ("toy-bundle", "assets/toy.prefab"));
		((JsonArray)pop["pop_pop_actions"][0]["pop_action"]["pop_action_contents"]).Add(new JsonObject { ["ar_file_content"] = new JsonObject {
			["ar_file_content_id"] = "content-1", ["marker_name"] = "toy", ["file_name"] = "toy-bundle", ["file_type"] = "assetbundle", ["json_attributes"] = "{\"model_name\": \"toy\"}" } });
		var panel = OpenArPop(pop);
		var target = Target("toy");
		// Depth 200 keeps the plane and button small enough that the centre touch and the
		// off-centre touch hit different ones.
		target.transform.position = new Vector3(0f, 0f, 200f);
		// Waits for the handler and for the one content's thumbnail texture before tracking.
		Until(() => target.GetComponentInChildren<DefaultTrackableEventHandler>() != null && panel.planeTexture2DList.Count == 1);
		Host.Frame();
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.True(panel.favouriteListPanel.activeSelf);

		// Releasing a touch on the centre button adds this content as a favourite, with content-1
		// second on Server, and removes the button.
		Host.Touches(new Touch { phase = TouchPhase.Ended, position = new Vector2(54f, 96f) });
		Until(() => Server.All("user_favoured_ar_file_contents").Count == 2 && GameObject.Find("ARButton") == null);
		Assert.Equal("content-1", (string)Server.All("user_favoured_ar_file_contents")[1]["ar_file_content"]);
		target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		// Tracking the target again brings the button back.
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.NotNull(GameObject.Find("ARButton"));

		var list = panel.favouriteListPanel.GetComponentInChildren<vbPanalManager>(true);
		list.gameObject.SetActive(true);
		vbCell cell = null;
		Until(() => (cell = list.GetComponentInChildren<vbCell>()) != null);
		// Only this collection's favourite is listed. Its header is toy.png, 3 px wide.
		Assert.Equal(3, cell.header.sprite.texture.width);
		cell.ButtonTapped();
		// Tapping the cell deletes that favourite, leaving only the other collection's.
		Until(() => Server.All("user_favoured_ar_file_contents").Count == 1 && list.GetComponentInChildren<vbCell>() == null);

		// A touch right of centre shows the toy model and removes the plane.
		Host.Touches(new Touch { phase = TouchPhase.Ended, position = new Vector2(80f, 96f) });
		Host.Frame();
		Until(() => target.GetComponentInChildren<Transform>(true).Find("toy(Clone)").gameObject.activeSelf && GameObject.Find("ARPlane") == null);
	}

	[Fact]
	public void DownloadsAreQueuedAndKeptInTheirCaches()
	{
		string a = (string)Server.AddFile("a.png", Png(5, 5))["file_url"], b = (string)Server.AddFile("b.png", Png(7, 7))["file_url"];
		string note = (string)Server.AddFile("note.wav", Wav(0.5f))["file_url"];
		MainScene();
		var manager = new GameObject("Download Manager").AddComponent<DownloadManager>();
		var images = Enumerable.Range(0, 3).Select(i => Child<RawImage>(manager.gameObject, "Image " + i)).ToArray();
		var cell = new GameObject("Cell").AddComponent<ImageCell>();
		cell.aspectImage = Child<RawImage>(cell.gameObject, "Image");
		cell.aspectImage.gameObject.AddComponent<CanvasRenderer>();
		var fetcher = new GameObject("Audio").AddComponent<AudioClipFetcher>();
		AudioClip clip = null;
		Host.Frame();

		ListViewDownloader.DownloadImageByPathStatic(images[0], a, 0, "/thumbs/", null, manager);
		ListViewDownloader.DownloadImageByPathStatic(images[1], b, 1, "/thumbs/", null, manager);
		// Four loads run at once: two thumbnails into "/thumbs/", the cell into "/cells/" and the
		// audio into "/audio/".
		cell.StartCoroutine(cell.SetImage(b, "/cells/"));
		fetcher.StartCoroutine(fetcher.FetchAudio(note, c => clip = c));
		Until(() => images[0].texture != null && images[1].texture != null && cell.aspectImage.texture != null && clip != null);
		Assert.Equal(new[] { 5, 7 }, images.Take(2).Select(i => i.texture.width));
		Assert.Equal(0.5f, clip.length);
		Assert.True(File.Exists(Application.persistentDataPath + "/audio/note.wav"));

		// With Server stopped, image 2 and the cell can only come from the caches written above: a
		// at 5 px and b at 7 px.
		Server.Stop();
		ListViewDownloader.DownloadImageByPathStatic(images[2], a, 2, "/thumbs/", null, manager);
		cell.StartCoroutine(cell.SetImage(b, "/cells/"));
		Until(() => images[2].texture != null && cell.aspectImage.texture != null);
		Assert.Equal(5, images[2].texture.width);
		Assert.Equal(7, cell.aspectImage.texture.width);
	}

	[Fact]
	public void ScanModeDataSetsFromTheServerFollowTheirRules()
	{
		var sets = new JsonArray(
			new JsonObject { ["dataset_name"] = "Open", ["name"] = "Open", ["auto_activate"] = true, ["icon_url"] = (string)Server.AddFile("open.png", Png(3, 3))["file_url"] },
			new JsonObject { ["dataset_name"] = "Expired", ["name"] = "Expired", ["auto_activate"] = true, ["end_date"] = 1000 },
			new JsonObject { ["dataset_name"] = "Later", ["name"] = "Later", ["auto_activate"] = true, ["start_date"] = 4102444800000 },
			new JsonObject { ["dataset_name"] = "Elsewhere", ["name"] = "Elsewhere", ["auto_activate"] = true, ["latitude"] = 22.3, ["longitude"] = 114.2, ["radius"] = 500 },
			new JsonObject { ["dataset_name"] = "Staff", ["name"] = "Staff", ["auto_activate"] = true, ["permitted_users"] = new JsonArray("bob") },
			new JsonObject { ["dataset_name"] = "OnRequest", ["name"] = "On request" });
		var names = new[] { "Open", "Expired", "Later", "Elsewhere", "Staff", "OnRequest" };
		var zip = Server.AddFile("sets_v3.zip", Zip(names.Select(n => (n + ".xml", (object)DataSetXml(n + "-target"))).Append(("datasets.json", sets.ToJsonString())).ToArray()));
		Server.Add("scan_mode_datasets_android", new JsonObject { ["lastmoddate"] = 1600000000000, ["file_url"] = (string)zip["file_url"] });
		var tabBar = CameraScene();
		Until(() => Utilities.GetDouble("selfie_image_marker_lastmoddate") == 1600000000000 && Utilities.IsDataSetActivated("Open") != null);
		Assert.Equal(new[] { "Open" }, names.Where(n => Utilities.IsDataSetActivated(n) != null));
		// Once the server's sets are loaded, the built-in set is deactivated.
		Assert.Null(Utilities.IsDataSetActivated("TalmeRen-Roadshow-Peltatec"));
		Until(() => tabBar.dataSetHorizontalLayoutGroupGameObject.transform.childCount == 2);
		var elements = tabBar.dataSetHorizontalLayoutGroupGameObject.GetComponentsInChildren<DataSetLayoutElement>();
		// Only sets the user may use are listed, so Expired, Later, Elsewhere and Staff are left
		// out.
		Assert.Equal(new[] { "Open", "OnRequest" }, elements.Select(e => e.Dataset.dataset_name));
		// The icon is shown and kept under dataset_thumbnails by its file name.
		Until(() => elements[0].dataSetImage.sprite != null && File.Exists(Application.persistentDataPath + "/dataset_thumbnails/open.png"));
		Assert.True(Shows("Open" + LanguageManager.Instance.Get("ScannableEnabled")));
	}

	[Fact]
	public void ScanModeDownloadErrorsReachTheTabBar()
	{
		Server.Add("scan_mode_datasets_android", new JsonObject { ["lastmoddate"] = 1600000000000, ["file_url"] = Server.Url + "/files/none/sets.zip" });
		CameraScene();
		Until(() => Shows(LanguageManager.Instance.Get("FailDownloadScanModeFileMessage")));
		// After the failed download no last-modified time is stored.
		Assert.False(PlayerPrefs.HasKey("selfie_image_marker_lastmoddate"));
	}

	[Fact]
	public void ScanModeEffectPlaysBeforeTheSelfieCameraThatDismissesItselfAndIsKeptForTheNextTime()
	{
		var effect = Server.AddFile("sparkle.bundle", Encoding.UTF8.GetBytes("assets/sparkle.prefab"));
		// The entry shows the effect for 1 second at local (0, 1, 0), then opens the selfie camera
		// for image 7, which dismisses itself after 2 seconds.
		string entries = new JsonArray(new JsonObject { ["target_name"] = "fx-target", ["image_id"] = 7, ["should_show_selfie_camera"] = true, ["dismiss_after_seconds"] = 2,
			["effect_path"] = (string)effect["file_url"], ["effect_duration"] = 1, ["effect_pos"] = new JsonArray(0, 1, 0) }).ToJsonString();
		var zip = Server.AddFile("fx.zip", Zip(("datasets.json", "[{\"dataset_name\": \"Fx\", \"is_system\": true}]"), ("Fx.xml", DataSetXml("fx-target")), ("Fx.json", entries)));
		Server.Add("scan_mode_datasets_android", new JsonObject { ["lastmoddate"] = 1600000000000, ["file_url"] = (string)zip["file_url"] });
		SelfiePrefabs();
		var tabBar = CameraScene();
		Until(() => Utilities.IsDataSetActivated("Fx") != null);
		var target = Show("fx-target");
		Transform sparkle = null;
		Until(() => (sparkle = target.transform.Find("sparkle(Clone)")) != null);
		Assert.Equal(new Vector3(0f, 1f, 0f), sparkle.localPosition);
		// The selfie camera waits until the effect ends and is removed.
		Assert.Null(Top<SelfieViewController>());
		Until(() => Top<SelfieViewController>() != null && sparkle == null && !tabBar.gameObject.activeSelf);
		Assert.Equal(7, Top<SelfieViewController>().data.ImageId);

		Until(() => tabBar.gameObject.activeSelf && Top<TabBarViewController>() != null);
		// Once the tab bar is back, Server is stopped, so tracking the target again must play the
		// effect from its cached copy.
		Server.Stop();
		target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		Until(() => target.transform.Find("sparkle(Clone)") != null);
	}
}

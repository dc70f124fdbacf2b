// Tests of the AR and scanning jobs (issue 10): marker and scan-mode data sets, corner markers, the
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
using Object = UnityEngine.Object;

public class ArTests : JobTest
{
	/// <summary>The Vuforia stand-in lives as long as the process, as the SDK does: earlier tests' data sets go.</summary>
	public ArTests()
	{
		var tracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		foreach (var dataSet in tracker.GetDataSets())
			tracker.DestroyDataSet(dataSet, false);
		tracker.Start();
	}

	/// <summary>The scene's objects are switched off, so their scripts leave the static tracking events.</summary>
	public override void Dispose()
	{
		foreach (var go in Object.FindObjectsOfType<GameObject>())
			go.SetActive(false);
		base.Dispose();
	}

	/// <summary>The signed-in camera scene: the marker managers (each with its ARManager), Main, and
	/// the tab bar Main pushes, with its camera tab "MainPanel".</summary>
	TabBarViewController CameraScene()
	{
		PlayerPrefs.SetInt("has_shown_tutorial", 1);
		Host.Prefab("Prefabs/TabBar", root => {
			var tabBar = root.AddComponent<TabBarViewController>();
			tabBar.flashButtonImageComponent = root.AddComponent<Image>();
			var flash = Child<SPToggle>(root, "Flash");
			flash.image = flash.gameObject.AddComponent<Image>();
			tabBar.dataSetHorizontalLayoutGroupGameObject = Node(Node(root, "H"), "Sets");
			tabBar.dataSetVerticalLayoutGroupGameObject = Node(Node(root, "V"), "Sets");
			tabBar.dataSetActivationIndicatorSprites = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero), Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) };
			tabBar.dataSetLayoutElementPrefab = new GameObject("DataSetLayoutElement");
			var element = tabBar.dataSetLayoutElementPrefab.AddComponent<DataSetLayoutElement>();
			element.dataSetImage = Child<Image>(element.gameObject, "Icon");
			element.activationImage = Child<Image>(element.gameObject, "Activation");
			var main = Child<MainViewController>(root, "MainPanel");
			main.dataSetCountBadge = Child<Badge>(main.gameObject, "Sets Badge");
			main.dataSetCountBadge.badge = Child<Text>(main.dataSetCountBadge.gameObject, "Text");
			main.messageCountBadge = Child<Badge>(main.gameObject, "Messages Badge");
			main.messageCountBadge.badge = Child<Text>(main.messageCountBadge.gameObject, "Text");
			main.scanModeLoadingIndicator = Node(main.gameObject, "Loading");
			main.controlsHiddenWhileTracking = new[] { Node(main.gameObject, "Camera Mode Selector") };
			main.cropControl = Child<CropControl>(main.gameObject, "Crop");
			main.cropControl.viewFinderParent = Node(main.cropControl.gameObject, "Finder Area");
			main.cropControl.viewFinder = Node(main.cropControl.viewFinderParent, "View Finder");
		});
		new GameObject("Device Change").AddComponent<DeviceChange>();
		new GameObject("Corner Image Marker Manager").AddComponent<ARManager>().gameObject.AddComponent<CornerImageMarkerManager>();
		new GameObject("Selfie Image Marker Manager").AddComponent<ARManager>().gameObject.AddComponent<SelfieImageMarkerManager>();
		SignIn("ann");
		MainScene();
		Until(() => Utilities.IsDataSetActivated("TalmeRen-Roadshow-Peltatec") != null);
		return Object.FindObjectOfType<TabBarViewController>();
	}

	static byte[] Zip(params (string name, string text)[] entries)
	{
		var bytes = new MemoryStream();
		using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
			foreach (var (name, text) in entries)
				using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
					writer.Write(text);
		return bytes.ToArray();
	}

	static string DataSetXml(params string[] targets)
	{
		return "<?xml version=\"1.0\"?><QCARConfig><Tracking>" + string.Concat(targets.Select(t => "<ImageTarget name=\"" + t + "\" size=\"1 1\" />")) + "</Tracking></QCARConfig>";
	}

	static Sprite[] Sprites(int count)
	{
		return Enumerable.Range(0, count).Select(i => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero)).ToArray();
	}

	static byte[] Png(int width, int height)
	{
		return new Texture2D(width, height).EncodeToPNG();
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
			selfie.layoutElementPrefab = new GameObject("Frame");
			selfie.layoutElementPrefab.AddComponent<LayoutElement>();
			var frame = selfie.layoutElementPrefab.AddComponent<SelfieFrameThumbnailLayoutElement>();
			frame.image = selfie.layoutElementPrefab.AddComponent<Image>();
			frame.selectionIndicationImage = Child<Image>(selfie.layoutElementPrefab, "Selection");
			frame.webImage = selfie.layoutElementPrefab.AddComponent<WebImageBehaviour>();
			frame.webImage.image = frame.image;
		});
		Host.Prefab("Prefabs/SaveImageSuccessPopup", root => {
			var popup = root.AddComponent<SaveImageSuccessPopup>();
			popup.titleText = Child<Text>(root, "Title");
			popup.messageText = Child<Text>(root, "Message");
			popup.facebookButton = Node(root, "Facebook");
			popup.galleryButton = Node(root, "Gallery");
		});
	}

	/// <summary>The AR viewer as Prefabs/AugmentedRealityPanelNew holds it: it downloads its bundle itself.</summary>
	static void ArPanelPrefab()
	{
		Host.Prefab("Prefabs/AugmentedRealityPanelNew", root => {
			var panel = root.AddComponent<AugmentedRealityPanel>();
			panel.downloadMode = 2;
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
		});
		Host.Prefab("Prefabs/CouponPanel", root => {
			var coupon = root.AddComponent<CouponViewController>();
			coupon.storeCodeInputField = Child<InputField>(root, "Store Code");
			coupon.defaultMessageLocalizedText = Child<Text>(root, "Message").gameObject.AddComponent<LocalizedText>();
		});
	}

	/// <summary>An AR pop as the server gives it: its detail action's attributes and its bundle (a zip of the
	/// data set and the asset bundle named after the pop).</summary>
	SimpleJSON.JSONNode ArPop(string popType, string attributes, params (string name, string text)[] bundle)
	{
		var zip = Server.AddFile("robot-pack.zip", Zip(bundle));
		var pop = new JsonObject {
			["pop_id"] = "ar-pop-1", ["pop_type"] = popType, ["view_count"] = 3, ["like_count"] = 1,
			["owner"] = new JsonObject { ["username"] = "bob", ["display_name"] = "Bob" },
			["pop_pop_actions"] = new JsonArray(
				new JsonObject { ["pop_action"] = new JsonObject { ["pop_action_type"] = Global.VOCAB_ID_POP_ACTION_DETAIL, ["json_attributes"] = attributes, ["pop_action_contents"] = new JsonArray() } },
				new JsonObject { ["pop_action"] = new JsonObject { ["pop_action_type"] = Global.VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_IOS,
					["pop_action_files"] = new JsonArray(new JsonObject { ["file"] = new JsonObject { ["file_url"] = (string)zip["file_url"] } }), ["pop_action_contents"] = new JsonArray() } }) };
		return SimpleJSON.JSON.Parse(pop.ToJsonString());
	}

	static AugmentedRealityPanel OpenArPop(SimpleJSON.JSONNode pop)
	{
		Object.FindObjectOfType<NavigationController>().PushGameObject("Prefabs/AugmentedRealityPanelNew", true, null, go => go.GetComponent<AugmentedRealityPanel>().popNode = pop);
		return Top<AugmentedRealityPanel>();
	}

	/// <summary>A target of an activated data set, once its handlers have started (registered).</summary>
	static TrackableBehaviour Target(string targetName)
	{
		TrackableBehaviour target = null;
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
		var zip = Server.AddFile("markers_v2.zip", Zip(("markers_v2/", ""), ("markers_v2/TalmeRen.xml", DataSetXml("page1a", "page1b")), ("markers_v2/TalmeRen.dat", "")));
		Server.Add("archives", new JsonObject { ["lastmoddate"] = 1500000000000, ["file_url"] = (string)zip["file_url"] });
	}

	static T Top<T>() where T : Component
	{
		var top = Object.FindObjectOfType<NavigationController>()?.topGameObject;
		return top != null ? top.GetComponent<T>() : null;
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
		Until(() => PlayerPrefs.HasKey("corner_image_marker_lastmoddate"));
		Assert.Equal(1500000000000, Utilities.GetDouble("corner_image_marker_lastmoddate"));
		Assert.Equal("/corner_image_markers/markers_v2", PlayerPrefs.GetString("corner_image_directory_path_key"));
		Assert.NotNull(GameObject.Find("page1a_game_object").GetComponent<CornerTrackableEventHandler>());
	}

	[Fact]
	public void CornerMarkersHoldTheFinderAndSearchAfterTwoSteadySeconds()
	{
		CornerMarkersOnServer();
		var tabBar = CameraScene();
		var main = tabBar.GetComponentInChildren<MainViewController>();
		var finder = main.cropControl.viewFinder.GetComponent<RectTransform>();
		TrackableBehaviour a = Target("page1a"), b = Target("page1b");
		a.transform.position = new Vector3(-1.5f, 2f, 10f);
		b.transform.position = new Vector3(1.5f, -2f, 10f);
		a.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.True(main.controlsHiddenWhileTracking[0].activeSelf);
		b.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.False(main.controlsHiddenWhileTracking[0].activeSelf);
		Host.Frame();
		Assert.InRange(finder.sizeDelta.x, 490f, 510f);
		Assert.InRange(finder.sizeDelta.y, 655f, 675f);
		Host.Frames(50);
		b.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		Assert.True(main.controlsHiddenWhileTracking[0].activeSelf);
		Host.Frames(100);
		Assert.False(Object.FindObjectOfType<Main>().IsSearchButtonClick());

		b.SetStatus(TrackableBehaviour.Status.TRACKED);
		Host.Frames(95);
		Assert.False(Object.FindObjectOfType<Main>().IsSearchButtonClick());
		Host.Frames(10);
		Assert.True(Object.FindObjectOfType<Main>().IsSearchButtonClick());
		Assert.True(Object.FindObjectOfType<CornerImageMarkerManager>().isAutoSnapAndCrop);
	}

	[Fact]
	public void ArPopShowsItsModelOnTheTargetTakesAPhotoAndProceedsToTheCoupon()
	{
		var coupon = Server.Add("pops", new JsonObject { ["pop_type"] = Global.VOCAB_ID_LUCKY_DRAW });
		ArPanelPrefab();
		SelfiePrefabs();
		CameraScene();
		Host.ScreenSize(108, 192);
		var panel = OpenArPop(ArPop(Global.VOCAB_ID_AUGMENTED_REALITY, "{\"model_name\": \"robot\", \"scale_x\": 2, \"coupon_pop_id\": \"" + coupon["pop_id"] + "\"}",
			("shop.xml", DataSetXml("robot-marker")), ("shop.dat", ""), ("ar-pop-1", "assets/robot.prefab")));
		Assert.Equal("Bob", panel.authorText.text);
		var target = Target("robot-marker");
		Transform model = null;
		Until(() => (model = target.transform.Find("robot(Clone)")) != null && target.GetComponent<DefaultTrackableEventHandler>() != null);
		Assert.Equal(2f, model.localScale.x);
		Assert.True(File.Exists(Application.persistentDataPath + "/ar/robot-pack/ar-pop-1.xml"));
		Host.Frame();
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		Assert.True(model.GetComponent<BoxCollider>().enabled);
		target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		Assert.False(model.GetComponent<BoxCollider>().enabled);
		target.SetStatus(TrackableBehaviour.Status.TRACKED);

		panel.TakePhotoButtonTapped();
		Until(() => Top<CouponViewController>() != null && Object.FindObjectOfType<SaveImageSuccessPopup>() != null);
		Assert.Equal((string)coupon["pop_id"], Top<CouponViewController>().popNode["pop_id"].Value);
		Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "DCIM/TalmeRen"), "*.jpg"));
	}

	[Fact]
	public void ScannableDataSetsAreListedAndSwitchedOnTheTabBar()
	{
		var tabBar = CameraScene();
		Until(() => Utilities.IsDataSetActivated("TalmeRen-Toy-Gallery") != null && tabBar.dataSetHorizontalLayoutGroupGameObject.transform.childCount == 1);
		Assert.NotNull(Utilities.IsDataSetActivated("TalmeRen-Roadshow-Peltatec"));
		var element = tabBar.dataSetHorizontalLayoutGroupGameObject.GetComponentInChildren<DataSetLayoutElement>();
		Assert.Equal("Toy Gallery", element.Dataset.name);
		Assert.Same(tabBar.dataSetActivationIndicatorSprites[1], element.activationImage.sprite);
		Assert.Equal("1", tabBar.GetComponentInChildren<MainViewController>().dataSetCountBadge.badge.text);

		element.ButtonTapped();
		Assert.Null(Utilities.IsDataSetActivated("TalmeRen-Toy-Gallery"));
		Assert.Same(tabBar.dataSetActivationIndicatorSprites[0], element.activationImage.sprite);
		element.ButtonTapped();
		Assert.NotNull(Utilities.IsDataSetActivated("TalmeRen-Toy-Gallery"));
		Assert.Same(tabBar.dataSetActivationIndicatorSprites[1], element.activationImage.sprite);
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
		Show("roadshow-poster");
		SelfieViewController selfie = null;
		Until(() => (selfie = Top<SelfieViewController>()) != null && !tabBar.gameObject.activeSelf);
		Assert.Equal(1001, selfie.data.ImageId);
		Host.ScreenSize(192, 108);
		Until(() => selfie.verticalLayoutGroupGameObject.transform.childCount == 2 && selfie.backdropImage.sprite != null);
		var frames = selfie.verticalLayoutGroupGameObject.GetComponentsInChildren<SelfieFrameThumbnailLayoutElement>();
		Until(() => frames.All(f => f.image.sprite != null));

		var other = frames.First(f => f.selectionIndicationImage.sprite == selfie.selectionIndicationSpriteArray[0]);
		other.ButtonTapped();
		Assert.Same(selfie.selectionIndicationSpriteArray[1], other.selectionIndicationImage.sprite);
		Until(() => selfie.backdropImage.sprite != null && selfie.backdropImage.sprite.texture.width == 4 + 2 * other.Index);
		selfie.CameraButtonTapped();
		Until(() => Object.FindObjectOfType<SaveImageSuccessPopup>() != null);
		Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "DCIM/TalmeRen")));
	}
}

// Helpers, widgets and example scripts, each driven the way the host drives it.
using System.Linq;
using System.Text.Json.Nodes;
using TouchScript.Gestures;
using TouchScript.Hit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Drives widgets, helpers and example scripts one test at a time, inside the fresh world, backend
/// and data folder that JobTest gives each test. Each test builds only the objects and inspector
/// fields its script reads, then steps frames, input, touches, screen changes or scene loads
/// through Host and checks the result. Static events and singletons outlive a test's objects, so a
/// test that hooks a static event unhooks it in a finally block. The backend test seeds the server
/// with Server.Add and Server.AddFile before it starts the search.
/// </summary>
public class WidgetTests : JobTest
{
	[Fact]
	public void BlurSpreadsAPixelOffTheMainThreadAndCallsBackOnIt()
	{
		// A black 9×9 image with one white pixel at the centre (4, 4), so any spreading shows as a
		// darker centre and a lit neighbour.
		var image = new Texture2D(9, 9);
		image.SetPixels(Enumerable.Repeat(Color.black, 81).ToArray());
		image.SetPixel(4, 4, Color.white);
		var blur = new GameObject("Blur").AddComponent<SPBlurEffect>();
		Texture2D result = null;
		// The test thread's id is kept so the callback's thread can be compared with it once Until
		// has pumped frames on this same thread.
		int thread = System.Environment.CurrentManagedThreadId, calledOn = -1;
		blur.Blur(image, 2, 1, texture => { result = texture; calledOn = System.Environment.CurrentManagedThreadId; });
		Until(() => result != null);
		Assert.Equal(thread, calledOn);
		Assert.True(result.GetPixel(4, 4).r < 1f);
		Assert.True(result.GetPixel(5, 4).r > 0f);

		// MainScene gives Main its camera and canvas; mBlur is set by hand because nothing in the
		// built scene fills that field.
		Main main = MainScene();
		main.mBlur = main.gameObject.AddComponent<UnityStandardAssets.ImageEffects.Blur>();
		main.BlurScreen(true);
		Assert.True(main.mBlur.enabled);
	}

	[Fact]
	public void EmailListExampleFillsSortsAndSelects()
	{
		var listObject = new GameObject("List View");
		listObject.AddComponent<Image>();
		var list = listObject.AddComponent<Endgame.ListView>();
		var tester = new GameObject("Tester").AddComponent<Examples.ListViewTester_Email>();
		tester.ListView = list;
		// A frame runs before the data is added, so the tester's start-up code has run by then.
		Host.Frame();
		tester.publicAddTestData();
		Host.Frame();
		Assert.Equal(10, list.Items.Count);

		// The column header and item rows are looked up by the child names the list view gives
		// them at runtime.
		listObject.transform.Find("Column 0").GetComponent<Button>().onClick.Invoke();
		Assert.NotNull(list.ListViewItemSorter);
		Host.Frame();
		listObject.transform.Find("Item 3").GetComponent<Button>().onClick.Invoke();
		tester.OnChangeItemBackgroundColorButtonClicked();
		Assert.Equal(new Color(0.68f, 0.27f, 0.27f), list.SelectedItems[0].BackColor);
		// OnSelect gives the list keyboard focus, so the down arrow moves the selection from index
		// 3 to 4 over the next two frames.
		listObject.GetComponent<Selectable>().OnSelect(null);
		Host.PressKey(KeyCode.DownArrow);
		Host.Frames(2);
		Assert.Equal(4, list.SelectedIndices[0]);
		// Navigating down from the list finds the list itself, so the arrow key stays inside it.
		Assert.Same(listObject.GetComponent<Selectable>(), listObject.GetComponent<Selectable>().FindSelectableOnDown());
		tester.OnRemoveItemAtCurrentPositionButtonClicked();
		Assert.Equal(9, list.Items.Count);
		// The removed row is the one selected at index 4, which is why no remaining item shows "7"
		// in its fourth sub-item.
		Assert.DoesNotContain(list.Items, item => item.SubItems[3].Text == "7");

		var button = new GameObject("Button").AddComponent<Endgame.CustomButton>();
		bool pressed = false;
		// The event is created here before a listener is added to it.
		button.onPointerDown = new Endgame.CustomButton.PointerDownEvent();
		button.onPointerDown.AddListener(() => pressed = true);
		button.OnPointerDown(new PointerEventData(null));
		Assert.True(pressed);
	}

	[Fact]
	public void AmountSliderShowsTheScrollbarInTenths()
	{
		var slider = new GameObject("Amount").AddComponent<Examples.AmountSlider>();
		slider.AmountLabel = Child<Text>(slider.gameObject, "Label");
		slider.AmountScrollBar = Child<Scrollbar>(slider.gameObject, "Scrollbar");
		// The listener is wired by hand, so setting the value below calls OnScrollValueChanged at
		// once; 0.95 shows as "9".
		slider.AmountScrollBar.onValueChanged.AddListener(slider.OnScrollValueChanged);
		slider.AmountScrollBar.value = 0.95f;
		Assert.Equal("9", slider.AmountLabel.text);
	}

	[Fact]
	public void YoutubeSearchListsMatchingVideosWithTheirDetails()
	{
		string thumb = (string)Server.AddFile("thumb.png", new Texture2D(4, 4).EncodeToPNG())["file_url"];
		Server.Add("videos", new JsonObject { ["video_id"] = "v1", ["title"] = "Cats at play", ["description"] = "cats", ["thumbnail_url"] = thumb,
			["duration"] = "PT4M13S", ["views"] = "120", ["likes"] = "7", ["dislikes"] = "1", ["favorites"] = "0", ["comments"] = "3" });
		// The second video has "Dogs" and "dogs" in its text and lacks the statistics fields; the
		// wait below expects it to be left out, with one video in the list.
		Server.Add("videos", new JsonObject { ["video_id"] = "v2", ["title"] = "Dogs", ["description"] = "dogs", ["thumbnail_url"] = thumb });
		var search = new GameObject("Search").AddComponent<Search>();
		search.searchString = "cats";
		search.maxresults = 5;
		Host.Frame();
		search.YoutubeV3Call("video");
		// The wait ends only when the thumbnail has downloaded and decoded at its real 4-pixel
		// width.
		Until(() => search.videos.Count == 1 && search.thumbs[0] != null && search.thumbs[0].width == 4);
		vData video = search.videos[0];
		// The stored duration "PT4M13S" comes back as "4M13S", without its leading "PT".
		Assert.Equal(("Cats at play", "4M13S", "120", "v1"), (video.title, video.duration, video.views, video.id));
		Host.Frame();
	}

	[Fact]
	public void LanguageTestLoadsBothLanguagesAndKeepsTheLast()
	{
		new GameObject("Test").AddComponent<LanguageManagerTest>();
		Assert.Contains("Language manager test - English - Hello", Host.Logs);
		Assert.Equal("TraditionalChinese", PlayerPrefs.GetString("language"));
	}

	/// <summary>
	/// The smallest ITouchHit3D that SimulateTap accepts: just where the tap landed and which way
	/// the surface faces.
	/// </summary>
	class Hit : ITouchHit3D
	{
		public Transform Transform { get; set; }
		public Vector3 Point { get; set; }
		public Vector3 Normal { get; set; }
	}

	[Fact]
	public void TapsSpawnCubesOnASurfaceAndBreakThemIntoEight()
	{
		var cubePrefab = new GameObject("Cube Prefab");
		cubePrefab.AddComponent<MeshRenderer>();
		cubePrefab.AddComponent<Rigidbody>();
		cubePrefab.AddComponent<TapGesture>();
		cubePrefab.AddComponent<TapBreaker>();
		// The prefab is kept inactive, so spawning it cannot trigger its own breaker during the
		// first tap.
		cubePrefab.SetActive(false);
		var container = new GameObject("Container");
		var floor = new GameObject("Floor");
		var tap = floor.AddComponent<TapGesture>();
		var spawner = floor.AddComponent<TapSpawner>();
		spawner.CubePrefab = cubePrefab.transform;
		spawner.Container = container.transform;
		tap.SimulateTap(new Hit { Transform = floor.transform, Point = new Vector3(0, 1, 0), Normal = Vector3.up });
		Assert.Equal(1, container.transform.childCount);
		Transform cube = container.transform.GetChild(0);
		// The hit was at y = 1 with an upward normal, and the cube sits half a unit above it, at y
		// = 1.5.
		Assert.Equal(new Vector3(0, 1.5f, 0), cube.position);

		// Activated by hand because the spawned copy keeps the prefab's inactive state.
		cube.gameObject.SetActive(true);
		cube.GetComponent<TapGesture>().SimulateTap(null);
		Host.Frame();
		Assert.Equal(8, container.transform.childCount);
		// Each of the eight pieces is checked at a quarter scale, to three decimals.
		Assert.All(container.transform.Cast<Transform>(), piece => Assert.Equal(0.25f, piece.localScale.x, 3));
	}

	[Fact]
	public void SpeechBubbleCyclesItsBubblesOnTouch()
	{
		// An EventSystem is present so the touch goes through the same input checks a device touch
		// would.
		new GameObject("EventSystem").AddComponent<EventSystem>();
		var plane = new GameObject("Plane");
		plane.AddComponent<MeshRenderer>();
		var animator = plane.AddComponent<Animator>();
		var bubble = new GameObject("Bubbles").AddComponent<SpeechBubble>();
		bubble.mbubbleGameObjects = new[] { plane };
		bubble.bubbles = Enumerable.Range(0, 3).Select(i => new Texture2D(1, 1) { name = "bubble" + i }).ToArray();
		Host.Frame();
		// AddIndex and RemoveIndex are static, so the bubble index lives outside this one object;
		// after the touch and 40 frames the plane shows "bubble1", and RemoveIndex(0) brings back
		// "bubble0".
		SpeechBubble.AddIndex(0);
		Host.Touches(new Touch { phase = TouchPhase.Began, position = new Vector2(10, 10) });
		Host.Frames(40);
		Assert.Equal("bubble1", plane.GetComponent<Renderer>().material.mainTexture.name);
		Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("FadeInPlane"));
		SpeechBubble.RemoveIndex(0);
		Assert.Equal("bubble0", plane.GetComponent<Renderer>().material.mainTexture.name);
	}

	[Fact]
	public void ScreenHelpersFollowOrientationAndSize()
	{
		var deviceChange = new GameObject("Device Change").AddComponent<DeviceChange>();
		var panel = new GameObject("Panel").AddComponent<RectTransform>();
		var listener = new GameObject("Listener").AddComponent<OrientationListener>();
		listener.rectTransformsToBeRotated = new[] { panel };
		DeviceOrientation changedTo = DeviceOrientation.Unknown;
		Vector2 resizedTo = Vector2.zero;
		System.Action<DeviceOrientation> onOrientation = o => changedTo = o;
		System.Action<Vector2> onResolution = r => resizedTo = r;
		DeviceChange.OnOrientationChange += onOrientation;
		DeviceChange.OnResolutionChange += onResolution;
		// The finally block unhooks both handlers, because these events are static and would
		// otherwise keep calling into this finished test.
		try {
			Host.Frame();
			Host.DeviceOrientation(DeviceOrientation.LandscapeLeft);
			Host.ScreenSize(1920, 1080);
			Host.Frames(30);
			Assert.Equal(DeviceOrientation.LandscapeLeft, changedTo);
			Assert.Equal(new Vector2(1920, 1080), resizedTo);
			// LandscapeLeft turns each listed panel to 270 degrees about z.
			Assert.Equal(270f, panel.localEulerAngles.z, 3);
			Assert.Equal(DeviceOrientation.LandscapeLeft, DeviceChange.Instance.GetCurrentOrientation());
		} finally {
			DeviceChange.OnOrientationChange -= onOrientation;
			DeviceChange.OnResolutionChange -= onResolution;
		}
	}

	[Fact]
	public void SwitchCheckBoxProgressBarAndSpinnerShowTheirState()
	{
		var canvas = new GameObject("Canvas").AddComponent<Canvas>();
		var control = Child<Image>(canvas.gameObject, "Scan Control");
		// The control is 400×200. The mouse is pressed at x = 500 and released at x = 580, both at
		// y = 960. That drag turns the switch on and pushes the slider to 1.
		control.rectTransform.sizeDelta = new Vector2(400, 200);
		var toggle = Child<Switch>(canvas.gameObject, "Switch");
		toggle.scanControl = control.gameObject;
		toggle.slider = Child<Slider>(toggle.gameObject, "Slider");
		Host.Frame();
		Assert.False(toggle.on);
		Host.MousePosition(new Vector3(500, 960));
		Host.MouseButton(0, true);
		Host.Frames(2);
		Host.MousePosition(new Vector3(580, 960));
		Host.MouseButton(0, false);
		Host.Frames(2);
		Assert.True(toggle.on);
		Assert.Equal(1f, toggle.slider.value);

		var box = new GameObject("Check").AddComponent<CheckBox>();
		box.button = box.gameObject.AddComponent<Image>();
		box.check = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
		// The first toggle returns true and puts the check sprite on the button image.
		Assert.True(box.ToggleCheck());
		Assert.Same(box.check, box.button.sprite);

		var bar = new GameObject("Bar").AddComponent<ProgressBar>();
		var fill = bar.gameObject.AddComponent<Image>();
		// A frame lets the bar find the Image on its object before progress is set; 3 of 12 fills
		// a quarter.
		Host.Frame();
		bar.SetProgress(3f, 12f);
		Assert.Equal(0.25f, fill.fillAmount);

		Spinner.Instance.Show();
		Assert.True(Spinner.Instance.IsShowing());
		Spinner.Instance.Hide();
		Assert.False(Spinner.Instance.IsShowing());
	}

	[Fact]
	public void SplashPlaysItsFramesThenLoadsTheNextScene()
	{
		bool nextLoaded = false;
		// Splash is build index 0 and start is 1, so loading the next level from the splash
		// reaches the callback that sets nextLoaded.
		Host.Scene("splash", 0, () => {
			var splash = new GameObject("Splash");
			splash.AddComponent<Image>();
			splash.AddComponent<LandingAnimatedImage>().isLoadNextLevel = true;
		});
		Host.Scene("start", 1, () => nextLoaded = true);
		Host.LoadScene("splash");
		Image image = GameObject.Find("Splash").GetComponent<Image>();
		Host.Frames(60);
		// After 60 frames the animation is still playing, with a sprite showing, and only by 120
		// frames has the next scene been loaded.
		Assert.False(nextLoaded);
		Assert.NotNull(image.sprite);
		Host.Frames(60);
		Assert.True(nextLoaded);
	}

	[Fact]
	public void CameraHelpersMirrorTheViewAndKeepAutofocus()
	{
		var cameraObject = new GameObject("AR Camera");
		Camera camera = cameraObject.AddComponent<Camera>();
		cameraObject.AddComponent<MirrorFlipCamera>().flipHorizontal = true;
		cameraObject.AddComponent<Vuforia.VuforiaBehaviour>();
		cameraObject.AddComponent<FocusMode>();
		Host.Frames(2);
		// A horizontal flip shows as -1 in the projection's first entry, while invertCulling reads
		// false again once the frames have rendered.
		Assert.Equal(-1f, camera.projectionMatrix[0, 0]);
		Assert.False(GL.invertCulling);
		Assert.Contains("Successfully enabled Continuous Autofocus mode", Host.Logs);
		Host.Logs.Clear();
		// A pause and resume must log autofocus as enabled again, so the log is cleared first to
		// tell the new message from the first one.
		Host.ApplicationPause(true);
		Host.ApplicationPause(false);
		Assert.Contains("Successfully enabled Continuous Autofocus mode", Host.Logs);
	}

	[Fact]
	public void ResizeHandleGrowsItsPanelWithinTheLimits()
	{
		var canvas = new GameObject("Canvas").AddComponent<Canvas>();
		RectTransform area = TopLeft(Child<Image>(canvas.gameObject, "View Finder Parent").rectTransform, Vector2.zero, 1000);
		RectTransform panel = TopLeft(Child<Image>(area.gameObject, "View Finder").rectTransform, new Vector2(100, -100), 200);
		var handle = Child<ResizePanel>(panel.gameObject, "LR Panel");
		// The panel's lower-right corner, on the scale the test uses: 100 offset plus 200 size
		// gives x = 300 and 300 below the top.
		Vector2 corner = new Vector2(300, 1620);
		handle.OnPointerDown(new PointerEventData(null) { position = corner });
		handle.OnDrag(new PointerEventData(null) { position = corner + new Vector2(100, -50) });
		// Dragging 100 right and 50 down from the corner grows the 200×200 panel to 300×250.
		Assert.Equal(new Vector2(300, 250), panel.sizeDelta);
		handle.OnDrag(new PointerEventData(null) { position = corner + new Vector2(300, 150) });
		// A drag of +300 and +150 would make 500×50, but the panel stops at 400 wide and 100 high.
		Assert.Equal(new Vector2(400, 100), panel.sizeDelta);
	}

	static RectTransform TopLeft(RectTransform rect, Vector2 position, float size)
	{
		// With anchors and pivot at the top-left corner, anchoredPosition measures from the
		// parent's top-left, and a negative y moves down.
		rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
		rect.anchoredPosition = position;
		rect.sizeDelta = new Vector2(size, size);
		return rect;
	}

	[Fact]
	public void SmallHelpersDoWhatTheirNamesSay()
	{
		PlayerPrefs.SetString("username", "ada");
		new GameObject("Clear").AddComponent<ClearPref>();
		Host.Frame();
		Assert.False(PlayerPrefs.HasKey("username"));

		new GameObject("Canvas").AddComponent<Canvas>();
		new GameObject("Contacts").AddComponent<MessageHandler>().OnContactAddFail("no access");
		Assert.Equal(LanguageManager.Instance.Get("AddContactError") + "\nno access", Object.FindObjectOfType<Popup>().GetText());

		var events = new GameObject("EventSystem");
		EventSystem eventSystem = events.AddComponent<EventSystem>();
		events.AddComponent<DragCorrector>();
		Host.Frame();
		// Integer arithmetic: 6 × 440 is 2640, and 2640 / 210 truncates to 12.
		Assert.Equal(6 * 440 / 210, eventSystem.pixelDragThreshold);

		var eye = new GameObject("Eye").AddComponent<Eye>();
		Text count = Child<Text>(eye.gameObject, "Count");
		eye.SetText("12");
		Assert.Equal("12", count.text);

		var corner = new GameObject("Corner");
		Image frame = corner.AddComponent<Image>();
		var pin = corner.AddComponent<CornerAnimatedImage>();
		pin.Play();
		// After 8 frames the first sprite is taken, and 7 frames later a different one must be
		// showing, so the image is animating.
		Host.Frames(8);
		Sprite first = frame.sprite;
		Host.Frames(7);
		Assert.NotNull(first);
		Assert.NotSame(first, frame.sprite);
	}

	[Fact]
	public void ActionSheetOpensAndHandsTheTappedActionBack()
	{
		var parent = new GameObject("Screen");
		var sheet = Child<ActionSheet>(parent, "ActionSheet");
		sheet.animator = sheet.gameObject.AddComponent<Animator>();
		int tapped = -1;
		sheet.onActionButtonTappedDelegate += index => tapped = index;
		Host.Frames(3);
		// The sheet opens on its own; three frames are enough for the animator to reach "Open".
		Assert.True(sheet.animator.GetCurrentAnimatorStateInfo(0).IsName("Open"));
		sheet.ActionButtonTapped(1);
		Host.Frame();
		Assert.Equal(1, tapped);
		// Unity's overloaded == reports a destroyed object as null, so this checks that the tap
		// closed the sheet and destroyed it within a frame.
		Assert.True(sheet == null);
	}
}

// The game jobs: the whack-a-mole big screen and player over the Photon stand-in's in-process room,
// the offline brand game, the AR basketball game and the wheel of fortune.
using System.Collections.Generic;
using System.Linq;
using RensaVex.WhackAMole;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Vuforia;
using Xunit;
using Big = RensaVex.WhackAMole.Server;
using Player = RensaVex.WhackAMole.Player;

public class GameTests : JobTest
{
	/// <summary>The games leave static state behind (the shared Photon connection, the trackers'
	/// static events): their objects go as Unity would end them, through OnDisable, before the reset.</summary>
	public override void Dispose()
	{
		// Matches by component type and destroys the whole game object, so sibling components on
		// the same object (such as the managers on the big screen's root) go with it;
		// DestroyImmediate runs OnDisable at once rather than at the end of the frame.
		foreach (var b in Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is Photon.PunBehaviour || b is Player.PlayerController
			|| b is Player.ARBrandController || b is AugmentedRealityPanel || b is Big.GameManager))
			Object.DestroyImmediate(b.gameObject);
		// One frame runs after the destruction so the engine has processed the removed objects
		// before the base class resets shared state.
		Host.Frame();
		base.Dispose();
	}

	/// <summary>The scene's canvas, where the spinner and popups go.</summary>
	static void Scene()
	{
		// No reference is kept: the component only has to exist in the scene.
		new GameObject("Canvas").AddComponent<Canvas>();
	}

	/// <summary>The brand logos and the prize image, stored on the backend as files.</summary>
	string GameJson(string room, int playerLimit)
	{
		// The logo is 3 pixels wide and the prize 2, so a downloaded texture's width tells which
		// file it came from; the big screen test checks for width 3 on brand b1.
		var logo = Server.AddFile("logo.png", new Texture2D(3, 2).EncodeToPNG());
		var prize = Server.AddFile("prize.png", new Texture2D(2, 2).EncodeToPNG());
		// The brand URL is relative: brand_url_base (the server's /files/) followed by the logo's
		// file_id and /logo.png, while the prize uses the absolute file_url; brand_mapping ties
		// the image target name target-a that OpenArPanel writes to brand b1, and coupon_pop_id
		// names the coupon pop the player test registers on the server.
		return "{\"type\":\"ar-game\",\"game\":\"whack-a-mole\",\"time\":2,\"photon_room_id\":\"" + room + "\",\"player_limit\":" + playerLimit
			+ ",\"stay_time\":0.1,\"move_speed\":0.5,\"plate_position\":{\"x\":0,\"y\":1,\"z\":2},\"plate_scale\":{\"x\":2,\"y\":2,\"z\":2}"
			+ ",\"brand_url_base\":\"" + Server.Url + "/files/\",\"brands\":[{\"id\":\"b1\",\"name\":\"Brand One\",\"url\":\"" + logo["file_id"] + "/logo.png\"}]"
			+ ",\"brand_list_version\":1,\"prize_image_url\":\"" + prize["file_url"] + "\",\"restart_delay\":1,\"join_wait_time\":1"
			+ ",\"brand_mapping\":[{\"name\":\"target-a\",\"id\":\"b1\"}],\"coupon_pop_id\":\"coupon-pop\"}";
	}

	/// <summary>The big screen's model as its prefab holds it: managers on the root, two plates with a
	/// mole and a hammer each, and the canvas with the screens, ranking, name scroller and score.</summary>
	static Big.GameManager BigScreen()
	{
		// Registered before the model is built because the Soumatou's itemPrefab is loaded from
		// this path further down.
		Host.Prefab("Prefabs/SoumatouItem", root => {
			var item = root.AddComponent<Big.SoumatouItem>();
			item.nameText = Child<Text>(root, "Name");
			item.brandImage = Child<RawImage>(root, "Brand");
			item.canvasGroup = root.AddComponent<CanvasGroup>();
		});
		// Builds by hand the same hierarchy and field wiring the prefab carries, so the managers
		// find their parts through these fields.
		var model = new GameObject("Whack-a-mole big screen");
		var game = model.AddComponent<Big.GameManager>();
		game.photonManager = model.AddComponent<PhotonManager>();
		game.brandsManager = model.AddComponent<Big.BrandsManager>();
		game.moleManager = model.AddComponent<Big.MoleManager>();
		game.moleManager.plates = Child<Transform>(model, "Plates");
		// Two hammers, one per plate built in the loop; the array and the loop bound must agree.
		game.moleManager.hummers = new Big.HummerController[2];
		for (int i = 0; i < 2; i++)
		{
			var plate = Child<MeshRenderer>(game.moleManager.plates.gameObject, "Plate " + i).gameObject;
			var mole = Child<Player.MoleController>(plate, "Mole");
			// The mole needs a renderer of its own, since the games show and hide it by its
			// Renderer.
			mole.gameObject.AddComponent<MeshRenderer>();
			var hummer = game.moleManager.hummers[i] = Child<Big.HummerController>(plate, "Hammer");
			// Mole and hammer point at each other's game objects, so each plate is wired both
			// ways.
			hummer.mole = mole.gameObject;
			// The round test later asserts that at least one of these particle systems is playing
			// after a hit.
			hummer.particle = hummer.gameObject.AddComponent<ParticleSystem>();
			mole.hummer = hummer.gameObject;
		}
		var canvas = Child<Canvas>(model, "Big Screen Canvas").gameObject;
		game.canvas = canvas.GetComponent<Canvas>();
		var ui = game.uiController = canvas.AddComponent<Big.UIController>();
		// The UI controller keeps a back reference to the game it belongs to.
		ui.gameManager = game;
		ui.readyCanvasGroup = Child<CanvasGroup>(canvas, "Ready");
		ui.countdownCanvasGroup = Child<CanvasGroup>(canvas, "Countdown");
		ui.inGameCanvasGroup = Child<CanvasGroup>(canvas, "In Game");
		ui.postGameCanvasGroup = Child<CanvasGroup>(canvas, "Post Game");
		ui.bgm = canvas.AddComponent<AudioSource>();
		ui.readyText = Child<Text>(ui.readyCanvasGroup.gameObject, "Text");
		ui.countdownText = Child<Text>(ui.countdownCanvasGroup.gameObject, "Text");
		ui.timeText = Child<Text>(ui.inGameCanvasGroup.gameObject, "Time");
		ui.fadeAnimator = Child<Animator>(canvas, "Fade");
		ui.headerWebImageBehaviour = Child<WebImageBehaviour>(canvas, "Header");
		ui.headerWebImageBehaviour.image = ui.headerWebImageBehaviour.gameObject.AddComponent<Image>();
		ui.prizesWebImageBehaviour = Child<WebImageBehaviour>(canvas, "Prizes");
		// The prizes Image is assigned twice in one chain, so prizesImage and the web image
		// behaviour draw into the same component.
		ui.prizesImage = ui.prizesWebImageBehaviour.image = ui.prizesWebImageBehaviour.gameObject.AddComponent<Image>();
		// Only two rank slots exist, so the ranking shows at most two names; with one player the
		// second slot reads an empty string.
		ui.rankPlayerNames = new[] { Child<Text>(canvas, "Rank 1"), Child<Text>(canvas, "Rank 2") };
		game.soumatou = Child<Big.Soumatou>(canvas, "Soumatou");
		game.soumatou.itemPrefab = Resources.Load<GameObject>("Prefabs/SoumatouItem");
		game.soumatou.moveDuration = 5;
		game.soumatou.safeZonePortion = 0.2f;
		// The score manager lives on the canvas child named Score, which the tests look up by that
		// name to read texts such as Score: 1.
		Child<Text>(canvas, "Score").gameObject.AddComponent<Big.ScoreManager>();
		return game;
	}

	/// <summary>Runs frames until done holds, noting each state the game goes through.</summary>
	static List<Big.State> Watch(Big.GameManager game, List<Big.State> states, System.Func<bool> done, float seconds = 20f)
	{
		// The state is noted only when it differs from the last entry, so a state held over many
		// frames appears once; an empty list always takes the first state. Passing the same list
		// into several calls keeps one continuous sequence.
		Until(() => {
			if (states.Count == 0 || states.Last() != game.state)
				states.Add(game.state);
			return done();
		}, seconds);
		return states;
	}

	[Fact]
	public void BigScreenHostsARoundAndRanksThePlayersHits()
	{
		Scene();
		var game = BigScreen();
		// The AR panel sets the model up once its bundle has loaded, a few frames after it started.
		Host.Frames(3);
		// Player limit 2; the room name room-1 comes from photon_room_id in the JSON.
		game.Setup(JSON.Parse(GameJson("room-1", 2)));
		// Waits for both the READY state and the brand logos to finish downloading.
		var states = Watch(game, new List<Big.State>(), () => game.state == Big.State.READY && game.brandsManager.ready);
		Assert.Equal("room-1", PhotonNetwork.room.Name);
		// Width 3 shows the texture for b1 is the 3-by-2 logo stored on the backend.
		Assert.Equal(3, game.brandsManager.brandTextures["b1"].width);
		// plate_position {0,1,2} from the JSON ends up as the plates' local position.
		Assert.Equal(new Vector3(0, 1, 2), game.moleManager.plates.localPosition);

		// A phone joins the room and, while the moles play, sends its hit.
		PhotonNetwork.JoinRoom("room-1");
		Watch(game, states, () => game.state == Big.State.PLAY);
		// A second PhotonManager plays the phone; its message carries a display name, a brand id,
		// a user key and a score.
		var phone = new GameObject("Phone").AddComponent<PhotonManager>();
		phone.SendHitAMoleMessage("Amy", "b1", "amy", 1);
		Watch(game, states, () => game.state == Big.State.GAMEOVER);
		Assert.Equal("Amy", game.uiController.rankPlayerNames[0].text);
		// One player only, so the second rank slot stays empty.
		Assert.Equal("", game.uiController.rankPlayerNames[1].text);
		var item = game.soumatou.GetComponentInChildren<Big.SoumatouItem>();
		Assert.Equal("Amy", item.nameText.text);
		// Same rather than Equal: the scroller's item reuses the brands manager's texture object
		// for b1.
		Assert.Same(game.brandsManager.brandTextures["b1"], item.brandImage.texture);
		Assert.Equal("Score: 1", game.canvas.transform.Find("Score").GetComponent<Text>().text);
		Assert.Contains(game.moleManager.hummers, h => h.particle.isPlaying);

		// After GAMEOVER the game goes back to READY by itself once the restart delay has passed.
		Watch(game, states, () => game.state == Big.State.READY);
		// The whole round as recorded across the four Watch calls, starting from INIT seen on the
		// first check.
		Assert.Equal(new[] { Big.State.INIT, Big.State.READY, Big.State.PRE_START, Big.State.COUNTDOWN, Big.State.PLAY, Big.State.GAMEOVER, Big.State.READY }, states);
		// After the round the room holds a single member again.
		Assert.Equal(1, PhotonNetwork.room.PlayerCount);
	}

	/// <summary>The AR panel's prefab: the screen with its camera buttons and bars, the basketball
	/// game panel and the brand game panel.</summary>
	static void ArPanelPrefab()
	{
		Host.Prefab("Prefabs/AugmentedRealityPanelNew", root => {
			var panel = root.AddComponent<AugmentedRealityPanel>();
			// Each camera control is a Button child, but the panel keeps its game object.
			panel.switchCameraButton = Child<Button>(root, "Switch Camera Button").gameObject;
			panel.takePhotoButton = Child<Button>(root, "Take Photo Button").gameObject;
			panel.flashButton = Child<Button>(root, "Flash Button").gameObject;
			panel.navigationBar = Child<Image>(root, "Navigation Bar").gameObject;
			panel.navigationBarTitle = Child<Text>(panel.navigationBar, "Title");
			panel.splashImage = Child<Image>(root, "Splash");
			panel.viewsValueText = Child<Text>(panel.navigationBar, "Views");
			panel.likesValueText = Child<Text>(panel.navigationBar, "Likes");
			// The basketball panel's game object is what the tests wait to become active before
			// playing.
			var basketball = Child<BasketballGUI>(root, "AR Game Panel");
			panel.arGamePanel = basketball.gameObject;
			basketball.FinalPanel = Child<Image>(basketball.gameObject, "Final Panel").gameObject;
			basketball.brand = Child<Image>(basketball.gameObject, "Brand");
			// A second brand image under the final panel, separate from the one shown during play.
			basketball.brand_finalPage = Child<Image>(basketball.FinalPanel, "Brand");
			basketball.scoreText = Child<Text>(basketball.gameObject, "Score");
			basketball.timerText = Child<Text>(basketball.gameObject, "Timer");
			var brandGame = Child<Player.ARBrandController>(root, "AR Brand Panel");
			panel.arBrandPanel = brandGame.gameObject;
			brandGame.ScoreText = Child<Text>(panel.arBrandPanel, "Score");
			brandGame.timerText = Child<Text>(panel.arBrandPanel, "Timer");
			brandGame.AutorHeader = Child<Image>(panel.arBrandPanel, "Author Header").gameObject;
			brandGame.CoreHeader = Child<Image>(panel.arBrandPanel, "Score Header").gameObject;
			brandGame.EndGamePanal = Child<Image>(panel.arBrandPanel, "End Game Panel").gameObject;
			brandGame.ResultPanel = Child<Image>(panel.arBrandPanel, "Result Panel").gameObject;
			brandGame.DiscountPage = Child<Image>(panel.arBrandPanel, "Discount Page").gameObject;
			// The discount page starts hidden; the brand-list test checks it only appears after a
			// brand cell is tapped.
			brandGame.DiscountPage.SetActive(false);
			brandGame.tableView = Child<Prinovio.TableView>(brandGame.ResultPanel, "Brands");
			// With a 1000-unit height and 100-unit cells, ten rows fit, matching the ten cells the
			// brand-list test expects.
			brandGame.tableView.GetComponent<RectTransform>().sizeDelta = new Vector2(600, 1000);
			var scroll = brandGame.tableView.GetComponent<ScrollRect>();
			// A ScrollRect needs a content rect to lay its rows into.
			scroll.content = Child<RectTransform>(scroll.gameObject, "Content");
			// Uses the BrandCell prefab registered just below as the table's row template.
			brandGame.m_cellPrefab = Resources.Load<Player.BrandCell>("Prefabs/BrandCell");
		});
		Host.Prefab("Prefabs/BrandCell", root => {
			var cell = root.AddComponent<Player.BrandCell>();
			root.GetComponent<RectTransform>().sizeDelta = new Vector2(600, 100);
			// The cell's button forwards taps to ButtonTapped; the brand-list test invokes it on
			// one row to open the discount page.
			Child<Button>(root, "Button").onClick.AddListener(cell.ButtonTapped);
		});
	}

	/// <summary>A plate of the bundle's whack-a-mole models: the mole and the hammer that whacks it.</summary>
	static void MolePlate(GameObject model)
	{
		// Shared by the player's model and, on its own, by the brand game, whose bundle holds just
		// this plate.
		var plate = Child<MeshRenderer>(model, "Plate").gameObject;
		var mole = Child<Player.MoleController>(plate, "Mole");
		mole.gameObject.AddComponent<MeshRenderer>();
		// The player's hammer type, not the big screen's, though it is wired the same way.
		var hummer = Child<Player.HummerController>(plate, "Hammer");
		hummer.particle = hummer.gameObject.AddComponent<ParticleSystem>();
		hummer.mole = mole.gameObject;
		mole.hummer = hummer.gameObject;
	}

	/// <summary>The main scene with its camera under the AR camera rig and the scene's device watcher;
	/// Main starts on its root screen.</summary>
	static void ArScene()
	{
		// Main's camera sits under a rig object, because the basketball game moves the camera's
		// parent to the configured position.
		MainScene().transform.SetParent(new GameObject("AR Camera Rig").transform);
		new GameObject("Device Change").AddComponent<DeviceChange>();
		ArPanelPrefab();
		// Gives Main a few frames to start on its root screen before a panel is pushed.
		Host.Frames(5);
	}

	/// <summary>The AR panel pushed for a pop whose bundle (and data set, with one target) is on disk,
	/// as ConsumeMultimediaPopPanel opens it. A bundle read from memory names its one asset "memory": the
	/// model is the prefab registered under that name.</summary>
	AugmentedRealityPanel OpenArPanel(string attributes, string target = null)
	{
		// The bundle file is named after the pop id pop-1, the same id popNode carries below.
		var folder = System.IO.Path.Combine(Application.persistentDataPath, "ar", "game");
		System.IO.Directory.CreateDirectory(folder);
		System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "pop-1"), new byte[] { 1 });
		// Written only when a target is given: a data set with exactly one image target, which the
		// tests fetch with Single; the basketball game gets none.
		if (target != null)
			System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "game.xml"), "<QCARConfig><Tracking><ImageTarget name=\"" + target + "\" size=\"1 1\"/></Tracking></QCARConfig>");
		AugmentedRealityPanel panel = null;
		// panel stays null until the push's callback runs, which is why callers wait for panel !=
		// null before using it.
		Main.Instance.navigationController.PushGameObject("Prefabs/AugmentedRealityPanelNew", true, null, go => {
			panel = go.GetComponent<AugmentedRealityPanel>();
			panel.isParsed = true;
			panel.arBundleFileUrl = "https://api.popservice.example/files/game.zip";
			// The attributes pick the game: argame for basketball, arbrand for the brand game, and
			// the whack-a-mole keys for the player.
			panel.detailJsonAttributes = JSON.Parse(attributes);
			panel.popNode = JSON.Parse("{\"pop_id\":\"pop-1\"}");
		});
		return panel;
	}

	/// <summary>The pop's bundle holds the basketball model: the shooter's hands with the ball, and the hoop.</summary>
	static void BasketballPrefab()
	{
		// Registered as memory, the name a bundle read from memory gives its one asset, so the
		// panel instantiates this model.
		Host.Prefab("memory", model => {
			var hands = Child<Transform>(model, "Shooter");
			// The Shooter component sits on the ball, a child of the hands; after a score the ball
			// is put back under the hands.
			var ball = Child<Shooter>(hands.gameObject, "Ball").gameObject;
			ball.AddComponent<Rigidbody>();
			ball.AddComponent<BoxCollider>();
			// The test calls the hoop's OnTriggerEnter directly instead of waiting for a physics
			// contact.
			Child<GoalArea>(model, "Hoop");
		});
	}

	[Fact]
	public void BasketballScoresTheBallsThroughTheHoopUntilTheTimeIsUp()
	{
		ArScene();
		BasketballPrefab();
		// scoreMax 3 and time 5; CameraPosY 1 and CameraPosZ -2 give the camera rig position (0,
		// 1, -2) checked below, and brandName names the final page's sprite.
		var panel = OpenArPanel("{\"model_name\":\"memory\",\"argame\":[{\"scoreMax\":3,\"time\":5,\"CameraPosY\":1,\"CameraPosZ\":-2,\"CameraRotX\":10,\"brandName\":\"brand-logo\"}]}");
		Until(() => panel != null && panel.arGamePanel.activeSelf);
		var game = panel.arGamePanel.GetComponent<BasketballGUI>();
		var ball = game.shooter;
		Assert.False(game.FinalPanel.activeSelf);
		Assert.True(game.brand.enabled);
		Assert.Equal("brand-logo", game.brand_finalPage.sprite.name);
		Assert.Equal(new Vector3(0, 1, -2), Camera.main.transform.parent.position);
		// The ball is kinematic while it rests in the shooter's hands.
		Assert.True(ball.GetComponent<Rigidbody>().isKinematic);

		// A tap throws the ball; the physics engine finds it in the hoop's trigger.
		Host.MouseButton(0, true);
		Host.Frames(2);
		Host.MouseButton(0, false);
		// After the press and release the ball is free, moving and reparented under the model.
		Assert.False(ball.GetComponent<Rigidbody>().isKinematic);
		Assert.NotEqual(Vector3.zero, ball.GetComponent<Rigidbody>().velocity);
		Assert.Same(ball.model.transform, ball.transform.parent);
		game.goalArea.OnTriggerEnter(ball.GetComponent<Collider>());
		// Scoring hands the ball back to the shooter, where it turns kinematic again.
		Until(() => ball.transform.parent == ball.shooter.transform);
		Assert.True(ball.GetComponent<Rigidbody>().isKinematic);
		Assert.Equal("1", game.scoreText.text);

		// Five seconds of play run out with the score still 1; the timer reads 0 and the ball's
		// Shooter is disabled.
		Until(() => game.FinalPanel.activeSelf);
		Assert.Equal("1", game.scoreText.text);
		Assert.Equal("0", game.timerText.text);
		Assert.False(ball.enabled);
	}

	/// <summary>The player's whack-a-mole model as the pop's bundle holds it: a plate with the mole and
	/// its hammer, and the game canvas with the player's controller and screens.</summary>
	static void PlayerModelPrefab()
	{
		Host.Prefab("memory", model => {
			MolePlate(model);
			// The player's canvas is a child of the bundle's model and carries the controller and
			// its Photon connection.
			var canvas = Child<Canvas>(model, "ar-game-whack-a-mole-canvas").gameObject;
			var player = canvas.AddComponent<Player.PlayerController>();
			player.photonManager = canvas.AddComponent<PhotonManager>();
			player.header = Child<CanvasGroup>(canvas, "Header");
			player.initCanvasGroup = Child<CanvasGroup>(canvas, "Init");
			// The join button is the only button under the init group, so the tests find it with
			// GetComponentInChildren.
			Child<Button>(player.initCanvasGroup.gameObject, "Join Button").onClick.AddListener(player.OnJoinRoomTapped);
			player.readyCanvasGroup = Child<CanvasGroup>(canvas, "Ready");
			player.countdownCanvasGroup = Child<CanvasGroup>(canvas, "Countdown");
			player.countdownText = Child<Text>(player.countdownCanvasGroup.gameObject, "Text");
			player.endGamePanel = Child<CanvasGroup>(canvas, "End Game");
			// The coupon button lives inside the end game panel.
			player.couponButton = Child<Button>(player.endGamePanel.gameObject, "Coupon Button");
			player.scoreText = Child<Text>(player.header.gameObject, "Score");
			player.timerText = Child<Text>(player.header.gameObject, "Timer");
		});
	}

	[Fact]
	public void PlayerJoinsTheRoomHitsAMoleOnEachFoundTargetAndGetsTheCoupon()
	{
		// The coupon pop the game's coupon_pop_id names, so the end of the game can open it.
		Server.Add("pops", new System.Text.Json.Nodes.JsonObject { ["pop_id"] = "coupon-pop", ["pop_type"] = "coupon" });
		Host.Prefab("Prefabs/CouponPanel", root => root.AddComponent<CouponViewController>());
		ArScene();
		var json = GameJson("room-1", 2);
		// The big screen runs in the same process and hosts room-1, so the player's join finds a
		// room.
		var bigScreen = BigScreen();
		bigScreen.Setup(JSON.Parse(json));
		Until(() => bigScreen.state == Big.State.READY);
		// The player is signed in as amy, the name the big screen later ranks.
		SignIn("amy");
		PlayerModelPrefab();
		// Substring(1) drops the game JSON's opening brace, so the result is one object:
		// {"model_name":"memory","type":"ar-game",...}.
		OpenArPanel("{\"model_name\":\"memory\"," + json.Substring(1), "target-a");
		Player.PlayerController player = null;
		// Waits until the player's controller exists and its object sits at the scene root.
		Until(() => (player = Object.FindObjectOfType<Player.PlayerController>()) != null && player.transform.parent == null);
		var target = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours().Single(t => t.TrackableName == "target-a");
		// The target is not tracked until a game is under way.
		Assert.False(target.enabled);

		// The tap comes in a frame, as the event system delivers it.
		Host.Post(player.initCanvasGroup.GetComponentInChildren<Button>().onClick.Invoke);
		// Joining leads to the countdown screen becoming visible, and the target is enabled once
		// play starts.
		Until(() => player.countdownCanvasGroup.alpha == 1);
		Until(() => target.enabled);
		// The camera finds the target, loses it and finds it again.
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		// Each switch to TRACKED scored one, so two finds give 2; the frames give the mole time to
		// hide again.
		Host.Frames(30);
		Assert.Equal("2", player.scoreText.text);
		// The model was placed under the trackable, so the mole is found among the target's
		// children.
		var mole = target.GetComponentInChildren<Player.MoleController>();
		Assert.NotNull(mole);
		Assert.False(mole.GetComponent<Renderer>().enabled);
		// The hits reach the big screen through the shared room, which ranks the signed-in name
		// first.
		Until(() => bigScreen.uiController.rankPlayerNames[0].text == "amy");

		// When time is up the end panel shows and the target is switched off again.
		Until(() => player.endGamePanel.alpha == 1);
		Assert.False(target.enabled);
		// The coupon panel is pushed without any tap, carrying the player's score of 2 and the
		// coupon pop.
		Until(() => Main.Instance.navigationController.topGameObject.GetComponent<CouponViewController>() != null);
		var coupon = Main.Instance.navigationController.topGameObject.GetComponent<CouponViewController>();
		Assert.Equal(2, coupon.Score);
		Assert.Equal("coupon-pop", coupon.popNode["pop_id"].Value);
	}

	[Fact]
	public void BrandGameScoresFoundTargetsUntilItsTimeIsUp()
	{
		ArScene();
		Host.Prefab("memory", MolePlate);
		// A three-second brand game; its timer reads m:ss, so it starts at 0:03.
		var panel = OpenArPanel("{\"model_name\":\"memory\",\"arbrand\":[{\"time\":3}]}", "target-a");
		Until(() => panel != null && panel.arBrandPanel.activeSelf);
		var game = panel.arBrandPanel.GetComponent<Player.ARBrandController>();
		var target = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours().Single(t => t.TrackableName == "target-a");
		Until(() => game.timerText.text == "0:03");
		Assert.Equal("0", game.ScoreText.text);

		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		target.SetStatus(TrackableBehaviour.Status.NOT_FOUND);
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		// The score is checked without running a frame: each TRACKED status adds one at once.
		Assert.Equal("2", game.ScoreText.text);
		Host.Frames(30);
		Assert.False(target.GetComponentInChildren<Player.MoleController>().GetComponent<Renderer>().enabled);
		Assert.False(game.EndGamePanal.activeSelf);
		// The end panel appears only after the three seconds, with the timer at 0:00.
		Until(() => game.EndGamePanal.activeSelf);
		Assert.Equal("0:00", game.timerText.text);

		// TryAgain resets the score and hides the end panel; the restarted countdown then reads
		// 0:59.
		game.TryAgain();
		Assert.Equal("0", game.ScoreText.text);
		Assert.False(game.EndGamePanal.activeSelf);
		Until(() => game.timerText.text == "0:59");
	}

	static GUIStyle Style(int size)
	{
		// A style whose only setting is a blank size-by-size background texture.
		var style = new GUIStyle();
		style.normal.background = new Texture2D(size, size);
		return style;
	}

	/// <summary>The wheel screen with its wheel, spin and go buttons, and the camera screen with its
	/// button styles, as their prefabs hold them.</summary>
	static void WheelPrefabs()
	{
		Host.Prefab("Prefabs/WheelOfFortune", root => {
			var panel = root.AddComponent<WheelOfFortunePanel>();
			panel.manager = root.AddComponent<FortuneWheelManager>();
			panel.manager.wheel = Child<Image>(root, "Wheel").transform;
			panel.manager.spinTime = 1;
			// Spin and Go are wired as the prefab wires them; Go starts hidden and is shown once
			// the wheel stops.
			Child<Button>(root, "Spin Button").onClick.AddListener(panel.manager.Spin);
			var go = Child<Button>(root, "Go Button");
			go.onClick.AddListener(panel.GoToCamera);
			panel.manager.goButton = go.gameObject;
			go.gameObject.SetActive(false);
		});
		Host.Prefab("Prefabs/WheelOfFortuneCamera", root => {
			var panel = root.AddComponent<WheelOfFortuneCameraPanel>();
			// The camera button's style gets a 100-pixel texture, the other buttons 80 and the
			// tick 50.
			panel.cameraButton = Style(100);
			panel.flashButton = Style(80);
			panel.flashOffButton = Style(80);
			panel.switchCameraButton = Style(80);
			panel.backButton = Style(80);
			panel.tickButton = Style(50);
			panel.popupBackground = new Texture2D(200, 100);
		});
	}

	[Fact]
	public void WheelOfFortuneSpinsAndTheCameraTakesTheFramedPhoto()
	{
		// The phone keeps its photos in Pictures, four folders up from the app's files.
		var storage = System.IO.Path.Combine(Application.persistentDataPath, "sdcard");
		// Four folders up from storage/Android/data/app/files is storage itself, whose Pictures
		// folder is created next.
		System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", System.IO.Path.Combine(storage, "Android", "data", "app", "files"));
		var pictures = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(storage, "Pictures")).FullName;
		// The lucky draw's frames, unpacked: one certificate per sector.
		var frames = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Application.persistentDataPath, "frame", "wheel")).FullName;
		// Eight frames, one per sector, each 10 + i pixels wide, so a texture's width names its
		// sector: sector 3 gives width 13.
		for (int i = 0; i < 8; i++)
			System.IO.File.WriteAllBytes(System.IO.Path.Combine(frames, "certFinal_" + i + ".png"), new Texture2D(10 + i, 4).EncodeToPNG());
		// The photo later taken is expected to be as wide as this 640-pixel screen.
		Host.ScreenSize(640, 360);
		ArScene();
		new GameObject("AudioSource").AddComponent<AudioSource>();
		WheelPrefabs();
		var nav = Main.Instance.navigationController;
		// The multimedia pop's lucky draw opens the wheel once its frames are on disk.
		var pop = new GameObject("Multimedia Pop");
		// An inactive object gets no Awake, OnEnable or Start, so only GoToWheelOfFortune runs on
		// the new panel.
		pop.SetActive(false);
		pop.AddComponent<ConsumeMultimediaPopPanel>().GoToWheelOfFortune(frames);
		Until(() => nav.topGameObject.GetComponent<WheelOfFortunePanel>() != null);
		var wheel = nav.topGameObject.GetComponent<WheelOfFortunePanel>().manager;

		Host.Post(wheel.transform.Find("Spin Button").GetComponent<Button>().onClick.Invoke);
		Until(() => wheel.goButton.activeSelf);
		int index = wheel.GetCurrentIndex();
		// Eight sectors of 45 degrees each: sector 3 stops at 360 - 135 = 225 degrees, and sector
		// 0 at 360 % 360 = 0; the check allows two decimal places.
		Assert.Equal((360f - index * 45f) % 360f, wheel.wheel.localEulerAngles.z, 2);

		Host.Post(wheel.goButton.GetComponent<Button>().onClick.Invoke);
		Until(() => nav.topGameObject.GetComponent<WheelOfFortuneCameraPanel>()?.tex != null);
		var camera = nav.topGameObject.GetComponent<WheelOfFortuneCameraPanel>();
		// The camera panel loaded the frame for the chosen sector, width 10 + index.
		Assert.Equal(10 + index, camera.tex.width);
		// The camera screen switches to landscape, turns Vuforia on and hides the go button.
		Assert.Equal(ScreenOrientation.LandscapeLeft, Screen.orientation);
		Assert.True(VuforiaBehaviour.Instance.enabled);
		Assert.False(wheel.goButton.activeSelf);

		// The shutter: the camera button sits at the right edge, halfway down.
		Host.Frames(2);
		// 180 is half of the 360-pixel height and 595 lies near the right edge of the 640-pixel
		// width.
		Host.MousePosition(new Vector3(595, 180));
		Host.MouseButton(0, true);
		Host.Frame();
		Host.MouseButton(0, false);
		Until(() => System.IO.Directory.GetFiles(pictures, "*.png").Length == 1);
		var photo = new Texture2D(2, 2);
		// Reading is retried until the saved file decodes, in case it is still being written.
		Until(() => photo.LoadImage(System.IO.File.ReadAllBytes(System.IO.Directory.GetFiles(pictures)[0])));
		Assert.Equal(640, photo.width);

		// Escape leaves the camera for the wheel, back in portrait with the wheel's rotation reset
		// to 0.
		Host.PressKey(KeyCode.Escape);
		Until(() => nav.topGameObject.GetComponent<WheelOfFortunePanel>() != null);
		Assert.Equal(ScreenOrientation.Portrait, Screen.orientation);
		Assert.Equal(0f, wheel.wheel.localEulerAngles.z);
	}

	[Fact]
	public void BigScreenRanksEachRoundByThePlayersLatestScores()
	{
		Scene();
		var game = BigScreen();
		// Player limit 3 this time, with one phone sending for several players.
		game.Setup(JSON.Parse(GameJson("room-1", 3)));
		Until(() => game.state == Big.State.READY);
		var phone = new GameObject("Phone").AddComponent<PhotonManager>();
		var ranks = game.uiController.rankPlayerNames;

		PhotonNetwork.JoinRoom("room-1");
		Until(() => game.state == Big.State.PLAY);
		phone.SendHitAMoleMessage("Amy", "b1", "amy", 1);
		phone.SendHitAMoleMessage("Bob", "b1", "bob", 1);
		// A later message with the same user key replaces that player's score, here from 1 to 2,
		// putting that player first.
		phone.SendHitAMoleMessage("Bob", "b1", "bob", 2);
		Host.Frames(3);
		Assert.Equal(new[] { "Bob", "Amy" }, ranks.Select(r => r.text));
		// Same key with a new name and score 3: the entry takes both the new name and the top
		// place.
		phone.SendHitAMoleMessage("Amy B.", "b1", "amy", 3);
		Host.Frames(3);
		Assert.Equal(new[] { "Amy B.", "Bob" }, ranks.Select(r => r.text));

		// The next round counts afresh.
		Until(() => game.state == Big.State.READY);
		// Rejoining starts the next round the same way as the first.
		PhotonNetwork.JoinRoom("room-1");
		Until(() => game.state == Big.State.PLAY);
		phone.SendHitAMoleMessage("Cid", "b1", "cid", 1);
		Host.Frames(3);
		// The earlier scores are gone: only this round's one player is ranked.
		Assert.Equal(new[] { "Cid", "" }, ranks.Select(r => r.text));
		// The score text also restarts, counting only this round's hit.
		Assert.Equal("Score: 1", game.canvas.transform.Find("Score").GetComponent<Text>().text);
	}

	[Fact]
	public void PlayerWithoutAGameRoomIsToldSoAndBackAtTheStart()
	{
		ArScene();
		PlayerModelPrefab();
		// No big screen hosts room-1 in this test, so joining the room fails.
		OpenArPanel("{\"model_name\":\"memory\"," + GameJson("room-1", 2).Substring(1), "target-a");
		Player.PlayerController player = null;
		Until(() => (player = Object.FindObjectOfType<Player.PlayerController>()) != null && player.transform.parent == null);
		var target = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours().Single(t => t.TrackableName == "target-a");
		Host.Frame();
		// Outside a game a found target scores nothing.
		target.SetStatus(TrackableBehaviour.Status.TRACKED);
		Host.Frame();
		// A target found before joining scores nothing and no coupon is offered.
		Assert.Equal("0", player.scoreText.text);
		Assert.False(player.couponButton.gameObject.activeSelf);

		Host.Post(player.initCanvasGroup.GetComponentInChildren<Button>().onClick.Invoke);
		Popup popup = null;
		Until(() => (popup = Object.FindObjectOfType<Popup>()) != null);
		// The popup text is the translated Error title followed by the translated join-failed
		// message.
		Assert.Equal(LanguageManager.Instance.Get("Error") + LanguageManager.Instance.Get("ar-games/whack-a-mole/gameroom-join-failed"), popup.GetText());
		// The start screen is hidden while the popup is up; cancelling brings it back, with no
		// spinner left and no connection open.
		Assert.Equal(0, player.initCanvasGroup.alpha);
		popup.OnCancelButtonTapped();
		Host.Frame();
		Assert.Equal(1, player.initCanvasGroup.alpha);
		Assert.False(Spinner.Instance.IsShowing());
		Assert.False(PhotonNetwork.connected);
	}

	[Fact]
	public void BrandGameListsTheBrandsAndTryAgainFirstClosesTheDiscount()
	{
		ArScene();
		Host.Prefab("memory", MolePlate);
		// Thirty seconds, long enough that the timer does not end the game during the test.
		var panel = OpenArPanel("{\"model_name\":\"memory\",\"arbrand\":[{\"time\":30}]}", "target-a");
		Until(() => panel != null && panel.arBrandPanel.activeSelf);
		var game = panel.arBrandPanel.GetComponent<Player.ARBrandController>();
		Host.Frame();
		// The data set holds one trackable; finding it scores 1.
		TrackerManager.Instance.GetStateManager().GetTrackableBehaviours().Single().SetStatus(TrackableBehaviour.Status.TRACKED);

		// Skipping opens the result panel in place of the author header.
		game.SkipButtonClicked();
		Host.Frame();
		Assert.True(game.ResultPanel.activeSelf);
		Assert.False(game.AutorHeader.activeSelf);
		var cells = game.tableView.GetComponentsInChildren<Player.BrandCell>();
		Assert.Equal(10, cells.Length);
		// Tapping a row's button opens the discount page.
		cells[3].GetComponentInChildren<Button>().onClick.Invoke();
		Assert.True(game.DiscountPage.activeSelf);

		// The first TryAgain only closes the discount page, leaving the results and the score of
		// 1; the second returns to the start and resets the score to 0.
		game.TryAgain();
		Assert.False(game.DiscountPage.activeSelf);
		Assert.True(game.ResultPanel.activeSelf);
		Assert.Equal("1", game.ScoreText.text);
		game.TryAgain();
		Assert.False(game.ResultPanel.activeSelf);
		Assert.True(game.AutorHeader.activeSelf);
		Assert.Equal("0", game.ScoreText.text);
	}

	[Fact]
	public void BasketballEndsAtItsTopScoreAndCountsNoBallAfter()
	{
		ArScene();
		BasketballPrefab();
		// The top score is 2, with a 30-second limit that does not end the game here.
		var panel = OpenArPanel("{\"model_name\":\"memory\",\"argame\":[{\"scoreMax\":2,\"time\":30}]}");
		Until(() => panel != null && panel.arGamePanel.activeSelf);
		var game = panel.arGamePanel.GetComponent<BasketballGUI>();
		// The shooter is the Shooter on the ball, so its collider is the ball's.
		var ball = game.shooter.GetComponent<Collider>();
		game.goalArea.OnTriggerEnter(ball);
		Host.Frame();
		Assert.False(game.FinalPanel.activeSelf);
		game.goalArea.OnTriggerEnter(ball);
		Host.Frame();
		// The second goal reaches scoreMax 2 and shows the final panel.
		Assert.True(game.FinalPanel.activeSelf);

		game.goalArea.OnTriggerEnter(ball);
		Host.MouseButton(0, true);
		Host.Frames(2);
		// A goal and a tap after the end change nothing: the score stays 2 and the ball stays
		// kinematic.
		Assert.Equal("2", game.scoreText.text);
		Assert.True(ball.GetComponent<Rigidbody>().isKinematic);
	}
}

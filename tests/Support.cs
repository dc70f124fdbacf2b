// Test support: the host's part for every test. Each test gets a fresh engine world, a fresh
// backend stand-in on loopback (BACKEND_URL points the app's HTTP at it) and its own persistent
// data folder; prefabs that many screens share are registered as their prefabs would hold them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using Backend;
using Prinovio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class JobTest : IDisposable
{
	protected readonly BackendServer Server = new BackendServer();
	readonly string dataPath = Path.Combine(Path.GetTempPath(), "popapp-tests", Guid.NewGuid().ToString("N"));

	protected JobTest()
	{
		Directory.CreateDirectory(dataPath);
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dataPath);
		Host.Reset();
		StartServer();
		SharedPrefabs();
	}

	/// <summary>Starts the backend stand-in on a free port and points the app's HTTP at it.</summary>
	protected void StartServer()
	{
		Server.Start();
		Environment.SetEnvironmentVariable("BACKEND_URL", Server.Url);
	}

	public virtual void Dispose()
	{
		// Deactivating the scene first runs OnDisable, so handlers on static events go with it.
		foreach (GameObject root in UnityEngine.Object.FindObjectsOfType<GameObject>())
			if (root != null && root.transform.parent == null)
				root.SetActive(false);
		Host.Reset();
		Server.Dispose();
		try { Directory.Delete(dataPath, true); } catch (IOException) { }
	}

	/// <summary>The scene's "Canvas" and the camera tagged MainCamera holding Main, as the main scene has them.</summary>
	protected static Main MainScene()
	{
		var canvas = new GameObject("Canvas");
		canvas.AddComponent<Canvas>();
		canvas.AddComponent<CanvasScaler>();
		var camera = new GameObject("Main Camera");
		camera.tag = "MainCamera";
		camera.AddComponent<Camera>();
		camera.AddComponent<AudioSource>();
		return camera.AddComponent<Main>();
	}

	/// <summary>Signs a stored user in the way LoginManager stores the token endpoint's answer.</summary>
	protected void SignIn(string username, string password = "secret", string displayName = null, int type = 0)
	{
		if (Server.Get("users", username) == null)
			Server.Add("users", new JsonObject { ["username"] = username, ["email"] = username + "@mail.example", ["password"] = password, ["display_name"] = displayName ?? username, ["type"] = type });
		using var http = new HttpClient();
		var answer = http.PostAsync(Server.Url + "/cynero/auth", new FormUrlEncodedContent(new Dictionary<string, string> {
			["grant_type"] = "password", ["username"] = username, ["password"] = password })).Result;
		string json = answer.Content.ReadAsStringAsync().Result;
		Assert.True(answer.IsSuccessStatusCode, json);
		LoginManager loginManager = GameObject.Find("Login Manager")?.GetComponent<LoginManager>() ?? new GameObject("Login Manager").AddComponent<LoginManager>();
		loginManager.StoreAuthenticationInfo(json);
	}

	/// <summary>Runs frames until done() holds, failing the test when it does not within the time.</summary>
	protected static void Until(Func<bool> done, float seconds = 10f)
	{
		Assert.True(Host.RunUntil(done, seconds), "timed out");
	}

	protected static T Child<T>(GameObject parent, string name) where T : Component
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		return go.AddComponent<T>();
	}

	protected static string L(string key)
	{
		return LanguageManager.Instance.Get(key);
	}

	/// <summary>The texts of the popups still open, oldest first.</summary>
	protected static string[] PopupTexts()
	{
		return UnityEngine.Object.FindObjectsOfType<Popup>().Where(p => p.popup != null).Select(p => p.GetText()).ToArray();
	}

	/// <summary>The text of the newest popup still open.</summary>
	protected static string PopupText()
	{
		return PopupTexts().LastOrDefault();
	}

	/// <summary>A TableView over a ScrollRect of the given size, as a list prefab holds it.</summary>
	protected static TableView Table(GameObject parent, string name, float width, float height)
	{
		var scroll = Child<ScrollRect>(parent, name);
		((RectTransform)scroll.transform).sizeDelta = new Vector2(width, height);
		scroll.content = Child<RectTransform>(scroll.gameObject, "Content");
		return scroll.gameObject.AddComponent<TableView>();
	}

	/// <summary>What a prefab's inspector holds: each public field of a UI kind still unset gets a child named
	/// after it (a text with its LocalizedText, a button or plain object with its Image, a badge wired the same
	/// way), each Sprite a blank one.</summary>
	protected static T Inspect<T>(T c) where T : Component
	{
		foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
		{
			Type t = f.FieldType;
			if (f.GetValue(c) as UnityEngine.Object != null) continue;
			if (t == typeof(Sprite)) { f.SetValue(c, Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero)); continue; }
			bool onText = t == typeof(LocalizedText) || t == typeof(TimerLayout);
			if (!(t.Namespace == "UnityEngine.UI" && typeof(Component).IsAssignableFrom(t)) && !onText && t != typeof(Badge) && t != typeof(GameObject) && t != typeof(RectTransform)) continue;
			var go = new GameObject(f.Name);
			go.transform.SetParent(c.transform, false);
			Component part = go.AddComponent(typeof(Graphic).IsAssignableFrom(t) ? t : onText ? typeof(Text) : typeof(Image));
			if (part is Text) go.AddComponent<LocalizedText>();
			if (!typeof(Graphic).IsAssignableFrom(t) && t != typeof(GameObject) && t != typeof(RectTransform)) part = go.GetComponent(t) ?? go.AddComponent(t);
			if (part is Badge) Inspect(part);
			f.SetValue(c, t == typeof(GameObject) ? go : t == typeof(RectTransform) ? go.transform : (object)part);
		}
		return c;
	}

	/// <summary>Prefabs/PopupPanel and Prefabs/spinner, which most screens open.</summary>
	static void SharedPrefabs()
	{
		Host.Prefab("Prefabs/PopupPanel", root => {
			var popup = root.AddComponent<Popup>();
			popup.popup = new GameObject("Popup");
			popup.popup.transform.SetParent(root.transform);
			Child<Text>(popup.popup, "Text");
			Child<Text>(popup.popup, "Vertically Centered Text");
			var cancel = Child<Button>(popup.popup, "Cancel Button");
			var action = Child<Button>(popup.popup, "Action Button");
			cancel.gameObject.AddComponent<Image>();
			cancel.onClick.AddListener(popup.OnCancelButtonTapped);
			action.onClick.AddListener(popup.OnActionButtonTapped);
			popup.cancelButton = cancel.gameObject;
			popup.actionButton = action.gameObject;
			popup.cancelButtonTextGameObject = Child<Text>(popup.cancelButton, "Text").gameObject;
			popup.actionButtonTextGameObject = Child<Text>(popup.actionButton, "Text").gameObject;
		});
		Host.Prefab("Prefabs/spinner", root => {
			root.AddComponent<Image>();
			root.AddComponent<CanvasGroup>();
			Child<Image>(root, "Spinner").gameObject.AddComponent<Spinner>();
		});
	}
}

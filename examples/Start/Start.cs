// The start: does Unity's part and no more. It starts the backend stand-in on loopback and points the
// app's HTTP at it, gives the two scenes the root objects the code looks up by name, loads the first
// scene and runs frames, printing the log.
using System;
using System.Globalization;
using Backend;
using UnityEngine;
using UnityEngine.UI;

public static class Start
{
	/// <summary>The scenes in build order: "start" (language files, then the main scene) and "main".</summary>
	public static void Scenes()
	{
		Host.Scene("start", 0, () => {
			new GameObject("LanguageManager").AddComponent<LanguageManager>();
			new GameObject("StartSceneUI").AddComponent<StartSceneUI>();
		});
		Host.Scene("main", 1, () => {
			var canvas = new GameObject("Canvas");
			canvas.AddComponent<Canvas>();
			canvas.AddComponent<CanvasScaler>();
			var camera = new GameObject("Main Camera");
			camera.tag = "MainCamera";
			camera.AddComponent<Camera>();
			camera.AddComponent<AudioSource>();
			camera.AddComponent<global::Main>();
			new GameObject("Login Manager").AddComponent<LoginManager>();
			new GameObject("Facebook Manager").AddComponent<FacebookManager>();
			new GameObject("Facebook Account Upgrade Manager").AddComponent<FacebookAccountUpgradeManager>();
			new GameObject("IAP").AddComponent<AndroidInAppBillingManager>();
			new GameObject("Device Change").AddComponent<DeviceChange>();
			new GameObject("MessageHandler").AddComponent<MessageHandler>();
			new GameObject("Corner Image Marker Manager").AddComponent<ARManager>().gameObject.AddComponent<CornerImageMarkerManager>();
			new GameObject("Selfie Image Marker Manager").AddComponent<ARManager>().gameObject.AddComponent<SelfieImageMarkerManager>();
			var configuration = new GameObject("Configuration");
			configuration.AddComponent<SPConfiguration>();
			configuration.AddComponent<SPConfigurationRequester>();
		});
	}

	public static void Main(string[] args)
	{
		float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 5f;
		using (var backend = new BackendServer()) {
			backend.Start();
			Environment.SetEnvironmentVariable("BACKEND_URL", backend.Url);
			Debug.Log("Backend stand-in at " + backend.Url);
			Scenes();
			Host.LoadScene("start");
			Host.RunUntil(() => false, seconds);
			NavigationController navigation = UnityEngine.Object.FindObjectOfType<NavigationController>();
			Debug.Log("Screen on top: " + (navigation != null && navigation.topGameObject != null ? navigation.topGameObject.name : "none"));
		}
	}
}

// Stand-in for the Unity engine: Application (paths from settings), PlayerPrefs kept in a JSON file, Time,
// Debug to the console, Screen, SystemInfo, Handheld, Input (fed by Host), SceneManager.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
	public enum UserAuthorization { WebCam = 1, Microphone = 2 }

	public static class Application
	{
		internal static RuntimePlatform s_platform = RuntimePlatform.LinuxPlayer;
		static readonly Dictionary<string, string> s_found = new Dictionary<string, string>();
		public static RuntimePlatform platform => s_platform;
		/// <summary>
		/// Fixed in this stub, unlike Unity, which gives the version set in the player settings.
		/// </summary>
		public static string version => "1.0";

		/// <summary>UNITY_PERSISTENT_DATA_PATH, else a folder under the system temp dir (created).</summary>
		public static string persistentDataPath
		{
			get
			{
				var p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
				if (string.IsNullOrEmpty(p)) p = Path.Combine(Path.GetTempPath(), "unity-persistent-data");
				Directory.CreateDirectory(p);
				return p;
			}
		}
		/// <summary>UNITY_STREAMING_ASSETS_PATH, else the first StreamingAssets folder up from the working or base directory.</summary>
		public static string streamingAssetsPath => FromEnvOrUp("UNITY_STREAMING_ASSETS_PATH", "StreamingAssets");
		/// <summary>UNITY_DATA_PATH, else the folder holding streamingAssetsPath.</summary>
		public static string dataPath => FromEnvOrUp("UNITY_DATA_PATH", null) ?? Path.GetDirectoryName(streamingAssetsPath);

		internal static string FromEnvOrUp(string env, string folder)
		{
			var v = Environment.GetEnvironmentVariable(env);
			if (!string.IsNullOrEmpty(v)) return v;
			if (folder == null) return null;
			lock (s_found) if (s_found.TryGetValue(folder, out v)) return v;
			v = new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory }.SelectMany(Up).Select(d => Path.Combine(d, folder))
				.FirstOrDefault(Directory.Exists) ?? Path.Combine(Directory.GetCurrentDirectory(), folder);
			lock (s_found) s_found[folder] = v;
			return v;
		}
		static IEnumerable<string> Up(string start) { for (var d = new DirectoryInfo(start); d != null; d = d.Parent) yield return d.FullName; }

		/// <summary>
		/// Only logged here; Unity hands the URL to the device's browser or handler.
		/// </summary>
		public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
		/// <summary>
		/// Logs, sets Host's flag and sends OnApplicationQuit, but does not end the process itself,
		/// unlike a Unity player, which exits.
		/// </summary>
		public static void Quit()
		{
			Debug.Log("Application.Quit");
			Host.QuitRequested = true;
			Engine.Broadcast("OnApplicationQuit", null);
		}
		public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => new AsyncOperation();
		public static void LoadLevel(int index) => SceneManagement.SceneManager.LoadScene(index);
		public static void LoadLevel(string name) => SceneManagement.SceneManager.LoadScene(name);
	}

	/// <summary>Kept in memory and in persistentDataPath/PlayerPrefs.json, loaded on first use.</summary>
	public static class PlayerPrefs
	{
		class Store
		{
			public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
			public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
			public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
		}
		static Store s_store;
		static readonly object s_lock = new object();
		static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
		static Store Values
		{
			get
			{
				if (s_store == null)
				{
					try { s_store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : null; }
					catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable: " + e.Message); }
					s_store ??= new Store();
				}
				return s_store;
			}
		}
		static void Set<T>(Dictionary<string, T> d, string key, T v) { lock (s_lock) { DeleteKey(key); d[key] = v; } }
		static T Get<T>(Dictionary<string, T> d, string key, T v) { lock (s_lock) return d.TryGetValue(key, out var x) ? x : v; }
		public static void SetString(string key, string value) => Set(Values.strings, key, value ?? "");
		public static void SetInt(string key, int value) => Set(Values.ints, key, value);
		public static string GetString(string key, string defaultValue = "") => Get(Values.strings, key, defaultValue);
		public static int GetInt(string key, int defaultValue = 0) => Get(Values.ints, key, defaultValue);
		public static bool HasKey(string key) { lock (s_lock) return Values.strings.ContainsKey(key) || Values.ints.ContainsKey(key) || Values.floats.ContainsKey(key); }
		public static void DeleteKey(string key) { lock (s_lock) { Values.strings.Remove(key); Values.ints.Remove(key); Values.floats.Remove(key); } }
		public static void DeleteAll() { lock (s_lock) s_store = new Store(); }
		public static void Save() { lock (s_lock) File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }
	}

	public static class Time
	{
		static readonly Stopwatch s_clock = Stopwatch.StartNew();
		static double s_time, s_unscaledTime;
		public static float time => (float)s_time;
		public static float unscaledTime => (float)s_unscaledTime;
		public static float deltaTime => Host.DeltaTime * timeScale;
		public static float unscaledDeltaTime => Host.DeltaTime;
		public static float timeScale { get; set; } = 1f;
		public static int frameCount { get; private set; }
		public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
		/// <summary>
		/// Each frame adds a fixed 0.02 seconds (time is also scaled by timeScale), so after 50
		/// frames at scale 1 time is 1.0, unlike Unity, where time follows the real frame
		/// durations.
		/// </summary>
		internal static void Advance() { s_time += 0.02 * timeScale; s_unscaledTime += 0.02; frameCount++; }
		internal static void Reset() { s_time = 0; s_unscaledTime = 0; frameCount = 0; timeScale = 1f; s_clock.Restart(); }
	}

	public static class Debug
	{
		static void Write(string kind, object message)
		{
			var line = kind + message;
			lock (Host.Logs) Host.Logs.Add(line);
			Console.WriteLine(line);
		}
		public static void Log(object message) => Write("", message);
		public static void Log(object message, Object context) => Write("", message);
		public static void LogWarning(object message) => Write("Warning: ", message);
		public static void LogWarning(object message, Object context) => Write("Warning: ", message);
		public static void LogError(object message) => Write("Error: ", message);
		public static void LogError(object message, Object context) => Write("Error: ", message);
		public static void LogException(Exception exception)
		{
			lock (Host.Exceptions) Host.Exceptions.Add(exception);
			Write("Exception: ", exception);
		}
		public static void LogException(Exception exception, Object context) => LogException(exception);
		public static void Assert(bool condition, object message = null) { if (!condition) Write("Assertion failed: ", message); }
	}

	public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
	public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }

	public static class Screen
	{
		/// <summary>
		/// A fixed portrait 1080 by 1920 screen at 440 dpi unless these fields are set, unlike
		/// Unity, which reports the device's screen.
		/// </summary>
		internal static int s_width = 1080, s_height = 1920;
		public static int width => s_width;
		public static int height => s_height;
		public static float dpi => 440f;
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
		public static bool autorotateToPortrait { get; set; } = true;
		public static bool autorotateToPortraitUpsideDown { get; set; } = true;
		public static bool autorotateToLandscapeLeft { get; set; } = true;
		public static bool autorotateToLandscapeRight { get; set; } = true;
	}

	public static class SystemInfo
	{
		static string s_id;
		/// <summary>Stable per machine: a hash of the machine and user names.</summary>
		public static string deviceUniqueIdentifier => s_id ??= Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
			System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName))).ToLowerInvariant();
	}

	public enum FullScreenMovieControlMode { Full, Minimal, CancelOnInput, Hidden }
	public enum FullScreenMovieScalingMode { None, AspectFit, AspectFill, Fill }
	public static class Handheld
	{
		/// <summary>
		/// Only logs the path and returns true; Unity plays the movie full screen.
		/// </summary>
		public static bool PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode, FullScreenMovieScalingMode scalingMode)
		{
			Debug.Log("Handheld.PlayFullScreenMovie: " + path);
			return true;
		}
	}

	public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Menu = 319, Mouse0 = 323, Mouse1 = 324 }
	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
		public TouchPhase phase { get; set; }
	}

	/// <summary>What the player reads from the device; Host sets it for the next frame.</summary>
	public static class Input
	{
		internal static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
		internal static readonly Dictionary<int, bool> s_pendingButtons = new Dictionary<int, bool>();
		static readonly bool[] s_buttons = new bool[3], s_buttonsDown = new bool[3], s_buttonsUp = new bool[3];
		internal static Touch[] s_pendingTouches;
		static Touch[] s_touches = new Touch[0];
		internal static Vector3 s_mousePosition, s_acceleration;
		internal static DeviceOrientation s_deviceOrientation = DeviceOrientation.Portrait;

		internal static void BeginFrame()
		{
			s_up = s_down; s_down = new HashSet<KeyCode>(s_pressed); s_pressed.Clear();
			for (int i = 0; i < 3; i++)
			{
				bool now = s_pendingButtons.TryGetValue(i, out var v) ? v : s_buttons[i];
				s_buttonsDown[i] = now && !s_buttons[i]; s_buttonsUp[i] = !now && s_buttons[i]; s_buttons[i] = now;
			}
			s_pendingButtons.Clear();
			s_touches = s_pendingTouches ?? new Touch[0]; s_pendingTouches = null;
		}
		internal static void Reset()
		{
			s_pressed.Clear(); s_down.Clear(); s_up.Clear(); s_pendingButtons.Clear();
			for (int i = 0; i < 3; i++) s_buttons[i] = s_buttonsDown[i] = s_buttonsUp[i] = false;
			s_pendingTouches = null; s_touches = new Touch[0];
			s_mousePosition = s_acceleration = Vector3.zero; s_deviceOrientation = DeviceOrientation.Portrait;
		}
		public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
		/// <summary>
		/// Reads the same set as GetKeyDown, so it is true only in the frame the key went down,
		/// unlike Unity, where GetKey stays true while the key is held.
		/// </summary>
		public static bool GetKey(KeyCode key) => s_down.Contains(key);
		/// <summary>
		/// s_up holds the previous frame's down set, so this is true in the frame after a key went
		/// down whether or not it was released, unlike Unity, where it marks the release.
		/// </summary>
		public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
		public static bool GetMouseButtonDown(int button) => s_buttonsDown[button];
		public static bool GetMouseButtonUp(int button) => s_buttonsUp[button];
		public static Vector3 mousePosition => s_mousePosition;
		public static Touch[] touches => (Touch[])s_touches.Clone();
		public static int touchCount => s_touches.Length;
		public static Touch GetTouch(int index) => s_touches[index];
		public static Vector3 acceleration => s_acceleration;
		public static DeviceOrientation deviceOrientation => s_deviceOrientation;
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		internal Scene(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
		public string name { get; }
		public int buildIndex { get; }
	}
	public enum LoadSceneMode { Single, Additive }
	public static class SceneManager
	{
		/// <summary>Applied at the end of the current frame, as Unity does.</summary>
		public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Engine.pendingScene = sceneName;
		/// <summary>
		/// mode is ignored by both overloads, unlike Unity, where Additive keeps the scenes already
		/// loaded.
		/// </summary>
		public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Engine.pendingScene = sceneBuildIndex;
	}
}

// Stand-in for the Unity engine: Host is what the Unity player does around the scripts (the frame loop,
// prefabs and scenes, input, screen, platform), driven by tests and the start program; Engine holds the
// player's inner state (scene objects, live behaviours, coroutines, deferred destroys).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Host
	{
		/// <summary>Game time each frame adds (times Time.timeScale).</summary>
		public const float DeltaTime = 0.02f;
		/// <summary>Every exception the engine caught and logged (from scripts' messages and coroutines).</summary>
		public static readonly List<Exception> Exceptions = new List<Exception>();
		/// <summary>Every line written through Debug.Log*, print and the engine's own notices.</summary>
		public static readonly List<string> Logs = new List<string>();
		/// <summary>Set when a script calls Application.Quit.</summary>
		public static bool QuitRequested { get; internal set; }

		/// <summary>One frame in Unity's order: posted main-thread work, Start, FixedUpdate, Update, animators,
		/// coroutines, Invoke, LateUpdate, OnPreCull/OnPreRender/OnPostRender of the cameras' scripts, OnGUI, end-of-frame coroutines, deferred destroys, scene load;
		/// then game time advances by DeltaTime * timeScale and frameCount by one.</summary>
		public static void Frame() => Engine.Frame();
		public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }
		/// <summary>Runs frames until done() holds or the real-time timeout passes; sleeps ~1 ms between frames
		/// so answers from other threads come in.</summary>
		public static bool RunUntil(Func<bool> done, float timeoutSeconds = 10f)
		{
			var sw = Stopwatch.StartNew();
			while (!done())
			{
				if (sw.Elapsed.TotalSeconds > timeoutSeconds) return false;
				Engine.Frame();
				System.Threading.Thread.Sleep(1);
			}
			return true;
		}
		/// <summary>Thread-safe: runs the action on the main thread at the start of the next frame.</summary>
		public static void Post(Action action) => Engine.posted.Enqueue(action);

		/// <summary>Destroys every object (DontDestroyOnLoad ones too) without calling scripts, and clears
		/// prefabs, scenes, pending work, input, PlayerPrefs (memory and file), Time, Exceptions and Logs;
		/// screen size and platform go back to 1080x1920 and LinuxPlayer.</summary>
		public static void Reset()
		{
			foreach (var go in Engine.objects.ToList()) Engine.Kill(go);
			Engine.objects.Clear(); Engine.behaviours.Clear(); Engine.routines.Clear(); Engine.pendingDestroys.Clear();
			while (Engine.posted.TryDequeue(out _)) { }
			Engine.prefabs.Clear(); Engine.assets.Clear(); Resources.Clear(); Engine.scenes.Clear(); Engine.pendingScene = null; Engine.activeScene = default;
			Input.Reset(); Screen.s_width = 1080; Screen.s_height = 1920; Application.s_platform = RuntimePlatform.LinuxPlayer;
			PlayerPrefs.DeleteAll(); PlayerPrefs.Save();
			Time.Reset();
			Exceptions.Clear(); Logs.Clear(); QuitRequested = false;
		}

		/// <summary>Registers what a prefab holds: Resources.Load(resourcePath) gives an asset GameObject named after
		/// the path's last segment, built once by build in asset mode (no messages, not in the scene, not
		/// findable); Instantiate of it gives a live clone.</summary>
		public static void Prefab(string resourcePath, Action<GameObject> build)
		{
			Engine.prefabs[resourcePath.Trim('/')] = build;
			Engine.assets.Remove(resourcePath.Trim('/'));
		}
		/// <summary>Registers a scene: loading it (SceneManager.LoadScene, Application.LoadLevel, by name or index)
		/// destroys the scene's objects but the DontDestroyOnLoad ones at the end of the frame, then runs build,
		/// which creates the root objects.</summary>
		public static void Scene(string name, int buildIndex, Action build) => Engine.scenes.Add((name, buildIndex, build));
		/// <summary>Loads a registered scene now (what the player does at startup).</summary>
		public static void LoadScene(string name) { SceneManagement.SceneManager.LoadScene(name); Engine.ApplySceneLoad(); }

		// ---- input for the next frame ----
		/// <summary>A key press: GetKeyDown and GetKey hold in the next frame, GetKeyUp in the one after.</summary>
		public static void PressKey(KeyCode key) => Input.s_pressed.Add(key);
		public static void MousePosition(Vector3 position) => Input.s_mousePosition = position;
		/// <summary>Button state from the next frame on; GetMouseButtonDown/Up hold in the frame it changes.</summary>
		public static void MouseButton(int button, bool down) => Input.s_pendingButtons[button] = down;
		/// <summary>The touches of the next frame only.</summary>
		public static void Touches(params Touch[] touches) => Input.s_pendingTouches = touches;
		public static void Acceleration(Vector3 value) => Input.s_acceleration = value;
		public static void DeviceOrientation(DeviceOrientation value) => Input.s_deviceOrientation = value;
		public static void ScreenSize(int width, int height) { Screen.s_width = width; Screen.s_height = height; }
		/// <summary>The app goes to the background (true) or comes back (false): OnApplicationFocus and OnApplicationPause.</summary>
		public static void ApplicationPause(bool paused)
		{
			Engine.Broadcast("OnApplicationFocus", !paused);
			Engine.Broadcast("OnApplicationPause", paused);
		}
	}

	internal static class Engine
	{
		internal static bool assetMode;
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> routines = new List<Coroutine>();
		internal static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
		internal static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
		internal static readonly Dictionary<string, Action<GameObject>> prefabs = new Dictionary<string, Action<GameObject>>();
		internal static readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();
		internal static readonly List<(string name, int index, Action build)> scenes = new List<(string, int, Action)>();
		internal static object pendingScene;
		internal static SceneManagement.Scene activeScene;
		static bool s_endPhase;

		internal class Invocation { public string method; public float due, rate; }

		// ---- messages ----
		static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
		internal static MethodInfo FindMethod(Type type, string name)
		{
			lock (s_methods)
			{
				if (s_methods.TryGetValue((type, name), out var m)) return m;
				for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Where(x => x.Name == name && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
				return s_methods[(type, name)] = m;
			}
		}
		/// <summary>Calls a Unity message if the script has it; exceptions are logged, as Unity does.</summary>
		internal static bool Call(Component c, string name, object arg = null) => Call(c, name, arg, out _);
		static bool Call(Component c, string name, object arg, out object result)
		{
			result = null;
			var m = FindMethod(c.GetType(), name);
			if (m == null) return false;
			try { result = m.Invoke(c, m.GetParameters().Length == 1 ? new[] { arg } : null); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
			return true;
		}
		internal static void Broadcast(string name, object arg)
		{
			foreach (var b in behaviours.ToList()) if (b.isActiveAndEnabled) Call(b, name, arg);
		}

		// ---- lifecycle ----
		internal static void Awaken(Component c)
		{
			if (!(c is Behaviour b) || c.m_destroyed) return;
			if (!b.m_awoken)
			{
				b.m_awoken = true;
				if (b is MonoBehaviour mb) { behaviours.Add(mb); Call(mb, "Awake"); }
			}
			if (b.enabled && !b.m_enabledCalled && c.gameObject.activeInHierarchy && !c.m_destroyed) Enable(b);
		}
		internal static void Enable(Behaviour b) { b.m_enabledCalled = true; if (b is MonoBehaviour) Call(b, "OnEnable"); }
		internal static void Disable(Behaviour b) { if (!b.m_enabledCalled) return; b.m_enabledCalled = false; if (b is MonoBehaviour) Call(b, "OnDisable"); }
		internal static void Activate(GameObject go)
		{
			foreach (var c in go.m_components.ToList()) { if (!go.activeInHierarchy) return; Awaken(c); }
			foreach (var ch in go.transform.m_children.ToList()) if (ch.gameObject.m_activeSelf && go.activeInHierarchy) Activate(ch.gameObject);
		}
		internal static void Deactivate(GameObject go)
		{
			foreach (var c in go.m_components.ToList())
			{
				if (c is Behaviour b) Disable(b);
				if (c is MonoBehaviour mb) mb.StopAllCoroutines();
			}
			foreach (var ch in go.transform.m_children.ToList()) if (ch.gameObject.m_activeSelf) Deactivate(ch.gameObject);
		}

		internal static void DestroyNow(Object obj)
		{
			if (!obj) return;
			if (obj is GameObject go)
			{
				if (go.activeInHierarchy) Deactivate(go);
				DestroyTree(go);
				go.transform.m_parent?.m_children.Remove(go.transform);
			}
			else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted.");
			else if (obj is Component c)
			{
				if (c is Behaviour b) Disable(b);
				DestroyComponent(c);
				c.gameObject.m_components.Remove(c);
			}
			else obj.m_destroyed = true;
		}
		static void DestroyTree(GameObject go)
		{
			foreach (var ch in go.transform.m_children.ToList()) DestroyTree(ch.gameObject);
			foreach (var c in go.m_components.ToList()) DestroyComponent(c);
			go.m_destroyed = true;
			objects.Remove(go);
		}
		static void DestroyComponent(Component c)
		{
			if (c is MonoBehaviour mb)
			{
				mb.StopAllCoroutines(); mb.CancelInvoke();
				if (mb.m_awoken) Call(mb, "OnDestroy");
				behaviours.Remove(mb);
			}
			c.m_destroyed = true;
		}
		/// <summary>Destroys without calling any script (Host.Reset).</summary>
		internal static void Kill(GameObject go)
		{
			foreach (var c in go.m_components) { c.m_destroyed = true; (c as MonoBehaviour)?.m_routines.Clear(); }
			go.m_destroyed = true;
		}

		// ---- coroutines ----
		internal static void Step(Coroutine co)
		{
			while (!co.done)
			{
				var top = co.stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); co.Stop(); return; }
				if (co.done) return;
				if (!more)
				{
					co.stack.Pop();
					if (co.stack.Count == 0)
					{
						co.Stop();
						foreach (var w in routines.ToList()) if (w.waitOn == co && !w.done && w.owner) { w.waitOn = null; Step(w); }
						return;
					}
					continue;
				}
				var y = top.Current;
				co.waitOn = null; co.endOfFrame = false; co.resumeTime = 0f; co.resumeFrame = Time.frameCount + 1;
				switch (y)
				{
					case WaitForSeconds w: co.resumeTime = Time.time + w.m_Seconds; return;
					case WaitForEndOfFrame _: co.endOfFrame = true; co.resumeFrame = s_endPhase ? Time.frameCount + 1 : Time.frameCount; return;
					case Coroutine c: co.waitOn = c; return;
					case AsyncOperation op: co.waitOn = op; return;
					case IEnumerator nested: co.stack.Push(nested); continue;
					default: return;
				}
			}
		}
		static bool Ready(Coroutine co, bool endPhase)
		{
			if (co.done || co.endOfFrame != endPhase || Time.frameCount < co.resumeFrame || Time.time < co.resumeTime) return false;
			if (co.waitOn is Coroutine c) return c.done;
			if (co.waitOn is AsyncOperation op) return op.isDone;
			return true;
		}
		static void RunRoutines(bool endPhase)
		{
			s_endPhase = endPhase;
			foreach (var co in routines.ToList()) if (Ready(co, endPhase) && co.owner) Step(co);
			routines.RemoveAll(c => c.done);
			s_endPhase = false;
		}

		// ---- the frame ----
		internal static void Frame()
		{
			Input.BeginFrame();
			for (int n = posted.Count; n > 0 && posted.TryDequeue(out var action); n--)
			{
				try { action(); } catch (Exception e) { Debug.LogException(e); }
			}
			foreach (var b in behaviours.ToList())
			{
				if (b.m_started || !b.isActiveAndEnabled) continue;
				b.m_started = true;
				if (Call(b, "Start", null, out var r) && r is IEnumerator e) b.StartCoroutine(e);
			}
			Each("FixedUpdate");
			Each("Update");
			foreach (var a in Object.FindObjectsOfType<Animator>()) a.Tick();
			RunRoutines(false);
			foreach (var b in behaviours.ToList())
			{
				foreach (var inv in b.m_invokes.ToList())
				{
					if (inv.due > Time.time || !b.m_invokes.Contains(inv)) continue;
					if (inv.rate >= 0f) inv.due += Mathf.Max(inv.rate, 0.0001f); else b.m_invokes.Remove(inv);
					Call(b, inv.method);
				}
			}
			Each("LateUpdate");
			foreach (var message in new[] { "OnPreCull", "OnPreRender", "OnPostRender" })
				foreach (var b in behaviours.ToList()) if (b.m_started && b.isActiveAndEnabled && b.GetComponent<Camera>() is Camera c && c.enabled) Call(b, message);
			Each("OnGUI");
			RunRoutines(true);
			foreach (var d in pendingDestroys.ToList())
				if (d.time <= Time.time) { pendingDestroys.Remove(d); DestroyNow(d.obj); }
			ApplySceneLoad();
			Time.Advance();
		}
		static void Each(string message)
		{
			foreach (var b in behaviours.ToList()) if (b.m_started && b.isActiveAndEnabled) Call(b, message);
		}

		internal static void ApplySceneLoad()
		{
			if (pendingScene == null) return;
			var s = scenes.FirstOrDefault(x => pendingScene is int i ? x.index == i : x.name == (string)pendingScene);
			if (s.build == null) { Debug.LogError("Scene '" + pendingScene + "' couldn't be loaded because it has not been added to the build settings"); pendingScene = null; return; }
			pendingScene = null;
			foreach (var go in objects.Where(g => g.transform.m_parent == null && !g.m_dontDestroy).ToList()) DestroyNow(go);
			activeScene = new SceneManagement.Scene(s.name, s.index);
			s.build();
		}

		// ---- assets ----
		/// <summary>Builds (once) the asset of a registered prefab, or returns null.</summary>
		internal static GameObject PrefabAsset(string path)
		{
			if (assets.TryGetValue(path, out var go) && go) return go;
			if (!prefabs.TryGetValue(path, out var build)) return null;
			bool was = assetMode;
			assetMode = true;
			try { go = new GameObject(path.Substring(path.LastIndexOf('/') + 1)); assets[path] = go; build(go); }
			finally { assetMode = was; }
			return go;
		}
	}
}

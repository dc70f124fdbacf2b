// Stand-in for the Unity engine: Animator (state follows its parameters), Animation, Camera (plain
// projection maths), renderers, colliders and physics (no physics: raycasts hit nothing), particles, and
// immediate-mode GUI (nothing drawn, no clicks).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		internal string m_name;
		internal float m_time, m_length;
		public bool IsName(string name) => name == m_name || name.EndsWith("." + m_name);
		public int shortNameHash => Animator.StringToHash(m_name);
		public int fullPathHash => Animator.StringToHash("Base Layer." + m_name);
		public float normalizedTime => m_time;
		public float length => m_length;
		public bool loop => false;
	}

	/// <summary>No animation clips exist: a bool parameter set true makes the state of the same name current,
	/// set false the state "Closed" for "Open" (else "Idle"); a trigger makes its own name's state current;
	/// Play(state) switches to it. The new state is reached at the animator's next frame step and is played
	/// through (normalizedTime 1) one step later.</summary>
	public class Animator : Behaviour
	{
		public const float StateLength = 0.3f;
		static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
		readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
		string m_state = "Idle", m_next;
		float m_time = 1f;
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public float speed { get; set; } = 1f;
		public bool applyRootMotion { get; set; }

		public static int StringToHash(string name)
		{
			int h = 0; foreach (char c in name) h = unchecked(h * 31 + c);
			lock (s_names) s_names[h] = name;
			return h;
		}
		static string NameOf(int hash) { lock (s_names) return s_names.TryGetValue(hash, out var n) ? n : null; }

		public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
		public void SetBool(int id, bool value)
		{
			m_params[id] = value;
			var n = NameOf(id);
			if (n != null) m_next = value ? n : n == "Open" ? "Closed" : "Idle";
		}
		public bool GetBool(string name) => GetBool(StringToHash(name));
		public bool GetBool(int id) => m_params.TryGetValue(id, out var v) && v is bool b && b;
		public void SetTrigger(string name) => SetTrigger(StringToHash(name));
		public void SetTrigger(int id) { m_params[id] = true; m_next = NameOf(id); }
		public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
		public void ResetTrigger(int id) { m_params.Remove(id); if (m_next == NameOf(id)) m_next = null; }
		public void SetFloat(string name, float value) => m_params[StringToHash(name)] = value;
		public float GetFloat(string name) => m_params.TryGetValue(StringToHash(name), out var v) && v is float f ? f : 0f;
		public void SetInteger(string name, int value) => m_params[StringToHash(name)] = value;
		public int GetInteger(string name) => m_params.TryGetValue(StringToHash(name), out var v) && v is int i ? i : 0;
		public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { m_state = stateName; m_next = null; m_time = normalizedTime; }
		public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => Play(NameOf(stateNameHash) ?? "", layer, normalizedTime);
		public void Rebind() { m_state = "Idle"; m_next = null; m_time = 1f; }
		public bool IsInTransition(int layerIndex) => false;
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_name = m_state, m_time = m_time, m_length = StateLength };

		internal void Tick()
		{
			if (!isActiveAndEnabled) return;
			if (m_time < 1f) m_time = 1f;
			if (m_next != null) { m_state = m_next; m_next = null; m_time = 0f; }
		}
	}
	public class RuntimeAnimatorController : Object { }

	/// <summary>No Java VM: objects are made, calls do nothing and give empty values.</summary>
	public class AndroidJavaObject : IDisposable
	{
		public AndroidJavaObject(string className, params object[] args) { }
		public void Call(string methodName, params object[] args) { }
		public T Call<T>(string methodName, params object[] args) => Empty<T>();
		public T CallStatic<T>(string methodName, params object[] args) => Empty<T>();
		public void CallStatic(string methodName, params object[] args) { }
		public T Get<T>(string fieldName) => Empty<T>();
		public T GetStatic<T>(string fieldName) => Empty<T>();
		public void Dispose() { }
		static T Empty<T>() => typeof(T) == typeof(string) ? (T)(object)"" : typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject("") : default;
	}
	public class AndroidJavaClass : AndroidJavaObject { public AndroidJavaClass(string className) : base(className) { } }

	/// <summary>No download cache: nothing is ever cached.</summary>
	public static class Caching
	{
		public static bool compressionEnabled { get; set; }
		public static bool IsVersionCached(string url, int version) => false;
		public static bool CleanCache() => true;
	}
	public static class GL { public static bool invertCulling { get; set; } }

	public class AnimationClip : Object { public float length { get; set; } = 1f; }
	public class AnimationState
	{
		public string name { get; internal set; }
		public float time { get; set; }
		public float speed { get; set; } = 1f;
		public float length { get; set; } = 1f;
		public float normalizedTime { get; set; }
	}
	/// <summary>The legacy Animation: playing a clip takes one frame step.</summary>
	public class Animation : Behaviour, IEnumerable
	{
		internal string m_playing;
		public AnimationClip clip { get; set; }
		public bool playAutomatically { get; set; } = true;
		public bool isPlaying => m_playing != null;
		public bool IsPlaying(string name) => m_playing == name;
		public bool Play() => Play(clip != null ? clip.name : "");
		public bool Play(string animation) { m_playing = animation; Host.Post(() => m_playing = null); return true; }
		public void Stop() => m_playing = null;
		public void Stop(string name) { if (m_playing == name) m_playing = null; }
		public AnimationState this[string name] => new AnimationState { name = name };
		public IEnumerator GetEnumerator() { yield break; }
	}

	public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

	/// <summary>A pinhole camera at its transform, looking along forward; screen is Screen.width x height.</summary>
	public class Camera : Behaviour
	{
		public float fieldOfView { get; set; } = 60f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public float depth { get; set; }
		public Color backgroundColor { get; set; }
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public int cullingMask { get; set; } = -1;
		public RenderTexture targetTexture { get; set; }
		public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
		public Matrix4x4 worldToCameraMatrix { get; set; } = Matrix4x4.identity;
		public int pixelWidth => Screen.width;
		public int pixelHeight => Screen.height;
		public float aspect => (float)Screen.width / Screen.height;
		public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
		public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
		public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
		public void ResetProjectionMatrix() => projectionMatrix = Matrix4x4.identity;
		public void ResetWorldToCameraMatrix() => worldToCameraMatrix = Matrix4x4.identity;
		public void Render() { }

		/// <summary>World units per pixel at view distance z.</summary>
		float UnitsPerPixel(float z) => (orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad)) / (Screen.height * 0.5f);
		public Vector3 WorldToScreenPoint(Vector3 world)
		{
			var v = Quaternion.Inverse(transform.rotation) * (world - transform.position);
			float u = UnitsPerPixel(v.z);
			if (u == 0f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, v.z);
			return new Vector3(Screen.width * 0.5f + v.x / u, Screen.height * 0.5f + v.y / u, v.z);
		}
		public Vector3 ScreenToWorldPoint(Vector3 screen)
		{
			float u = UnitsPerPixel(screen.z);
			var v = new Vector3((screen.x - Screen.width * 0.5f) * u, (screen.y - Screen.height * 0.5f) * u, screen.z);
			return transform.position + transform.rotation * v;
		}
		public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * Screen.width, p.y * Screen.height, p.z));
		public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
		public Ray ScreenPointToRay(Vector3 screen)
		{
			if (orthographic) return new Ray(ScreenToWorldPoint(new Vector3(screen.x, screen.y, nearClipPlane)), transform.forward);
			return new Ray(transform.position, ScreenToWorldPoint(new Vector3(screen.x, screen.y, 1f)) - transform.position);
		}
	}
	public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }
	public enum LightType { Spot, Directional, Point }
	public class Light : Behaviour { public Color color { get; set; } = Color.white; public float intensity { get; set; } = 1f; public LightType type { get; set; } }

	public class Renderer : Component
	{
		Material m_material;
		public bool enabled { get; set; } = true;
		public Material material { get => m_material ??= new Material(Shader.Find("Standard")); set => m_material = value; }
		public Material sharedMaterial { get => material; set => material = value; }
		public Material[] materials { get => new[] { material }; set => material = value.FirstOrDefault(); }
		public Bounds bounds => new Bounds(transform.position, Vector3.zero);
		public bool isVisible => enabled && gameObject.activeInHierarchy;
		public int sortingOrder { get; set; }
	}
	public class MeshRenderer : Renderer { }
	public class SpriteRenderer : Renderer { public Sprite sprite { get; set; } public Color color { get; set; } = Color.white; }

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		public Bounds bounds => new Bounds(transform.position, Vector3.zero);
	}
	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
	}
	public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
	public class MeshCollider : Collider { }

	public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
	/// <summary>No physics is simulated: forces add to the velocity and nothing moves.</summary>
	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public float mass { get; set; } = 1f;
		public bool useGravity { get; set; } = true;
		public bool isKinematic { get; set; }
		public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
		{
			if (mode == ForceMode.VelocityChange) velocity += force;
			else if (mode == ForceMode.Impulse) velocity += force / mass;
		}
	}

	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; set; }
		public Transform transform => collider?.transform;
		public Rigidbody rigidbody => collider?.GetComponent<Rigidbody>();
	}
	public static class Physics
	{
		public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = default; return false; }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
		public static bool Raycast(Vector3 origin, Vector3 direction) => false;
		public static RaycastHit[] RaycastAll(Ray ray) => new RaycastHit[0];
	}

	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public bool isStopped => !isPlaying;
		public void Play() => Play(true);
		public void Play(bool withChildren) => isPlaying = true;
		public void Stop() => Stop(true);
		public void Stop(bool withChildren) => isPlaying = false;
		public void Pause() => isPlaying = false;
		public void Clear() { }
		public void Emit(int count) { }
	}

	// ---- immediate-mode GUI: nothing is drawn and nothing is clicked ----
	public class GUIContent
	{
		public string text; public Texture image; public string tooltip;
		public GUIContent() { }
		public GUIContent(string text) { this.text = text; }
		public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
		public GUIContent(Texture image) { this.image = image; }
	}
	public class GUIStyleState { public Color textColor; public Texture2D background; }
	public class GUIStyle
	{
		public GUIStyle() { }
		public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; normal = other.normal; fontStyle = other.fontStyle; }
		public int fontSize;
		public FontStyle fontStyle;
		public TextAnchor alignment;
		public bool wordWrap, richText;
		public Font font;
		public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
		public RectOffset padding = new RectOffset(), margin = new RectOffset();
		public float fixedWidth, fixedHeight;
		public bool stretchWidth, stretchHeight;
	}
	public class GUISkin : Object
	{
		public GUIStyle label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), box = new GUIStyle(), window = new GUIStyle();
	}
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
	public sealed class GUILayoutOption { internal GUILayoutOption() { } }
	public static class GUI
	{
		public delegate void WindowFunction(int id);
		public static GUISkin skin { get; set; } = new GUISkin();
		public static Color color { get; set; } = Color.white;
		public static Color backgroundColor { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;
		public static int depth { get; set; }
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static void Label(Rect position, GUIContent content, GUIStyle style) { }
		public static void Box(Rect position, string text) { }
		public static bool Button(Rect position, string text) => false;
		public static bool Button(Rect position, string text, GUIStyle style) => false;
		public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
		public static bool Button(Rect position, Texture image) => false;
		public static bool Button(Rect position, Texture image, GUIStyle style) => false;
		public static string TextField(Rect position, string text) => text;
		public static string TextField(Rect position, string text, GUIStyle style) => text;
		public static string TextField(Rect position, string text, int maxLength) => text;
		public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;
		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => clientRect;
		public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => clientRect;
		public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, Texture image, GUIStyle style) => clientRect;
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => clientRect;
	}
	public static class GUILayout
	{
		public static GUILayoutOption Width(float width) => new GUILayoutOption();
		public static GUILayoutOption Height(float height) => new GUILayoutOption();
		public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
		public static bool Button(string text, params GUILayoutOption[] options) => false;
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
		public static bool Button(Texture image, params GUILayoutOption[] options) => false;
		public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => false;
		public static void Label(string text, params GUILayoutOption[] options) { }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
		public static string TextField(string text, params GUILayoutOption[] options) => text;
		public static void FlexibleSpace() { }
		public static void Space(float pixels) { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		public static void BeginArea(Rect screenRect) { }
		public static void EndArea() { }
	}
}

namespace UnityEngine.SocialPlatforms
{
	/// <summary>A run of count integers starting at from.</summary>
	public struct Range
	{
		public int from, count;
		public Range(int fromValue, int valueCount) { from = fromValue; count = valueCount; }
	}
}

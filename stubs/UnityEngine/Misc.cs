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
		public float normalizedTime => m_time;
		public float length => m_length;
	}

	/// <summary>No animation clips exist: a bool parameter set true makes the state of the same name current,
	/// set false the state "Closed" for "Open" (else "Idle"); a trigger makes its own name's state current;
	/// Play(state) switches to it. The new state is reached at the animator's next frame step and is played
	/// through (normalizedTime 1) one step later.</summary>
	public class Animator : Behaviour
	{
		public const float StateLength = 0.3f;
		static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
		[NonSerialized] Dictionary<int, object> m_params = new Dictionary<int, object>();
		[NonSerialized] string m_state = "Idle", m_next;
		[NonSerialized] float m_time = 1f;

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
		public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { m_state = stateName; m_next = null; m_time = normalizedTime; }
		public bool IsInTransition(int layerIndex) => false;
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_name = m_state, m_time = m_time, m_length = StateLength };

		internal void Tick()
		{
			if (!isActiveAndEnabled) return;
			if (m_time < 1f) m_time = 1f;
			if (m_next != null) { m_state = m_next; m_next = null; m_time = 0f; }
		}
	}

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

	public class UnityException : Exception { public UnityException(string message) : base(message) { } }

	/// <summary>No download cache: nothing is ever cached.</summary>
	public static class Caching
	{
		public static bool compressionEnabled { get; set; }
		public static bool IsVersionCached(string url, int version) => false;
		public static bool CleanCache() => true;
	}
	public static class GL { public static bool invertCulling { get; set; } }

	/// <summary>The legacy Animation component: plays nothing.</summary>
	public class Animation : Behaviour { }

	/// <summary>A pinhole camera at its transform, looking along forward; the screen is Screen.width x height.</summary>
	public class Camera : Behaviour
	{
		public float fieldOfView { get; set; } = 60f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
		public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
		public void ResetProjectionMatrix() => projectionMatrix = Matrix4x4.identity;
		public void ResetWorldToCameraMatrix() { }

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
		public Ray ScreenPointToRay(Vector3 screen) => orthographic
			? new Ray(ScreenToWorldPoint(new Vector3(screen.x, screen.y, 0f)), transform.forward)
			: new Ray(transform.position, ScreenToWorldPoint(new Vector3(screen.x, screen.y, 1f)) - transform.position);
	}
	public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }

	public class Renderer : Component
	{
		[SerializeField] Material m_sharedMaterial;
		[NonSerialized] Material m_material;
		public bool enabled { get; set; } = true;
		/// <summary>This renderer's own copy of the shared material, made on first use, as Unity does.</summary>
		public Material material
		{
			get => m_material ??= m_sharedMaterial != null ? Instantiate(m_sharedMaterial) : new Material(Shader.Find("Standard"));
			set => m_material = m_sharedMaterial = value;
		}
		/// <summary>Nothing has a mesh: the bounds are a point at the object's position.</summary>
		public Bounds bounds => new Bounds(transform.position, Vector3.zero);
	}
	public class MeshRenderer : Renderer { }

	public class Collider : Component { public bool enabled { get; set; } = true; }
	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
	}

	public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
	/// <summary>No physics is simulated: forces add to the velocity and nothing moves.</summary>
	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public float mass { get; set; } = 1f;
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
		public Transform transform { get; set; }
	}
	public static class Physics
	{
		public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, Mathf.Infinity);
		/// <summary>The nearest enabled BoxCollider of an active object on the ray (boxes only).</summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = default; bool found = false;
			foreach (var box in Object.FindObjectsOfType<BoxCollider>())
			{
				if (!box.enabled) continue;
				Vector3 o = box.transform.InverseTransformPoint(ray.origin) - box.center, d = box.transform.InverseTransformPoint(ray.origin + ray.direction) - box.center - o;
				float near = 0f, far = maxDistance;
				for (int i = 0; i < 3 && near <= far; i++)
				{
					float half = box.size[i] / 2f;
					if (Mathf.Abs(d[i]) < 1e-6f) { if (Mathf.Abs(o[i]) > half) far = -1f; continue; }
					float a = (-half - o[i]) / d[i], b = (half - o[i]) / d[i];
					near = Mathf.Max(near, Mathf.Min(a, b)); far = Mathf.Min(far, Mathf.Max(a, b));
				}
				if (!(near <= far)) continue;
				maxDistance = near; found = true;
				hitInfo = new RaycastHit { point = ray.origin + ray.direction * near, transform = box.transform };
			}
			return found;
		}
	}

	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public void Play() => isPlaying = true;
		public void Stop() => isPlaying = false;
	}

	// ---- immediate-mode GUI: nothing is drawn; a button is clicked by the mouse released inside it ----
	public class GUIStyleState { public Texture2D background; public Color textColor; }
	public class GUIStyle { public GUIStyleState normal = new GUIStyleState(); }
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
	public sealed class GUILayoutOption { }
	public static class GUI
	{
		public delegate void WindowFunction(int id);
		public static void Label(Rect position, string text) { }
		public static bool Button(Rect position, string text) => Button(position, text, null);
		/// <summary>GUI positions count from the screen's top, the mouse's from its bottom.</summary>
		public static bool Button(Rect position, string text, GUIStyle style) =>
			Input.GetMouseButtonUp(0) && position.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
		public static string TextField(Rect position, string text, int maxLength) => text;
		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, Texture image, GUIStyle style) => clientRect;
	}
	public static class GUILayout
	{
		public static GUILayoutOption Width(float width) => new GUILayoutOption();
		public static GUILayoutOption Height(float height) => new GUILayoutOption();
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
		public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => false;
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
		public static void FlexibleSpace() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void EndVertical() { }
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

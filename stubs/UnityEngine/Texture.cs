// Stand-in for the Unity engine: textures with real RGBA pixels (PNG/JPG through StbImageSharp and
// StbImageWriteSharp), sprites, text assets, materials, asset bundles, and Resources (registered prefabs,
// files under a Resources folder, blank placeholders otherwise).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
	/// <summary>
	/// Image, sprite, text, shader, material and bundle types kept as plain in-memory data, and
	/// Resources.Load, which tries registered prefabs, then a per-type cache, then files under the
	/// Resources root, and builds a blank placeholder when no file matches.
	/// </summary>
	public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }

	public class Texture : Object
	{
		internal int m_width, m_height;
		public virtual int width { get => m_width; set => m_width = value; }
		public virtual int height { get => m_height; set => m_height = value; }
	}

	/// <summary>Pixels are kept bottom row first, as Unity does.</summary>
	public class Texture2D : Texture
	{
		internal Color32[] m_pixels;
		public TextureFormat format { get; private set; }
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			m_width = width; m_height = height; this.format = format;
			m_pixels = new Color32[width * height];
		}
		internal Texture2D() : this(0, 0) { }
		internal static Texture2D Blank(string name) => new Texture2D(4, 4) { name = name };

		/// <summary>
		/// Out-of-range coordinates are always clamped to the edge here, whatever the wrap mode,
		/// while Unity clamps or repeats them by the texture's wrapMode.
		/// </summary>
		public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
		public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = c; }
		public Color GetPixelBilinear(float u, float v)
		{
			float x = u * m_width - 0.5f, y = v * m_height - 0.5f; int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
			float fx = x - x0, fy = y - y0;
			return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
		}
		public Color[] GetPixels() => m_pixels.Select(p => (Color)p).ToArray();
		public void SetPixels(Color[] colors) { for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i]; }
		public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
		public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
		/// <summary>
		/// Empty body: makeNoLongerReadable is ignored, so pixels stay readable afterwards, whereas
		/// Unity makes later pixel reads fail once it is true.
		/// </summary>
		public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
		public bool Resize(int width, int height) { m_width = width; m_height = height; m_pixels = new Color32[width * height]; return true; }
		/// <summary>There is no rendered screen: the pixels read are blank (transparent black).</summary>
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
		{
			for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
		}

		public bool LoadImage(byte[] data, bool markNonReadable = false)
		{
			ImageResult img;
			try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
			catch (Exception) { return false; }
			m_width = img.Width; m_height = img.Height; m_pixels = new Color32[m_width * m_height];
			for (int y = 0; y < m_height; y++)
				for (int x = 0; x < m_width; x++)
				{
					int s = ((m_height - 1 - y) * m_width + x) * 4;
					m_pixels[y * m_width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
				}
			return true;
		}
		byte[] TopDownRgba()
		{
			var d = new byte[m_width * m_height * 4];
			for (int y = 0; y < m_height; y++)
				for (int x = 0; x < m_width; x++)
				{
					var p = m_pixels[(m_height - 1 - y) * m_width + x]; int s = (y * m_width + x) * 4;
					d[s] = p.r; d[s + 1] = p.g; d[s + 2] = p.b; d[s + 3] = p.a;
				}
			return d;
		}
		public byte[] EncodeToPNG()
		{
			using var ms = new MemoryStream();
			new ImageWriter().WritePng(TopDownRgba(), m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
			return ms.ToArray();
		}
		public byte[] EncodeToJPG(int quality = 75)
		{
			using var ms = new MemoryStream();
			new ImageWriter().WriteJpg(TopDownRgba(), m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
			return ms.ToArray();
		}
	}

	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; } = 100f;
		/// <summary>pivot is relative to the rect (0..1), kept in pixels as Unity reports it.</summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
			=> new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
		internal static Sprite Blank(string name) { var t = Texture2D.Blank(name); var s = Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)); s.name = name; return s; }
	}
	public enum SpriteMeshType { FullRect, Tight }

	public class TextAsset : Object
	{
		readonly byte[] m_bytes;
		public TextAsset() : this("") { }
		public TextAsset(string text) { m_bytes = System.Text.Encoding.UTF8.GetBytes(text); }
		internal TextAsset(byte[] bytes) { m_bytes = bytes; }
		public string text => System.Text.Encoding.UTF8.GetString(m_bytes);
		public byte[] bytes => m_bytes;
		public override string ToString() => text;
	}

	public class Shader : Object
	{
		/// <summary>
		/// Any name yields a new shader, while Unity returns null when no shader of that name
		/// exists.
		/// </summary>
		public static Shader Find(string name) => new Shader { name = name };
	}

	public class Material : Object
	{
		public Material(Shader shader) { this.shader = shader; }
		public Shader shader { get; set; }
		public Color color { get; set; } = Color.white;
		public Texture mainTexture { get; set; }
	}

	/// <summary>A downloaded bundle: bytes that are text name its assets, one a line; other bytes make one
	/// asset, "memory". Its assets are the prefabs registered under their names (Host.Prefab), blank
	/// placeholders named as asked otherwise (a texture for an image name asked as any asset).</summary>
	public class AssetBundle : Object
	{
		string[] m_names;
		public static AssetBundle LoadFromMemory(byte[] binary) => binary != null && binary.Length > 0 ? new AssetBundle { name = "memory", m_names = binary.All(b => b >= 32 || b == '\n' || b == '\r')
			? System.Text.Encoding.UTF8.GetString(binary).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new[] { "memory" } } : null;
		public Object LoadAsset(string name, Type type) => type.IsAssignableFrom(typeof(GameObject)) && Engine.PrefabAsset(name) != null ? Engine.PrefabAsset(name)
			: Resources.Placeholder(type == typeof(Object) && new[] { ".png", ".jpg" }.Contains(Path.GetExtension(name).ToLowerInvariant()) ? typeof(Texture2D) : type, Path.GetFileNameWithoutExtension(name));
		public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
		public AssetBundleRequest LoadAssetAsync(string name) => LoadAssetAsync(name, typeof(Object));
		public AssetBundleRequest LoadAssetAsync(string name, Type type) => new AssetBundleRequest { asset = LoadAsset(name, type) };
		public string[] GetAllAssetNames() => m_names;
		/// <summary>
		/// Empty body: nothing is freed, unlike Unity, which unloads the bundle and, when the
		/// argument is true, also destroys the assets loaded from it.
		/// </summary>
		public void Unload(bool unloadAllLoadedObjects) { }
	}
	public class AssetBundleRequest : AsyncOperation { public Object asset { get; internal set; } }

	public static class Resources
	{
		static readonly string[] s_images = { ".png", ".jpg", ".jpeg" };
		static readonly string[] s_texts = { ".txt", ".json", ".xml", ".bytes", ".csv", ".html", ".htm", ".yaml" };
		/// <summary>UNITY_RESOURCES_PATH, else the first Resources folder up from the working or base directory.</summary>
		static string Root => Application.FromEnvOrUp("UNITY_RESOURCES_PATH", "Resources");

		public static Object Load(string path) => Load(path, typeof(Object));
		public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
		public static Object Load(string path, Type type)
		{
			path = path.Trim('/');
			var prefab = Engine.PrefabAsset(path);
			if (prefab != null)
				return type.IsAssignableFrom(typeof(GameObject)) ? prefab : typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : null;
			string key = type.Name + ":" + path;
			if (s_loaded.TryGetValue(key, out var cached) && cached) return cached;
			var file = FindFile(path);
			Object asset = file != null ? FromFile(file, type) : null;
			// When no file matches, a placeholder is returned instead of the null Unity gives for
			// a missing resource; a file of an unsuited type still gives null.
			if (asset == null && file == null)
			{
				if (type == typeof(Object)) type = typeof(GameObject);
				asset = Placeholder(type, path.Substring(path.LastIndexOf('/') + 1));
			}
			if (asset != null) s_loaded[key] = asset;
			return asset;
		}
		static readonly Dictionary<string, Object> s_loaded = new Dictionary<string, Object>();
		/// <summary>
		/// Frees nothing and leaves the cache as it is, while Unity unloads assets that nothing
		/// references.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

		static string FindFile(string path)
		{
			var full = Path.Combine(Root, path);
			var dir = Path.GetDirectoryName(full);
			if (!Directory.Exists(dir)) return null;
			return Directory.GetFiles(dir, Path.GetFileName(full) + ".*").Where(f => !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault();
		}
		static Object FromFile(string file, Type type)
		{
			var ext = Path.GetExtension(file).ToLowerInvariant();
			var name = Path.GetFileNameWithoutExtension(file);
			if (s_images.Contains(ext))
			{
				var tex = new Texture2D(2, 2) { name = name };
				tex.LoadImage(File.ReadAllBytes(file));
				if (type == typeof(Sprite)) { var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)); s.name = name; return s; }
				return type.IsInstanceOfType(tex) ? tex : null;
			}
			if (s_texts.Contains(ext)) { var t = new TextAsset(File.ReadAllBytes(file)) { name = name }; return type.IsInstanceOfType(t) ? t : null; }
			if (ext == ".wav" && type.IsAssignableFrom(typeof(AudioClip))) return AudioClip.FromWav(File.ReadAllBytes(file), name);
			return null;
		}

		/// <summary>What a missing asset of the asked type is replaced by; null for types without a blank form.</summary>
		internal static Object Placeholder(Type type, string name)
		{
			if (type == typeof(Sprite)) return Sprite.Blank(name);
			if (type == typeof(Texture2D) || type == typeof(Texture)) return Texture2D.Blank(name);
			if (type == typeof(AudioClip)) return AudioClip.Create(name, 0, 1, 44100, false);
			if (type == typeof(GameObject) || type == typeof(Object) || typeof(Component).IsAssignableFrom(type))
			{
				bool was = Engine.assetMode;
				Engine.assetMode = true;
				try
				{
					var go = new GameObject(name);
					return type == typeof(GameObject) || type == typeof(Object) ? go : go.AddComponent(type);
				}
				finally { Engine.assetMode = was; }
			}
			return null;
		}
		internal static void Clear() => s_loaded.Clear();
	}
}

// Stand-in for the Unity engine: WWW — real HTTP through HttpClient (http(s) URLs go to the address in
// BACKEND_URL when set, keeping path and query), file:// URLs read the local file; the answer is handed
// over on the main thread in the frame step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	internal static class Http
	{
		static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

		/// <summary>The URL actually asked: http(s) ones re-pointed at BACKEND_URL when it is set.</summary>
		internal static Uri Target(string url)
		{
			var uri = new Uri(url);
			var backend = Environment.GetEnvironmentVariable("BACKEND_URL");
			if ((uri.Scheme == "http" || uri.Scheme == "https") && !string.IsNullOrEmpty(backend))
				uri = new Uri(new Uri(backend.TrimEnd('/') + "/"), uri.PathAndQuery.TrimStart('/'));
			return uri;
		}

		/// <summary>Runs the request off the main thread, then calls done(bytes, error, headers) in a frame step.</summary>
		internal static void Send(string url, byte[] postData, Dictionary<string, string> headers, Action<byte[], string, Dictionary<string, string>> done)
		{
			Task.Run(async () =>
			{
				byte[] bytes = null; string error = null; var responseHeaders = new Dictionary<string, string>();
				try
				{
					var uri = Target(url);
					if (uri.IsFile) bytes = File.ReadAllBytes(uri.LocalPath);
					else
					{
						var req = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, uri);
						if (postData != null) req.Content = new ByteArrayContent(postData);
						if (headers != null)
							foreach (var h in headers)
								if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value)) req.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
						using var resp = await s_client.SendAsync(req);
						bytes = await resp.Content.ReadAsByteArrayAsync();
						foreach (var h in resp.Headers) responseHeaders[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						foreach (var h in resp.Content.Headers) responseHeaders[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						responseHeaders["STATUS"] = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
						if (!resp.IsSuccessStatusCode) error = (int)resp.StatusCode + " " + resp.ReasonPhrase;
					}
				}
				catch (Exception e) { error = e.GetBaseException().Message; bytes ??= new byte[0]; }
				Host.Post(() => done(bytes ?? new byte[0], error, responseHeaders));
			});
		}
	}
}

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction, IDisposable
	{
		byte[] m_bytes = new byte[0];
		bool m_done;
		public WWW(string url) : this(url, null, null) { }
		public WWW(string url, byte[] postData) : this(url, postData, null) { }
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			this.url = url;
			Networking.Http.Send(url, postData, headers, (b, e, h) => { m_bytes = b; error = e; responseHeaders = h; m_done = true; });
		}
		/// <summary>No cache: a plain download.</summary>
		public static WWW LoadFromCacheOrDownload(string url, int version) => new WWW(url);
		public static WWW LoadFromCacheOrDownload(string url, int version, uint crc) => new WWW(url);

		public string url { get; }
		public bool isDone => m_done;
		public float progress => m_done ? 1f : 0f;
		public override bool keepWaiting => !m_done;
		/// <summary>null when the download succeeded.</summary>
		public string error { get; private set; }
		public Dictionary<string, string> responseHeaders { get; private set; } = new Dictionary<string, string>();
		public byte[] bytes => m_bytes;
		public string text => System.Text.Encoding.UTF8.GetString(m_bytes);
		/// <summary>A new texture each time; an 8x8 blank one when the data is no image.</summary>
		public Texture2D texture { get { var t = new Texture2D(8, 8); LoadImageIntoTexture(t); return t; } }
		public void LoadImageIntoTexture(Texture2D tex) { if (!tex.LoadImage(m_bytes)) tex.Resize(8, 8); }
		public AudioClip audioClip => GetAudioClip(false, false, AudioType.UNKNOWN);
		public AudioClip GetAudioClip(bool threeD = false, bool stream = false, AudioType audioType = AudioType.UNKNOWN) =>
			AudioClip.FromWav(m_bytes, Path.GetFileNameWithoutExtension(url)) ?? AudioClip.Create(Path.GetFileNameWithoutExtension(url), 0, 1, 44100, false);
		public AssetBundle assetBundle => AssetBundle.LoadFromMemory(m_bytes);
		public void Dispose() { }
	}
}

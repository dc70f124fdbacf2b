// Working replacement for the BestHTTP library: written from its callers in src/.
// Sends real HTTP through one shared HttpClient on a worker task (file:// URIs are read from disk)
// and hands progress, streamed fragments and the finished callback to the engine's frame step: a
// hidden MonoBehaviour drains a thread-safe queue in its Update. If the environment variable
// BACKEND_URL is set (e.g. http://127.0.0.1:5123), every http(s) request goes to that address with
// its path and query kept; Uri still reports the original address. A request is also a coroutine
// (IEnumerator) that runs until its callback has been delivered.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
	/// <summary>
	/// The enum has only these four methods, unlike BestHTTP's HTTPMethods, which also has others
	/// such as Head and Patch.
	/// </summary>
	public enum HTTPMethods { Get, Post, Put, Delete }

	public enum HTTPRequestStates { Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, int downloaded, int downloadLength);

	public class HTTPRequest : IEnumerator, IDisposable
	{
		public Uri Uri { get; private set; }
		public HTTPMethods MethodType { get; set; }
		public byte[] RawData { get; set; }
		public Stream UploadStream { get; set; }
		public bool UseStreaming { get; set; }
		public int StreamFragmentSize { get; set; }
		public bool DisableCache { get; set; }
		public TimeSpan ConnectTimeout { get; set; }
		public TimeSpan Timeout { get; set; }
		public OnDownloadProgressDelegate OnProgress;
		public HTTPRequestStates State { get { return state; } }
		public HTTPResponse Response { get; private set; }
		public Exception Exception { get; private set; }

		OnRequestFinishedDelegate callback;
		List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
		List<KeyValuePair<string, string>> fields;
		volatile HTTPRequestStates state = HTTPRequestStates.Initial;
		CancellationTokenSource abort = new CancellationTokenSource();
		bool done;
		long downloaded;
		int progressPending;

		public HTTPRequest(Uri uri) : this(uri, HTTPMethods.Get, null) { }
		public HTTPRequest(Uri uri, HTTPMethods methodType) : this(uri, methodType, null) { }
		public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback) : this(uri, HTTPMethods.Get, callback) { }
		public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
		{
			Uri = uri;
			MethodType = methodType;
			this.callback = callback;
			StreamFragmentSize = 4 * 1024;
			ConnectTimeout = TimeSpan.FromSeconds(20);
			Timeout = TimeSpan.FromSeconds(60);
		}

		public void SetHeader(string name, string value)
		{
			headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
			headers.Add(new KeyValuePair<string, string>(name, value));
		}

		public bool HasHeader(string name)
		{
			return headers.Exists(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
		}

		public void AddField(string fieldName, string value)
		{
			if (fields == null)
				fields = new List<KeyValuePair<string, string>>();
			fields.Add(new KeyValuePair<string, string>(fieldName, value));
		}

		public HTTPRequest Send()
		{
			if (state != HTTPRequestStates.Initial)
				return this;
			state = HTTPRequestStates.Queued;
			HTTPUpdateDelegator.CheckInstance();
			Task.Run(Run);
			return this;
		}

		/// <summary>
		/// A sent request ends as Aborted and its callback gets a null response; an unsent one just
		/// becomes Aborted.
		/// </summary>
		public void Abort()
		{
			if (done)
				return;
			if (state == HTTPRequestStates.Initial)
				done = true;
			state = HTTPRequestStates.Aborted;
			abort.Cancel();
		}

		public void Dispose()
		{
			if (UploadStream != null)
				UploadStream.Dispose();
		}

		public object Current { get { return null; } }
		public bool MoveNext() { return !done; }
		public void Reset() { }

		// ---- worker side ----

		static readonly HttpRequestOptionsKey<TimeSpan> ConnectTimeoutKey = new HttpRequestOptionsKey<TimeSpan>("ConnectTimeout");

		class ConnectTimeoutException : Exception
		{
			public ConnectTimeoutException() : base("Connection timed out") { }
		}

		/// <summary>
		/// With UseCookies off and no cookie jar of its own, this stub neither stores nor sends
		/// cookies unless a caller sets the header, unlike BestHTTP, which keeps cookies by
		/// default.
		/// </summary>
		static readonly HttpClient client = new HttpClient(new SocketsHttpHandler {
			UseCookies = false,
			AutomaticDecompression = System.Net.DecompressionMethods.All,
			ConnectCallback = async (context, token) => {
				TimeSpan limit;
				if (!context.InitialRequestMessage.Options.TryGetValue(ConnectTimeoutKey, out limit))
					limit = TimeSpan.FromSeconds(20);
				Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
				using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token)) {
					cts.CancelAfter(limit);
					try {
						await socket.ConnectAsync(context.DnsEndPoint, cts.Token);
					} catch (OperationCanceledException) when (!token.IsCancellationRequested) {
						socket.Dispose();
						throw new ConnectTimeoutException();
					} catch {
						socket.Dispose();
						throw;
					}
				}
				return new NetworkStream(socket, true);
			}
		}) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

		Uri Target()
		{
			string backend = Environment.GetEnvironmentVariable("BACKEND_URL");
			if (string.IsNullOrEmpty(backend) || (Uri.Scheme != "http" && Uri.Scheme != "https"))
				return Uri;
			return new Uri(backend.TrimEnd('/') + Uri.PathAndQuery);
		}

		async Task Run()
		{
			HTTPResponse response = null;
			List<byte[]> last = null;
			HTTPRequestStates end = HTTPRequestStates.Finished;
			Exception error = null;
			CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
			timeout.CancelAfter(Timeout);
			try {
				if (state == HTTPRequestStates.Queued)
					state = HTTPRequestStates.Processing;
				if (Uri.IsFile) {
					string path = Uri.LocalPath;
					bool exists = File.Exists(path);
					response = new HTTPResponse(exists ? 200 : 404, exists ? "OK" : "Not Found");
					if (exists) {
						using (FileStream body = File.OpenRead(path))
							last = await Read(response, body, body.Length, timeout.Token);
					}
				} else {
					using (HttpRequestMessage message = BuildMessage())
					using (HttpResponseMessage result = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
						response = new HTTPResponse((int)result.StatusCode, result.ReasonPhrase);
						foreach (KeyValuePair<string, IEnumerable<string>> h in result.Headers)
							response.AddHeader(h.Key, h.Value);
						foreach (KeyValuePair<string, IEnumerable<string>> h in result.Content.Headers)
							response.AddHeader(h.Key, h.Value);
						using (Stream body = await result.Content.ReadAsStreamAsync(timeout.Token))
							last = await Read(response, body, result.Content.Headers.ContentLength ?? -1, timeout.Token);
					}
				}
			} catch (Exception e) {
				response = null;
				if (abort.IsCancellationRequested)
					end = HTTPRequestStates.Aborted;
				else if (IsConnectTimeout(e))
					end = HTTPRequestStates.ConnectionTimedOut;
				else if (timeout.IsCancellationRequested)
					end = HTTPRequestStates.TimedOut;
				else {
					end = HTTPRequestStates.Error;
					error = e;
				}
			} finally {
				timeout.Dispose();
				Dispose();
			}
			HTTPUpdateDelegator.Post(() => Finish(end, response, error, last));
		}

		static bool IsConnectTimeout(Exception e)
		{
			for (; e != null; e = e.InnerException)
				if (e is ConnectTimeoutException)
					return true;
			return false;
		}

		HttpRequestMessage BuildMessage()
		{
			HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), Target());
			message.Options.Set(ConnectTimeoutKey, ConnectTimeout);
			if (fields != null)
				message.Content = new FormUrlEncodedContent(fields);
			else if (RawData != null)
				message.Content = new ByteArrayContent(RawData);
			else if (UploadStream != null)
				message.Content = new StreamContent(UploadStream);
			foreach (KeyValuePair<string, string> h in headers) {
				if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)) {
					// A Content- header set on a request that has no body is dropped here, whereas
					// BestHTTP writes out the headers it is given.
					if (message.Content != null) {
						message.Content.Headers.Remove(h.Key);
						message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				} else {
					message.Headers.TryAddWithoutValidation(h.Key, h.Value);
				}
			}
			// DisableCache only adds a no-cache Cache-Control header here, and no response cache
			// exists, unlike BestHTTP, which keeps its own cache of responses that this flag
			// bypasses.
			if (DisableCache)
				message.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
			return message;
		}

		/// <summary>
		/// Reads the body, reporting progress. A streamed successful response is handed over in
		/// fragments of StreamFragmentSize bytes; the remainder is returned for the final callback.
		/// Otherwise the whole body becomes Data.
		/// </summary>
		async Task<List<byte[]>> Read(HTTPResponse response, Stream body, long length, CancellationToken token)
		{
			bool streaming = UseStreaming && response.StatusCode >= 200 && response.StatusCode < 300;
			int fragmentSize = Math.Max(StreamFragmentSize, 1);
			MemoryStream buffer = new MemoryStream();
			byte[] chunk = new byte[streaming ? fragmentSize : 81920];
			int n;
			while ((n = await body.ReadAsync(chunk, 0, chunk.Length, token)) > 0) {
				buffer.Write(chunk, 0, n);
				Interlocked.Add(ref downloaded, n);
				if (Interlocked.Exchange(ref progressPending, 1) == 0)
					HTTPUpdateDelegator.Post(() => Progress(length));
				if (streaming && buffer.Length >= fragmentSize) {
					byte[] fragment = buffer.ToArray();
					buffer.SetLength(0);
					HTTPUpdateDelegator.Post(() => Deliver(response, new List<byte[]> { fragment }));
				}
			}
			if (!streaming) {
				response.Data = buffer.ToArray();
				return null;
			}
			return buffer.Length > 0 ? new List<byte[]> { buffer.ToArray() } : null;
		}

		// ---- main thread side ----

		void Progress(long length)
		{
			Interlocked.Exchange(ref progressPending, 0);
			if (!done && state != HTTPRequestStates.Aborted && OnProgress != null)
				OnProgress(this, (int)Interlocked.Read(ref downloaded), (int)length);
		}

		void Deliver(HTTPResponse response, List<byte[]> fragments)
		{
			if (done || state == HTTPRequestStates.Aborted)
				return;
			response.fragments = fragments;
			Response = response;
			if (callback != null)
				callback(this, response);
		}

		void Finish(HTTPRequestStates end, HTTPResponse response, Exception error, List<byte[]> last)
		{
			if (done)
				return;
			done = true;
			if (state == HTTPRequestStates.Aborted) {
				end = HTTPRequestStates.Aborted;
				response = null;
				error = null;
			}
			if (response != null) {
				response.fragments = last;
				response.IsStreamingFinished = true;
			}
			state = end;
			Response = response;
			Exception = error;
			if (callback != null)
				callback(this, response);
		}
	}

	public class HTTPResponse
	{
		public int StatusCode { get; private set; }
		public string Message { get; private set; }
		public byte[] Data { get; internal set; }
		public bool IsStreamingFinished { get; internal set; }
		public string DataAsText { get { return Data == null ? "" : Encoding.UTF8.GetString(Data); } }

		internal List<byte[]> fragments;
		Dictionary<string, List<string>> headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		Texture2D texture;

		internal HTTPResponse(int statusCode, string message)
		{
			StatusCode = statusCode;
			Message = message;
		}

		internal void AddHeader(string name, IEnumerable<string> values)
		{
			List<string> list;
			if (!headers.TryGetValue(name, out list))
				headers[name] = list = new List<string>();
			list.AddRange(values);
		}

		/// <summary>The values of a header, or null when the response has none.</summary>
		public List<string> GetHeaderValues(string name)
		{
			List<string> list;
			return headers.TryGetValue(name, out list) ? list : null;
		}

		/// <summary>The fragments received since the last call, or null.</summary>
		public List<byte[]> GetStreamedFragments()
		{
			List<byte[]> result = fragments;
			fragments = null;
			return result;
		}

		public Texture2D DataAsTexture2D {
			get {
				if (texture == null && Data != null) {
					texture = new Texture2D(0, 0);
					texture.LoadImage(Data);
				}
				return texture;
			}
		}
	}

	class HTTPUpdateDelegator : MonoBehaviour
	{
		static HTTPUpdateDelegator instance;
		static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

		internal static void CheckInstance()
		{
			if (instance == null) {
				// Work left from a delegator that was destroyed belongs to a world that is gone.
				Action stale;
				while (queue.TryDequeue(out stale)) { }
				GameObject go = new GameObject("HTTP Update Delegator");
				DontDestroyOnLoad(go);
				instance = go.AddComponent<HTTPUpdateDelegator>();
			}
		}

		internal static void Post(Action action)
		{
			queue.Enqueue(action);
		}

		void Update()
		{
			// Only what was queued before this frame, so work posted by a callback waits a frame.
			Action action;
			for (int n = queue.Count; n > 0 && queue.TryDequeue(out action); n--) {
				try {
					action();
				} catch (Exception e) {
					Debug.LogError(e);
				}
			}
		}
	}
}

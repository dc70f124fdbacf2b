// Stand-in for the app's REST backend: a small HTTP server on 127.0.0.1 that keeps in memory what the
// app sends and answers from it. Requests come with the app's own paths (any prefix); routing uses the
// path's tail: collection, optional id, optional action. This file: host API, HTTP plumbing, routing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Backend
{
	public partial class BackendServer : IDisposable
	{
		readonly object gate = new object();
		HttpListener listener;

		/// <summary>Base address, e.g. "http://127.0.0.1:5123" (no trailing slash); set by Start.</summary>
		public string Url { get; private set; }

		/// <summary>How long an issued access token stays valid.</summary>
		public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

		public void Start()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Url = "http://127.0.0.1:" + port;
			new Thread(Loop) { IsBackground = true, Name = "Backend stand-in" }.Start();
		}

		public void Stop()
		{
			var l = listener;
			listener = null;
			if (l != null) { try { l.Close(); } catch (Exception) { } }
		}

		public void Dispose() { Stop(); }

		/// <summary>Stores an item as a POST from its owner would (nested objects become their own rows); returns the stored row.</summary>
		public JsonObject Add(string collection, JsonObject item)
		{
			lock (gate) return (JsonObject)Insert(collection, item, Str(item["owner"])).DeepClone();
		}

		/// <summary>Stored rows as kept (user rows with their password), in insertion order.</summary>
		public IReadOnlyList<JsonObject> All(string collection)
		{
			lock (gate) return Table(collection).Select(r => (JsonObject)r.DeepClone()).ToList();
		}

		public JsonObject Get(string collection, string id)
		{
			lock (gate) return (JsonObject)Find(collection, id)?.DeepClone();
		}

		/// <summary>Keeps bytes as a file row and serves them at the returned row's file_url.</summary>
		public JsonObject AddFile(string name, byte[] bytes, string contentType = null)
		{
			lock (gate)
			{
				var f = Insert("files", new JsonObject { ["file_name"] = name }, null);
				KeepBlob(f, bytes, contentType);
				return (JsonObject)f.DeepClone();
			}
		}

		void Loop()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = listener?.GetContext(); } catch (Exception) { return; }
				if (ctx == null) return;
				Task.Run(() => Serve(ctx));
			}
		}

		class Req
		{
			public string Method;
			public List<string> Path;
			public List<KeyValuePair<string, string>> Query = new List<KeyValuePair<string, string>>();
			public JsonObject Body = new JsonObject();
			public JsonNode RawJson;
			public string Caller;
			public bool TokenRejected;
		}

		class Reply
		{
			public int Status = 200;
			public byte[] Body;
			public string Type = "application/json";
			public string Range;
		}

		class ApiError : Exception
		{
			public int Status; public string Code;
			public ApiError(int status, string code, string message) : base(message) { Status = status; Code = code; }
		}

		static ApiError Fail(int status, string message, string code = null)
		{
			return new ApiError(status, code ?? (status == 404 ? "not_found" : status == 401 ? "unauthorized" : status == 403 ? "forbidden" : "invalid_request"), message);
		}

		static readonly JsonSerializerOptions Relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		static Reply Json(JsonNode node, int status = 200)
		{
			return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(node == null ? "null" : node.ToJsonString(Relaxed)) };
		}

		void Serve(HttpListenerContext ctx)
		{
			Reply r;
			try
			{
				var q = Parse(ctx.Request);
				lock (gate) r = Route(q);
			}
			catch (JsonException e)
			{
				r = Json(new JsonObject { ["error"] = "invalid_request", ["error_description"] = "The body is not JSON: " + e.Message }, 400);
			}
			catch (ApiError e)
			{
				r = Json(new JsonObject { ["error"] = e.Code, ["error_description"] = e.Message }, e.Status);
			}
			catch (Exception e)
			{
				r = Json(new JsonObject { ["error"] = "server_error", ["error_description"] = e.Message }, 500);
			}
			try
			{
				var res = ctx.Response;
				res.StatusCode = r.Status;
				res.ContentType = r.Type;
				if (r.Range != null) res.AddHeader("Content-Range", r.Range);
				res.ContentLength64 = r.Body.Length;
				res.OutputStream.Write(r.Body, 0, r.Body.Length);
				res.Close();
			}
			catch (Exception) { }
		}

		Req Parse(HttpListenerRequest hr)
		{
			var q = new Req { Method = hr.HttpMethod.ToUpperInvariant() };
			string raw = hr.RawUrl ?? "/";
			int cut = raw.IndexOf('?');
			if (cut < 0) cut = raw.IndexOf('&');  // "pop_actions&$top=1": a query without "?"
			string path = cut < 0 ? raw : raw.Substring(0, cut);
			q.Path = path.Split('/').Where(s => s.Length > 0).Select(Uri.UnescapeDataString).ToList();
			if (cut >= 0) q.Query = Pairs(raw.Substring(cut + 1), false);

			byte[] body;
			using (var ms = new MemoryStream()) { hr.InputStream.CopyTo(ms); body = ms.ToArray(); }
			string type = hr.ContentType ?? "";
			string text = Encoding.UTF8.GetString(body).Trim();
			if (type.Contains("multipart/form-data"))
				foreach (var kv in Multipart(text, Regex.Match(type, "boundary=\"?([^\";]+)").Groups[1].Value)) q.Body[kv.Key] = kv.Value;
			else if (text.StartsWith("{") || text.StartsWith("["))
			{
				q.RawJson = JsonNode.Parse(text);
				if (q.RawJson is JsonObject o) q.Body = o;
			}
			else if (text.Length > 0)
				foreach (var kv in Pairs(text, true)) q.Body[kv.Key] = kv.Value;

			string auth = hr.Headers["Authorization"] ?? "";
			if (auth.StartsWith("bearer", StringComparison.OrdinalIgnoreCase))
			{
				string token = auth.Substring(6).Trim();
				if (token.Length > 0 && !CallerOf(token, out q.Caller)) q.TokenRejected = true;
			}
			return q;
		}

		static List<KeyValuePair<string, string>> Pairs(string s, bool form)
		{
			var list = new List<KeyValuePair<string, string>>();
			foreach (var part in s.Split('&'))
			{
				if (part.Length == 0) continue;
				int eq = part.IndexOf('=');
				string k = eq < 0 ? part : part.Substring(0, eq), v = eq < 0 ? "" : part.Substring(eq + 1);
				if (form) { k = k.Replace('+', ' '); v = v.Replace('+', ' '); }
				list.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(k), Uri.UnescapeDataString(v)));
			}
			return list;
		}

		static Dictionary<string, string> Multipart(string text, string boundary)
		{
			var d = new Dictionary<string, string>();
			foreach (var part in text.Split("--" + boundary))
			{
				int h = part.IndexOf("\r\n\r\n");
				var m = Regex.Match(h < 0 ? "" : part.Substring(0, h), "\\bname=\"?([^\";\r\n]*)");
				if (!m.Success) continue;
				string v = part.Substring(h + 4);
				d[m.Groups[1].Value] = v.EndsWith("\r\n") ? v.Substring(0, v.Length - 2) : v;
			}
			return d;
		}

		// Last path segments naming an action: <collection>/<id>/<action>, or <collection>/<action> for search and annotate.
		static readonly HashSet<string> CollectionActions = new HashSet<string> { "search", "search_from_image", "annotate" };
		static readonly HashSet<string> ItemActions = new HashSet<string> {
			"like", "view", "interested", "feel_interested", "subscribe_price_update", "create", "participate", "request_access",
			"friend_request", "unfriend", "accept", "reject", "report", "extend", "issue", "redeem", "buy",
			"upgrade_anonymous_user", "forget_password", "reset_password" };
		static readonly HashSet<string> KnownCollections = new HashSet<string> {
			"pops", "imageless_pops", "pop_actions", "pop_pop_actions", "pop_images", "pop_action_files", "pop_action_contents",
			"images", "files", "users", "friends", "friend_requests", "histories", "access_control_entries", "messages",
			"vocabularies", "tags", "coupon_templates", "coupon_instances", "products", "product_variants", "purchasable_items",
			"devices", "user_favoured_ar_file_contents", "ar_file_contents", "serial_keys", "reports", "pop_overview",
			"archives", "scan_mode_datasets", "scan_mode_datasets_android", "payments", "purchases", "logs" };

		Reply Route(Req q)
		{
			var p = q.Path;
			int n = p.Count;
			if (n == 0) throw Fail(404, "Nothing here.");
			string last = p[n - 1];
			if (last == "auth" && q.Method == "POST") return TokenGrant(q);
			if (n >= 2 && p[n - 2] == "token" && last == "revoke") return Revoke(q);
			if (n >= 3 && p[n - 3] == "contents" && p[n - 2] == "files") return ServeNamedFile(last);
			if (n >= 3 && p[n - 3] == "files" && q.Method == "GET" && blobs.ContainsKey(p[n - 2])) return ServeBlob(p[n - 2]);
			if (n >= 3 && p[n - 3] == "youtube") return Youtube(q, last);
			if (q.Method == "POST" && Params(q, "access_token").Any()) return Graph(q);
			if (q.TokenRejected) throw Fail(401, "The access token is invalid or has expired.", "invalid_token");

			string coll, id = null, action = null;
			int c;
			if (ItemActions.Contains(last) && n >= 3) { action = last; id = p[n - 2]; c = n - 3; }
			else if (CollectionActions.Contains(last) && n >= 2) { action = last; c = n - 2; }
			else if (KnownCollections.Contains(last) || data.ContainsKey(last) || n < 2) c = n - 1;
			else { id = last; c = n - 2; }
			coll = p[c];
			if (coll == "products" && c > 0 && p[c - 1] == "pops") coll = "pop_products";
			if (coll == "imageless_pops") coll = "pops";

			if (action != null) return Act(q, coll, id, action);
			switch (q.Method)
			{
				case "GET":
					return id == null ? List(q, coll) : Json(Shape(q, coll, Need(coll, id)));
				case "POST":
					return Create(q, coll);
				case "PUT":
				case "PATCH":
					NeedUser(q);
					if (id == null) return Json(new JsonArray(Matching(q, coll).Select(r => (JsonNode)Render(coll, Patch(coll, r, q.Body, q.Caller), Tree.Empty)).ToArray()));
					if (coll == "users" && id != q.Caller) throw Fail(403, "Only the user may change the user.");
					return Json(Render(coll, Patch(coll, Need(coll, id), q.Body, q.Caller), Tree.Of(q.Body)));
				case "DELETE":
					NeedUser(q);
					if (id == null) return Json(new JsonArray(Matching(q, coll).Select(r => { Remove(coll, r); return (JsonNode)Render(coll, r, Tree.Empty); }).ToArray()));
					var row = Need(coll, id);
					Remove(coll, row);
					return Json(Render(coll, row, Tree.Empty));
			}
			throw Fail(405, "Method not allowed.");
		}

		JsonObject Need(string coll, string id)
		{
			return Find(coll, id) ?? throw Fail(404, "No " + coll + " with id " + id + ".");
		}

		string NeedUser(Req q)
		{
			return q.Caller ?? throw Fail(401, "A signed-in user is needed.");
		}

		Reply List(Req q, string coll)
		{
			string rowColl = coll;
			var rows = Matching(q, coll, ref rowColl);
			int total = rows.Count;
			int skip = Math.Max(0, Int(q, "$skip") ?? 0);
			int top = Int(q, "$top") ?? int.MaxValue;
			var page = rows.Skip(skip).Take(top).ToList();
			var tree = Tree.Parse(Params(q, "$expand"));
			var sel = Tree.Parse(Params(q, "$select"));
			var arr = new JsonArray(page.Select(r => Select(Render(rowColl, r, tree), sel)).ToArray());
			var reply = Json(arr);
			reply.Range = page.Count == 0 ? "items */" + total : "items " + skip + "-" + (skip + page.Count - 1) + "/" + total;
			return reply;
		}

		JsonNode Shape(Req q, string coll, JsonObject row)
		{
			return Select(Render(coll, row, Tree.Parse(Params(q, "$expand"))), Tree.Parse(Params(q, "$select")));
		}

		List<JsonObject> Matching(Req q, string coll)
		{
			string rowColl = coll;
			return Matching(q, coll, ref rowColl);
		}

		static IEnumerable<string> Params(Req q, string name)
		{
			return q.Query.Where(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value);
		}

		static int? Int(Req q, string name)
		{
			foreach (var v in Params(q, name)) if (int.TryParse(v, out int i)) return i;
			return null;
		}
	}
}

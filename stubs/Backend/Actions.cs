// Stand-in for the app's REST backend: the token endpoint (unsigned JWTs), users, uploads served back
// as files, search by picture, reading a business card (the card the host stored in "business_cards"
// for that picture), and the action endpoints (like, view, request_access, friend_request,
// extend, issue, redeem, ...), each recorded in the store the way the app reads it back; and the
// Facebook Graph API posts the app sends over HTTP (they come here like every request).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Backend
{
	public partial class BackendServer
	{
		const int PopLifetimeDays = 30;
		const string VocabResourcePops = "e324020a-232b-4b5a-b70e-5c96d71addef";
		const string VocabResourcePopActions = "7dba56c5-cafa-4908-b881-e5f67050bc5c";
		const string VocabPopActionBuyButton = "1772757a-dd99-481f-ae77-687643529923";
		const string MessageRequestAccess = "40d1e349-7f55-4581-813f-884161a0a701";
		const string MessageFriendRequest = "64e353e5-5ccb-477c-bd36-0286ec13d391";
		const string MessageFriendApproved = "bf342ad9-1aad-43bc-8b6a-f401c4c38f10";
		const string MessageFriendRejected = "825cb7e8-0de9-4769-8a99-8bff98e20084";
		const string MessageToPopViewers = "016cbbfb-7db0-4ec6-9d4f-68d7f6d2c726";

		// Action in the URL -> action_type of the history it records (the app's vocabulary ids).
		static readonly Dictionary<string, string> HistoryTypes = new Dictionary<string, string> {
			["create"] = "527e735d-c25c-47a1-a564-e89ca0502aff", ["like"] = "1d55aca4-5388-4bce-ac66-c82834874304",
			["view"] = "16a43d76-5cd4-4776-b723-42ff76978e11", ["interested"] = "359965e7-cd7e-4df2-bf9f-529412669d7f",
			["feel_interested"] = "359965e7-cd7e-4df2-bf9f-529412669d7f", ["subscribe_price_update"] = "50eccca8-9cc6-47e6-a84f-b8c5b0a5195b",
			["participate"] = "participate" };

		class Grant { public string User; public DateTime Expires; }

		readonly Dictionary<string, Grant> accessTokens = new Dictionary<string, Grant>();
		readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
		readonly Dictionary<string, (byte[] Bytes, string Type)> blobs = new Dictionary<string, (byte[], string)>();

		// ---- tokens ----

		bool CallerOf(string token, out string caller)
		{
			lock (gate)
			{
				caller = null;
				if (!accessTokens.TryGetValue(token, out var g) || g.Expires < DateTime.UtcNow) return false;
				caller = g.User;
				return true;
			}
		}

		Reply TokenGrant(Req q)
		{
			var f = q.Body;
			JsonObject user;
			switch (Str(f["grant_type"]))
			{
				case "client_credentials":
					// Any caller gets a client token here, because no client id or secret is
					// checked, while an OAuth 2.0 server must authenticate the client for this
					// grant. The grant holds a null user, so CallerOf accepts the token but gives
					// a null caller.
					return Json(new JsonObject { ["access_token"] = Issue(null, new JsonObject { ["client"] = true }), ["token_type"] = "Bearer", ["expires_in"] = (long)TokenLifetime.TotalSeconds });
				case "password":
					user = FindUser(Str(f["username"]));
					if (user == null || Str(user["password"]) == null || Str(user["password"]) != Str(f["password"]))
						throw Fail(400, "The credentials cannot be authenticated.", "invalid_grant");
					break;
				case "refresh_token":
					string refresh = Str(f["refresh_token"]) ?? "";
					if (!refreshTokens.TryGetValue(refresh, out var name) || (user = Find("users", name)) == null)
						throw Fail(400, "Invalid refresh token.", "invalid_grant");
					refreshTokens.Remove(refresh);
					break;
				case "urn:ietf:params:oauth:grant-type:token-exchange":
					string outside = Str(f["token"]);
					if (string.IsNullOrEmpty(outside)) throw Fail(400, "Cannot authenticate user.", "invalid_grant");
					user = Table("users").FirstOrDefault(u => FacebookUser(Str(u["facebook_token"])) == FacebookUser(outside));
					if (user == null && !Bool(f["create_new_user"])) throw Fail(400, "Cannot authenticate user.", "invalid_grant");
					user ??= Insert("users", new JsonObject { ["username"] = "fb-" + Guid.NewGuid().ToString("N"), ["facebook_token"] = outside, ["type"] = 0 }, null);
					break;
				default:
					throw Fail(400, "Unsupported grant type.", "unsupported_grant_type");
			}
			return Json(Tokens(user));
		}

		/// <summary>The Facebook user a token of the Facebook stand-in belongs to: the part before its first '.'.</summary>
		static string FacebookUser(string token)
		{
			return token?.Split('.')[0];
		}

		JsonObject Tokens(JsonObject user)
		{
			string name = Str(user["username"]);
			int type = (int)Num(user["type"]);
			long now = NowSeconds();
			var claims = new JsonObject {
				["sub"] = name, ["username"] = name, ["display_name"] = user["display_name"]?.DeepClone(), ["type"] = type,
				["is_anonymous"] = type == 2, ["iat"] = now, ["exp"] = now + (long)TokenLifetime.TotalSeconds };
			string refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
			refreshTokens[refresh] = name;
			return new JsonObject {
				["access_token"] = Issue(name, (JsonObject)claims.DeepClone()), ["refresh_token"] = refresh, ["id_token"] = Jwt(claims),
				["token_type"] = "Bearer", ["expires_in"] = (long)TokenLifetime.TotalSeconds };
		}

		string Issue(string user, JsonObject claims)
		{
			claims["jti"] = Guid.NewGuid().ToString("N");
			string token = Jwt(claims);
			accessTokens[token] = new Grant { User = user, Expires = DateTime.UtcNow + TokenLifetime };
			return token;
		}

		/// <summary>An unsigned JWT: base64url header {"alg":"none"}, base64url claims, empty signature.</summary>
		static string Jwt(JsonObject claims)
		{
			return B64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64Url(claims.ToJsonString(Relaxed)) + ".";
		}

		static string B64Url(string s)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		Reply Revoke(Req q)
		{
			string token = Str(q.Body["token"]) ?? "";
			accessTokens.Remove(token);
			refreshTokens.Remove(token);
			return Json(new JsonObject());
		}

		// ---- users ----

		JsonObject FindUser(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			return Table("users").FirstOrDefault(u => string.Equals(Str(u["username"]), name, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(Str(u["email"]), name, StringComparison.OrdinalIgnoreCase));
		}

		HashSet<string> FriendsOf(string user)
		{
			return Table("friends").Where(f => Str(f["user"]) == user).Select(f => Str(f["friend"])).ToHashSet();
		}

		/// <summary>A user's friend group: friends (type 0) and those waiting for an answer to their friend request (type 1).</summary>
		JsonArray Groups(string user)
		{
			var members = FriendsOf(user).Select(f => (JsonNode)new JsonObject { ["user"] = f, ["type"] = 0 })
				.Concat(Table("friend_requests").Where(r => Str(r["user"]) == user && Num(r["state"]) == 0)
					.Select(r => (JsonNode)new JsonObject { ["user"] = Str(r["owner"]), ["type"] = 1 }));
			return new JsonArray(new JsonObject { ["owner"] = user, ["name"] = "friends", ["user_groups"] = new JsonArray(members.ToArray()) });
		}

		Reply SignUp(Req q)
		{
			var b = (JsonObject)q.Body.DeepClone();
			if (Bool(b["anonymous"]))
			{
				b.Remove("anonymous");
				b["username"] = "guest-" + Guid.NewGuid().ToString("N");
				b["type"] = 2;
			}
			else
			{
				b["username"] ??= Str(b["email"]);
				string name = Str(b["username"]), email = Str(b["email"]);
				if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(Str(b["password"])))
					throw Fail(400, "An email or username and a password are needed.");
				if (FindUser(name) != null || FindUser(email) != null)
					throw Fail(400, "Duplicate entry '" + (email ?? name) + "' for key 'username'");
			}
			return Json(WithTokens(Insert("users", b, null), Tree.Of(q.Body)));
		}

		JsonObject WithTokens(JsonObject user, Tree tree)
		{
			var answer = Render("users", user, tree);
			foreach (var kv in Tokens(user)) answer[kv.Key] = kv.Value.DeepClone();
			return answer;
		}

		Reply Upgrade(Req q, JsonObject user, string me)
		{
			if (Str(user["username"]) != me) throw Fail(403, "Only the user may upgrade the user.");
			if (Num(user["type"]) != 2) throw Fail(400, "The user is not anonymous.");
			string facebook = Str(q.Body["facebook_token"]);
			if (facebook != null)
			{
				if (Table("users").Any(u => u != user && FacebookUser(Str(u["facebook_token"])) == FacebookUser(facebook)))
					throw Fail(400, "Parameter Facebook user already registered is invalid.", "Parameter Facebook user already registered is invalid.");
				user["facebook_token"] = facebook;
			}
			else
			{
				string email = Str(q.Body["email"]) ?? Str(q.Body["username"]);
				if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(Str(q.Body["password"])))
					throw Fail(400, "An email and a password are needed.");
				var other = FindUser(email);
				if (other != null && other != user) throw Fail(400, "Duplicate entry '" + email + "' for key 'email'");
				var changes = (JsonObject)q.Body.DeepClone();
				changes.Remove("username");
				changes["email"] = email;
				Patch("users", user, changes, me);
			}
			user["type"] = Num(q.Body["type"]) == 1 ? 1 : 0;
			return Json(WithTokens(user, Tree.Of(q.Body)));
		}

		Reply ForgetPassword(string name)
		{
			var user = FindUser(name) ?? throw Fail(404, "No user " + name + ".");
			const string letters = "abcdefghijkmnpqrstuvwxyz23456789";
			user["temporary_password"] = new string(Enumerable.Range(0, 8).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
			return Json(Render("users", user, Tree.Empty));
		}

		Reply ResetPassword(string name, Req q)
		{
			var user = FindUser(name) ?? throw Fail(404, "No user " + name + ".");
			string old = Str((q.Body["old"] as JsonObject)?["password"]), fresh = Str((q.Body["new"] as JsonObject)?["password"]);
			if (string.IsNullOrEmpty(fresh) || old == null || (old != Str(user["temporary_password"]) && old != Str(user["password"])))
				throw Fail(400, "The credentials cannot be authenticated.", "invalid_grant");
			user["password"] = fresh;
			user.Remove("temporary_password");
			return Json(Render("users", user, Tree.Empty));
		}

		// ---- creating ----

		Reply Create(Req q, string coll)
		{
			if (coll == "users") return SignUp(q);
			if (coll == "pop_overview" || coll == "friends") throw Fail(405, coll + " is read only.");
			string me = NeedUser(q);
			if (coll == "messages" && Str(q.Body["action_type"]) == MessageToPopViewers && q.Body["parent_primary_reference_ids"] is JsonArray parents)
			{
				// "Message to all pop viewers": one message for each user who viewed one of the pops.
				var sent = new JsonArray();
				foreach (var pop in parents.Select(Str).Where(p => p != null).Distinct().ToList())
					foreach (var viewer in Table("histories").Where(h => Str(h["action_type"]) == HistoryTypes["view"] && Str(h["primary_reference_id"]) == pop)
						.Select(h => Str(h["user"])).Where(u => u != me).Distinct().ToList())
					{
						var m = (JsonObject)q.Body.DeepClone();
						m.Remove("parent_primary_reference_ids");
						m["parent_primary_reference_id"] = pop;
						m["user"] = viewer;
						sent.Add(Render("messages", Insert("messages", m, me), Tree.Empty));
					}
				return Json(sent);
			}
			if (coll == "devices" && Str(q.Body["token"]) is string token && Table("devices").Any(d => Str(d["token"]) == token))
				throw Fail(400, "Duplicate entry '" + token + "' for key 'token'");
			return Json(Render(coll, Insert(coll, q.Body, me), Tree.Of(q.Body)));
		}

		void Notify(string to, string from, string type, string parentResource, string parentId, string childResource, string childId, JsonObject extra = null)
		{
			var sender = Find("users", from);
			var attributes = new JsonObject {
				["user_display_name"] = Str(sender?["display_name"]), ["profile_image_url"] = ProfileImageUrl(sender), ["user_type"] = (int)Num(sender?["type"]) };
			if (extra != null) foreach (var kv in extra) attributes[kv.Key] = kv.Value?.DeepClone();
			var m = new JsonObject {
				["user"] = to, ["action_type"] = type, ["parent_resource"] = parentResource, ["parent_primary_reference_id"] = parentId,
				["json_attributes"] = attributes.ToJsonString(Relaxed) };
			if (childResource != null) { m["child_resource"] = childResource; m["child_primary_reference_id"] = childId; }
			Insert("messages", m, from);
		}

		// ---- actions: <collection>/<id>/<action> ----

		Reply Act(Req q, string coll, string id, string action)
		{
			switch (action)
			{
				case "search":
				case "search_from_image":
					if (coll != "pops") throw Fail(404, "Nothing to search in " + coll + ".");
					return Search(q);
				case "annotate":
					return Annotate(q);
				case "forget_password":
					return ForgetPassword(id);
				case "reset_password":
					return ResetPassword(id, q);
			}
			string me = NeedUser(q);
			var row = Need(coll, id);
			switch (action)
			{
				case "request_access":
					if (Table("access_control_entries").Any(e => Str(e["primary_reference_id"]) == id && Str(e["user"]) == me))
						throw Fail(400, "Duplicate entry '" + me + "-" + id + "' for key 'access_control_entry'");
					var ace = Insert("access_control_entries", new JsonObject { ["resource"] = ResourceId(coll), ["primary_reference_id"] = id, ["user"] = me, ["state"] = 0 }, me);
					string owner = Str(row["owner"]);
					if (owner != null && owner != me)
						Notify(owner, me, MessageRequestAccess, ResourceId(coll), id, "access_control_entries", Str(ace["access_control_entry_id"]),
							new JsonObject { ["pop_type"] = Str(row["pop_type"]), ["pop_image_url"] = coll == "pops" ? Str(Overview(row)["pop_image_url"]) : null });
					return Json(Render("access_control_entries", ace, Tree.Empty));
				case "friend_request":
					if (id == me) throw Fail(400, "A user cannot befriend themselves.");
					if (FriendsOf(me).Contains(id) || Table("friend_requests").Any(r => Str(r["owner"]) == me && Str(r["user"]) == id && Num(r["state"]) == 0))
						throw Fail(400, "Duplicate entry '" + me + "-" + id + "' for key 'friend_request'");
					var request = Insert("friend_requests", new JsonObject { ["owner"] = me, ["user"] = id, ["state"] = 0 }, me);
					Notify(id, me, MessageFriendRequest, "friend_requests", Str(request["friend_request_id"]), null, null);
					return Json(Render("friend_requests", request, Tree.Empty));
				case "accept":
				case "reject":
					if (Str(row["user"]) != me) throw Fail(403, "Only the asked user may answer a friend request.");
					if (Num(row["state"]) != 0) throw Fail(400, "The friend request was already answered.");
					string asker = Str(row["owner"]);
					row["state"] = action == "accept" ? 1 : 2;
					if (action == "accept")
						foreach (var (a, b) in new[] { (me, asker), (asker, me) })
							if (!FriendsOf(a).Contains(b)) Insert("friends", new JsonObject { ["user"] = a, ["friend"] = b }, me);
					Notify(asker, me, action == "accept" ? MessageFriendApproved : MessageFriendRejected, "friend_requests", id, null, null);
					return Json(Render("friend_requests", row, Tree.Empty));
				case "unfriend":
					var gone = Table("friends").Where(f => (Str(f["user"]) == me && Str(f["friend"]) == id) || (Str(f["user"]) == id && Str(f["friend"]) == me)).ToList();
					if (gone.Count == 0) throw Fail(404, id + " is not a friend.");
					foreach (var f in gone) Remove("friends", f);
					return Json(new JsonArray(gone.Select(f => (JsonNode)Render("friends", f, Tree.Empty)).ToArray()));
				case "report":
					var report = (JsonObject)q.Body.DeepClone();
					report["resource"] = ResourceId(coll);
					report["primary_reference_id"] = id;
					if (coll == "pops") report["pop"] = id;
					return Json(Render("reports", Insert("reports", report, me), Tree.Empty));
				case "extend":
					return Extend(q, row, id, me);
				case "issue":
					if (Table("coupon_instances").Any(c => Str(c["coupon_template"]) == id && Str(c["owner"]) == me))
						throw Fail(400, "Duplicate entry '" + me + "-" + id + "' for key 'coupon_instance'");
					return Json(Render("coupon_instances", Insert("coupon_instances", new JsonObject { ["coupon_template"] = id, ["owner"] = me, ["status"] = "issued" }, me), Tree.Empty));
				case "redeem":
					if (Str(row["owner"]) != me) throw Fail(403, "The coupon belongs to another user.");
					if (Str(row["status"]) != "issued") throw Fail(400, "The coupon was already redeemed.");
					var template = Find("coupon_templates", Str(row["coupon_template"]));
					string code = Str(q.Body["store_code"]), single = Str(template?["store_code"]);
					if ((template?["store_codes"] is JsonArray codes && !codes.Any(c => Str(c) == code)) || (single != null && single != code))
						throw Fail(400, "Invalid store code.");
					row["status"] = "redeemed";
					row["store_code"] = code;
					row["redeemed_date"] = Stamp();
					return Json(Render("coupon_instances", row, Tree.Empty));
				case "buy":
					// An order waiting for payment; the app opens links[0].href.
					var payment = Insert("payments", new JsonObject { ["pop_action"] = id, ["owner"] = me, ["state"] = "created" }, me);
					payment["links"] = new JsonArray(new JsonObject { ["href"] = Url + "/payments/" + Str(payment["payment_id"]), ["rel"] = "approval_url", ["method"] = "REDIRECT" });
					return Json(Render("payments", payment, Tree.Empty));
				case "upgrade_anonymous_user":
					return Upgrade(q, row, me);
			}
			return History(q, coll, row, id, action, me);
		}

		/// <summary>like, view, interested, subscribe_price_update, participate: a history of the user on the row; DELETE takes it back.</summary>
		Reply History(Req q, string coll, JsonObject row, string id, string action, string me)
		{
			string type = HistoryTypes[action];
			var mine = Table("histories").Where(h => Str(h["user"]) == me && Str(h["action_type"]) == type && Str(h["primary_reference_id"]) == id).ToList();
			string counter = action == "like" ? "like_count" : action == "view" ? "view_count" : null;
			if (q.Method == "DELETE")
			{
				if (mine.Count == 0) throw Fail(404, "Nothing to take back.");
				foreach (var h in mine) Remove("histories", h);
				if (counter != null) row[counter] = Math.Max(0, (long)Num(row[counter]) - 1);
				return Json(Render("histories", mine[0], Tree.Empty));
			}
			if (action == "participate" && mine.Count > 0)
				return new Reply { Status = 400, Type = "text/plain", Body = Encoding.UTF8.GetBytes("This action can only be performed once per user") };
			if (action == "view") foreach (var h in mine) Remove("histories", h);
			else if (mine.Count > 0) throw Fail(400, "Duplicate entry '" + me + "-" + id + "' for key 'history'");
			var entry = new JsonObject { ["user"] = me, ["action_type"] = type, ["resource"] = ResourceId(coll), ["primary_reference_id"] = id };
			if (q.Body["json_attributes"] != null) entry["json_attributes"] = q.Body["json_attributes"].DeepClone();
			var history = Insert("histories", entry, me);
			if (counter != null) row[counter] = (long)Num(row[counter]) + 1;
			return Json(Render("histories", history, Tree.Empty));
		}

		/// <summary>More days for a pop, paid by a store receipt: the product variant's "days", each receipt once.</summary>
		Reply Extend(Req q, JsonObject pop, string id, string me)
		{
			var google = q.Body["receipt-data"] as JsonObject;
			string product = Str(q.Body["payment_processor_item_id"]) ?? Str(google?["product_id"]);
			string receipt = Str(q.Body["receipt_data"]) ?? Str(google?["token"]);
			if (string.IsNullOrEmpty(receipt)) throw Fail(400, "The receipt is missing.");
			if (Table("purchases").Any(p => Str(p["receipt_data"]) == receipt)) throw Fail(400, "Duplicate entry: the receipt was already used.");
			var variant = Table("product_variants").FirstOrDefault(v => Str(v["payment_processor_item_id"]) == product) ?? throw Fail(400, "Unknown product " + product + ".");
			double days = Num(variant["days"]);
			if (days <= 0) throw Fail(400, "The product " + product + " gives no days.");
			Insert("purchases", new JsonObject {
				["pop"] = id, ["product_variant"] = variant["product_variant_id"].DeepClone(), ["receipt_data"] = receipt,
				["payment_processor"] = Str(q.Body["payment_processor"]) ?? Str(q.Body["payment_method"]) }, me);
			pop["expire_date"] = Math.Max((long)Num(pop["expire_date"]), NowSeconds()) + (long)(days * 86400);
			return Json(Render("pops", pop, Tree.Empty));
		}

		/// <summary>A Graph API post (photo, Open Graph object or action, app link host), told by the access_token in
		/// its query: kept in "graph_posts" with its path and fields, answered with its id.</summary>
		Reply Graph(Req q)
		{
			var post = new JsonObject { ["path"] = string.Join("/", q.Path) };
			// The access_token is dropped without being checked, while the Graph API refuses a
			// post that has no valid token. Every other query parameter is kept as a field of the
			// stored post.
			foreach (var kv in q.Query) if (kv.Key != "access_token") post[kv.Key] = kv.Value;
			return Json(new JsonObject { ["id"] = Str(Insert("graph_posts", post, null)["graph_post_id"]) });
		}

		// ---- pictures and files ----

		/// <summary>Pops whose picture is the same picture (same bytes) as the one sent.</summary>
		Reply Search(Req q)
		{
			var bytes = Decode(Str((q.Body["image"] as JsonObject)?["url"]) ?? Str(q.Body["url"]), out _, out _) ?? throw Fail(400, "The picture to search with is missing.");
			var scores = new Dictionary<string, double>();
			foreach (var image in Table("images"))
				if (Holds(Str(image["file"]), bytes))
					scores[Str(image["image_id"])] = Math.Max(1, Num(image["extracted_features"]));
			var get = new Req { Method = "GET", Path = q.Path, Query = q.Query, Caller = q.Caller };
			string rowColl = "pops";
			var tree = Tree.Parse(Params(q, "$expand"));
			var found = new JsonArray();
			foreach (var pop in Matching(get, "pops", ref rowColl))
			{
				var hit = Kids(RelOf("pops", "pop_images"), pop).Select(pi => Str(pi["image"])).FirstOrDefault(scores.ContainsKey);
				if (hit == null) continue;
				var r = Render("pops", pop, tree);
				r["score"] = scores[hit];
				found.Add(Select(r, Tree.Parse(Params(q, "$select"))));
			}
			return Json(found);
		}

		/// <summary>No text is read here: BUSINESS_CARD_DETECTION answers the card the host stored in "business_cards" whose
		/// "file" is the same picture (same bytes) as the one at the URL given; other features and other pictures, no result.</summary>
		Reply Annotate(Req q)
		{
			var types = (q.Body["features"] as JsonArray)?.Select(f => Str((f as JsonObject)?["type"])).Where(t => t != null).ToList();
			if (types == null || types.Count == 0) types = new List<string> { "BUSINESS_CARD_DETECTION" };
			var file = Table("files").FirstOrDefault(f => Str(f["file_url"]) == Str((q.Body["image"] as JsonObject)?["url"]));
			var card = file != null && blobs.TryGetValue(Str(file["file_id"]), out var picture) ? Table("business_cards").FirstOrDefault(c => Holds(Str(c["file"]), picture.Bytes)) : null;
			return Json(new JsonObject { ["responses"] = new JsonArray(types.Select(t => (JsonNode)new JsonObject { ["type"] = t,
				["result"] = t == "BUSINESS_CARD_DETECTION" && card != null ? new JsonArray(Render("business_cards", card, Tree.Empty)) : new JsonArray() }).ToArray()) });
		}

		/// <summary>Whether the stored file holds these bytes.</summary>
		bool Holds(string fileId, byte[] bytes)
		{
			return blobs.TryGetValue(fileId ?? "", out var blob) && blob.Bytes.AsSpan().SequenceEqual(bytes);
		}

		/// <summary>Bytes of an upload written as "headers CRLF CRLF base64", a data: URL or bare base64; null for a link.</summary>
		static byte[] Decode(string value, out string type, out string name)
		{
			type = null;
			name = null;
			if (string.IsNullOrEmpty(value) || Regex.IsMatch(value, "^[a-z]+://")) return null;
			string b64 = value;
			if (value.StartsWith("data:"))
			{
				int comma = value.IndexOf(',');
				if (comma < 0) return null;
				type = value.Substring(5, comma - 5).Split(';')[0];
				b64 = value.Substring(comma + 1);
			}
			else if (value.IndexOf("\r\n\r\n") is int h && h >= 0)
			{
				string head = value.Substring(0, h);
				b64 = value.Substring(h + 4);
				var t = Regex.Match(head, @"Content-Type:\s*([^\s;]+)", RegexOptions.IgnoreCase);
				var n = Regex.Match(head, "filename=\"?([^;\"\r\n]+)", RegexOptions.IgnoreCase);
				type = t.Success ? t.Groups[1].Value : null;
				name = n.Success ? n.Groups[1].Value : null;
			}
			try { return Convert.FromBase64String(b64.Trim()); }
			catch (FormatException) { return null; }
		}

		void KeepUpload(JsonObject file)
		{
			var bytes = Decode(Str(file["file_url"]), out var type, out var name);
			if (bytes == null) return;
			file["file_name"] ??= name;
			KeepBlob(file, bytes, type);
		}

		void KeepBlob(JsonObject file, byte[] bytes, string type)
		{
			string id = Str(file["file_id"]), name = Str(file["file_name"]) ?? "file";
			type ??= TypeOf(name);
			blobs[id] = (bytes, type);
			file["file_name"] = name;
			file["file_size"] = bytes.Length;
			file["content_type"] = type;
			string stored = name;  // a name already in a file URL gets a number, "image_0.png", "image_1.png", ...
			for (int n = 0; Table("files").Any(f => Str(f["file_url"])?.EndsWith("/" + Uri.EscapeDataString(stored)) == true); n++)
				stored = Path.GetFileNameWithoutExtension(name) + "_" + n + Path.GetExtension(name);
			file["file_url"] = Url + "/files/" + id + "/" + Uri.EscapeDataString(stored);
		}

		static string TypeOf(string name)
		{
			switch (Path.GetExtension(name).ToLowerInvariant())
			{
				case ".png": return "image/png";
				case ".jpg": case ".jpeg": return "image/jpeg";
				case ".wav": return "audio/x-wav";
				case ".mp3": return "audio/mpeg";
				case ".mp4": return "video/mp4";
				case ".json": return "application/json";
				case ".xml": return "text/xml";
				case ".zip": return "application/zip";
				default: return "application/octet-stream";
			}
		}

		Reply ServeBlob(string id)
		{
			var b = blobs[id];
			return new Reply { Body = b.Bytes, Type = b.Type };
		}

		Reply ServeNamedFile(string name)
		{
			var file = Table("files").LastOrDefault(f => Str(f["file_name"]) == name && blobs.ContainsKey(Str(f["file_id"])));
			return file != null ? ServeBlob(Str(file["file_id"])) : throw Fail(404, "No file " + name + ".");
		}

		/// <summary>Size, a feature count (distinct byte pairs / 16: busier pictures get more) and thumbnail of a stored picture.</summary>
		void DescribeImage(JsonObject image)
		{
			var file = Find("files", Str(image["file"]));
			if (file == null || !blobs.TryGetValue(Str(file["file_id"]), out var blob)) return;
			var b = blob.Bytes;
			var pairs = new HashSet<int>();
			for (int i = 0; i + 1 < b.Length; i++) pairs.Add(b[i] << 8 | b[i + 1]);
			image["extracted_features"] ??= pairs.Count / 16;
			int w = 0, h = 0;
			if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
			{
				w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
				h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
			}
			else if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
				for (int i = 2; i + 8 < b.Length;)
				{
					if (b[i] != 0xFF) { i++; continue; }
					int m = b[i + 1];
					if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = b[i + 5] << 8 | b[i + 6]; w = b[i + 7] << 8 | b[i + 8]; break; }
					i += 2 + (b[i + 2] << 8 | b[i + 3]);
				}
			if (w > 0) { image["width"] ??= w; image["height"] ??= h; }
			if (Bool(image["create_thumbnail"])) image["thumbnail_url"] ??= Str(file["file_url"]);
		}
	}
}

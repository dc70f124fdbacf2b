// Stand-in for the app's REST backend: the generic in-memory store. Rows are JSON objects kept per
// collection; each has its id under "<singular>_id" ("username" for users; numbers for images).
// References hold the other row's id and are replaced by that row on $expand; child lists (a pop's
// pop_pop_actions, pop_images, ...) are rows of their own collection pointing back at the parent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Backend
{
	public partial class BackendServer
	{
		readonly Dictionary<string, List<JsonObject>> data = new Dictionary<string, List<JsonObject>>();
		long lastStamp, lastImageId;

		// A field of these names holds the id of a row in the named collection.
		static readonly Dictionary<string, string> Refs = new Dictionary<string, string> {
			["owner"] = "users", ["author"] = "users", ["user"] = "users", ["friend"] = "users",
			["pop"] = "pops", ["pop_action"] = "pop_actions", ["file"] = "files", ["image"] = "images",
			["profile_image"] = "images", ["preview_image"] = "images", ["static_coupon_image"] = "images",
			["ar_file_content"] = "ar_file_contents", ["coupon_template"] = "coupon_templates",
			["product"] = "products", ["product_variant"] = "product_variants" };

		class Rel { public string Parent, Field, Child, Back; }

		// Lists shown on a parent row: rows of Child whose Back field holds the parent's id.
		static readonly Rel[] Rels = {
			new Rel { Parent = "pops", Field = "pop_pop_actions", Child = "pop_pop_actions", Back = "pop" },
			new Rel { Parent = "pop_actions", Field = "pop_pop_actions", Child = "pop_pop_actions", Back = "pop_action" },
			new Rel { Parent = "pops", Field = "pop_images", Child = "pop_images", Back = "pop" },
			new Rel { Parent = "pop_actions", Field = "pop_action_files", Child = "pop_action_files", Back = "pop_action" },
			new Rel { Parent = "pop_actions", Field = "pop_action_contents", Child = "pop_action_contents", Back = "pop_action" },
			new Rel { Parent = "products", Field = "product_variants", Child = "product_variants", Back = "product" },
			new Rel { Parent = "pops", Field = "access_control_entries", Child = "access_control_entries", Back = "primary_reference_id" },
			new Rel { Parent = "pop_actions", Field = "access_control_entries", Child = "access_control_entries", Back = "primary_reference_id" } };

		static Rel RelOf(string coll, string field)
		{
			return Rels.FirstOrDefault(r => r.Parent == coll && r.Field == field);
		}

		static string IdKey(string coll)
		{
			if (coll == "users") return "username";
			string s = coll.EndsWith("ies") ? coll.Substring(0, coll.Length - 3) + "y" : coll.EndsWith("s") ? coll.Substring(0, coll.Length - 1) : coll;
			return s + "_id";
		}

		List<JsonObject> Table(string coll)
		{
			if (!data.TryGetValue(coll, out var t)) data[coll] = t = new List<JsonObject>();
			return t;
		}

		JsonObject Find(string coll, string id)
		{
			if (coll == null || string.IsNullOrEmpty(id) || !data.TryGetValue(coll, out var t)) return null;
			string key = IdKey(coll);
			return t.FirstOrDefault(r => Str(r[key]) == id);
		}

		IEnumerable<JsonObject> Kids(Rel rel, JsonObject parent)
		{
			string id = Str(parent[IdKey(rel.Parent)]);
			return Table(rel.Child).Where(r => Str(r[rel.Back]) == id).ToList();
		}

		/// <summary>Text of a JSON value as the app would put it in a URL: strings as is, numbers and bools as written.</summary>
		static string Str(JsonNode n)
		{
			if (n == null) return null;
			if (n is JsonValue v)
			{
				var kind = v.GetValueKind();
				if (kind == JsonValueKind.String) return v.GetValue<string>();
				if (kind == JsonValueKind.Null) return null;
			}
			return n.ToJsonString();
		}

		static double Num(JsonNode n)
		{
			double.TryParse(Str(n), NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
			return d;
		}

		static bool Bool(JsonNode n)
		{
			return string.Equals(Str(n), "true", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Milliseconds since 1970, strictly increasing so that rows never share a createddate.</summary>
		long Stamp()
		{
			lastStamp = Math.Max(lastStamp + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			return lastStamp;
		}

		static long NowSeconds() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

		/// <summary>Stores a new row: nested objects in reference fields and child lists become rows of their own.</summary>
		JsonObject Insert(string coll, JsonObject body, string caller)
		{
			var o = (JsonObject)body.DeepClone();
			string key = IdKey(coll);
			string id = Str(o[key]);
			if (string.IsNullOrEmpty(id))
				id = coll == "images" ? (++lastImageId).ToString() : Guid.NewGuid().ToString();
			else if (Find(coll, id) != null)
				throw Fail(400, "Duplicate entry '" + id + "' for key '" + key + "'");
			if (coll == "images" && long.TryParse(id, out long n)) { o[key] = n; lastImageId = Math.Max(lastImageId, n); }
			else o[key] = id;
			long now = Stamp();
			o["createddate"] ??= now;
			o["lastmoddate"] ??= now;
			if (caller != null)
			{
				o["created_by"] ??= caller;
				o["modified_by"] ??= caller;
				if (coll != "users") o["owner"] ??= caller;
			}
			var kids = Detach(coll, o);
			NormalizeRefs(o, caller);
			Defaults(coll, o, caller);
			Table(coll).Add(o);
			AddKids(coll, o, kids, caller);
			if (coll == "pops" && (o["permitted"] as JsonObject)?["users"] is JsonArray permitted)
				foreach (var u in permitted.Select(Str).Where(u => u != null).Distinct())
					Insert("access_control_entries", new JsonObject { ["resource"] = ResourceId(coll), ["primary_reference_id"] = id, ["user"] = u, ["state"] = 3 }, caller);
			return o;
		}

		/// <summary>Merges the body's fields into a stored row (PUT and PATCH alike).</summary>
		JsonObject Patch(string coll, JsonObject row, JsonObject body, string caller)
		{
			var b = (JsonObject)body.DeepClone();
			b.Remove(IdKey(coll));
			var kids = Detach(coll, b);
			NormalizeRefs(b, caller);
			foreach (var k in b.Select(kv => kv.Key).ToList())
			{
				var v = b[k];
				b.Remove(k);
				row[k] = v;
			}
			row["lastmoddate"] = Stamp();
			if (caller != null) row["modified_by"] = caller;
			AddKids(coll, row, kids, caller);
			return row;
		}

		void Remove(string coll, JsonObject row)
		{
			Table(coll).Remove(row);
			foreach (var rel in Rels.Where(r => r.Parent == coll))
				foreach (var kid in Kids(rel, row)) Remove(rel.Child, kid);
		}

		List<(Rel, JsonArray)> Detach(string coll, JsonObject o)
		{
			var kids = new List<(Rel, JsonArray)>();
			foreach (var rel in Rels.Where(r => r.Parent == coll))
				if (o[rel.Field] is JsonArray a) { o.Remove(rel.Field); kids.Add((rel, a)); }
			return kids;
		}

		void AddKids(string coll, JsonObject parent, List<(Rel, JsonArray)> kids, string caller)
		{
			foreach (var (rel, list) in kids)
				foreach (var e in list)
				{
					var kid = e is JsonObject eo ? (JsonObject)eo.DeepClone() : new JsonObject();
					kid[rel.Back] = parent[IdKey(coll)].DeepClone();
					if (rel.Child == "access_control_entries") kid["resource"] ??= ResourceId(coll);
					Insert(rel.Child, kid, caller);
				}
		}

		/// <summary>A nested object in a reference field is replaced by its id, stored first when it is new.</summary>
		void NormalizeRefs(JsonObject o, string caller)
		{
			foreach (var k in o.Select(kv => kv.Key).ToList())
			{
				if (!Refs.TryGetValue(k, out var target) || !(o[k] is JsonObject nested)) continue;
				var known = Find(target, Str(nested[IdKey(target)]));
				o[k] = (known ?? Insert(target, nested, caller))[IdKey(target)].DeepClone();
			}
		}

		void Defaults(string coll, JsonObject o, string caller)
		{
			switch (coll)
			{
				case "pops":
					o["author"] ??= caller;
					o["enabled"] ??= true;
					o["restricted"] ??= false;
					o["view_count"] ??= 0;
					o["like_count"] ??= 0;
					o["expire_date"] ??= NowSeconds() + PopLifetimeDays * 86400L;
					break;
				case "pop_actions":
					o["restricted"] ??= false;
					o["view_count"] ??= 0;
					o["like_count"] ??= 0;
					break;
				case "users":
					o["type"] ??= 0;
					break;
				case "coupon_instances":
					o["status"] ??= "issued";
					break;
				case "files":
					KeepUpload(o);
					break;
				case "images":
					if (o["file"] == null && Str(o["url"]) != null)
						o["file"] = Insert("files", new JsonObject { ["file_url"] = Str(o["url"]) }, caller)["file_id"].DeepClone();
					DescribeImage(o);
					break;
			}
		}

		/// <summary>The vocabulary id the app uses for a resource ("resource" of histories and access entries).</summary>
		static string ResourceId(string coll)
		{
			return coll == "pops" ? VocabResourcePops : coll == "pop_actions" ? VocabResourcePopActions : coll;
		}

		// ---- reading: sources, filters, order ----

		List<JsonObject> Matching(Req q, string coll, ref string rowColl)
		{
			IEnumerable<JsonObject> rows;
			if (coll == "pop_overview") { rows = Table("pops").Select(Overview); rowColl = null; }
			else if (coll == "friends") { var mine = FriendsOf(q.Caller); rows = Table("users").Where(u => mine.Contains(Str(u["username"]))); rowColl = "users"; }
			else rows = Table(coll);
			var filters = Filters(q).ToList();
			if (coll == "messages" && !filters.Any(f => f.Path[0] == "user"))  // a user's messages are those sent to the user
				filters.Add(new Filter { Path = new[] { "user" }, Op = "eq", Values = new[] { q.Caller ?? "" } });
			if (q.Method != "GET" && filters.Count == 0) throw Fail(400, "A filter is needed to change many rows.");
			string rc = rowColl;
			var list = rows.Where(r => filters.All(f => Matches(rc, r, f))).ToList();
			var orders = Params(q, "$orderby").SelectMany(v => v.Split(',')).Select(s => s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(s => s.Length > 0).ToList();
			if (orders.Count == 0) return list;
			IOrderedEnumerable<JsonObject> sorted = null;
			foreach (var o in orders)
			{
				var path = o[0].Split('/');
				bool desc = o.Length > 1 && o[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
				Func<JsonObject, string> key = r => Resolve(rc, r, path).Select(Str).FirstOrDefault();
				sorted = sorted == null
					? (desc ? list.OrderByDescending(key, ValueOrder.Instance) : list.OrderBy(key, ValueOrder.Instance))
					: (desc ? sorted.ThenByDescending(key, ValueOrder.Instance) : sorted.ThenBy(key, ValueOrder.Instance));
			}
			return sorted.ToList();
		}

		class Filter { public string[] Path; public string Op; public string[] Values; }

		static IEnumerable<Filter> Filters(Req q)
		{
			foreach (var kv in q.Query)
			{
				if (kv.Key.StartsWith("$")) continue;
				var m = Regex.Match(kv.Key, @"^(.*?)(?:\[(\w+)\])?$");
				string op = m.Groups[2].Success ? m.Groups[2].Value.ToLowerInvariant() : "eq";
				yield return new Filter { Path = m.Groups[1].Value.Split('/'), Op = op, Values = op == "in" || op == "nin" ? kv.Value.Split(',') : new[] { kv.Value } };
			}
		}

		bool Matches(string coll, JsonObject row, Filter f)
		{
			var vals = Resolve(coll, row, f.Path).Select(v => Str(v) ?? "").ToList();
			string want = f.Values[0];
			switch (f.Op)
			{
				case "eq": return vals.Any(v => Same(v, want)) || (vals.Count == 0 && want == "");
				case "ne": return !vals.Any(v => Same(v, want));
				case "in": return vals.Any(v => f.Values.Any(w => Same(v, w)));
				case "nin": return !vals.Any(v => f.Values.Any(w => Same(v, w)));
				case "gt": return vals.Any(v => ValueOrder.Instance.Compare(v, want) > 0);
				case "gte": case "ge": return vals.Any(v => ValueOrder.Instance.Compare(v, want) >= 0);
				case "lt": return vals.Any(v => ValueOrder.Instance.Compare(v, want) < 0);
				case "lte": case "le": return vals.Any(v => ValueOrder.Instance.Compare(v, want) <= 0);
				case "like":
					string pattern = want.Contains('%') || want.Contains('_')
						? "^" + Regex.Escape(want).Replace("%", ".*").Replace("_", ".") + "$"
						: Regex.Escape(want);
					return vals.Any(v => Regex.IsMatch(v, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline));
			}
			throw Fail(400, "Unknown operator [" + f.Op + "].");
		}

		static bool Same(string a, string b)
		{
			return string.Equals(a, b, StringComparison.Ordinal)
				|| (string.Equals(a, b, StringComparison.OrdinalIgnoreCase) && (b == "true" || b == "false" || b == "True" || b == "False"))
				|| (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
					&& double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y) && x == y);
		}

		class ValueOrder : IComparer<string>
		{
			public static readonly ValueOrder Instance = new ValueOrder();
			public int Compare(string a, string b)
			{
				if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
				if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
					&& double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) return x.CompareTo(y);
				return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>Values at a path such as "pop_images/image" or "owner/username": through child lists, arrays and references.</summary>
		IEnumerable<JsonNode> Resolve(string coll, JsonObject row, string[] path)
		{
			var cur = new List<(string Coll, JsonNode Node)> { (coll, row) };
			foreach (var k in path)
			{
				var next = new List<(string, JsonNode)>();
				foreach (var (c, node) in cur)
				{
					var o = node as JsonObject ?? Find(c, Str(node));
					if (o == null) continue;
					var rel = RelOf(c, k);
					if (rel != null) { next.AddRange(Kids(rel, o).Select(x => (rel.Child, (JsonNode)x))); continue; }
					var v = o[k];
					Refs.TryGetValue(k, out var target);
					if (v == null && k.EndsWith("_id") && o[k.Substring(0, k.Length - 3)] is JsonNode r)  // "owner_id" of a row with "owner"
					{
						v = r is JsonObject ro && Refs.TryGetValue(k.Substring(0, k.Length - 3), out var t2) ? ro[IdKey(t2)] : r;
						target = null;
					}
					if (v is JsonArray a) next.AddRange(a.Where(e => e != null).Select(e => (target, e)));
					else if (v != null) next.Add((target, v));
				}
				cur = next;
			}
			return cur.Select(x => x.Node);
		}

		// ---- rendering: $expand, $select, computed fields ----

		class Tree : Dictionary<string, Tree>
		{
			public static readonly Tree Empty = new Tree();

			public static Tree Parse(IEnumerable<string> specs)
			{
				var t = new Tree();
				foreach (var spec in specs)
					foreach (var item in spec.Split(','))
					{
						var node = t;
						string s = item.Trim();
						while (s.StartsWith("$expand=") || s.StartsWith("$select=")) s = s.Substring(8);  // "$expand=$expand=..." as sent
						foreach (var part in s.Split('/').Where(x => x.Length > 0))
						{
							if (!node.TryGetValue(part, out var sub)) node[part] = sub = new Tree();
							node = sub;
						}
					}
				return t;
			}

			/// <summary>The nested objects of a request body, so that the answer shows them expanded as they were sent.</summary>
			public static Tree Of(JsonNode body)
			{
				var t = new Tree();
				if (body is JsonArray a) foreach (var e in a) t.Merge(Of(e));
				if (body is JsonObject o)
					foreach (var kv in o)
						if (kv.Value is JsonObject || (kv.Value is JsonArray arr && arr.Any(e => e is JsonObject)))
							t[kv.Key] = Of(kv.Value);
				return t;
			}

			void Merge(Tree other)
			{
				foreach (var kv in other)
				{
					if (!TryGetValue(kv.Key, out var mine)) this[kv.Key] = mine = new Tree();
					mine.Merge(kv.Value);
				}
			}
		}

		/// <summary>A copy of a row for an answer: secrets left out, child lists and computed fields added, references in the tree expanded.</summary>
		JsonObject Render(string coll, JsonObject row, Tree tree)
		{
			var o = (JsonObject)row.DeepClone();
			if (coll == "users")
			{
				o.Remove("password");
				o.Remove("temporary_password");
				o.Remove("facebook_token");
				o["groups"] = Groups(Str(row["username"]));
			}
			if (coll != null)
				foreach (var rel in Rels.Where(r => r.Parent == coll))
				{
					tree.TryGetValue(rel.Field, out var sub);
					o[rel.Field] = new JsonArray(Kids(rel, row).Select(k => (JsonNode)Render(rel.Child, k, sub ?? Tree.Empty)).ToArray());
				}
			foreach (var kv in tree)
				if (RelOf(coll, kv.Key) == null && o[kv.Key] != null)
					o[kv.Key] = Expand(kv.Key, o[kv.Key], kv.Value);
			return o;
		}

		JsonNode Expand(string key, JsonNode v, Tree tree)
		{
			if (v is JsonArray a) return new JsonArray(a.Select(e => e == null ? null : Expand(key, e, tree)).ToArray());
			if (v is JsonObject o) return Render(null, o, tree);
			var target = Refs.TryGetValue(key, out var c) ? Find(c, Str(v)) : null;
			return target != null ? Render(c, target, tree) : v.DeepClone();
		}

		static JsonNode Select(JsonNode node, Tree sel)
		{
			if (sel.Count == 0 || node == null) return node;
			if (node is JsonArray a) return new JsonArray(a.Select(e => Select(e?.DeepClone(), sel)).ToArray());
			if (!(node is JsonObject o)) return node;
			var r = new JsonObject();
			foreach (var kv in sel)
				if (o.ContainsKey(kv.Key)) r[kv.Key] = Select(o[kv.Key]?.DeepClone(), kv.Value);
			return r;
		}

		/// <summary>The row of the pop_overview view: a pop flattened into the fields the lists read.</summary>
		JsonObject Overview(JsonObject pop)
		{
			var owner = Find("users", Str(pop["owner"]));
			var image = Kids(RelOf("pops", "pop_images"), pop).Select(pi => Find("images", Str(pi["image"]))).FirstOrDefault(i => i != null);
			var file = image == null ? null : Find("files", Str(image["file"]));
			var buy = Kids(RelOf("pops", "pop_pop_actions"), pop).Select(pp => Find("pop_actions", Str(pp["pop_action"])))
				.FirstOrDefault(pa => pa != null && Str(pa["pop_action_type"]) == VocabPopActionBuyButton);
			var granted = Kids(RelOf("pops", "access_control_entries"), pop).Where(e => Num(e["state"]) == 1 || Num(e["state"]) == 3).Select(e => (JsonNode)Str(e["user"]));
			var o = new JsonObject();
			foreach (var k in new[] { "pop_id", "owner", "createddate", "lastmoddate", "view_count", "like_count", "expire_date", "pop_type", "enabled", "restricted", "featured", "feature_score" })
				if (pop[k] != null) o[k] = pop[k].DeepClone();
			o["owner_id"] = Str(pop["owner"]);
			o["pop_image_url"] = Str(file?["file_url"]);
			o["pop_preview_image_url"] = Str(image?["thumbnail_url"]) ?? Str(file?["file_url"]);
			o["owner_display_name"] = Str(owner?["display_name"]);
			o["owner_user_type"] = owner == null ? 0 : (int)Num(owner["type"]);
			o["owner_profile_image_url"] = ProfileImageUrl(owner);
			o["buy_button_pop_action_id"] = Str(buy?["pop_action_id"]);
			o["buy_button_json_attributes"] = Str(buy?["json_attributes"]);
			o["access_control_entries"] = new JsonArray(granted.ToArray());
			return o;
		}

		string ProfileImageUrl(JsonObject user)
		{
			var image = user == null ? null : Find("images", Str(user["profile_image"]));
			return Str(Find("files", Str(image?["file"]))?["file_url"]);
		}
	}
}

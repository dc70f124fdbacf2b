// Stand-in for the YouTube Data API v3 that the YouTube search example (src/Search.cs) calls, served
// by the backend stand-in from its "videos" collection: search by words in the title or description,
// and a video's details by id.
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Backend
{
	public partial class BackendServer
	{
		Reply Youtube(Req q, string endpoint)
		{
			var items = new JsonArray();
			if (endpoint == "search")
			{
				string words = Params(q, "q").FirstOrDefault() ?? "";
				foreach (var v in Table("videos").Where(v => (Str(v["title"]) + " " + Str(v["description"])).Contains(words, StringComparison.OrdinalIgnoreCase)).Take(Int(q, "maxResults") ?? 5))
					items.Add(new JsonObject {
						["id"] = new JsonObject { ["videoId"] = Str(v["video_id"]) },
						["snippet"] = new JsonObject { ["title"] = Str(v["title"]), ["description"] = Str(v["description"]),
							["thumbnails"] = new JsonObject { ["default"] = new JsonObject { ["url"] = Str(v["thumbnail_url"]) } } } });
			}
			else
			{
				string id = Params(q, "id").FirstOrDefault();
				foreach (var v in Table("videos").Where(v => Str(v["video_id"]) == id))
					items.Add(new JsonObject {
						["contentDetails"] = new JsonObject { ["duration"] = Str(v["duration"]) },
						["statistics"] = new JsonObject { ["viewCount"] = Str(v["views"]), ["likeCount"] = Str(v["likes"]), ["dislikeCount"] = Str(v["dislikes"]),
							["favoriteCount"] = Str(v["favorites"]), ["commentCount"] = Str(v["comments"]) } });
			}
			return Json(new JsonObject { ["items"] = items });
		}
	}
}

// Stand-in for the YoutubeVideo plug-in: YouTube is not reached. RequestVideo takes a video id or a
// youtube.com/youtu.be link and gives the stream URL of that id and quality on the video host,
// "https://video.example/<id>/<quality>.mp4".
using System;
using System.Linq;

public class YoutubeVideo
{
	public static YoutubeVideo Instance { get; } = new YoutubeVideo();

	public string RequestVideo(string urlOrId, int quality)
	{
		string id = urlOrId;
		Uri uri;
		if (Uri.TryCreate(urlOrId, UriKind.Absolute, out uri))
		{
			var v = uri.Query.TrimStart('?').Split('&').FirstOrDefault(p => p.StartsWith("v="));
			id = v != null ? v.Substring(2) : uri.AbsolutePath.TrimEnd('/').Split('/').Last();
		}
		return "https://video.example/" + Uri.EscapeDataString(id) + "/" + quality + ".mp4";
	}
}

/// <summary>One video of a search result.</summary>
public class vData
{
	public string title, duration, thumbnail, id, description, views, likes, dislikes, favorites, comments;

	public vData(string title, string duration, string thumbnail, string id, string description, string views, string likes, string dislikes, string favorites, string comments)
	{
		this.title = title;
		this.duration = duration;
		this.thumbnail = thumbnail;
		this.id = id;
		this.description = description;
		this.views = views;
		this.likes = likes;
		this.dislikes = dislikes;
		this.favorites = favorites;
		this.comments = comments;
	}
}

// Stand-in for the Facebook SDK for Unity: nothing leaves the machine. Logging in always succeeds for one
// generated user, who grants every permission asked for and gets a new token, "<user id>.<random>", so the
// backend stand-in can tell whose token it is as the real service asks Facebook; Graph calls, app links and
// shares are answered from that state. Every answer comes in the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Facebook.Unity
{
	public delegate void InitDelegate();
	public delegate void HideUnityDelegate(bool isUnityShown);
	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod { GET }

	public interface IResult
	{
		string Error { get; }
		string RawResult { get; }
		bool Cancelled { get; }
	}

	public interface ILoginResult : IResult
	{
		AccessToken AccessToken { get; }
	}

	public interface IGraphResult : IResult
	{
	}

	public interface IShareResult : IResult
	{
	}

	public interface IAppLinkResult : IResult
	{
		string Url { get; }
	}

	class Result : ILoginResult, IGraphResult, IShareResult, IAppLinkResult
	{
		public string Error { get; set; }
		public string RawResult { get; set; }
		public bool Cancelled { get; set; }
		public AccessToken AccessToken { get; set; }
		public string Url { get; set; }
	}

	public class AccessToken
	{
		public static AccessToken CurrentAccessToken { get; internal set; }

		public string TokenString { get; private set; }
		public string UserId { get; private set; }
		public IEnumerable<string> Permissions { get; private set; }

		internal AccessToken(string tokenString, string userId, IEnumerable<string> permissions)
		{
			TokenString = tokenString;
			UserId = userId;
			Permissions = permissions.ToArray();
		}
	}

	public static class FB
	{
		/// <summary>Host/test hook: the deep link the app was opened with; null when there is none.</summary>
		public static string AppLinkUrl;

		static readonly string userId = "1000" + new System.Random().Next(100000000, 999999999);
		static int posts;

		public static bool IsInitialized { get; private set; }

		public static bool IsLoggedIn
		{
			get { return AccessToken.CurrentAccessToken != null; }
		}

		public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null)
		{
			Host.Post(() => {
				IsInitialized = true;
				if (onInitComplete != null)
					onInitComplete();
			});
		}

		public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			LogIn(permissions, callback);
		}

		public static void LogInWithPublishPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			LogIn(permissions, callback);
		}

		static void LogIn(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			var asked = permissions.ToArray();
			Host.Post(() => {
				var granted = IsLoggedIn ? AccessToken.CurrentAccessToken.Permissions.Union(asked).ToArray() : asked;
				AccessToken.CurrentAccessToken = new AccessToken(userId + "." + Guid.NewGuid().ToString("N"), userId, granted);
				Debug.Log("Facebook: user " + userId + " logged in with " + string.Join(",", granted));
				var result = new Result();
				result.AccessToken = AccessToken.CurrentAccessToken;
				result.RawResult = "{\"is_logged_in\":true,\"user_id\":\"" + userId + "\",\"access_token\":\"" + result.AccessToken.TokenString
					+ "\",\"granted_permissions\":[" + string.Join(",", granted.Select(p => "\"" + p + "\"")) + "]}";
				if (callback != null)
					callback(result);
			});
		}

		public static void LogOut()
		{
			AccessToken.CurrentAccessToken = null;
		}

		/// <summary>Answers the Graph paths the app asks for: "oauth/access_token" (an app token for
		/// client_id) and "me/permissions" (the logged-in user's grants).</summary>
		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback)
		{
			Host.Post(() => {
				var parts = query.Split('?');
				var path = parts[0].Trim('/');
				var args = (parts.Length > 1 ? parts[1] : string.Empty).Split('&').Select(a => a.Split('='))
					.Where(a => a.Length == 2).ToDictionary(a => a[0], a => Uri.UnescapeDataString(a[1]));
				var result = new Result();
				if (path == "oauth/access_token" && args.ContainsKey("client_id"))
					result.RawResult = "{\"access_token\":\"" + args["client_id"] + "|" + Guid.NewGuid().ToString("N") + "\",\"token_type\":\"bearer\"}";
				else if (path == "me/permissions" && IsLoggedIn)
					result.RawResult = "{\"data\":[" + string.Join(",", AccessToken.CurrentAccessToken.Permissions
						.Select(p => "{\"permission\":\"" + p + "\",\"status\":\"granted\"}")) + "]}";
				else if (path == "me/permissions")
					result.Error = "An active access token must be used to query information about the current user.";
				else
					result.Error = "Unknown path: " + path;
				if (result.Error != null)
					result.RawResult = "{\"error\":{\"message\":\"" + result.Error + "\"}}";
				Debug.Log("Facebook: API " + path + " -> " + (result.Error ?? "ok"));
				if (callback != null)
					callback(result);
			});
		}

		public static void GetAppLink(FacebookDelegate<IAppLinkResult> callback)
		{
			var url = AppLinkUrl;
			Host.Post(() => {
				var result = new Result();
				result.Url = url;
				result.RawResult = url == null ? "{}" : "{\"url\":\"" + url + "\"}";
				callback(result);
			});
		}

		/// <summary>Shares the photo at path: a post id when the file is there, an error when not.</summary>
		public static void SharePhoto(string path, string hashtag, FacebookDelegate<IShareResult> callback)
		{
			Host.Post(() => {
				var result = new Result();
				if (File.Exists(path))
					result.RawResult = "{\"postId\":\"" + userId + "_" + (++posts) + "\"}";
				else
					result.Error = "No photo at " + path;
				Debug.Log("Facebook: share " + path + " " + hashtag + " -> " + (result.Error ?? result.RawResult));
				if (callback != null)
					callback(result);
			});
		}
	}
}

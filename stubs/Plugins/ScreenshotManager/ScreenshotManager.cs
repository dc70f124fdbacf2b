// Stand-in for the ScreenshotManager plug-in: the phone's gallery is the folder
// Application.persistentDataPath/<album>, with the album's ".." segments (which on a phone climb from the
// app's folder to shared storage) dropped. A screenshot is a blank screen-sized texture taken in the next
// frame; images are written as PNG or JPG.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ScreenshotManager
{
	public static event Action<Texture2D> OnScreenshotTaken;
	/// <summary>The saved file's path, or "DENIED" when it cannot be written.</summary>
	public static event Action<string> OnScreenshotSaved;

	public static void SaveScreenshot(string fileName, string albumName, string fileType = "png")
	{
		Host.Post(() => {
			var screenshot = new Texture2D(Screen.width, Screen.height);
			OnScreenshotTaken?.Invoke(screenshot);
			SaveImage(screenshot, fileName, albumName, fileType);
		});
	}

	public static void SaveImage(Texture2D texture, string fileName, string albumName, string fileType)
	{
		var album = string.Join("/", albumName.Split('/', '\\').Where(s => s.Length > 0 && s != "." && s != ".."));
		var path = Path.Combine(Application.persistentDataPath, album, fileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + "." + fileType);
		bool jpg = fileType == "jpg" || fileType == "jpeg";
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, jpg ? texture.EncodeToJPG() : texture.EncodeToPNG());
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			Debug.LogError("ScreenshotManager: " + e.Message);
			path = "DENIED";
		}
		OnScreenshotSaved?.Invoke(path);
	}
}

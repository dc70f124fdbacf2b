// Stand-in for the ImageVideoContactPicker plug-in: no gallery to pick from. Browsing answers at once
// with the next path a host or test queued through QueueImage/QueueVideo, or as cancelled. The listener
// is in the global namespace (its callers name it without the plug-in's namespace), the picker in it.
using System;
using System.Collections.Generic;

public static class PickerEventListener
{
	public static event Action<string> onImageSelect;
	public static event Action<string> onVideoSelect;
	public static event Action<string> onError;
	public static event Action onCancel;

	/// <summary>A null path: the user cancelled.</summary>
	internal static void Picked(string path, bool isVideo)
	{
		if (path == null)
			onCancel?.Invoke();
		else if (isVideo)
			onVideoSelect?.Invoke(path);
		else
			onImageSelect?.Invoke(path);
	}
}

namespace ImageVideoContactPicker
{
	public static class AndroidPicker
	{
		static readonly Queue<string> images = new Queue<string>();
		static readonly Queue<string> videos = new Queue<string>();

		/// <summary>Host/test hook: the user picks this image file at the next BrowseImage.</summary>
		public static void QueueImage(string path)
		{
			images.Enqueue(path);
		}

		/// <summary>Host/test hook: the user picks this video file at the next BrowseVideo.</summary>
		public static void QueueVideo(string path)
		{
			videos.Enqueue(path);
		}

		public static void BrowseImage()
		{
			PickerEventListener.Picked(images.Count > 0 ? images.Dequeue() : null, false);
		}

		public static void BrowseVideo()
		{
			PickerEventListener.Picked(videos.Count > 0 ? videos.Dequeue() : null, true);
		}
	}
}

/// <summary>
/// One media row of a new pop: type 0 a local video, 1 an image, 2 a YouTube link.
/// </summary>
public class MediaItem
{
	public int type;
	public string name;
	public string path;
	public string previewUrl;
}

/*
 * A selfie frame thumbnail that downloads its image through webImage when Url is set or the object
 * is enabled, and reports taps to onButtonTappedDelegate.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelfieFrameThumbnailLayoutElement : MonoBehaviour {

	public Image image;
	public Image selectionIndicationImage;
	public OnButtonTapped onButtonTappedDelegate;
	public WebImageBehaviour webImage;

	public AssetBundle bundle;

	public delegate void OnButtonTapped (SelfieFrameThumbnailLayoutElement element);

	public int Index {get;set;}

	string _url;
	public string Url {
		get {
			return _url;
		}
		set {
			_url = value;
			DownloadImageIfNecessary ();
		}
	}

	private void OnEnable(){
		DownloadImageIfNecessary ();
	}
	void DownloadImageIfNecessary ()
	{
		// Once a sprite is present, no download happens, so setting a new Url does not replace the
		// image shown.
		if (Url != null && webImage != null && image.sprite == null) {
			// The bundle is passed along with a fixed path for backdrop thumbnails.
			webImage.DownloadImage (Url, "/images/selfie_backdrop_thumbnail_images/", bundle);
		}
	}

	public void ButtonTapped ()
	{
		if (onButtonTappedDelegate != null) {
			onButtonTappedDelegate (this);
		}
	}

	public void SetSelectionIndicationSprite (Sprite sprite)
	{
		selectionIndicationImage.sprite = sprite;
	}
}

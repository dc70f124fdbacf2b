/*
 * Shows a placeholder sprite and a fill-based progress bar, and replaces the sprite with a fetched
 * image once Utilities delivers one.
 */
using UnityEngine;
using UnityEngine.UI;

public class DownloadProgressPanel : MonoBehaviour {
  
	public Image image;
	public Sprite defaultSprite;
	public string url;
	public Image progressImage;
  
	void Start () {
		if(progressImage != null)
		{
			progressImage.fillAmount = 0.0f;
		}
		if(image != null){
			image.sprite = defaultSprite;
		}
	}
  
	public void SetProgress(float progress)
	{
		// Values outside 0 to 1 are ignored, leaving the previous fill in place.
		if(progress < 0 || progress > 1)
		{
			return;
		}
		progressImage.fillAmount = progress;
	}
  
	public void FetchImage(string url){

		Utilities.OnFinishFetchImageDelegate onFinish = delegate(Sprite sprite) {
			if(sprite != null)
			{
				image.sprite = sprite;
			}
			return;
		};
		StartCoroutine(Utilities.FetchNetworkImage(url, onFinish, "/images/ar_pop_loading_images/", true));
	}
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pop list button explicitly for displaying different elements from the captureImageCellPrefab in the PopList
/// such as the profile image.  The profile image is what is normally displayed on the center of the
/// pop list button
/// </summary>
public class PopListButton : MonoBehaviour
{
	public Image ownerImage;
	public Image popTypeImage;
	public Image scoringImage;
	public Image permitImage;
	public Image userTypeImage;
	public Text nameText;
	public Text viewCountText;
	public Text likeCountText;
	public Button button;
	 
	public void SetScore (float score)
	{
		if (scoringImage == null)
			return;
	 
		RectTransform rect = scoringImage.GetComponent<RectTransform> ();  
		// A score of 0 to 100 sets the right offset: 75 on a reference width of 1080 gives an
		// offset of -270, so the bar fills 75%.
		rect.offsetMax = new Vector2 ((-1 * (Utilities.Instance.canvasReferenceWidth * ((100 - score) / 100))), rect.offsetMax.y);
	}
}

/*
 * Table cell that shows one captured pop image in a RawImage and reports taps on its add button to
 * whoever set onAddButtonTappedDelegate, passing the cell itself.
 */
using UnityEngine;
using Prinovio;
using UnityEngine.UI;

public class PopListCapturedImageCell : TableViewCell {

	public delegate void OnPopListCapturedImageCellAddButtonTapped(PopListCapturedImageCell cell);
	public OnPopListCapturedImageCellAddButtonTapped onAddButtonTappedDelegate;

	public RawImage rawImage;
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void SetPopImage(Texture2D popImage) {
		// The shown texture is whatever Utilities.GetTextureForRawImage returns for this RawImage
		// and the given image.
		rawImage.texture = Utilities.GetTextureForRawImage(rawImage, popImage);
	}

	public void AddButtonTapped() {
		if (onAddButtonTappedDelegate != null) {
			onAddButtonTappedDelegate(this);
		}
	}

}

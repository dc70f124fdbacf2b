/*
 * Shows one gallery item in a grid cell: its counts and thumbnail when the item is accessible, or
 * the permit and lock images when it is not. A tap passes the cell itself to onTappedDelegate.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class GallerySubCell : ImageCell {

	public delegate void OnTapped(GallerySubCell cell);
	public OnTapped onTappedDelegate;

	public Text viewCount;
	public Text likeCount;
	public Image permitImage;
	public Image galleryInfoImage;
	public Image lockImage;
	
	// Use this for initialization
	void Start () {

	}
	
	// Update is called once per frame
	void Update () {
	}

	public void ButtonTapped() {
		Debug.Log ("Button tapped");
		if (onTappedDelegate != null) {
			onTappedDelegate(this);
		}
	}

	public void RefreshCellContentFromItem(GalleryItem item) {
		if (item == null) {
			return;
		}
		
		viewCount.text = item.viewCount;
		likeCount.text = item.likeCount;

		if (item.isAccessible) {
			permitImage.gameObject.SetActive(false);
			galleryInfoImage.gameObject.SetActive(true);
			// Unity cannot start a coroutine on an inactive GameObject, so the thumbnail load is
			// skipped here and the current texture is left as it is.
			if(this.gameObject.activeSelf && this.gameObject.activeInHierarchy)
			{
				if( String.IsNullOrEmpty(item.thumbnailUrl) ) {
					// An empty URL clears the texture so an earlier thumbnail is not left showing.
					aspectImage.texture = null;
				} else {
					StartCoroutine(SetImage(item.thumbnailUrl, Utilities.PEEP_CACHED_IMAGES_DIRECTORY_NAME_GALLERY_THUMBNAIL, true));
				}
			} 
			
			lockImage.gameObject.SetActive(false);
		} else {
			// This branch never touches aspectImage, so any texture already set stays behind the
			// lock.
			permitImage.gameObject.SetActive(true);
			galleryInfoImage.gameObject.SetActive(false);
			lockImage.gameObject.SetActive(true);
		}
	}
}

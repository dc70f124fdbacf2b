/*
 * Differs from PopDetailViewController only in loading grey like-button sprites from Resources for
 * the off and on states.
 */
using UnityEngine;

public class GalleryPopDetailViewController : PopDetailViewController {

	public GalleryPopDetailViewController():base() {}

	public override void LoadLikeSprites() {
		_likeOffSprite = Resources.Load<Sprite>("Graphics/cny/@3x/btn-like-grey0");
		_likeOnSprite = Resources.Load<Sprite>("Graphics/cny/@3x/btn-like-grey1");
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}

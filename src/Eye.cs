/*
 * A spinner whose three animation frames load from Resources at wake, with a text label taken from
 * its first child Text component, which is found on first use and then cached.
 */
using UnityEngine;
using UnityEngine.UI;

public class Eye : SpinnerBase {
	public string path;
	
	private Text _popCountText = null;
	private Text popCountText {
		get {
			if (_popCountText == null) {
				_popCountText = GetComponentInChildren<Text>();
			}
			return _popCountText;
		}
	}
	
	protected override void OnAwake () {
		LoadSprites();
		image = GetComponent<Image>();
	}
	
	protected override void LoadSprites(){
		int totalFrames = 3;
		sprites = new Sprite[totalFrames];
		for (int i=0; i<totalFrames; i++) {
			string prefix = (i+1)+string.Empty;
			// With path "icons/eye" the frames load from "icons/eye1", "icons/eye2" and
			// "icons/eye3", so path must be set before wake.
			sprites[i] = Resources.Load<Sprite>(path+prefix);
		}
	}
	
	public void SetText(string text) {
		// A null text leaves the current label unchanged.
		if (text == null) {
			return;
		}
		popCountText.text = text;
	}
}

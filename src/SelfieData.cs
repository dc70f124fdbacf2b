/*
 * Carries the values passed along a selfie sharing flow: texture, item JSON, scan data, share
 * mode, post format, captions in three languages, hashtag and instruction URL.
 */
using UnityEngine;
using SimpleJSON;

public class SelfieData {
	public ShareViewController.SHARE_VIEW_CONTROLLER_MODE ShareMode { get; set; }
	public Texture2D SelfieTexture { get; set; }
	public JSONNode PopNode { get; set; }
	public bool SkipRelatedPopsList { get; set; }
	public ScanModeData ScanData { get; set; }
	public string GalleryPopId { get; set; }
	public FacebookManager.PostFormat FacebookPostFormat { get; set; }
	public string EnglishCaption { get; set; }
	public string ChineseCaption { get; set; }
	public string SimplifiedChineseCaption { get; set; }
	public string Hashtag{ get; set; }
	public string ShareInstructionUrl{ get; set; }
}

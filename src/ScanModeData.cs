/*
 * FromJSONNode reads one JSON object into a new plain object, one field per key, with no shared
 * state between calls. Strings fall back to empty, and the two URL arrays are copied through
 * StringList.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

/// <summary>
/// One entry of a scan-mode dataset's "&lt;dataset&gt;.json" array: what a found target shows (the
/// selfie camera with its frames, or the pops of its image) and the effect played on it first.
/// </summary>
public class ScanModeData {
	public double ImageId;
	public string NavigationBarImageUrl;
	public string SlideAnimationUrl;
	public string BackdropUrl;
	public string ShareInstructionUrl;
	public string Hashtag;
	public string EnglishCaption;
	public string ChineseCaption;
	public string SimplifiedChineseCaption;
	public string EffectPath;
	public float DismissAfterSeconds;
	public float EffectDuration;
	public Vector3 EffectPos;
	public bool ShouldShowSelfieCamera;
	public bool PushViewOnLostTrack;
	public bool ShouldShowSlideAnimation;
	public bool ShowShareInstruction;
	public bool SkipRelatedPopsList;
	public bool AddToGallery;
	/// <summary>
	/// Filled by casting the JSON integer, so any number, including one with no named PostFormat
	/// value, is kept as it is.
	/// </summary>
	public FacebookManager.PostFormat FacebookPostFormat;
	public List<string> BackdropUrlArray;
	public List<string> BackdropUrlThumbnailArray;

	/// <summary>
	/// Missing keys give empty or false values; the post format defaults to NoPost (2).
	/// </summary>
	public static ScanModeData FromJSONNode(JSONNode node) {
		ScanModeData data = new ScanModeData ();
		data.ImageId = node ["image_id"].AsDouble;
		data.NavigationBarImageUrl = node.GetValueAsString ("navigation_bar_image_url", string.Empty);
		data.SlideAnimationUrl = node.GetValueAsString ("slide_animation_url", string.Empty);
		data.BackdropUrl = node.GetValueAsString ("backdrop_url", string.Empty);
		data.ShareInstructionUrl = node.GetValueAsString ("share_instruction_url", string.Empty);
		data.Hashtag = node.GetValueAsString ("hashtag", string.Empty);
		data.EnglishCaption = node.GetValueAsString ("caption_en", string.Empty);
		data.ChineseCaption = node.GetValueAsString ("caption_zh", string.Empty);
		data.SimplifiedChineseCaption = node.GetValueAsString ("caption_zhcn", string.Empty);
		data.EffectPath = node.GetValueAsString ("effect_path", string.Empty);
		data.DismissAfterSeconds = node.GetValueAsFloat ("dismiss_after_seconds");
		data.EffectDuration = node.GetValueAsFloat ("effect_duration");
		data.EffectPos = node.GetValueAsVector3 ("effect_pos");
		data.ShouldShowSelfieCamera = node.GetValueAsBool ("should_show_selfie_camera");
		data.PushViewOnLostTrack = node.GetValueAsBool ("push_view_on_lost_track");
		data.ShouldShowSlideAnimation = node.GetValueAsBool ("should_show_slide_animation");
		data.ShowShareInstruction = node.GetValueAsBool ("show_share_instruction");
		data.SkipRelatedPopsList = node.GetValueAsBool ("skip_related_pops_list");
		data.AddToGallery = node.GetValueAsBool ("add_to_gallery");
		data.FacebookPostFormat = (FacebookManager.PostFormat)node.GetValueAsInt ("facebook_post_format", 2);
		// The two URL arrays are read separately, so nothing here makes their lengths match.
		data.BackdropUrlArray = StringList (node ["backdrop_urls"]);
		data.BackdropUrlThumbnailArray = StringList (node ["backdrop_thumbnail_urls"]);
		return data;
	}

	private static List<string> StringList(JSONNode node) {
		List<string> list = new List<string> ();
		// A missing key or a value that is not an array gives an empty list rather than null, so
		// callers can always loop over it.
		if (node.AsArray != null) {
			foreach (JSONNode item in node.AsArray) {
				// Value is the element's text, so a number in the array, such as 5, is stored as
				// the string "5".
				list.Add (item.Value);
			}
		}
		return list;
	}
}

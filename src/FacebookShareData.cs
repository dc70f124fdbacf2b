/*
 * Holds Facebook share settings, defaulting to the custom Open Graph story format and the caption
 * FacebookManager.GetCaption gives for null.
 */
using UnityEngine;

public class FacebookShareData {
	private const FacebookManager.PostFormat DEFAULT_POST_FORMAT = FacebookManager.PostFormat.CustomOpenGraphStory;

	public FacebookShareData() {
		Postformat = FacebookManager.PostFormat.CustomOpenGraphStory;
		LocalizedCaption = FacebookManager.GetCaption(null);
	}
	
	public FacebookManager.PostFormat Postformat {get; set;}
	public string LocalizedCaption {get; set;}
}

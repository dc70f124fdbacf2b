using UnityEngine;

[System.Serializable]
public class Media
{
	// 이미지 정보
	public string url;
	public string previewImageUrl;

	// 비디오 콘텐츠 정보
	public bool isVideo;
	/// <summary>
	/// Only meaningful when isVideo is true.
	/// </summary>
	public string popId;
	public string videoLinkType;
}

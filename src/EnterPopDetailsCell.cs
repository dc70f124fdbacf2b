/*
 * Row for one media entry in a pop details editor that shows either a media name or a YouTube link
 * field, depending on its item type, and forwards link edits to its owner.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnterPopDetailsCell : Prinovio.TableViewCell {

	public delegate void OnEnterPopDetailsCellYoutubeLinkInputFieldEndEdit(EnterPopDetailsCell cell, string text);
	public OnEnterPopDetailsCellYoutubeLinkInputFieldEndEdit onYoutubeLinkInputFieldEndEditDelegate;

	public Image mediaTypeImage;
	public Button trashButton;
	public Text mediaNameText;
	public int index;

	public Button arrowButton;
	public InputField youtubeLinkInputField;

	private int _itemType;

	/// <summary>
	/// Type 2 shows the link input field and hides the name text; every other type does the
	/// reverse.
	/// </summary>
	public void SetItemType (int type) {
		_itemType = type;
		switch (_itemType)
		{
			case 2:
			{
				this.youtubeLinkInputField.gameObject.SetActive(true);
				this.mediaNameText.gameObject.SetActive(false);
				break;
			}

			default:
			{
				this.youtubeLinkInputField.gameObject.SetActive(false);
				this.mediaNameText.gameObject.SetActive(true);
				break;
			}
		}
	}

	/// <summary>
	/// Logs the text, then passes it with this cell to the delegate when one is set.
	/// </summary>
	public void OnYoutubeLinkInputFieldEndEdit(string text)
	{
		Debug.Log("Youtube link input field finish edit: " + text);
		if (onYoutubeLinkInputFieldEndEditDelegate != null)
		{
			onYoutubeLinkInputFieldEndEditDelegate(this, text);
		}
	}
}

/*
 * An image cell for an access request message that shows pop type, name, date and counts, and
 * passes each of its four button taps to whichever handler is assigned. The cell passes itself, so
 * one handler can serve many cells. Each tap method checks its delegate for null, so an unassigned
 * handler makes that tap do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class AccessRequestMessageCell : ImageCell 
{
	
	public delegate void OnAccessRequestMessageCellAllowButtonTapped(AccessRequestMessageCell cell);
	public OnAccessRequestMessageCellAllowButtonTapped onAllowButtonTappedDelegate;

	public delegate void OnAccessRequestMessageCellDenyButtonTapped(AccessRequestMessageCell cell);
	public OnAccessRequestMessageCellDenyButtonTapped onDenyButtonTappedDelegate;

	public delegate void OnAccessRequestMessageCellParentPopButtonTapped(AccessRequestMessageCell cell);
	public OnAccessRequestMessageCellParentPopButtonTapped onParentPopButtonTappedDelegate;

	public delegate void OnAccessRequestMessageCellChildPopButtonTapped(AccessRequestMessageCell cell);
	public OnAccessRequestMessageCellChildPopButtonTapped onChildPopButtonTappedDelegate;

	public Image userTypeImage;
	public Image profilePicImage;
	public Text nameText;
	public Image requestAccessImage;
	public Text dateText;
	public Text popTypeText;
	public Image popTypeImage;
	public Text viewCount;
	public Text likeCount;

	/// <summary>
	/// Waits until the current frame has finished rendering, then runs SetImage with true as its
	/// third argument and ends only when that coroutine does.
	/// </summary>
	private IEnumerator SetImageAfterEndOfFrame (string url, string folder)
	{
		yield return new WaitForEndOfFrame ();
		yield return StartCoroutine(SetImage(url, folder, true));
	}

	public void SetPopType(string popType) {
		popTypeImage.sprite = Utilities.Instance.ShortNoFeetSpriteForPopType (popType);
		// The label text is set through a localized ID rather than directly, so popTypeText needs
		// a LocalizedText component on the same object.
		LocalizedText localizedText = (LocalizedText) popTypeText.GetComponent<LocalizedText>();
		localizedText.SetLocalizedID(Utilities.Instance.GetLocalizedIdForPopType(popType));	
	}

	//Public Button Responses
	public void AllowButtonTapped() {		
		if (onAllowButtonTappedDelegate != null) {
			onAllowButtonTappedDelegate(this);		
		}	
	}

	public void DenyButtonTapped() {		
		if (onDenyButtonTappedDelegate != null) {
			onDenyButtonTappedDelegate(this);		
		}	
	}

	public void ParentPopTapped() {		
		if (onParentPopButtonTappedDelegate != null) {
			onParentPopButtonTappedDelegate(this);		
		}	
	}

	public void ChildPopTapped() {		
		if (onChildPopButtonTappedDelegate != null) {
			onChildPopButtonTappedDelegate(this);		
		}	
	}

}

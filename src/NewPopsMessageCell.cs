/*
 * A message list cell built on ImageCell that forwards taps on its delete, parent-pop and
 * child-pop buttons to delegates set by its owner, passing itself so the owner knows which cell
 * was tapped. Each tap is ignored while its delegate is unassigned, and SetPopType swaps the
 * pop-type image for the sprite Utilities gives for that type string.
 */
using UnityEngine.UI;

public class NewPopsMessageCell : ImageCell
{
	public delegate void OnPopMessageCellParentPopButtonTapped(NewPopsMessageCell cell);
	public delegate void OnPopMessageCellChildPopButtonTapped(NewPopsMessageCell cell);
	public delegate void OnPopMessageCellDeleteMessageButtonTapped(NewPopsMessageCell cell);

	public OnPopMessageCellParentPopButtonTapped onParentPopButtonTappedDelegate;
	public OnPopMessageCellChildPopButtonTapped onChildPopButtonTappedDelegate;
	public OnPopMessageCellDeleteMessageButtonTapped onDeleteMessageButtonTappedDelegate;
	
	
	public Image userTypeImage;
	public Image profilePicImage;
	public Text nameText;
	public Text dateText;
	public Image popTypeImage;
	public Text messageTitle;
	public Text messageContent;

	public void SetPopType(string popType)
	{
		popTypeImage.sprite = Utilities.Instance.LongNoFeetSpriteForPopType(popType);
	}

	public void DeleteMessageButtonTapped()
	{
		if (onDeleteMessageButtonTappedDelegate != null) 
		{
			onDeleteMessageButtonTappedDelegate(this);
		}
	}

	public void ParentPopTapped()
	{
		if (onParentPopButtonTappedDelegate != null)
		{
			onParentPopButtonTappedDelegate (this);
		}
	}

	public void ChildPopTapped()
	{
		if (onChildPopButtonTappedDelegate != null)
		{
			onChildPopButtonTappedDelegate(this);
		}
	}
}

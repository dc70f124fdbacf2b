/*
 * Table cell for a friend request that turns its four button taps (allow, deny, parent pop, child
 * pop) into calls on delegates assigned by the owning list. Each delegate receives the cell
 * itself, so the owner can tell which row was acted on. A delegate left null makes its button do
 * nothing.
 */
using UnityEngine;

using UnityEngine.UI;
public class FriendRequestCell : ImageCell
{
    /// <summary>
    /// Each delegate type takes only the cell, so row data has to be read from the cell's fields or
    /// from what the owner keeps for it.
    /// </summary>
    public delegate void OnFriendRequestMessageCellAllowButtonTapped(FriendRequestCell cell);
    public delegate void OnFriendRequestMessageCellDenyButtonTapped(FriendRequestCell cell);
    public delegate void OnFriendRequestMessageCellParentPopButtonTapped(FriendRequestCell cell);
    public delegate void OnFriendRequestMessageCellChildPopButtonTapped(FriendRequestCell cell);

    public OnFriendRequestMessageCellAllowButtonTapped onAllowButtonTappedDelegate;
    public OnFriendRequestMessageCellDenyButtonTapped onDenyButtonTappedDelegate;
    public OnFriendRequestMessageCellParentPopButtonTapped onParentPopButtonTappedDelegate;
    public OnFriendRequestMessageCellChildPopButtonTapped onChildPopButtonTappedDelegate;

    public Image userTypeImage;
    public Image profilePicImage;
    public Text nameText;

    public Image requestAccessImage;
    public Text dateText;

    public Text popTypeText;
    public Image popTypeImage;

    public void AllowButtonTapped()
    {
        if (onAllowButtonTappedDelegate != null)
        {
            onAllowButtonTappedDelegate(this);
        }
    }

    public void DenyButtonTapped()
    {
        if (onDenyButtonTappedDelegate != null)
        {
            onDenyButtonTappedDelegate(this);
        }
    }

    /// <summary>
    /// Parents the pop tapped.
    /// </summary>
    public void ParentPopTapped()
    {
        if (onParentPopButtonTappedDelegate != null)
        {
            onParentPopButtonTappedDelegate(this);
        }
    }

    /// <summary>
    /// Childs the pop tapped.
    /// </summary>
    public void ChildPopTapped()
    {
        if (onChildPopButtonTappedDelegate != null)
        {
            onChildPopButtonTappedDelegate(this);
        }
    }
}

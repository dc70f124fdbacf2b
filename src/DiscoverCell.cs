/*
 * Fills a list cell from an Item with counters, pop type, owner name, profile picture, user type
 * badge and a preview image loaded through ImageCell.SetImage. RefreshCellContentFromItem is the
 * entry point and may run again on the same cell for another item, so each asynchronous result is
 * guarded: SetImage cancels the earlier load, and the profile callback checks that its URL is
 * still current. Taps leave the cell through two delegates, one for the thumbnail and one for the
 * whole-cell button.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class DiscoverCell : ImageCell
{
    /// <summary>
    /// Receives this cell; its row field holds the value given to the latest
    /// RefreshCellContentFromItem.
    /// </summary>
    public delegate void OnDiscoverCellThumbnailTapped(DiscoverCell cell);
    public OnDiscoverCellThumbnailTapped onThumbnailTappedDelegate;

	public delegate void OnDiscoverCellTapped(DiscoverCell cell);
	public OnDiscoverCellTapped onTappedDelegate;

    public Text viewCount;
    public Text likeCount;
    public Text daysLeftText;
    public Text viewTitle;
    public Text likeTitle;
    public Text daysLeftTitle;

    public Image permitImage;
    public Image popTypeImage;
    public Image userTypeImage;
    public Image profilePicImage;
    private string currentProfileImageUrl;

    public Text nameText;
    public Text popTypeText;
    public Image popImageBackground;

    /// <summary>
    /// Caps the height at 205 instead of the base 839 when SetRawImageTexture sizes a texture for
    /// this cell.
    /// </summary>
    protected override int GetImageMaxHeight()
    {
        return 205;
    }
        
    public void OnThumbnailTapped()
    {
        
        if (onThumbnailTappedDelegate != null)
        {
            onThumbnailTappedDelegate(this);
        }
    }

    public void SetPopType(string popType)
    {
        popTypeImage.sprite = Utilities.Instance.LongSpriteForPopType(popType);
        LocalizedText localizedText = popTypeText.GetComponent<LocalizedText>();
        if (localizedText != null)
        {
            localizedText.SetLocalizedID(Utilities.Instance.GetLocalizedIdForPopType(popType));
        }
    }
    
    public void RefreshCellContentFromItem(Item item, int theRow)
	{
		if (item == null)
		{
			return;
		}
        
        this.row = theRow;

        viewCount.text = item.viewCount;
        likeCount.text = item.likeCount;
        daysLeftText.text = item.daysLeftCount;

        // Inaccessible items show the permit image and hide the counters and their titles;
        // disabling the Text components hides them without removing them from the layout.
        this.permitImage.gameObject.SetActive(!item.isAccessible);
        viewCount.enabled = item.isAccessible;
        likeCount.enabled = item.isAccessible;
        daysLeftText.enabled = item.isAccessible;
        viewTitle.enabled = item.isAccessible;
        likeTitle.enabled = item.isAccessible;
        daysLeftTitle.enabled = item.isAccessible;

		
		Resources.UnloadUnusedAssets();
		string folder;
        // A null URL clears the texture so a reused cell does not keep showing the previous item's
        // image.
        if (item.imageFileUrl != null)
		{
			folder = "/images/pop_images_new_style/";
            // Unity cannot start a coroutine on an inactive object, so an inactive cell gets no
            // image until it is refreshed again.
            if (this.gameObject.activeSelf && this.gameObject.activeInHierarchy)
            {
                StartCoroutine(SetImage(item.imageFileUrl, folder, true));
            }
        }
		else
		{
            if (aspectImage != null)
            {
                aspectImage.texture = null;
            }
		}


        SetPopType(item.popType);

        nameText.text = item.name;

        // The default picture is shown at once, so the previous item's photo does not linger while
        // the new one downloads.
        profilePicImage.sprite = Utilities.Instance.defaultProfilePicSprite;
        currentProfileImageUrl = item.profileImageUrl;
        // Captured per call. Example: refresh with URL A, then with B before A arrives; A's
        // callback sees A != B and drops its sprite.
        string requestedProfileUrl = item.profileImageUrl;
        if (item.profileImageUrl != null && !item.profileImageUrl.Equals(string.Empty))
        {
            if (this.gameObject.activeSelf && this.gameObject.activeInHierarchy)
            {
                StartCoroutine(Utilities.FetchNetworkImage(item.profileImageUrl, delegate (Sprite theSprite) {
                    if (theSprite != null && requestedProfileUrl == currentProfileImageUrl)
                    {
                        profilePicImage.sprite = theSprite;
                    }
                }, "/images/profile_images/", true));
            }
        }
        
        // Only userType 1 shows a badge, using the small business sprite; any other value hides
        // it.
        switch (item.userType)
        {
            case 1:
                userTypeImage.gameObject.SetActive(true);
                userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
                break;
            
            default:
                userTypeImage.gameObject.SetActive(false);
                break;
        }

		if (button != null)
		{
			// Clears the listener from earlier refreshes so one tap calls onTappedDelegate once;
			// RemoveAllListeners does not touch listeners set in the Inspector.
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(delegate {
				if (onTappedDelegate != null)
				{
					onTappedDelegate(this);
				}
			});
		}
	}
}

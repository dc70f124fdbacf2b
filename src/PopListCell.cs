/*
 * Table cell that fills itself from an Item: counts, lock state, pop image, pop type, owner name,
 * profile picture and business badge. It raises delegates for add taps and row taps.
 * RefreshCellContentFromItem is the entry point and may be called again on the same cell with
 * another item, so it resets each view and rebinds the tap listener every time. Network images
 * arrive later through coroutines and are checked against the latest request before they are
 * shown.
 */
using UnityEngine;
using UnityEngine.UI;

public class PopListCell : ImageCell {

	public delegate void OnPopListCellAddButtonTapped(PopListCell cell);
	public OnPopListCellAddButtonTapped onAddButtonTappedDelegate;

	public delegate void OnPopListCellThumbnailTapped(PopListCell cell);
	public OnPopListCellThumbnailTapped onThumbnailTappedDelegate;

	public delegate void OnPopListCellTapped(PopListCell cell, int row);
	public OnPopListCellTapped onTappedDelegate;

	public Text viewCount;
	public Text likeCount;
	public Text viewTitle;
	public Text likeTitle;

	// Inbox Cell
	public Image permitImage;
	public Image popTypeImage;
	public Image userTypeImage;
	public Image profilePicImage;
	public Text nameText;
	public Text popTypeText;
	public Image popImageBackground;
	public Button moreButton;
	public Text moreText;
	/// <summary>
	/// URL of the profile image the cell was last asked to show; late downloads for any other URL
	/// are dropped.
	/// </summary>
	private string currentProfileImageUrl;

	public void MoreButtonTapped() {

	}

	public void AddButtonTapped() {
		if (onAddButtonTappedDelegate != null) {
			onAddButtonTappedDelegate(this);
		}
	}

	/// <summary>
	/// Sets the short pop-type sprite and, when the label has a LocalizedText component, switches
	/// it to the pop type's localized ID; without that component the label text is left as it was.
	/// </summary>
	public void SetPopType(string popType) {
		popTypeImage.sprite = Utilities.Instance.ShortSpriteForPopType(popType);

		LocalizedText t = popTypeText.GetComponent("LocalizedText") as LocalizedText;
		if (t != null) {
			t.SetLocalizedID(Utilities.Instance.GetLocalizedIdForPopType(popType));
		}
	}

	public void SetMoreButtonActive(bool isActive) {
		if (moreButton != null) {
			moreButton.gameObject.SetActive(isActive);
		}
	}
	
	public void RefreshCellContentFromItem(Item item, int theRow) {
		// A null item leaves the cell showing whatever it held before.
		if (item == null) {
			return ;
		}

		this.row = theRow;

		viewCount.text = item.viewCount;
		likeCount.text = item.likeCount;

		// Items that are not accessible show the permit image and hide the view and like counts
		// and their titles.
		permitImage.gameObject.SetActive(!item.isAccessible);
		viewCount.enabled = item.isAccessible;
		likeCount.enabled = item.isAccessible;
		viewTitle.enabled = item.isAccessible;
		likeTitle.enabled = item.isAccessible;

		Resources.UnloadUnusedAssets();
		if (item.imageFileUrl != null) {
			string folder = "/images/pop_images_new_style/";
			StartCoroutine(SetImage(item.imageFileUrl, folder));
		} else {
			// Without an image URL the old texture is cleared, so a reused cell does not keep the
			// previous item's picture.
			if (aspectImage != null) {
				aspectImage.texture = null;
			}
		}

		SetPopType(item.popType);
		nameText.text = item.name;
		profilePicImage.sprite = Utilities.Instance.defaultProfilePicSprite;
		string requestedProfileImageUrl = item.profileImageUrl;
		// The default picture is shown first; if the cell is refreshed for item B before item A's
		// download finishes, currentProfileImageUrl holds B's URL, so A's callback fails the
		// comparison and is ignored.
		currentProfileImageUrl = requestedProfileImageUrl;

		if (item.profileImageUrl != null && !(string.Equals(item.profileImageUrl, string.Empty))) {
			string folder = "/images/profile_images/";
			StartCoroutine(Utilities.FetchNetworkImage(item.profileImageUrl, (Sprite theSprite) => {
				if (theSprite != null && string.Equals(requestedProfileImageUrl, currentProfileImageUrl)) {
					this.profilePicImage.sprite = theSprite;
				}
			}, folder));
		}

		// userType
		int userType = item.userType;
		// Only userType 1 shows the small business badge; any other value hides it.
		if (userType == 1) {
			userTypeImage.gameObject.SetActive(true);
			userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
		} else {
			userTypeImage.gameObject.SetActive(false);
		}

		if (button != null) {
			// Clearing old listeners keeps each refresh from stacking another handler, so one tap
			// raises onTappedDelegate once; the handler reads row when tapped, so it reports the
			// latest row.
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(delegate {
				if (onTappedDelegate != null) {
					onTappedDelegate(this, row);
				}
			});
		}
	}

}

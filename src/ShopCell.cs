/*
 * Fills a shop list cell from a ShopItem: owner name, place, a price with a fixed currency prefix,
 * the owner's profile picture loaded through the ImageCell base, and a badge shown only for
 * business owners.
 */
using UnityEngine;
using UnityEngine.UI;

public class ShopCell : ImageCell
{
	private const string CURRENCY_PREFIX = "HKD $";

	public Image userTypeImage;
	public Text nameText;
	public Text placeNameText;
	public Text priceText;

	public void RefreshContent (ShopItem item)
	{
		nameText.text = item.ownerName;
		placeNameText.text = item.placeName;

		// "0.##" keeps at most two decimals and drops trailing zeros: 12.5 gives "HKD $12.5" and
		// 10 gives "HKD $10".
		priceText.text = CURRENCY_PREFIX + string.Format("{0:0.##}", item.price);

		if (item.ownerProfilePicUrl == null ||string.Equals(item.ownerProfilePicUrl, string.Empty)) {
			// An empty or missing URL clears the texture instead of leaving an earlier image.
			aspectImage.texture = null;
		}
		else {
			StartCoroutine(SetImage(item.ownerProfilePicUrl, "/images/profile_images/", true));
		}

		int type = item.ownerUserType;
		// Only type 1 shows the small-business badge; every other type hides it.
		if (type == 1) {
			userTypeImage.gameObject.SetActive(true);
			userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
		}
		else {
			userTypeImage.gameObject.SetActive(false);
		}

	}
}

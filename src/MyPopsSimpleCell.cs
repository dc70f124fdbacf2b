/*
 * Selectable pop row: RefreshContent fills counters, pop type and the check mark from a MyPopsItem
 * and starts the preview image load. Tapping the main button flips the check mark and reports the
 * new state, while thumbnail taps go through a separate delegate.
 */
using UnityEngine;
using UnityEngine.UI;

public class MyPopsSimpleCell : ImageCell
{
    public delegate void OnThumbnailTapped(MyPopsSimpleCell cell);
    public delegate void OnMainButtonTapped(MyPopsSimpleCell cell, bool isChecked);

    public Text popTypeText;
    public Image popTypeImage;
    public Image checkImage;
    public Text viewCount;
    public Text likeCount;
    public Text daysLeftText;

    public OnThumbnailTapped onThumbnailTappedDelegate;
    public OnMainButtonTapped onMainButtonTappedDelegate;

    /// <summary>
    /// Local copy of the selection; MainButtonTapped flips it without writing back to the
    /// MyPopsItem, so the delegate receiver must store the new state if the row is refreshed later.
    /// </summary>
    private bool isChecked;

    public void RefreshContent(MyPopsItem item)
    {
        if (item == null)
        {
            return;
        }

        viewCount.text = item.viewCount;
        likeCount.text = item.likeCount;
        daysLeftText.text = item.daysLeftCount;

        SetPopType(item.popType);

        isChecked = item.isChecked;
        // Index 1 of checkImages is the checked sprite, 0 the unchecked one.
        checkImage.sprite = Utilities.Instance.checkImages[isChecked ? 1 : 0];

        Resources.UnloadUnusedAssets();
        // A null URL clears the texture; otherwise the image loads through the new-style path,
        // sized by Utilities.GetTextureForRawImage.
        if (item.popImageUrl == null)
        {
            aspectImage.texture = null;
        }
        else
        {
            string folder = "/images/pop_images_new_style/";
            StartCoroutine(SetImage(item.popImageUrl, folder, true));
        }
    }

    public void SetPopType(string popType)
    {
        popTypeImage.sprite = Utilities.Instance.MiddleNoFeetSpriteForPopType(popType);
        LocalizedText localizedText = popTypeText.GetComponent<LocalizedText>();
        if (localizedText != null)
        {
            localizedText.SetLocalizedID(Utilities.Instance.GetLocalizedIdForPopType(popType));
        }
    }

    public void ThumbnailButtonTapped()
    {
        if (onThumbnailTappedDelegate != null)
        {
            onThumbnailTappedDelegate(this);
        }
    }

    public void MainButtonTapped()
    {
        // toggle
        isChecked = !isChecked;
        checkImage.sprite = Utilities.Instance.checkImages[isChecked ? 1 : 0];

        if (onMainButtonTappedDelegate != null)
        {
            onMainButtonTappedDelegate(this, isChecked);
        }
    }
}

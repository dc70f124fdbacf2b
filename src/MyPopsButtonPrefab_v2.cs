/*
 * Pop list row built on ImageCell for its preview image. It holds action buttons and labels that
 * callers hide in groups through DisableButtons and DisableSharingAndEnableButtons, sets the pop
 * type sprite and localized label, and reports thumbnail taps through a delegate.
 */
using UnityEngine;
using UnityEngine.UI;

public class MyPopsButtonPrefab_v2 : ImageCell
{
	public delegate void OnMyPopsCellThumbnailTapped(MyPopsButtonPrefab_v2 cell);
	public OnMyPopsCellThumbnailTapped onThumbnailTappedDelegate;

	public Text viewCount;
    public Text likeCount;
    public Text daysLeftText;
    public Button changePriceButton;
    public Button pushMessageButton;
    public Button buyTimeButton;
    public Button sharingButton;
    public Button disabledButton;
    public Text changePriceText;
    public Text pushMessageText;
    public Text buyTimeText;
    public Text sharingText;
    public Text disabledText;
    public Image popTypeImage;
    public Image disableOverlay;
    public Image disabledIcon;
    public Text popTypeText;

    private Image _disableButtonImage;
    /// <summary>
    /// Fetched from disabledButton on first use and then cached; Unity's null check also triggers a
    /// new lookup if the cached component was destroyed.
    /// </summary>
    public Image disableButtonImage
    {
        get
        {
            if (_disableButtonImage == null)
            {
                _disableButtonImage = disabledButton.GetComponent<Image>();
            }
            return _disableButtonImage;
        }
    }

    private LocalizedText _disableLocalizedText;
    /// <summary>
    /// Same lazy lookup on disabledText; stays null if that object has no LocalizedText.
    /// </summary>
    public LocalizedText disableLocalizedText
    {
        get
        {
            if (_disableLocalizedText == null)
            {
                _disableLocalizedText = disabledText.GetComponent<LocalizedText>();
            }
            return _disableLocalizedText;
        }
    }

    /// <summary>
    /// Hides only the change price button and its label; the other actions stay as they are.
    /// </summary>
    public void DisableButtons()
    {
        changePriceButton.gameObject.SetActive(false);
        changePriceText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Hides the sharing and disabled buttons together with their labels.
    /// </summary>
    public void DisableSharingAndEnableButtons()
    {
        sharingButton.gameObject.SetActive(false);
        sharingText.gameObject.SetActive(false);
        disabledButton.gameObject.SetActive(false);
        disabledText.gameObject.SetActive(false);
    }

	/// <summary>
	/// Uses the middle no-feet sprite variant; the label changes only if popTypeText carries a
	/// LocalizedText.
	/// </summary>
	public void SetPopType(string popType)
	{
		popTypeImage.sprite = Utilities.Instance.MiddleNoFeetSpriteForPopType(popType);
		LocalizedText localizedText = popTypeText.GetComponent<LocalizedText>();
		if (localizedText != null)
		{
			localizedText.SetLocalizedID(Utilities.Instance.GetLocalizedIdForPopType(popType));
		}
	}

	public void OnThumbnailTapped()
	{
		if (onThumbnailTappedDelegate != null)
		{
			onThumbnailTappedDelegate(this);
		}
	}

}

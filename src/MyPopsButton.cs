/*
 * Holds inspector references to one entry's images, labels and buttons, and defines no behaviour
 * of its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class MyPopsButton : MonoBehaviour
{
	public Image bar;
	public Image popImage;
	public Image popTypeImage;
	public Text daysLeftLabel;
	public Text viewCountLabel;
	public Text likeCountLabel;
	public Button button;
	public Button editButton;
	public Button moneyButton;
}

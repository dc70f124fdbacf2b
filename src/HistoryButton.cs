/*
 * Holds the Inspector-assigned images, labels and button of one history entry and has no behaviour
 * of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class HistoryButton : MonoBehaviour
{
    public Image bar;
    public Image popImage;
    public Image authorImage;
    public Image popTypeImage;
    public Text authorNameLabel;
    public Text viewCountLabel;
    public Text likeCountLabel;
    public Button button;
}

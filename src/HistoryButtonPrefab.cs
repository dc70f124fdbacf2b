/*
 * Table cell holding references to a history row's images, texts and button, plus a count of how
 * often it became visible.
 */
using UnityEngine;
using UnityEngine.UI;

public class HistoryButtonPrefab : Prinovio.TableViewCell
{
    public RawImage popImage;
    public RawImage ownerImage;
    public Image popTypeImage;
    public Text viewCount;
    public Text likeCount;
    public Text nameText;

    public int index;

    public Button button;

    private int m_numTimesBecameVisible;

    public void SetRowNumber(int rowNumber)
    {

    }

    public void NotifyBecameVisible()
    {
        m_numTimesBecameVisible++;
    }
}

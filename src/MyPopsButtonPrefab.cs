/*
 * Table cell holding a pop's image and view and like counters, with a count of how often it became
 * visible.
 */
using UnityEngine;
using UnityEngine.UI;

public class MyPopsButtonPrefab : Prinovio.TableViewCell
{
    public RawImage popImage;
    public Text viewCount;
    public Text likeCount;

    public int index;

    private int m_numTimesBecameVisible;

    public void SetRowNumber(int rowNumber)
    {

    }

    public void NotifyBecameVisible()
    {
        m_numTimesBecameVisible++;
    }
}

/*
 * Table cell for a share row; holds prefab-wired UI references and counts how often it became
 * visible.
 */
using UnityEngine;
using UnityEngine.UI;
using Prinovio;

public class ShareCellPrefab : TableViewCell
{
	// References to UI game objects (wired up in prefab)
	public Image personalBusinessImage;
	public RawImage friendRawImage;
	public Text friendName;
	public Image tickButtonImage;
	public Button tickButton;
	public Text letter;
	public int index;
	public Button button;

	public void SetRowNumber(int rowNumber)
	{
	}

	/// <summary>
	/// Incremented by NotifyBecameVisible and otherwise read nowhere here.
	/// </summary>
	private int m_numTimesBecameVisible = 0;
	public void NotifyBecameVisible()
	{
		m_numTimesBecameVisible++;
	}

}

/*
 * Holds the image and label parts of one table cell and offers helpers that add to the numbers
 * shown in the counter and like labels.
 */
using UnityEngine;
using UnityEngine.UI;

public class TableViewCell : MonoBehaviour {
	#region Initial local variables
	public Image mainImage;
	public Image uploadedByPlaceholder;
	public Image uploadedByImage;
	public Image uploaderTypeIcon;
	public GameObject mainImagePlaceholder;
	public CellLabel mainText;
	public CellLabel uploadedByText;
	public CellLabel eyeballText;
	public CellLabel heartText;
	public CellLabel counterText;
	public CellLabel statusText;
	#endregion
	#region Utility Fuctions
	public void IncrementCounterTextBy(int value)
	{
		int valueResult;

		// Text that does not parse as an integer counts as 0, so "abc" incremented by 2 becomes
		// "2".
		if (!int.TryParse(counterText.textValue, out valueResult)) {
			valueResult = 0;
		}
		valueResult += value;
		counterText.textValue = valueResult.ToString();
	}

	public void IncrementLikeTextBy(int value)
	{
		int valueResult;

		// Uses the same parsing rule. A negative value decreases the count, so "5" with -1 gives
		// "4".
		if (!int.TryParse(heartText.textValue, out valueResult)) {
			valueResult = 0;
		}
		valueResult += value;
		heartText.textValue = valueResult.ToString();
	}
	#endregion
}

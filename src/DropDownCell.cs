using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of a date drop-down (day, month or year); tapping it hands its text to the delegate.
/// </summary>
public class DropDownCell : Prinovio.TableViewCell
{
	public delegate void DropDownCellDelegate(DropDownCell cell, string text);

	public int index = 0;
	public int dropdownIndex = 0;
	public Text text;

	public DropDownCellDelegate theDelegate;

	public void CellTapped ()
	{
		if (theDelegate != null) {
			theDelegate(this, text.text);
		}
	}
}

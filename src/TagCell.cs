/*
 * Table cell for a tag row; its checkbox is shown only when selectable is set.
 */
using UnityEngine;
using UnityEngine.UI;
using Prinovio;

public class TagCell : TableViewCell
{
	public int index;
	public Text tagName;
	public bool selectable = false;
	public Button button;
	public CheckBox checkBox;

	void Start() {
		checkBox.gameObject.SetActive (selectable);
	}
}

/*
 * A table cell that shows a tag title and a check box. The check box sprite follows the selected
 * flag. Each call to SetSelect reports the cell's index and new state to tagItemStateChange, if
 * one is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class TagCellViewController : Prinovio.TableViewCell
{
	public int index = 0;
	public bool selectable = false;
	public Image checkBox;
	public Sprite unselectImage;
	public Sprite selectedImage;
	public Text tagTitle;
	bool selected = false;

	string title;

	public Button button;

	public ITagItemStateChanged tagItemStateChange;

	public void SetTitle (string title)
	{
		tagTitle.text = title;
	}

	public string GetTitle (){
		return tagTitle.text;
	}

	void Start ()
	{
		// The check box is visible only when selectable is true, but SetSelect still swaps its
		// sprite while it is hidden.
		checkBox.gameObject.SetActive (selectable);
	}

	public void SetSelect (bool select)
	{
		if (select == true) {
			checkBox.sprite = selectedImage;
		} else {
			checkBox.sprite = unselectImage;
		}
		selected = select;
		// The listener is notified on every call, even when select matches the current state, so
		// SetSelect(true) twice reports twice.
		if (tagItemStateChange != null) {
			tagItemStateChange.OnTagItemSelected (index, select);
		}
	}
		
	public bool IsSelected ()
	{
		return selected;	
	}

	public void ToggleSelectState ()
	{
		SetSelect (!selected);
	}

}

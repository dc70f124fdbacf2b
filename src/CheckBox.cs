/*
 * Keeps a checked flag and shows the check or unCheck sprite on an Image to match it.
 */
using UnityEngine;
using UnityEngine.UI;

public class CheckBox : MonoBehaviour
{
	bool isChecked = false;
	public Sprite check;
	public Sprite unCheck;

	public Image button;

	// Use this for initialization
	void Start ()
	{
	}

	// Update is called once per frame
	void Update ()
	{
	}

	public bool ToggleCheck()
	{
		setChecked (!isChecked);
		return isChecked;
	}

	public bool IsChecked()
	{
		return isChecked;
	}

	/// <summary>
	/// Sets the sprite and the flag together, so ToggleCheck returns the new state.
	/// </summary>
	public void setChecked(bool isCheck)
	{
		if (isCheck) {
			button.sprite = check;
		} else {
			button.sprite = unCheck;
		}

		isChecked = isCheck;
	}
}

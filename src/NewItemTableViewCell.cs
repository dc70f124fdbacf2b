/*
 * A table cell for one editable text entry that reports deletion and finished edits to delegates
 * set by its owner. The input field stays disabled behind an activation button: tapping it enables
 * and focuses the field, and finishing the edit reports the text, disables the field and shows the
 * button again.
 */
using UnityEngine.UI;

public class NewItemTableViewCell : Prinovio.TableViewCell
{
	public delegate void OnNewItemTableViewCellDeleteButtonTapped(NewItemTableViewCell cell);
	public delegate void OnNewItemTableViewCellInputFieldFinishEdit(NewItemTableViewCell cell, string text);

    public int row;
    public InputField inputField;
    public Button activateButton;
    public Text inputFieldText;
    public LocalizedText inputFieldPlaceholderLocalizedText;

	public OnNewItemTableViewCellDeleteButtonTapped onDeleteButtonTappedDelegate;
	public OnNewItemTableViewCellInputFieldFinishEdit onInputFieldFinishEditDelegate;

	public void DeleteButtonTapped()
	{
		if (onDeleteButtonTappedDelegate != null)
		{
			onDeleteButtonTappedDelegate(this);
		}
	}

	public void OnInputFieldFinishEdit(string text)
	{
		UnityEngine.Debug.Log ("On input field finish edit: " + inputField.text);
		if (onInputFieldFinishEditDelegate != null)
		{
			// Passes the field's current text, not the text argument.
			onInputFieldFinishEditDelegate(this, inputField.text);
		}
		inputField.enabled = false;
		activateButton.gameObject.SetActive (true);
	}

	public void OnInputFieldActivationButtonTapped()
	{
		inputField.enabled = true;
		activateButton.gameObject.SetActive (false);
		inputField.ActivateInputField ();
	}
}

/*
 * A table cell that hides its input field behind a button. Tapping the button enables and focuses
 * the field. Finishing the edit disables the field, shows the button again and passes the cell to
 * the delegate so the owner can read its text.
 */
using UnityEngine;
using Prinovio;
using UnityEngine.UI;

public class InputFieldCell : TableViewCell
{
    public delegate void OnInputFieldCellInputFieldFinishEdit(InputFieldCell cell);

    public OnInputFieldCellInputFieldFinishEdit onInputFieldFinishEditDelegate;
 	public LocalizedText localizedText;

    public InputField inputField;
    public Button activateButton;

    public int row;

    public void OnInputFieldActivationButtonTapped()
    {
        ActivateInputField();
    }

    public void ActivateInputField()
    {
        // The field is enabled before ActivateInputField, because a disabled InputField does not
        // take focus.
        inputField.enabled = true;
        activateButton.gameObject.SetActive(false);
        inputField.ActivateInputField();
    }

    public void OnInputFieldFinishEdit()
    {
        inputField.enabled = false;
        activateButton.gameObject.SetActive(true);

        if (onInputFieldFinishEditDelegate != null)
        {
            // Passing the cell lets one handler serve every cell and read its text or row.
            onInputFieldFinishEditDelegate(this);
        }
    }

    public void SetPlaceholderText(string text)
    {
    	// The placeholder is written through the Text component on the localizedText object.
    	Text inputText = localizedText.GetComponent<Text>();
 		if (inputText != null) {
 			inputText.text = text;
 		}
    }

    public string GetInputFieldText()
    {
        return inputField.text;
    }

    public void SetInputFieldText(string text)
    {
        inputField.text = text;
    }
}

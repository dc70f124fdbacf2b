/*
 * Shows a one-button popup with localized text when adding a contact succeeds or fails, appending
 * the given error text on failure.
 */
using UnityEngine;

public class MessageHandler : MonoBehaviour
{
	public void OnContactAddSuccess(string param)
	{
		Popup.Alloc().Init(
			LanguageManager.Instance.Get("ContactAdded"),
			LanguageManager.Instance.Get("Ok"),
			null,
			null,
			null,
			true);
	}

	public void OnContactAddFail(string error)
	{
		Popup.Alloc().Init(
			LanguageManager.Instance.Get("AddContactError") + "\n" + error,
			LanguageManager.Instance.Get("Ok"),
			null,
			null,
			null,
			true);
	}
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sits beside a Text and shows the string of its key in the current language. The key is set in
/// the inspector or by SetLocalizedID; LanguageManager calls LocalizeText on every one after a
/// language change.
/// </summary>
public class LocalizedText : MonoBehaviour {

	public string localizedID;

	void Start() {
		LocalizeText();
	}

	public void SetLocalizedID(string key) {
		localizedID = key;
		LocalizeText();
	}

	/// <summary>
	/// Without a key the Text keeps what it shows.
	/// </summary>
	public void LocalizeText() {
		Text text = GetComponent<Text>();
		if (text != null && !string.IsNullOrEmpty(localizedID)) {
			text.text = GetLocalizedString();
		}
	}

	public string GetLocalizedString() {
		return LanguageManager.Instance.Get(localizedID);
	}
}

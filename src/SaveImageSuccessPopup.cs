/*
 * Show builds a popup from the prefab, places it on the named canvas, fills its title and message
 * with the language manager's text for the two keys, and turns each optional button on or off.
 * Button taps and Dismiss only raise the static events, so screens subscribe on the class rather
 * than on a popup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Notice that an image was saved or shared, built from Prefabs/SaveImageSuccessPopup: a title, a
/// message and optional Facebook and gallery buttons. Screens listen through the static events; the
/// popup stays until Dismiss.
/// </summary>
public class SaveImageSuccessPopup : MonoBehaviour {

	/// <summary>
	/// These events are static, so a handler hears taps from every popup, not just the one it was
	/// added for, and stays subscribed until it is removed.
	/// </summary>
	public static event Action OnFacebookButtonTappedEvent;
	public static event Action OnGalleryButtonTappedEvent;
	public static event Action OnDismissEvent;

	public Text titleText;
	public Text messageText;
	public GameObject facebookButton;
	public GameObject galleryButton;

	public static SaveImageSuccessPopup Show(string canvasName, string titleKey, string messageKey, bool showFacebook = false, bool showGallery = false) {
		GameObject popupGO = Instantiate(Resources.Load("Prefabs/SaveImageSuccessPopup")) as GameObject;
		SaveImageSuccessPopup popup = popupGO.GetComponent<SaveImageSuccessPopup>();

		// With no object of that name, the popup keeps no parent and is left where the prefab put
		// it.
		GameObject canvas = GameObject.Find(canvasName);
		if (canvas != null) {
			popupGO.transform.SetParent(canvas.transform);
			RectTransform rectTransform = popupGO.GetComponent<RectTransform>();
			if (rectTransform != null) {
				// SetParent keeps the world transform, so the scale is reset to match the canvas;
				// zero offsets then make the rect fill its anchors.
				rectTransform.localScale = new Vector3(1f, 1f, 1f);
				rectTransform.offsetMin = new Vector2(0f, 0f);
				rectTransform.offsetMax = new Vector2(0f, 0f);
			}
		}

		popup.titleText.text = LanguageManager.Instance.Get(titleKey);
		popup.messageText.text = LanguageManager.Instance.Get(messageKey);
		popup.facebookButton.SetActive(showFacebook);
		popup.galleryButton.SetActive(showGallery);
		return popup;
	}

	public void FacebookButtonTapped() {
		if (OnFacebookButtonTappedEvent != null) {
			OnFacebookButtonTappedEvent();
		}
	}

	public void GalleryButtonTapped() {
		if (OnGalleryButtonTappedEvent != null) {
			OnGalleryButtonTappedEvent();
		}
	}

	public void Dismiss() {
		// Destroy takes effect at the end of the frame, so OnDismissEvent still runs with the
		// popup in place.
		Destroy(gameObject);
		if (OnDismissEvent != null) {
			OnDismissEvent();
		}
	}
}

/*
 * Stops a tap from acting as a button while its parent ScrollRect is still moving. Pointer-down
 * records whether the scroll was moving, and the click then runs one SettingsPanel action chosen
 * by index only if it was not. The flag is reset after every click.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SkipDragHandler : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
	public ScrollRect parentScrollRect;
	private bool canClick = true;
	
	public int index;

	public void OnPointerEnter(PointerEventData eventData) {

	}

	public void OnPointerExit(PointerEventData eventData) {

	}

	public void OnPointerDown(PointerEventData eventData) {
		if (parentScrollRect != null) {
			// A speed above 0.5 units per second counts as scrolling, so the press that stops a
			// fling does not trigger an action.
			if (parentScrollRect.velocity.magnitude > 0.5) {
				canClick = false;
			}
		}
		
	}

	public void OnPointerClick(PointerEventData eventData) {
		if (canClick) {
			Debug.Log("OnPointerClick detected!");
			SettingsPanel settingsPanel = FindObjectOfType<SettingsPanel>();
			if (settingsPanel != null) {
				// Only indexes 2 through 5 map to actions; any other value does nothing.
				if (index == 2) {
					settingsPanel.TermsAndConditionsButtonTapped();
				}
				if (index == 3) {
					settingsPanel.ContactUsButtonTapped();
				}
				if (index == 4) {
					settingsPanel.SavePhotoToGalleryButtonTapped();
				}
				if (index == 5) {
					settingsPanel.SerialButtonTapped();
				}
			}
		}

		// The flag is reset on every click, so only the one click after a moving press is skipped.
		canClick = true;
	}
}

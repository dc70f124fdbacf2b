/*
 * Builds a vertical list of thumbnail elements, one per URL in urlList, marks one as selected, and
 * scrolls the list so the selected item is in view. Setup rebuilds the whole list and must run
 * before any tap, since it creates the array that SelectItem indexes. Taps come back through each
 * element's delegate and are broadcast through the static OnSelectEvent.
 */
using System;
using System.Collections.Generic;
using BestHTTP;
using SimpleJSON;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class VerticalSelector : MonoBehaviour {
	public GameObject verticalLayoutGroupGameObject;
	public GameObject layoutElementPrefab;
	public Sprite[] selectionIndicationSpriteArray;
	public List<string> urlList;

	private int selectedFrameIndex = 0;
	/// <summary>
	/// Filled by Setup in urlList order; an entry is null when the prefab instance has no
	/// SelfieFrameThumbnailLayoutElement.
	/// </summary>
	private SelfieFrameThumbnailLayoutElement[] layoutElementArray;

	// Use this for initialization
	void Start() {
	}

	// Update is called once per frame
	void Update() {
	}

	public void Setup(int initialIndex, AssetBundle bundle = null) {
		if (urlList == null) {
			return;
		} else if (urlList == null || urlList.Count <= 1) {
            verticalLayoutGroupGameObject.transform.parent.gameObject.SetActive(false);
			return;
		} else {
            verticalLayoutGroupGameObject.transform.parent.gameObject.SetActive(true);
        }

		GameObject verticalLayoutGroup = verticalLayoutGroupGameObject;

		int urlCount = urlList.Count;
		selectedFrameIndex = initialIndex;

		foreach (Transform child in verticalLayoutGroup.transform) {
			// Old thumbnails are removed before new ones are added; Unity destroys them at the end
			// of the frame.
			UnityEngine.Object.Destroy(child.gameObject);
		}

		layoutElementArray = new SelfieFrameThumbnailLayoutElement[urlCount];

		for (int i = 0; i < urlCount; i++) {
			GameObject layoutElementPrefabInstance = UnityEngine.Object.Instantiate(layoutElementPrefab);

			layoutElementPrefabInstance.transform.SetParent(verticalLayoutGroup.transform);
			// Scale is reset because SetParent keeps the world transform and can leave an altered
			// local scale.
			layoutElementPrefabInstance.transform.localScale = new Vector3(1f, 1f, 1f);

			SelfieFrameThumbnailLayoutElement element = layoutElementPrefabInstance.GetComponent<SelfieFrameThumbnailLayoutElement>();
			if (element != null) {
				element.onButtonTappedDelegate += this.OnItemTapped;

				// Errors from the bundle or URL setters are swallowed so one bad entry doesn't
				// stop the rest of the list.
				try {
					element.bundle = bundle;
					element.Url = urlList[i];
				} catch (Exception) {
				}

				element.SetSelectionIndicationSprite(selectionIndicationSpriteArray[i == selectedFrameIndex ? 1 : 0]);
				element.Index = i;
			}

			layoutElementArray[i] = element;

			if (i == urlCount - 1 && verticalLayoutGroup.GetComponent<VerticalLayoutGroup>() != null) {
				LayoutElement layoutElement = layoutElementPrefabInstance.GetComponent<LayoutElement>();
				VerticalLayoutGroup layoutGroup = verticalLayoutGroup.GetComponent<VerticalLayoutGroup>();
				// Computed once the last element exists, using its preferred height for every
				// item; padding 10 and 10, height 100, spacing 20 and 5 items give 10 + 500 + 80 +
				// 10 = 600.
				float generatedContentHeight = layoutGroup.padding.top + layoutElement.preferredHeight * urlCount + layoutGroup.spacing * (urlCount - 1) + layoutGroup.padding.bottom;
				Debug.Log("Content height: " + generatedContentHeight);

				RectTransform layoutGroupRectTransform = verticalLayoutGroup.GetComponent<RectTransform>();
				layoutGroupRectTransform.sizeDelta = new Vector2(layoutGroupRectTransform.sizeDelta.x, generatedContentHeight);
				float parentContentHeight = layoutGroupRectTransform.parent.GetComponent<RectTransform>().sizeDelta.y;

				if (generatedContentHeight < parentContentHeight) {
					layoutGroupRectTransform.anchoredPosition = new Vector2(0, 0);
				} else {
					// Selected index 3 with height 100 and spacing 20 gives 300 + 40 = 340; with
					// content 600 and a 400-high parent, 600 - 340 is under 400, so the position
					// is clamped to 600 - 400 = 200.
					float selectedItemY = layoutElement.preferredHeight * selectedFrameIndex + layoutGroup.spacing * Mathf.Max(0, selectedFrameIndex - 1); 
					float clampedScrollPositionY = selectedItemY;
					if (generatedContentHeight - selectedItemY < parentContentHeight) {
						// On last item, clamp the position
						clampedScrollPositionY = generatedContentHeight - parentContentHeight;
					}
					Debug.Log("scroll pos " + clampedScrollPositionY);
					layoutGroupRectTransform.anchoredPosition = new Vector2(0, clampedScrollPositionY);
				}
			}
		}
	}

	public void OnItemTapped(SelfieFrameThumbnailLayoutElement e) {
		if (e != null) {
			SelectItem(e.Index);
		}
	}

	/// <summary>
	/// Moves the selection sprite from the old element to the new one; tapping the already selected
	/// item does nothing and raises no event.
	/// </summary>
	private void SelectItem(int index) {
		if (index == selectedFrameIndex)
			return;

		layoutElementArray[selectedFrameIndex].SetSelectionIndicationSprite(selectionIndicationSpriteArray[0]);
		selectedFrameIndex = index;
		layoutElementArray[index].SetSelectionIndicationSprite(selectionIndicationSpriteArray[1]);
		if (OnSelectEvent != null) {
			OnSelectEvent(selectedFrameIndex);
		}
	}

	public delegate void OnSelect(int index);
	/// <summary>
	/// Static, so subscribers receive selections from every VerticalSelector instance.
	/// </summary>
	public static event OnSelect OnSelectEvent;
}

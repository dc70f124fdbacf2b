/*
 * Fits a view-finder rectangle over this object's image and crops textures to it. SetDefaultBounds
 * sizes the view-finder parent to this object, places the view finder inside it using padding and
 * orientation-dependent offsets, and sets the child ResizePanel minimum sizes. Crop passes both
 * rects to Utilities.CropImage and records that a crop happened, so re-enabling the object resets
 * the bounds.
 */
using UnityEngine;

public class CropControl : MonoBehaviour {
	public GameObject viewFinderParent;
	public GameObject viewFinder;
	public float xPadding = 10f;
	public float yPadding = 10f;
	public float yTopOffset = 120f;
	public float yBottomOffset = 300f;
	public float xLeftOffset = 130f;
	public float xRightOffset = 215f;

	private bool didCrop = false;

	void Start () {
	}

	/// <summary>
	/// The handler stays registered only while the object is enabled; bounds are reset on enable
	/// only after a Crop call.
	/// </summary>
	void OnEnable () {
		DeviceChange.OnResolutionChange += OnResolutionChange;
		if (didCrop) {
			SetDefaultBounds();
		}
	}

	void OnDisable () {
		DeviceChange.OnResolutionChange -= OnResolutionChange;
	}

	/// <summary>
	/// Returns the region of the texture lying under the view finder, as computed by
	/// Utilities.CropImage from the two rects.
	/// </summary>
	public Texture2D Crop(Texture2D theTexture) {
		RectTransform rawImageRectTransform = gameObject.GetComponent<RectTransform>();
		RectTransform viewFinderRectTransform = viewFinder.GetComponent<RectTransform>();
		Texture2D croppedTexture = Utilities.Instance.CropImage(theTexture, rawImageRectTransform, viewFinderRectTransform);

		didCrop = true;

		return croppedTexture;
	}

	public void SetDefaultBounds() {
		RectTransform gameObjectRectTransform = gameObject.GetComponent<RectTransform>();
		RectTransform viewFinderParentRectTransform = viewFinderParent.GetComponent<RectTransform>();
		viewFinderParentRectTransform.sizeDelta = new Vector2(gameObjectRectTransform.rect.width, gameObjectRectTransform.rect.height);

		// VIEW FINDER
		RectTransform viewFinderRectTransform = viewFinder.GetComponent<RectTransform>();
		// With anchor and pivot at the top-left corner, anchoredPosition is the finder's top-left
		// offset, so a negative y moves it down.
		viewFinderRectTransform.anchorMin = new Vector2(0f, 1f);
		viewFinderRectTransform.anchorMax = new Vector2(0f, 1f);
		viewFinderRectTransform.pivot = new Vector2(0f, 1f);

		DeviceOrientation currentOrientation = DeviceChange.Instance.GetCurrentOrientation();
		bool isPortraitOrientation = !(currentOrientation == DeviceOrientation.LandscapeLeft || currentOrientation == DeviceOrientation.LandscapeRight);
		// Any orientation that is not landscape counts as portrait. For a 1080x1920 rect with the
		// default values, the finder sits at (10, -130) with size 1060x1480. For a 1920x1080
		// landscape rect, it sits at (140, -10) with size 1555x1060.
		if (isPortraitOrientation) {
			viewFinderRectTransform.anchoredPosition = new Vector2(xPadding, -(yTopOffset + yPadding));
			viewFinderRectTransform.sizeDelta = new Vector2(gameObjectRectTransform.rect.width - 2f * xPadding, gameObjectRectTransform.rect.height - 2f * yPadding - yTopOffset - yBottomOffset);

		} else {
			viewFinderRectTransform.anchoredPosition = new Vector2(xPadding + xLeftOffset, -yPadding);
			viewFinderRectTransform.sizeDelta = new Vector2(gameObjectRectTransform.rect.width - 2f * xPadding - xLeftOffset - xRightOffset, gameObjectRectTransform.rect.height - 2f * yPadding);
		}


		// VIEW FINDER DOTS
		ResizePanel[] resizePanels = gameObject.GetComponentsInChildren<ResizePanel>();
		if (resizePanels != null) {
			float minLength = Mathf.Min(gameObjectRectTransform.rect.width, gameObjectRectTransform.rect.height);
			float maxLength = Mathf.Max(gameObjectRectTransform.rect.width, gameObjectRectTransform.rect.height);
			foreach (ResizePanel resizePanel in resizePanels) {
				resizePanel.maxSize = Vector2.zero;
				// Each handle's minimum size is a square one third of the shorter side, so 1080
				// gives 360.
				float dimension = minLength / 3f;
				resizePanel.minSize = new Vector2(dimension, dimension);
			}
		}
	}

	void OnResolutionChange(Vector2 resolution) {
		SetDefaultBounds();
	}
}

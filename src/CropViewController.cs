using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class CropViewController : ViewController {
	public delegate void OnTapCrop();

	public RawImage rawImage;
	public GameObject viewFinderParent;
	public GameObject bottomBar;
	public GameObject viewFinder;
	public float padding = 10f;
	public OnTapCrop onTapCrop;

	void Start () {
		RectTransform gameObjectRectTransform = gameObject.GetComponent<RectTransform>();
		RectTransform viewFinderParentRectTransform = viewFinderParent.GetComponent<RectTransform>();
		viewFinderParentRectTransform.sizeDelta = new Vector2(gameObjectRectTransform.rect.width, gameObjectRectTransform.rect.height);

		float bottomBarHeight = bottomBar.GetComponent<RectTransform>().sizeDelta.y;
		RectTransform viewFinderRectTransform = viewFinder.GetComponent<RectTransform>();
		viewFinderRectTransform.sizeDelta = new Vector2(gameObjectRectTransform.rect.width, gameObjectRectTransform.rect.height - bottomBarHeight);

		ResizePanel[] resizePanels = gameObject.GetComponentsInChildren<ResizePanel>();
		if (resizePanels != null) {
			float minLength = Mathf.Min(gameObjectRectTransform.rect.width, gameObjectRectTransform.rect.height);
			float maxLength = Mathf.Max(gameObjectRectTransform.rect.width, gameObjectRectTransform.rect.height);
			foreach (ResizePanel resizePanel in resizePanels) {
				resizePanel.maxSize = new Vector2(minLength, maxLength - bottomBarHeight);
				float dimension = minLength / 3f;
				resizePanel.minSize = new Vector2(dimension, dimension);
			}
		}
	}

	void OnEnable () {
		Screen.orientation = ScreenOrientation.Portrait;
	}

	public override void ViewDidAppear () {
		LogManager.Instance.PageEnter(LogReference.Event.PageCropPhoto);
	}

	public override void ViewDidDisappear () {
		Destroy(rawImage.texture);
		rawImage.texture = null;

		LogManager.Instance.PageExit(LogReference.Event.PageCropPhoto);
	}

	public void CancelButtonTapped() {
		Main main = FindObjectOfType<Main>();
		main.mSearchStatus = Main.SEARCH_STATUS.not_start;

		navigationController.PopGameObject(true);

		LogManager.Instance.ButtonClick(LogReference.Event.ButtonCropPhotoCancel);
	}

	public void CropButtonTapped() {
		if (onTapCrop != null) {
			onTapCrop();
		}

		Texture2D uncroppedTexture = rawImage.texture as Texture2D;
		RectTransform rawImageRectTransform = rawImage.GetComponent<RectTransform>();
		RectTransform viewFinderRectTransform = viewFinder.GetComponent<RectTransform>();
		Texture2D croppedTexture = Utilities.Instance.CropImage(uncroppedTexture, rawImageRectTransform, viewFinderRectTransform);

		ViewController outgoingVC = navigationController.GetPopToViewController(this);
		if (outgoingVC != null && outgoingVC.GetType() == typeof(TabBarViewController)) {
			TabBarViewController tabBarVC = outgoingVC as TabBarViewController;
			tabBarVC.doNotFireCountRequest = true;
		}

		navigationController.PopGameObject(true, delegate {
			Main.Instance.ProcessCapturedImage(croppedTexture);
		});

		LogManager.Instance.ButtonClick(LogReference.Event.ButtonCropPhotoCrop);
	}

	IEnumerator SetUncroppedTextureAfterEndOfFrame(Texture2D texture) {
		yield return null;
		yield return new WaitForEndOfFrame();

		RectTransform rawImageRectTransform = rawImage.GetComponent<RectTransform>();
		RectTransform bottomBarRectTransform = bottomBar.GetComponent<RectTransform>();
		RectTransform gameObjectRectTransform = gameObject.GetComponent<RectTransform>();
		RectTransform viewFinderRectTransform = viewFinder.GetComponent<RectTransform>();
		RectTransform viewFinderParentRectTransform = viewFinderParent.GetComponent<RectTransform>();

		if (rawImageRectTransform != null && bottomBarRectTransform != null) {
			Debug.Log("game object rect transform width: " + gameObjectRectTransform.rect.width + " height: " + gameObjectRectTransform.rect.height);
			Debug.Log("texture width: " + texture.width + " height: " + texture.height);

			while(gameObjectRectTransform.rect.width > gameObjectRectTransform.rect.height) {
				yield return new WaitForSeconds(0.1f);
			}

			float screenRatio = gameObjectRectTransform.rect.width / (gameObjectRectTransform.rect.height - bottomBarRectTransform.rect.height);
			float textureRatio = (float)texture.width / (float)texture.height;
			if (textureRatio >= screenRatio) {
				float height = (float)gameObjectRectTransform.rect.width * texture.height / texture.width;
				float verticalOffset = (gameObjectRectTransform.rect.height - bottomBarRectTransform.rect.height - height) / 2f;
				rawImageRectTransform.offsetMin = new Vector2(0, verticalOffset + bottomBarRectTransform.rect.height);
				rawImageRectTransform.offsetMax = new Vector2(0, -verticalOffset);
				viewFinderParentRectTransform.anchoredPosition = new Vector2(0f, -verticalOffset);
			} else {
				float width = (float)(gameObjectRectTransform.rect.height - bottomBarRectTransform.rect.height) * texture.width / texture.height;
				float horizontalOffset = (gameObjectRectTransform.rect.width - width) / 2f;
				rawImageRectTransform.offsetMin = new Vector2(horizontalOffset, bottomBarRectTransform.rect.height);
				rawImageRectTransform.offsetMax = new Vector2(-horizontalOffset, 0);
				viewFinderParentRectTransform.anchoredPosition = new Vector2(horizontalOffset, 0f);
			}

			viewFinderParentRectTransform.anchoredPosition = new Vector2(0f, 0f);
			viewFinderParentRectTransform.sizeDelta = new Vector2(rawImageRectTransform.rect.size.x, rawImageRectTransform.rect.size.y);
			viewFinderRectTransform.anchoredPosition = new Vector2(padding, -padding);
			viewFinderRectTransform.sizeDelta = new Vector2(rawImageRectTransform.rect.size.x - 2f * padding, rawImageRectTransform.rect.size.y - 2f * padding);
		}
	}

	public void SetUncroppedTexture(Texture2D texture, int imageSource = 0) {
		if (imageSource == 1) {
			StartCoroutine(SetUncroppedTextureAfterEndOfFrame(texture));
		}
		try {
			rawImage.texture = texture;
		} catch (UnityException ex) {
			Debug.Log(ex.Message);
			return;
		}
	}

	void Update() {
		#if UNITY_ANDROID
		if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
			CancelButtonTapped ();
		}
		#endif
	}
}

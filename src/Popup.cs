/*
 * Modal message box loaded from the Prefabs/PopupPanel resource, parented to a named canvas and
 * shown either as centered text alone or as text with one or two buttons. Callers chain Alloc()
 * and then one of the Init overloads. Init stores the callback and button labels, sets the text
 * and calls Show, which picks the layout from whichever labels are present. A tap on a button
 * passes 0 for cancel or 1 for action to the stored delegate and then destroys the popup object.
 */
using UnityEngine;
using UnityEngine.UI;

public class Popup : MonoBehaviour {
	// JSON keys of the gallery's pop actions, as Global names them.
	public const string FIELD_POP_ACTION_ID = Global.POP_ACTION_FIELD_POP_ACTION_ID;
	public const string FIELD_POP_ACTION_FILES = Global.POP_ACTION_FIELD_POP_ACTION_FILES;
	public const string FIELD_FILE = Global.POP_ACTION_FILE_FIELD_FILE;
	public const string FIELD_FILE_URL = Global.FILE_FIELD_FILE_URL;
	public const string FIELD_PREVIEW_IMAGE = Global.FILE_FIELD_PREVIEW_IMAGE;
	public const string FIELD_VIEW_COUNT = Global.POP_ACTION_FIELD_VIEW_COUNT;
	public const string FIELD_LIKE_COUNT = Global.POP_ACTION_FIELD_LIKE_COUNT;
	public const string FIELD_OWNER = Global.POP_ACTION_FIELD_OWNER;
	public const string FIELD_TYPE = Global.USER_FIELD_TYPE;
	public const string FIELD_POP_ID = Global.POP_FIELD_POP_ID;
	public const string FIELD_POP = Global.POP_POP_ACTION_FIELD_POP;
	public const string FIELD_PROFILE_IMAGE = Global.USER_FIELD_PROFILE_IMAGE;
	public const string FIELD_POP_ACTION = Global.POP_POP_ACTION_FIELD_POP_ACTION;
	public const string FIELD_ACCESS_CONTROL_ENTRIES = Global.POP_ACTION_FIELD_ACCESS_CONTROL_ENTRIES;
	public const string FIELD_CREATEDDATE = "createddate";
	public const string NEED_PERMISSION_GALLERY_IMAGE_MESSAGE = "GalleryImageNeedPermissionMessage";

	private Popup.ButtonTappedDelegate _buttonTappedDelegate;

	public GameObject popup;
	public GameObject cancelButton;
	public GameObject actionButton;
	public GameObject text;
	public GameObject verticallyCenteredText;

	public GameObject cancelButtonTextGameObject;
	public GameObject actionButtonTextGameObject;

	private string _cancelButtonText;
	private string _actionButtonText;

	private Text mText;
	private Text mVerticallyCenteredText;


	public delegate void ButtonTappedDelegate(int index);

	/// <summary>
	/// A non-empty message is shown as given; otherwise messageKey is looked up through
	/// LanguageManager, and the button label always comes from buttonKey.
	/// </summary>
	public static void ShowWithOneButton(string message = null, string messageKey = null, string buttonKey = "Close") {
		string messageText = string.Empty;
		if (string.IsNullOrEmpty(message)) {
			messageText = LanguageManager.Instance.Get(messageKey);
		} else {
			messageText = message;
		}
		Popup.Alloc().Init(messageText, LanguageManager.Instance.Get(buttonKey), null, null, null, true);
	}

	/// <summary>
	/// Instantiates a fresh popup from the prefab on each call; it is not shown or parented until
	/// Init runs.
	/// </summary>
	public static Popup Alloc() {
		GameObject popupGO = Instantiate(Resources.Load("Prefabs/PopupPanel")) as GameObject;
		Popup popup = popupGO.GetComponent<Popup>();
		return popup;
	}

	/// <summary>
	/// Comparing this to null uses Unity's overloaded equality, so a destroyed component skips
	/// setup and is returned unchanged. A null cancelButtonText forces the no-button layout
	/// whatever shouldShowDefaultCancelButton says.
	/// </summary>
	public Popup Init(string message, string cancelButtonText, string actionButtonText = null, string canvasName = null, Popup.ButtonTappedDelegate theDelegate = null, bool shouldShowDefaultCancelButton = true) {
		if (this != null) {

			if (canvasName == null) {
				canvasName = "Canvas";
			}
			// If no object has that name, the popup keeps its prefab parent and position.
			GameObject canvas = GameObject.Find(canvasName);

			if (canvas != null) {
				this.gameObject.transform.parent = canvas.transform;

				// 設定位置在螢幕正中央
				RectTransform rectTransform = this.gameObject.GetComponent("RectTransform") as RectTransform;
				rectTransform.localScale = new Vector3(1f, 1f, 1f);
				rectTransform.anchoredPosition = new Vector2(-rectTransform.sizeDelta.x, rectTransform.anchoredPosition.y);
				// Zero offsets make the rect match the area spanned by its anchors inside the
				// canvas.
				rectTransform.offsetMin = new Vector2(0f, 0f);
				rectTransform.offsetMax = new Vector2(0f, 0f);
			}

			_buttonTappedDelegate = theDelegate;
			SetText(message);
			this._cancelButtonText = cancelButtonText;
			this._actionButtonText = actionButtonText;
			Show(true, cancelButtonText == null ? false : shouldShowDefaultCancelButton);
		}
		
		return this;
	}
	
	public Popup Init(string text, bool isShowDismissButton, Popup.ButtonTappedDelegate theDelegate = null) {
		return Init(text, isShowDismissButton, theDelegate, "Canvas");
	}

	/// <summary>
	/// Maps the flag to a localized Close label or to null, so false gives a text-only popup with
	/// no button to tap.
	/// </summary>
	public Popup Init(string text, bool isShowDismissButton, Popup.ButtonTappedDelegate theDelegate, string canvasName) {
		return Init(text, isShowDismissButton ? LanguageManager.Instance.Get("Close") : null, null, canvasName, theDelegate);
	}

	/// <summary>
	/// Looks up and caches the two Text components once; both are needed because Show switches
	/// between them.
	/// </summary>
	private void ReferenceText() {
		if (mText == null) {
			GameObject gameObject = popup.transform.FindChild("Text").gameObject;
			if (gameObject != null) {
				mText = gameObject.GetComponent("Text") as Text;
			}
		}

		if (mVerticallyCenteredText == null) {
			GameObject gameObject = popup.transform.FindChild("Vertically Centered Text").gameObject;
			if (gameObject != null) {
				mVerticallyCenteredText = gameObject.GetComponent("Text") as Text;
			}
		}
	}

	public void SetText(string text) {
		ReferenceText();
		mText.text = text;
		// Both labels get the same text, so either layout shows it.
		mVerticallyCenteredText.text = text;
	}

	public string GetText() {
		ReferenceText();
		return mText.text;
	}

	public void Show(bool isShow) {
		Show(isShow, true);
	}

	/// <summary>
	/// Passing false destroys the popup object instead of hiding it, so the instance cannot be
	/// shown again.
	/// </summary>
	public void Show(bool isShow, bool isShowDismissButton) {
		if (isShow) {
			ReferenceText();

			// When a dismiss button is requested without a label, the literal Close is used rather
			// than a localized string.
			if (isShowDismissButton && _cancelButtonText == null) {
				_cancelButtonText = "Close";
			}
			
			if (_cancelButtonText == null) {
				// 只有文字沒有按鈕
				mText.gameObject.SetActive(false);
				mVerticallyCenteredText.gameObject.SetActive(true);
				cancelButton.SetActive(false);
				actionButton.SetActive(false);
			} else {
				// 有文字有按鈕
				mText.gameObject.SetActive(true);
				mVerticallyCenteredText.gameObject.SetActive(false);
				cancelButton.SetActive(true);

				Text cancelButtonText = cancelButtonTextGameObject.GetComponent("Text") as Text;
				if (cancelButtonText != null) {
					cancelButtonText.text = _cancelButtonText;
				}

				// With only the cancel button, it is moved to x 0 so that it sits centered.
				if (_actionButtonText == null) {
					actionButton.SetActive(false);

					// 把 cancelButton 移置到中間
					RectTransform rectTransform = cancelButton.GetComponent("RectTransform") as RectTransform;
					rectTransform.anchoredPosition = new Vector2(0f, rectTransform.anchoredPosition.y);
				} else {
					actionButton.SetActive(true);

					Text actionButtonText = actionButtonTextGameObject.GetComponent("Text") as Text;
					if (actionButtonText != null) {
						actionButtonText.text = _actionButtonText;
					}
				}
			}
		} else if (popup) {
			Destroy(popup);
		}
	}

	/// <summary>
	/// The delegate runs before the popup object is destroyed.
	/// </summary>
	public void OnCancelButtonTapped() {
		if (_buttonTappedDelegate != null) {
			_buttonTappedDelegate(0);
		}

		Show(false);
	}

	public void OnActionButtonTapped() {
		if (_buttonTappedDelegate != null) {
			_buttonTappedDelegate(1);
		}
		
		Show(false);
	}
	
	/// <summary>
	/// Indexes above 1 are ignored and leave the popup open; 0 and 1 act like the cancel and action
	/// buttons.
	/// </summary>
	public void DismissWithClickedButtonIndex(int index) {
		if (index > 1) {
			return;
		}

		if (_buttonTappedDelegate != null) {
			_buttonTappedDelegate(index);
		}

		Show(false);
	}

	// For ShoppingMallPanel Reaction button
	public void SetCancelButtonImage(Sprite sprite) {
		if (sprite != null) {
			Image image = cancelButton.GetComponent<Image>();
			image.sprite = sprite;
		}
	}
	
	public void SetCancelButtonTextColor(Color color) {
		Text text = cancelButton.GetComponentInChildren<Text>();
		text.color = color;
	}

	// ---------- cny ----------
	public void InitPopCreatedPopup(Popup.ButtonTappedDelegate theDelegate = null) {
		SetCancelButtonImage(Resources.Load<Sprite>("Graphics/cny/@3x/popup-btn1"));
		SetCancelButtonTextColor(new Color(17f / 255, 86f / 255, 209f / 255));

		this.Init(LanguageManager.Instance.Get("PopCreated"), LanguageManager.Instance.Get("Ok"), null, null, theDelegate);
	}
}

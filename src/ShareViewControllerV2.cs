/*
 * Shows a share screen for a selfie: a toolbar built from a prefab at the top, a web view that
 * loads the selfie's instruction URL between the toolbar and the bottom bar, and a Facebook photo
 * share started from the bottom bar's right button. Start builds the toolbar before starting the
 * web-view coroutine, because that coroutine reads the toolbar's RectTransform to size its top
 * inset. The web view is hidden while a popup or report dialog is up and shown again when they
 * close or when the object is re-enabled. Toolbar button events are subscribed in OnEnable and
 * removed in OnDisable.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using Facebook.Unity;

public class ShareViewControllerV2 : ViewController
{

	public GameObject toolBarPrefab;
	public RectTransform bottomBarRectTransform;

	/// <summary>
	/// Invoked only after a share that was neither cancelled nor failed for a missing Facebook app,
	/// and only after the screen has been popped.
	/// </summary>
	public FacebookDelegate<IShareResult> fbShareDelegate;

	private UniWebView webView;

	private RectTransform toolBarRectTransform;

	/// <summary>
	/// The post's data: its "owner" node fills the toolbar's author info, its "pop_id" becomes the
	/// toolbar's reference id, and the whole node is handed to the report dialog.
	/// </summary>
	public JSONNode popNode;
	public RectTransform refRect;

	private SelfieData _selfieData;
	public SelfieData Selfie
	{
		set {
			_selfieData = value;
		}
		get {
			return _selfieData;
		}
	}

	// Use this for initialization
	void Start ()
	{
		CreateToolBar();

		StartCoroutine (CreateWebView());

	}
	
	// Update is called once per frame
	void Update ()
	{
		// In Unity, Escape also receives the Android back key, so pressing back closes this
		// screen.
		if (Input.GetKeyDown (KeyCode.Escape)) {
			PopGameObject();
		}
	}

	void OnEnable ()
	{
		// CreateWebView waits for this portrait switch to take effect before it measures the
		// insets.
		Screen.orientation = ScreenOrientation.Portrait;

		PopInfoBar.OnCrossButtonTappedEvent += PopInfoBar_OnCrossButtonTappedEvent;
		PopInfoBar.OnLikeButtonTappedEvent += PopInfoBar_OnLikeButtonTappedEvent;
		PopInfoBar.OnMoreButtonTappedEvent += PopInfoBar_OnMoreButtonTappedEvent;

		// On first enable the web view does not exist yet; this re-shows it only when the object
		// is enabled again later.
		if (webView != null) {
			webView.Show (false, UniWebViewTransitionEdge.None, 0.4f, null);
		}

	}

	void OnDisable()
	{
		PopInfoBar.OnCrossButtonTappedEvent -= PopInfoBar_OnCrossButtonTappedEvent;
		PopInfoBar.OnLikeButtonTappedEvent -= PopInfoBar_OnLikeButtonTappedEvent;
		PopInfoBar.OnMoreButtonTappedEvent -= PopInfoBar_OnMoreButtonTappedEvent;
	}

	public void BottomBarRightButtonTapped ()
	{
		// The share starts only when a selfie texture exists; otherwise the tap is only logged.
		if (Selfie != null && Selfie.SelfieTexture != null) {

			StartCoroutine(FacebookManager.Instance.SharePhoto(Selfie.SelfieTexture, Selfie.Hashtag, HandleSharePhotoResult));

		}
		else {
			Debug.LogError("BottomBarRightButtonTapped: selfie tex is null");
		}
	}

	public void HandleSharePhotoResult (IShareResult result) {
		// A cancelled share does nothing, so the web view stays visible.
		if (result.Cancelled) {
			
		}
		else if (Utilities.Instance.IsFbAppNotInstalled(result)) {
			// The web view is hidden so the install prompt can be seen, and the popup's close
			// callback shows it again.
			if (webView != null) {
				webView.Hide (false, UniWebViewTransitionEdge.None, 0.4f, null);
			}
			Popup.Alloc().Init(LanguageManager.Instance.Get("InstallFbApp"), LanguageManager.Instance.Get("Close"), null, null, (int idx) => {
				if ( webView != null) {
					webView.Show (false, UniWebViewTransitionEdge.None, 0.4f, null);
				}
				return;
			}, true);
		}
		else {
			// success
			PopGameObject();
			// The screen is popped before the caller's delegate runs.
			if (fbShareDelegate != null) {
				fbShareDelegate(result);
			}
		}
	}

	void GoBack ()
	{
		PopGameObject();
	}

	private void CreateToolBar ()
	{
		GameObject toolBarGO = GameObject.Instantiate(toolBarPrefab) as GameObject;
		if (toolBarGO != null) {
			toolBarGO.transform.SetParent(transform);
			toolBarGO.transform.localScale = Vector3.one;

			RectTransform toolBarRectT = toolBarGO.GetComponent<RectTransform>();
			if (toolBarRectT != null) {
				// making left and right play nice in case the width of canvas is set differently from in inspector
				Vector2 oldOffsetMin = toolBarRectT.offsetMin;
				// Zeroing the x offsets puts the left and right edges on their anchors, whatever
				// width the canvas has.
				oldOffsetMin.x = 0;
				toolBarRectT.offsetMin = oldOffsetMin;
				
				Vector2 oldOffsetMax = toolBarRectT.offsetMax;
				oldOffsetMax.x = 0;
				toolBarRectT.offsetMax = oldOffsetMax;
				
				toolBarRectT.anchoredPosition = Vector2.zero;
				
				toolBarRectTransform = toolBarRectT;

			}
		}

		PopInfoBar popInfo = toolBarGO.GetComponent<PopInfoBar>();
		// Author details need both a PopInfoBar and popNode; the resource name and reference id
		// are still set when "owner" is missing.
		if (popInfo != null && popNode != null) {
			JSONNode authorNode = popNode["owner"];
			if (authorNode != null) {
				popInfo.authorText.text = Utilities.GetDisplayName(authorNode);
				popInfo.SetAuthorImage(Global.GetProfileImageUrlWithUser(authorNode));
				popInfo.SetUserTypeImage(JSONNodeExtensions.GetValueAsInt(authorNode, "type", 0));
				popInfo.UpdateViewLikeText(popNode);
			}

			popInfo.resourceName = "pops";
			popInfo.primaryReferenceId = JSONNodeExtensions.GetValueAsString(popNode, "pop_id", null);

		}
	}

	private IEnumerator CreateWebView ()
	{
		// Polls every 0.1 s until the screen is no longer landscape, so the inset conversion uses
		// portrait heights.
		while (Screen.width > Screen.height) {
			yield return new WaitForSeconds (0.1f);
		}

		// Without an instruction URL no web view is created and webView stays null, which is why
		// every Show and Hide call is null-checked.
		if (Selfie != null && Selfie.ShareInstructionUrl != null) {

			webView = GetComponent<UniWebView>();

			// Load and close handlers are attached only when this code adds the component; an
			// existing UniWebView is used as it is.
			if (webView == null) {
				webView = gameObject.AddComponent<UniWebView>();
				// manage webview events
				webView.OnLoadComplete += OnWebViewLoadComplete;
				webView.OnWebViewShouldClose += OnWebViewShouldClose;
			}

			Rect toolBarRect = toolBarRectTransform.GetComponent<RectTransform>().rect;
			float top = toolBarRect.height;
			
			float bottom = bottomBarRectTransform.GetComponent<RectTransform>().rect.height;
			
			CanvasScaler scaler = FindObjectOfType<CanvasScaler>();
			// convert to actual pixel size for the device because UniWebView uses actual pixel size for setting inset
			top = UniWebViewHelper.screenHeight * (top / scaler.referenceResolution.y);
			bottom = UniWebViewHelper.screenHeight * (bottom / scaler.referenceResolution.y);
			
			// Only the top and bottom are inset, which leaves the web view the full width.
			webView.insets = new UniWebViewEdgeInsets(Mathf.RoundToInt(top), 0, Mathf.RoundToInt(bottom), 0);
			
			webView.url = Selfie.ShareInstructionUrl;
			
			webView.Show (false, UniWebViewTransitionEdge.None, 0.4f, null);
			
			webView.SetShowSpinnerWhenLoading(true);
			webView.SetSpinnerLabelText(LanguageManager.Instance.Get("Loading..."));
			webView.Load();
		}
	}

	private IEnumerator HideWebViewAfterDelay (string errorMessage)
	{
		// Waits one second before showing the error popup and hiding the web view; the popup's
		// close action does not show the web view again.
		yield return new WaitForSeconds (1.0f);

		Popup.Alloc().Init(errorMessage, LanguageManager.Instance.Get("Close"), null, null, (int index) => {
		}, true);

		webView.Hide (false, UniWebViewTransitionEdge.None, 0.4f, null);

	}

	void PopInfoBar_OnCrossButtonTappedEvent ()
	{
		GoBack ();
	}
	
	void PopInfoBar_OnLikeButtonTappedEvent ()
	{
	}
	
	/// <summary>
	/// The web view is hidden so the report dialog can be seen; ReportDialogWillHide decides
	/// whether to show it again.
	/// </summary>
	void PopInfoBar_OnMoreButtonTappedEvent ()
	{

		if (webView != null) {
			webView.Hide (false, UniWebViewTransitionEdge.None, 0.4f, null);
		}

		PushReportDialog ();
	}

	public void OnWebViewLoadComplete(UniWebView webView, bool success, string errorMessage) {
		if (success) {
		} else {
			Debug.Log ("web view load failed: " + errorMessage);
			
			StartCoroutine(HideWebViewAfterDelay(errorMessage));
		}
	}

	/// <summary>
	/// Returning true lets the web view close, and this screen is popped with it.
	/// </summary>
	public bool OnWebViewShouldClose(UniWebView webView) {
		PopGameObject ();

		return true;
	}

	public void PushReportDialog ()
	{
		GameObject reportDialogGO = GameObject.Instantiate(Resources.Load("Prefabs/ReportDialog")) as GameObject;
		// Passing false keeps the prefab's local layout while it is placed as a sibling-level
		// child of this screen's parent.
		reportDialogGO.transform.SetParent(gameObject.transform.parent, false);

		ReportDialog reportDialog = reportDialogGO.GetComponent<ReportDialog>();
		reportDialog.popNode = popNode;
		reportDialog.hasReport = true;
		reportDialog.hasShare = false;
		reportDialog.onReportDialogDismiss += ReportDialogWillHide;

	}

	public void ReportDialogWillHide (ReportDialog.ActionType actionType)
	{
		// After a Report action the web view stays hidden; any other dismissal shows it again.
		if (webView != null && actionType != ReportDialog.ActionType.Report) {
			webView.Show (false, UniWebViewTransitionEdge.None, 0.4f, null);
		}
	}

}

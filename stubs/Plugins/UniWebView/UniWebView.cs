// Stand-in for UniWebView 2: a web view that shows no page. Load() reports in the next frame (success for
// an absolute URL); SimulateNavigation lets a host or test play the page moving on to another URL.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UniWebView : MonoBehaviour
{
	public delegate void LoadCompleteDelegate(UniWebView webView, bool success, string errorMessage);
	public delegate void ReceivedMessageDelegate(UniWebView webView, UniWebViewMessage message);
	public delegate void EvalJavaScriptFinishedDelegate(UniWebView webView, string result);
	public delegate bool WebViewShouldCloseDelegate(UniWebView webView);
	public delegate UniWebViewEdgeInsets InsetsForScreenOrientationDelegate(UniWebView webView, UniWebViewOrientation orientation);

	public event LoadCompleteDelegate OnLoadComplete;
	public event ReceivedMessageDelegate OnReceivedMessage;
	public event EvalJavaScriptFinishedDelegate OnEvalJavaScriptFinished;
	public event WebViewShouldCloseDelegate OnWebViewShouldClose;
	public event InsetsForScreenOrientationDelegate InsetsForScreenOreitation;

	public string url;
	public UniWebViewEdgeInsets insets = new UniWebViewEdgeInsets(0, 0, 0, 0);

	public string currentUrl { get; private set; }
	/// <summary>Whether the view is on screen (between Show and Hide).</summary>
	public bool Visible { get; private set; }

	public void Load()
	{
		SimulateNavigation(url);
	}

	/// <summary>Asks InsetsForScreenOreitation, if set, for the insets of the screen's orientation.</summary>
	public void Show(bool fade = false, UniWebViewTransitionEdge direction = UniWebViewTransitionEdge.None, float duration = 0.4f, Action finishAction = null)
	{
		if (InsetsForScreenOreitation != null)
			insets = InsetsForScreenOreitation(this, Screen.width > Screen.height ? UniWebViewOrientation.LandScape : UniWebViewOrientation.Portrait);
		Visible = true;
		if (finishAction != null)
			finishAction();
	}

	public void Hide(bool fade = false, UniWebViewTransitionEdge direction = UniWebViewTransitionEdge.None, float duration = 0.4f, Action finishAction = null)
	{
		Visible = false;
		if (finishAction != null)
			finishAction();
	}

	public void ShowToolBar(bool animate)
	{
	}

	public void HideToolBar(bool animate)
	{
	}

	public void SetShowSpinnerWhenLoading(bool show)
	{
	}

	public void SetSpinnerLabelText(string text)
	{
	}

	/// <summary>Host/test hook: the page goes to pageUrl (a link, a redirect); OnLoadComplete follows in the
	/// next frame.</summary>
	public void SimulateNavigation(string pageUrl)
	{
		Uri uri;
		bool success = Uri.TryCreate(pageUrl, UriKind.Absolute, out uri);
		Host.Post(() => {
			if (this == null)
				return;
			if (success)
				currentUrl = pageUrl;
			if (OnLoadComplete != null)
				OnLoadComplete(this, success, success ? null : "Cannot load " + pageUrl);
		});
	}
}

/// <summary>A message a page sends by opening a "uniwebview://" URL; the app only logs it.</summary>
public class UniWebViewMessage
{
	public string rawMessage { get; private set; }
}

public class UniWebViewEdgeInsets
{
	public int top, left, bottom, right;

	public UniWebViewEdgeInsets(int aTop, int aLeft, int aBottom, int aRight)
	{
		top = aTop;
		left = aLeft;
		bottom = aBottom;
		right = aRight;
	}
}

public static class UniWebViewHelper
{
	public static int screenHeight
	{
		get { return Screen.height; }
	}
}

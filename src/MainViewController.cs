using UnityEngine;
using Vuforia;

/// <summary>
/// The camera tab ("MainPanel" under the tab bar): the camera mode selector, the badges over the
/// camera (scannable data sets, unread messages), the scan-mode loading indicator, and the crop
/// finder that follows a pair of corner markers while both are tracked.
/// </summary>
public class MainViewController : ViewController
{
	/// <summary>
	/// The numbers are the tab bar's image sources: Scan and Camera take a photo, Gallery picks one.
	/// Auto snap only runs in Camera mode.
	/// </summary>
	public enum CameraMode
	{
		Scan = 0,
		Camera = 1,
		Gallery = 2
	}

	public delegate void OnCameraModeChange(int cameraMode);
	public static event OnCameraModeChange OnCameraModeChangeEvent;

	public CameraMode cameraMode = CameraMode.Camera;

	public Badge dataSetCountBadge;
	public Badge messageCountBadge;
	public GameObject scanModeLoadingIndicator;
	public CropControl cropControl;
	/// <summary>
	/// Controls hidden while both corners are tracked, when the snap and crop happen by themselves.
	/// </summary>
	public GameObject[] controlsHiddenWhileTracking;

	/// <summary>
	/// Cleared by a screen pushed over the camera that needs Vuforia running (the selfie view);
	/// otherwise leaving the camera tab turns Vuforia off. It arms again after each leave.
	/// </summary>
	public bool shouldDisableQCARBehaviourWhenDismiss = true;

	void OnDisable()
	{
		if (shouldDisableQCARBehaviourWhenDismiss)
		{
			Utilities.SetQCARBehaviourEnabled(false);
		}
		shouldDisableQCARBehaviourWhenDismiss = true;
	}

	public void CameraModeButtonTapped(int mode)
	{
		cameraMode = (CameraMode)mode;
		if (OnCameraModeChangeEvent != null)
		{
			OnCameraModeChangeEvent((int)cameraMode);
		}
	}

	public void SetDataSetCount(int count)
	{
		dataSetCountBadge.SetBadgeNumber(count);
	}

	public void SetMessageCount(int count)
	{
		messageCountBadge.SetBadgeNumber(count);
	}

	public void ShowScanModeLoadingIndicator(bool isShow)
	{
		scanModeLoadingIndicator.SetActive(isShow);
	}

	public void ConfigureUiOnTrackingFound()
	{
		foreach (GameObject control in controlsHiddenWhileTracking)
		{
			control.SetActive(false);
		}
	}

	/// <summary>
	/// Shows the controls again and puts the finder back where the user had it by default.
	/// </summary>
	public void ConfigureUiOnTrackingLost()
	{
		foreach (GameObject control in controlsHiddenWhileTracking)
		{
			control.SetActive(true);
		}
		cropControl.SetDefaultBounds();
	}

	/// <summary>
	/// Moves the finder corner that the marker stands for (top-left or bottom-right of the
	/// detection) to where the camera sees the marker, keeping the other corner, and returns the
	/// finder. The finder is anchored and pivoted at its parent's top-left corner
	/// (CropControl.SetDefaultBounds), so y counts downwards as negative.
	/// </summary>
	public RectTransform AdjustCropPosition(TrackableBehaviour behaviour, CornerDetection detection)
	{
		RectTransform finder = cropControl.viewFinder.GetComponent<RectTransform>();
		RectTransform area = finder.parent as RectTransform;

		Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, behaviour.transform.position);
		Vector2 localPoint;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(area, screenPoint, null, out localPoint);
		Vector2 corner = new Vector2(localPoint.x - area.rect.xMin, localPoint.y - area.rect.yMax);

		Vector2 topLeft = finder.anchoredPosition;
		Vector2 bottomRight = topLeft + new Vector2(finder.sizeDelta.x, -finder.sizeDelta.y);
		if (string.Equals(behaviour.TrackableName, detection.topLeftImageMarkerId))
		{
			topLeft = corner;
		}
		else
		{
			bottomRight = corner;
		}

		finder.anchoredPosition = topLeft;
		finder.sizeDelta = new Vector2(bottomRight.x - topLeft.x, topLeft.y - bottomRight.y);
		return finder;
	}
}

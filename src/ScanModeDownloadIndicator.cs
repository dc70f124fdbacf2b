using UnityEngine;

/// <summary>
/// On the selfie camera's spinner (its dismiss button): shows it, with the countdown ring only when
/// the camera dismisses itself after some seconds.
/// </summary>
public class ScanModeDownloadIndicator : MonoBehaviour
{
	public GameObject countdownIndicator;

	public void Show(bool show, bool hasDismissTime)
	{
		gameObject.SetActive(show);
		if (countdownIndicator != null)
		{
			countdownIndicator.SetActive(show && hasDismissTime);
		}
	}
}

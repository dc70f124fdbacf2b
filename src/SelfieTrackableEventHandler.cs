using UnityEngine;
using Vuforia;

/// <summary>
/// Put on each target of a scan-mode data set; tells the selfie marker manager when the target is
/// found (with the data set's name, which names its .json) and lost.
/// </summary>
public class SelfieTrackableEventHandler : MonoBehaviour, ITrackableEventHandler
{
	public delegate void ScanModeTrackingFoundEvent(TrackableBehaviour trackableBehaviour, string dataSetName);
	public delegate void ScanModeTrackingLostEvent(TrackableBehaviour trackableBehaviour);

	public static event ScanModeTrackingFoundEvent OnScanModeTrackingFoundEvent;
	public static event ScanModeTrackingLostEvent OnScanModeTrackingLostEvent;

	public string DataSetName { get; set; }

	private TrackableBehaviour mTrackableBehaviour;

	void Start()
	{
		mTrackableBehaviour = GetComponent<TrackableBehaviour>();
		if (mTrackableBehaviour)
		{
			mTrackableBehaviour.RegisterTrackableEventHandler(this);
		}
	}

	public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
	{
		if (newStatus == TrackableBehaviour.Status.DETECTED ||
			newStatus == TrackableBehaviour.Status.TRACKED ||
			newStatus == TrackableBehaviour.Status.EXTENDED_TRACKED)
		{
			if (OnScanModeTrackingFoundEvent != null)
			{
				OnScanModeTrackingFoundEvent(mTrackableBehaviour, DataSetName);
			}
		}
		else if (OnScanModeTrackingLostEvent != null)
		{
			OnScanModeTrackingLostEvent(mTrackableBehaviour);
		}
	}
}

using UnityEngine;
using Vuforia;

/// <summary>
/// Shows the target's child renderers and colliders while it is tracked and hides them when it is
/// lost, unless the content is meant to stay on screen; every change is also told to the static
/// listeners (the AR pop viewer, the games).
/// </summary>
public class DefaultTrackableEventHandler : MonoBehaviour, ITrackableEventHandler
{
	public delegate void TrackingEvent(TrackableBehaviour trackableBehaviour);

	public static event TrackingEvent onTrackingFoundEvent;
	public static event TrackingEvent onTrackingLostEvent;

	/// <summary>
	/// When set, a lost target leaves its content shown (the viewer moves it to the camera).
	/// </summary>
	public bool ObjectStayOnLostTrack;

	private TrackableBehaviour mTrackableBehaviour;

	void Start()
	{
		mTrackableBehaviour = GetComponent<TrackableBehaviour>();
		if (mTrackableBehaviour)
		{
			mTrackableBehaviour.RegisterTrackableEventHandler(this);
		}
	}

	void OnDestroy()
	{
		if (mTrackableBehaviour)
		{
			mTrackableBehaviour.UnregisterTrackableEventHandler(this);
		}
	}

	public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
	{
		if (newStatus == TrackableBehaviour.Status.DETECTED ||
			newStatus == TrackableBehaviour.Status.TRACKED ||
			newStatus == TrackableBehaviour.Status.EXTENDED_TRACKED)
		{
			OnTrackingFound();
		}
		else
		{
			OnTrackingLost();
		}
	}

	private void OnTrackingFound()
	{
		EnableComponents(true);
		if (onTrackingFoundEvent != null)
		{
			onTrackingFoundEvent(mTrackableBehaviour);
		}
	}

	private void OnTrackingLost()
	{
		if (!ObjectStayOnLostTrack)
		{
			EnableComponents(false);
		}
		if (onTrackingLostEvent != null)
		{
			onTrackingLostEvent(mTrackableBehaviour);
		}
	}

	private void EnableComponents(bool isEnabled)
	{
		foreach (Renderer component in GetComponentsInChildren<Renderer>(true))
		{
			component.enabled = isEnabled;
		}
		foreach (Collider component in GetComponentsInChildren<Collider>(true))
		{
			component.enabled = isEnabled;
		}
	}
}

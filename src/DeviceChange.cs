/*
 * Polls the device orientation and the screen size every CheckDelay seconds and raises static
 * events when either changes, so listeners can subscribe without holding an instance. Start stores
 * the current orientation and launches the coroutine, which stores the resolution before it begins
 * looping. The stored values and the events are static and shared by all instances.
 * ManuallyTriggerCallback sends the last stored values to the current subscribers again.
 */
using System.Collections;
using UnityEngine;

public class DeviceChange : MonoBehaviour {

	public DeviceOrientation testOrientation = DeviceOrientation.Portrait;

	/// <summary>
	/// Static, so destroying any instance stops the polling loop; a later instance sets it again
	/// when it starts.
	/// </summary>
	private static bool isAlive = true;
	private static Vector2 resolution;
	private static DeviceOrientation orientation;

	private static DeviceChange mInstance;
	public static DeviceChange Instance
	{
		get {
			// The instance is looked up lazily and cached, which requires a GameObject named
			// "Device Change" that has this component.
			if (mInstance == null)
			{
				GameObject dc = GameObject.Find ("Device Change");
				mInstance = dc.GetComponent<DeviceChange> ();
			}

			return mInstance;
		}
	}

	public static event System.Action<Vector2> OnResolutionChange;
	public static event System.Action<DeviceOrientation> OnOrientationChange;
	public static float CheckDelay = 0.5f;

	void Start()
	{
		orientation = Input.deviceOrientation;
		isAlive = true;
		StartCoroutine (CheckForChange ());
	}

	private IEnumerator CheckForChange()
	{
		resolution = new Vector2(Screen.width, Screen.height);
		while (isAlive) { 
			if (orientation != Input.deviceOrientation) {
				orientation = Input.deviceOrientation;
				if (OnOrientationChange != null) {
					OnOrientationChange (orientation);
				}
			}
			if (resolution.x != Screen.width || resolution.y != Screen.height) {
				resolution = new Vector2 (Screen.width, Screen.height);
				if (OnResolutionChange != null) {
					OnResolutionChange (resolution);
				}
			}
			// CheckDelay is read on each pass, so a new value takes effect after the current wait.
			yield return new WaitForSeconds (CheckDelay);
		}
	}

	void OnDestroy () 
	{
		isAlive = false;
	}

	public DeviceOrientation GetCurrentOrientation() {
		return DeviceChange.orientation;
	}

	public void ToggleOrientationTest() {
		// Only Portrait switches to LandscapeLeft; any other value switches back to Portrait.
		if (testOrientation == DeviceOrientation.Portrait) {
			testOrientation = DeviceOrientation.LandscapeLeft;
		} else {
			testOrientation = DeviceOrientation.Portrait;
		}
	}

	public void ManuallyTriggerCallback() {
		if (OnOrientationChange!=null) {
			OnOrientationChange (GetCurrentOrientation());
		}
		if (OnResolutionChange != null) {
			OnResolutionChange (DeviceChange.resolution);
		}
	}
}

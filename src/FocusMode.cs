using UnityEngine;

public class FocusMode : MonoBehaviour
{
    bool mVuforiaStarted = false;

	bool didRegister;
    /// <summary>
    /// Registers with the Vuforia controller instance; this needs Vuforia to be present in the
    /// scene.
    /// </summary>
    void Start()
    {
        // Register for Vuforia Callbacks.
        // (Note that the Vuforia Behaviour only exits in the original template scene.
        // Therefore this script will fail when attached to any other GameObject
		Vuforia.VuforiaARController.Instance.RegisterVuforiaStartedCallback(OnQCARStarted);
		Vuforia.VuforiaARController.Instance.RegisterOnPauseCallback(OnQCARPaused);

		didRegister = true;
    }

	/// <summary>
	/// The camera can lose its focus mode while paused, so autofocus is set again on resume.
	/// </summary>
	void OnQCARPaused(bool isPaused) {
		Debug.Log("Vuforia has paused.");
		if (!isPaused) {
			// Continuously autofocus the camera
			EnableAutoFocusMode();
		}
	}

    void OnQCARStarted()
    {
		Debug.Log("Vuforia has started.");
        mVuforiaStarted = true;
        
        // Continuously autofocus the camera
        EnableAutoFocusMode();
    }

    /// <summary>
    /// If continuous autofocus is refused, falls back to triggered autofocus, and that result is
    /// not checked.
    /// </summary>
    public static void EnableAutoFocusMode()
    {
        // Set FocusMode to CONTINUOUSAUTO
        bool result =
            Vuforia.CameraDevice.Instance.SetFocusMode(
                Vuforia.CameraDevice.FocusMode.FOCUS_MODE_CONTINUOUSAUTO);

        if (result)
        {
            Debug.Log("Successfully enabled Continuous Autofocus mode");
        }
        else
        {
            // If continuous autofocus mode fails, put the camera into triggered autofocus mode.
            Vuforia.CameraDevice.Instance.SetFocusMode(Vuforia.CameraDevice.FocusMode.FOCUS_MODE_TRIGGERAUTO);
        }
    }
}

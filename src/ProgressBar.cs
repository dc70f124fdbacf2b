using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sets the Image fill to elapsed over total; calls before Start are ignored.
/// </summary>
public class ProgressBar : MonoBehaviour {

	private Image fillImage;

	// Use this for initialization
	void Start () {
		fillImage = gameObject.GetComponent<Image>();
	}

	void OnEnable() {

	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void SetProgress(float time, float totalTime) {
		if (fillImage != null) {
			// A totalTime of zero yields an infinite or NaN fill amount.
			fillImage.fillAmount = time / totalTime;
		}
	}
}

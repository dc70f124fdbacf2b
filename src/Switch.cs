/*
 * Turns a fast horizontal mouse swipe into an on/off state shown by a slider. A press records
 * position and time. The release sets the slider to 1 or 0 only if the swipe covers more than 10
 * pixels at over 250 pixels per second, points within 30 degrees of right or left, and started
 * inside the scanControl rect.
 */
using UnityEngine;
using UnityEngine.UI;

public class Switch : MonoBehaviour
{
	public GameObject scanControl;
	public Slider slider;

	private const float _minSwipeDistance = 10.0f; 
	private const float _minVelocity      = 250.0f;
	private const float _angleRange       = 30.0f;
	
	private readonly Vector2 _XAxis = new Vector2(1f, 0f);

	private Vector2 _startPosition;
	private Vector3 _startPositionVector3;
	private float _swipeStartTime;

	private bool _didStartSwipe;

	private bool _isOn;


	public bool on { 
		get { return _isOn; }
		set { _isOn = value; }
	}

	void Start () {
		// Only an exact slider value of 1 starts it on.
		on = (slider.value == 1) ? true : false;
	}

	void Update () {
		if (Input.GetMouseButtonDown(0))
		{
			// We are using Input.mousePosition to simulate Touch events, hence we don't need a touch id
			_startPosition = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
			_startPositionVector3 = Input.mousePosition;
		
			_swipeStartTime = Time.time;
			_didStartSwipe = true;
		}


		if (Input.GetMouseButtonUp (0) && _didStartSwipe) {
			_didStartSwipe = false;

			float timeSinceStart = Time.time - _swipeStartTime;

			Vector2 endPosition = new Vector2 (Input.mousePosition.x, Input.mousePosition.y);
			Vector2 swipe = endPosition - _startPosition;

			// Example: 100 pixels in 0.2 seconds gives 500 per second, fast enough.
			float velocity = swipe.magnitude / timeSinceStart;

		
			// If the swipe is too short or too slow, we return
			if (swipe.magnitude <= _minSwipeDistance || velocity <= _minVelocity)
			{
				return;
			}

			swipe.Normalize();

			float angleOfSwipe = Vector2.Dot(swipe, _XAxis);
			// The dot product with the x axis is the cosine of the angle, turned into degrees: 0
			// is straight right and 180 straight left, so a swipe 20 degrees above right counts as
			// right.
			angleOfSwipe = Mathf.Acos(angleOfSwipe) * Mathf.Rad2Deg;

			// Right
			if (angleOfSwipe < _angleRange) {
				// The press position, not the release, decides whether the swipe hit the control.
				if (mousePositionOnSlider(_startPositionVector3)) {
					slider.value = 1f;
					OnSwitchValueChanged(true);
				}
			// Left
			} else if ((180.0f - angleOfSwipe) < _angleRange) {
				if (mousePositionOnSlider(_startPositionVector3)) {
					slider.value = 0f;
					OnSwitchValueChanged(false);
				}
			}
		}
	}

	private void OnSwitchValueChanged(bool isOn) {
		on = isOn;
		Debug.Log ("Switch value changed to " + ((on == false) ? "Off" : "On"));
	}


	private bool mousePositionOnSlider(Vector3 mousePosition) {
		if (scanControl != null) {
			RectTransform scanControlRectTransform = scanControl.GetComponent <RectTransform>();

			Canvas[] canvases = GetComponentsInParent<Canvas>();
			// GetComponentsInParent lists the nearest canvas first, so the last one is the
			// outermost; the camera is looked up on that canvas's own object.
			Canvas canvas = canvases[canvases.Length - 1];

			return Utilities.Instance.RectContainsScreenPoint(mousePosition, canvas, scanControlRectTransform, canvas.GetComponent<Camera>());
		}

		// Default: Not on slider
		return false;
	}
}

/*
 * Each frame, compares the device's reported orientation with the last accepted one and, when it
 * changes to portrait, upside-down or either landscape, sets every listed UI rect's Z rotation to
 * match. Face-up, face-down and unknown readings are ignored, so the previous orientation and
 * rotations stay in place.
 */
using UnityEngine;
using UnityEngine.UI;
using Vuforia;

public class OrientationListener : MonoBehaviour  {

	public RectTransform[] rectTransformsToBeRotated;

	private Quaternion _portraitQuaternion;
	private Quaternion _landscapeLeftQuaternion;
	private Quaternion _landscapeRightQuaternion;
	private Quaternion _upsideDownQuaternion;
	/// <summary>
	/// Starting at Portrait means a device already held upright applies no rotation, leaving rects
	/// at their scene rotation.
	/// </summary>
	private DeviceOrientation _cameraOrientation = DeviceOrientation.Portrait;

	public DeviceOrientation cameraOrientation{get{ return _cameraOrientation; }}

	// Use this for initialization
	void Start () {
		_portraitQuaternion = Quaternion.Euler(new Vector3(0, 0, 0));
		// Left and right landscape turn opposite ways: 270 degrees here, 90 for right.
		_landscapeLeftQuaternion = Quaternion.Euler(new Vector3(0, 0, 270));
		_landscapeRightQuaternion = Quaternion.Euler(new Vector3(0, 0, 90));
		_upsideDownQuaternion = Quaternion.Euler(new Vector3(0, 0, 180));
	}
	
	// Update is called once per frame
	void Update () {
		if (_cameraOrientation != Input.deviceOrientation)
		{
			if (Input.deviceOrientation == DeviceOrientation.Portrait || Input.deviceOrientation == DeviceOrientation.LandscapeLeft || Input.deviceOrientation == DeviceOrientation.LandscapeRight 
				|| Input.deviceOrientation == DeviceOrientation.PortraitUpsideDown)
			{
				// Stored only for accepted values, so lying flat then returning to the same
				// orientation changes nothing.
				_cameraOrientation = Input.deviceOrientation;
				
				if (_cameraOrientation == DeviceOrientation.Portrait)
				{
					foreach (var rt in rectTransformsToBeRotated){
						rt.localRotation = _portraitQuaternion;
					}
				}
				else if (_cameraOrientation == DeviceOrientation.LandscapeLeft)
				{
					foreach (var rt in rectTransformsToBeRotated){
						rt.localRotation = _landscapeLeftQuaternion;
					}
				}
				else if (_cameraOrientation == DeviceOrientation.LandscapeRight)
				{
					foreach (var rt in rectTransformsToBeRotated){
						rt.localRotation = _landscapeRightQuaternion;
					}
				}
				else if (_cameraOrientation == DeviceOrientation.PortraitUpsideDown)
				{
					foreach (var rt in rectTransformsToBeRotated){
						rt.localRotation = _upsideDownQuaternion;
					}
				}
			}
		}
	}
}

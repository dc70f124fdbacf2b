/*
 * Shakes the camera vertically around the position saved in Start, using a coroutine that moves it
 * once per frame.
 */
using UnityEngine;
using System.Collections;

public class CameraController : MonoBehaviour
{
	const float MAGNITUDE = 0.4f;
	Vector3 defaultPos;

	// Use this for initialization
	void Start ()
	{
		defaultPos = transform.position;
	}

	public void Shake()
	{
		StartCoroutine (_Shake ());
	}

	IEnumerator _Shake()
	{
		// Seven steps, 0 to 360 by 60 degrees: one sine cycle, ending at defaultPos.
		for (int i = 0; i <= 360; i += 60)
		{
			transform.position = new Vector3 (
				defaultPos.x, 
				defaultPos.y + MAGNITUDE*Mathf.Sin(i * Mathf.Deg2Rad), 
				defaultPos.z
			);
			yield return null;
		}
	}
}

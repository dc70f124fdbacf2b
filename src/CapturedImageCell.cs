using UnityEngine;

/// <summary>
/// Holds no state or behaviour yet; it serves only as a component marker.
/// </summary>
public class CapturedImageCell : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{

	}

	// Update is called once per frame
	void Update ()
	{

	}
}

using UnityEngine;
using System.Collections;

/// <summary>
/// The wheel of fortune. Spin (the wheel's button) turns the wheel a few rounds onto a random
/// sector, then shows the go button; GetCurrentIndex is the sector it stopped on.
/// </summary>
public class FortuneWheelManager : MonoBehaviour
{
	public Transform wheel;
	public int sectorCount = 8;
	public float spinTime = 3f;
	public GameObject goButton;

	private int currentIndex;
	private bool spinning;

	public void Spin()
	{
		if (!spinning)
		{
			StartCoroutine(SpinCoroutine(Random.Range(0, sectorCount)));
		}
	}

	IEnumerator SpinCoroutine(int index)
	{
		spinning = true;
		float sectorAngle = 360f / sectorCount;
		float angle = 360f * 5 + index * sectorAngle;
		for (float t = 0; t < spinTime; t += Time.deltaTime)
		{
			// Eases out: fast at first, slowing down onto the sector.
			float p = t / spinTime;
			wheel.localEulerAngles = new Vector3(0, 0, -angle * (1 - (1 - p) * (1 - p)));
			yield return null;
		}
		wheel.localEulerAngles = new Vector3(0, 0, -index * sectorAngle);
		currentIndex = index;
		spinning = false;
		goButton.SetActive(true);
	}

	public int GetCurrentIndex()
	{
		return currentIndex;
	}

	public void Reset()
	{
		StopAllCoroutines();
		spinning = false;
		currentIndex = 0;
		wheel.localEulerAngles = Vector3.zero;
		goButton.SetActive(false);
	}
}

/*
 * Drives a text label as a count-up timer shown as "elapsed/limit" plus "s". The limit is the
 * value last given to SetTime, or 30 when none is set. StartTimer zeroes the count and turns on
 * per-frame updates, and StopTimer freezes the display. Reset also clears the limit and shows the
 * localised hold-to-record prompt.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimerLayout : MonoBehaviour {

	private const int defaultTimerFontSize = 96;

	public Text timerText;
	private float timeInSecond;
	private int timerFontSize = defaultTimerFontSize;

	private bool startToCount = false;
	private float baseTime = 0;

	public bool isSecondOnly = false;

	public float AudioClipLength{
		get{
			return timeInSecond;
		}
	}

	void Start () {
		timerText = GetComponent<Text> ();
	}

	void Update(){
		if (startToCount == true) {
			float min = 0;
			float sec = 0;

			if (isSecondOnly == true) {
				timeInSecond += Time.deltaTime;
				sec = Mathf.FloorToInt (timeInSecond);
			} else {
				// In this branch sec is the remainder of the count modulo 60, taken before this
				// frame's time is added. At 75.4 s the display reads 15.
				min = timeInSecond / 60;
				sec = timeInSecond % 60;
				timeInSecond += Time.deltaTime;
				sec = Mathf.FloorToInt (sec);			
			}
			// The shown seconds are capped at the limit. With a limit of 30, 31.2 elapsed seconds
			// displays 30/30s.
			if (sec > GetBaseTime ())
				sec = GetBaseTime ();

			string timerString = sec + "/" + GetBaseTimeString ();
			timerText.text = timerString;
		}
	}

	string GetBaseTimeString()
	{
		return GetBaseTime () + "s";
	}

	float GetBaseTime()
	{
		// Any non-positive baseTime, including the 0 set by Reset, falls back to a 30-second
		// limit.
		if (baseTime > 0) {
			return baseTime;
		}
		return 30;
	}


	public void StartTimer(){
		timerText.gameObject.SetActive (true);

		startToCount = false;

		timeInSecond = 0;
		timerText.text = "0/" + GetBaseTimeString ();
		// Restores the size last passed to SetTime or SetTimerText, since the hold-to-record
		// prompt sets it to 64.
		timerText.fontSize = timerFontSize;
		startToCount = true;

	}

	public void StopTimer(){
		startToCount = false;
	}

	public void ShowHoldToRecordText(){
		timerText.text = LanguageManager.Instance.Get ("HoldToRecord");
		timerText.fontSize = 64;
	}

	public void Reset(){
		startToCount = false;
		timeInSecond = 0;
		ShowHoldToRecordText ();
		baseTime = 0;
	}

	public void SetTime(float second, int fontSize = defaultTimerFontSize, bool includesNumerator = true)
	{
		timerFontSize = fontSize;

		baseTime = second;
		int seconds = Mathf.FloorToInt(second);
		float minutes = seconds / 60;
		float sec = (seconds) % 60;
		timeInSecond  += Time.deltaTime;
		string timerString = null;

		if (includesNumerator == true) {
			// The numerator is the limit itself, so SetTime(15) displays 15/15s.
			timerString = (baseTime) + "/" + GetBaseTimeString ();
		} else {
			timerString = GetBaseTimeString ();
		}
		SetTimerText (timerString, fontSize);
	}

	public void SetTimerText(string text, int fontSize = defaultTimerFontSize){
		timerFontSize = fontSize;	
		if (timerText != null) {
			timerText.gameObject.SetActive (true);
			timerText.text = text;
			timerText.fontSize = fontSize;
		}
	}
}

/*
 * Animates an Image by cycling two corner pin-frame sprites every 0.125 seconds. Play starts the
 * loop only when it is not already playing. Stop only clears isPlay; the running loop sees this on
 * its next check, shows the first frame again and ends.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class CornerAnimatedImage : MonoBehaviour
{
	protected Sprite[] sprites;
	protected bool isPlay = false;

	private Image _image;

	public void Play()
	{
		if (!this.isPlay) 
		{
			this.isPlay = true;
			StartCoroutine (this.PlayAnimation (0.125f));
		}
	}

	public void Stop()
	{
		if (this.isPlay) 
		{
			this.isPlay = false;
		}
	}

	private void Awake()
	{
		LoadSprites ();

		_image = GetComponent<Image> ();
	}

	private void LoadSprites()
	{
		sprites = new Sprite[2];
		// Numbers are zero-padded to two digits: i = 0 loads pin_frame01 and i = 1 loads
		// pin_frame02.
		for (int i = 0; i < 2; i++) {
			string index = (i + 1) + string.Empty;
			if (i < 9) {
				index = "0" + index;
			}
			sprites [i] = Resources.Load<Sprite> ("Graphics/corners/pin_frame" + index);
		}
	}

	protected IEnumerator PlayAnimation(float interval) 
	{
		if (sprites != null) {
			int count = sprites.Length;
			if (_image != null) {
				int i = 0;
				for (;;) {
					if (!this.isPlay) 
					{
						_image.sprite = sprites [0];
						break;
					}

					// The wait comes before each change, so the first switch happens one interval
					// after Play, and a Stop during the wait still lets one more frame be shown.
					yield return new WaitForSeconds (interval);

					_image.sprite = sprites [i];
					// Wraps from the last frame back to 0.
					if (i == count - 1) {
						i = 0;
					} else {
						i++;
					}
				}
			}
		}
	}
}

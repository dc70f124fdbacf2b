/*
 * Frame-by-frame loading spinner that loads 16 sprites from Resources, keeps its Image hidden
 * until Show, and animates through a coroutine. The isPlay flag is the only link between the
 * public calls and the running coroutine. Play and PlayOnce start a coroutine only while it is
 * false, and Stop clears it so the loop shows the first sprite and ends.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class SpinnerBase : MonoBehaviour {

	public delegate void OnFinishPlayDelegate();

	#region valriables
	protected Sprite[] sprites;
	protected Image image;
	protected bool isPlay = false;
	#endregion

	#region monobehaviours
	void Awake () {
		OnAwake ();
	}
	#endregion
	
	#region functions
	protected virtual void OnAwake() {
		LoadSprites ();
		image = this.GetComponent<Image>();
		SetRendererEnabled (false);
	}

	protected virtual void LoadSprites() {
		sprites = new Sprite[16];
		for (int i = 0; i < 16; i++) {
			// Indexes 0 to 8 get a leading zero, so the names run from loader0001 to loader0016.
			string s = (i+1)+"";
			if (i < 9) {
				s = "0" + s;
			}
			sprites[i] = (Sprite)Resources.Load<Sprite>("Graphics/splashScreen/loader/loader00" + s);
		}
	}

	protected virtual void SetRendererEnabled(bool enabled) {
		Image image = this.GetComponent<Image>();
		if(image != null) {
			image.enabled = enabled;
		}
	}

	public void Show() {
		SetRendererEnabled (true);
		Play ();
	}
	
	public void Hide() {
		SetRendererEnabled (false);
		Stop ();
	}

	public void Play() {
		if (!isPlay) {
			isPlay = true;
			// Frames advance every 1/8 second, which is eight per second.
			StartCoroutine (PlayAnimation((float)(1.0f/8.0f), false));
		}
	}

	public void PlayOnce(OnFinishPlayDelegate theDelegate) {
		if (!isPlay) {
			isPlay = true;
			StartCoroutine (PlayAnimation((float)(1.0f/8.0f), true, theDelegate));
		}
	}

	public void Stop() {
		if (isPlay) {
			isPlay = false;
		}
	}

	void OnDisable() {
		Stop ();
		Image loader = image.GetComponent<Image>();
		// Leaves the Image on the first frame, so the next Show starts from it.
		loader.sprite = sprites[0];
	}

	protected IEnumerator PlayAnimation(float interval, bool isOnce = false, OnFinishPlayDelegate theDelegate = null) {
		if (sprites != null) {
			int count = sprites.Length;
			if (image != null) {
				Image loader = image.GetComponent<Image>();
				for (int i = 0; i < count; i++) {
					if (!isPlay) {
						loader.sprite = sprites[0];
						break;
					}
					yield return new WaitForSeconds (interval);
					loader.sprite = sprites[i];

					// After the last frame i is set to 0 and the loop increment makes it 1, so
					// later passes start at the second sprite. In once mode isPlay is cleared
					// after one more wait; the next iteration then shows sprite 0 and breaks, and
					// the delegate runs after a final wait.
					if (i == count - 1) {
						i = 0;
						if (isOnce) {
							yield return new WaitForSeconds (interval);
							isPlay = false;
						}
					}
				}
			}
		}
		yield return new WaitForSeconds (interval);
		OnFinishPlayAnimation (theDelegate);
	}

	protected virtual void OnFinishPlayAnimation(OnFinishPlayDelegate theDelegate) {
		if (theDelegate != null) {
			theDelegate();
		}
	}

	#endregion
	void Start () {
	
	}
	#region update
	void Update () {
	}
	#endregion

	#region public functions
	/// <summary>
	/// Reports the animation flag, not whether the Image is enabled.
	/// </summary>
	public bool IsShowing() {
		return isPlay;
	}
	#endregion
}

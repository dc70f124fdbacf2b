/*
 * A splash animation built on AnimatedImage. On awake it sizes itself from the screen height and
 * centers itself, and it loads 16 numbered sprites from Resources. Start plays them with a 0.125
 * argument. When playback finishes, scene index 1 loads if isLoadNextLevel is set.
 */
using UnityEngine;

public class LandingAnimatedImage : AnimatedImage

{
    public bool isLoadNextLevel = false;

    #region AWAKE

    protected override void OnAwake()
    {
        base.OnAwake();

        if (this.image != null)
        {
            RectTransform rectTransform = GetComponent<RectTransform>();
            // The height is scaled to the 359/675 share of the screen, and the width keeps a
            // 227:359 aspect. For example, a 675-pixel screen gives 227 by 359.
            float inDetailHeight = Screen.height * 359f / 675f;
            rectTransform.sizeDelta = new Vector2( inDetailHeight * 227 / 359, inDetailHeight );

            transform.localPosition = new Vector3(0, 0, 0);
        }
    }

    protected override void LoadSprites()
    {
        this.sprites = new Sprite[16];

        for (int i = 0; i < 16; i++)
        {
			string resultStr = (i+1) + "";

            // Pads to two digits: i = 0 gives "01" and "splash-page0001", and i = 15 gives "16"
            // and "splash-page0016".
            if (i < 9)
            {
				resultStr = "0" + resultStr;
            }

			// A missing sprite leaves a null entry, because Resources.Load returns null.
			sprites[i] = Resources.Load<Sprite>("Graphics/splashScreen/animation/splash-page00" + resultStr);
        }
    }

    #endregion AWAKE

	// Use this for initialization
	void Start () {
        base.StartCoroutine(PlayAnimation(0.125f));
	}

    protected override void OnFinishPlayAnimation()
    {
        if (isLoadNextLevel)
        {
            Application.LoadLevel(1);
        }
    }
}

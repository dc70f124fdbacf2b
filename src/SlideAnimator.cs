/*
 * Slides a downloaded image across the canvas in two legs, then reports that it has finished. A
 * caller first passes the Image to AssignImageAndSetInitialValues, which hides it and parks it
 * left of the canvas. DownloadAndStartAnimation then fetches a sprite, and only a non-null sprite
 * starts the chain StartBikeAnimationFirstPart → OnBikeAnimationFirstPartComplete →
 * StartBikeAnimationSecondPart → OnBikeAnimationSecondPartComplete. Each step is launched by the
 * previous tween's completion callback, and the last step invokes onSlideAnimatorAnimationFinish
 * if it is set.
 */
using BestHTTP;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class SlideAnimator : MonoBehaviour
{
    /// <summary>
    /// Length in seconds of each of the two tweens; with the two 0.5 s waits, a full run takes
    /// about 1.6 s after the sprite arrives.
    /// </summary>
    private const float kDefaultAnimationDuration = 0.3f;

    public SlideAnimator.OnAnimationFinish onSlideAnimatorAnimationFinish = null;
    public bool shouldShowSpinnerWhenDownloadImage = false;

    /// <summary>
    /// Set only by AssignImageAndSetInitialValues; the download and both animation parts read it,
    /// so that call must come first.
    /// </summary>
    private Image _image = null;

    // Use this for initialization
    private void Start()
    {

    }

    // Update is called once per frame
    private void Update()
    {

    }


    /// <summary>
    /// The image needs a CanvasGroup, and the scene needs a GameObject named "Canvas". For a
    /// 1080×1920 canvas sizeDelta, the image becomes 1080×1152 and is placed at (-1080, 960), one
    /// full width to the left.
    /// </summary>
    public void AssignImageAndSetInitialValues(Image theImage)
    {
        if (theImage != null)
        {
            _image = theImage;
            CanvasGroup imageCanvasGroup = _image.GetComponent<CanvasGroup>();
            imageCanvasGroup.alpha = 0.0f;
            RectTransform imageRectTransform = _image.GetComponent<RectTransform>();
            RectTransform canvasRectTransform = GameObject.Find("Canvas").GetComponent<RectTransform>();
            imageRectTransform.sizeDelta = new Vector2(canvasRectTransform.sizeDelta.x, canvasRectTransform.sizeDelta.y * 0.6f);
            imageRectTransform.anchoredPosition = new Vector2(-imageRectTransform.sizeDelta.x, canvasRectTransform.sizeDelta.y / 2);
        }
    }

    public void DownloadAndStartAnimation(string animationUri)
    {
        // A null or empty URI, or no assigned image, does nothing: no spinner and no download.
        if (animationUri != null && !string.Equals(animationUri, string.Empty))
        {
            if (_image != null)
            {
                if (shouldShowSpinnerWhenDownloadImage)
                {
                    Spinner.Instance.Show();
                }
                StartCoroutine(Utilities.FetchNetworkImage(animationUri, (Sprite theSprite) =>
                {
                    if (theSprite != null)
                    {
                        _image.sprite = theSprite;
                        StartCoroutine(StartBikeAnimationFirstPart());
                    }
                    // The spinner is hidden whether or not a sprite arrived; a null sprite just
                    // leaves the image hidden and not moving.
                    if (shouldShowSpinnerWhenDownloadImage)
                    {
                        Spinner.Instance.Hide();
                    }
                }, "/images/gallery_animation_images/", true));
            }
        }
    }

    private IEnumerator StartBikeAnimationFirstPart()
    {
        // Half-second pause before the image is made visible and moved.
        yield return new WaitForSeconds(0.5f);
        CanvasGroup group = _image.GetComponent<CanvasGroup>();
        group.alpha = 1.0f;

        RectTransform transform = _image.GetComponent<RectTransform>();
        RectTransform canvasRectTransform = GameObject.Find("Canvas").GetComponent<RectTransform>();

        // The target is the centre of the canvas rect, e.g. (540, 960) for 1080×1920. A null
        // LTDescr means no completion callback, so the chain stops here and the finish delegate
        // never fires.
        LTDescr handler = LeanTween.move(transform, new Vector2(canvasRectTransform.rect.width / 2, canvasRectTransform.rect.height / 2), SlideAnimator.kDefaultAnimationDuration);
        Action handlerAction = OnBikeAnimationFirstPartComplete;
        if (handler != null)
        {
            handler.setOnComplete(handlerAction);
        }
    }


    private void OnBikeAnimationFirstPartComplete()
    {
        StartCoroutine(StartBikeAnimationSecondPart());
    }


    private IEnumerator StartBikeAnimationSecondPart()
    {
        yield return new WaitForSeconds(0.5f);

        RectTransform transform = _image.GetComponent<RectTransform>();
        RectTransform canvasRectTransform = GameObject.Find("Canvas").GetComponent<RectTransform>();

        // The target x adds half the image width to the canvas width, so the image ends fully past
        // the right edge, e.g. 1080 + 540 = 1620 for a 1080-wide image.
        LTDescr handler = LeanTween.move(transform, new Vector2(canvasRectTransform.rect.width + transform.rect.width / 2, canvasRectTransform.rect.height / 2), SlideAnimator.kDefaultAnimationDuration);
        Action handlerAction = OnBikeAnimationSecondPartComplete;
        if (handler != null)
        {
            handler.setOnComplete(handlerAction);
        }
    }


    private void OnBikeAnimationSecondPartComplete()
    {
        if (onSlideAnimatorAnimationFinish != null)
        {
            onSlideAnimatorAnimationFinish();
        }
    }

    public delegate void OnAnimationFinish();
}

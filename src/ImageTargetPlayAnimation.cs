/*
 * Listens for Vuforia tracking changes and, while the target is tracked or
 * PlayAnimationWhenLostTrack is set, turns touches that hit this target's geometry into an
 * animator trigger. Start registers the component as the trackable's handler, so
 * OnTrackableStateChanged keeps isTracked current. Update checks that flag every frame before
 * raycasting each new touch. PlayAnimation fires "Touch Trigger" on the animators that Refresh
 * collected, so taps do nothing until Refresh has run.
 */
using UnityEngine;
using System.Collections;
using Vuforia;

public class ImageTargetPlayAnimation : MonoBehaviour, ITrackableEventHandler
{
    private const float FADE_LENGTH = 0.5f;

    public bool PlayAnimationWhenLostTrack { get; set; }
    /// <summary>
    /// Written only by OnTrackableStateChanged and read by Update to decide whether touches are
    /// handled.
    /// </summary>
    private bool isTracked = false;
    /// <summary>
    /// Filled by Physics.Raycast in Update and then read for the hit transform's parent name.
    /// </summary>
    private RaycastHit hit;

    public string idleClipName = null;
    public string onClickClipName = null;

    private TrackableBehaviour mTrackableBehaviour;
    private Animation mAnimation;

    private bool _isPlayingClickAnimation;
    private bool _startNextAnimation = true;

    private IEnumerator _onFinishAnimation;

    /// <summary>
    /// Null until Refresh runs, and PlayAnimation returns early while it is null.
    /// </summary>
    private Animator[] animatorArray;


    void Start()
    {
        mTrackableBehaviour = GetComponent<TrackableBehaviour>();
        if (mTrackableBehaviour)
        {
            // Without a TrackableBehaviour on this object, isTracked stays false, and only
            // PlayAnimationWhenLostTrack lets touches through.
            mTrackableBehaviour.RegisterTrackableEventHandler(this);
        }
    }


    /// Refresh current object, append animation if there's none.
    public void Refresh()
    {
        // Takes the first Animation on this object or an active child, and adds one to this object
        // when none exists.
        mAnimation = GetComponentInChildren<Animation>();
        if (mAnimation == null)
        {
            mAnimation = gameObject.AddComponent<Animation>();
        }

        animatorArray = GetComponentsInChildren<Animator>();
    }

    void Update()
    {
        if (isTracked || this.PlayAnimationWhenLostTrack)
        {
            foreach (var touch in Input.touches)
            {
                // Only the first frame of a touch counts, so holding a finger down does not fire
                // the trigger again each frame.
                if (touch.phase == TouchPhase.Began)
                {
                    var ray = Camera.main.ScreenPointToRay(touch.position);
                    Vector2 mousePosition = new Vector2(touch.position.x, Screen.height - touch.position.y);

                    if (Physics.Raycast(ray, out hit, Mathf.Infinity))
                    {
                        // The collider's parent must share this object's name, so child models of
                        // the target react. With PlayAnimationWhenLostTrack set, any hit counts.
                        if (hit.transform.parent.name.Equals(transform.name) || this.PlayAnimationWhenLostTrack)
                        {
                            // A null or empty onClickClipName turns off tap handling for this
                            // target.
                            if (onClickClipName != null && !string.Equals(onClickClipName, string.Empty))
                            {
                                PlayAnimation(onClickClipName);
                            }
                        }
                    }
                }
            }
        }
    }

    ///
    /// Implementation of the ITrackableEventHandler function called when the
    /// tracking state changes.
    /// 
    public void OnTrackableStateChanged(
                                    TrackableBehaviour.Status previousStatus,
                                    TrackableBehaviour.Status newStatus)
    {
        // DETECTED, TRACKED and EXTENDED_TRACKED count as tracked. Every other status clears the
        // flag.
        if (newStatus == TrackableBehaviour.Status.DETECTED ||
            newStatus == TrackableBehaviour.Status.TRACKED ||
            newStatus == TrackableBehaviour.Status.EXTENDED_TRACKED)
        {
            isTracked = true;
        }
        else
        {
            isTracked = false;
        }
    }


    void PlayAnimation(string clipName)
    {
        if (animatorArray == null)
        {
            return;
        }

        foreach (var animator in animatorArray)
        {
            if (animator != null)
            {
                // Each surviving animator gets the same trigger. Destroyed animators compare equal
                // to null in Unity and are skipped.
                animator.SetTrigger("Touch Trigger");
            }
        }
    }

    /// <summary>
    /// After length seconds, clears the click-playing state and allows the next animation.
    /// </summary>
    IEnumerator OnFinishAnimation(float length)
    {
        yield return new WaitForSeconds(length);

        _startNextAnimation = true;
        _isPlayingClickAnimation = false;
    }
}

/*
 * A pop-up media menu that slides open on start, reports the chosen option index (0 image, 1
 * video, 2 link) to an optional delegate, then removes itself. The image and video options also
 * open the Android picker. Removal deactivates this object and destroys every sibling with the
 * same name, this one included.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class MediaDialog : MonoBehaviour {
    private const string kOpenStateName = "Open";
    private const string kClosedStateName = "Closed";
    private const float kDefaultAnimationDuration = 0.3f;

    public delegate void OnOptionSelected(MediaDialog dialog, int index);

    public OnOptionSelected onOptionSelectedDelegate;

    public Animator animator;

    /// <summary>
    /// Hashed once here so later SetBool calls skip hashing the parameter name.
    /// </summary>
    private int mOpenParameterId = Animator.StringToHash(kOpenStateName);

    void Start ()
    {
        // The last sibling draws above other UI under the same parent.
        animator.transform.SetAsLastSibling();
        animator.SetBool(mOpenParameterId, true);
    }

    public void EnterYoutubeLink()
    {
        if (this.onOptionSelectedDelegate != null)
        {
            this.onOptionSelectedDelegate(this, 2);
        }
        CancelButtonClick();
    }

    public void PickImage()
    {
        if (this.onOptionSelectedDelegate != null)
        {
            this.onOptionSelectedDelegate(this, 0);
        }
        CancelButtonClick();
        // Still runs, because Unity's Destroy takes effect at the end of the frame.
        ImageVideoContactPicker.AndroidPicker.BrowseImage();
    }

    public void PickVideo()
    {
        if (this.onOptionSelectedDelegate != null)
        {
            this.onOptionSelectedDelegate(this, 1);
        }
        CancelButtonClick();
        ImageVideoContactPicker.AndroidPicker.BrowseVideo();
    }

    public void CancelButtonClick()
    {
        animator.transform.SetAsLastSibling();
        animator.SetBool(mOpenParameterId, true);
        gameObject.SetActive(false);

        // Matches by name, so duplicate dialogs opened under the same parent are removed too.
        foreach (Transform child in gameObject.transform.parent)
        {
            if (child.name.Equals(gameObject.name))
            {
                Destroy(child.gameObject);
            }
        }
    }

    void DismissDialog()
    {
        animator.transform.SetAsLastSibling();
        animator.SetBool(mOpenParameterId, false);
    }
}

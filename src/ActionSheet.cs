/*
 * Action sheet whose open state is driven by the Animator bool "Open". OnEnable hashes the name
 * before Start sets it true and moves the sheet to the front. Tapping an action reports its index
 * to the delegate and then cancels. Cancelling hides the sheet and destroys every sibling with the
 * same name.
 */
using UnityEngine;


public class ActionSheet : ViewController
{
    public delegate void OnActionSheetActionButtonTapped(int index);
    public OnActionSheetActionButtonTapped onActionButtonTappedDelegate;    

    public Animator animator;
    private const string kOpenStateName = "Open";
    private const string kClosedStateName = "Closed";
    private int mOpenParameterId;
    private const float kDefaultAnimationDuration = 0.3f;

    void Start ()
    {
        animator.transform.SetAsLastSibling();
        animator.SetBool(mOpenParameterId, true);
    }

    public void OnEnable ()
    {
        // OnEnable runs before Start, so the hash is ready when Start sets the parameter.
        mOpenParameterId = Animator.StringToHash(kOpenStateName);
    }

    public void ActionButtonTapped(int index)
    {
        if (onActionButtonTappedDelegate != null)
        {
            onActionButtonTappedDelegate(index);
        }

        // Also cancel this action sheet
        CancelButtonTapped();
    }

    public void CancelButtonTapped()
    {
        animator.transform.SetAsLastSibling();
        animator.SetBool(mOpenParameterId, true);
        gameObject.SetActive(false);

        foreach (Transform child in gameObject.transform.parent) {
            if (child.name.Equals(gameObject.name)) {
                Destroy(child.gameObject);
            }
        }
    }

    private void DismissDialog()
    {
        animator.transform.SetAsLastSibling();
        animator.SetBool(mOpenParameterId, false);
    }
}

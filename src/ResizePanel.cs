/*
 * Lets a user resize a UI panel by dragging handles on its corners and edges; each handle carries
 * this component and is recognized by its GameObject name. On pointer down, the anchors and pivot
 * of the panel and of its container move to the side opposite the grabbed handle. The panel is
 * then re-placed so it does not shift on screen, and the starting size and pointer position are
 * saved. Each drag derives a new size from the pointer's offset since the press, clamps it, and
 * undoes any axis that would push the panel outside its container.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ResizePanel : MonoBehaviour, IPointerDownHandler, IDragHandler {

    private const string UL_GO = "UL Panel";
    private const string UR_GO = "UR Panel";
    private const string LL_GO = "LL Panel";
    private const string LR_GO = "LR Panel";
    private const string BOTTOM_GO = "Bottom";
    private const string TOP_GO = "Top";
    private const string LEFT_GO = "Left";
    private const string RIGHT_GO = "Right";
    /// <summary>
    /// The panel being resized is the handle's direct parent, so handles must sit one level below
    /// it.
    /// </summary>
    private RectTransform panelRectTransform;

    /// <summary>
    /// Pointer position at press, in the panel's own local space; OnDrag measures its offsets from
    /// this point.
    /// </summary>
    private Vector2 originalLocalPointerPosition;
    private Vector2 originalSizeDelta;

    /// <summary>
    /// Size limits for sizeDelta; when maxSize is (0,0), the container's sizeDelta is used as the
    /// upper bound instead.
    /// </summary>
    public Vector2 minSize = new Vector2(100, 100);
    public Vector2 maxSize = new Vector2(400, 400);

    void Awake()
    {

        panelRectTransform = transform.parent.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Puts anchorMin, anchorMax and pivot of both the panel and its container on the same
    /// normalized point. With the anchors together, sizeDelta is the panel's real width and height.
    /// Because the container's pivot then coincides with the panel's anchor point, a point local to
    /// the container can be used directly as anchoredPosition.
    /// </summary>
    void SetVector(Vector2 vector)
    {
        panelRectTransform.anchorMax = vector;
        panelRectTransform.anchorMin = vector;
        panelRectTransform.pivot = vector;
        RectTransform rt = transform.parent.parent.GetComponent<RectTransform>();
        rt.anchorMax = vector;
        rt.anchorMin = vector;
        rt.pivot = vector;

    }

    public void OnPointerDown(PointerEventData data)
    {
        Vector3[] corners = new Vector3[4];
        panelRectTransform.GetWorldCorners(corners);
        //  Corners are returned in the order: bottom left, top left, top right, bottom right.
        Vector3 newTransformPoint = Vector3.zero;
        // Each handle pins the opposite corner or edge midpoint. For the lower-right handle the
        // fixed point is the top-left corner (corners[1]), and anchors and pivot go to (0,1), so
        // the panel grows right and down from there. A name that matches no handle leaves the
        // point at zero and the anchors unchanged.
        if (gameObject.name == LR_GO)
        {
            newTransformPoint = corners[1];
            SetVector(new Vector2(0, 1));
        }
        if (gameObject.name == LL_GO)
        {
            newTransformPoint = corners[2];
            SetVector(new Vector2(1, 1));
        }
        if (gameObject.name == UL_GO)
        {
            newTransformPoint = corners[3];
            SetVector(new Vector2(1, 0));
        }
        if (gameObject.name == UR_GO)
        {
            newTransformPoint = corners[0];
            SetVector(new Vector2(0, 0));
        }
        if (gameObject.name == TOP_GO)
        {
            // Edge handles use the midpoint of the opposite edge; for the top handle that is
            // halfway between bottom-right and bottom-left, with pivot (0.5, 0).
            newTransformPoint = Vector3.Lerp(corners[3], corners[0], 0.5f);
            SetVector(new Vector2(0.5f, 0));
        }
        if (gameObject.name == LEFT_GO)
        {
            newTransformPoint = Vector3.Lerp(corners[2], corners[3], 0.5f);
            SetVector(new Vector2(1, 0.5f));
        }
        if (gameObject.name == BOTTOM_GO)
        {
            newTransformPoint = Vector3.Lerp(corners[1], corners[2], 0.5f);
            SetVector(new Vector2(0.5f, 1));
        }
        if (gameObject.name == RIGHT_GO)
        {
            newTransformPoint = Vector3.Lerp(corners[0], corners[1], 0.5f);
            SetVector(new Vector2(0, 0.5f));
        }

        RectTransform parentPanel = transform.parent.parent.GetComponent<RectTransform>();
        Vector2 newLocalTransformPos = Vector2.zero;
        // Converts the fixed point from world space to screen space, then into the container's
        // local space, relative to the pivot SetVector just moved.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parentPanel, RectTransformUtility.WorldToScreenPoint(data.pressEventCamera, newTransformPoint), data.pressEventCamera, out newLocalTransformPos);

        // Position before re-placing, used below to undo the move on any axis that would leave the
        // container.
        Vector2 anchoredPosBegin = panelRectTransform.anchoredPosition;
        var anchoredUnchangedPos = new Vector2(anchoredPosBegin.x, panelRectTransform.anchoredPosition.y);

        // Moving the panel onto the fixed point after its pivot changed keeps it in the same place
        // on screen.
        panelRectTransform.anchoredPosition = new Vector2(newLocalTransformPos.x,newLocalTransformPos.y);

        // Captured after re-placing and before any drag, so every OnDrag works from the size at
        // press rather than accumulating changes.
        originalSizeDelta = panelRectTransform.sizeDelta;

        // Measured after the pivot change, so it is relative to the new pivot, which stays still
        // during the drag.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(panelRectTransform, data.position, data.pressEventCamera, out originalLocalPointerPosition);


        Vector3[] panelCorners = new Vector3[4];
        panelRectTransform.GetWorldCorners(panelCorners);

        RectTransform parent = panelRectTransform.parent as RectTransform;

        Vector3[] cornersParent = new Vector3[4];
        parent.GetWorldCorners(cornersParent);

        // World corners 0 and 2 are bottom-left and top-right; if either passes the container's
        // matching corner on X, only the X position is restored.
        if (panelCorners[0].x < cornersParent[0].x || panelCorners[2].x > cornersParent[2].x)
        {
            panelRectTransform.anchoredPosition = new Vector2(anchoredUnchangedPos.x, panelRectTransform.anchoredPosition.y);
        }

        if (panelCorners[0].y < cornersParent[0].y || panelCorners[2].y > cornersParent[2].y)
        {
            panelRectTransform.anchoredPosition = new Vector2(panelRectTransform.anchoredPosition.x, anchoredUnchangedPos.y);
        }
    }

    public void OnDrag(PointerEventData data)
    {
        if (panelRectTransform == null)
            return;

        Vector2 localPointerPosition;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(panelRectTransform, data.position, data.pressEventCamera, out localPointerPosition);
        // The offset is in panel-local units; dragging the lower-right handle 30 right and 20 down
        // gives (30, -20).
        Vector3 offsetToOriginal = (Vector3)localPointerPosition - (Vector3)originalLocalPointerPosition;

        Vector2 sizeDelta = Vector2.zero;
        if (gameObject.name == LR_GO)
        {
            // For lower-right, width grows with +X and height with -Y, so an original size of
            // (200,150) plus (30, 20) becomes (230,170). The signs flip per handle so that
            // dragging away from the pinned side always enlarges the panel. If no name matches,
            // sizeDelta stays zero and the clamp below raises it to minSize.
            sizeDelta = originalSizeDelta + new Vector2(offsetToOriginal.x, -offsetToOriginal.y);
        }
        if (gameObject.name == LL_GO)
        {
            sizeDelta = originalSizeDelta + new Vector2(-offsetToOriginal.x, -offsetToOriginal.y);
        }
        if (gameObject.name == UL_GO)
        {
            sizeDelta = originalSizeDelta + new Vector2(-offsetToOriginal.x, offsetToOriginal.y);
        }
        if (gameObject.name == UR_GO)
        {
            sizeDelta = originalSizeDelta + new Vector2(offsetToOriginal.x, offsetToOriginal.y);
        }
        if (gameObject.name == TOP_GO)
        {
            sizeDelta = originalSizeDelta + new Vector2(0, offsetToOriginal.y);
        }
        if (gameObject.name == LEFT_GO)
        {
            sizeDelta = originalSizeDelta + new Vector2(-offsetToOriginal.x, 0);
        }
        if (gameObject.name == BOTTOM_GO)
        {
            sizeDelta = originalSizeDelta + new Vector2(0, -offsetToOriginal.y);
        }
        if (gameObject.name == RIGHT_GO)
        {
            sizeDelta = originalSizeDelta + new Vector2(offsetToOriginal.x, 0);
        }
        // With the default limits, a computed width of 450 clamps to 400 and a height of 80 clamps
        // to 100.
        if (maxSize == Vector2.zero)
        {
            Vector2 maxPanelSize = panelRectTransform.parent.GetComponent<RectTransform>().sizeDelta;

            sizeDelta = new Vector2(Mathf.Clamp(sizeDelta.x, minSize.x, maxPanelSize.x), Mathf.Clamp(sizeDelta.y, minSize.y, maxPanelSize.y));
        }
        else
        {
            sizeDelta = new Vector2(Mathf.Clamp(sizeDelta.x, minSize.x, maxSize.x), Mathf.Clamp(sizeDelta.y, minSize.y, maxSize.y));
        }

        // Size before this drag step, not at press, so an axis that overflows falls back to the
        // last size that fit.
        Vector2 sizeDeltaBegin = panelRectTransform.sizeDelta;
        var sizeDeltaUnchangedBegin = new Vector2(sizeDeltaBegin.x, panelRectTransform.sizeDelta.y);
        panelRectTransform.sizeDelta = sizeDelta;



        Vector3[] panelCorners = new Vector3[4];
        panelRectTransform.GetWorldCorners(panelCorners);

        RectTransform parent = panelRectTransform.parent as RectTransform;

        Vector3[] cornersParent = new Vector3[4];
        parent.GetWorldCorners(cornersParent);

        // Rechecks bounds after resizing; each overflowing axis is restored on its own, so the
        // other axis can still change.
        if (panelCorners[0].x < cornersParent[0].x || panelCorners[2].x > cornersParent[2].x)
        {
            panelRectTransform.sizeDelta = new Vector2(sizeDeltaUnchangedBegin.x, panelRectTransform.sizeDelta.y);
        }

        if (panelCorners[0].y < cornersParent[0].y || panelCorners[2].y > cornersParent[2].y)
        {
            panelRectTransform.sizeDelta = new Vector2(panelRectTransform.sizeDelta.x, sizeDeltaUnchangedBegin.y);
        }


    }


}

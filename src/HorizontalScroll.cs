/*
 * Drives a paged horizontal scroller. While the user drags, it finds the page button nearest a
 * reference marker and reports page changes to a PageControl2 and to onChangePage. When dragging
 * stops, it eases the layout group to that page's snap position. Setup must run first, since it
 * allocates the distance buffer and measures page spacing. StartDrag and EndDrag switch between
 * tracking and snapping.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class HorizontalScroll : MonoBehaviour
{
    public delegate void OnChangePage(int index);

    public HorizontalScroll.OnChangePage onChangePage;
    public RectTransform scrollPanel;
    public RectTransform layoutGroup;
    public RectTransform[] bttn;
    public RectTransform center;
    public RectTransform left;
    public RectTransform right;
    /// <summary>
    /// Layout x from the previous tracked frame, compared each frame to tell the drag direction.
    /// </summary>
    public float panelLastPosX;

    private float[] distance;
    private bool dragging;
    /// <summary>
    /// Pixel gap between neighbouring buttons, taken from the first two; it stays zero with fewer
    /// than two buttons, which makes every snap target 0.
    /// </summary>
    private int bttnDistance;
    private int minButtonNum;
    private PageControl2 pageControl;
    private Canvas canvas;

    public void Setup()
	{
        if (canvas == null)
            canvas = FindObjectOfType<Canvas>();

        // The layout is hidden until SetUp resizes it at the end of the frame.
        CanvasGroup canvasGroup = layoutGroup.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0.0f;           
        }
            
        int length = bttn.Length;
        distance = new float[length];
        if (bttn.Length > 1)
        {
            bttnDistance = (int)Mathf.Abs(bttn[1].anchoredPosition.x - bttn[0].anchoredPosition.x);
        }
        pageControl = GetComponentInChildren<PageControl2>();
        if (pageControl == null)
            pageControl = FindObjectOfType<PageControl2>();
        if (pageControl != null)
        {
            pageControl.SetNumberOfPages(length);
        }

        panelLastPosX = layoutGroup.transform.localPosition.x;
        StartCoroutine(SetUp());
    }

    private IEnumerator SetUp()
    {
        yield return new WaitForEndOfFrame();
        var canvasWidth = canvas.GetComponent<RectTransform>().sizeDelta.x;
        float width = canvasWidth;
        float space = 0;
        float padding = 0;
        // space and padding are zero, so this evaluates to width * count - 1; a 1080-wide canvas
        // with 3 buttons gives 3239.
        layoutGroup.sizeDelta = new Vector2(width * bttn.Length + space * bttn.Length - 1 + padding, layoutGroup.sizeDelta.y);
        var group = layoutGroup.GetComponent<CanvasGroup>();
        if (group != null)
            group.alpha = 1.0f;
    }

    private void LerpToButton(int position)
    {
        // Each frame closes deltaTime*20 of the remaining gap, about a third at 60 fps, so the
        // panel eases in rather than jumping.
        float newX = Mathf.Lerp(layoutGroup.anchoredPosition.x, (float)position, Time.deltaTime * 20f);
        Vector2 newPosition = new Vector2(newX, layoutGroup.anchoredPosition.y);

        layoutGroup.anchoredPosition = newPosition;
    }

    public void Update()
    {
        if (bttnDistance == 0 && bttn.Length > 1)
        {
            bttnDistance = (int)Mathf.Abs(bttn[1].anchoredPosition.x - bttn[0].anchoredPosition.x);
        }
        float posX = layoutGroup.transform.localPosition.x;
        // When x increases, buttons are measured against the left marker, and when it decreases,
        // against the right one; a still or released panel skips the scan entirely.
        if(posX > panelLastPosX && dragging)
        {
            Debug.Log("going left");
            center = left;
        }
        else if(posX < panelLastPosX && dragging)
        {
            Debug.Log("going right");
            center = right;
        }
        else
        {
            if (!dragging)
                LerpToButton(minButtonNum * -bttnDistance);
            return;
        }
        panelLastPosX = posX;
        int num;
        for (num = 0; num < bttn.Length; num++)
            distance[num] = Mathf.Abs(center.transform.position.x - bttn[num].transform.position.x);

        // On ties every matching index is handled in order, so the last one becomes minButtonNum.
        float minPos = Mathf.Min(distance);
        for (int i = 0; i < bttn.Length; i++)
        {
            if (minPos == distance[i])
            {
                if (i != minButtonNum)
                {
                    // pageControl is null when Setup found no PageControl2, so it is only
                    // updated when present.
                    if (pageControl != null)
                        pageControl.SetPage(i);
                    if (onChangePage != null)
                        onChangePage(i);
                }
                minButtonNum = i;
                // Called on every scanned frame, not only when the page changes.
                HandleOnChangeCenter();
            }
        }
        if (!dragging)
            LerpToButton(minButtonNum * -bttnDistance);
    }

	#region Hot swap arws
	protected virtual void HandleOnChangeCenter()
	{
		return;
	}
	#endregion

    public void StartDrag()
    {
        dragging = true;
    }

    public void EndDrag()
    {
        dragging = false;
    }

    public bool IsCenterPanel(string panelName)
    {
        // Panels are matched by the name TablePanel followed by their page index.
        if (panelName == "TablePanel" + minButtonNum)
            return true;

        return false;
    }
}

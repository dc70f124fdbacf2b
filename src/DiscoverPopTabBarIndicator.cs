/*
 * Matches this indicator's width to its parent's when it starts, keeping its own height.
 */
using UnityEngine;
 
public class DiscoverPopTabBarIndicator : MonoBehaviour {
 
    void Start () {
        RectTransform parent = transform.parent != null ? transform.parent.GetComponentInParent<RectTransform>() : null;
        RectTransform rect = gameObject.GetComponent<RectTransform>();
        // With no parent it uses its own rect, leaving the width unchanged.
        if (parent == null) parent = rect;
        rect.sizeDelta = new Vector2(parent.sizeDelta.x, rect.sizeDelta.y);
    }
 
    void Update () {
    }
}

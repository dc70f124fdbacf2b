/*
 * Splits this bar's width evenly among its buttons by sizing the grid cells once at start.
 */
using UnityEngine;
using UnityEngine.UI;
 
public class DiscoverPopsTabBarController : MonoBehaviour {
 
    void Start () {
        RectTransform rect = gameObject.GetComponent<RectTransform>();
        GridLayoutGroup grid = gameObject.GetComponent<GridLayoutGroup>();
        Button[] buttons = gameObject.GetComponentsInChildren<Button>();
        // For example, a bar 400 wide with 4 buttons gets cells 100 wide.
        grid.cellSize = new Vector2(rect.rect.width / buttons.Length, rect.rect.height);
    }
 
    void Update () {
    }
}

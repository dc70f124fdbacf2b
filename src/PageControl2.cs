using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Page dots: the children of this object, one per page, copied from the first. The current
/// page's dot is on (a Toggle) or in currentPageColor (an Image); the others are off or in
/// otherPageColor.
/// </summary>
public class PageControl2 : MonoBehaviour {

	public Color currentPageColor = Color.white;
	public Color otherPageColor = new Color(1f, 1f, 1f, 0.4f);

	private int _currentPage;

	/// <summary>
	/// Dots past the count are hidden, not destroyed.
	/// </summary>
	public void SetNumberOfPages(int numberOfPages) {
		if (transform.childCount == 0) {
			return;
		}
		GameObject firstDot = transform.GetChild(0).gameObject;
		while (transform.childCount < numberOfPages) {
			GameObject dot = (GameObject)Instantiate(firstDot);
			dot.transform.SetParent(transform, false);
		}
		for (int i = 0; i < transform.childCount; i++) {
			transform.GetChild(i).gameObject.SetActive(i < numberOfPages);
		}
		SetPage(Mathf.Clamp(_currentPage, 0, Mathf.Max(numberOfPages - 1, 0)));
	}

	public void SetPage(int page) {
		_currentPage = page;
		for (int i = 0; i < transform.childCount; i++) {
			Transform dot = transform.GetChild(i);
			Toggle toggle = dot.GetComponent<Toggle>();
			if (toggle != null) {
				toggle.isOn = (i == page);
			}
			else {
				Image image = dot.GetComponent<Image>();
				if (image != null) {
					image.color = (i == page) ? currentPageColor : otherPageColor;
				}
			}
		}
	}
}

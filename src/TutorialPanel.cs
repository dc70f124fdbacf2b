/*
 * Builds a paged tutorial with one TutorialPage per sprite in spriteArray, laid side by side and
 * handed to a HorizontalScroll. When the page changes, the button reads "Start" and the done
 * button shows on page index 4; otherwise it reads "Skip". Quitting records that the tutorial was
 * shown, logs a skip, restores the tab bar's orientation and destroys the panel.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutorialPanel : ViewController {
	public Text skipOrStartButtonText;
	public Sprite[] spriteArray;
	public string[] titleArray;
	public string[] instructionArray;
	public GameObject tutorialPagePrefab;
	public Transform horizontalLayoutGroupTransform;
	public RectTransform scrollRectTransform;

	public HorizontalScroll scroller;

	public Animator doneButtonAnimator;

	void Start () {
		CreateTutorialPages ();
	}

	void OnEnable () {
		scroller.onChangePage += OnScrollChangePage;
		Screen.orientation = ScreenOrientation.Portrait;
	}

	void OnDisable () {
		scroller.onChangePage -= OnScrollChangePage;
	}

	public void OnScrollChangePage(int index){
		// Index 4 is the fifth page. Only that page switches to Start, whatever the number of
		// sprites.
		if (index == 4) {
			skipOrStartButtonText.text = "Start";
			doneButtonAnimator.SetBool ("Show Bool", true);
		} else {
			skipOrStartButtonText.text = "Skip";
			doneButtonAnimator.SetBool ("Show Bool", false);
		}
	}

	public void QuitTutorial(){
		PlayerPrefs.SetInt ("has_shown_tutorial", 1);
		PlayerPrefs.Save ();
		horizontalLayoutGroupTransform.gameObject.SetActive (false);
		LogManager.Instance.ButtonClick (LogReference.Event.ButtonSkip);

		var tabbar = FindObjectOfType<TabBarViewController> ();
		if (tabbar != null) {
			tabbar.ConfigureOrientation ();
		}

		Destroy (gameObject);
	}

	void CreateTutorialPages(){

		int arrayLength = spriteArray.Length;

		// Looks up a HorizontalScroll in the scene instead of using the scroller field. Its bttn
		// array is sized to the page count and filled before Setup runs.
		var scroller = FindObjectOfType<HorizontalScroll> ();
		//create bttn array
		scroller.bttn = new RectTransform[arrayLength];

		for (int i = 0; i < arrayLength; i++) {

			Transform go = Instantiate (tutorialPagePrefab).transform;
			go.SetParent (horizontalLayoutGroupTransform);

			//rescale back to normal. 
			go.localScale = new Vector3 (1, 1, 1);

			scroller.bttn [i] = go as RectTransform;

			var tutorialPage = go.GetComponent<TutorialPage> ();
			tutorialPage.SetScreenImageSprite (spriteArray [i]);
		}


		RectTransform hlgRT = horizontalLayoutGroupTransform as RectTransform;
		// The layout's width becomes the scroll view's width times the page count. For example, 5
		// pages in a 600-wide view give 3000.
		hlgRT.sizeDelta = new Vector2 (scrollRectTransform.rect.width * arrayLength, hlgRT.sizeDelta.y);

		scroller.Setup ();


	}
}

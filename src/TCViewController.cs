/*
 * Shows a text page in a navigation stack and pops it on the back button or on Escape, unless the
 * spinner is showing.
 */
using UnityEngine;
using UnityEngine.UI;

public class TCViewController : ViewController {

	public Text text;

	public void BackButtonTapped() {
		this.navigationController.PopGameObject (true);
	}
	
	public override void ViewWillAppear () {
		base.ViewWillAppear ();
	}

	void Update() {
		if (Input.GetKeyDown (KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
			this.navigationController.PopGameObject (true);
		}
	}
	
	public void SetText(string theText) {
		text.text = theText;
	}

}

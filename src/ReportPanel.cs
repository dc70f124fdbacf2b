/*
 * Screen that asks the user to confirm a report on a pop. It then posts the chosen reason to the
 * server together with the pop's type, its image URL and the reporter's display name. Each reason
 * item calls ItemClick with its localized text.
 */
using UnityEngine;
using UnityEngine.UI;

public class ReportPanel : ViewController {
	
	public string popId;
	public string popTypeString;

	public string popImageUrl;

	// Use this for initialization
	void OnEnable () {
		// Forces portrait orientation each time the panel becomes active.
		Screen.orientation = ScreenOrientation.Portrait;
	}
	
	// Update is called once per frame
	void Update () {
		// Escape goes back only when the spinner is not showing and the popup check passes.
		if (Input.GetKeyDown(KeyCode.Escape)) {
			if (!Spinner.Instance.IsShowing() && !Popup.Alloc().gameObject.activeSelf) {
				BackButtonClick();
			}
		}
	}

	public override void ViewDidDisappear() {

	}

	public void BackButtonClick() {
		navigationController.PopGameObject(true);
	}

	public void ReportPop(LocalizedText text) {
		// 打 API
		Popup.Alloc().Init(LanguageManager.Instance.Get("ReportDialogMessage"), LanguageManager.Instance.Get("No"), LanguageManager.Instance.Get("Yes"), null, delegate(int index) {
			// Index 0 is the No button, since the No label is passed as the cancel text; any other
			// index means Yes.
			if (index == 0) {
				Popup.Alloc().Show(false);
			} else {
				// "Yes"
				Spinner.Instance.Show();

				LitJson.JsonData parameters = new LitJson.JsonData();
				parameters["pop_type"] = popTypeString;
				// pop_image_url is sent only when an image URL is set.
				if (popImageUrl != null) {
					parameters["pop_image_url"] = popImageUrl;
				}
				parameters["reporting_user_display_name"] = PlayerPrefs.GetString("display_name");
				parameters["report_message"] = text.GetLocalizedString();
				string jsonData = LitJson.JsonMapper.ToJson(parameters);
				byte[] data = System.Text.Encoding.Default.GetBytes(jsonData);

				RestStore.Instance.SendJSONRequest("https://api.service.example/cynero/peeppop/1.0/pops/" + popId + "/report",  BestHTTP.HTTPMethods.Post, null, data, delegate(BestHTTP.HTTPRequest request, BestHTTP.HTTPResponse response) {
					Main main = FindObjectOfType<Main>();
					// On a failed request the spinner is hidden and nothing more happens; on
					// success a confirmation popup returns to the root screen when it is closed.
					if (!main.HandleRequestError(request, response)) {
						Spinner.Instance.Hide();
						return;
					}
						
					Spinner.Instance.Hide();
					
					Popup.Alloc().Init(LanguageManager.Instance.Get("ReportSuccess"), true, delegate {
						Popup.Alloc().Show(false);
						navigationController.PopToRootGameObject(true);
					});
				}, 0, true);
			}
		});
	}

	public void ItemClick(LocalizedText text) {
		ReportPop(text);
	}
}

/*
 * Panel for entering a serial code, in one of two modes chosen by InputForUnlock. In unlock mode,
 * Submit compares the trimmed input with the key from Utilities and returns to the root view on a
 * match. Otherwise it downloads the serial key list, looks for the entry whose serial_key_id
 * equals the input, stores its json_attributes in Global.serialDetail and runs the serial action
 * once the success popup is closed. ViewDidLoad shows the label set for the current mode, and
 * Update refreshes the current-serial label every frame.
 */
using System;
using BestHTTP;
using SimpleJSON;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Vuforia;

public class SerialInputPanel: ViewController {

	/// <summary>
	/// Must be set before ViewDidLoad, which picks the labels from it; it also decides Submit's
	/// mode and what BackButtonTapped does after the pop.
	/// </summary>
	public bool InputForUnlock
	{
		get { return _inputForUnlock; }
		set { _inputForUnlock = value; }
	}

	public InputField serialField;
	public Text currentSerialText;
	private bool _inputForUnlock = false;

	public NavigationController.OnGameObjectDismissed OnGameObjectDismissedDelegate;

	/// <summary>
	/// Leading and trailing whitespace is removed, so " ABC " matches "ABC".
	/// </summary>
	public string serialValue
	{
		get { return serialField.text.Trim (); }
	}

	/// <summary>
	/// Runs after the pop. Unlock mode notifies OnGameObjectDismissedDelegate if it is set;
	/// otherwise the SettingsPanel, which must exist in the scene, is refreshed from the
	/// enable_auto_snap preference, where 1 means on.
	/// </summary>
	public void BackButtonTapped () {
		navigationController.PopGameObject(true, delegate() {
		if (InputForUnlock) {
			if (OnGameObjectDismissedDelegate != null) {
				OnGameObjectDismissedDelegate();
			}
		}else {
			SettingsPanel panel = FindObjectOfType<SettingsPanel>();
			panel.ChangeAutoSnapStatus(PlayerPrefs.GetInt("enable_auto_snap") == 1 ? true : false);
		}
		});
	}

	public void Submit () {
		if (InputForUnlock) {
			Debug.Log("unlock key submitted");
			if(serialValue == Utilities.Instance.GetSerialUnlockKey())
			{
				navigationController.PopToRootGameObject (true);
			}
			else
			{
				Popup.Alloc ().Init ("The serial code is not valid. ", LanguageManager.Instance.Get ("Close"), null, null, null, true);
			}
		} else {
			Debug.Log ("Submit serial");

			string url = "https://api.serialservice.example/keys/serial_keys/";

			// A 404 reply means an unknown serial; any other failure, including no response at
			// all, is reported as a connection error.
			RestStore.Instance.SendJSONRequest (url, HTTPMethods.Get, null, null, (BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse res) => {
				if (res == null || res.StatusCode != 200) {
					if (res != null && res.StatusCode == 404) {
						Popup.Alloc ().Init ("The serial code is not valid. ", LanguageManager.Instance.Get ("Close"), null, null, null, true);
						return;				
					} else {
						Popup.Alloc ().Init ("Unable to connect to server. ", LanguageManager.Instance.Get ("Close"), null, null, null, true);
						return;
					}
				}

				JSONNode node = JSON.Parse(res.DataAsText);
				JSONArray serialKeyArray = node.AsArray;

				JSONNode relevantSerialDetail = null;
				// Takes the first entry whose serial_key_id equals the trimmed input exactly.
				foreach (JSONNode serialDetail in serialKeyArray) {
					
					if (serialDetail["serial_key_id"].Value == serialValue) {
						relevantSerialDetail = serialDetail["json_attributes"];
						break;
					}
				}
				if (relevantSerialDetail == null) {
					Popup.Alloc ().Init ("The serial code is not valid. ", LanguageManager.Instance.Get ("Close"), null, null, null, true);
				} else {
					Debug.Log("valid serial code: " + (string)relevantSerialDetail);

					Global.serialDetail = relevantSerialDetail;

					// The serial action runs from the popup's close callback, so it starts only
					// after the user dismisses the message.
					Popup.Alloc ().Init ("The serial code has been recorded successfully. ", 
					    LanguageManager.Instance.Get ("Close"), null, null, 
					    delegate(int obj) {
							Utilities.Instance.PerformSerialActionForceToPop(Global.serialDetail);
						}, 
					    true);

				}
			}, 0, true);
		}
	}

	void Update()
	{
		UpdateSerialDisplay ();
	}

	private void UpdateSerialDisplay()
	{
		// Rebuilt every frame from Global.serialDetail, so a newly recorded serial shows at once;
		// it shows (n/a) while none is stored.
		currentSerialText.text = "Current Serial: " + (Global.serialDetail == null ? "(n/a)" : Global.serialDetail["serial_key"].Value);
	}

	public Text[] inputSerialLabels;

	public Text[] inputUnlockSerialLables;
	public override void ViewDidLoad ()
	{
		base.ViewDidLoad ();

		foreach (Text t in inputSerialLabels) {
			t.gameObject.SetActive (!InputForUnlock);
		}

		foreach (Text t in inputUnlockSerialLables) {
			t.gameObject.SetActive (InputForUnlock);
		}
	}
}

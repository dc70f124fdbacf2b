/*
 * Settings screen with one checkbox for the auto-snap preference. The preference is stored in
 * PlayerPrefs under enable_auto_snap as 1 or 0 and read elsewhere to turn auto-snap on.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class AutoSnapSettingController : ViewController {

    public Sprite checkedSprite;
    public Sprite uncheckedSprite;
    public Image enableAutoSnapImage;

    // Use this for initialization
    void Start () {
        
    }
    
    // Update is called once per frame
    void Update () {
	
	}

    public void ToogleCheckBox() {
        int isCheck = PlayerPrefs.GetInt("enable_auto_snap", 0);
        // The sprite shows the new state, so a stored 0 shows checked before it is flipped to 1.
        enableAutoSnapImage.sprite = isCheck == 0 ? checkedSprite : uncheckedSprite;
        PlayerPrefs.SetInt("enable_auto_snap", isCheck == 0 ? 1 : 0);
    }

	public void BackButtonTapped() {
        navigationController.PopGameObject(true, delegate() {
            SettingsPanel settingPanel = FindObjectOfType<SettingsPanel>();
            // After the pop finishes, the settings panel receives the current state; a missing key
            // reads as 0, which means off.
            settingPanel.ChangeAutoSnapStatus(PlayerPrefs.GetInt("enable_auto_snap") == 1);
        });
	}

	public override void ViewWillAppear() {
		base.ViewWillAppear ();
        int isCheck = PlayerPrefs.GetInt("enable_auto_snap", 0);
        enableAutoSnapImage.sprite = isCheck == 1 ? checkedSprite : uncheckedSprite;
    }

	public override void ViewDidAppear() {
		base.ViewDidAppear ();
	}
	
	public override void ViewWillDisappear() {
		base.ViewWillDisappear ();
	}
	
	public override void ViewDidDisappear() {
		base.ViewDidDisappear ();
	}
}

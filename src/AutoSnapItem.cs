/*
 * One thumbnail in the auto-snap strip, showing the captured image, a spinner while its search
 * runs, and a badge with the result count. Clicking an item that has results raises a click event
 * shared by all items, then opens the pop list with the stored screenshot and reply. CancelRequest
 * asks for confirmation before aborting the running search.
 */
using UnityEngine;
using BestHTTP;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using SimpleJSON;

public class AutoSnapItem : MonoBehaviour {
    public delegate void OnImageItemClick();
    /// <summary>
    /// Static, so one handler list serves every item; the event below adds handlers to it and
    /// removes them.
    /// </summary>
    private static OnImageItemClick OnImageItemClickHandler;
	public HTTPRequest request;
	public string json;
	public Image image;
    public Texture2D screenShot = null;
    public GameObject progressBar;
    public bool inProgress = false;
    public Badge badge;

	public AutoSnapController controller;

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
        // Spinner visibility follows inProgress every frame.
        progressBar.gameObject.SetActive(inProgress);
    }

    public void OnPreSearching() {
        inProgress = true;
    }

	public void SetImage(Texture2D texture2D) {
        // screenShot is a separate texture that gets a copy of the pixels, while the sprite uses
        // the passed texture directly.
        screenShot = new Texture2D(texture2D.width, texture2D.height);
        screenShot.SetPixels32(texture2D.GetPixels32());
		Sprite sprite = Sprite.Create(texture2D, new Rect(0f, 0f, texture2D.width, texture2D.height), new Vector2(0f,0f));
        image.sprite = sprite;
	}

    public static event OnImageItemClick OnImageItemClickEvent {
        add {
            OnImageItemClickHandler = (OnImageItemClick) Delegate.Combine(OnImageItemClickHandler, value);
        }
        remove {
            OnImageItemClickHandler = (OnImageItemClick) Delegate.Remove(OnImageItemClickHandler, value);
        }
    }

    /// <summary>
    /// json is kept only when the reply is a non-empty array; otherwise the badge is hidden.
    /// </summary>
    public void OnPostSearching(string json) {
        inProgress = false;
        int count = 0;
        JSONNode parsedJson = JSONNode.Parse(json);
        if (parsedJson != null) {
            JSONArray jsonArray = parsedJson.AsArray;
            count = jsonArray != null ? jsonArray.Count : 0;
        }
        badge.gameObject.SetActive(count > 0);
        if (count > 0) {
            this.json = json;
            badge.SetBadgeNumber(count);
        }
    }

    public void CancelRequest() {
		if (controller != null) {
            // Blocks the controller's removal countdown while the popup is open; removal is
            // allowed again whichever button is chosen.
            controller.SetItemReadyToRemove(false);
			Popup.Alloc ().Init (LanguageManager.Instance.Get ("CancelSearchingPopup"), LanguageManager.Instance.Get ("Cancel"), LanguageManager.Instance.Get ("Confirm"), (string)null , (index) => {
				if (index == 1) {
                    
					request.Abort();
					controller.RestartAutoCapture();
				}
                controller.SetItemReadyToRemove(true);
			}, false);
		}

	}

	public void ImageItemClick() {
        // json is set only for replies with results, so clicks on empty items are ignored.
        if (json == null || json.ToString().Length == 0) {
			return;
		}
		GameObject gObject = transform.parent.gameObject;

        if (OnImageItemClickHandler != null) {
            OnImageItemClickHandler();
        }

        GameObject mainCamera = GameObject.FindGameObjectWithTag("MainCamera");
		Main main = mainCamera.GetComponent<Main>();
		
		main.ShowViewController("Prefabs/PopListPanel", delegate(GameObject gameObject) {
			PopList popList = gameObject.GetComponent<PopList>();
            popList.screenshot = screenShot;
            popList.searchResult = json;
            popList.isAutoSnap = true;
            popList.blurredImage.transform.parent.gameObject.SetActive(false);
        });
	}
}

/*
 * Runs a hands-free capture loop. While the auto-snap setting is on, the device must be held
 * steady for 2 seconds as a progress bar fills, and then Main is asked to start a capture. A
 * screenshot passed to OnAutoSnap is shown as a single thumbnail item and posted as a base64 PNG
 * to an image search. The reply sets the item's badge and starts a removal countdown of 2 or 10
 * seconds, after which RestartAutoCapture clears the item and re-arms the loop. Private flags
 * coordinate Update with the two countdown coroutines and the network callback, so the order in
 * which they are set and cleared matters.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using SimpleJSON;
using System.Text;
using System.Linq;
using BestHTTP;

public class AutoSnapController : MonoBehaviour, Main.IAutoSnap {

	/// <summary>
	/// Largest distance between the stored acceleration and Input.acceleration that still counts as
	/// holding the device steady; above it, Update cancels the steady countdown.
	/// </summary>
	private const float THRESHOLD_OF_DISTANCE = 1.1f;
	/// <summary>
	/// Seconds an item with no search result, or with a failed request, stays before removal.
	/// </summary>
	private const int WITHOUT_RESULT_ITEM_REMOVE_INTERVAL = 2;		// seconds
    /// <summary>
    /// Seconds an item with results stays. RemoveItemAfterDelay also uses this value as its number
    /// of 0.1-second steps per second, so changing it changes every removal delay: at 10, a
    /// 2-second interval runs 20 steps.
    /// </summary>
    private const int RESULT_ITEM_REMOVE_INTERVAL = 10;				// seconds

    /// <summary>
    /// Reference reading that Input.acceleration is measured against in Update and CheckSteady.
    /// </summary>
    private Vector3 acceleration;

	private class ImageSearchingData {
		public byte[] image;
		public ImageSearchingData callback;

		public ImageSearchingData(byte[] image, ImageSearchingData callback) {
			this.image = image;
			this.callback = callback;
		}
	}

    /// <summary>
    /// Set by AutoSnapAfterDelay for the length of its run. Update starts a new countdown only
    /// while this is false, and clears it when it stops the countdown itself.
    /// </summary>
    private bool isCheckSteadyCoroutineRunning = false;

    public delegate void ImageSearchingCallback(JSONArray json);

    private string mCountDown = null;
	private Camera captureCamera;

	private List<AutoSnapItem> items;

    /// <summary>
    /// True from the end of a completed countdown until RestartAutoCapture; while it is set, Update
    /// starts no new countdown.
    /// </summary>
    private bool isCapturedInAutoSnapMode = false;
    public Main main;

    private bool isPrintDistanceCoroutineRunning = false;

    private IEnumerator checkSteadyCoroutine;

    public bool showingPopup = false;

    public ProgressBar progressBar;

    /// <summary>
    /// True while a RemoveItemAfterDelay coroutine runs, so at most one removal countdown is active
    /// and later replies can't change its interval.
    /// </summary>
    private bool itemWaitingForRemove = false;

    /// <summary>
    /// Request for a removal countdown, set by the search callbacks and cleared only when a
    /// countdown ends with removal allowed.
    /// </summary>
    private bool triggerRemoveItemDelay = false;

    private int itemRemoveDelayInterval;

    public RectTransform horizontalLayoutGroup;

    public RectTransform verticalLayoutGroup;

    public MainViewController mainVC;

    /// <summary>
    /// Set false by an item while its cancel popup is open, so a finishing countdown does not
    /// remove the item underneath the popup.
    /// </summary>
    private bool avaliableForRemove = true;

    // Use this for initialization
    void Start () {
		// The camera and Main both come from the object tagged MainCamera, and Main receives this
		// controller as its Main.IAutoSnap.
		var cameraObject = GameObject.FindGameObjectWithTag("MainCamera");
		captureCamera = cameraObject.GetComponent<Camera>();
		items = new List<AutoSnapItem>(5);
        isPrintDistanceCoroutineRunning = false;

        main = cameraObject.GetComponent<Main>();
        main.SetAutoSnapInterface(this);
        ConfigureViewWithOrientation();
    }
	
	// Update is called once per frame
	void Update () {
        // The mode is rechecked every frame, so turning the setting off or leaving camera mode
        // takes effect at once.
        if (IsInAutoSnapMode()) {
            float distance = Vector3.Distance(acceleration, Input.acceleration);
			if (!isPrintDistanceCoroutineRunning) {
				StartCoroutine(PrintDistance(1.0f, distance));
			}
			if (isCapturedInAutoSnapMode) {
			}
            else {
                // A countdown starts only when none is running and the main panel is fully opaque.
                if (!isCheckSteadyCoroutineRunning && IsMainPanelActive()) {
                    checkSteadyCoroutine = AutoSnapAfterDelay();
                    StartCoroutine(checkSteadyCoroutine);
                }
                // Movement beyond the threshold stops the countdown. The next frame starts a fresh
                // one from zero, so the device must stay still for the whole 2 seconds.
                if (checkSteadyCoroutine != null && distance > THRESHOLD_OF_DISTANCE) {
                    StopCoroutine(checkSteadyCoroutine);
                    isCheckSteadyCoroutineRunning = false;
                }
            }
            // This starts a removal coroutine while the flag is set and none is already waiting;
            // the flag is only cleared when a removal coroutine finishes.
            if (triggerRemoveItemDelay && !itemWaitingForRemove) {
                StartCoroutine(RemoveItemAfterDelay(itemRemoveDelayInterval));
            }
        } else {
            // Outside the mode, every frame stops the countdown and calls RestartAutoCapture,
            // which removes any shown item and empties the progress bar.
            if (checkSteadyCoroutine != null) {
                StopCoroutine(checkSteadyCoroutine);
            }
            isCheckSteadyCoroutineRunning = false;
            RestartAutoCapture();
        }
	}

	private IEnumerator PrintDistance(float seconds, float distance) {
		isPrintDistanceCoroutineRunning = true;
		yield return new WaitForSeconds(seconds);
		isPrintDistanceCoroutineRunning = false;
		
	}

	private void AutoSnap() {
	}

    private bool CheckSteady() {
        float distance = Vector3.Distance(acceleration, Input.acceleration);
        return distance < THRESHOLD_OF_DISTANCE;
    }

    void OnGUI() {
        if (main.IsInInitiateCapture()) {
            main.SetInInitiateCapture(true);
            return;
        }
    }

    /// <summary>
    /// Waits timeInterval seconds in 0.1-second steps: an interval of 2 gives 20 waits and an
    /// interval of 10 gives 100.
    /// </summary>
    private IEnumerator RemoveItemAfterDelay(int timeInterval) {
        itemWaitingForRemove = true;
        int count = timeInterval * RESULT_ITEM_REMOVE_INTERVAL;
        for (int i = 0; i < count; i++) {
            float firstSlot = timeInterval - 0.1f;
            float txt = firstSlot - i * 0.1f;
            if (i == count - 1) {
            }
            yield return new WaitForSeconds(0.1f);
        }
        itemWaitingForRemove = false;
        // If an open cancel popup blocks removal, the trigger stays set and Update starts another
        // full countdown on the next frame, so removal waits for a countdown that ends with
        // removal allowed.
        if (triggerRemoveItemDelay && avaliableForRemove) {
            RestartAutoCapture();
            triggerRemoveItemDelay = false;
        }
    }

    /// <summary>
    /// The steady countdown is 40 steps of 0.05 s, 2 seconds in all; it advances the progress bar
    /// each step and fills it at the end.
    /// </summary>
    private IEnumerator AutoSnapAfterDelay() {
        isCheckSteadyCoroutineRunning = true;
        float speedRate = 2f;
        int count = 20 * (int)speedRate;
        float valuePerSlot = 0.05f;
        for (int i = 0; i < count; i++) {
            float txt = count - valuePerSlot - i * valuePerSlot;
            if (i == count -1) {
                mCountDown = string.Empty;
            } else {
                mCountDown = string.Format("{0:N1}%", txt);
            }
            progressBar.SetProgress(i, count);
            yield return new WaitForSeconds(valuePerSlot);
        }
        progressBar.SetProgress(count, count);
        // Capture is requested from Main only after the full countdown; isCapturedInAutoSnapMode
        // then holds off further countdowns until RestartAutoCapture.
        main.SetInInitiateCapture(true);
        isCapturedInAutoSnapMode = true;
        isCheckSteadyCoroutineRunning = false;
    }

    /// <summary>
    /// Posts the full-size screenshot to the pop search and hands the reply to OnImageSearched. The
    /// request is stored on the item so that its cancel popup can abort it.
    /// </summary>
    private void SearchPop(Texture2D image, AutoSnapItem item) {
        string url = null;

        url = "https://api.example/app/1.0/pops/search?enabled=true&$expand=pop_images/image/file,pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,author/profile_image/file,owner/profile_image/file,access_control_entries,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content";

        // Results are limited to the pop types in Utilities.validPopTypes, joined with commas:
        // types a and b give pop_type[in]=a,b.
        List<string> validPopTypes = Utilities.Instance.validPopTypes;
        string typesStr = string.Join(",", validPopTypes.ToArray());

        url += "&pop_type[in]=" + typesStr;

        StringBuilder imageData = new StringBuilder();
        LitJson.JsonWriter jsonWriter = new LitJson.JsonWriter(imageData);
        jsonWriter.WriteObjectStart();
            jsonWriter.WritePropertyName("image");
            jsonWriter.WriteObjectStart();
                jsonWriter.WritePropertyName("url");
                // The image is sent inline as a string: MIME-style header lines, a blank line,
                // then the PNG as base64.
                jsonWriter.Write("Content-Type:image/png\r\nContent-Disposition:attachment;filename=image.png\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(
                    image.EncodeToPNG()
                ));
                jsonWriter.WritePropertyName("searchable");
                jsonWriter.Write(true);
                jsonWriter.WritePropertyName("create_thumbnail");
                jsonWriter.Write(true);
            jsonWriter.WriteObjectEnd();

            // Asks for both feature detection and business card detection on the same image.
            jsonWriter.WritePropertyName("features");
            jsonWriter.WriteArrayStart();
            jsonWriter.WriteObjectStart();
                jsonWriter.WritePropertyName("type");
                jsonWriter.Write("FEATURE_DETECTION");
            jsonWriter.WriteObjectEnd();
            jsonWriter.WriteObjectStart();
                jsonWriter.WritePropertyName("type");
                jsonWriter.Write("BUSINESS_CARD_DETECTION");
            jsonWriter.WriteObjectEnd();
            jsonWriter.WriteArrayEnd();
        jsonWriter.WriteObjectEnd();

        String body = imageData.ToString();

        
		byte[] raw_data = System.Text.Encoding.Default.GetBytes(body);
		
        // The request is sent only after a connectivity check succeeds.
        StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) =>
        {
            if (isConnected)
            {
                item.request = RestStore.Instance.SendJSONRequest(url, HTTPMethods.Post, null, raw_data, 
               (request, response) =>
               {
                   // A missing response or body ends the item's spinner and schedules the short
                   // 2-second removal, unless a removal countdown is already running.
                   if (response == null || response.DataAsText == null)
                   {
                       item.inProgress = false;
                       if (!itemWaitingForRemove)
                       {
                           itemRemoveDelayInterval = WITHOUT_RESULT_ITEM_REMOVE_INTERVAL;
                           triggerRemoveItemDelay = true;
                       }
                       return;
                   }
                   string res = response.DataAsText;
                   JSONNode jsonNode = JSONNode.Parse(res);
                   if (jsonNode != null)
                   {
                       JSONArray jsonArray = jsonNode.AsArray;
                       OnImageSearched(res, item);
                   }
               }, 0, true
               );
            }
        }));
        
    }

    void OnEnable() {
        // A countdown interrupted while the object was disabled leaves its flag set, which would
        // stop Update from starting another one; the removal flag is cleared here for the same
        // reason.
        if (isCheckSteadyCoroutineRunning && IsInAutoSnapMode()) {
            isCheckSteadyCoroutineRunning = false;
        }
        itemWaitingForRemove = false;

        DeviceChange.OnOrientationChange += OnOrientationChange;
        DeviceChange.OnResolutionChange += OnResolutionChange;
        AutoSnapItem.OnImageItemClickEvent += AutoSnapItem_OnImageItemClickEvent;

        ConfigureViewWithOrientation();
    }

    void OnDisable() {
        if (IsInAutoSnapMode()) {
            progressBar.SetProgress(0f, 2f);
        }
        DeviceChange.OnOrientationChange -= OnOrientationChange;
        DeviceChange.OnResolutionChange -= OnResolutionChange;
        AutoSnapItem.OnImageItemClickEvent -= AutoSnapItem_OnImageItemClickEvent;
    }

	/// <summary>
	/// An unparsable or non-array reply counts as zero results. With zero results and removal
	/// allowed, the item stays 2 s; otherwise it shows its badge, a sound plays, and it stays 10 s.
	/// </summary>
	private void OnImageSearched(string json, AutoSnapItem item) {
		if (item == null) {
			return;
		}

		int count = 0;
        JSONNode parsedJson = JSONNode.Parse(json);
        if (parsedJson != null) {
            JSONArray jsonArray = parsedJson.AsArray;
            count = jsonArray != null ? jsonArray.Count : 0;
        }
        item.inProgress = false;
        // While a cancel popup blocks removal, an empty result skips this branch and takes the
        // result path below, which hides the badge and uses the 10-second delay.
        if (count == 0 && avaliableForRemove) {
            if (!itemWaitingForRemove) {
                itemRemoveDelayInterval = WITHOUT_RESULT_ITEM_REMOVE_INTERVAL;
                triggerRemoveItemDelay = true;
            }
            return;
        }
        item.OnPostSearching(json);
        Utilities.Instance.PlayDingSound();
        // A removal countdown that is already running keeps its interval; a later reply does not
        // extend it.
        if (!itemWaitingForRemove) {
            itemRemoveDelayInterval = RESULT_ITEM_REMOVE_INTERVAL;
            triggerRemoveItemDelay = true;
        }
    }
    
    void OnDestroy() {
		CancelInvoke("RestartAutoCapture");
	}

    private bool IsMainPanelActive() {
        GameObject mainPanel = GameObject.FindGameObjectWithTag("MainPanel");
        CanvasGroup mainPanelGroup = mainPanel.GetComponent<CanvasGroup>();
        // Exact comparison, so a panel that is still fading does not count as active.
        return mainPanelGroup.alpha == 1;
    }

    public bool IsInAutoSnapMode() {
        // Auto-snap needs the stored setting to equal 1; when mainVC is assigned, the camera mode
        // must also be Camera.
        bool res = PlayerPrefs.GetInt("enable_auto_snap", 0) == 1;

        if (mainVC != null) {
            return res && mainVC.cameraMode == MainViewController.CameraMode.Camera;
        }
        return res;
    }

    /// <summary>
    /// Shows the screenshot in the single auto-snap item and then starts its search. The item is
    /// created from the prefab on first use, and items[0] is reused after that.
    /// </summary>
    public void OnAutoSnap(Texture2D screenshot) {
        progressBar.SetProgress(0f, 2f);
		AutoSnapItem item;
		if (items.Count == 0) {
			GameObject itemObject = Instantiate(Resources.Load("Prefabs/AutoSnapImageItem") as GameObject) as GameObject;
			LayoutElement layoutElement = itemObject.AddComponent<LayoutElement>();

            DeviceOrientation orientation = DeviceChange.Instance.GetCurrentOrientation();

            // Landscape items go in the vertical group with a fixed width of 250. The height
            // follows the screenshot's aspect for the inner 230 plus 20: 1920x1080 gives
            // 230*1080/1920+20 = 149.375.
            if (orientation == DeviceOrientation.LandscapeLeft || orientation == DeviceOrientation.LandscapeRight) {
                layoutElement.preferredWidth = 250;
                layoutElement.minWidth = layoutElement.preferredWidth;
                layoutElement.preferredHeight = ((layoutElement.minWidth - 20f) * (float) screenshot.height / (float) screenshot.width) + 20f;
                layoutElement.minHeight = layoutElement.preferredHeight;
                itemObject.transform.SetParent(verticalLayoutGroup);
            } else {
                layoutElement.preferredHeight = 250;
                layoutElement.minHeight = layoutElement.preferredHeight;
                layoutElement.preferredWidth = ((layoutElement.minHeight - 20f) * (float) screenshot.width / (float) screenshot.height) + 20f;
                layoutElement.minWidth = layoutElement.preferredWidth;
                itemObject.transform.SetParent(horizontalLayoutGroup);
            }
			itemObject.transform.localScale = new Vector3(1f,1f,1f);

			item = itemObject.GetComponent<AutoSnapItem>();
			item.controller = this;
			items.Add(item);
		} 
		else {
			item = items[0];
		}

		// The item shows a thumbnail made with 350, while the full screenshot is what gets
		// searched.
		Texture2D portrait = Global.ScaleToThumbnail(350, screenshot);

		item.SetImage(portrait);
        item.OnPreSearching();
        Utilities.Instance.PlayShutterSound();
		SearchPop (screenshot, item);
    }

    public void SetItemReadyToRemove(bool remove) {
        this.avaliableForRemove = remove;
    }

    /// <summary>
    /// Removes the shown item, if there is one, and re-arms the loop by clearing the captured flag
    /// and emptying the progress bar. It is called after removal countdowns, on item clicks, on a
    /// confirmed cancel, and every frame outside auto-snap mode.
    /// </summary>
    public void RestartAutoCapture() {

		if (items.Count > 0) {
			Destroy(items[0].gameObject);
			items.RemoveAt(0);
		}
		Resources.UnloadUnusedAssets();

		isCapturedInAutoSnapMode = false;
        progressBar.SetProgress(0f, 1f);
	}

    /// <summary>
    /// view listeners
    /// </summary>
    /// <param name="orientation"></param>
    private void OnOrientationChange(DeviceOrientation orientation) {
        Debug.Log("orientation changed");
    }

    private void OnResolutionChange(Vector2 resolution) {
        ConfigureViewWithOrientation();
    }

    /// <summary>
    /// Moves every existing item into the group that matches the orientation and shows only that
    /// group, resetting each item's scale to 1 after the move.
    /// </summary>
    private void ConfigureViewWithOrientation() {
        DeviceOrientation orientation = DeviceChange.Instance.GetCurrentOrientation();
        if (orientation == DeviceOrientation.LandscapeLeft || orientation == DeviceOrientation.LandscapeRight) {
            foreach (Transform pop in horizontalLayoutGroup.transform) {
                pop.gameObject.transform.SetParent(verticalLayoutGroup);
                pop.gameObject.transform.localScale = new Vector3(1f, 1f, 1f);
            }
            horizontalLayoutGroup.gameObject.SetActive(false);
            verticalLayoutGroup.gameObject.SetActive(true);
        }
        else {
            foreach (Transform pop in verticalLayoutGroup.transform) {
                pop.gameObject.transform.SetParent(horizontalLayoutGroup);
                pop.gameObject.transform.localScale = new Vector3(1f, 1f, 1f);
            }
            verticalLayoutGroup.gameObject.SetActive(false);
            horizontalLayoutGroup.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// A click on any item clears the shown item and restarts the steady countdown loop.
    /// </summary>
    private void AutoSnapItem_OnImageItemClickEvent() {
        RestartAutoCapture();
    }
}

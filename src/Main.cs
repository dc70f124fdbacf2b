/*
 * Hub behaviour for the app's main camera. It sends the app's REST calls through RestStore and
 * runs every response past HandleRequestError, which shows localized error popups, logs the user
 * out on some auth failures, and returns true only on success. A screen capture takes three frame
 * callbacks: SearchButtonTapped or the auto-snap countdown sets isInitiateCapture, OnGUI then sets
 * isStartCaptureScreen, and OnPostRender reads the frame and sends it to the selfie, auto-snap or
 * pop-search path. It also handles audio recording, push-token registration kept in PlayerPrefs
 * until the server accepts it, access-control and friend requests, purchase receipts, and the
 * version check with APK download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AudioRecorder;
using BestHTTP;
using LitJson;
using SimpleJSON;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UTNotifications;
using UnityStandardAssets.ImageEffects;
using Vuforia;
using Debug = UnityEngine.Debug;
using File = System.IO.File;

/// <summary>
/// Reached from other scripts through the static Instance property, which finds it on the main
/// camera, so it must sit on that camera for OnPostRender capture to run.
/// </summary>
public class Main : MonoBehaviour
{
    public string mAppVersion = "1.0.65";
    private const string TERM_ACTION_TYPE = "e99fc967-eb19-4038-90de-dd30d69300a6";
    private const bool IS_ENABLE_SCALE = false;                                 // unused
    public const bool IS_EVENT = false;                                         // unused
    private const string DEVICE_URI = "https://api.peeppop.example/platform/peeppop/1.0/devices";
    private const string PRODUCT_VARIANTS_URI = "https://api.peeppop.example/platform/product_variants";
    private const string PURCHASABLE_ITEMS_URI = "https://api.peeppop.example/platform/peeppop/1.0/purchasable_items";
    private const float THRESHOLD_OF_DISTANCE = 0.2f;
    public const string ROOT = "https://api.popservice.example/platform/peeppop/1.0";
    /// <summary>
    /// Aliases a Global constant so callers can reach it through Main.
    /// </summary>
    public const string GET_HISTORIES_API_ID = Global.VOCAB_ID_ACTION_TYPE_INTERESTED;
    /// <summary>
    /// {0} takes a comma-separated list of numeric entry states and {1} the pop id. For example,
    /// GetWhoHasAccessList fills {0} with the GRANTED and APPROVED values joined by a comma. The
    /// $expand clause pulls in each user's profile image file.
    /// </summary>
    private const string accessControlRequestQueryFormat = "?state[in]={0}&primary_reference_id={1}&$expand=user/profile_image/file";


    /// <summary>
    /// Set to the server's "major.minor[.build]" string by OnVersionRequestFinished, or null when
    /// either side's version could not be read.
    /// </summary>
    string mServerVersion;
	public RunAPKInstallerPluginAndroid mRunAPKInstallerPluginAndroid;
	public apkVersion mApkVersion;

    /// <summary>
    /// Both URLs come from the last version response. binaryUrl is what DidClickVersionPopup
    /// downloads, so it must be filled before that popup can be tapped.
    /// </summary>
    private string installerUrl;
    private string binaryUrl;

    public JSONArray galleryPops;
    /// <summary>
    /// Countdown text written every 0.1 s by AutoSnapAfterDelay and read through GetCountDownText.
    /// An empty string means no countdown is running.
    /// </summary>
    private string mCountDown = "";

    /// <summary>
    /// Starts true so the first visit loads data. OnCreatePopRequestFinished sets it again after a
    /// pop is created.
    /// </summary>
    bool _shouldRefreshMyPops = true;
    public bool shouldRefreshMyPops { get { return _shouldRefreshMyPops; } set { _shouldRefreshMyPops = value; } }

    bool _shouldRefreshInterest = true;
    public bool shouldRefreshInterest { get { return _shouldRefreshInterest; } set { _shouldRefreshInterest = value; } }

    public bool shouldRefreshMyPopsUserProfile = true;
    public bool shouldRefreshSettingsUserProfile = true;

    /// <summary>
    /// Cached web view, created once by ShowWebView and cleared when the view asks to close.
    /// </summary>
    UniWebView _webView;
    HTTPRequest registerPushNotificationRequest;
    HTTPRequest sendPushNotificationRequest;

    Popup bottomPopup;

    /// <summary>
    /// Filled from the pop returned by OnGetPopRequestFinished. VerifyReceipt builds its extend URL
    /// from it, so a purchase must follow a pop fetch.
    /// </summary>
    private string mCurrentPopId;
    /// <summary>
    /// First variant's payment processor id from the most recent GetProductsFromServer response.
    /// </summary>
    private string mProductId;

    /// <summary>
    /// Created in Start. HideAllProcessingPopups walks it, so it must not run before Start.
    /// </summary>
    private List<Popup> processingPopups;

    private AudioSource audioSource;

    [HideInInspector]
    public NavigationController navigationController = null;


    /// <summary>
    /// Marker ids currently tracked. OnTrackingLost removes ids from it.
    /// </summary>
    private List<string> mCurrentMarkerIds;
    bool savedScreenshot;
    bool savedExistingImage;

    private bool hideGUI = false;

    bool mHasHiddenPanels = false;
    GameObject mTarget;

    public Blur mBlur;

    [HideInInspector]
    public GameObject mArPanel = null;


    private bool mNotificationsEnabled = false;

    /// <summary>
    /// First of the two capture flags. Setting it requests a capture; OnGUI then arms
    /// isStartCaptureScreen, and OnPostRender clears both after reading the frame.
    /// </summary>
    private bool isInitiateCapture = false;
    private bool isStartCaptureScreen = false;

    private byte[] capturedImagePngData = null;

    public bool showModalWindow = false;
    private bool isCapturedInAutoSnapMode = false;
    private bool isAutoSnapMode;

    public bool mIsRecording = false;
    /// <summary>
    /// Created fresh in every OnEnable and initialised in Start, which Unity runs after the first
    /// OnEnable.
    /// </summary>
    private AudioRecorder.Recorder mRecorder = null;
    public bool autoPlay = false;

    /// <summary>
    /// Receives the cropped frame when auto-snap is enabled in PlayerPrefs and the capture did not
    /// come from the search button.
    /// </summary>
    public IAutoSnap autoSnap = null;

    /// <summary>
    /// Marks a capture as manual, so CaptureScreenshotUsingReadPixels takes the pop-search path
    /// even in auto-snap mode. It is reset after that path runs.
    /// </summary>
    private bool isSearchButtonClick = false;

    /// <summary>
    /// Members carry explicit integer values, so reordering them keeps their numbers.
    /// </summary>
    public enum POP_TYPE
    {
        none = 0,
        poster = 1,
        business_card = 2,
        message_board = 3,
        rich_image = 4,
        lucky_draw = 5,
        shop = 6,
        imageless = 7
    }

    /// <summary>
    /// SearchButtonTapped starts a capture only in not_start or showing_modal_window.
    /// ShowViewController sets showing_modal_window, and ResetCamera, OnDismissModalViews and
    /// DismissModalWindowAfterSeconds return it to not_start.
    /// </summary>
    public enum SEARCH_STATUS
    {
        not_start = 0,
        started = 1,
        showing_modal_window = 2,
        adding = 3
    }

    /// <summary>
    /// Binds to a native function linked into the player itself ("__Internal"). The binding is
    /// resolved only when it is called.
    /// </summary>
    [DllImport("__Internal")]
    private static extern string _showAlertView();

    public SEARCH_STATUS mSearchStatus = SEARCH_STATUS.not_start;

    /// <summary>
    /// An empty or null id invokes the callback with (null, null) and returns null without sending
    /// anything. Otherwise it returns the pending GET whose $expand pulls in the pop's actions,
    /// files, owners, images, attributes and AR content. The callback gets the raw result with no
    /// HandleRequestError check.
    /// </summary>
    public HTTPRequest GetSinglePopFromServer(string popId, OnRequestFinishedDelegate callback)
    {
		if (string.IsNullOrEmpty(popId))
		{
			if (callback != null)
			{
				callback(null, null);
			}
			return null;
		}
        string uriString = "https://api.peeppop.example/platform/peeppop/1.0/pops/" + popId + "?$expand=pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/owner/profile_image/file,owner/profile_image/file,pop_images/image/file,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content";
        return RestStore.Instance.SendJSONRequest(uriString, HTTPMethods.Get, null, null, callback);
    }

    /// <summary>
    /// Convenience overload that shows a dismiss button and uses a callback that only logs.
    /// </summary>
    public void ShowPopup(String text)
    {
        ShowPopup(text, true);
    }

    public void ShowPopup(String text, bool isShowDismissButton)
    {
        ShowPopup(text, isShowDismissButton, (index) =>
        {
            Debug.Log("on press tick callback fired");
        });
    }

    /// <summary>
    /// Every overload ends here. The popup is attached under the object named "Canvas".
    /// </summary>
    public void ShowPopup(String text, bool isShowDismissButton, Popup.ButtonTappedDelegate callback)
    {
        Popup.Alloc().Init(text, isShowDismissButton, callback, "Canvas");
    }

    /// <summary>
    /// Walks backwards so that removing the current element does not shift the ones not yet
    /// visited. It hides the spinner even when the list is empty, which is why
    /// OnReauthenticateFailed uses it as a catch-all reset.
    /// </summary>
    public void HideAllProcessingPopups()
    {
        for (var i = processingPopups.Count - 1; i >= 0; i--)
        {
            var popup = processingPopups[i];
            popup.Show(false);
            processingPopups.Remove(popup);
        }
        Spinner.Instance.Hide();
    }

    /// <summary>
    /// Request methods pair this with HideProcessingPopup on each exit path of their callbacks. A
    /// callback that returns early without hiding leaves the spinner up.
    /// </summary>
    public void ShowProcessingPopup()
    {
        Spinner.Instance.Show();
    }

    public void HideProcessingPopup()
    {
        Spinner.Instance.Hide();
    }

    public void SetPopupText(string text, Popup popup)
    {
        if (popup != null)
        {
            popup.SetText(text);
        }
    }

    /// <summary>
    /// Hides the AR panel until the end of the current frame and then restores it, so a frame
    /// rendered in between shows no panel.
    /// </summary>
    IEnumerator HideGUI()
    {
        hideGUI = true;
        SetArPanelHidden(true);
        yield return new WaitForEndOfFrame();
        SetArPanelHidden(false);
        hideGUI = false;
    }

    /// <summary>
    /// Attaches the init and finish handlers to the new recorder. OnDisable detaches them from the
    /// same instance before the next OnEnable replaces it.
    /// </summary>
    void OnEnable()
    {
        mRecorder = new Recorder();
        mRecorder.onInit += OnInit;
        mRecorder.onFinish += OnRecordingFinish;
    }

    void OnDisable()
    {
        mRecorder.onInit -= OnInit;
        mRecorder.onFinish -= OnRecordingFinish;
    }

    /// <summary>
    /// If the file is missing it waits one frame. It then hands the path to the Android installer
    /// plugin.
    /// </summary>
    private IEnumerator WaitForFileFinishWrite(string path)
    {
        if (!File.Exists(path))
        {
            yield return null;
        }
        Debug.Log("File finish write");
        mRunAPKInstallerPluginAndroid.RunAPKInstaller(path);

    }

    /// <summary>
    /// Shows a "Downloading...\n0%" popup that stays up while the download runs; progress goes only
    /// to the log. A non-empty body is written as an .apk under persistentDataPath and then
    /// installed. An empty or missing response just closes the popup.
    /// </summary>
    public void DidClickVersionPopup()
    {
        Debug.Log("Start download " + binaryUrl);
        var popup = Popup.Alloc().Init("Downloading...\n0%", false, null);
        // Create the HTTPRequest object
        var request = new HTTPRequest(new Uri(binaryUrl), (req, resp) =>
        {
            byte[] binary = (resp != null) ? resp.Data : null;
            Debug.Log("response data length: " + (binary != null ? binary.Length : 0));
            if (binary != null && binary.Length > 0)
            {
                // "hh" is the 12-hour clock and the stamp has one-second resolution, so file names
                // can repeat across the same clock time twelve hours apart.
                string todayString = DateTime.Now.ToString("dd-MM-yy-hh-mm-ss");
                string path = Application.persistentDataPath + "/pastec_" + todayString + ".apk";
                Debug.Log("Write to path: " + path);
                File.WriteAllBytes(path, binary);
                StartCoroutine(WaitForFileFinishWrite(path));
            }
            else
            {
                popup.Show(false);
            }
        });
        // Start process the request
        var downloadReq = request.Send();
        downloadReq.OnProgress = OnDownloadProgress;
    }

    void OnDownloadProgress(HTTPRequest request, int downloaded, int length)
    {
        // Percentage of bytes received. For example, 512 of 2048 bytes gives 25.00.
        var progress = (float)downloaded / (float)length * 100;
        Debug.Log("Downloaded: " + progress.ToString("F2") + "%");
    }

    private void LogOpenAppEvent()
    {
    }

    /// <summary>
    /// Unity calls this with false when the app returns to the foreground, so resume is treated
    /// like an app open.
    /// </summary>
    void OnApplicationPause(bool isPaused)
    {
        if (!isPaused)
        {
            LogOpenAppEvent();
        }
    }

    /// <summary>
    /// Handlers are attached before Initialize so that any registration id or notification raised
    /// during initialisation is caught.
    /// </summary>
    private void SetupNotifications()
    {
        var notificationManager = UTNotifications.Manager.Instance;
        notificationManager.OnSendRegistrationId += this.SendRegistrationId;
        notificationManager.OnNotificationsReceived += this.OnNotificationsReceived;

        var initializationSucceeded = notificationManager.Initialize(true);
        Debug.Log("UTNotifications Initialize: " + initializationSucceeded);

        // see if user has opted into notifications
        mNotificationsEnabled = notificationManager.NotificationsEnabled();
        Debug.Log("Is notifications enabled: " + mNotificationsEnabled);

    }
    /// <summary>
    /// Keeps the token and provider in PlayerPrefs until the server accepts them.
    /// RegisterPushNotification deletes them only after success, so a failed upload is retried by
    /// the next CheckAndRegisterPushNotification, even after a restart.
    /// </summary>
    protected void SendRegistrationId(string providerName, string registrationId)
    {
        Debug.Log("Registration callback provider: " + providerName + " Registration ID: " + registrationId);
        PlayerPrefs.SetString("PushNotificationKey", registrationId);
        PlayerPrefs.SetString("PushNotificationProvider", providerName);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Turns the batch into a JSON array of {"message": text} objects in the order received. An
    /// empty batch sends nothing to LogManager.
    /// </summary>
    protected void OnNotificationsReceived(IList<ReceivedNotification> receivedNotifications)
    {
        if (receivedNotifications.Count > 0)
        {
            var messages = new JSONArray();
            for (int i = 0; i < receivedNotifications.Count; i++)
            {
                var message = new JSONClass();
                message["message"] = receivedNotifications[i].text;
                messages[i] = message;
            }

            LogManager.Instance.ReceiveNotification(messages);
        }
    }

    public void CheckAndRegisterPushNotification()
    {
        Debug.Log("Check and register push notifications");
        var registrationId = PlayerPrefs.GetString("PushNotificationKey");
        var providerName = PlayerPrefs.GetString("PushNotificationProvider");

        // PlayerPrefs.GetString returns an empty string for a missing key, so with nothing stored
        // this passes. The empty id is then caught by the length check in
        // RegisterPushNotification.
        if (registrationId != null && providerName != null)
        {
            RegisterPushNotification(providerName, registrationId);
        }
    }

    /// <summary>
    /// Posts {"token": id, "type": "android"} to the device endpoint. The request is kept in
    /// registerPushNotificationRequest.
    /// </summary>
    public void RegisterPushNotification(string providerName, string registrationId) {
        Debug.Log("Calling server to register for push notification for provider: " + providerName + " Registration ID: " + registrationId);

        if (registrationId.Length == 0)
        {
            Debug.Log("registration id is empty");
            return;
        }

        var postBody = new Hashtable();
        postBody.Add("token", registrationId);
        postBody.Add("type", "android");
        var json = JsonMapper.ToJson(postBody);

        Debug.Log("json string Device registration post body: " + json);
        registerPushNotificationRequest = RestStore.Instance.SendJSONRequest(DEVICE_URI, HTTPMethods.Post, null, System.Text.Encoding.Default.GetBytes(json), (request, response) =>
        {
            if ((request != null) & (response != null))
            {
                var shouldCheckLogInFailure = true;
                // A "Duplicate entry" error on the devices URL shows no popup in
                // HandleRequestError but still counts as a failure. The stored keys are then kept
                // and the post is tried again on the next check.
                if (!HandleRequestError(request, response, shouldCheckLogInFailure))
                {
                    Debug.Log("An error occurred in register device");
                    return;
                }

                PlayerPrefs.DeleteKey("PushNotificationKey");
                PlayerPrefs.DeleteKey("PushNotificationProvider");
                PlayerPrefs.Save();

                Debug.Log("Successfully registered device " + response);
            }
        });
    }
   
    /// <summary>
    /// Order matters: processingPopups must exist before anything can call HideAllProcessingPopups.
    /// The reauthentication handler is attached before InitNavigationController may push the
    /// logged-in UI.
    /// </summary>
    void Start()
    {
        SetDragThresholdAccordingToCanvasScaleFactor();
        
        SetupNotifications();
        processingPopups = new List<Popup>();

        LogOpenAppEvent();

        mCurrentMarkerIds = new List<string>();
        isInitiateCapture = false;
        isStartCaptureScreen = false;
        showModalWindow = false;

        EnableAr(false);

        isCapturedInAutoSnapMode = false;
        isAutoSnapMode = false;

		Time.timeScale = 1;

        RestStore.Instance.OnReauthenticateFailed += OnReauthenticateFailed;
		InitNavigationController();

        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
        {
            mRecorder.Init();
        }
        else
        {
            mRecorder.Init();
        }
    }

    /// <summary>
    /// Lazily caches the AudioSource on this object. Recording and playback both go through it.
    /// </summary>
    public AudioSource GetAudioSource()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
        return audioSource;
    }

    void ScreenshotSaved(string path)
    {
        Debug.Log("screenshot finished saving to " + path);
        savedScreenshot = true;
    }

    void ImageAssetSaved(String path)
    {
        savedExistingImage = true;
    }

    private IEnumerator authorizeMicrophone()
    {
        yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
    }

    private String GetUniqueId()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }

    /// <summary>
    /// Thirty 0.1-second steps, about 3 s in total. Step i shows 2.9 - 0.1*i formatted as
    /// "{0:N1}%", from "2.9%" at i=0 down to "0.1%" at i=28. Step 29 clears the text, and after the
    /// last wait it requests a capture and marks it as taken in auto-snap mode.
    /// </summary>
    private IEnumerator AutoSnapAfterDelay()
    {
        for (int i = 0; i < 30; i++)
        {
            var txt = 2.9f - i * 0.1f;
            if (i == 29)
            {
                mCountDown = "";
            }
            else
            {
                mCountDown = string.Format("{0:N1}%", txt);
            }

            yield return new WaitForSeconds(0.1f);
        }

        isInitiateCapture = true;
        isCapturedInAutoSnapMode = true;
        Debug.Log("time passed. Initiate capture!!");
    }

    public void RestartAutoCapture()
    {    
        isCapturedInAutoSnapMode = false;
    }

    /// <summary>
    /// A capture is requested only when no search is running or a modal is showing. The shutter
    /// sound plays either way.
    /// </summary>
    public void SearchButtonTapped()
    {
        var status = mSearchStatus;
        if (status == SEARCH_STATUS.not_start || status == SEARCH_STATUS.showing_modal_window)
        {
            isInitiateCapture = true;
            isSearchButtonClick = true;
        }

        Utilities.Instance.PlayShutterSound();
    }

    public void ResetCamera()
    {
        mSearchStatus = SEARCH_STATUS.not_start;
    }

    /// <summary>
    /// Flips the local flag only. CaptureScreenshotUsingReadPixels decides on auto-snap through
    /// IsInAutoSnapMode, which reads PlayerPrefs instead.
    /// </summary>
    public void AutoSnapButtonTapped()
    {
        isAutoSnapMode = !isAutoSnapMode;
    }

    public string GetCountDownText()
    {
        var txt = string.Empty;
        if (!string.Equals(mCountDown, string.Empty))
        {
            txt = mCountDown;
        }

        return txt;
    }
    
    /// <summary>
    /// Second capture phase. Once a capture has been requested, the next GUI pass arms
    /// isStartCaptureScreen, and the following OnPostRender does the read.
    /// </summary>
    void OnGUI()
    {

        if (isInitiateCapture)
        {
            isStartCaptureScreen = true;
        }

        

    }

    /// <summary>
    /// Reads the WAV path that RecordOrStopRecord stored and puts the bytes in file_url as a
    /// MIME-style header block followed by base64 data. The file is wrapped as
    /// {pop_action_files:[{file:{file_url}}], pop_action_type, owner}, with owner taken from the
    /// stored username. File.ReadAllBytes throws if the path is missing or unreadable.
    /// </summary>
    public JsonData CreateMessageBoardMessagesPopAction()
    {
        JsonData file = new JsonData();

        string audioClipFilePath = PlayerPrefs.GetString("audio_clip_file_path");
        byte[] bytes = File.ReadAllBytes(audioClipFilePath);

        if (bytes == null)
        {
            Debug.Log("audio bytes is null");
            return null;
        }

        file["file_url"] = "Content-Type:audio/x-wav\r\nContent-Disposition:attachment;filename=audio.wav\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                + Convert.ToBase64String(bytes); 

        JsonData innerFileWrapper = new JsonData();
        innerFileWrapper["file"] = file;
        JsonData popActionFiles = new JsonData();
        popActionFiles.Add(innerFileWrapper);

        JsonData popAction = new JsonData();
        popAction["pop_action_files"] = popActionFiles;
        popAction["pop_action_type"] = "d16d8dcc-360a-4ae1-bf5d-44b1842b13db";
        string username = PlayerPrefs.GetString("username");
        popAction["owner"] = username;

        return popAction;
    }

    /// <summary>
    /// Adds the link to the given pop and posts the action. On success it marks a modal as showing
    /// and hands off to OnCreatePopActionRequestFinished, which hides the spinner and refetches the
    /// pop stored as current_pop_id.
    /// </summary>
    public void CreatePopAction(string popId)
    {
        var popAction = CreateMessageBoardMessagesPopAction();

        if (popAction == null)
        {
            return;
        }

        popAction["pop_pop_actions"] = Utilities.Instance.CreatePopPopActionsJsonData(popId);

        string json = JsonMapper.ToJson(popAction);

        ShowProcessingPopup();

        RestStore.Instance.SendJSONRequest(
            "https://api.peeppop.example/platform/peeppop/1.0/pop_actions", HTTPMethods.Post, null, System.Text.Encoding.Default.GetBytes(json),
        (request, response) =>
        {
            var shouldCheckLogInFailure = true;
            if (!HandleRequestError(request, response, shouldCheckLogInFailure))
            {
                HideProcessingPopup();
                return;
            }

            showModalWindow = true;

            OnCreatePopActionRequestFinished(request, response);
        });
    }

    public void OnBottomMenuHide()
    {
    }

    /// <summary>
    /// Returns the "product_id" value from a JSON attributes string, or null when the string is
    /// null.
    /// </summary>
    private string getProductIDFromJsonAttributes(string jsonAttributes) {
        string retVal = null;
        if (jsonAttributes != null) {
            JSONNode attributes = JSONNode.Parse(jsonAttributes);
            JSONNode productIDNode = attributes["product_id"];
            if (productIDNode != null && productIDNode.Value != null) {
                retVal = productIDNode.Value;
            }
        }
        return retVal;
    }

    public delegate void OnGetArrayCallBack(JSONArray jsonArray);
    /// <summary>
    /// Returns without calling back when no product id can be read. Errors and null results also
    /// skip the callback, so callers get it only with a parsed array.
    /// </summary>
    public void ReadProdcutVariantsFromServer(string popActionID, string jsonAttributes, OnGetArrayCallBack callBack)
    {
        string productID = getProductIDFromJsonAttributes(jsonAttributes);
        if (productID == null)
        {
            return;
        }
        string uriString = PRODUCT_VARIANTS_URI + "?product=" + productID;

        RestStore.Instance.SendJSONRequest(
        uriString,
        HTTPMethods.Get, null, null,
        (request, response) =>
        {
            if ((request != null) & (response != null))
            {
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(request, response, shouldCheckLogInFailure))
                {
                    return;
                }

                var dataString = response.DataAsText;
                var jsonArray = JSONNode.Parse(dataString).AsArray;

                if (callBack != null) {
                    callBack(jsonArray);
                }
            }
        });
    }

    public delegate void OnGetNodeCallBack(JSONNode jsonNode);
    /// <summary>
    /// The callback runs only on success, with the parsed item node. A null id or a failed request
    /// gives no callback.
    /// </summary>
    public void ReadPurchasableItemsFromServer(string purchasableItemID, OnGetNodeCallBack callBack)
    {
        if (purchasableItemID == null) { 
            return;
        }
        string uriString = PURCHASABLE_ITEMS_URI + "/" + purchasableItemID;

        RestStore.Instance.SendJSONRequest(
        uriString,
        HTTPMethods.Get, null, null,
        (request, response) =>
        {
            if ((request != null) & (response != null))
            {
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(request, response, shouldCheckLogInFailure))
                {
                    return;
                }
                 
                var dataString = response.DataAsText;
                var jsonNode = JSONNode.Parse(dataString);

                if (callBack != null) {
                    callBack(jsonNode);
                }
            }
        });
    }

    public delegate void OnUpdateCallBack();
    /// <summary>
    /// PUTs the hashtable serialised as JSON to the item's URL. The callback takes no arguments and
    /// runs only on success.
    /// </summary>
    public void UpdatePurchasableItemFromServer(string purchasableItemID, Hashtable updateValues, OnUpdateCallBack callBack)
    {
        if (purchasableItemID == null)
        {
            return;
        }
        string uriString = PURCHASABLE_ITEMS_URI + "/" + purchasableItemID;
        string jsonString = JsonMapper.ToJson(updateValues);

        RestStore.Instance.SendJSONRequest(
        uriString,
        HTTPMethods.Put, null, System.Text.Encoding.Default.GetBytes( jsonString ),
        (request, response) =>
        {
            if ((request != null) & (response != null))
            {
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(request, response, shouldCheckLogInFailure))
                {
                    return;
                }

                if (callBack != null)
                {
                    callBack();
                }
            }
        });
    }

    /// <summary>
    /// Hides the spinner before checking the result, so callers may show it before calling. The
    /// delegate runs only on success.
    /// </summary>
    public HTTPRequest GetWhoHasAccessList(string popId, OnRequestFinishedDelegate theDelegate)
    {
        string uriString = "https://api.peeppop.example/platform/access_control_entries" + string.Format(accessControlRequestQueryFormat, (int)Global.ACCESS_CONTROL_ENTRY_STATE.GRANTED + "," + (int)Global.ACCESS_CONTROL_ENTRY_STATE.APPROVED, popId);

        var req = RestStore.Instance.SendJSONRequest(
            uriString, 
            HTTPMethods.Get, null, null, 
            (request, response) =>
        {
            HideProcessingPopup();
            var shouldCheckLogInFailure = true;
            if (!HandleRequestError(request, response, shouldCheckLogInFailure))
            {
                return;
            }

            if (theDelegate != null)
            {
                theDelegate(request, response);
            }
        });

        return req;
    }

    /// <summary>
    /// Unlike GetWhoHasAccessList, the delegate runs on failure as well as success, so callers must
    /// check the response themselves.
    /// </summary>
    public HTTPRequest GetRequestAccessList(string popId, OnRequestFinishedDelegate theDelegate)
    {
        string uriString = "https://api.peeppop.example/platform/access_control_entries" + string.Format(accessControlRequestQueryFormat, (int)Global.ACCESS_CONTROL_ENTRY_STATE.REQUESTED, popId);

        var req = RestStore.Instance.SendJSONRequest(
            uriString,
            HTTPMethods.Get, null, null, 
            (request, response) =>
            {
                HideProcessingPopup();
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(request, response, shouldCheckLogInFailure))
                {
                    if (theDelegate != null)
                    {
                        theDelegate(request, response);
                    }
                    return;
                }

                if (theDelegate != null)
                {
                    theDelegate(request, response);
                }
            });

        return req;
    }

    public void RequestPopAccess(string primaryReferenceId)
    {
		RequestAccess("https://api.peeppop.example/platform/peeppop/1.0/pops", primaryReferenceId);
    }

    public void RequestPopActionAccess(string primaryReferenceId)
    {
        RequestAccess("https://api.peeppop.example/platform/peeppop/1.0/pop_actions", primaryReferenceId);
    }

    /// <summary>
    /// POSTs to "&lt;resource&gt;/&lt;id&gt;/request_access". A "Duplicate entry" error on this URL
    /// becomes the localized AlreadyRequestedAccess message in HandleRequestError.
    /// </summary>
    public void RequestAccess(string resourceUri, string primaryReferenceId)
    {
		ShowProcessingPopup();

        RestStore.Instance.SendJSONRequest(
            resourceUri + "/" + primaryReferenceId + "/request_access",
			HTTPMethods.Post, null, null,
            (request, response) =>
			{
				HideProcessingPopup();
				var shouldCheckLogInFailure = true;
				if (!HandleRequestError(request, response, shouldCheckLogInFailure))
				{
					return;
				}
                var dataString = response.DataAsText;
                ShowPopup(LanguageManager.Instance.Get("AccessSuccessfullyRequested"));
			});
    }

    /// <summary>
    /// Explicit entry ids, when given, take precedence over the ids read from items.
    /// </summary>
    public void ApproveAccessRequest(List<ShareSettingItem> items, OnRequestFinishedDelegate theDelegate, List<string> theAccessControlEntryIds = null)
    {
        ChangeAccessRequestEntriesStates(Global.ACCESS_CONTROL_ENTRY_STATE.APPROVED, items, theDelegate, theAccessControlEntryIds);
    }

    public void RejectAccessRequest(List<ShareSettingItem> items, OnRequestFinishedDelegate theDelegate, List<string> theAccessControlEntryIds = null)
    {
        ChangeAccessRequestEntriesStates(Global.ACCESS_CONTROL_ENTRY_STATE.REJECTED, items, theDelegate, theAccessControlEntryIds);
    }

    public void ApproveFriendRequest(string friendReqeustId, OnRequestFinishedDelegate theDelegate)
    {
        PerformFriendRequest(friendReqeustId, "accept", theDelegate);
    }

    public void RejectFriendRequest(string friendReqeustId, OnRequestFinishedDelegate theDelegate)
    {
        PerformFriendRequest(friendReqeustId, "reject", theDelegate);
    }

    public void GrantAccessRequest(List<ShareSettingItem> items, OnRequestFinishedDelegate theDelegate)
    {
        ChangeAccessRequestEntriesStates(Global.ACCESS_CONTROL_ENTRY_STATE.GRANTED, items, theDelegate);
    }

    public void RevokeAccess(List<ShareSettingItem> items, OnRequestFinishedDelegate theDelegate)
    {
        ChangeAccessRequestEntriesStates(Global.ACCESS_CONTROL_ENTRY_STATE.REVOKED, items, theDelegate);
    }

    /// <summary>
    /// Gets a JSON array of the users whose request failed. An empty array means every user was
    /// granted.
    /// </summary>
    public delegate void OnCreateAccessControlEntriesRequestFinishedDelegate(JsonData failedUsers);

    /// <summary>
    /// Coroutine started after the existing entries for the pop are fetched. For each user it looks
    /// for an entry with the same user. If found it PUTs to that entry; otherwise it POSTs a new
    /// one carrying resource, pop id and user. Both set state GRANTED. For example, 3 users with 1
    /// existing entry send 1 PUT and 2 POSTs, and the delegate fires once all 3 callbacks have
    /// counted in.
    /// </summary>
    public IEnumerator CreateAccessControlEntries(string popId, JsonData userArray, HTTPResponse gResponse, OnCreateAccessControlEntriesRequestFinishedDelegate theDelegate)
    {

        int count = userArray.Count;
        string accessControlEntriesJson = gResponse.DataAsText;
        JsonData existingAccessControlEntries = JsonMapper.ToObject(accessControlEntriesJson);

        int finishedCount = 0;
        JsonData failedUsers = new JsonData();
        failedUsers.SetJsonType(JsonType.Array);

        for (int i = 0; i < count; i++)
        {
            var user = userArray[i];

            var accessControlEntry = new JsonData();

            // if user already has entry, just update
            string entryId = null;
            // Linear scan of the existing entries for each user, comparing their ToString text.
            for (int j = 0; j < existingAccessControlEntries.Count; j++)
            {
                var existingAccessControlEntry = existingAccessControlEntries[j];
                var existingUser = existingAccessControlEntry["user"];

                if (existingUser != null) 
				{
					var existingUserId = existingUser.ToString();
					var userId = user.ToString ();
					if (string.Equals (existingUserId, userId)) 
					{
						entryId = existingAccessControlEntry ["access_control_entry_id"].ToString ();
						break;
					}
				}
            }

            var httpMethod = HTTPMethods.Put;
            var uriString = "https://api.peeppop.example/platform/access_control_entries";
            if (entryId == null)
            {
                accessControlEntry["resource"] = "e324020a-232b-4b5a-b70e-5c96d71addef";
                accessControlEntry["primary_reference_id"] = popId;
                accessControlEntry["user"] = user.ToString();

                httpMethod = HTTPMethods.Post;
            }
            else
            {
                uriString = uriString + "/" + entryId.ToString();
            }

            accessControlEntry["state"] = (int)(Global.ACCESS_CONTROL_ENTRY_STATE.GRANTED);
            var jsonString = JsonMapper.ToJson(accessControlEntry);
            var rawData = System.Text.Encoding.Default.GetBytes(jsonString);

            RestStore.Instance.SendJSONRequest(uriString, httpMethod, null, rawData, (request, response) =>
            {
                // Counted in every callback, whether it succeeded or failed, so the wait loop
                // below ends only when every request has answered.
                System.Threading.Interlocked.Add(ref finishedCount, 1);
                Debug.Log("Create access control entry finish count: " + finishedCount);
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(request, response, shouldCheckLogInFailure))
                {
                    failedUsers.Add(user);
                }
            });
        }

        // Polls every half second. With zero users, count is 0 and the loop is skipped.
        while (finishedCount != count)
        {
            yield return new WaitForSeconds(0.5f);
        }

        Debug.Log("Finished all create access control entry requests");
        HideProcessingPopup();

		if (theDelegate != null) 
		{
			theDelegate (failedUsers);
		}
    }

    /// <summary>
    /// Shows the spinner, then GETs the pop's existing entries and starts the coroutine above with
    /// that response. The spinner is hidden on a fetch error, on a null result, or by the coroutine
    /// when it ends.
    /// </summary>
    public void CreateAccessControlEntries(string popId, JsonData userArray, OnCreateAccessControlEntriesRequestFinishedDelegate theDelegate)
    {
        ShowProcessingPopup();

        RestStore.Instance.SendJSONRequest(
        "https://api.peeppop.example/platform/access_control_entries?resource=e324020a-232b-4b5a-b70e-5c96d71addef&primary_reference_id=" + popId,
		HTTPMethods.Get, null, null,
        (gRequest, gResponse) =>
        {
            if (gRequest != null && gResponse != null)
            {
                var shouldCheckLogInFailure = true;
				if (!HandleRequestError(gRequest, gResponse, shouldCheckLogInFailure)) 
				{
					HideProcessingPopup ();
					return;
				}

                StartCoroutine(CreateAccessControlEntries(popId, userArray, gResponse, theDelegate));
            }
            else
            {
                HideProcessingPopup();
            }
        });
    }

    /// <summary>
    /// Checks connectivity first. Offline shows a popup, hides the spinner and never calls the
    /// delegate. Online, the delegate gets the real request and response on success and (null,
    /// null) on failure, so callers tell the two apart by null.
    /// </summary>
    public void PerformFriendRequest(string friendRequestId, string action, OnRequestFinishedDelegate theDelegate)
    {
        ShowProcessingPopup();

        StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate(bool isConnected)
        {
            if (isConnected)
            {
                RestStore.Instance.SendJSONRequest(
                    "https://api.peeppop.example/platform/peeppop/1.0/friend_requests/" + friendRequestId + "/" + action,
                    HTTPMethods.Post, null, null,
                    (request, response) =>
                    {
                        HideProcessingPopup();
                        var shouldCheckLogInFailure = true;
                        if (HandleRequestError(request, response, shouldCheckLogInFailure))
                        {
                            if (theDelegate != null)
                            {
                                theDelegate(request, response);
                            }

                            return;
                        }

                        if (theDelegate != null)
                        {
                            theDelegate(null, null);
                        }
                    });
            }
            else
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                Spinner.Instance.Hide();
            }
        }));
    }

    /// <summary>
    /// With nothing selected it shows NoUserSelected and calls the delegate with (null, null).
    /// Otherwise it PUTs body {"state": n} to every listed entry in one request. For example, ids
    /// ["a","b"] become "access_control_entry_id[in]=a,b". Like PerformFriendRequest, a failure
    /// reaches the delegate as (null, null).
    /// </summary>
    public void ChangeAccessRequestEntriesStates(Global.ACCESS_CONTROL_ENTRY_STATE state, List<ShareSettingItem> items, OnRequestFinishedDelegate theDelegate, List<string> theAccessControlEntryIds = null)
    {
        if ((items == null || items.Count == 0) && (theAccessControlEntryIds == null || theAccessControlEntryIds.Count == 0))
        {
            ShowPopup(LanguageManager.Instance.Get("NoUserSelected"));

            if (theDelegate != null)
            {
                theDelegate(null, null);
            }

            return;
        }

        List<string> accessControlEntryIds = null;
        if (theAccessControlEntryIds != null)
        {
            accessControlEntryIds = theAccessControlEntryIds;
        }
        else
        {
            accessControlEntryIds = new List<string>();

            // Items without an attached entry, or whose entry id is null, are skipped.
            foreach (var item in items)
            {
                JSONNode accessControlEntry = item.accessControlEntry;
                if (accessControlEntry != null)
                {
                    var accessControlEntryId = accessControlEntry["access_control_entry_id"].Value;

                    if (accessControlEntryId != null)
                    {
                        accessControlEntryIds.Add(accessControlEntryId);
                    }
                }
            }
        }

        JSONClass postBody = new JSONClass();
        postBody.Add("state", new JSONData((int)state));
        // The body is built before the connectivity check so the closure below can reuse the
        // bytes.
        byte[] rawData = System.Text.Encoding.Default.GetBytes(postBody.ToString());

        ShowProcessingPopup();

        StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate(bool isConnected)
        {
            if (isConnected)
            {
                RestStore.Instance.SendJSONRequest(
                    "https://api.peeppop.example/platform/access_control_entries/?access_control_entry_id[in]=" + string.Join(",", accessControlEntryIds.ToArray()),
                    HTTPMethods.Put, null, rawData,
                    (request, response) =>
                    {
                        HideProcessingPopup();
                        var shouldCheckLogInFailure = true;
                        if (HandleRequestError(request, response, shouldCheckLogInFailure))
                        {
                            if (theDelegate != null)
                            {
                                theDelegate(request, response);
                            }

                            return;
                        }

                        if (theDelegate != null)
                        {
                            theDelegate(null, null);
                        }
                    });
            }
            else
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                Spinner.Instance.Hide();
            }
        }));
    }

    public void ConsumeProduct()
    {
        AndroidInAppBillingManager.Instance.Consume();
    }

    public void BuyProduct()
    {
        AndroidInAppBillingManager.Instance.Buy();
    }

    /// <summary>
    /// Builds {"payment_method": "google_products", "receipt-data": {package_name, product_id,
    /// token}} from the purchase. A null purchase does nothing.
    /// </summary>
    private void VerifyReceipt(GooglePurchase purchase)
    {
        if (purchase == null)
        {
            return;
        }

        Hashtable receiptData = new Hashtable();
        receiptData.Add("package_name", "com.cynero.peeppop");
        receiptData.Add("product_id", purchase.productId);
        receiptData.Add("token", purchase.purchaseToken);

        Hashtable postBody = new Hashtable();
        postBody.Add("payment_method", "google_products");
        postBody.Add("receipt-data", receiptData);

        VerifyReceipt(postBody);
    }

    private void VerifyReceipt(Hashtable postBody)
    {
        if (postBody == null)
        {
            return;
        }

        var json = JsonMapper.ToJson(postBody);
        var rawData = System.Text.Encoding.Default.GetBytes(json);

        // Posts to the extend endpoint of mCurrentPopId, so a pop must have been fetched by
        // GetPopFromServer first. Success is only logged.
        RestStore.Instance.SendJSONRequest(
            "https://api.peeppop.example/platform/peeppop/1.0/pops/" + mCurrentPopId + "/extend",
              HTTPMethods.Post, null, rawData,
            (theRequest, theResponse) =>
        {
            Debug.Log("Verify receipt finished");

            var shouldCheckLogInFailure = true;
            if (!HandleRequestError(theRequest, theResponse, shouldCheckLogInFailure))
            {
                HideProcessingPopup();
                return;
            }

            Debug.Log("Verified receipt with no error " + theResponse.DataAsText);
        });
    }

    /// <summary>
    /// Collects the payment processor item id of every variant of every product and initialises
    /// in-app purchasing with them when there is at least one. It then keeps the first product's
    /// first variant id in mProductId. The spinner is hidden on both the error and the success
    /// path.
    /// </summary>
    public void GetProductsFromServer()
    {
        ShowProcessingPopup();
        RestStore.Instance.SendJSONRequest(
            "https://api.peeppop.example/platform/products?application=YOUR_APPLICATION_ID&$expand=product_variants",
            HTTPMethods.Get, null, null,
            (theRequest, theResponse) =>
            {
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(theRequest, theResponse, shouldCheckLogInFailure))
                {
                    HideProcessingPopup();
                    return;
                }

                Debug.Log("Available products : " + theResponse.DataAsText);

                var availableProducts = theResponse.DataAsText;
                var products = JSONNode.Parse(availableProducts).AsArray;
                List<string> productIds = new List<string>();

                for (int i = 0; i < products.Count; i++)
                {
                    JSONNode product = products[i];
                    JSONArray productVariants = product["product_variants"].AsArray;

                    if (productVariants != null)
                    {
                        for (int j = 0; j < productVariants.Count; j++)
                        {
                            JSONNode productVariant = productVariants[j];
                            JSONNode productId = productVariant["payment_processor_item_id"];

                            if (productId != null)
                            {
                                productIds.Add(productId.Value);
                            }
                        }
                    }
                }

                if (productIds.Count > 0)
                {
                    InAppPurchaseManager.Instance.InitIAP(productIds.ToArray());
                }

                if (products != null && products.Count > 0)
                {
                    var product = products[0];
                    JSONArray productVariants = product["product_variants"].AsArray;

                    if (productVariants != null && productVariants.Count > 0)
                    {
                        var productVariant = productVariants[0];
                        var productId = productVariant["payment_processor_item_id"];

                        if (productId != null)
                        {
                            Debug.Log("Payment processor item id " + (string)productId);
                            mProductId = (string)productId;
                        }
                    }
                }
                HideProcessingPopup();
            });

    }

    /// <summary>
    /// Maps an action type to its URL segment. Any other value returns null, which string
    /// concatenation in CreateHistory treats as empty, leaving the path ending in a slash.
    /// </summary>
    string GetActionTypeUrlPart(Global.ACTION_TYPE theActionType)
    {
        if (theActionType == Global.ACTION_TYPE.CREATE) 
        {
            return "create";
        } 
        else if (theActionType == Global.ACTION_TYPE.LIKE) 
        {
            return "like";
        } 
        else if (theActionType == Global.ACTION_TYPE.VIEW) 
        {
            return "view";
        } 
        else if (theActionType == Global.ACTION_TYPE.INTERESTED) 
        {
            return "interested";
        } 
        else 
        {
            return null;
        }
    }

    public void GetLikeCountOfPop(string popId, OnRequestFinishedDelegate callback)
    {
        GetLikeCount("pops", popId, callback);
    }

    /// <summary>
    /// A null or empty resource or id returns without calling back. $select limits the response to
    /// view_count. On error the spinner is hidden and the callback is skipped.
    /// </summary>
    public void GetViewCount(string resource, string primaryReferenceId, OnRequestFinishedDelegate callback)
    {
        if (primaryReferenceId == null || string.Equals(primaryReferenceId, string.Empty) ||
            resource == null || string.Equals(resource, string.Empty))
        {
            return;
        }

        RestStore.Instance.SendJSONRequest(
            "https://api.peeppop.example/platform/peeppop/1.0//" + resource + "/" + primaryReferenceId + "?$select=view_count",
            HTTPMethods.Get, null, null,
            (theRequest, theResponse) =>
            {
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(theRequest, theResponse, shouldCheckLogInFailure))
                {
                    HideProcessingPopup();
                    return;
                }

                if (callback != null)
                {
                    callback(theRequest, theResponse);
                }
            });
    }

    /// <summary>
    /// Same shape as GetViewCount but selects like_count.
    /// </summary>
    public void GetLikeCount(string resource, string primaryReferenceId, OnRequestFinishedDelegate callback)
    {
        if (primaryReferenceId == null || string.Equals(primaryReferenceId, string.Empty) ||
            resource == null || string.Equals(resource, string.Empty))
        {
            return;
        }
                              
        RestStore.Instance.SendJSONRequest(
            "https://api.peeppop.example/platform/peeppop/1.0//" + resource + "/" + primaryReferenceId + "?$select=like_count",
            HTTPMethods.Get, null, null,
            (theRequest, theResponse) =>
            {
                var shouldCheckLogInFailure = true;
                if (!HandleRequestError(theRequest, theResponse, shouldCheckLogInFailure))
                {
                    HideProcessingPopup();
                    return;
                }

                if (callback != null)
                {
                    callback(theRequest, theResponse);
                }
            });

    }

    /// <summary>
    /// POSTs an empty body to "&lt;resource&gt;/&lt;id&gt;/&lt;action&gt;". The callback gets the
    /// raw result with no HandleRequestError check, so callers handle errors themselves.
    /// </summary>
    public void CreateHistory(string resourceName, string primaryReferenceId, Global.ACTION_TYPE theActionType, OnRequestFinishedDelegate callback)
    {
        if (resourceName == null || primaryReferenceId == null)
        {
            return;
        }

        var uriString = "https://api.peeppop.example/platform/peeppop/1.0/" + resourceName + "/" + primaryReferenceId + "/" + GetActionTypeUrlPart(theActionType);

        RestStore.Instance.SendJSONRequest(
            uriString,
            HTTPMethods.Post, null, null,
            (request, response) =>
            {
                if (callback != null)
                {
                    callback(request, response);
                }
            });
    }

    public void CreateHistory(string theResourceName, string theObjectId, Global.ACTION_TYPE theActionType)
    {
        CreateHistory(theResourceName, theObjectId, theActionType, null);
    }

    /// <summary>
    /// Puts the capture state back so a new search can start: auto-snap may capture again, no modal
    /// is showing, and the status is not_start.
    /// </summary>
    public void OnDismissModalViews()
    {

        RestartAutoCapture();
        ShowPanelsAtFourSides(true);
        showModalWindow = false;
        mSearchStatus = Main.SEARCH_STATUS.not_start;
    }

    /// <summary>
    /// Looks the button up by its object name, so renaming it in the scene silently disables this.
    /// </summary>
    void SetCreatePanelNextButtonInteractable(bool isInteractable)
    {
        var nextButton0 = GameObject.Find("Next Button 0");
        if (nextButton0 != null)
        {
            var button = nextButton0.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = isInteractable;
            }
        }
    }

    /// <summary>
    /// Returns true only when a path was stored and File.Delete did not throw. File.Delete does not
    /// throw when the file is already gone, so a stale path still counts as removed. The key is
    /// cleared only on that path.
    /// </summary>
    public bool RemoveAudioFromFile()
    {
        string audioClipFilePath = PlayerPrefs.GetString("audio_clip_file_path");
        if(audioClipFilePath != null && !string.Equals(audioClipFilePath, string.Empty))
        {
            try
            {
                Debug.Log(" try to delete from path " + audioClipFilePath);
                File.Delete(audioClipFilePath);
                PlayerPrefs.DeleteKey("audio_clip_file_path");
                return true;
            }
            catch (Exception ex)
            {
                Debug.Log("Delete audio exception " + ex.Message);
            }
        }

        return false;
    }

    /// <summary>
    /// Toggles recording. Starting returns null. Stopping assigns the clip to the audio source,
    /// saves it as WAV, stores its path for CreateMessageBoardMessagesPopAction, and returns that
    /// path. Callers tell start from stop by the null.
    /// </summary>
    public string RecordOrStopRecord()
    {
        if (mIsRecording)
        {
            mIsRecording = false;
            Debug.Log("Stop Recording audio");
            mRecorder.StopRecording();
            GetAudioSource().clip = mRecorder.Clip;
            if(ActionPanel.Instance != null)
                ActionPanel.Instance.mIsAudioFound = true;

            // save clip to disk for later loading
            string path = SavWav.Save2(string.Empty, mRecorder.Clip);
            Debug.Log("Audio clip Saved at path : " + path);
            if (path != null && !string.Equals(path, string.Empty))
            {
                PlayerPrefs.SetString("audio_clip_file_path", path);
                PlayerPrefs.Save();
            }

            return path;
        }
        else
        {
            mIsRecording = true;
            Debug.Log("Record audio");
            mRecorder.StartRecording(false, 60);
        }

        return null;
    }

    /// <summary>
    /// The root group never blocks raycasts. Each child group ignores its parent and copies the
    /// root's alpha, so children become visible and clickable together with the panel.
    /// </summary>
    public void SetArPanelHidden(bool isHidden)
    {
        if (mArPanel != null)
        {
            CanvasGroup canvasGroup = mArPanel.GetComponent<CanvasGroup>();
            canvasGroup.alpha = isHidden ? 0 : 1;
            canvasGroup.interactable = !isHidden;
            canvasGroup.blocksRaycasts = false;

            foreach (CanvasGroup group in mArPanel.GetComponentsInChildren<CanvasGroup>())
            {
                if (group != canvasGroup)
                {
                    group.alpha = canvasGroup.alpha;
                    group.interactable = !isHidden;
                    group.ignoreParentGroups = true;
                    group.blocksRaycasts = !isHidden;
                }
            }
        }
    }

    public void MarkerDetailButtonTapped()
    {
        Debug.Log("Marker detail clicked");
    }

    void OnInit(bool success, String error)
    {

    }

    /// <summary>
    /// Plays the finished clip immediately only when autoPlay is set.
    /// </summary>
    void OnRecordingFinish(AudioClip clip)
    {
        if (autoPlay)
        {
            GetAudioSource().clip = clip;
            GetAudioSource().Play();
        }
    }

    /// <summary>
    /// Pushes the prefab and marks a modal as showing. SearchButtonTapped still allows a capture in
    /// that state.
    /// </summary>
    public void ShowViewController(string path, NavigationController.OnGameObjectInstantiated theDelegate)
    {
        navigationController.PushGameObject(path, true, null, theDelegate);

        mSearchStatus = Main.SEARCH_STATUS.showing_modal_window;
		showModalWindow = true;
    }

    /// <summary>
    /// Alpha 0 makes the group non-interactive and transparent to clicks. Any other value, such as
    /// 0.5, leaves it interactive.
    /// </summary>
    private void SetCanvasGroupAlpha(GameObject go, float alpha)
    {
        if (go == null)
        {
            return;
        }

        // Looked up by type name string, so a null result just skips the update.
        CanvasGroup canvasGroup = go.GetComponent("CanvasGroup") as CanvasGroup;
        if (canvasGroup != null)
        {
            canvasGroup.alpha = alpha;
            canvasGroup.interactable = (alpha == 0) ? false : true;
            canvasGroup.blocksRaycasts = (alpha == 0) ? false : true;
        }
    }

    public void ShowPanelsAtFourSides(bool isShow)
    {
        ShowPanelsAtFourSides(isShow, true);
    }

    void ShowPanelsAtFourSides(bool isShow, bool includeViewFinder)
    {
        
    }

    /// <summary>
    /// Unity calls this on the camera after it renders, so the frame read here includes the
    /// rendered scene. Both flags are cleared so each request yields one capture.
    /// </summary>
    private void OnPostRender()
	{
        if (isInitiateCapture && isStartCaptureScreen)
        {

            CaptureScreenshotUsingReadPixels();

            isInitiateCapture = false;
            isStartCaptureScreen = false;
        }
    }

    /// <summary>
    /// Copies the full screen into an RGB24 texture with mipmaps; Apply uploads the pixels. In
    /// selfie mode the texture goes to the selfie controller. Otherwise, with no CropControl in the
    /// scene, the capture is dropped. The cropped image goes to autoSnap only when auto-snap is
    /// enabled and the search button was not pressed; otherwise it starts the pop search.
    /// </summary>
    public void CaptureScreenshotUsingReadPixels()
    {
        Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, true);

        tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        tex.Apply();

        // If this screenshot was taken from selfie scanner, go to selfie scanner's processing
        if (isSelfieMode) {
            var selfieScanner = GameObject.FindObjectOfType<SelfieViewController>();
            if (selfieScanner != null) {
                selfieScanner.OnFinishTakePhoto(tex);
            }
            return;
        }

        var cropControl = GameObject.FindObjectOfType<CropControl>();
        if (cropControl != null)
        {
            Texture2D cropped_tex = cropControl.Crop(tex);

            if (IsInAutoSnapMode() && !isSearchButtonClick) {
                if (autoSnap != null) {
                    autoSnap.OnAutoSnap(cropped_tex);
                }
            } else {
                ProcessCapturedImage(cropped_tex);
                isSearchButtonClick = false;
            }
        }
    }

    /// <summary>
    /// Opens the pop list with the screenshot set as soon as its prefab is created. It then saves
    /// the image to the device gallery unless the is_save_image_to_gallery preference exists and
    /// equals 0; a missing key means save.
    /// </summary>
    public void ProcessCapturedImage(Texture2D screenshot)
    {
        ShowViewController("Prefabs/PopListPanel", (gameObject)=>
        {
            PopList popList = gameObject.GetComponent<PopList>();
			popList.screenshot = screenshot;
        });

        bool should_save_image_to_gallery = true;

                if (PlayerPrefs.HasKey("is_save_image_to_gallery"))
                {
                    int should_save = PlayerPrefs.GetInt("is_save_image_to_gallery");
                    if (should_save == 0)
                    {
                        should_save_image_to_gallery = false;
                    }
                }
            
            if (should_save_image_to_gallery)
            {
                Debug.Log("Should save.");
                ScreenshotManager.SaveImage(screenshot, "talmeren_image", "../../../../DCIM/TalmeRen", "png");
            }
            else
            {
                Debug.Log("Should not save.");
            }
    }

    /// <summary>
    /// Waits frame by frame until unused assets are unloaded, then forces a garbage collection.
    /// </summary>
    IEnumerator CleanUp()
    {
        AsyncOperation op = Resources.UnloadUnusedAssets();
        while (!op.isDone)
        {
            yield return 0;
        }
        GC.Collect();
    }

    public void BlurScreen(bool isBlur)
    {
        if (mBlur != null)
        {
            mBlur.enabled = isBlur;
        }
    }

    /// <summary>
    /// Copies the size and rotation of the given rect onto the view finder and centres it before
    /// showing the texture.
    /// </summary>
    void SetViewFinderTexture(Texture2D tex, RectTransform theRectTransform)
    {
        var viewFinder = GameObject.Find("View Finder Main");
        if (viewFinder != null)
        {
            RawImage rawImage = viewFinder.GetComponent<RawImage>();
            if (rawImage != null)
            {
                RectTransform rectTransform = viewFinder.GetComponent<RectTransform>();
                rectTransform.sizeDelta = theRectTransform.sizeDelta;
                rectTransform.eulerAngles = theRectTransform.eulerAngles;
                rectTransform.anchoredPosition = new Vector2(0, 0);

                rawImage.texture = tex;
            }
        }
    }

    void SetViewFinderTexture(Texture2D tex)
    {
        var viewFinder = GameObject.Find("View Finder Main");
        if (viewFinder != null)
        {
            RawImage rawImage = viewFinder.GetComponent<RawImage>();
            if (rawImage != null)
            {
                rawImage.texture = tex;
            }
        }
    }

    /// <summary>
    /// Waits two seconds, then calls EnableAr(false).
    /// </summary>
    IEnumerator CheckAr()
    {
        yield return new WaitForSeconds(2f);
        EnableAr(false);
    }

	public void EnableAr(bool isEnable)
	{
	}

    /// <summary>
    /// After the delay, resets the modal and search state and clears ActionPanel's audio flag. It
    /// reads ActionPanel.Instance directly, so that panel must exist by then.
    /// </summary>
    IEnumerator DismissModalWindowAfterSeconds(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        showModalWindow = false;
        mSearchStatus = Main.SEARCH_STATUS.not_start;
        ActionPanel.Instance.mIsAudioFound = false;
        ShowPanelsAtFourSides(true);
    }

    IEnumerator LoadAudio(String path)
    {
        if (!path.StartsWith("file://"))
        {
            path = path.Insert(0, "file://");
        }

        Debug.Log("Load audio from path : " + path);
        WWW www = new WWW(path);

        AudioClip clip = www.audioClip;

        while (!clip.isReadyToPlay)
        {
            yield return www;
        }

        GetAudioSource().clip = clip;
        Debug.Log("Finished load audio!!");
    }

    public void Play()
    {

    }

    /// <summary>
    /// Tells any open CreatePanel the pop was created and flags My Pops for a refresh on the Main
    /// found in the scene.
    /// </summary>
    void OnCreatePopRequestFinished(HTTPRequest request, HTTPResponse response)
    {

        var panel = GameObject.FindObjectOfType<CreatePanel>();
        if (panel != null)
        {
            panel.DidCreatePopSuccessfully();
        }
        var main = GameObject.FindObjectOfType<Main>();

        main.shouldRefreshMyPops = true;
    }

    /// <summary>
    /// Notifies the create panel, hides the spinner, then refetches the pop whose id was stored as
    /// current_pop_id.
    /// </summary>
    void OnCreatePopActionRequestFinished(HTTPRequest request, HTTPResponse response)
    {
        var jsonString = response.DataAsText; 
        Debug.Log("on create pop action request finish json string : " + jsonString);

        CreatePanel panel = GameObject.FindObjectOfType<CreatePanel>();
        if (panel != null)
        {
            panel.DidCreatePopActionSuccessfully();
        }

        HideProcessingPopup();

        GetPopFromServer(PlayerPrefs.GetString("current_pop_id"));
    }
    /// <summary>
    /// The pop query returns an array, so the first element is read. Its pop_id becomes
    /// mCurrentPopId, which VerifyReceipt uses later.
    /// </summary>
    void OnGetPopRequestFinished(HTTPRequest request, HTTPResponse response)
    {
        var jsonString = response.DataAsText;
        JSONNode json = JSONNode.Parse(jsonString)[0];

        mCurrentPopId = json["pop_id"];
        JSONNode popActionsNode = json["pop_pop_actions"];
        JSONArray popPopActionsArray = popActionsNode.AsArray;

        HideProcessingPopup();
    }

    /// <summary>
    /// The component and its handlers are added only once. Later calls just reload the page into
    /// the cached view.
    /// </summary>
    public void ShowWebView()
    {
        Debug.Log("Show Web View");
        _webView = GetComponent<UniWebView>();
        if (_webView == null)
        {
            _webView = gameObject.AddComponent<UniWebView>();
            _webView.OnReceivedMessage += OnReceivedMessage;
            _webView.OnLoadComplete += OnLoadComplete;
            _webView.OnWebViewShouldClose += OnWebViewShouldClose;
            _webView.OnEvalJavaScriptFinished += OnEvalJavaScriptFinished;
            _webView.InsetsForScreenOreitation += InsetsForScreenOrientation;
        }

        _webView.url = "http://dev.peeppop.example/survey/survey2.html";
        _webView.Load();
    }

    /// <summary>
    /// Reads the first element of the version list. It joins "major.minor" and adds ".build" when
    /// present, e.g. 1, 0, 66 gives "1.0.66", and compares that with the APK's version name.
    /// System.Version compares each part as a number, so 1.0.10 is newer than 1.0.9. A newer server
    /// version offers a popup whose tick starts DidClickVersionPopup. System.Version throws on
    /// strings it cannot parse.
    /// </summary>
    void OnVersionRequestFinished(HTTPRequest request, HTTPResponse response)
    {
        showModalWindow = false;
        var jsonString = response.DataAsText;
        if (jsonString != null && jsonString.Length > 0)
        {
            JSONNode json = JSONNode.Parse(jsonString);
            JSONNode version = json[0];
            string major_version_number = version["major_version_number"].Value;
            string minor_version_number = version["minor_version_number"].Value;
            string build_number = version["build_number"].Value;
            string active = version["active"].Value;
            binaryUrl = version["binary_url"].Value;
            installerUrl = version["installer_url"].Value;
			Debug.Log ("json: " + json.Value);
            Debug.Log("major version: " + major_version_number);
            Debug.Log("minor version: " + minor_version_number);
            Debug.Log("build number: " + build_number);

            string full_version = null;
            if (major_version_number != null && major_version_number.Length > 0 && minor_version_number != null && minor_version_number.Length > 0) {
                full_version = major_version_number + "." + minor_version_number;
                if (build_number != null && build_number.Length > 0) {
                    full_version += "." + build_number;
                }
                Debug.Log("full version: " + full_version);
            }
            Debug.Log("active: " + active);
            Debug.Log("binary url: " + binaryUrl);
            Debug.Log("installer url: " + installerUrl);

            string nativeVersion = null;

            nativeVersion = mApkVersion.versionName;

            if (full_version != null && nativeVersion != null) {
                mServerVersion = full_version;

                Debug.Log("Bundle Version: " + nativeVersion);
                System.Version appVersion = new System.Version(full_version);
                System.Version localVersion = new System.Version(nativeVersion);

                var ret = appVersion.CompareTo(localVersion);
                if (ret > 0) 
				{
                    Debug.Log("Server version greater");
                    Popup.Alloc().Init("A newer version (v." + full_version + ") is available. (Current version - v." + nativeVersion + ")\nPlease tap tick to install the latest version.", true, (index) =>
                    {
                        DidClickVersionPopup();
                    });
				} 
				else if (ret < 0) 
				{
                    Debug.Log("Local version greater");
				} 
				else 
				{
                    Debug.Log("Version equal");
				}

            } else {
                mServerVersion = null;
            }

        }
    }

    /// <summary>
    /// When the token refresh fails and logout is requested, the user is logged out. Every spinner
    /// and processing popup is cleared either way.
    /// </summary>
    public void OnReauthenticateFailed(HTTPRequest request, HTTPResponse response, bool shouldLogout)
    {
        Debug.Log("Main on refresh Token failed");

        if (shouldLogout) {
            LoginManager.Instance.Logout();
        }
        HideAllProcessingPopups();
    }

    private void HandleErrorRequest(HTTPRequest request, HTTPResponse response)
    {}

    /// <summary>
    /// Returns true only for a non-null response whose status is not 4xx or 5xx. Timeouts show
    /// their own popup whatever the flag says and return false. Aborted requests fail silently.
    /// Other errors collect a description and, when the flag is true, are routed to logout,
    /// suppressed, or shown as a localized popup. Callers in this class pass true.
    /// </summary>
    public bool HandleRequestError(HTTPRequest request, HTTPResponse response, bool theShouldShowPopup = true)
    {
        switch (request.State)
        {
            case HTTPRequestStates.ConnectionTimedOut:
                Popup.Alloc().Init(LanguageManager.Instance.Get("ConnectionTimedOut"), true, null);
                return false;

            case HTTPRequestStates.TimedOut:
                Popup.Alloc().Init(LanguageManager.Instance.Get("RequestTimedOut"), true, null);
                return false;

            case HTTPRequestStates.Aborted:
                return false;
        };

        var errorDescription = string.Empty;
        var isError = false;
        if (response == null)
        {
            isError = true;
            // A null response with an unreachable-network or unknown-host exception is reported as
            // the localized offline message; any other exception is shown as its text.
            if (request != null && request.Exception != null)
            {
                if (request.Exception.ToString().Contains("Network is unreachable") || request.Exception.ToString().Contains("No such host is known"))
                {
                    errorDescription = LanguageManager.Instance.Get("OfflineMessage");
                }
                else
                {
                    errorDescription = request.Exception.ToString();
                }
            }
        }
        else
        {
            // The status code is compared as decimal text, so 404 and 503 count as errors while
            // 2xx and 3xx do not.
            var responseStatusCode = response.StatusCode.ToString();

            if (responseStatusCode.StartsWith("4") || responseStatusCode.StartsWith("5"))
            {
                isError = true;
                var dataString = response.DataAsText;

                // error_description is preferred, with error as fallback. A body that is not JSON
                // is shown raw, and an empty body gets the generic FailPerformAction text.
                var resultJSON = JSON.Parse(dataString);
                if (resultJSON != null)
                {
                    var errorDescriptionNode = resultJSON["error_description"];
                    if (errorDescriptionNode != null)
                    {
                        errorDescription = errorDescriptionNode.Value;
                    }

                    if (string.Equals(errorDescription, string.Empty))
                    {
                        var errorNode = resultJSON["error"];
                        if (errorNode != null)
                        {
                            errorDescription = errorNode.Value;
                        }
                    }
                }
                else if (dataString != null && !string.Equals(dataString, string.Empty))
                {
                    errorDescription = dataString;
                }
                else
                {
                    errorDescription = LanguageManager.Instance.Get("FailPerformAction");
                }
            }
        }

        if (isError && theShouldShowPopup)
        {
            var shouldShowPopup = false;
            // invalid_grant logs the user out with no popup.
            if (string.Equals(errorDescription, "invalid_grant"))
            {
                LoginManager.Instance.Logout();
            }
            else if (!request.Uri.AbsoluteUri.Contains("devices") || !errorDescription.Contains("Duplicate entry"))
            {
                if (string.Equals(errorDescription, "Cannot authenticate user.") ||
                    string.Equals(errorDescription, "Invalid refresh token."))
                {
                    LoginManager.Instance.Logout();
                }
                else if (string.Equals(errorDescription, "The credentials cannot be authenticated."))
                {
                    errorDescription = LanguageManager.Instance.Get("InvalidCredentials");
                    shouldShowPopup = true;
                }
                else
                {
                    shouldShowPopup = true;
                }
            }

            if (shouldShowPopup)
            {
                // Replaces the server text with a localized message that includes the number after
                // "Feature count: ". For example, "... Feature count: 12" gives 12 to
                // TooLittleFeaturesMessageFormat. Int32.Parse needs only digits after that label.
                if (errorDescription.Contains("too little searchable features"))
                {
                    var featureCountString = "Feature count: ";
                    var indexFeatureCount = errorDescription.IndexOf(featureCountString);
                    var numFeaturesString = errorDescription.Substring(indexFeatureCount + featureCountString.Length);
                    if (numFeaturesString != null)
                    {
                        var num = Int32.Parse(numFeaturesString);
                        errorDescription = string.Format(LanguageManager.Instance.Get("TooLittleFeaturesMessageFormat"), num);
                    }
                }

                if (errorDescription.Contains("read timeout at"))
                {
                    errorDescription = LanguageManager.Instance.Get("ServerDown");
                }

                // A duplicate access request gets the localized "already requested" wording
                // instead of the raw server text.
                if (request.Uri.AbsoluteUri.Contains("request_access") &&
                    errorDescription.Contains("Duplicate entry"))
                {
                    errorDescription = LanguageManager.Instance.Get("AlreadyRequestedAccess");
                }

                var message = LanguageManager.Instance.Get("Error") + errorDescription;
                Popup.Alloc().Init(message, true, null);
            }
        }

        // if true, the API request was successful
        return !isError;
    }

    void HandleErrorResponse(HTTPResponse resp)
    {
    }

    /// <summary>
    /// Queries the pop list filtered by pop_id with the same $expand as GetSinglePopFromServer. On
    /// success it marks a modal as showing and stores the first result through
    /// OnGetPopRequestFinished.
    /// </summary>
    public void GetPopFromServer(string popId)
    {
        ShowProcessingPopup();
        RestStore.Instance.SendJSONRequest(
            "https://api.peeppop.example/platform/peeppop/1.0/pops?$expand=pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/owner/profile_image/file,owner/profile_image/file,pop_images/image/file,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content&pop_id=" + popId,
            HTTPMethods.Get, null, null,
        (request, response) =>
        {
            var shouldCheckLogInFailure = true;
            if (!HandleRequestError(request, response, shouldCheckLogInFailure))
            {
				HideProcessingPopup();
				return;
            }

			showModalWindow = true;
			OnGetPopRequestFinished(request, response);
        });
    }

    /// <summary>
    /// Maps fixed image target names to ids "0" to "12"; any other name gives null. The names are
    /// all different, so at most one branch assigns.
    /// </summary>
    string MarkerIdForTrackableName(string trackableName)
    {
        string marker_id = null;

        if (string.Equals(trackableName, "ImageTarget1"))
        {
            marker_id = "0";
        }

        if (string.Equals(trackableName, "ImageTarget2"))
        {
            marker_id = "1";
        }

        if (string.Equals(trackableName, "ImageTarget3"))
        {
            marker_id = "2";
        }

        if (string.Equals(trackableName, "ImageTarget4"))
        {
            marker_id = "3";
        }

        if (string.Equals(trackableName, "ImageTarget5"))
        {
            marker_id = "4";
        }

        if (string.Equals(trackableName, "ImageTarget(moive)"))
        {
            marker_id = "5";
        }

        if (string.Equals(trackableName, "ImageTarget(moive1)"))
        {
            marker_id = "6";
        }

        if (string.Equals(trackableName, "ImageTarget(moive2)"))
        {
            marker_id = "7";
        }

        if (string.Equals(trackableName, "ImageTarget(moive3)"))
        {
            marker_id = "8";
        }

        if (string.Equals(trackableName, "ImageTarget(moive4)"))
        {
            marker_id = "9";
        }

        if (string.Equals(trackableName, "ImageTarget(moive5)"))
        {
            marker_id = "10";
        }

        if (string.Equals(trackableName, "ImageTarget(egg_main)"))
        {
            marker_id = "11";
        }

        if (string.Equals(trackableName, "ImageTarget(card)"))
        {
            marker_id = "12";
        }

        return marker_id;
    }

    /// <summary>
    /// A successful purchase is sent on to the server as a receipt for the current pop.
    /// </summary>
    public void OnPurchaseSucceeded(GooglePurchase purchase)
    {
        VerifyReceipt(purchase);
    }

    void OnReceivedMessage(UniWebView webView, UniWebViewMessage message)
    {
        Debug.Log(message.rawMessage);
    }

    /// <summary>
    /// Shows the page only when it loaded. The delay coroutine started after it only waits.
    /// </summary>
    void OnLoadComplete(UniWebView webView, bool success, string errorMessage)
    {
        if (success)
        {
            webView.Show();

            StartCoroutine(ShowPopupAfterDelay(6.0f));

        }
        else
        {
            Debug.Log("Something wrong in webview loading: " + errorMessage);
        }
    }

    IEnumerator ShowPopupAfterDelay(float sec)
    {
        yield return new WaitForSeconds(sec);
    }

    /// <summary>
    /// Allows closing only for the cached view and clears the cache, so the next ShowWebView builds
    /// a fresh component.
    /// </summary>
    bool OnWebViewShouldClose(UniWebView webView)
    {
        if (webView == _webView)
        {
            _webView = null;
            return true;
        }
        return false;
    }

    void OnEvalJavaScriptFinished(UniWebView webView, string result)
    {
    }

    /// <summary>
    /// Both orientations return zero insets, so the view fills the screen.
    /// </summary>
    UniWebViewEdgeInsets InsetsForScreenOrientation(UniWebView webView, UniWebViewOrientation orientation)
    {
        int heightOffset = 0;
        if (orientation == UniWebViewOrientation.Portrait)
        {
            //Set adjustment for portrait
            return new UniWebViewEdgeInsets(0, 0, heightOffset, 0);
        }
        else
        {
            //Set adjustment for landscape
            return new UniWebViewEdgeInsets(0, 0, heightOffset, 0);
        }
    }

    /// <summary>
    /// Android only. The drag threshold scales with the canvas, e.g. a scale factor of 2.5 gives
    /// (int)12.5 = 12 pixels instead of the fixed 5.
    /// </summary>
    void SetDragThresholdAccordingToCanvasScaleFactor()
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            var eventSystem = GameObject.FindObjectOfType<EventSystem>();

            var canvasGameObject = GameObject.Find("Canvas");
            Canvas canvas = canvasGameObject.GetComponent<Canvas>();

            if (eventSystem != null && canvas != null)
            {
                eventSystem.pixelDragThreshold = (int)(5f * canvas.scaleFactor);
                Debug.Log("Setting the drag threshold according to canvas scale factor " + eventSystem.pixelDragThreshold);
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly: it returns once a controller exists. The first call reuses or adds
    /// the component, attaches the "Canvas" canvas, and starts with the tab bar if an access token
    /// is stored, otherwise with the login panel. Calling PushTabBar from here does not recurse,
    /// because the field is already set when PushTabBar calls back in.
    /// </summary>
    private void InitNavigationController()
    {
        if (this.navigationController != null)
        {
            return;
        }

        if (this.navigationController == null)
        {
            navigationController = this.gameObject.GetComponent<NavigationController>();
            if (navigationController == null)
            {
                navigationController = this.gameObject.AddComponent<NavigationController>();
            }
        }

        if (navigationController != null)
        {

            var canvasGameObject = GameObject.Find("Canvas");
            navigationController.canvas = (canvasGameObject != null) ? canvasGameObject.GetComponent<Canvas>() : null;

            if (PlayerPrefs.HasKey("access_token"))
            {
                PushTabBar();
            }
            else
            {
                navigationController.SetRootGameObject("Prefabs/LoginPanelV2");
            }
        }
    }
    
    /// <summary>
    /// Replaces the whole navigation stack with the tab bar, e.g. after login.
    /// </summary>
    public void PushTabBar()
    {
        InitNavigationController();

        var paths = new List<string>();
        paths.Add("Prefabs/TabBar");

        if (navigationController != null)
        {
            navigationController.SetGameObjects(paths, true);
        }
    }

    /// <summary>
    /// The trackable name is mapped back to a marker id and removed. Unknown names map to null,
    /// which the list does not contain.
    /// </summary>
    public void OnTrackingLost(TrackableBehaviour trackableBehaviour)
    {
        if (mCurrentMarkerIds != null)
        {
            string marker_id = MarkerIdForTrackableName(trackableBehaviour.name);
            if (mCurrentMarkerIds.Contains(marker_id))
            {
                mCurrentMarkerIds.Remove(marker_id);
            }
        }
    }

    public void OnTrackingFound(TrackableBehaviour trackableBehaviour)
    {

    }

    public bool IsInInitiateCapture()
    {
        return isInitiateCapture;
    }

    public void SetInInitiateCapture(bool initiateCapture)
    {
        isInitiateCapture = initiateCapture;
    }

    public void SetAutoSnapInterface(IAutoSnap autoSnapInterface) {
        autoSnap = autoSnapInterface;
    }

    /// <summary>
    /// Implemented by whatever handles auto-snap captures. It receives the cropped texture from
    /// CaptureScreenshotUsingReadPixels.
    /// </summary>
    public interface IAutoSnap {
        void OnAutoSnap(Texture2D screenshot);
    }

    private static Main mInstance;

    /// <summary>
    /// Found lazily on Camera.main, the camera tagged MainCamera. While no Main is found there,
    /// each access looks it up again and returns null.
    /// </summary>
    public static Main Instance
    {
        get
        {
            if (mInstance == null)
            {
                mInstance = Camera.main.GetComponent<Main>();
            }
            return mInstance;
        }
    }

    Vector3 mDirection;
    Quaternion mRotation;

    public bool isSelfieMode = false;

    /// <summary>
    /// Auto-snap is on only when the stored enable_auto_snap value is exactly 1. A missing key
    /// defaults to 0, and any other value such as 2 counts as off.
    /// </summary>
    public bool IsInAutoSnapMode()
    {
        int enable_auto_snap = PlayerPrefs.GetInt("enable_auto_snap", 0);
        if (enable_auto_snap == 1) {
            return true;
        }
        return false;
    }

	public bool IsSearchButtonClick() {
		return isSearchButtonClick;
	}
}

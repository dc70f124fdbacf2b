/*
 * Drives a three-step form for creating a rich image pop: a video, a text and, for some users, a
 * priced item. The step buttons and Next switch the visible sub-views through ChangeStep. The
 * native picker reports the chosen video through events that are subscribed only while the view is
 * enabled. Submission builds one pop action per part, collects them after the share panel is
 * pushed, and hands them to its ShareViewController in create mode, whose finish delegate creates
 * the pop with the chosen share options.
 */
using System;
using System.IO;
using ImageVideoContactPicker;
using LitJson;
using UnityEngine;
using UnityEngine.UI;

public class RichImageFillInContentViewController : ViewController {

    private enum CREATE_RICH_IMAGE_STEP
    {
        video,
        text,
        buy_something
    }

    /// <summary>
    /// When true, the buy step and buy action are offered even to user type 0.
    /// </summary>
    private bool isTestBuyButton;

    public InputField priceInputField;
    public InputField productDescriptionInputField;
    public InputField textInputField;
    public Text pointerText;
    public Text currencyText;
    public Text fileSizeText;
    public RectTransform stepSelectorRectTransform;

    public GameObject buySomethingView;
    public GameObject textView;
    public GameObject videoView;

    public GameObject buySwitchGameObject;

    /// <summary>
    /// Starts at video, the enum's first value, until ChangeStep sets it.
    /// </summary>
    private CREATE_RICH_IMAGE_STEP _currentStep;
    public Text textPanelActionButtonText;
    public Button textPanelActionButton;
    private string _videoPath;
    /// <summary>
    /// Read in Init: 0 hides the buy step unless isTestBuyButton is set, and 1 allows the buy
    /// action on submit.
    /// </summary>
    private int _userType;

    /// <summary>
    /// Must run before Next or Submit are used, since _userType is read only here. For user type 0,
    /// the buy button is found by its scene name and hidden, and the text step's button becomes
    /// Submit because there is no further step.
    /// </summary>
    public void Init() {

        _userType = PlayerPrefs.GetInt(USER_SETTINGS.user_type.ToString());

        if (_userType == 0 && !isTestBuyButton) {
            GameObject buySomethingButton = GameObject.Find("Button (Buy Something)");
            if (buySomethingButton != null) {
                buySomethingButton.SetActive(false);
            }
            textPanelActionButtonText.text = "Submit";
        }

    }

    /// <summary>
    /// Picker events are handled only while this view is enabled; OnDisable removes the same
    /// handlers, so a hidden view receives no callbacks.
    /// </summary>
    void OnEnable()
    {
        PickerEventListener.onVideoSelect += OnVideoSelect;
        PickerEventListener.onError += OnError;
        PickerEventListener.onCancel += OnCancel;
    }

    void OnDisable()
    {
        PickerEventListener.onVideoSelect -= OnVideoSelect;
        PickerEventListener.onError -= OnError;
        PickerEventListener.onCancel -= OnCancel;
    }

    public void SubmitButtonTapped()
    {
        Debug.Log("Submit Button Tapped. price: " +priceInputField.text+ ", product description: " + productDescriptionInputField.text); 

        // Nothing is submitted while the price field is empty, whatever the user type.
        if (priceInputField.text == null || priceInputField.text == String.Empty)
            return;

        Main main = Camera.main.GetComponent<Main>();

        // video
        JsonData videoPopActions = new JsonData();
        // The video file is read and encoded here, before the share panel is pushed; with no video
        // selected, the pop_action value is null.
        videoPopActions["pop_action"] = CreateVideoPopAction(_videoPath);

        // text
        JsonData textPopActions = new JsonData();
        textPopActions["pop_action"] = CreateTextPopAction();

        // switch to sharepanel
        navigationController.PushGameObject("Prefabs/SharePanel", true, null, delegate (GameObject gameObject) {
            ShareViewController shareViewController = gameObject.GetComponent<ShareViewController>();
            if (shareViewController != null) {

                // Runs once the share panel exists; the action list is built in the order video,
                // text, then buy.
                JsonData popActions = new JsonData();

                popActions.Add(videoPopActions);
                popActions.Add(textPopActions);

                // buy something
                if (_userType == 1 || isTestBuyButton) {
                    if (buySwitchGameObject != null) {
                        Switch buySwitch = buySwitchGameObject.GetComponent<Switch>();
                        if (buySwitch.on) {
                            JsonData buySomethingPopActions = new JsonData();
                            buySomethingPopActions["pop_action"] = CreateBuySomethingPopAction();

                            popActions.Add(buySomethingPopActions);
                        }
                    }

                }

                shareViewController.popPopActions = popActions;
                shareViewController.sharePopType = Main.POP_TYPE.rich_image;
                // Create mode hands back the chosen share options; the pop is created with them.
                shareViewController.onFinishSelectShareOptionsDelegate = delegate(ShareViewController vc, JsonData permitted, bool isPublic, bool isShared) {
                    vc.CreatePop(vc.sharePopType, vc.popPopActions, permitted, isShared, isPublic, null, null);
                };
                shareViewController.shareViewControllerMode = ShareViewController.SHARE_VIEW_CONTROLLER_MODE.CREATE;
            }

        });
    }

    JsonData CreateBuySomethingPopAction()
    {
        JsonData buySomethingPopAction = new JsonData();
        buySomethingPopAction["pop_action_type"] = "1772757a-dd99-481f-ae77-687643529923";
        // json_attributes is a string in which the price goes in unquoted as a number and the
        // whole object is wrapped in extra quote characters. For example, price 5, currency USD
        // and description Mug give "{"price":5,"currency":"USD","description":"Mug"}" with the
        // surrounding quotes kept.
        buySomethingPopAction["json_attributes"] = String.Format("\"{{\"price\":{0},\"currency\":\"{1}\",\"description\":\"{2}\"}}\"", priceInputField.text, currencyText.text, productDescriptionInputField.text);
        buySomethingPopAction[POPS_FIELDS.owner.ToString()] = PlayerPrefs.GetString(USER_SETTINGS.username.ToString());

        return buySomethingPopAction;
    }

    /// <summary>
    /// Only a .mov ending, in any letter case, maps to video/quicktime; every other extension is
    /// sent as video/mp4.
    /// </summary>
    private string GetMimeType(string videoPath) {
        
        string mimeType = "video/mp4";
        
        if (videoPath.ToLower().EndsWith(".mov"))
        {
            mimeType = "video/quicktime";
        }
        
        return mimeType;
    }

    JsonData CreateVideoPopAction(string videoPath)
    {
        if (videoPath == null)
            return null;

        JsonData fileInnerData = new JsonData();

        // Takes the text after the last slash; with no slash, LastIndexOf gives -1, so index 0
        // keeps the whole path. For "/media/Clip.MOV" the name is "Clip.MOV", sent as "clip.mov".
        int index = videoPath.LastIndexOf("/") + 1;
        string fileName = videoPath.Substring(index, videoPath.Length - index);

        byte[] videoBytes = File.ReadAllBytes(videoPath);
        if (videoBytes == null)
        {
            Debug.Log("video bytes is null");
            return null;
        }

        // Embeds the file as a MIME-style part in one string: content type, attachment name and
        // transfer-encoding headers, a blank line, then the base64 bytes.
        fileInnerData["file_url"] = String.Format("Content-Type:{0}\r\nContent-Disposition:attachment;filename={1}\r\nContent-Transfer-Encoding: base64\r\n\r\n{2}", GetMimeType(videoPath), fileName.ToLower(), Convert.ToBase64String(videoBytes));

        JsonData fileData = new JsonData();
        fileData["file"] = fileInnerData;

        JsonData videoData = new JsonData();
        videoData.Add(fileData);

        JsonData lastEditData = new JsonData();
        lastEditData["pop_action_files"] = videoData;
        lastEditData["pop_action_type"] = "75f4e795-8859-48a7-b85d-8b99ce6afa83";
        lastEditData[POPS_FIELDS.owner.ToString()] = PlayerPrefs.GetString(USER_SETTINGS.username.ToString());
        
        return lastEditData;

    }
    
    JsonData CreateTextPopAction()
    {
        JsonData textData = new JsonData();

        textData["pop_action_type"] = "5b05d11f-a3b5-47dc-b4e8-45bb9187c30c";
        // The text is inserted as typed, so hello gives {"text":"hello"}.
        textData ["json_attributes"] = String.Format("{{\"text\":\"{0}\"}}", textInputField.text);
        textData[POPS_FIELDS.owner.ToString()] = PlayerPrefs.GetString(USER_SETTINGS.username.ToString());

        return textData;
    }

    #region buttons

    public void BackButtonTapped()
    {

        navigationController.PopGameObject(true);
    }

    public void CloseButtonTapped()
    {
        BackButtonTapped();
    }

    private void SetActive(GameObject gameObject, bool isActive) {
        if (gameObject != null) {
            gameObject.SetActive(isActive);
        }
    }

    /// <summary>
    /// Zeroing the X of offsetMin and offsetMax puts the view's left and right edges on its
    /// anchors, so it spans their full width; vertical offsets are kept.
    /// </summary>
    private void SetLeftRight(GameObject gameObject) {

        RectTransform rectTransform = gameObject.GetComponent<RectTransform>();

        if (rectTransform != null) {
            rectTransform.offsetMax = new Vector2(0, rectTransform.offsetMax.y);
            rectTransform.offsetMin = new Vector2(0, rectTransform.offsetMin.y);
        }

    }

    /// <summary>
    /// Shows only the sub-view for the given step, sets the pointer label, moves the step selector
    /// on X and records the step for NextButtonTapped.
    /// </summary>
    private void ChangeStep(CREATE_RICH_IMAGE_STEP theStep)
    {
        _currentStep = theStep;

        float stepSelectorPosX = 0.0f;
        if (theStep == CREATE_RICH_IMAGE_STEP.video)
        {
            if (pointerText != null)
                pointerText.text = "Video";
            stepSelectorPosX = -290;
            SetActive(buySomethingView, false);
            SetActive(textView, false);
            SetActive(videoView, true);
            SetLeftRight(videoView);
        }

        if (theStep == CREATE_RICH_IMAGE_STEP.text)
        {
            if (pointerText != null)
                pointerText.text = "Text";
            stepSelectorPosX = -436;

            SetActive(buySomethingView, false);
            SetActive(textView, true);
            SetActive(videoView, false);
            SetLeftRight(textView);
        }

        if (theStep == CREATE_RICH_IMAGE_STEP.buy_something)
        {
            if (pointerText != null)
                pointerText.text = "Buy Something";
            stepSelectorPosX = -582;
            SetActive(buySomethingView, true);
            SetActive(textView, false);
            SetActive(videoView, false);
            SetLeftRight(buySomethingView);
        }

        stepSelectorRectTransform.localPosition = new Vector3(stepSelectorPosX, stepSelectorRectTransform.localPosition.y,
                stepSelectorRectTransform.localPosition.z);
    }

    public void VideoButtonTapped()
    {
        ChangeStep(CREATE_RICH_IMAGE_STEP.video);
    }

    public void TextButtonTapped()
    {
        ChangeStep(CREATE_RICH_IMAGE_STEP.text);
    }

    public void BuySomethingButtonTapped() {
        ChangeStep(CREATE_RICH_IMAGE_STEP.buy_something);
    }

    /// <summary>
    /// Video leads to text. From text, user type 0 without the test flag submits directly, and
    /// other users go to the buy step. On the buy step Next does nothing.
    /// </summary>
    public void NextButtonTapped()
    {
        if (_currentStep == CREATE_RICH_IMAGE_STEP.video)
        {
            ChangeStep(CREATE_RICH_IMAGE_STEP.text);
        } else
        {
            if (_currentStep == CREATE_RICH_IMAGE_STEP.text)
            {
                if (_userType == 0 && !isTestBuyButton)
                {
                    SubmitButtonTapped();
                }
                else
                {
                    ChangeStep(CREATE_RICH_IMAGE_STEP.buy_something);
                }
            } 
        }
    }

    #endregion
    #region native

    public void BrowseVideoButtonTapped()
    {
        Debug.Log("Browse Video");

        ImageVideoContactPicker.AndroidPicker.BrowseVideo();
        
    }

    /// <summary>
    /// Clears the selection, so a later submit sends a null video action.
    /// </summary>
    public void RemoveVideoButtonTapped()
    {
        Debug.Log("Remove Video");

        _videoPath = null;

        fileSizeText.text = "No video selected";
    }

    public void OnVideoSelect(string vidPath)
    {
        Debug.Log("Video Location : " + vidPath);

        _videoPath = vidPath;

        fileSizeText.text = Global.CalculateFileSizeInMb(vidPath);
    }

    public void OnError(string errorMsg)
    {
        Debug.Log("Error : " + errorMsg);
    }

    public void OnCancel()
    {
        Debug.Log("Cancel by user");
    }

    #endregion

    void Update()
    {
        // Escape, which Unity also reports for the Android back key, closes the view unless the
        // spinner is showing.
        if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing())
        {
            CloseButtonTapped();
        }
    }
}

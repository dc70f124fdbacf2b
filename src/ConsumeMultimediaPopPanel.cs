/*
 * A Unity panel that shows one pop, which is a JSON record, with its images and videos, author,
 * text, like and view counts, and actions that depend on the pop type: downloading a bundle,
 * joining, or opening a website. Assigning popNode calls PopulateDataToUi. It reads the pop type
 * first, builds the media list with GetMedias, shows one item through LoadData, and then fills the
 * text, the web view or the downloadable bundle state through ParseARPopJSONNode. Downloads run
 * through ARManager, whose finish and abort callbacks are attached in OnEnable and detached in
 * OnDisable. buttonState and the download button label record whether a tap downloads or views.
 * The interested toggle and its status check send REST requests through RestStore, and
 * ConfigureInterestedButton then redraws the button.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using SimpleJSON;

/// <summary>
/// Overrides several SharePopViewController hooks (ViewDidLoad, ViewDidAppear, ViewWillDisappear,
/// OnUpdate, the like and view text, the like sprites and the id getters) so that they depend on
/// the current pop type.
/// </summary>
public class ConsumeMultimediaPopPanel : SharePopViewController {
    private const float NAV_BAR_HEIGHT = 121; // 120 + 1 pixel, (1 pixel => height of nav bar splitter)
    private const float AUTHOR_BAR_HEIGHT = 138; // 137 + 1 pixel, (1 pixel => height of author bar splitter)

    /// <summary>
    /// The selected language name. Awake fills it only while it is still null, then maps it to
    /// languageKey. GetLocalizedStringFromJSONArray compares languageKey with each element's
    /// "language" field.
    /// </summary>
    private string language;
    private string languageKey;
    /// <summary>
    /// Website address built in PopulateDataToUi; once set it always starts with "http".
    /// ConfigureViewForWeb loads it into the web view.
    /// </summary>
    private string _web;

    public RectTransform navigationBarRectTransform;

    /// <summary>
    /// json_attributes of the last website-type action that ParseARPopJSONNode parsed for an audio
    /// or AR pop. ViewAudioBook passes it on to the AR panel.
    /// </summary>
    private JSONNode _jsonAttributesNode;
    private string _popTypeString;

    public bool isFromAudioBook;

    /// <summary>
    /// Page entries keyed by image_id. Each value holds "page_number" as an int and
    /// "additional_text" as a string. Its Count becomes numberOfPages.
    /// </summary>
    private Dictionary<string, Dictionary<string, object>> _pageAdditionalTextDict;
    public Text numberOfPagesText;
    public Text numberOfPagesLabel;
    private int numberOfPages = 0;

    public Text navigationBarTitle;

    private string _title;
    private string _message;
    private string _totalFileSize;
    private string _arBundleFileUrl;

    public Button downloadButton;
    public Button cancelDownloadButton;
    /// <summary>
    /// Holds whichever request ARManager.Download last returned, either a bundle or a frame
    /// archive. CancelDownloadButtonTapped and OnDestroy abort it.
    /// </summary>
    private HTTPRequest _audioBookRequest;
    
    /// <summary>
    /// 0 means the content is not known to be on disk, so DownloadButtonTapped starts a download. 1
    /// means it is present, so the tap opens it. ParseARPopJSONNode and OnDownloadFinish are the
    /// only places that set it to 1.
    /// </summary>
    private int buttonState;

    public GameObject authorSection;
    public GameObject textSection;
    protected Sprite _defaultProfilePicSprite;
    public Button interestedButton;
    public Text interestedText;
    public Text iAmInterestedText;
    public Image authorImage;
    public Text authorText;
    public RawImage videoPreviewImage;
    public Image popTypeImage;
    public Text textView;
    public Image userTypeImage;
    /// <summary>
    /// Mirrors whether the server holds an interest record for this user. GetInterestedStatus can
    /// only set it to true. InterestedButtonTapped flips it after each successful request.
    /// </summary>
    private bool _isInterested = false;
    private Sprite _interestedOnSprite;
    private Sprite _interestedOffSprite;
    /// <summary>
    /// Set by LoadData whenever a video item is shown, and read by VideoButtonTapped. It stays null
    /// until a video has been displayed.
    /// </summary>
    private string _currentVideoFileUrl;
    private string _currentVideoLinkType;
    
    private JSONNode _pop;

    /// <summary>
    /// True when the pop has a wheel-of-fortune action. PopulateDataToUi decides it, but only for
    /// the pop type handled by its SnapAndWin branch.
    /// </summary>
    private bool hasWheelOfFortune;
    
    private bool _didLoadFirstTime;

    public GameObject previewObject;
    public Button nextButton;
    public Button prevButton;
    public GameObject imageObject;
    /// <summary>
    /// Index into _medias of the item on screen. LoadData never moves it outside 0..Count-1.
    /// </summary>
    private int currentIndex = 0;
    //—————————————
    // List of Media, each Media is either an image or a video
    //—————————————
    protected List<Media> _medias;
    //—————————————
    public Button shareButton;

    private bool _isShowingReportDialog;

    public GameObject multimediaPanel;
    public GameObject navigationBar;
    /// <summary>
    /// Created only by ConfigureViewForWeb. While it is null, every show and hide call in this
    /// class is skipped.
    /// </summary>
    private UniWebView _webView;

    private bool _webViewDidShow;

    public Text fileSizeText;
    
    public Sprite likeOffSprite;
    public Sprite likeOnSprite;

    /// <summary>
    /// Setting a non-null node redraws the whole panel at once, so the serialized UI references
    /// must already be wired. Assigning null only clears the stored node and leaves the UI as it
    /// was.
    /// </summary>
    public JSONNode popNode{
        get{ return _pop; }
        set {
            _pop = value;
            if (_pop != null) {
                PopulateDataToUi();
            }
        }
    }
    
    /// <summary>
    /// Runs once per instance and prepares the fallback avatar, the page dictionary and
    /// languageKey. English maps to "en" and traditional Chinese to "zh". Any other value,
    /// including an unrecognised one, maps to "zhcn".
    /// </summary>
    void Awake() {
        _defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");
        _pageAdditionalTextDict = new Dictionary<string, Dictionary<string, object>>();
        
        if (language == null) {
                language = LanguageManager.GetSelectedLanguage ();
        }
        if (string.Equals (language, LanguageManager.ENGLISH_LANGUAGE)) {
            languageKey = "en";
        }
        else if (string.Equals (language, LanguageManager.TRADITIONAL_CHINESE_LANGUAGE)) {
            languageKey = "zh";
        }
        else{
            languageKey = "zhcn";
        }
    }

	/// <summary>
	/// Loads the two interested-button sprites. Until Start has run, ConfigureInterestedButton
	/// would assign null sprites.
	/// </summary>
	void Start() {
		_interestedOffSprite = Resources.Load<Sprite>("Graphics/cny/@3x/btn-interested1");
		_interestedOnSprite = Resources.Load<Sprite>("Graphics/cny/@3x/btn-interested2");
	}

	/// <summary>
	/// Polled each frame. The Escape key, which Unity also reports for the Android back button,
	/// behaves like the on-screen back button.
	/// </summary>
	protected override void OnUpdate() {
        if (Input.GetKeyDown(KeyCode.Escape)) {
            BackButtonTapped();
        }
    }

    /// <summary>
    /// Asks the server whether a history record of the interested action exists for this pop and
    /// the stored username. The check runs only when the button exists and is shown. The button
    /// stays non-interactable until the check finishes.
    /// </summary>
    protected virtual void GetInterestedStatus() {
        if (interestedButton == null || !interestedButton.gameObject.activeSelf) {
            return;
        }

        interestedButton.interactable = false;

        // Check if it is interested of this pop
        StartCoroutine (RestStore.Instance.CheckInternetConnection ((isConnected) => {
            if (isConnected) {
                RestStore.Instance.SendJSONRequest ("https://api.pops-service.example/cynero/histories?primary_reference_id=" + GetResourcePrimaryReferenceId()+ "&action_type=359965e7-cd7e-4df2-bf9f-529412669d7f" + "&user=" + PlayerPrefs.GetString("username"), HTTPMethods.Get, null, null, (theReq, theResp) => {
                    // The response can arrive after the panel was closed or hidden. This guard
                    // skips the result so a panel that is no longer visible is not updated.
                    if (this != null && this.gameObject != null && this.gameObject.activeSelf && this.gameObject.activeInHierarchy) {
                        Main main = FindObjectOfType<Main>();
                        if (main.HandleRequestError(theReq, theResp)) {
                            if (theResp != null) {
                                var respString = theResp.DataAsText;
                                JSONNode respNode = JSONNode.Parse(respString);
                                // Any non-empty array counts as interested. An empty array or a
                                // failed request leaves _isInterested unchanged.
                                if (respNode != null && respNode.AsArray != null) {
                                    JSONArray theArray = respNode.AsArray;
                                    if (theArray != null && theArray.Count > 0) {
                                        _isInterested = true;
								        ConfigureInterestedButton();
                                    }
                                }
                            }
                        }
                    }
                    interestedButton.interactable = true;
                });
            } else {
                interestedButton.interactable = true;
            }
        }));
    }

    /// <summary>
    /// The cancel button stays hidden until DownloadButtonTapped or LuckyDrawDownloadButtonTapped
    /// starts a download.
    /// </summary>
    public override void ViewDidLoad() {
        base.ViewDidLoad();

        if (cancelDownloadButton != null) {
            cancelDownloadButton.gameObject.SetActive (false);
        }
    }

    /// <summary>
    /// Acts only when the media list has been built and is empty. It hides the container that holds
    /// the gallery navigation buttons, moves the author section up to sit just below the navigation
    /// bar, and pulls the text section's top edge up to match. Example: nav height 121 and active
    /// author height 138 put the author at y -121 and the text top offset at -259. With the author
    /// inactive, the text top offset is -121.
    /// </summary>
    public virtual void HandleNoMedia() {
        if (_medias != null && _medias.Count == 0) {
            nextButton.gameObject.transform.parent.gameObject.SetActive(false);

            float resultHeight = this.navigationBarRectTransform.sizeDelta.y;
            if (authorSection != null) {
                RectTransform authorSectionRectTransform = authorSection.GetComponent<RectTransform>();
                if (authorSection != null && authorSectionRectTransform != null) {
                    authorSectionRectTransform.anchoredPosition = new Vector2(authorSectionRectTransform.anchoredPosition.x, -resultHeight);
                }                

                if (textSection != null) {
                    RectTransform textSectionRectTransform = textSection.GetComponent<RectTransform>();

                    if (textSectionRectTransform != null) {
                        textSectionRectTransform.offsetMax = new Vector2(textSectionRectTransform.offsetMax.x, -(resultHeight + (authorSection.activeSelf ? authorSectionRectTransform.sizeDelta.y : 0)));
                    }
                }
            }
            else if (textSection != null) {
                RectTransform textSectionRectTransform = textSection.GetComponent<RectTransform>();

                if (textSectionRectTransform != null) {
                    textSectionRectTransform.offsetMax = new Vector2(textSectionRectTransform.offsetMax.x, -resultHeight);
                }                
            }

        }
    }

    /// <summary>
    /// The web view is a native view that sits outside the Unity canvas, so it does not hide with
    /// the panel. It is hidden here and shown again in ViewDidAppear.
    /// </summary>
    public override void ViewWillDisappear() {
        base.ViewWillDisappear();

        if (_webView != null) {
            _webView.Hide();
        }
    }

    /// <summary>
    /// On every appearance this refreshes the interest status, decides whether the text scrollbar
    /// is needed, and shows the web view again if one exists.
    /// </summary>
    public override void ViewDidAppear() {
        base.ViewDidAppear();

        GetInterestedStatus();

        if (textView != null) {
            GameObject scrollView = textView.gameObject.transform.parent.gameObject;
            RectTransform scrollRectTransform = scrollView.GetComponent<RectTransform>();
            RectTransform textRectTransform = textView.GetComponent<RectTransform>();
            
            Scrollbar verticalScrollbar = scrollView.GetComponentInChildren<Scrollbar>();
            
            if (verticalScrollbar != null) {
                CanvasGroup verticalScrollbarCV = verticalScrollbar.GetComponent<CanvasGroup>();
                
                // The scrollbar fades in only when the text is taller than its viewport. The text
                // then narrows to 95% of the width so the bar does not cover it. Both branches
                // keep a right offset of -20.
                if (Mathf.Abs(textRectTransform.rect.height) > Mathf.Abs(scrollRectTransform.rect.height)) {
                    verticalScrollbarCV.alpha = 1;

                    textRectTransform.anchorMax = new Vector2(0.95f, textRectTransform.anchorMax.y);
                    textRectTransform.offsetMax = new Vector2(-20, textRectTransform.offsetMax.y);
                } 
                else {       
                    verticalScrollbarCV.alpha = 0;

                    textRectTransform.anchorMax = new Vector2(1, textRectTransform.anchorMax.y);
                    textRectTransform.offsetMax = new Vector2(-20, textRectTransform.offsetMax.y);
                }
            }
        }

        if (_webView != null) {
            _webView.Show();
        }
    }

    /// <summary>
    /// Aborts any download still running when the panel is destroyed.
    /// </summary>
    void OnDestroy() {
        if (_audioBookRequest != null)
            _audioBookRequest.Abort();
    }

    /// <summary>
    /// The pop's pop_id is the reference id for interest requests. It is null when no pop is
    /// assigned, and InterestedButtonTapped then sends nothing.
    /// </summary>
    protected override string GetResourcePrimaryReferenceId() {
        if (popNode != null) {
            return popNode["pop_id"].Value;
        } else {
            return null;
        }
    }

    /// <summary>
    /// Toggles interest on the server. DELETE removes the interest when it is set, and POST adds it
    /// otherwise. The button is disabled while the request runs. On success the local flag flips,
    /// the sprite is redrawn, and main.shouldRefreshInterest is raised. When offline, a popup tells
    /// the user instead.
    /// </summary>
    public void InterestedButtonTapped() {
        interestedButton.interactable = false;

        StartCoroutine (RestStore.Instance.CheckInternetConnection ((isConnected) => {
            if (isConnected) {
                string primaryResourceId = GetResourcePrimaryReferenceId ();
                if (primaryResourceId != null) {
                    // remove interest
                    if (_isInterested) {
                        RestStore.Instance.SendJSONRequest ("https://api.pops-service.example/cynero/peeppop/1.0/pops/" + primaryResourceId + "/feel_interested", HTTPMethods.Delete, null, null, (theReq, theResp) => {
                            Main main = FindObjectOfType<Main>();
                            if (main.HandleRequestError(theReq, theResp, true)) {
                                _isInterested = false;
                                ConfigureInterestedButton ();
                                main.shouldRefreshInterest = true;
                            }
                            interestedButton.interactable = true;
                        });
                    }
                    else {
                        RestStore.Instance.SendJSONRequest ("https://api.pops-service.example/cynero/peeppop/1.0/pops/" + primaryResourceId + "/feel_interested", HTTPMethods.Post, null, null, (theReq, theResp) => {
                            Main main = FindObjectOfType<Main>();
                            if (main.HandleRequestError(theReq, theResp, true)) {
                                _isInterested = true;
                                ConfigureInterestedButton ();
                                interestedButton.interactable = true;
                                main.shouldRefreshInterest = true;
                            } else {
                                interestedButton.interactable = true;
                            }
                        });
                    }
                }
            } else {
                interestedButton.interactable = true;
                Popup.Alloc ().Init (LanguageManager.Instance.Get ("OfflineMessage"), LanguageManager.Instance.Get ("Close"), null);
            }
        }));
    }

    /// <summary>
    /// Swaps the button sprite and enables exactly one of the two labels, depending on
    /// _isInterested.
    /// </summary>
    private void ConfigureInterestedButton() {
        Image image = interestedButton.GetComponent<Image>();
        if (_isInterested) {
            image.sprite = _interestedOnSprite;
            iAmInterestedText.enabled = true;
            interestedText.enabled = false;
        }
        else {
            image.sprite = _interestedOffSprite;
            iAmInterestedText.enabled = false;
            interestedText.enabled = true;
        }
    }

    /// <summary>
    /// Does nothing until a video has been shown. When the link type contains "youtube" and the URL
    /// contains "youtu", the URL is first resolved through YoutubeVideo.RequestVideo with the
    /// argument 360. Any other URL is played as it is.
    /// </summary>
    public void VideoButtonTapped() {
        if (_currentVideoFileUrl == null) {
            return;
        }

        string url = null;
        if (_currentVideoLinkType != null && _currentVideoLinkType.Contains("youtube") && _currentVideoFileUrl.Contains("youtu")) {
            url = YoutubeVideo.Instance.RequestVideo(_currentVideoFileUrl, 360);
        }
        else {
            url = _currentVideoFileUrl;
        }

        Utilities.Instance.PlayMovie(url);
    }    

    /// <summary>
    /// When Global.serialDetail carries an "unlock_key", the panel is popped with a callback that
    /// opens the serial input screen for unlocking. Otherwise it is simply popped.
    /// </summary>
    public void BackButtonTapped() {
        JSONNode serialDetail = Global.serialDetail;
        if (serialDetail != null) {
            JSONNode unlockKey = serialDetail["unlock_key"];
            if (unlockKey != null) {
                base.PopGameObject(true, OnGameObjectDismissed);
                return;
            }
        }

        PopGameObject(true);
    }    

    /// <summary>
    /// Runs after this panel has been dismissed. It pushes SerialInputPanel in unlock mode and
    /// arranges for OnSerialInputPanelDismiss to run when that panel closes.
    /// </summary>
    private void OnGameObjectDismissed() {
        navigationController.PushGameObject("Prefabs/SerialInputPanel", true, null, gameObject => {
            SerialInputPanel serialInputPanel = gameObject.GetComponent<SerialInputPanel>();
            if (serialInputPanel != null) {
                serialInputPanel.InputForUnlock = true;
                serialInputPanel.OnGameObjectDismissedDelegate = OnSerialInputPanelDismiss;
            }
        });
    }

    /// <summary>
    /// Runs the pending serial action once the serial input panel has closed.
    /// </summary>
    private void OnSerialInputPanelDismiss() {
        Utilities.Instance.PerformSerialAction();
    }
    //—————————————
    // Get archive frame
    //—————————————
    private string getArchiveFrameFileUrl() {
        // Returns the file_url of the first file of the first frame-archive action that has at
        // least one file, or null when there is none. getArchiveFrameZipFileName walks the actions
        // in the same way, so the URL and the name come from the same action.
        JSONArray popActions = _pop["pop_pop_actions"].AsArray;
        for (int i=0, iMax=popActions.Count; i < iMax; i++) {
            JSONNode eachPopAction = popActions[i];
            JSONNode popActionNode = eachPopAction["pop_action"];
            if (popActionNode != null) {
                JSONNode popActionTypeNode = popActionNode["pop_action_type"];
                if (popActionTypeNode != null && string.Equals(popActionTypeNode.Value, "405c2e5d-2d03-45b8-9b5b-c3801d3736c4")) {
                    JSONArray popActionFilesArray = popActionNode["pop_action_files"].AsArray;
                    if (popActionFilesArray.Count > 0) {
                        JSONNode eachPopActionFile = popActionFilesArray[0];
                        JSONNode fileNode = eachPopActionFile["file"];
                        if (fileNode != null) {
                            return fileNode["file_url"].Value;
                        }
                    }
                }
            }
        }

        return null;
    } 

    private string getArchiveFrameZipFileName() {
        // Same walk as getArchiveFrameFileUrl, returning file_name instead.
        // LuckyDrawDownloadButtonTapped uses it to build the local path under /frame/.
        JSONArray popActions = _pop["pop_pop_actions"].AsArray;
        for (int i=0, iMax=popActions.Count; i < iMax; i++) {
            JSONNode eachPopAction = popActions[i];
            JSONNode popActionNode = eachPopAction["pop_action"];
            if (popActionNode != null) {
                JSONNode popActionTypeNode = popActionNode["pop_action_type"];
                if (popActionTypeNode != null && string.Equals(popActionTypeNode.Value, "405c2e5d-2d03-45b8-9b5b-c3801d3736c4")) {
                    JSONArray popActionFilesArray = popActionNode["pop_action_files"].AsArray;
                    if (popActionFilesArray.Count > 0) {
                        JSONNode eachPopActionFile = popActionFilesArray[0];
                        JSONNode fileNode = eachPopActionFile["file"];
                        if (fileNode != null) {
                            return fileNode["file_name"].Value;
                        }
                    }
                }
            }
        }

        return null;
    } 

    //—————————————
    // ConsumeMultimediaPopPanel Class – GetMedias()
    //—————————————
    // This function retrieves images and videos from the pop actions. 
    // It returns a list of Media objects, where each object contains either an image URL or a video URL. 
    // It loops once through the pop actions, collecting videos and images into separate lists,
    // then returns the videos followed by the images, each sorted by URL. 
    //—————————————
    private List<Media> GetMedias() {
        var medias = new List<Media> ();
        var videoURLs = new List<Media>();
        var imageURLs = new List<Media>();

        // The pop_id is read once and stamped on every Media. LoadData uses it in cached preview
        // file names.
        JSONArray popActions = _pop["pop_pop_actions"].AsArray;
        
        string popId = _pop["pop_id"].Value;

        for (int i=0, iMax=popActions.Count; i < iMax; i++) {
            JSONNode eachPopAction = popActions[i];
            JSONNode popActionNode = eachPopAction["pop_action"];
            if (popActionNode != null) {
                JSONNode popActionTypeNode = popActionNode["pop_action_type"];
                if (popActionTypeNode != null) {
                    if (string.Equals (popActionTypeNode.Value, "75f4e795-8859-48a7-b85d-8b99ce6afa83")) {
                        Media mediaObj = new Media ();
                        mediaObj.isVideo = true;
                        
                        // A video's URL and preview come from its file node when there is one.
                        JSONNode fileNode = Utilities.Instance.GetFileNodeWithPopActionNode(popActionNode);

                        if (fileNode != null) {
                            mediaObj.url = Utilities.Instance.GetFileUrlWithFileNode(fileNode);
                            mediaObj.previewImageUrl = Utilities.Instance.GetPreviewImageUrlWithFileNode(fileNode);
                        }

                        // When there is no file URL, json_attributes holds a JSON document encoded
                        // as a string, which is parsed again here. Only the first video_links
                        // entry is used, and its type, url and preview_url override the Media
                        // fields.
                        if (mediaObj.url == null || string.Equals(mediaObj.url, string.Empty)) {
                            JSONNode jsonAttributesValueNode = popActionNode["json_attributes"];
                            if (jsonAttributesValueNode != null) {
                                String jsonValueString = jsonAttributesValueNode.Value;
                                
                                JSONNode jsonNode = JSONNode.Parse (jsonValueString);
                                if (jsonNode != null) {
                                    JSONNode videoLinks = jsonNode["video_links"];
                                    if (videoLinks != null && videoLinks.AsArray != null) {
                                        JSONArray videoLinksArray = videoLinks.AsArray;
                                        if (videoLinksArray.Count > 0) {
                                            JSONNode firstObj = videoLinksArray[0];
                                            JSONNode linkTypeNode = firstObj["type"], linkNode = firstObj["url"], imageNode = firstObj["preview_url"];
                                            if (linkTypeNode != null) {
                                                mediaObj.videoLinkType = linkTypeNode.Value;
                                            }
                                            if (linkNode != null) {
                                                mediaObj.url = linkNode.Value;
                                            }
                                            if (imageNode != null) {
                                                mediaObj.previewImageUrl = imageNode.Value;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        mediaObj.popId = popId;
                        videoURLs.Add (mediaObj);
                    } else if (string.Equals (popActionTypeNode.Value, "edebdf9a-c94e-4139-8b66-f01473aeafa0")) {
                        Media mediaObj = new Media ();
                        mediaObj.isVideo = false;
                        mediaObj.url = Utilities.Instance.GetFileUrlWithPopActionNode(popActionNode);
                        mediaObj.popId = popId;
                        imageURLs.Add (mediaObj);
                    }
                }
            }
        }

        // Each group is sorted by URL with the default string comparer, and a null URL sorts
        // first. Example: videos "b" and "a" with images "d" and "c" give the order a, b, c, d,
        // because videos always come before images.
        var sortedVideoURLs = videoURLs.OrderBy(v => v.url).ToList();
        var sortedImageURLs = imageURLs.OrderBy(i => i.url).ToList();

        medias.AddRange(sortedVideoURLs);
        medias.AddRange(sortedImageURLs);

        return medias;
    }

    /// <summary>
    /// Manual navigation: next moves one item forward, and false moves one item back.
    /// </summary>
    public void LoadData(bool next){
        LoadData(false, next);
    }

    /// <summary>
    /// With isAutoLoad the step is 0, so the item at currentIndex is redisplayed. That is item 0
    /// the first time the panel is filled.
    /// </summary>
    public void LoadData(bool isAutoLoad, bool next) {
        // Guards against stepping past either end of the list: a step that would leave it loads
        // nothing and keeps the current item.
        int step = isAutoLoad ? 0 : (next ? 1 : -1);
        // Example: with 3 items at index 2, a forward step gives 3 >= 3 and returns. An auto-load
        // on an empty list also returns, because 0 >= 0.
        if (currentIndex + step < 0 || currentIndex + step >= _medias.Count) {
            return;
        }
        
        if (!isAutoLoad) {
            currentIndex = next ? currentIndex + 1 : currentIndex - 1;
        }

        Media media = _medias[currentIndex];
        
        if (media.isVideo) {
            previewObject.SetActive (true);
            imageObject.SetActive (false);
            _currentVideoFileUrl = media.url;
            _currentVideoLinkType = media.videoLinkType;
            var videoPreviewUrl = media.previewImageUrl;
            // Clears the old texture so the previous video's preview is not shown while the new
            // one loads.
            videoPreviewImage.texture = null;
            
            if (videoPreviewUrl != null && !string.Equals(videoPreviewUrl, string.Empty)) {
                string folder = "/images/video_preview_images/";
                // The cache name is popId_index_lastUrlSegment. For example, pop "p7" at index 1
                // with a preview URL ending "/x/thumb.png" gives "p7_1_thumb.png". The index keeps
                // two videos whose previews share a file name apart.
                string previewImageFileName = media.popId+"_"+currentIndex.ToString()+"_"+new Uri(videoPreviewUrl).Segments.Last();
                string fileFullPath = Application.persistentDataPath + folder + "/" + previewImageFileName;

                if (File.Exists(fileFullPath)){
                    StartCoroutine(GetVideoPreviewTextureUsingWww("file://"+fileFullPath));
                }
                else {
                    HTTPRequest request = new HTTPRequest(new Uri(videoPreviewUrl), (theRequest, theResponse) => {
                        if (theResponse != null) {
                            var fileDir = folder != null ? folder : string.Empty;
                            
                            Texture2D texture = Utilities.GetTextureForRawImage(videoPreviewImage, theResponse.DataAsTexture2D, false);
                            Utilities.SaveTextureToFile(texture, fileDir, previewImageFileName);
                            videoPreviewImage.texture = texture;
                        }
                    });
                    request.Send();
                }

            } else {
                Debug.Log("No preview Image!!");
                // With no preview URL the shared default video texture is shown.
                videoPreviewImage.texture = Utilities.Instance.defaultVideoPreviewTexture;
            }
        }
        else {
            // Image items clear the sprite first, then FetchNetworkImage sets it when the picture
            // is ready, caching it under /images/pop_images/.
            imageObject.SetActive (true);
            previewObject.SetActive(false);
            Image image = imageObject.GetComponent<Image>();
            image.sprite = null;
            StartCoroutine(Utilities.FetchNetworkImage (media.url, sprite => {
                image.sprite = sprite;
            }, "/images/pop_images/", true));
        }
        
        // Hide the navigation buttons when there is only one media
        if (_medias.Count == 1) {
            prevButton.gameObject.SetActive(false);
            nextButton.gameObject.SetActive(false);
        }
        else {
            // Example with 3 items: index 2 shows only prev, index 0 shows only next, and index 1
            // shows both.
            if (currentIndex == _medias.Count-1) {
                prevButton.gameObject.SetActive(true);
                nextButton.gameObject.SetActive(false);
            }
            else if (currentIndex < 1) {
                prevButton.gameObject.SetActive(false);
                nextButton.gameObject.SetActive(true);
            }
            else {
                SetNextButtonActive (true);
                SetPrevButtonActive (true);
            }
        }
    }

    /// <summary>
    /// Null-checked setter, used only for the middle-of-list case.
    /// </summary>
    private void SetNextButtonActive (bool active) {
        if (nextButton != null) {
            nextButton.gameObject.SetActive(active);
        }
    }

    private void SetPrevButtonActive (bool active) {
        if (prevButton != null) {
            prevButton.gameObject.SetActive (active);
        }
    }

    /// <summary>
    /// Opens the full-size viewer with the URL of the current image. Nothing happens when the
    /// current item is a video. The method indexes _medias without checking that it is non-empty.
    /// </summary>
    public void ShowLargeImage() {
        Media media = _medias[currentIndex];
        if (!media.isVideo) {
            navigationController.PushGameObject("Prefabs/FullSizeImagePanel", true, null, theGameObject => {
                if (theGameObject != null) {
                    FullSizeImageViewController fullSizeImageViewController = theGameObject.GetComponent<FullSizeImageViewController>();
                    if (fullSizeImageViewController != null) {
                        fullSizeImageViewController.imageUrl = media.url;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Fills every part of the panel from _pop. The pop type is read early because the later steps
    /// branch on _popTypeString: text source, website, bundle parsing and file-size label. A
    /// missing pop_type leaves _popTypeString at its previous value, which is null on the first
    /// fill.
    /// </summary>
    public virtual void PopulateDataToUi() {
        JSONNode profileImageNode = popNode["owner"];

        if (profileImageNode != null) {
            // default profile image
            authorImage.sprite = _defaultProfilePicSprite;

            var thumbnailUrl = Global.GetProfileImageUrlWithUser(profileImageNode);
            
            if (thumbnailUrl != null && !string.Equals(thumbnailUrl, string.Empty)) {
                StartCoroutine(Utilities.FetchNetworkImage (thumbnailUrl, theSprite => {
                    if (theSprite != null) {
                        authorImage.sprite = theSprite;
                    }
                }, "/images/profile_images/", true));
            }

            JSONNode typeNode = profileImageNode["type"];
            if (typeNode != null && typeNode.AsInt == 1) { // 1 for business user type
                userTypeImage.gameObject.SetActive(true);
                
                Text businessText = userTypeImage.gameObject.GetComponentInChildren<Text>();
                if (businessText != null) {
                    businessText.text = LanguageManager.Instance.Get("Business");
                }
            }
            else {
                userTypeImage.gameObject.SetActive(false);
            }
        }
        
        // display author's pop type on some pops
        // read pop type
        JSONNode popTypeNode = _pop["pop_type"];
        if (popTypeNode != null) {
            _popTypeString = popTypeNode.Value;
            if (_popTypeString != null && !string.Equals(_popTypeString, string.Empty)) {
                if (popTypeImage != null) {
                    popTypeImage.sprite = Utilities.Instance.SpriteForPopType(_popTypeString);
                }

                // The three flags compare against different ids, so at most one of them is true.
                bool isTypeAudioPop = string.Equals(_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b");

                bool isTypeArPop = string.Equals(_popTypeString, "399fdc1c-db90-4e87-8a24-fc38fbe467cf") || string.Equals(_popTypeString, "72998327-ebff-4893-9975-07d19711d66c") || string.Equals(_popTypeString, "9a875a09-b4be-47e2-880c-21db80373bfa");

                bool isTypeSnapNWinPop = string.Equals(_popTypeString, "de52510d-b619-491e-a0bf-b28cda6d43da");

                if (downloadButton != null) {
                    // The ternary reduces to isTypeAudioPop || isTypeArPop: the download button
                    // shows only for audio and AR pops.
                    downloadButton.gameObject.SetActive(isTypeAudioPop ? true : isTypeArPop);
                }

                if (interestedButton != null) {
                    // Hidden for audio, AR and snap-n-win pops, shown for every other type.
                    // GetInterestedStatus skips the request while the button is hidden.
                    interestedButton.gameObject.SetActive (!(isTypeAudioPop || isTypeArPop ? true : isTypeSnapNWinPop));
                }

                if (numberOfPagesText != null) {
                    // The page count only applies to audio pops.
                    numberOfPagesText.gameObject.SetActive(isTypeAudioPop);
                }

                if (numberOfPagesLabel != null) {
                    numberOfPagesLabel.gameObject.SetActive(isTypeAudioPop);
                }

                // This type relabels the title, shows the type badge container, and turns the
                // download button into an enabled "JoinNow" button. DownloadButtonTapped routes it
                // to LuckyDrawDownloadButtonTapped.
                if (string.Equals(_popTypeString, "99d1a1a4-cd5e-4734-9b1b-7f3cfec4c6ec")) {
                    if(navigationBarTitle != null){
                        LocalizedText localizedText = navigationBarTitle.GetComponent<LocalizedText>();
                        if(localizedText != null){
                            localizedText.SetLocalizedID("SnapAndWin");
                        }
                    }

                    if (popTypeImage != null) {
                        popTypeImage.transform.parent.gameObject.SetActive(true);
                    }

                    if (downloadButton != null) {
                        downloadButton.gameObject.SetActive(true);
                        LocalizedText localizedText = downloadButton.GetComponentInChildren<LocalizedText>();
                        localizedText.SetLocalizedID("JoinNow");
                        downloadButton.interactable = true;
                    }

                    // hide author section
                    var luckyDrawAction = GetPopActionOfType("e5582a49-e69a-44cb-b912-f4c2e8cac375");
                    // Whether a wheel-of-fortune action exists decides both the author section's
                    // visibility and what the join button does later.
                    hasWheelOfFortune = luckyDrawAction != null;
                    // Without a wheel, the author section is hidden and the text section's top
                    // edge moves up by its height. Example: an offset of -259 with an author
                    // height of 138 becomes -121.
                    if(authorSection != null && !hasWheelOfFortune){
                        float authorSectionHeight = 0;
                        RectTransform authorSectionRectTransform = authorSection.GetComponent<RectTransform>();
                        if(authorSectionRectTransform != null){
                            authorSectionHeight = authorSectionRectTransform.rect.height;
                        }
                        authorSection.SetActive(false);

                        if(authorSectionHeight != 0){
                            RectTransform textSectionRectTransform = textSection.GetComponent<RectTransform>();
                            textSectionRectTransform.offsetMax = new Vector2(textSectionRectTransform.offsetMax.x, textSectionRectTransform.offsetMax.y + authorSectionHeight);
                        }
                    }
                }
            }
        }

        if (profileImageNode != null) {
            authorText.text = Utilities.GetDisplayName(profileImageNode);
        }

		// Raw counts from the pop. The UpdateViewLikeText override may later rewrite them with
		// labels for AR pops.
		viewsValueText.text = _pop["view_count"].Value;
		likesValueText.text = _pop["like_count"].Value;

        // The media list is rebuilt on every fill. An empty list collapses the gallery through
        // HandleNoMedia.
        _medias = GetMedias ();
        if (_medias.Count != 0) {
            LoadData(true,true);
        } else {
            HandleNoMedia();
        }

        // read pop text
        if (string.Equals(_popTypeString, "99d1a1a4-cd5e-4734-9b1b-7f3cfec4c6ec")) {
            // For this type the text comes from the "description" array in the website-type
            // action's attributes, picked by languageKey.
            JSONNode messageActionNode = GetPopActionOfType("8fabfbdb-87f1-4071-a86e-6b9a58f26657");
            if (messageActionNode != null) {
                JSONNode messageAttributes = messageActionNode["json_attributes"];

                if (messageAttributes != null) {
                    String theString = messageAttributes.Value;

                    JSONNode theNode = JSONNode.Parse (theString);

                    if (theNode != null) {
                        Debug.Log("got attributes "+theString);

                        JSONNode descriptionNode = theNode["description"];
                        if (descriptionNode != null) {
                            textView.text = GetLocalizedStringFromJSONArray(descriptionNode.AsArray);
                        }
                    }
                }
            }
        }
        else {
            // For other types the text is the "text" field of this action's attributes. The
            // try/catch keeps a parse failure from aborting the fill, and the text then stays as
            // it was.
            JSONNode popPopAction = GetPopActionOfType("5b05d11f-a3b5-47dc-b4e8-45bb9187c30c");
            
            // read pop attributes
            if (popPopAction != null) {
                JSONNode jsonValue = popPopAction["json_attributes"];
                if (jsonValue != null) {
                    JSONNode jsonNode = JSONNode.Parse(jsonValue.Value);

                    if (jsonNode != null) {
                        JSONNode textValue = jsonNode["text"];
                        if (textValue != null) {
                            String jsonValueString = jsonValue.Value;
                            
                            try{
                                var jsonArray = JSONNode.Parse(jsonValueString);
                                var jsonText = jsonArray["text"];
                                textView.text = jsonText.Value;
                            }
                            catch (Exception) {
                            }
                        }
                    }
                }
            }

            // set website
            JSONNode webActionNode = GetPopActionOfType("8fabfbdb-87f1-4071-a86e-6b9a58f26657");
            // The "web" value of the website-type action turns the panel into a web page viewer.
            if (webActionNode != null) {
                JSONNode jsonValue = webActionNode["json_attributes"];

                if (jsonValue != null) {
                    JSONNode jsonNode = JSONNode.Parse(jsonValue.Value);
                    if (jsonNode != null) {
                        jsonNode = jsonNode["web"];
                        if (jsonNode != null) {
                            string weburlString = jsonNode.Value;
                            if (weburlString.StartsWith ("http")) {
                                _web = weburlString;
                            } else {
                                _web = "http://" + weburlString;   
                            } 
                            
                            // When the page is opened externally, the web view is never configured
                            // and the normal panel layout stays in place.
                            if (_web.ToLower().Contains("player.youku.com".ToLower())) { // cannot open youku video player in UniWebView, so we load video urls from Application.OpenURL()
                                Application.OpenURL(_web);
                            }
                            else {
                                ConfigureViewForWeb();
                            }
                        }
                    }
                }
            }

            // Audio pops and the three AR types also need their bundle state, page texts and
            // attributes parsed.
            if (string.Equals (_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b") || string.Equals(_popTypeString, "399fdc1c-db90-4e87-8a24-fc38fbe467cf") || string.Equals(_popTypeString, "72998327-ebff-4893-9975-07d19711d66c") || string.Equals(_popTypeString, "9a875a09-b4be-47e2-880c-21db80373bfa")) {
                ParseARPopJSONNode (popNode);
            }
        }
    }

    /// <summary>
    /// Walks all pop actions once. It collects page texts, dispatches the website-type attributes
    /// to ParseJsonAttributes, and finds the bundle URL. It then publishes the page count.
    /// </summary>
    private void ParseARPopJSONNode (JSONNode popNode) {
        JSONNode popPopActionNode = popNode["pop_pop_actions"];
        if (popPopActionNode != null && popPopActionNode.AsArray != null) {
            JSONArray popPopActionArray = popPopActionNode.AsArray;
            for (int i=0, max=popPopActionArray.Count; i < max; i++) {
                JSONNode value = popPopActionArray[i];
                JSONNode popActionNode = value["pop_action"];
                if (popActionNode != null) {
                    JSONNode  popActionNodeTypeNode = popActionNode["pop_action_type"];
                    if (popActionNodeTypeNode != null) {
                        string popActionNodeType = popActionNodeTypeNode.Value;

                        var jsonAttributesValueNode = popActionNode["json_attributes"];
                        if (jsonAttributesValueNode != null) {
                            string jsonAttributesValue = jsonAttributesValueNode.Value;

                            // The json_attributes value is a string that holds JSON, so it is
                            // parsed a second time.
                            var newJsonAttributesValueNode = JSONNode.Parse (jsonAttributesValue);

                            if (newJsonAttributesValueNode != null) {
                                if (string.Equals (popActionNodeType, "d8a78e87-b9ff-465f-9b31-fd0cdc24a56d")) {
                                    var pageNumberValueNode = newJsonAttributesValueNode["page_number"];
                                    var additionalTextValueNode = newJsonAttributesValueNode["additional_text"];
                                    var imageIdValue = newJsonAttributesValueNode["image_id"];
                                    // A page entry needs all three fields, or the action is
                                    // skipped. Dictionary.Add throws an ArgumentException when an
                                    // image_id repeats.
                                    if(imageIdValue != null && pageNumberValueNode != null && additionalTextValueNode != null){
                                        var dataDict = new Dictionary<string, object>();
                                        dataDict.Add("page_number", pageNumberValueNode.AsInt);
                                        dataDict.Add("additional_text", additionalTextValueNode.Value);
                                        _pageAdditionalTextDict.Add(imageIdValue.Value, dataDict);
                                    }
                                }

                                if (string.Equals (popActionNodeType, "8fabfbdb-87f1-4071-a86e-6b9a58f26657")) {

                                    ParseJsonAttributes(popNode["pop_type"].Value, newJsonAttributesValueNode);

                                }
                            }
                        }

                        // Every action is offered to GetArBundleFileUrl, and the last non-null URL
                        // wins. Any hit also enables the download button.
                        string arBundleFileUrl = Utilities.Instance.GetArBundleFileUrl(popActionNode, popActionNodeType, _popTypeString, false);
                        
                        if (arBundleFileUrl != null){
                            _arBundleFileUrl = arBundleFileUrl;

                            downloadButton.interactable = true;

                            // check if ar bundle already exsit
                            string urlFileNameString = new Uri(_arBundleFileUrl).Segments.Last();

                            string subFolder = string.Empty;
                            if (string.Equals(_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b")) {
                                subFolder = "/audio_books";
                            } else {
                                subFolder = "/ar";
                            }
                            
                            string fileFullPath = Application.persistentDataPath + subFolder + "/" + urlFileNameString;
                            string onlyFileName = Path.GetFileNameWithoutExtension(fileFullPath);
                            string frameFullPath = Application.persistentDataPath + subFolder + "/" + onlyFileName;
                            
                            if (Directory.Exists(frameFullPath)){
                                LocalizedText localizedText = downloadButton.GetComponentInChildren<LocalizedText>();
                                if (string.Equals(_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b")) {
                                    if (localizedText != null) {
                                        localizedText.SetLocalizedID("ViewAudioBook");
                                    }                                    
                                 } else {
                                    // AR file has already been downloaded
                                    if (localizedText != null) {
                                        localizedText.SetLocalizedID("ViewAr");
                                    }
                                    ChangeDownloadButtonColor();
                                }
                                buttonState = 1;
                           }
                        }
                    }
                }
            }

            // The page text is written only while it is active, and PopulateDataToUi makes it
            // active only for audio pops.
            if (_pageAdditionalTextDict != null){
                numberOfPages = _pageAdditionalTextDict.Count;
                if (numberOfPagesText != null && numberOfPagesText.IsActive()) {
                    numberOfPagesText.text = numberOfPages + string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Keeps the node for ViewAudioBook and parses it further for audio and AR types. Any other
    /// type is only stored.
    /// </summary>
    private void ParseJsonAttributes(string popType, JSONNode jsonAttributesValueNode) {
        _jsonAttributesNode = jsonAttributesValueNode;

        if (popType == "4174ccc1-4671-408b-abf2-98bfb9c86a5b") {
            ParseAudioBookJsonAttributes(jsonAttributesValueNode);
        }

        if (popType == "399fdc1c-db90-4e87-8a24-fc38fbe467cf" || popType == "72998327-ebff-4893-9975-07d19711d66c" || popType == "9a875a09-b4be-47e2-880c-21db80373bfa") {
            ParseArPopJsonAttributes(jsonAttributesValueNode);
        }
    }

    /// <summary>
    /// The title is used both as the localization id and as the literal title text.
    /// </summary>
    private void ParseAudioBookJsonAttributes(JSONNode jsonAttributesValueNode) {
        var titleValueNode = jsonAttributesValueNode["title"];
        if (titleValueNode != null){
            _title = titleValueNode.Value;

            if (navigationBarTitle != null) {
                LocalizedText localizedText = navigationBarTitle.GetComponent<LocalizedText>();
                if(localizedText != null){
                    localizedText.SetLocalizedID(_title);
                }
                navigationBarTitle.text = _title;
            }
        }

        var messageValueNode = jsonAttributesValueNode["message"];
        if (messageValueNode != null) {
            _message = messageValueNode.Value;
            textView.text = _message;
        }

        // The total size is read from the attributes and shown through SetFileSizeText.
        var totalFileSizeValueNode = jsonAttributesValueNode["total_file_size"];
        if (totalFileSizeValueNode != null) {
            _totalFileSize = totalFileSizeValueNode.Value;
            SetFileSizeText();
        }
    }

    private void ParseArPopJsonAttributes(JSONNode node) {
        JSONNode downloadModeNode = node["download_mode"];
        if (downloadModeNode != null) {
            int downloadMode = downloadModeNode.AsInt;
            switch (downloadMode) {
                case 1:
                    break;
                case 2:
                    break;
            }
        }
    }

    /// <summary>
    /// Linear search that returns the first pop_action whose pop_action_type matches the given id,
    /// or null when none matches.
    /// </summary>
    public JSONNode GetPopActionOfType(string popActionVocabId) {
        JSONNode popAction = null;
        JSONArray popPopActions = _pop["pop_pop_actions"].AsArray;
        for (int i=0, iMax=popPopActions.Count; i < iMax; i++) {
            JSONNode eachPopAction = popPopActions[i];
            JSONNode eachPopActionNode = eachPopAction["pop_action"];
            if (eachPopActionNode != null) {
                JSONNode popActionNode = eachPopActionNode["pop_action_type"];

                if (string.Equals(popActionNode, popActionVocabId)) {
                    popAction = eachPopActionNode;
                    break;
                }
            }
        }
        return popAction;
    }

    private IEnumerator GetVideoPreviewTextureUsingWww(string fileUrl) {
        WWW www = new WWW(fileUrl);
        yield return www;
        
        if (www.isDone && www.error == null){
            videoPreviewImage.texture = www.texture;    
        }
    }
    
    /// <summary>
    /// The like icon is the child named "Image" under the like button.
    /// </summary>
    protected override Image GetLikeButtonImage() {
        return likeButton.transform.Find("Image").GetComponent<Image>();
    }

    /// <summary>
    /// Hides the web view so it does not cover the dialog, and flags that the dialog is showing.
    /// The dialog is created as a sibling of this panel: ReportDialog for audio pops, ReportDialog2
    /// for everything else. Sharing uses ExtendedMediaPop unless the pop type is the business card
    /// id, which uses SnapAndContactPop.
    /// </summary>
    public void PushReportDialog() {
        if (_webView != null) {
            _webView.Hide();
        }
        _isShowingReportDialog = true;

        string reportDialogPath = string.Equals(_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b") ? "Prefabs/ReportDialog" : "Prefabs/ReportDialog2";

        GameObject theObject = Instantiate(Resources.Load(reportDialogPath)) as GameObject;
        theObject.transform.SetParent(base.gameObject.transform.parent, false);

        ReportDialog reportDialog = theObject.GetComponent<ReportDialog>();
        reportDialog.onReportDialogDismiss += ReportDialogWillHide;

        reportDialog.popNode = popNode;

        var sharingParam = new Dictionary<string, object>();
        var sharingType = TalmeRenFacebookUtils.SharingType.ExtendedMediaPop;
        if (string.Equals(_popTypeString, Global.VOCAB_ID_BUSINESS_CARD)) {
            sharingType = TalmeRenFacebookUtils.SharingType.SnapAndContactPop;
        }
        sharingParam.Add ("sharing_type", sharingType);
        sharingParam.Add ("object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS);
        sharingParam.Add ("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE);
        sharingParam.Add ("action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE);
        reportDialog.sharingParams = sharingParam;
    }

    /// <summary>
    /// The web view comes back only when the dialog closed with an action other than None.
    /// </summary>
    public void ReportDialogWillHide(ReportDialog.ActionType actionType) {
        if (_webView != null && actionType != ReportDialog.ActionType.None) {
            _webView.Show();
        }
        _isShowingReportDialog = false;
    }

    protected virtual bool ShowShareButtonInOptionList() {
        //default false for current view
        return false;
    }

    /// <summary>
    /// The folder counts as usable only when it exists and holds exactly 18 files directly inside
    /// it, because GetFiles without a search option does not look into subfolders. Example: 17
    /// files returns false and triggers a new download.
    /// </summary>
    bool checkArchiveFrameValid (string dir) {
        if (!Directory.Exists (dir)) {
            return false;
        }

        var files = Directory.GetFiles (dir);
        if (files == null || files.Length != 18) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Three routes: the SnapAndWin-branch pop type always goes to LuckyDrawDownloadButtonTapped;
    /// state 0 downloads the bundle; state 1 opens it.
    /// </summary>
    public void DownloadButtonTapped() {
        if (string.Equals(_popTypeString, "99d1a1a4-cd5e-4734-9b1b-7f3cfec4c6ec")) {
            // if has lucky draw 
            LuckyDrawDownloadButtonTapped();
        } else if(buttonState==0){            
            string subFolder = string.Empty;
            if (string.Equals(_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b")) {
                subFolder += "/audio_books";
            }
            else {
                subFolder += "/ar";
            }
            // The request is kept so cancel and OnDestroy can abort it. Completion arrives through
            // ARManager's OnDownloadFinish callback.
            _audioBookRequest = ARManager.Instance.Download(subFolder, _arBundleFileUrl);
            
            LocalizedText downloadLocalizedText = downloadButton.GetComponentInChildren<LocalizedText>();
            if (downloadLocalizedText != null) {
                downloadLocalizedText.SetLocalizedID("Downloading");
            }

            downloadButton.interactable = false;
            cancelDownloadButton.gameObject.SetActive (true);
        } else {
            ViewAudioBook();
        }
    }

    
    private void LuckyDrawDownloadButtonTapped () {
        
        // With a wheel: an existing zip is unpacked through OnDownloadFinish; an extracted folder
        // that passes checkArchiveFrameValid opens the wheel; anything else starts a download into
        // /frame. Without a wheel, the tap opens SnapAndWin. Example: "f1.zip" maps to the folder
        // persistentDataPath + "/frame/f1".
        if (hasWheelOfFortune) {
            string frameUrl = getArchiveFrameFileUrl();
            string subFolder = "/frame";
            string fileName = getArchiveFrameZipFileName();
            string fileFullPath = Application.persistentDataPath + "/frame/" + fileName;

            if (File.Exists(fileFullPath)) {
                OnDownloadFinish (fileFullPath, frameUrl);
            } else {
                string dirFullPath = fileFullPath;
                if (dirFullPath.EndsWith(".zip")) {
                    dirFullPath = dirFullPath.Replace(".zip", string.Empty);
                }

                if (checkArchiveFrameValid(dirFullPath)) {
                    GoToWheelOfFortune (dirFullPath);
                } else {
                    _audioBookRequest = ARManager.Instance.Download(subFolder, frameUrl);

                    LocalizedText downloadLocalizedText = downloadButton.GetComponentInChildren<LocalizedText>();
                    if (downloadLocalizedText != null) {
                        downloadLocalizedText.SetLocalizedID("Downloading");
                    }

                    // The interested button is hidden while the frame archive downloads.
                    interestedButton.gameObject.SetActive(false);

                    downloadButton.interactable = false;
                    cancelDownloadButton.gameObject.SetActive(true);
                }
            }
        } else {
            JoinNowButtonTapped();
        }
    }

    /// <summary>
    /// Opens the wheel panel on an extracted frame folder.
    /// </summary>
    public void GoToWheelOfFortune (string frameFolder) {
        navigationController.PushGameObject("Prefabs/WheelOfFortune", true, null, theGameObject => {
            if (theGameObject != null) {
                WheelOfFortunePanel wheelOfFortunePanel = theGameObject.GetComponent<WheelOfFortunePanel>();
                if (wheelOfFortunePanel != null) {
                    wheelOfFortunePanel.path = frameFolder;
                }
            }
        });
    }

    /// <summary>
    /// Opens the SnapAndWin screen with this pop.
    /// </summary>
    public void JoinNowButtonTapped() {
        navigationController.PushGameObject("Prefabs/SnapAndWinViewController", true, null, theGameObject => {
            if (theGameObject != null) {
                SnapAndWinViewController snapAndWinViewController = theGameObject.GetComponent<SnapAndWinViewController>();
                if (snapAndWinViewController != null) {
                    snapAndWinViewController.popJSONNode = popNode;
                }
            }
        });
    }

    /// <summary>
    /// ARManager calls this when a download completes. It does nothing when the download button has
    /// no LocalizedText child. It unzips the file, picks the label by pop type, re-enables the
    /// button and sets buttonState to 1. The SnapAndWin-branch type ignores buttonState in
    /// DownloadButtonTapped.
    /// </summary>
    public void OnDownloadFinish (string pathToSave, string urlString) {
        LocalizedText downloadLocalizedText = downloadButton.GetComponentInChildren<LocalizedText>();
        if (downloadLocalizedText != null) {
            downloadLocalizedText.SetLocalizedID("Unzipping");            

            cancelDownloadButton.gameObject.SetActive (false);

            ARManager.Instance.Unzip(pathToSave);

            if (string.Equals(_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b")) {
                downloadLocalizedText.SetLocalizedID("ViewAudioBook");
            } else if (string.Equals(_popTypeString, "99d1a1a4-cd5e-4734-9b1b-7f3cfec4c6ec") && hasWheelOfFortune) {
                downloadLocalizedText.SetLocalizedID("EnterWheelOfFortune");
            } else {
                downloadLocalizedText.SetLocalizedID("ViewAr");
                ChangeDownloadButtonColor();
            }

            downloadButton.interactable = true;
            
            buttonState = 1;
        }
    }

    /// <summary>
    /// Resets only the label. The download button's interactable flag is not restored here.
    /// </summary>
    public void OnDownloadRequestAborted () {
        LocalizedText downloadLocalizedText = downloadButton.GetComponentInChildren<LocalizedText>();
        if (downloadLocalizedText != null) {
            downloadLocalizedText.SetLocalizedID("Download");        
        }
    }

    /// <summary>
    /// Subscribes to ARManager callbacks for as long as the panel is enabled, and forces portrait
    /// orientation. Web view events are re-attached when a view already exists.
    /// </summary>
    void OnEnable () {
        ARManager.Instance.onDownloadFinishDelegate += OnDownloadFinish;
        ARManager.Instance.onDownloadRequestAbortedDelegate += OnDownloadRequestAborted;
		Screen.orientation = ScreenOrientation.Portrait;

        if (_webView != null) {
            _webView.OnLoadComplete += OnLoadComplete;
            _webView.OnWebViewShouldClose += OnWebViewShouldClose;
        }
    }

    /// <summary>
    /// Mirror of OnEnable, so a disabled panel receives no download callbacks.
    /// </summary>
    void OnDisable () {
        ARManager.Instance.onDownloadFinishDelegate -= OnDownloadFinish;
        ARManager.Instance.onDownloadRequestAbortedDelegate -= OnDownloadRequestAborted;

        if (_webView != null) {
            _webView.OnLoadComplete -= OnLoadComplete;
            _webView.OnWebViewShouldClose -= OnWebViewShouldClose;
        }
    }

    /// <summary>
    /// When opened from the audio book list, this just returns to it. Otherwise it pushes the AR
    /// panel (one prefab for audio pops, another for the other types) and copies the parsed state
    /// into it.
    /// </summary>
    private void ViewAudioBook () {
        if (isFromAudioBook) {
            navigationController.PopGameObject(true);
        } else {
            
            string arPanelPaneName = string.Equals (_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b") ? "Prefabs/AugmentedRealityPanel" : "Prefabs/AugmentedRealityPanelNew";

            navigationController.PushGameObject(arPanelPaneName, true, null, theGameObject => {
                if (theGameObject != null) {
                    AugmentedRealityPanel augmentedRealityPanel = theGameObject.GetComponent<AugmentedRealityPanel>();
                    if (augmentedRealityPanel != null) {
                        try {
                            // The views text holds a plain number only in the base format. AR pops
                            // show "N Views", so int.Parse throws, the exception is swallowed, and
                            // popNode keeps its own count.
                            popNode ["view_count"] = new JSONData(int.Parse(viewsValueText.text));
                        } catch (Exception) {

                        }
                        augmentedRealityPanel.isParsed = true;
                        augmentedRealityPanel.numberOfPages = numberOfPages;
                        augmentedRealityPanel.authorMessageString = _message;
                        augmentedRealityPanel.arBundleFileUrl = _arBundleFileUrl;
                        if (navigationBarTitle != null) {
                            augmentedRealityPanel.SetNavigationBarTitle (this.navigationBarTitle.text);
                        }
                        augmentedRealityPanel.pageAdditionalTextDict = _pageAdditionalTextDict;
                        augmentedRealityPanel.detailJsonAttributes = _jsonAttributesNode;
                        augmentedRealityPanel.popNode = popNode;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Aborts the running request and hides the cancel button. The label is reset only when
    /// ARManager reports the abort through OnDownloadRequestAborted.
    /// </summary>
    public void CancelDownloadButtonTapped() {
        if (_audioBookRequest != null) {
            _audioBookRequest.Abort();
        }

        cancelDownloadButton.gameObject.SetActive(false);
    }    

    /// <summary>
    /// Same id as GetResourcePrimaryReferenceId, but with no null check on popNode.
    /// </summary>
    protected override string GetPopId() {
        return popNode["pop_id"].Value;
    }
    //—————————————
    // Localize Text of AR Experience
    //—————————————
    private string GetLocalizedStringFromJSONArray(JSONArray array) {
        // Returns an empty string for a null or empty array.
        if (array == null || array.Count == 0) {
            return string.Empty;
        }
        
        // Stops at the first element whose language equals languageKey, even when that element has
        // no text. Example: with languageKey "zh", the array [{en,…},{zh,"X"}] returns "X". No
        // match returns an empty string.
        for (int i = 0; i < array.Count; i++) {
            JSONNode arrayElem = array[i];
            JSONNode arrayElemLangNode = arrayElem["language"];
            if (arrayElemLangNode != null) {
                if (string.Equals(arrayElemLangNode.Value, languageKey)) {
                    arrayElemLangNode = arrayElem["text"];
                    if (arrayElemLangNode != null) {
                        return arrayElemLangNode.Value;
                    }
                    break;
                }
            }
        }

        return string.Empty;
    }

    // Controlling UniWebView
    private void ConfigureViewForWeb() {
        // Web mode hides the download and interest buttons, the text and the gallery, and pins the
        // author section to the bottom edge.
        downloadButton.gameObject.SetActive(false);
        interestedButton.gameObject.SetActive(false);
        textSection.SetActive(false);
        multimediaPanel.SetActive(false);

        RectTransform rectTransform = authorSection.GetComponent<RectTransform>();
        rectTransform.anchorMin = new Vector2(0, 0);
        rectTransform.anchorMax = new Vector2(1, 0);
        rectTransform.pivot = new Vector2(0.5f, 0);
        rectTransform.anchoredPosition = new Vector2(0, 0);

        // Reuses an existing UniWebView component, or adds one and attaches its events at
        // creation.
        _webView = GetComponent<UniWebView>();
        if (_webView == null){
            _webView = gameObject.AddComponent<UniWebView>();
            _webView.OnLoadComplete += OnLoadComplete;
            _webView.OnWebViewShouldClose += OnWebViewShouldClose;
        }

        Rect rect = navigationBar.GetComponent<RectTransform>().rect;
        float navHeight = rect.height;
        float authorHeight = authorSection.GetComponent<RectTransform>().rect.height;

        var scaler = FindObjectOfType<CanvasScaler>();
        
        // Converts canvas heights to screen pixels using the CanvasScaler reference height.
        // Example: nav 121 with a reference height of 1920 and a screen height of 1280 gives
        // 80.67, which rounds to 81.
        navHeight = UniWebViewHelper.screenHeight * (navHeight / scaler.referenceResolution.y);
        
        authorHeight = UniWebViewHelper.screenHeight * (authorHeight / scaler.referenceResolution.y);

        // The top inset clears the navigation bar and the bottom inset clears the author section,
        // so the page fills the space between them.
        _webView.insets = new UniWebViewEdgeInsets((int)Mathf.RoundToInt(navHeight), 0, (int)Mathf.RoundToInt(authorHeight), 0);
        _webView.url = _web;
        _webView.Show();

        // Initiate the spinner while loading the website
		_webView.SetShowSpinnerWhenLoading(true);
		_webView.SetSpinnerLabelText(LanguageManager.Instance.Get ("Loading..."));
        _webView.Load();
    }

    /// <summary>
    /// Always false, so every failed load goes down the error path.
    /// </summary>
    public bool IsCancelled(string errorMessage) {
        return false;
    }

    /// <summary>
    /// Hides the shared spinner whether or not the load succeeded. A failure schedules the delayed
    /// error popup.
    /// </summary>
    public void OnLoadComplete(UniWebView webView, bool success, string errorMessage) {
        Spinner.Instance.Hide();

        if (!success && !IsCancelled(errorMessage)) {
            StartCoroutine(HideWebViewAfterDelay(errorMessage));
        }
    }

    /// <summary>
    /// Returning true lets the web view close, and the panel is popped with it.
    /// </summary>
    public bool OnWebViewShouldClose(UniWebView webView) {
        PopGameObject(true);
        return true;
    }

    /// <summary>
    /// Waits one second, shows the error text in a popup whose close button pops the panel, and
    /// hides the web view meanwhile.
    /// </summary>
    private IEnumerator HideWebViewAfterDelay(string errorMessage) {
        yield return new WaitForSeconds(1);
        Popup.Alloc().Init(errorMessage, LanguageManager.Instance.Get("Close"), null, null, index => {
            PopGameObject(true);
        });
        _webView.Hide();
    }

    private void SetFileSizeText() {
        // AR types write the size into their own label. Other types append it to the download
        // button text, for example "Download" becomes "Download (12 MB)". Each call appends again.
        if (string.Equals(_popTypeString, "399fdc1c-db90-4e87-8a24-fc38fbe467cf") || string.Equals(_popTypeString, "72998327-ebff-4893-9975-07d19711d66c") || string.Equals(_popTypeString, "9a875a09-b4be-47e2-880c-21db80373bfa")) {
            if (fileSizeText != null) { 
                fileSizeText.text = _totalFileSize;
            }
        }
        else {
            Text buttonText = downloadButton.GetComponentInChildren<Text>();
            if (buttonText != null) {
                buttonText.text = buttonText.text + " (" + _totalFileSize + ")";
            }
        }
    }

    /// <summary>
    /// AR types show "N Views" and "N Likes" using the counts' integer values. Other types keep the
    /// base formatting.
    /// </summary>
    protected override void UpdateViewLikeText(JSONNode pop) {
        if (string.Equals(_popTypeString, "399fdc1c-db90-4e87-8a24-fc38fbe467cf") || string.Equals(_popTypeString, "72998327-ebff-4893-9975-07d19711d66c") || string.Equals(_popTypeString, "9a875a09-b4be-47e2-880c-21db80373bfa")) {
            if (pop == null) {
                return;
            }
            
            var viewCount = pop["view_count"];
            if (viewsValueText != null && viewCount != null) {
                viewsValueText.text = viewCount.AsInt + " " + LanguageManager.Instance.Get("Views");
            }
            
            var likeCount = pop["like_count"];
            if (likesValueText != null && likeCount != null) {
                likesValueText.text = likeCount.AsInt + " " + LanguageManager.Instance.Get("Likes");
            }
        }
        else {
            base.UpdateViewLikeText(pop);
        }
    }

    /// <summary>
    /// AR types show the localized "Loading" text in both count fields while data loads.
    /// </summary>
    protected override void LoadingViewLike() {
        if (string.Equals(_popTypeString, "399fdc1c-db90-4e87-8a24-fc38fbe467cf") || string.Equals(_popTypeString, "72998327-ebff-4893-9975-07d19711d66c") || string.Equals(_popTypeString, "9a875a09-b4be-47e2-880c-21db80373bfa")) {
            string loadingStr = LanguageManager.Instance.Get("Loading");
            if (likesValueText != null) {
                likesValueText.text = loadingStr;
            }
            if (viewsValueText != null) {
                viewsValueText.text = loadingStr;
            }
        }
        else {
            base.LoadingViewLike();
        }
    }

    /// <summary>
    /// Fixed tint built from 0–255 channel values divided by 255. It marks that AR content is ready
    /// to view.
    /// </summary>
    private void ChangeDownloadButtonColor() {
        Image image = downloadButton.GetComponent<Image>();
        if (image != null) {
            image.color = new Color(57.0f / 255, 190.0f / 255, 79.0f / 255, 1.0f);
        }
    }

    /// <summary>
    /// Depends on _popTypeString, which is null until PopulateDataToUi has run. Before that, the
    /// inspector sprites are used.
    /// </summary>
    public override void LoadLikeSprites() {
        if (string.Equals(_popTypeString, "4174ccc1-4671-408b-abf2-98bfb9c86a5b")) {
            base.LoadLikeSprites();
        }
        else {
            _likeOffSprite = likeOffSprite;
            _likeOnSprite = likeOnSprite;
        }
    }
}

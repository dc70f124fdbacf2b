/*
 * Shows a message board for one pop and plays the audio attached to its messages. The header
 * (owner name, business badge, thumbnail, profile picture, pop type icon) is filled from popNode
 * each time the view appears. When shouldGetMessage is set, the pop's actions are fetched from the
 * server and rebuilt into itemList. The Prinovio table view reads itemList through the data source
 * methods. After a fetch, the last entry's audio is either auto-played or only loaded into Main's
 * shared AudioSource. Child views opened from here set shouldGetMessage through their callbacks,
 * so the list is fetched again the next time this view appears.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using SimpleJSON;
using BestHTTP;

public class ActionPanel : SharePopViewController
    , Prinovio.ITableViewDataSource
{
    [SerializeField]
    public GameObject titleGO;
    JSONArray titleFromData;

    Sprite _defaultProfilePicSprite;

    /// <summary>
    /// Starts true so the first ViewDidAppear fetches the list. OnLike, OnCreate and OnView set it
    /// back to true so the list is fetched again on return.
    /// </summary>
    private bool _shouldGetMessage = true;

    public bool shouldGetMessage
    {
        get { return _shouldGetMessage; }
        set {_shouldGetMessage = value;}
    }

    public int likeCount
    {
        get { return _likeCount; }
        set { _likeCount = value; }
    }

    public int viewCount
    {
        get { return _viewCount; }
        set { _viewCount = value; }
    }
    
    private int _likeCount;
    private int _viewCount;

    public Image userTypeImage;
    public Button likeMessageButton;
    public Image popImage;
    public Image authorImage;
    public Image popTypeImage;
    public Text authorText;

    HTTPRequest _popActionRequest;

    /// <summary>
    /// Template for every row. Its rect height sets the row height, and its reuseIdentifier is the
    /// key for recycling cells.
    /// </summary>
    public MessageBoardButtonPrefab m_cellPrefab;
    public Prinovio.TableView m_tableView;
    /// <summary>
    /// Counts newly instantiated cells, used only to give each one a distinct name.
    /// </summary>
    private int m_numInstancesCreated;
    /// <summary>
    /// Given to each new cell in creation order, so it is not the row number the cell currently
    /// shows.
    /// </summary>
    private int m_index;

    public bool mIsPlaying;
    public bool mIsAudioFound;
    private GameObject mRecordButton;
    private GameObject mPlayButton;
    private GameObject mArButton;
    private GameObject mLogoButton;
    private GameObject mLogoButtonAR;
    private Sprite mRecordSprite;
    private Sprite mStopRecordSprite;
    private Sprite mPlaySprite;
    private Animator mAnimator;
    private string mAudioFileUrl;
    private JSONNode _pop;
    public GoogleAnalyticsV3 googleAnalytics;
    private bool mIsArMarkerFound;
    public TimerLayout timer;
    public Button playButton;
    private float audioLength;
    public RawImage itemImage;
    public string popImageUrl;
    public Button shareButton;
    /// <summary>
    /// Filled lazily by Instance, not by Create.
    /// </summary>
    private static ActionPanel mInstance;

    public bool isShowMessageBoard = true;
    private bool shouldShowAudio = true;
    /// <summary>
    /// Font size for the per-row duration timers; the header timer uses 96 instead.
    /// </summary>
    private int DURATION_FONT_SIZE = 32;

    public JSONNode popNode
    {
        get { return _pop; }
        set { _pop = value; }
    }

    /// <summary>
    /// Looks up the Animator once and caches it; a null result is looked up again on the next call.
    /// </summary>
    private Animator GetAnimator()
    {
        if (mAnimator == null)
        {
            mAnimator = GetComponent<Animator>();
        }

        return mAnimator;
    }
    private GameObject GetRecordButton()
    {
        return mRecordButton;
    }
    /// <summary>
    /// GameObject.Find searches the active scene objects by name. A hit is cached, and a miss is
    /// retried on the next call.
    /// </summary>
    private GameObject GetPlayButton()
    {
        if (mPlayButton == null)
        {
            mPlayButton = GameObject.Find("Play Button");
        }

        return mPlayButton;
    }
    private GameObject GetArButton()
    {
        if (mArButton == null)
        {
            mArButton = GameObject.Find("AR Button");
        }

        return mArButton;
    }

    /// <summary>
    /// Returns the first ActionPanel found in the scene and caches it until that object is
    /// destroyed.
    /// </summary>
    public static ActionPanel Instance
    {
        get
        {
            if (mInstance == null)
            {
                mInstance = FindObjectOfType<ActionPanel>();
            }
            return mInstance;
        }
    }

    /// <summary>
    /// Replaces the logo button's sprite with the record graphic loaded from Resources; mLogoButton
    /// must already be set.
    /// </summary>
    public void ChangeLogo()
    {
        Image logoImage = mLogoButton.GetComponent<Image>();
        if (logoImage != null)
        {
            logoImage.sprite = Resources.Load<Sprite>("Graphics/btn-action-record");
        }
    }

    /// <summary>
    /// Disables the Animator so the panel stays put until ShowActionPanel enables it. Registers
    /// this object as the table's data source and as its visibility listener before any reload.
    /// </summary>
    void Start()
    {
        if (GetAnimator() != null)
        {
            GetAnimator().enabled = false;
        }
        m_tableView.dataSource = this;
        m_tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);

        LogManager.Instance.PageEnter(LogReference.Event.PageMessageBoard);
        _defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");
    }

    void Update()
    {
        // Escape is also the Android hardware back key, so it takes the same path as the on-screen
        // back button.
        if (Input.GetKeyDown (KeyCode.Escape)) {
            BackButtonTapped ();
        }
    }

    void OnEnable()
    {
        Screen.orientation = ScreenOrientation.Portrait;
    }

    /// <summary>
    /// Aborts any pending fetch so its callback cannot fill the list of a view that is going away.
    /// </summary>
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        Spinner.Instance.Hide();
        if (_popActionRequest != null)
        {
            _popActionRequest.Abort();
        }
    }

    public override void ViewDidDisappear()
    {
        LogManager.Instance.PageExit(LogReference.Event.PageMessageBoard);
    }

    public override void ViewDidLoad()
    {
        base.ViewDidLoad();
    }

    /// <summary>
    /// The header is refreshed on every appearance, but the server is queried only when the flag is
    /// set. The ReloadData here shows the current itemList straight away; the fetch reloads again
    /// when it finishes.
    /// </summary>
    public override void ViewDidAppear()
    {
        base.ViewDidAppear();
        PopulateDataToUi();

        if (shouldGetMessage)
        {
            // The pop id comes from the "current_pop_id" PlayerPrefs entry, not from popNode.
            GetMessagesFromServer(UnityEngine.PlayerPrefs.GetString("current_pop_id"));
            shouldGetMessage = false;
        }
        m_tableView.ReloadData();
    }

    /// <summary>
    /// Shows the spinner, then checks connectivity in a coroutine before sending the request. The
    /// query expands owner, files and contents and sorts by createddate descending, so index 0 is
    /// the newest action and the last index is the oldest. The offline branch alerts and hides the
    /// spinner without touching itemList.
    /// </summary>
    public void GetMessagesFromServer(string popId)
    {
        Spinner.ShowStatic(true);

        StartCoroutine(RestStore.Instance.CheckInternetConnection((bool isConnected) =>
        {
            if (isConnected)
            {
                // The handle is kept so BackButtonTapped and ViewWillDisappear can abort it.
                _popActionRequest = RestStore.Instance.SendJSONRequest("https://api.service.example/app/1.0/pop_actions?$expand=pop_pop_actions,owner/profile_image/file,pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/pop_action_contents/ar_file_content&$orderBy=createddate desc&pop_pop_actions/pop=" + popId, HTTPMethods.Get, null, null, (HTTPRequest theRequest, HTTPResponse theResponse) =>
                {
                    Main main = FindObjectOfType<Main>();
                    // A false result means Main handled the error; the response is dropped and
                    // itemList keeps its previous contents.
                    if (!main.HandleRequestError(theRequest, theResponse, true))
                    {
                        return;
                    }
                    string text = theResponse.DataAsText;
                    JSONNode jSONNode = JSONNode.Parse(text);
                    JSONArray jSONArray = jSONNode.AsArray;
                    OnGetMessagesComplete(jSONArray);
                    Spinner.Instance.Hide();
                }, 0, true);
            }
            else
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                Spinner.Instance.Hide();
            }
        }));
    }

    /// <summary>
    /// Follows pop_images[0].image.thumbnail_url and returns null when the array is empty or any
    /// step is missing.
    /// </summary>
    private string GetPopThumbnailImageUrl(JSONNode popNode)
    {
        string result = null;
        JSONArray jSONArray = popNode["pop_images"].AsArray;
        if (jSONArray != null && jSONArray.Count > 0)
        {
            JSONNode jSONNode = jSONArray[0];
            JSONNode jSONNode2 = jSONNode["image"];
            if (jSONNode2 != null)
            {
                JSONNode jSONNode3 = jSONNode2["thumbnail_url"];
                if (jSONNode3 != null)
                {
                    result = jSONNode3;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Loads and instantiates the prefab. Returns null if the prefab, the instance or its
    /// ActionPanel component is missing.
    /// </summary>
    public static ActionPanel Create()
    {
        GameObject original = (Resources.Load("Prefabs/ActionPanel") as GameObject);
        if (original != null)
        {
            GameObject gameObject = Instantiate(original);
            if (gameObject != null)
            {
                ActionPanel component = gameObject.GetComponent<ActionPanel>();
                if (component != null)
                {
                    return component;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Does nothing unless isShowMessageBoard is set. An owner type of 1 shows the business badge;
    /// any other value, or no type, hides it. The thumbnail callback assigns whatever sprite
    /// arrives, but the profile callback ignores null, so a failed fetch leaves the default picture
    /// set just before it.
    /// </summary>
    void PopulateDataToUi()
    {
        if(isShowMessageBoard){
            JSONNode owner = popNode["owner"];
            
            // banner image for business account - hide or unhide accordingly
            JSONNode ownerTypeValue = owner["type"];
            if (ownerTypeValue != null && ownerTypeValue.AsInt == 1) {
                userTypeImage.gameObject.SetActive(true);
                userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
            } else {
                userTypeImage.gameObject.SetActive(false);
            }
            
            // Author name
            if (authorText != null) {
                authorText.text = Utilities.GetDisplayName(owner);
            }
            
            // Pop image - fetch via URL
            string popThumbnailUrl = GetPopThumbnailImageUrl(popNode);
            if (popThumbnailUrl != null) {
                StartCoroutine(Utilities.FetchNetworkImage(popThumbnailUrl, delegate (Sprite theSprite)
                    {
                        if (popImage != null)
                        {
                            popImage.sprite = theSprite;
                        }
                    }, "/images/pop_images/", true));
            }
            
            // Author profile pic - fetch via URL
            authorImage.sprite = _defaultProfilePicSprite;
            string profileImageUrl = Global.GetProfileImageUrl(popNode);
            if (profileImageUrl != null && !String.Equals(profileImageUrl, String.Empty)) {
                StartCoroutine(Utilities.FetchNetworkImage(profileImageUrl, delegate (Sprite theSprite) {
                    if (theSprite != null) {
                        authorImage.sprite = theSprite;
                    }
                }, "/images/profile_images/", true));
            }
            
            // Pop type image
            JSONNode popTypeNode = popNode["pop_type"];
            if(popTypeNode != null){
                string popType = popTypeNode.Value;
                if (popTypeImage != null) {
                    popTypeImage.sprite = Utilities.Instance.SpriteForPopType(popType);
                }
            }    
        }
    }

    /// <summary>
    /// Besides playing the slide-in, this sets timeScale to 0, pausing scaled-time effects until
    /// HideActionPanel restores it.
    /// </summary>
    public void ShowActionPanel()
    {
        if (GetAnimator() != null)
        {
            GetAnimator().enabled = true;
            GetAnimator().Play("ActionMenuSlideIn");
            Time.timeScale = 0f;
            GetMain().BlurScreen(true);
        }
    }

    /// <summary>
    /// Aborts and forgets the request, resets the playback flags and stops the shared audio before
    /// popping this controller, so nothing keeps playing or calls back after it is gone.
    /// </summary>
    public void BackButtonTapped()
    {
        if (_popActionRequest != null) {
            _popActionRequest.Abort();
            _popActionRequest = null;
        }
        Spinner.HideStatic();

        mIsPlaying = false;
        mIsAudioFound = false;
        GetMain().GetAudioSource().Stop();

        PopGameObject(true, null);

        LogManager.Instance.ButtonClick(LogReference.Event.ButtonMessageBack);
    }

    /// <summary>
    /// timeScale must be back at 1 before the wait starts, because WaitForSeconds counts scaled
    /// time and would never finish at 0.
    /// </summary>
    void HideActionPanel()
    {
        if (GetAnimator() != null)
        {
            GetAnimator().Play("ActionMenuSlideOut");
            Time.timeScale = 1f;
            StartCoroutine(WaitForAnimationToComplete(GetAnimator()));
        }
    }

    private IEnumerator WaitForAnimationToComplete(Animator anim)
    {
        // Waits 80% of the current state's length before removing the blur; for example, a 0.5 s
        // state gives 0.4 s.
        yield return new WaitForSeconds(anim.GetCurrentAnimatorStateInfo(0).length * 0.8f);
        Debug.Log("Finished animation");
        GetMain().BlurScreen(false);
    }

    public void ARButtonTapped()
    {
        Debug.Log("AR Button tapped");
        GetMain().EnableAr(true);
        HideActionPanel();
        GetMain().SetArPanelHidden(false);
    }

    /// <summary>
    /// Only alpha exactly 0 makes the group non-interactable; 0.5, for example, stays interactable.
    /// </summary>
    private void SetCanvasGroupAlpha(GameObject go, float alpha)
    {
        CanvasGroup cg = go.GetComponent("CanvasGroup") as CanvasGroup;
        if (cg != null)
        {
            cg.alpha = alpha;
            cg.interactable = (alpha == 0) ? false : true;
        }
    }

    /// <summary>
    /// While playing, the record button is hidden and the AR button is shown. Otherwise the record
    /// button is shown, and the AR button is visible only once a marker has been found.
    /// </summary>
    public void ConfigureButtons()
    {
        if (mIsPlaying)
        {
            SetCanvasGroupAlpha(mRecordButton, 0f);
            SetCanvasGroupAlpha(mArButton, 1f);
        }
        else
        {
            if (mRecordButton != null)
            {
                SetCanvasGroupAlpha(mRecordButton, 1f);
            }

            if (mArButton != null)
            {
                SetCanvasGroupAlpha(mArButton, (mIsArMarkerFound) == false ? 0 : 1);
            }
        }
    }
    public void ImageButtonTapped()
    {
        Debug.Log("Image Button Tapped");
        Popup.Alloc().Init("Coming Soon...", true, null);
    }

    public void DateButtonTapped()
    {
        Debug.Log("Date Button Tapped");
        Popup.Alloc().Init("Coming Soon...", true, null);
    }

    public void LocationButtonTapped()
    {
        Debug.Log("Location Button Tapped");
        Popup.Alloc().Init("Coming Soon...", true, null);
    }

    public void ContactsButtonTapped()
    {
        Debug.Log("Contacts Button Tapped");
        Popup.Alloc().Init("Coming Soon...", true, null);
    }
    
    /// <summary>
    /// Stops the shared audio before pushing the create view in message-board mode. Its onCreate
    /// callback sets shouldGetMessage, so the list is fetched again on return.
    /// </summary>
    public void CreateButtonTapped()
    {
        // Pause all audio
        GetMain().GetAudioSource().Stop();

        navigationController.PushGameObject("Prefabs/CreateSaySomethingViewController", true, null, delegate(GameObject gameObject) {
            CreatePanel createSaySomethingViewController = gameObject.GetComponent<CreatePanel>();
            createSaySomethingViewController.isMessageBoardMode = true;
            createSaySomethingViewController.onCreate += OnCreate;
        });        
    }

    /// <summary>
    /// Null until the first successful fetch, then replaced whole on each fetch. It keeps the
    /// server's newest-first order.
    /// </summary>
    private List<MessageBoardItem> itemList;

    public int GetNumberOfRowsForTableView(Prinovio.TableView tableView)
    {
        if (itemList == null) {
            return 0;
        }
        return itemList.Count;
    }

    /// <summary>
    /// Every row has the same height, taken from the prefab's rect.
    /// </summary>
    public float GetHeightForRowInTableView(Prinovio.TableView tableView, int row)
    {
        RectTransform rt = this.m_cellPrefab.transform as RectTransform;
        return rt.rect.height;
    }

    /// <summary>
    /// Reuses a pooled cell when one is available and otherwise instantiates one; the third new
    /// cell, for example, is named "VisibleCounterCellInstance_3". Absent counts show "0". The
    /// picture is reset to the default before the async fetch because a recycled cell still holds
    /// the previous row's picture.
    /// </summary>
    public Prinovio.TableViewCell GetCellForRowInTableView(Prinovio.TableView tableView, int row)
    {
        MessageBoardButtonPrefab cell = tableView.GetReusableCell (this.m_cellPrefab.reuseIdentifier) as MessageBoardButtonPrefab;
        if(cell == null) {
            cell = GameObject.Instantiate(m_cellPrefab);
            cell.name = "VisibleCounterCellInstance_" + (++m_numInstancesCreated);
            cell.index = m_index;
            m_index++;
        }

        MessageBoardItem item = this.itemList[row];
        if (item != null)
        {
            cell.authorName.text = item.authorName != null ? item.authorName : String.Empty;
            cell.viewCountValueText.text = item.viewCount != null ? item.viewCount : "0";
            cell.likeCountValueText.text = item.likeCount != null ? item.likeCount : "0";

            switch(item.userType){
                case 1:
                    cell.userTypeImage.gameObject.SetActive(true);
                    cell.userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
                break;

                case 0:
                default:
                    cell.userTypeImage.gameObject.SetActive(false);
                    break;
            }

            cell.timeStampText.text = item.date != null ? item.date : String.Empty;

            cell.authorImage.sprite = _defaultProfilePicSprite;

            string profileImageUrl = item.profileImageUrl;
            if (profileImageUrl != null && !String.Equals(profileImageUrl, String.Empty)) {
                StartCoroutine(Utilities.FetchNetworkImage(profileImageUrl, delegate (Sprite theSprite) {
                    if (theSprite != null) {
                        cell.authorImage.sprite = theSprite;
                    }
                }, "/images/profile_images/", true));
            }
            
            int index = row;
            // Recycled cells keep their old listeners. Without this, one tap would open every row
            // the cell has ever shown.
            cell.button.onClick.RemoveAllListeners();
            cell.button.onClick.AddListener(delegate {
                TableViewDidSelectRow(index);
            });
        }
        
        return cell;
    }

    /// <summary>
    /// Shows "--" until a duration is known. An audioLength of 0 means not yet measured, so the
    /// cell is asked to measure it. The callback ignores results whose row differs, and it caches
    /// the length on the item so a later reappearance skips the load.
    /// </summary>
    public void TableViewCellVisibilityChanged(int row, bool isVisible) {
        if (isVisible) {
            MessageBoardButtonPrefab cell = (MessageBoardButtonPrefab) m_tableView.GetCellAtRow(row);
            cell.NotifyBecameVisible();

            cell.timerLayout.SetTimerText("--", DURATION_FONT_SIZE);
            MessageBoardItem item = itemList[row];
            if (item.audioLength != 0) {
                cell.timerLayout.SetTime(item.audioLength, DURATION_FONT_SIZE, false);
            } else {
                cell.InitAudioLength(item.audioFileUrl, row, delegate (int theRow, float theAudioLength) {
                    if (theRow == row) {
                        cell.timerLayout.SetTime(theAudioLength, DURATION_FONT_SIZE, false);
                        item.audioLength = theAudioLength;
                    }
                });
            }


        }
    }

	/// <summary>
	/// Ignores indexes past the end of the list and stops the shared audio before opening the
	/// message. The last row, which is the oldest action in the server's order, is flagged as the
	/// author's message.
	/// </summary>
	public void TableViewDidSelectRow(int index) {

        if (index >= itemList.Count) {
            return;
        }
        MessageBoardItem item = itemList [index];

		// pause audio first
        GetMain().GetAudioSource().Stop();
        
        navigationController.PushGameObject("Prefabs/MessagePanel", true, null, delegate(GameObject gameObject) {
            MessageViewController messageViewController =  gameObject.GetComponent<MessageViewController>();
            messageViewController.onLike += OnLike;
            messageViewController.onView += OnView;
            messageViewController.item = item;
            messageViewController.popId = GetResourcePrimaryReferenceId();
            messageViewController.popImageUrl = Global.GetPopImageUrl(popNode, null);
            messageViewController.isAuthorMessage = index == itemList.Count - 1;
            messageViewController.popNode = popNode;
        });    
	}

    public void OnLike() {
        this.shouldGetMessage = true;
    }

    public void OnCreate() {
        this.shouldGetMessage = true;
    }
    public void OnView() {
        this.shouldGetMessage = true;
    }

    /// <summary>
    /// A null array leaves the previous list and table unchanged. Otherwise each entry becomes a
    /// MessageBoardItem that keeps its raw node plus the fields the cells and playback read.
    /// </summary>
    public void OnGetMessagesComplete(JSONArray json)
    {
        int playsCount = 0;
        int viewsCount = 0;
        if (json != null)
        {
            itemList = new List<MessageBoardItem>();
            for (int i = 0, j = json.Count; i < j; i++)
            {
                JSONNode jsonNode = json[i] as JSONNode;
                MessageBoardItem item = new MessageBoardItem();
                item.popActionJSONNode = jsonNode;

                JSONNode owner = jsonNode["owner"];
                item.popActionId = jsonNode["pop_action_id"].Value;

                if (owner != null) {
                    item.authorName = Utilities.GetDisplayName(owner);
                    JSONNode usernameNode = owner["username"];
                    if (usernameNode != null) {
                        item.userId = usernameNode.Value;
                    }
                    JSONNode profileImage = owner["profile_image"];
                    if (profileImage != null) {
                        JSONNode file = profileImage["file"];
                        if (file != null) {
                            item.profileImageUrl = file["file_url"].Value;
                        }
                    }
                    // Only a type of 1 shows the business badge in GetCellForRowInTableView; every
                    // other value takes the default branch.
                    item.userType = owner["type"].AsInt;
                }

                // Only the first attached file supplies the message's audio URL.
                JSONArray popActionFiles = jsonNode["pop_action_files"].AsArray;
                if (popActionFiles.Count > 0) {
                    JSONNode firstPopActionFiles = popActionFiles[0];
                    JSONNode file = firstPopActionFiles["file"];
                    if (file != null) {
                        string fileUrl = file["file_url"];
                        if (fileUrl != null) {
                            item.audioFileUrl = fileUrl;
                        }
                    }
                }
                

                JSONNode viewCountNode = jsonNode["view_count"];
                if (viewCountNode != null) {
                    int viewCount = viewCountNode.AsInt;
                    viewsCount += viewCount;
                    // Counts are stored as text, for example 12 becomes "12". If the node is
                    // absent, the field stays null and the cell shows "0".
                    item.viewCount = viewCount + String.Empty;
                }

                JSONNode likeCountNode = jsonNode["like_count"];
                if (likeCountNode != null) {
                    int likeCount = likeCountNode.AsInt;
                    playsCount += likeCount;
                    item.likeCount = likeCount + String.Empty;
                }

                try
                {
                    // createddate is read as a long and formatted by
                    // Utilities.ConvertToDateString.
                    item.date = Utilities.ConvertToDateString(long.Parse(jsonNode["createddate"].Value));
                }
                catch(System.IO.IOException e)
                {
                    Debug.Log(e.Message);
                }
                itemList.Add(item);
            }

            // Reloads and scrolls to the top so the new list starts at its newest entry.
            m_tableView.ReloadData();
            m_tableView.scrollY = 0.0f;

            if (itemList.Count > 0) {
                SetFirstItem();
            }
        }
    }

    /// <summary>
    /// Acts on the last item, which is the oldest action. The PlayerPrefs key is its userId joined
    /// directly to the resolved URL. The first time a key is seen it is stored and playback starts;
    /// after that the clip is only loaded and its duration shown.
    /// </summary>
    void SetFirstItem() {

        //First get and play audio
        MessageBoardItem item   = itemList[itemList.Count - 1];
        string audioFileUrl     = GetUrl(item.audioFileUrl);

        if (PlayerPrefs.HasKey(item.userId + audioFileUrl)) {
            StartCoroutine(FetchAudio(audioFileUrl));
        } else {
            PlayerPrefs.SetString(item.userId + audioFileUrl, audioFileUrl);
            PlayButtonTapped();
        }
    }

    string GetUrl(string audioFileUrl)
    {

        string localPath    = GetLocalPath(audioFileUrl);
        string url          = String.Empty;

        if (File.Exists(localPath)) {
            if (localPath.Contains("\\"))
                localPath       = localPath.Replace("\\", "/");

            url = "file://" + localPath;
        } else {
            url = audioFileUrl;
        }
        return url;
    }


    /// <summary>
    /// Adds an AudioClipFetcher on first use. A loaded clip goes into Main's shared AudioSource,
    /// and the header timer shows its whole seconds, so 12.7 s shows as 12. The spinner is hidden
    /// even when no clip arrives.
    /// </summary>
    private System.Collections.IEnumerator FetchAudio(string url)
    {
        Spinner.ShowStatic(true);

        AudioClipFetcher fetcher = GetComponent<AudioClipFetcher>();
        if (fetcher == null)
        {
            fetcher = gameObject.AddComponent<AudioClipFetcher>();
        }

        yield return StartCoroutine(fetcher.FetchAudio(url, delegate(AudioClip theAudioClip)
            {
                if (theAudioClip != null)
                {
                    Main main = FindObjectOfType<Main>();
                    main.GetAudioSource().clip = theAudioClip;
                    
                    audioLength     = theAudioClip.length;
                    float floorTime = Mathf.Floor (audioLength);

                    timer.gameObject.SetActive(true);
                    timer.SetTime(floorTime, 96, true);
                }
                Spinner.Instance.Hide();
            }));
    }


    string GetLocalPath(string audioFileUrl)
    {
        return SavWav.GetLocalPath(GetLastDirectoryWithFileName(audioFileUrl));
    }

    /// <summary>
    /// Returns null for null or empty input. Otherwise it keeps only the last path segment: a path
    /// ending in /files/abc/clip.wav gives "audio/clip.wav".
    /// </summary>
    string GetLastDirectoryWithFileName(string audioFileUrl) {
        if (audioFileUrl == null || String.Equals(audioFileUrl, String.Empty)) {
            return null;
        }

        System.Uri myUri = new System.Uri(audioFileUrl);
        string[] segs = myUri.Segments;
        string lastDirectoryWithFileName = segs.Last();

        return "audio/" + lastDirectoryWithFileName;
    }

    public UnityEngine.UI.Image playButtonImage;
    public Sprite playButtonSprite;
    public Sprite stopButtonSprite;

    /// <summary>
    /// Toggles playback of the last item's audio. If the shared source is playing, it stops it,
    /// resets the timer to the clip's whole-second length and restores the play sprite. Otherwise
    /// it fetches and plays the clip and records a view on the server.
    /// </summary>
    public void PlayButtonTapped()
    {
        Debug.Log("Play button tapped");

        //Get the last message
        MessageBoardItem myItem = itemList[itemList.Count - 1];
        string audioFileUrl     = myItem.audioFileUrl;

        Main main = FindObjectOfType<Main>();
        if (audioFileUrl == null) 
        {
            main.ShowPopup("Audio file not found");
            return;
        }

        if (main.GetAudioSource().isPlaying)
        {
            timer.StopTimer();
            main.GetAudioSource().Stop();

            float floorTime = Mathf.Floor (main.GetAudioSource().clip.length);
            timer.gameObject.SetActive(true);
            timer.SetTime(floorTime, 96, true);

            playButtonImage.sprite = playButtonSprite;
        }
        else
        {
            StartCoroutine(FetchAudioAndPlay(audioFileUrl));

            // create vote history entry so the server knows what pops, the user has viewed
            GetMain().CreateHistory("pop_actions", myItem.popActionId, Global.ACTION_TYPE.VIEW, delegate(HTTPRequest request, HTTPResponse response)
            {
                // The callback can arrive after the panel is destroyed or hidden, so the count is
                // updated only while it is still active. The last item's count is bumped locally,
                // for example "4" becomes "5", then the table is redrawn.
                if(this != null && this.gameObject.activeSelf && this.gameObject.activeInHierarchy) {
                    string playback = itemList[itemList.Count - 1].viewCount;
                    int play        = int.Parse(playback) + 1;
                    itemList[itemList.Count - 1].viewCount = play + String.Empty;

                    m_tableView.ReloadData();
                }
            });

        }

        LogManager.Instance.ButtonClick(LogReference.Event.ButtonMessageBoardPlay);
    }

    /// <summary>
    /// Resolves the URL to a cached file when one exists. Waiting for FetchAudio guarantees the
    /// clip is assigned before Play starts the source.
    /// </summary>
    private System.Collections.IEnumerator FetchAudioAndPlay(string audioFileUrl)
    {
        if (audioFileUrl != null) {
            string url      =  GetUrl(audioFileUrl);

            yield return StartCoroutine(FetchAudio(url));
            yield return StartCoroutine(Play());
        }
    }

    /// <summary>
    /// Starts the shared source and shows the stop sprite until WaitForAudioToEnd finishes.
    /// </summary>
    private System.Collections.IEnumerator Play()
    {
        Main main = FindObjectOfType<Main>();
        main.GetAudioSource().Play();
        playButtonImage.sprite = stopButtonSprite;

        yield return StartCoroutine(WaitForAudioToEnd());
    }


    /// <summary>
    /// Polls once per frame. The loop also ends when PlayButtonTapped stops the source, and then
    /// the timer and sprite are reset the same way.
    /// </summary>
    private System.Collections.IEnumerator WaitForAudioToEnd()
    {
        timer.StartTimer();

        Main main = FindObjectOfType<Main>();
        while (main.GetAudioSource().isPlaying)
        {
            yield return null;
        }

        timer.StopTimer();
        playButtonImage.sprite = playButtonSprite;
    }

    /// <summary>
    /// The pop's id from popNode, used for the message view's popId.
    /// </summary>
    protected override string GetResourcePrimaryReferenceId() 
    {
        return popNode["pop_id"].Value;
    }

    protected override void LogLikePop() 
    {
        LogManager.Instance.ButtonClick(LogReference.Event.ButtonMessageBoardLike);
    }
    
    /// <summary>
    /// Opens the full-size view only when popNode yields a non-empty image URL.
    /// </summary>
    public void OnThumbnailTapped() {
        string fileUrlValue = Global.GetPopImageUrl(popNode, null);

        if (fileUrlValue != null && !string.Equals(fileUrlValue, string.Empty)) {
            navigationController.PushGameObject("Prefabs/FullSizeImagePanel", true, null, delegate(GameObject theGameObject) {
                if (theGameObject != null) {
                    FullSizeImageViewController fullSizeImageViewController = theGameObject.GetComponent<FullSizeImageViewController>();
                    if (fullSizeImageViewController != null) {
                        fullSizeImageViewController.imageUrl = fileUrlValue;
                    }
                }
            });
        }
    }    

    protected override string GetPopId()
    {
        return popNode["pop_id"].Value;
    }

    /// <summary>
    /// The dialog becomes a sibling of this panel. Passing false to SetParent keeps its prefab
    /// layout instead of its world position. It receives the pop and the sharing parameters for a
    /// message-board pop.
    /// </summary>
    public void PushReportDialog(){
        GameObject reportDialogGO = GameObject.Instantiate(Resources.Load("Prefabs/ReportDialog") as GameObject) as GameObject;
        reportDialogGO.transform.SetParent(gameObject.transform.parent, false);

        ReportDialog reportDialog = reportDialogGO.GetComponent<ReportDialog>();
        reportDialog.popNode = popNode;

        Dictionary<string, object> sharingParams = new Dictionary<string, object>();
        sharingParams.Add("sharing_type", TalmeRenFacebookUtils.SharingType.MessageBoardPop);
        sharingParams.Add("object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POP_MESSAGE_BOARDS);
        sharingParams.Add("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE);
        sharingParams.Add("action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE);
        reportDialog.sharingParams = sharingParams;
    }
}

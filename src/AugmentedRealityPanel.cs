/*
 * Runs an AR detail screen for one pop. The screen turns the pop's JSON into settings, gets a
 * Vuforia data set either from local storage or by download, then attaches a model, video, audio
 * or mixed content to each trackable in that data set. Control flows as follows: setting popNode
 * calls PopulateDataToUi, whose parse step fills detailJsonAttributes, arBundleFileUrl,
 * popContentList and pageAdditionalTextDict. ViewDidAppear then either downloads (OnDownloadFinish
 * follows) or calls LoadDataSetFromLocal, and ARManager answers with OnDataSetActivated, which
 * starts one coroutine per trackable. The fields _bundle, augmentedObject and myTrackableBehaviour
 * are shared, as are the flags didFoundOnce, didLost and isTracked. The tracking found/lost
 * handlers, SetParentToCamera and AdjustCameraChildObject use these to move content between the
 * marker and the camera. Screenshot sharing, coupons, favourites and a page/audio timer UI hang
 * off the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LitJson;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Lean.Touch;
using Vuforia;

public class AugmentedRealityPanel : PopDetailViewController
{
  /// <summary>
  /// Screenshot held back while a coupon pop is shown first; ViewDidAppear hands it to
  /// DoActionOnScreenshotTaken on return and clears it so it is handled once.
  /// </summary>
  public Texture2D myScreenshot;

  /// <summary>
  /// Pop-action attributes merged by ParseARPopJSONNode. It stays null until parsing, except that
  /// ProceedToCoupon may fill it from the detail action. Most setup, screenshot and game methods
  /// read it directly.
  /// </summary>
  public JSONNode detailJsonAttributes;

  /// <summary>
  /// Data set returned by ARManager.LoadDataSet. When it is null, content is loaded onto the camera
  /// instead. The whack-a-mole client uses it to pick trackables, and ViewWillDisappear uses it to
  /// drop handlers.
  /// </summary>
  private DataSet _dataSet;
  public RectTransform authorBarRectTransform;

  /// <summary>
  /// Image id from the last SetPageDetail call; it decides whether the timer is reset and is passed
  /// to every audio player when play is tapped.
  /// </summary>
  public string _currentImageId;

  public GameObject authorMessage;

  public GameObject innerPageMessage;

  public Image scanInnerPageImage;

  public Image pageImage;

  public Image playButtonImage;

  public Sprite playSprite;

  public Sprite stopSprite;

  public Text pageText;

  public Button playButton;

  public Text durationText;

  public string authorMessageString;

  /// <summary>
  /// Page count shown in numberOfPagesText; ParseARPopJSONNode sets it from the number of distinct
  /// page image ids.
  /// </summary>
  public int numberOfPages;

  /// <summary>
  /// When true, the splash is hidden at once, parsing in PopulateDataToUi is skipped and view
  /// history is not fired on appear.
  /// </summary>
  public bool isParsed;

  public Text innerPageAdditionalText;

  public Text authorMessageText;

  public Text numberOfPagesText;

  public Text numberOfPagesLabel;

  public Text navigationBarTitle;

  private string _popType;

  /// <summary>
  /// Page data keyed by image_id. Each value holds "page_number" as a boxed int and
  /// "additional_text" as a string. It stays null when the pop has no page actions, and
  /// SetPageDetail then does nothing.
  /// </summary>
  public Dictionary<string, Dictionary<string, object>> pageAdditionalTextDict;

  /// <summary>
  /// URL of the zipped bundle; its last path segment names both the zip file and, without
  /// extension, the unzipped folder.
  /// </summary>
  public string arBundleFileUrl;

  public Image splashImage;

  public Image popTypeImage;

  private Sprite _defaultProfilePicSprite;

  public Image authorImage;

  public Text authorText;

  public Image userTypeImage;

  /// <summary>
  /// Vuforia behaviour state captured in ViewWillAppear and put back in ViewDidDisappear, since
  /// loading code enables the behaviour.
  /// </summary>
  private bool wasQcarEnabled;

  private JSONNode _pop;

  public Button bookFairBackButton;

  /// <summary>
  /// Camera-parent pose restored in OnDisable; ConfigureArGame stores the pose found before it
  /// moves the camera for a game.
  /// </summary>
  public Vector3 defaultCameraPosition;

  public Vector3 defaultCameraRotation;

  /// <summary>
  /// Seconds taken by the splash image fade-out.
  /// </summary>
  private static float ANIMATION_DURATION = 0.8f;

  /// <summary>
  /// Marker images loaded for mixed content, each named after its trackable so
  /// AddArPopCollectionControls can find the one for the found marker.
  /// </summary>
  public List<Texture2D> planeTexture2DList = new List<Texture2D>();

  private bool isMovable;

  /// <summary>
  /// Set by SetupAnim from "object_stay_on_lost_track". When true, a lost marker moves the model
  /// onto the camera instead of leaving it with the marker.
  /// </summary>
  private bool objectStayOnLostTrack;

  private Vector3[] _localAttributesOnCam;

  /// <summary>
  /// One entry per "ar_file_content" of the pop actions; entries are matched to trackables by
  /// marker_name, first match wins.
  /// </summary>
  public List<PopContent> popContentList;

  /// <summary>
  /// The "msp_" keys hold the portrait pose and the "msl_" keys the landscape pose, used when an
  /// object hangs under the camera. Each key overrides one component, and a missing key keeps the
  /// current value.
  /// </summary>
  private string KEY_PORTRAIT_POS_X = "msp_pos_x";

  private string KEY_PORTRAIT_POS_Y = "msp_pos_y";

  private string KEY_PORTRAIT_POS_Z = "msp_pos_z";

  private string KEY_LANDSCAPE_POS_X = "msl_pos_x";

  private string KEY_LANDSCAPE_POS_Y = "msl_pos_y";

  private string KEY_LANDSCAPE_POS_Z = "msl_pos_z";

  private string KEY_PORTRAIT_ROT_X = "msp_rot_x";

  private string KEY_PORTRAIT_ROT_Y = "msp_rot_y";

  private string KEY_PORTRAIT_ROT_Z = "msp_rot_z";

  private string KEY_LANDSCAPE_ROT_X = "msl_rot_x";

  private string KEY_LANDSCAPE_ROT_Y = "msl_rot_y";

  private string KEY_LANDSCAPE_ROT_Z = "msl_rot_z";

  private string KEY_PORTRAIT_SCALE_X = "msp_scale_x";

  private string KEY_PORTRAIT_SCALE_Y = "msp_scale_y";

  private string KEY_PORTRAIT_SCALE_Z = "msp_scale_z";

  private string KEY_LANDSCAPE_SCALE_X = "msl_scale_x";

  private string KEY_LANDSCAPE_SCALE_Y = "msl_scale_y";

  private string KEY_LANDSCAPE_SCALE_Z = "msl_scale_z";

  /// <summary>
  /// Models of the mixed-content pop type; each is kept inactive under its marker and later found
  /// by its parent transform to show or hide it.
  /// </summary>
  private List<GameObject> models = new List<GameObject>();

  /// <summary>
  /// Loaded bundles keyed by file name so a file already opened is reused instead of loaded twice;
  /// OnDestroy unloads each.
  /// </summary>
  private Dictionary<string, AssetBundle> _bundles = new Dictionary<string, AssetBundle>();

  /// <summary>
  /// Lock that makes GetAndAssignModel coroutines load one model at a time, so replacing
  /// augmentedObject is not interleaved.
  /// </summary>
  private bool assigningModelInProgress;

  private List<string> _assetBundleNameList;

  /// <summary>
  /// Bundle most recently loaded or reused; LoadSingleModel, SetupModel, ConfigureArGame and the
  /// model selector read it, so LoadModel must set it first.
  /// </summary>
  private AssetBundle _bundle;

  private GameObject arPlanePrefab;

  private GameObject favouriteListButtonPrefab;

  private GameObject currentPlane;

  private GameObject favouriteListButton;

  public GameObject favouriteListPanel;

  public bool isDownloaded = true;

  /// <summary>
  /// One video-manager object per trackable, named after the trackable name so
  /// GetTrackedVideoGameObject can find it.
  /// </summary>
  private List<GameObject> videoGameObjectArray = new List<GameObject>();

  private List<ImageTargetPlayAudio> audioList;

  /// <summary>
  /// Count of started model assignments; with modelGetAndAssignDone it tells
  /// ConfigureAfterGetAndAssignModel when all models have loaded.
  /// </summary>
  private int modelToGetAndAssign;

  private int modelGetAndAssignDone;

  private VerticalSelector modelSelector;

  /// <summary>
  /// Index into "items" of the model on screen: random at first load, then set by the vertical
  /// selector.
  /// </summary>
  private int modelIndex;

  /// <summary>
  /// Number of entries in "items"; the selector is shown only when this is above 1.
  /// </summary>
  private int modelCount;

  /// <summary>
  /// "model_settings" of the last loaded attributes; BuildItemJson reads entries from it by
  /// ref_index.
  /// </summary>
  private JSONNode modelSettingArray;

  private JSONNode itemArray;

  public GameObject videoManagerPrefab;

  public GameObject switchCameraButton;

  public GameObject takePhotoButton;

  public GameObject flashButton;

  public GameObject navigationBar;

  public Sprite likeOffSprite;

  public Sprite likeOnSprite;

  /// <summary>
  /// Only the value 2, together with isDownloaded false, makes ViewDidAppear download the bundle.
  /// </summary>
  public int downloadMode;

  private BestHTTP.HTTPRequest arBundleRequest;

  public DownloadProgressPanel downloadProgressPanel;

  public GameObject arGamePanel;

  public GameObject arBrandPanel;

  /// <summary>
  /// The one model shown for non-mixed pop types; whenever it is replaced it is destroyed together
  /// with augmentedObjectAssociatedObjects.
  /// </summary>
  private GameObject augmentedObject;

  /// <summary>
  /// Canvases taken out of the model's hierarchy but owned by it; they are destroyed whenever the
  /// model is, and Update keeps them unparented.
  /// </summary>
  private List<GameObject> augmentedObjectAssociatedObjects;

  /// <summary>
  /// Last trackable assigned or found; video, audio, selection, favourites and OnDestroy all act on
  /// it.
  /// </summary>
  private TrackableBehaviour myTrackableBehaviour;

  /// <summary>
  /// Video scale saved the first time the video leaves its marker and put back by ShowVideo;
  /// Vector3.zero means nothing is saved yet.
  /// </summary>
  private Vector3 oldLocalScale;

  /// <summary>
  /// True once any marker has been found; lost events before that are ignored.
  /// </summary>
  private bool didFoundOnce;

  /// <summary>
  /// True after any marker loss; ShowVideo and the found handler use it to restore what the loss
  /// changed.
  /// </summary>
  private bool didLost;

  /// <summary>
  /// True while a marker is currently tracked.
  /// </summary>
  private bool isTracked;

  /// <summary>
  /// Pose of augmentedObject on its marker, saved by SetParentToCamera and applied again when the
  /// marker is found.
  /// </summary>
  private Vector3[] _localAttributesOnMarker;

  public Vector3 objPosUnderCam;

  public Vector3 objRotUnderCam;

  private List<GameObject> deactivatedGameObjectList;

  /// <summary>
  /// Setting a non-null node fills the UI and, unless isParsed, parses the pop actions; setting
  /// null only stores it.
  /// </summary>
  public JSONNode popNode
  {
    get { return _pop; }
    set
    {
      _pop = value;
      if (_pop != null)
      {
        PopulateDataToUi();
      }
    }
  }

  /// <summary>
  /// Created lazily as three vectors on first read.
  /// </summary>
  private Vector3[] LocalAttributesOnCam
  {
    get
    {
      if (this._localAttributesOnCam == null)
      {
        this._localAttributesOnCam = new Vector3[3];
      }
      return this._localAttributesOnCam;
    }
    set { this._localAttributesOnCam = value; }
  }

  /// <summary>
  /// Progress panel starts hidden; DownloadArBundle shows it and OnDownloadFinish hides it again.
  /// </summary>
  private void Start()
  {
    if (null != this.downloadProgressPanel)
    {
      this.downloadProgressPanel.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Sets the initial UI: author message shown, page details, game, favourite and brand panels
  /// hidden. ResetUI later restores much of the same state.
  /// </summary>
  private void Awake()
  {
    _defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");
    if (null != this.innerPageAdditionalText)
    {
      this.innerPageAdditionalText.text = String.Empty;
    }
    if (null != this.authorMessage)
    {
      this.authorMessage.SetActive(true);
    }
    if (null != this.innerPageMessage)
    {
      this.innerPageMessage.SetActive(false);
    }
    if (null != this.pageImage)
    {
      this.pageImage.gameObject.SetActive(false);
    }
    if (null != this.arGamePanel)
    {
      this.arGamePanel.SetActive(false);
    }
    if (null != this.favouriteListPanel)
    {
      this.favouriteListPanel.SetActive(false);
    }
    if (null != this.arBrandPanel)
    {
      this.arBrandPanel.SetActive(false);
    }
    // The selector is searched with inactive children included; it stays hidden until LoadModel
    // finds more than one item.
    this.modelSelector = this.GetComponentInChildren<VerticalSelector>(true);
    if (null != this.modelSelector)
    {
      this.modelSelector.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Subscribes to download, data-set, screenshot, tracking, resolution and selector events;
  /// OnDisable removes the same set, so both must be edited together.
  /// </summary>
  private void OnEnable()
  {
    ARManager.Instance.onDownloadFinishDelegate += new ARManager.OnDownloadFinish(OnDownloadFinish);
    ARManager.Instance.onDownloadErrorDelegate += new ARManager.OnDownloadError(OnDownloadError);
    ARManager.Instance.onDataSetActivatedDelegate += new ARManager.OnDataSetActivated(OnDataSetActivated);
    ScreenshotManager.OnScreenshotTaken += this.ScreenshotManager_OnScreenshotTaken;
    ScreenshotManager.OnScreenshotSaved += this.ScreenshotManager_OnScreenshotSaved;
    DefaultTrackableEventHandler.onTrackingFoundEvent += DefaultTrackableEventHandler_onTrackingFoundEvent;
    DefaultTrackableEventHandler.onTrackingLostEvent += DefaultTrackableEventHandler_onTrackingLostEvent;
    ChangeOrientationIfNecessary();
    DeviceChange.OnResolutionChange += OnResolutionChange;
    VerticalSelector.OnSelectEvent += OnVerticalSelectorSelect;
    // This list is created here rather than at field declaration, so Update and the
    // model-replacement code rely on OnEnable having run.
    this.augmentedObjectAssociatedObjects = new List<GameObject>();
  }

  /// <summary>
  /// Unsubscribes from events and undoes camera and Vuforia changes made while this panel was
  /// active.
  /// </summary>
  private void OnDisable()
  {
    ARManager.Instance.onDownloadFinishDelegate -= new ARManager.OnDownloadFinish(OnDownloadFinish);
    ARManager.Instance.onDownloadErrorDelegate -= new ARManager.OnDownloadError(OnDownloadError);
    ARManager.Instance.onDataSetActivatedDelegate -= new ARManager.OnDataSetActivated(OnDataSetActivated);
    ScreenshotManager.OnScreenshotTaken -= ScreenshotManager_OnScreenshotTaken;
    ScreenshotManager.OnScreenshotSaved -= ScreenshotManager_OnScreenshotSaved;
    DefaultTrackableEventHandler.onTrackingFoundEvent -= DefaultTrackableEventHandler_onTrackingFoundEvent;
    DefaultTrackableEventHandler.onTrackingLostEvent -= DefaultTrackableEventHandler_onTrackingLostEvent;
    // Puts the camera parent back at the pose saved before ConfigureArGame moved it, checking each
    // link because the camera may already be gone.
    if (null != UnityEngine.Camera.main)
    {
      Transform camT = UnityEngine.Camera.main.transform;
      if (null != camT)
      {
        Transform camParentT = camT.parent;
        if (null != camParentT)
        {
          camParentT.position = defaultCameraPosition;
          camParentT.localEulerAngles = defaultCameraRotation;
        }
      }
    }

    // Drops the limit back to one tracked image at a time.
    VuforiaUnity.SetHint(VuforiaUnity.VuforiaHint.HINT_MAX_SIMULTANEOUS_IMAGE_TARGETS, 1);
    if (null != audioList)
    {
      foreach (ImageTargetPlayAudio imageTargetPA in audioList)
      {
        if (imageTargetPA.IsPlaying())
        {
          imageTargetPA.StopAudio();
        }
      }
    }
    // Clears tracking history so the next enable starts as if no marker had been seen.
    didFoundOnce = false;
    didLost = false;
    DeviceChange.OnResolutionChange -= OnResolutionChange;
    VerticalSelector.OnSelectEvent -= OnVerticalSelectorSelect;
  }

  /// <summary>
  /// Runs whack-a-mole setup on the current model with the merged attributes; it must be called
  /// only after every model has loaded.
  /// </summary>
  private void ConfigureAfterAllLoading()
  {
    ConfigureWhackAMole(this.augmentedObject, this.detailJsonAttributes);
  }

  /// <summary>
  /// Locks the screen to the current device orientation, then switches to autorotation among
  /// portrait and both landscapes. Face-up, face-down or unknown orientations skip the lock.
  /// </summary>
  private void ChangeOrientationIfNecessary()
  {
    DeviceOrientation current = DeviceChange.Instance.GetCurrentOrientation();
    if (current == DeviceOrientation.Portrait)
    {
      Screen.orientation = ScreenOrientation.Portrait;
    }
    else if (current == DeviceOrientation.LandscapeLeft)
    {
      Screen.orientation = ScreenOrientation.LandscapeLeft;
    }
    else if (current == DeviceOrientation.LandscapeRight)
    {
      Screen.orientation = ScreenOrientation.LandscapeRight;
    }
    Screen.autorotateToPortrait = true;
    Screen.autorotateToLandscapeLeft = true;
    Screen.autorotateToLandscapeRight = true;
    Screen.autorotateToPortraitUpsideDown = false;
    Screen.orientation = ScreenOrientation.AutoRotation;
  }

  /// <summary>
  /// Sets the title text and destroys the LocalizedText component on it; Destroy runs at the end of
  /// the frame.
  /// </summary>
  public void SetNavigationBarTitle(string title)
  {
    this.navigationBarTitle.text = title;
    Destroy(this.navigationBarTitle.GetComponent<LocalizedText>());
  }

  /// <summary>
  /// Called by ARManager once a data set is active; the tracker is started again after
  /// LoadDataSetFromLocal stopped it, then content is attached.
  /// </summary>
  public void OnDataSetActivated(DataSet dataSet, string relativePath)
  {
    Utilities.SetTrackerStart(true);
    AttachContentToTrackables(dataSet, relativePath);
  }

  /// <summary>
  /// If the global serial detail carries "unlock_key", the panel is popped and the serial input
  /// panel pushed afterwards; otherwise the panel is only popped.
  /// </summary>
  public void BackButtonTapped()
  {
    JSONNode serialDetail = Global.serialDetail;
    if (serialDetail != null)
    {
      JSONNode unlockNode = serialDetail["unlock_key"];
      if (unlockNode != null)
      {
        this.PopGameObject(true, OnGameObjectDismissed);
        return;
      }
    }
    this.PopGameObject(true);
  }

  /// <summary>
  /// Pushes the serial input panel in unlock mode; when that panel is dismissed,
  /// OnSerialInputPanelDismiss runs the serial action.
  /// </summary>
  private void OnGameObjectDismissed()
  {
    {
      this.navigationController.PushGameObject("Prefabs/SerialInputPanel", true, null, delegate(GameObject gameObject)
      {
        SerialInputPanel component = gameObject.GetComponent<SerialInputPanel>();
        if (component != null)
        {
          component.InputForUnlock = true;
          component.OnGameObjectDismissedDelegate = new NavigationController.OnGameObjectDismissed(this.OnSerialInputPanelDismiss);
          return;
        }
      });
      return;
    }
  }

  private void OnSerialInputPanelDismiss()
  {
    {
      Utilities.Instance.PerformSerialAction();
      return;
    }
  }

  /// <summary>
  /// With pre-parsed data the splash is hidden at once; otherwise it fades after a 2 second wait.
  /// </summary>
  public override void ViewDidLoad()
  {
    base.ViewDidLoad();
    if (this.isParsed)
    {
      this.splashImage.gameObject.SetActive(false);
    }
    else
    {
      StartCoroutine(this.HideImageAfterDelay(2f));
    }
  }

  /// <summary>
  /// Fills page count and author message, starts loading content, applies the reflection setting
  /// and handles any held screenshot.
  /// </summary>
  public override void ViewDidAppear()
  {
    if (this.isParsed)
    {
      this.shouldFireViewHistory = false;
    }
    base.ViewDidAppear();

    if (null != this.numberOfPagesText)
    {
      this.numberOfPagesText.text = numberOfPages + String.Empty;
    }

    if (null != this.authorMessageText)
    {
      this.authorMessageText.text = authorMessageString;
    }

    // Only downloadMode 2 with isDownloaded false downloads; every other case, including the
    // default isDownloaded true, loads from local storage.
    if (downloadMode == 2 && !this.isDownloaded)
    {
      DownloadArBundle();
    }
    else
    {
      LoadDataSetFromLocal();
    }

    if (ReflectionSetToOff())
    {
      Utilities.Instance.SetCameraReflection(VuforiaRenderer.VideoBackgroundReflection.OFF);
    }

    if (this.myScreenshot != null)
    {
      this.DoActionOnScreenshotTaken(this.myScreenshot);
      this.myScreenshot = null;
    }
  }

  /// <summary>
  /// Stops the tracker and deactivates every data set before loading, so the only active set is the
  /// new one, which OnDataSetActivated restarts.
  /// </summary>
  private void LoadDataSetFromLocal()
  {
    Utilities.SetTrackerStart(false);
    ARManager.Instance.DeactivateAllDataSets();

    string relativePath = string.Empty;
    if (String.Equals(this._popType, "4174ccc1-4671-408b-abf2-98bfb9c86a5b"))
    {
      relativePath += "/audio_books";
    }
    else
    {
      relativePath += "/ar";
    }
    // Example: persistentDataPath "/p", folder "/ar" and URL ".../files/book.zip" give zip
    // "/p/ar/book.zip" and folder "/p/ar/book".
    string zipFile = Application.persistentDataPath + relativePath + "/" +
                     new Uri(this.arBundleFileUrl).Segments.Last();
    string destFileName = System.IO.Path.GetFileNameWithoutExtension(zipFile);
    string folder = Application.persistentDataPath + relativePath + "/" + destFileName;
    Utilities.RenameDataSetFiles(folder, this._pop);

    _dataSet = ARManager.Instance.LoadDataSet(this.arBundleFileUrl, relativePath);

    // Without a data set there are no markers, so the bundle file named by pop_id inside the
    // unzipped folder is loaded onto the camera.
    if (_dataSet == null)
    {
      string prefabPath = Application.persistentDataPath + relativePath + "/" + destFileName + "/" + popNode["pop_id"].Value;
      Debug.Log("no dataset loaded!!");
      StartCoroutine(LoadModelWithoutDataset(prefabPath));
    }
  }

  /// <summary>
  /// Loads the model with attachToCamera set, so it hangs under the main camera, then runs
  /// whack-a-mole setup after loading finishes.
  /// </summary>
  private IEnumerator LoadModelWithoutDataset(string prefabPath)
  {
    yield return StartCoroutine(LoadModel(null, prefabPath, detailJsonAttributes, true));
    ConfigureAfterAllLoading(); // whack a mole here
  }

  /// <summary>
  /// Runs for each trackable that belongs to the activated data set: renames it, adds child targets
  /// for multi targets, and starts the content coroutine for this pop type. The audio and mixed
  /// types create audioList first because their coroutines add to it.
  /// </summary>
  private void AttachContentToTrackables(DataSet dataSet, string relativePath)
  {
    string observerParentDir = Application.persistentDataPath + relativePath;
    // get all game objects in this data set with marker
    IEnumerable<TrackableBehaviour> tbs = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours();
    foreach (TrackableBehaviour tb in tbs)
    {
      if (dataSet.Contains(tb.Trackable))
      {
        tb.name = tb.TrackableName + "_game_object";
        if(tb.GetType() == typeof(MultiTargetBehaviour))
        {
          GameObject childTargets = Instantiate(Resources.Load("Prefabs/ChildTargets")) as GameObject;
          if(childTargets != null)
          {
            childTargets.transform.parent = tb.transform;
            // Children of the ChildTargets prefab are named in child order from this array, so the
            // prefab must have no more than six children.
            string[] sideArray = new string[]{"Left", "Right", "Front", "Back", "Top", "Bottom"};
            int i = 0;
            foreach(Transform side in childTargets.transform)
            {
              side.gameObject.name = "move_pkg1." + sideArray[i];
              i++;
            }
          }
        }
        // The pop type stored under "/audio_books" gets audio per marker.
        if (String.Equals(this._popType, "4174ccc1-4671-408b-abf2-98bfb9c86a5b"))
        {
          if (null == audioList)
          {
            audioList = new List<ImageTargetPlayAudio>();
          }
          StartCoroutine(GetAndAssignAudioClip(tb, observerParentDir));
        }
        else if (String.Equals(this._popType, "72998327-ebff-4893-9975-07d19711d66c"))
        {
          StartCoroutine(GetAndAssignVideo(tb, observerParentDir));
        }
        else if (String.Equals(this._popType, "9a875a09-b4be-47e2-880c-21db80373bfa"))
        {
          if (null == audioList)
          {
            audioList = new List<ImageTargetPlayAudio>();
          }
          StartCoroutine(GetAndAssignAsset(tb, observerParentDir));
        }
        else
        {
          StartCoroutine(GetAndAssignModel(tb, observerParentDir));
        }
      }
    }
    // after assignment, configure models ...
    StartCoroutine(ConfigureAfterGetAndAssignModel());
  }

  /// <summary>
  /// Only whack-a-mole games need this step. It shows a spinner until every started model
  /// assignment is done. For example, with two marker models the counters read 2 and 2 once both
  /// loads end.
  /// </summary>
  private IEnumerator ConfigureAfterGetAndAssignModel()
  {
    bool needConfigure = false;
    // for whack a mole only now
    if (this.detailJsonAttributes["type"] != null && this.detailJsonAttributes["type"].Value == "ar-game" && this.detailJsonAttributes["game"] != null && this.detailJsonAttributes["game"].Value == "whack-a-mole")
    {
      needConfigure = true;
    }
    if (!needConfigure)
    {
      yield break;
    }
    Spinner.Instance.Show();
    yield return new WaitUntil(() =>
    {
      return modelToGetAndAssign > 0 && modelToGetAndAssign == modelGetAndAssignDone;
    });
    Spinner.Instance.Hide();
    ConfigureAfterAllLoading();
  }

  /// <summary>
  /// Handles mixed content for one marker. It shows the favourite panel and hides camera buttons,
  /// then takes the first content entry whose marker_name equals the trackable name. It loads that
  /// marker's PNG as the plane texture, then loads the content by file_type. Unknown types get only
  /// the texture.
  /// </summary>
  private IEnumerator GetAndAssignAsset(TrackableBehaviour trackableBehaviour, string contentDirectoryPath)
  {

    if(!this.favouriteListPanel.activeSelf)
    {
      this.favouriteListPanel.SetActive(true);
      this.switchCameraButton.SetActive(false);
      this.takePhotoButton.SetActive(false);
      this.flashButton.SetActive(false);
    }

    if (popContentList.Count > 0)
    {
      foreach(PopContent popContent in this.popContentList)
      {
        if(popContent.marker_name == trackableBehaviour.TrackableName)
        {
          string filePath = contentDirectoryPath + "/" + popContent.file_name;
          string markerPath = "file://"+ contentDirectoryPath + "/" + popContent.marker_name + ".png";
          
          // A small placeholder texture; LoadImageIntoTexture replaces its size and format with
          // those of the PNG.
          Texture2D tex = new Texture2D(4, 4, TextureFormat.DXT1, false);
          WWW www = new WWW(markerPath);
          yield return www;
          www.LoadImageIntoTexture(tex);

          tex.name = trackableBehaviour.TrackableName;
          this.planeTexture2DList.Add(tex);

          if(popContent.file_type == "assetbundle")
          {
            yield return StartCoroutine(GetAndAssignModel(trackableBehaviour, null, filePath, this.GetContentAttributesString(trackableBehaviour)));
          }
          else if(popContent.file_type == "audio")
          {
            yield return StartCoroutine(GetAndAssignAudioClip(trackableBehaviour, null, filePath));
          }
          else if(popContent.file_type == "video")
          {
            yield return StartCoroutine(GetAndAssignVideo(trackableBehaviour, null, filePath, this.GetContentAttributesString(trackableBehaviour)));
          }
          break;
        }
      }
    }
    else
    {
      Debug.LogError("null ar content");
    }
  }

  /// <summary>
  /// Counts the assignment at once so the configure step waits for it. It then waits for any other
  /// assignment to finish before loading. The bundle path is filePath when given, otherwise the
  /// folder plus pop_id.
  /// </summary>
  private IEnumerator GetAndAssignModel(TrackableBehaviour trackableBehaviour, string contentDirectoryPath, string filePath = null, string contentAttributes = null)
  {
    this.modelToGetAndAssign++;
    this.myTrackableBehaviour = trackableBehaviour;
    JSONNode jsonAttributes = GetContentJsonAttributes(contentAttributes);
    // lock assigning model, it's possible for multiple models to show up ... If asynchronously, destroying the augmented model is a bit troube ...
    while (this.assigningModelInProgress)
    {
      yield return null;
    }
    this.assigningModelInProgress = true;
    string fullPath;
    if (filePath != null)
    {
      fullPath = filePath;
    }
    else
    {
      fullPath = contentDirectoryPath + "/" + popNode["pop_id"].Value;
    }
    yield return StartCoroutine(LoadModel(trackableBehaviour, fullPath, jsonAttributes));
    this.assigningModelInProgress = false;
    this.modelGetAndAssignDone++;
  }

  /// <summary>
  /// Opens or reuses the bundle file, then loads its models. With one item, that item loads. With
  /// more items, a random one loads and the selector lists every logo. With no "items" node, the
  /// whole attributes load as one model. An empty items array loads nothing, and a missing file
  /// ends silently.
  /// </summary>
  private IEnumerator LoadModel(TrackableBehaviour trackableBehaviour, string fullPath, JSONNode jsonAttributes, bool attachToCamera = false)
  {
    if (!File.Exists(fullPath))
    {
      yield break;
    }
    string fileName = Path.GetFileName(fullPath);
    if (this._assetBundleNameList == null) {
      this._assetBundleNameList = new List<string>();
    }
    // A file name not seen before, or empty records, means the bundle is read from disk; a known
    // name reuses the stored bundle.
    if (this._bundles.Count <= 0 || this._assetBundleNameList.Count <= 0 || this._assetBundleNameList.Find(x => x == fileName) == null) {
      this._assetBundleNameList.Add(fileName);
      string url = "file://" + fullPath;
      // "ab_version" selects the cache version; a missing key or a value of 0 or less becomes 1.
      int version = 1;
      if (jsonAttributes["ab_version"] != null)
      {
        version = jsonAttributes["ab_version"].AsInt;
        if (version <= 0)
        {
          version = 1;
        }
      }

      // If this version is already cached, the whole cache is cleared so the file on disk is read
      // again instead of the cached copy.
      if(Caching.IsVersionCached(url, version))
      {
        Caching.CleanCache();
      }

      WWW www = WWW.LoadFromCacheOrDownload("file://" + fullPath, version);
      yield return www;

      // On a load error the coroutine ends without a model, leaving _bundle and _bundles
      // unchanged.
      if (www.error != null)
      {
        yield break;
      }

      this._bundle = www.assetBundle;
      this._bundles.Add(fileName, this._bundle);

    }
    else
    {
      this._bundle = this._bundles[fileName];
    }

    this.modelSettingArray = jsonAttributes["model_settings"];
    this.itemArray = jsonAttributes["items"];
    if (this.itemArray != null)
    {
      if (this.itemArray.Count == 1)
      {
        yield return StartCoroutine(LoadSingleModel(trackableBehaviour, BuildItemJson(this.itemArray[0]), attachToCamera));
      }
      int cnt = this.itemArray.Count;
      if(cnt > 1)
      {
          this.modelCount = cnt;
          // Random.Range with int arguments excludes the upper bound, so any item can come first.
          this.modelIndex = UnityEngine.Random.Range(0, this.modelCount);
          List<string> myList = new List<string>();
          for (int i = 0; i < this.modelCount; i++)
          {
            JSONNode node = this.itemArray[i];
            myList.Add(node.GetValueAsString("logo"));
          }
          yield return StartCoroutine(LoadSingleModel(trackableBehaviour, BuildItemJson(this.itemArray[this.modelIndex]), attachToCamera));
          if(this.modelSelector != null)
          {
            this.modelSelector.gameObject.SetActive(true);
            this.modelSelector.urlList = myList;
            this.modelSelector.Setup(this.modelIndex, this._bundle);
          }
      }
    }
    else
    {
        yield return StartCoroutine(LoadSingleModel(trackableBehaviour, jsonAttributes, attachToCamera));
    }
  }

  /// <summary>
  /// Returns the attributes of the selected model from detailJsonAttributes: the whole node when
  /// there is no "items", otherwise the item at modelIndex with its ref_index resolved.
  /// </summary>
  private JSONNode GetItemJson()
  {
    JSONNode item = null;
    JSONNode settings = this.detailJsonAttributes["model_settings"];
    JSONNode items = this.detailJsonAttributes["items"];
    if(items == null)
    {
      item = this.detailJsonAttributes;
    }
    else
    {
      item = this.BuildItemJson(items[this.modelIndex]);
    }
    return item;
  }

  /// <summary>
  /// An item with ref_index points into model_settings and lends it only its logo. For example
  /// {"ref_index":1,"logo":"a"} yields model_settings[1] with logo "a" added. Without ref_index
  /// (default -1) the item is used as it stands.
  /// </summary>
  private JSONNode BuildItemJson(JSONNode originItem)
  {
    int refIndex = originItem.GetValueAsInt("ref_index", -1);
    if (refIndex != -1)
    {
      JSONNode item = this.modelSettingArray[refIndex];
      item.Add("logo", new JSONData(originItem.GetValueAsString("logo")));
      return item;
    }
    else
    {
      return originItem;
    }
  }

  /// <summary>
  /// Finds the asset whose path contains model_name, ignoring case, then loads and instantiates it.
  /// For example "Bear" matches both "assets/bear.prefab" and "assets/teddybear.prefab", whichever
  /// comes first. A missing name or no match loads nothing.
  /// </summary>
  private IEnumerator LoadSingleModel(TrackableBehaviour trackableBehaviour, JSONNode itemJson, bool attachToCamera = false)
  {

    JSONNode modelNameNode = itemJson["model_name"];
    if (modelNameNode == null)
    {
      yield break;
    }

    string assetName = modelNameNode.Value;
    string name = null;

    string[] allAssetNames = this._bundle.GetAllAssetNames();
    if (allAssetNames != null && allAssetNames.Length > 0)
    {
      name = Array.Find(allAssetNames, obj => obj.ToLower().Contains(assetName.ToLower()));
    }

    if (string.IsNullOrEmpty(name))
    {
      Debug.LogWarning("Cannot find model with matched name. Not loading model! ");
      yield break;
    }

    Debug.Log("Bundle name" + this._bundle.name);

    AssetBundleRequest req = this._bundle.LoadAssetAsync(name);
    yield return req;

    GameObject prefab = req.asset as GameObject;

    yield return StartCoroutine(SetupModel(trackableBehaviour, Instantiate<GameObject>(prefab), itemJson, attachToCamera));

  }

  /// <summary>
  /// Applies the optional logo texture and sound components, parents the model to the marker or
  /// camera, and records the model. It then applies pose, animation, interaction and game settings
  /// and adds the tracking handler. Finally it enables Vuforia and releases the load lock after a
  /// frame.
  /// </summary>
  private IEnumerator SetupModel(TrackableBehaviour trackableBehaviour, GameObject model, JSONNode jsonAttributes, bool attachToCamera)
  {
    string logoName = jsonAttributes.GetValueAsString("logo");
    string logoGameObjectName = jsonAttributes.GetValueAsString("logo_game_object");
    if (!string.IsNullOrEmpty(logoName) && !string.IsNullOrEmpty(logoGameObjectName))
    {
      Transform logoT = model.transform.FindDeepChild(logoGameObjectName);
      if (null != logoT)
      {
        MeshRenderer rend = logoT.GetComponent<MeshRenderer>();
        if (null != rend)
        {
          AssetBundleRequest assetRequest = this._bundle.LoadAssetAsync(logoName);
          yield return assetRequest;
          rend.material.mainTexture = assetRequest.asset as Texture;
        }
      }
    }
    model.AddArPopSoundComponents(jsonAttributes);

    model.SetActive(true);
    if (!attachToCamera)
    {
      model.transform.SetParent(trackableBehaviour.transform);
    }
    else
    {
      model.transform.SetParent(UnityEngine.Camera.main.transform);
    }

    // Until a marker has been found, renderers and colliders under the trackable, including the
    // new model, are disabled.
    if (!this.isTracked && !this.didFoundOnce && !attachToCamera)
    {
      EnableComponents(trackableBehaviour.gameObject, false);
    }

    // The mixed-content type keeps every model, inactive, until its marker is found; other types
    // keep only one model and destroy the previous one with its canvases.
    if (String.Equals(this._popType, "9a875a09-b4be-47e2-880c-21db80373bfa"))
    {
      model.SetActive(false);
      models.Add(model);
    }
    else
    {

      if (null != this.augmentedObject)
      {
        Destroy(this.augmentedObject);
        this.augmentedObject = null;
        foreach (GameObject obj in this.augmentedObjectAssociatedObjects)
        {
          Destroy(obj);
        }
        this.augmentedObjectAssociatedObjects.Clear();
      }

      this.augmentedObject = model;
    }
    // common part
    SetupTransform(model, jsonAttributes);
    // Animation triggers belong to the marker, so a camera-attached model gets none, and
    // objectStayOnLostTrack keeps its earlier value.
    if(!attachToCamera)
    {
      SetupAnim(trackableBehaviour, jsonAttributes);
    }
    ConfigureModelInteraction(model, jsonAttributes);
    ConfigureArGame(model, jsonAttributes);

    // SetupAnim has just set objectStayOnLostTrack, so the handler receives this model's value.
    if(!attachToCamera)
    {
      DefaultTrackableEventHandler handler = trackableBehaviour.GetOrAddComponent<DefaultTrackableEventHandler>();
      if (null != handler)
      {
        handler.ObjectStayOnLostTrack = this.objectStayOnLostTrack;
      }
    }

    yield return new WaitForEndOfFrame();
    Utilities.SetQCARBehaviourEnabled(true);
    this.assigningModelInProgress = false;

  }

  /// <summary>
  /// Sets local pose and box collider from the attributes; any missing key reads as 0, so
  /// attributes without scale keys give a scale of (0,0,0).
  /// </summary>
  private void SetupTransform(GameObject model, JSONNode jsonAttributes)
  {
    model.transform.localPosition = new Vector3(this.GetVectComp(jsonAttributes, "pos_x"), this.GetVectComp(jsonAttributes, "pos_y"), this.GetVectComp(jsonAttributes, "pos_z"));
    model.transform.localScale = new Vector3(this.GetVectComp(jsonAttributes, "scale_x"), this.GetVectComp(jsonAttributes, "scale_y"), this.GetVectComp(jsonAttributes, "scale_z"));
    model.transform.localRotation = Quaternion.Euler(this.GetVectComp(jsonAttributes, "rot_x"), this.GetVectComp(jsonAttributes, "rot_y"), this.GetVectComp(jsonAttributes, "rot_z"));
    BoxCollider box = model.GetComponent<BoxCollider>();
    if (null == box)
    {
      box = model.AddComponent<BoxCollider>();
    }
    box.center = new Vector3(this.GetVectComp(jsonAttributes, "col_center_x"), this.GetVectComp(jsonAttributes, "col_center_y"), this.GetVectComp(jsonAttributes, "col_center_z"));
    box.size = new Vector3(this.GetVectComp(jsonAttributes, "col_size_x"), this.GetVectComp(jsonAttributes, "col_size_y"), this.GetVectComp(jsonAttributes, "col_size_z"));
  }

  /// <summary>
  /// Reads the "triggers" array, taking the "idle" and "on_click" clip names only when the clip is
  /// listed in "animations"; a later trigger of the same name overwrites an earlier one.
  /// </summary>
  private void SetupAnim(TrackableBehaviour trackableBehaviour, JSONNode jsonAttributes)
  {
    ImageTargetPlayAnimation anim = trackableBehaviour.GetOrAddComponent<ImageTargetPlayAnimation>();
    anim.Refresh();
    JSONNode triggers = jsonAttributes["triggers"];
    if (triggers != null && triggers.AsArray != null)
    {
      JSONArray triggersArray = triggers.AsArray;
      foreach (JSONNode trigger in triggersArray)
      {
        // find idle first
        JSONNode nameNode = trigger["trigger_name"];
        if (nameNode != null)
        {
          string triggerName = nameNode.Value;
          if (string.Equals(triggerName, "idle"))
          {
            JSONNode animNode = trigger["animation_name"];
            if (animNode != null)
            {
              string animName = animNode.Value;
              if (this.IsAnimationEligible(jsonAttributes, animName))
              {
                anim.idleClipName = animName;
              }
            }
          }
          if (string.Equals(triggerName, "on_click"))
          {
            JSONNode animNode = trigger["animation_name"];
            if (animNode != null)
            {
              string animName = animNode.Value;
              if (this.IsAnimationEligible(jsonAttributes, animName))
              {
                anim.onClickClipName = animName;
              }
            }
          }

        }
      }
    }
    // Also sets the shared stay-on-lost-track flag, which SetupModel and the tracking handlers
    // read.
    this.objectStayOnLostTrack = jsonAttributes.GetValueAsBool("object_stay_on_lost_track");
    if (this.objectStayOnLostTrack)
    {
      anim.PlayAnimationWhenLostTrack = true;
    }
  }

  /// <summary>
  /// When "model_interactable" is true, the model gets two-finger pinch scaling against the main
  /// camera and touch moving; the return value tells whether they were added.
  /// </summary>
  private bool ConfigureModelInteraction(GameObject model, JSONNode detailJsonAttributes)
  {
    JSONNode modelInteractable = detailJsonAttributes["model_interactable"];
    if (modelInteractable != null && modelInteractable.AsBool)
    {
      LeanScale leanScale = model.AddComponent<LeanScale>();
      leanScale.Camera = UnityEngine.Camera.main;
      leanScale.RequiredFingerCount = 2;
      // add move
      model.AddComponent<TouchMove>();
      return true;
    }
    return false;
  }

  /// <summary>
  /// Indexes beyond the items array are ignored. A valid index destroys the current model and its
  /// canvases, then loads the chosen item from detailJsonAttributes onto the last trackable.
  /// </summary>
  public void OnVerticalSelectorSelect(int index)
  {
    Debug.Log("selected the " + index + " model!");
    JSONNode items = this.detailJsonAttributes["items"];
    if(items != null && items.AsArray != null)
    {
      if(index < items.AsArray.Count)
      {
        this.modelIndex = index;
        if (null != this.augmentedObject)
        {
          {
            Destroy(this.augmentedObject);
            this.augmentedObject = null;
            foreach (GameObject obj in this.augmentedObjectAssociatedObjects)
            {
              Destroy(obj);
            }
            this.augmentedObjectAssociatedObjects.Clear();
          }
        }
        StartCoroutine(this.SelectModel(this.GetItemJson()));
      }
    }
  }

  /// <summary>
  /// If the marker was seen before but is lost now, and models stay on lost track, the new model is
  /// made visible and moved to the camera, as the old one had been.
  /// </summary>
  private IEnumerator SelectModel(JSONNode jsonAttributes)
  {
    yield return StartCoroutine(LoadSingleModel(this.myTrackableBehaviour, jsonAttributes));
    if (this.didFoundOnce && !this.isTracked && this.objectStayOnLostTrack && this.augmentedObject != null)
    {
      EnableComponents(this.augmentedObject, true);   // trackableBehaviour must be visible after load complete
      SetParentToCamera();
    }
  }

  /// <summary>
  /// Switches every renderer and collider in the hierarchy, inactive children included, without
  /// changing active states.
  /// </summary>
  private void EnableComponents(GameObject obj, bool isEnable)
  {
    Renderer[] rendererCompo = obj.GetComponentsInChildren<Renderer>(true); // enable child
    Collider[] colliderCompo = obj.GetComponentsInChildren<Collider>(true);

    foreach (Renderer rendererInChild in rendererCompo)
    {
      rendererInChild.enabled = isEnable;
    }

    foreach (Collider colliderInChild in colliderCompo)
    {
      colliderInChild.enabled = isEnable;
    }
  }

  /// <summary>
  /// Only for type "ar-game" with game "whack-a-mole". The big-screen server setup runs only when
  /// the device is a big screen and "bigscreen" is true; every other case uses the client setup.
  /// </summary>
  private void ConfigureWhackAMole(GameObject model, JSONNode jsonAttributes)
  {
    if (jsonAttributes["type"] == null || jsonAttributes["type"].Value != "ar-game")
    {
      return;
    }

    if (jsonAttributes["game"] == null || jsonAttributes["game"].Value != "whack-a-mole")
    {
      return;
    }

    if (!Global.isBigScreen || jsonAttributes["bigscreen"] == null || !jsonAttributes["bigscreen"].AsBool)
    {
      // client game manager
      ConfigureARGameWhackAMoleClient(model, jsonAttributes);
    }
    else
    {
      // server game manager
      ConfigureARGameWhackAMoleBigScreen(model, jsonAttributes);
    }

  }

  /// <summary>
  /// Hides camera controls and the navigation bar and shows the back button. It detaches every
  /// canvas of the model so each is destroyed with it, then passes the attributes to the server
  /// GameManager.
  /// </summary>
  private void ConfigureARGameWhackAMoleBigScreen(GameObject model, JSONNode jsonAttributes)
  {
    Debug.Log("configure whack a mole for big screen");

    this.switchCameraButton.SetActive(false);
    this.takePhotoButton.SetActive(false);
    this.flashButton.SetActive(false);
    this.navigationBar.SetActive(false);

    if (null != this.bookFairBackButton)
    {
      this.bookFairBackButton.gameObject.SetActive(true);
    }

    Canvas[] comps = model.GetComponentsInChildren<Canvas>();
    foreach (Canvas c in comps)
    {
      // remove my parent to avoid destroy issue
      c.transform.SetParent(null);
      // track it!
      this.augmentedObjectAssociatedObjects.Add(c.gameObject);
    }

    {
      // init manager component
      RensaVex.WhackAMole.Server.GameManager gameManager = model.GetComponentInChildren<RensaVex.WhackAMole.Server.GameManager>();
      if (null != gameManager)
      {
        gameManager.Setup(jsonAttributes);
      }
    }
  }

  /// <summary>
  /// Hides camera controls and detaches only canvases that still have a parent. It then hands the
  /// model, attributes and marker list to the scene's PlayerController, which must exist.
  /// </summary>
  private void ConfigureARGameWhackAMoleClient(GameObject model, JSONNode jsonAttributes)
  {
    Debug.Log("configure whack a mole for client");

    this.switchCameraButton.SetActive(false);
    this.takePhotoButton.SetActive(false);
    this.flashButton.SetActive(false);

    Canvas[] comps = model.GetComponentsInChildren<Canvas>();
    foreach (Canvas c in comps)
    {
      // remove my parent to avoid destroy issue
      if (null != c.transform.parent)
      {
        c.transform.SetParent(null);
        // track it!
        this.augmentedObjectAssociatedObjects.Add(c.gameObject);
      }
    }

    {
      List<TrackableBehaviour> targetList = new List<TrackableBehaviour>();
      {
        IEnumerable<TrackableBehaviour> tbs = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours();
        foreach (var trackableBehaviour in tbs)
        {
          // Without a loaded _dataSet no trackable is passed. Each trackable of the data set is
          // passed to the player controller once.
          if (this._dataSet != null && this._dataSet.Contains(trackableBehaviour.Trackable))
          {
            if(!targetList.Contains(trackableBehaviour))
            {
              targetList.Add(trackableBehaviour);
            }
          }
        }
        {
          RensaVex.WhackAMole.Player.PlayerController playerManager = GameObject.FindObjectOfType<RensaVex.WhackAMole.Player.PlayerController>();
          playerManager.Setup(model, jsonAttributes, targetList);
        }
      }

    }

  }

  /// <summary>
  /// "argame" turns the model into a basketball game. This needs a BasketballGUI on arGamePanel and
  /// a Shooter in the model whose parent becomes the shooter object. All rigidbodies start
  /// kinematic, and each array entry sets score, timer, camera pose and brand in turn.
  /// </summary>
  private void ConfigureArGame(GameObject model, JSONNode jsonAttributes)
  {

    JSONNode argame = jsonAttributes["argame"];
    if (argame != null)
    {
      BasketballGUI baseketBallGui = this.arGamePanel.GetComponent<BasketballGUI>();
      Shooter shooter = model.GetComponentInChildren<Shooter>();
      baseketBallGui.shooter = shooter;
      baseketBallGui.goalArea = model.GetComponentInChildren<GoalArea>();
      shooter.model = model;
      shooter.shooter = shooter.transform.parent.gameObject;
      Rigidbody[] rigidbodies = model.GetComponentsInChildren<Rigidbody>(true);

      this.switchCameraButton.SetActive(false);
      this.takePhotoButton.SetActive(false);
      this.flashButton.SetActive(false);

      foreach (Rigidbody rb in rigidbodies)
      {
        rb.isKinematic = true;
      }
      baseketBallGui.FinalPanel.SetActive(false);
      this.arGamePanel.SetActive(true);

      JSONArray jsonArgameArray = argame.AsArray;
      foreach (JSONNode jsonArgame in jsonArgameArray)
      {
        JSONNode scoremaxNode = jsonArgame["scoreMax"];
        baseketBallGui.maxScore = scoremaxNode.AsFloat;
        JSONNode timeNode = jsonArgame["time"];

        if (timeNode != null)
        {
          baseketBallGui.startTimer(timeNode.AsFloat);
        }
        JSONNode cameraRotX = jsonArgame["CameraRotX"];
        JSONNode cameraRotY = jsonArgame["CameraRotY"];
        JSONNode cameraRotZ = jsonArgame["CameraRotZ"];
        JSONNode cameraPosX = jsonArgame["CameraPosX"];
        JSONNode cameraPosY = jsonArgame["CameraPosY"];
        JSONNode cameraPosZ = jsonArgame["CameraPosZ"];

        // The pose from before the move is stored so OnDisable can put the camera parent back.
        Transform camT = UnityEngine.Camera.main.transform.parent;
        this.defaultCameraPosition = camT.position;
        this.defaultCameraRotation = camT.localEulerAngles;
        camT.position = new Vector3(cameraPosX.AsFloat, cameraPosY.AsFloat, cameraPosZ.AsFloat);
        camT.localEulerAngles = new Vector3(cameraRotX.AsFloat, cameraRotY.AsFloat, cameraRotZ.AsFloat);

        JSONNode brandName = jsonArgame["brandName"];
        if (brandName != null)
        {
          // The brand sprite comes from the current bundle, so _bundle must still be the bundle of
          // this model.
          Sprite brandNameSprite = _bundle.LoadAsset<Sprite>(brandName);
          if (brandNameSprite != null)
          {
            baseketBallGui.brand.sprite = brandNameSprite;
            baseketBallGui.brand.enabled = true;

            baseketBallGui.brand_finalPage.sprite = brandNameSprite;
            baseketBallGui.brand_finalPage.enabled = true;
          }
          else
          {
            Debug.Log("ConfigureArGame sprite is null");
          }
        }
        else
        {
          Debug.Log("ConfigureArGame brand name is null");
        }
      }
    }
    // "arbrand" shows the brand panel and passes the attributes to its controller.
    if (jsonAttributes["arbrand"] != null)
    {
      this.arBrandPanel.SetActive(true);
      this.arBrandPanel.GetComponent<RensaVex.WhackAMole.Player.ARBrandController>().Setup(jsonAttributes);
    }
  }

  /// <summary>
  /// True only when the name exactly equals an entry of "animations"; without that array no trigger
  /// clip is accepted.
  /// </summary>
  private bool IsAnimationEligible(JSONNode bookDetail, string theAnimation)
  {
    JSONNode animationsNode = bookDetail["animations"];
    if (animationsNode != null && animationsNode.AsArray != null)
    {
      JSONArray animations = animationsNode.AsArray;
      foreach (JSONNode animation in animations)
      {
        if (string.Equals(theAnimation, animation.Value))
        {
          return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Returns the field as a float, or 0 when the node, the field name or the field is missing.
  /// </summary>
  private float GetVectComp(JSONNode sourceNode, string field)
  {
    if (sourceNode != null && field != null)
    {
      JSONNode numberNode = sourceNode[field];
      if (numberNode != null)
      {
        return numberNode.AsFloat;
      }
    }
    return 0f;
  }

  /// <summary>
  /// Finds the video object whose name equals the trackable name, or null when there is none.
  /// </summary>
  private GameObject GetTrackedVideoGameObject(TrackableBehaviour trackableBehaviour)
  {
    if(this.videoGameObjectArray.Count > 0)
    {
      return this.videoGameObjectArray.Find(x => x.name == trackableBehaviour.TrackableName);
    }
    return null;
  }

  /// <summary>
  /// Uses filePath or the first ".mp4" file, by extension ignoring case, that the directory lists.
  /// It creates a video manager named after the marker and sets its file, looping and end/resize
  /// callbacks. The player starts inactive, and a tracking handler is added even when no video is
  /// found.
  /// </summary>
  private IEnumerator GetAndAssignVideo(TrackableBehaviour trackableBehaviour, string contentDirectoryPath, string filePath = null, string contentAttributes = null)
  {
    // Set first because ConfigureVideoManagerOnTracker finds the new video through
    // myTrackableBehaviour after it joins the list.
    this.myTrackableBehaviour = trackableBehaviour;
    string fullName = null;
    if (filePath != null)
    {
      fullName = filePath;
    }
    else
    {
      if (Directory.Exists(contentDirectoryPath))
      {
        DirectoryInfo dirInfo = new DirectoryInfo(contentDirectoryPath);
        if (dirInfo != null)
        {
          FileInfo[] fileInfoArray = dirInfo.GetFiles();
          foreach (FileInfo fileInfo in fileInfoArray)
          {
            if (fileInfo.Extension.ToLower() == ".mp4")
            {
              fullName = fileInfo.FullName;
              break;
            }
          }
        }
      }
    }
    if (fullName != null)
    {
      Debug.Log("mp4 file found! " + fullName);
      GameObject video = Instantiate(this.videoManagerPrefab) as GameObject;
      video.name = trackableBehaviour.TrackableName;
      videoGameObjectArray.Add(video);
      ConfigureVideoManagerOnTracker(contentAttributes);

      MediaPlayerCtrl ctrl = video.GetComponent<MediaPlayerCtrl>();
      if (null != ctrl)
      {
        ctrl.m_strFileName = "file://" + fullName;
        ctrl.m_bLoop = false;
        ctrl.OnEnd += this.OnVideoEnd;
        ctrl.OnResize += this.OnVideoResize;
        if (String.Equals(_popType, Global.VOCAB_ID_AR_VIDEO))
        {
          ctrl.m_bAutoPlay = true;
        }
        else
        {
          ctrl.m_bAutoPlay = false;
        }
        ctrl.gameObject.SetActive(false);
      }
    }
    trackableBehaviour.gameObject.AddComponent<DefaultTrackableEventHandler>();
    yield return new WaitForEndOfFrame();
    Utilities.SetQCARBehaviourEnabled(true);
  }

  /// <summary>
  /// For the pop type that uses this video flow, the end of the video closes the panel.
  /// </summary>
  public void OnVideoEnd()
  {
    if (String.Equals(this._popType, "72998327-ebff-4893-9975-07d19711d66c"))
    {
      PopGameObject(true);
    }
  }

  /// <summary>
  /// If the video becomes ready before any marker is found, it moves onto the camera and plays.
  /// </summary>
  public void OnVideoResize()
  {
    Debug.Log("On video resize...");

    if (!didFoundOnce)
    {
      if (null == GetTrackedVideoGameObject(myTrackableBehaviour))
      {
        return;
      }

      LoseTrack(myTrackableBehaviour);

      MediaPlayerCtrl ctrl = GetTrackedVideoGameObject(myTrackableBehaviour).GetComponent<MediaPlayerCtrl>();
      Debug.Log("PlayAfterReady called 3");
      ctrl.Play();
    }
  }

  /// <summary>
  /// After a loss, the video goes back to its marker with its saved scale; playing then starts when
  /// a trackable is set.
  /// </summary>
  public void ShowVideo(TrackableBehaviour tb)
  {
    Debug.Log("ShowVideo called");
    if (null == GetTrackedVideoGameObject(tb))
    {
      return;
    }

    if (this.didLost && null != GetTrackedVideoGameObject(tb))
    {
        ConfigureVideoManagerOnTracker(GetContentAttributesString(tb));
      GetTrackedVideoGameObject(tb).transform.localScale = this.oldLocalScale;
    }
    if (this.myTrackableBehaviour != null)
    {
      StartCoroutine(PlayAfterReady());
    }
  }

  /// <summary>
  /// Parents the current video to its marker with pose from content or detail attributes, missing
  /// keys reading as 0, and brings back the UI hidden by LoseTrack.
  /// </summary>
  private void ConfigureVideoManagerOnTracker(string contentAttributes = null)
  {
    GameObject obj = GetTrackedVideoGameObject(myTrackableBehaviour);
    if (null != obj)
    {
      // restore previous position or set position from attributes ...
      obj.transform.SetParent(myTrackableBehaviour.transform);
      JSONNode jsonAttributes = GetContentJsonAttributes(contentAttributes);
      obj.transform.localPosition = new Vector3(GetVectComp(jsonAttributes, "pos_x"), GetVectComp(jsonAttributes, "pos_y"), GetVectComp(jsonAttributes, "pos_z"));
      obj.transform.localScale = new Vector3(GetVectComp(jsonAttributes, "scale_x"), GetVectComp(jsonAttributes, "scale_y"), GetVectComp(jsonAttributes, "scale_z"));
      obj.transform.localRotation = Quaternion.Euler(GetVectComp(jsonAttributes, "rot_x"), GetVectComp(jsonAttributes, "rot_y"), GetVectComp(jsonAttributes, "rot_z"));
      SetUiActive(true);
    }
  }

  /// <summary>
  /// Adds a silent-on-start audio source and player to the marker. The file is filePath, or
  /// otherwise the folder plus trackable name and ".mp3", so "page3" uses ".../page3.mp3". For the
  /// mixed type, the source is disabled after a frame until ShowResources enables it.
  /// </summary>
  private IEnumerator GetAndAssignAudioClip(TrackableBehaviour trackableBehaviour, string contentDirectoryPath, string filePath = null)
  {
    AudioSource source = trackableBehaviour.GetOrAddComponent<AudioSource>();
    source.playOnAwake = false;
    source.maxDistance = 5000;
    ImageTargetPlayAudio playAudio = trackableBehaviour.GetOrAddComponent<ImageTargetPlayAudio>();
    audioList.Add(playAudio);
    if (null != filePath)
    {
      playAudio.AudioFilePath = filePath;
    }
    else
    {
      playAudio.AudioFilePath = contentDirectoryPath + "/" + trackableBehaviour.TrackableName + ".mp3";
    }
    trackableBehaviour.GetOrAddComponent<DefaultTrackableEventHandler>();
    trackableBehaviour.gameObject.active = true;
    yield return new WaitForEndOfFrame();
    Utilities.SetQCARBehaviourEnabled(true);
    if (String.Equals(_popType, "9a875a09-b4be-47e2-880c-21db80373bfa"))
    {
      source.enabled = false;
    }
  }

  /// <summary>
  /// A non-empty per-content JSON string is parsed on each call; otherwise the shared detail
  /// attributes are returned.
  /// </summary>
  private JSONNode GetContentJsonAttributes(string contentAttributes)
  {
    return !string.IsNullOrEmpty(contentAttributes) ? JSONNode.Parse(contentAttributes) : this.detailJsonAttributes;
  }

  /// <summary>
  /// Waits the given seconds, then fades the splash alpha to 0 over ANIMATION_DURATION.
  /// </summary>
  private IEnumerator HideImageAfterDelay(float sec)
  {
    yield return new WaitForSeconds(sec);
    
    if (null != splashImage)
    {
      this.splashImage.CrossFadeAlpha(0f, AugmentedRealityPanel.ANIMATION_DURATION, false);
    }
  }

  /// <summary>
  /// Removes the tracking handlers from the loaded data set's trackables so they stop firing events
  /// for this panel.
  /// </summary>
  public override void ViewWillDisappear()
  {
    base.ViewWillDisappear();
    
    // shoudn't unload asset bundle here since when the gameObject gets destroyed, 
    // those assets won't be destroyed anyway.

    // stop keep tracking asset bundle ...
    if (_dataSet != null)
    {
      ARManager.Instance.DestroyTrackableBehaviours(_dataSet, typeof(DefaultTrackableEventHandler), false);
    }
  }

  /// <summary>
  /// Saves the Vuforia state. For the three listed pop types, it hides page and author UI and moves
  /// the author bar to y 0. It then sets camera buttons for the pop type.
  /// </summary>
  public override void ViewWillAppear()
  {
    base.ViewWillAppear();
    wasQcarEnabled = Utilities.QCARBehaviourEnabled();
    if (String.Equals(this._popType, "399fdc1c-db90-4e87-8a24-fc38fbe467cf") || String.Equals(this._popType, "72998327-ebff-4893-9975-07d19711d66c") || String.Equals(this._popType, "9a875a09-b4be-47e2-880c-21db80373bfa"))
    {
      if (null != this.scanInnerPageImage)
      {
        this.scanInnerPageImage.gameObject.SetActive(false);
      }

      if (null != this.numberOfPagesLabel)
      {
        this.numberOfPagesLabel.gameObject.SetActive(false);
      }

      if (null != this.numberOfPagesText)
      {
        this.numberOfPagesText.gameObject.SetActive(false);
      }

      if (null != this.authorMessage)
      {
        this.authorMessage.SetActive(false);
      }

      if (null != this.innerPageMessage)
      {
        this.innerPageMessage.SetActive(false);
      }

      if (null != this.authorBarRectTransform)
      {
        this.authorBarRectTransform.anchoredPosition = new Vector2(this.authorBarRectTransform.anchoredPosition.x, 0);
      }
    }

    ConfigureTakePhotoUI();
  }

  /// <summary>
  /// Resets page UI and puts Vuforia back as it was before the panel appeared.
  /// </summary>
  public override void ViewDidDisappear()
  {
    base.ViewDidDisappear();
    this.ResetUI();
    Utilities.SetQCARBehaviourEnabled(wasQcarEnabled);
  }

  /// <summary>
  /// Back to the "scan a page" state: author message and scan hint shown, page details hidden and
  /// cleared.
  /// </summary>
  void ResetUI()
  {
    if (null != this.innerPageMessage)
    {
      this.innerPageMessage.SetActive(false);
    }

    if (null != this.authorMessage)
    {
      this.authorMessage.SetActive(true);
    }

    if (null != this.scanInnerPageImage)
    {
      this.scanInnerPageImage.gameObject.SetActive(true);
    }

    if (null != this.innerPageAdditionalText)
    {
      this.innerPageAdditionalText.text = String.Empty;
    }

    if (null != this.pageImage)
    {
      this.pageImage.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Updates page UI for an image. A null pageAdditionalTextDict ignores the call, and a null image
  /// id resets the UI. A clipLength of -1 skips the timer. The timer restarts from the rounded-up
  /// length when the image changes or audio is stopped, so the same image while playing keeps its
  /// countdown.
  /// </summary>
  public void SetPageDetail(string imageId, bool isPlayingAudio, float clipLength)
  {
    if (this.pageAdditionalTextDict == null)
    {
      return;
    }

    if (imageId == null)
    {
      this.ResetUI();
      return;
    }

    this.innerPageMessage.SetActive(true);
    TimerLayout timerLayout = this.innerPageMessage.GetComponentInChildren<TimerLayout>();
    if (null != timerLayout && clipLength != -1.0f)
    {
      if (!String.Equals(imageId, this._currentImageId))
      {
        timerLayout.SetTime(Mathf.Ceil(clipLength));
      }
      else
      {
        if (!isPlayingAudio)
        {
          timerLayout.SetTime(Mathf.Ceil(clipLength));
        }
      }
      this._currentImageId = imageId;
      if (isPlayingAudio)
      {
        if(null != timerLayout)
        {
          timerLayout.StartTimer();
        }
        this.playButtonImage.sprite = this.stopSprite;
      }
      else
      {
        if(null != timerLayout)
        {
          timerLayout.StopTimer();
        }
        this.playButtonImage.sprite = this.playSprite;
      }
    }

    this.authorMessage.SetActive(false);
    this.scanInnerPageImage.gameObject.SetActive(false);

    // An image id missing from the dictionary leaves the page text and page image as they were.
    Dictionary<string, object> dict = new Dictionary<string, object>();
    if (this.pageAdditionalTextDict.TryGetValue(imageId, out dict))
    {
      int pageNumber = (int)dict["page_number"];
      string addText = (string)dict["additional_text"];
      if (null != this.innerPageAdditionalText)
      {
        this.innerPageAdditionalText.text = addText;
      }

      if (null != this.pageImage)
      {
        this.pageImage.gameObject.SetActive(true);
        this.pageText.text = string.Format(LanguageManager.Instance.Get("PageStringFormat"), pageNumber);
      }
    }
  }

  /// <summary>
  /// Fills author, badge, views, likes and pop type from popNode, then parses the pop actions once
  /// unless already parsed; _popType must be set here before the type checks elsewhere run.
  /// </summary>
  public virtual void PopulateDataToUi()
  {
    JSONNode owner = this.popNode["owner"];
    if (owner != null)
    {
      if (this.authorImage != null)
      {
        // The default picture shows until the network image arrives; a failed fetch keeps it.
        this.authorImage.sprite = _defaultProfilePicSprite;
        string profileImageString = Global.GetProfileImageUrlWithUser(owner);
        if ((null != profileImageString && !String.Equals(profileImageString, string.Empty)))
        {
          // add profile image url
          StartCoroutine(Utilities.FetchNetworkImage(profileImageString, theSprite =>
          {
            if (null != theSprite)
            {
              this.authorImage.sprite = theSprite;
            }
          }));
        }
      }

      if (null != this.userTypeImage)
      {
        JSONNode userTypeJNode = owner["type"];
        // A missing or zero owner type hides the badge; any other value shows the localized
        // "Business" label.
        if (null == userTypeJNode || 0 == userTypeJNode.AsInt)
        {
          this.userTypeImage.gameObject.SetActive(false);
        }
        else
        {
          this.userTypeImage.gameObject.SetActive(true);
          Text userTypeText = this.userTypeImage.gameObject.GetComponentInChildren<Text>();
          if (null != userTypeText)
          {
            userTypeText.text = LanguageManager.Instance.Get("Business");
          }
        }
      }
    }
    if (owner != null)
    {
      this.authorText.text = (owner["display_name"] != null) ? owner["display_name"].Value : string.Empty;
    }
    this.viewsValueText.text = this._pop["view_count"].Value;
    this.likesValueText.text = this._pop["like_count"].Value;

    JSONNode popTypeNode = popNode["pop_type"];
    if (popTypeNode != null)
    {
      this._popType = popTypeNode.Value;
      if (this.popTypeImage != null)
      {
        this.popTypeImage.sprite = Utilities.Instance.SpriteForPopType(this._popType);
      }
    }
    if (!this.isParsed)
    {
      ParseARPopJSONNode(popNode);
    }
  }

  /// <summary>
  /// Walks every pop action. Page actions fill pageAdditionalTextDict, and detail actions merge
  /// into detailJsonAttributes and set title, message and audio cache limit. The bundle action
  /// gives arBundleFileUrl from its first file. Each action's contents are appended to
  /// popContentList.
  /// </summary>
  private void ParseARPopJSONNode(JSONNode popNode)
  {
    JSONNode popActions = popNode["pop_pop_actions"];
    Debug.Log("popNode" + popNode.ToString());
    bool didYouGotARBookFairAction = false;
    bool didYouGotARBookAction = false;
    if (popActions != null && popActions.AsArray != null)
    {
      JSONArray actionsArray = popActions.AsArray;
      int actionsCount = actionsArray.Count;
      for (int i = 0; i < actionsCount; i++)
      {
        JSONNode popAction = actionsArray[i];
        JSONNode actionNode = popAction["pop_action"];
        if (actionNode != null)
        {
          JSONNode typeIdNode = actionNode["pop_action_type"];
          if (typeIdNode != null)
          {
            string typeId = typeIdNode.Value;
            JSONNode jsonAttributes = actionNode["json_attributes"];
            if (jsonAttributes != null)
            {
              // "json_attributes" holds JSON as a string, so it is parsed a second time.
              string jsonString = jsonAttributes.Value;
              JSONNode jsonNode = JSONNode.Parse(jsonString);
              if (jsonNode != null)
              {
                if (String.Equals(typeId, "d8a78e87-b9ff-465f-9b31-fd0cdc24a56d"))
                {
                  JSONNode pageNumberNode = jsonNode["page_number"];
                  JSONNode additionalTextNode = jsonNode["additional_text"];
                  JSONNode imageIdNode = jsonNode["image_id"];
                  if (imageIdNode != null && pageNumberNode != null && additionalTextNode != null)
                  {
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict.Add("page_number", pageNumberNode.AsInt);
                    dict.Add("additional_text", additionalTextNode.Value);
                    if (pageAdditionalTextDict == null)
                    {
                      this.pageAdditionalTextDict = new Dictionary<string, Dictionary<string, object>>();
                    }
                    // If two page actions share the same image_id, the last one wins.
                    pageAdditionalTextDict[imageIdNode.Value] = dict;
                  }
                }
                // On a big screen the book-fair detail action replaces all earlier detail
                // attributes. Once it has been seen, later regular detail actions are skipped.
                if (String.Equals(typeId, "8fabfbdb-87f1-4071-a86e-6b9a58f26657") || (Global.isBigScreen && String.Equals(typeId, "fc4aa187-a664-4769-b38d-551a6b791af5")))
                {
                  if (String.Equals(typeId, "fc4aa187-a664-4769-b38d-551a6b791af5"))
                  {
                    didYouGotARBookFairAction = true;
                    this.detailJsonAttributes = null;
                  }
                  else if (didYouGotARBookFairAction)
                  {
                    continue;
                  }

                  if (null == detailJsonAttributes)
                  {
                    detailJsonAttributes = jsonNode;
                  }
                  else
                  {
                    // combine on keys
                    if (jsonNode.AsObject != null)
                    {
                      foreach (KeyValuePair<string, JSONNode> pair in (jsonNode as JSONClass))
                      {
                        this.detailJsonAttributes.Add(pair.Key, pair.Value);
                      }
                    }
                  }

                  JSONNode titleNode = jsonNode["title"];
                  if (null != titleNode)
                  {
                    string title = titleNode.Value;
                    if (null != this.navigationBarTitle)
                    {
                      LocalizedText localizedText = this.navigationBarTitle.GetComponent<LocalizedText>();
                      if (null != localizedText)
                      {
                        localizedText.SetLocalizedID(title);
                      }
                      this.navigationBarTitle.text = title;
                    }
                  }

                  JSONNode messageNode = jsonNode["message"];
                  if (null != messageNode)
                  {
                    this.authorMessageText.text = messageNode.Value;
                    this.authorMessageString = messageNode.Value;
                  }

                  // max_audio_cache
                  JSONNode maxAudioCache = jsonNode["max_audio_cache"];
                  // Only a positive value changes the limit of the AudioClipDestroyManager on this
                  // object.
                  if (null != maxAudioCache)
                  {
                    int maxCache = maxAudioCache.AsInt;
                    if (maxCache > 0)
                    {
                      AudioClipDestroyManager manager = this.GetComponent<AudioClipDestroyManager>();
                      if (null != manager)
                      {
                        manager.maxAlive = maxCache;
                      }
                    }
                  }
                }
              }
            }

            string actionType = Utilities.Instance.GetArBundlePopActionType(popNode["pop_type"].Value);
            string bookFairActionType = Utilities.Instance.GetArBundlePopActionType((string)popNode["pop_type"], true);
            // The bundle action type depends on the pop type. On a big screen the book-fair
            // variant gets the same priority over the regular one as in the detail step above.
            if (String.Equals(typeId, actionType) || (Global.isBigScreen && String.Equals(typeId, bookFairActionType)))
            {
              if (String.Equals(typeId, bookFairActionType))
              {
                didYouGotARBookAction = true;
              }
              else
              {
                if (didYouGotARBookAction)
                {
                  continue;
                }
              }

              JSONNode popActionFiles = actionNode["pop_action_files"];
              if (popActionFiles != null && popActionFiles.AsArray != null)
              {
                JSONArray fileArray = popActionFiles.AsArray;
                if (fileArray.Count > 0)
                {
                  JSONNode file = fileArray[0]; // get first file
                  JSONNode fileContentNode = file["file"];
                  if (fileContentNode != null)
                  {
                    JSONNode urlNode = fileContentNode["file_url"];
                    if (urlNode != null)
                    {
                      this.arBundleFileUrl = urlNode.Value;
                    }
                  }
                }
              }
            }
          }
        }
        JSONArray actionFiles = actionNode["pop_action_contents"].AsArray;
        foreach (JSONNode actionContent in actionFiles)
        {
          if (null == this.popContentList)
          {
            this.popContentList = new List<PopContent>();
          }
          this.popContentList.Add(LitJson.JsonMapper.ToObject<PopContent>(actionContent["ar_file_content"].ToString()));
        }
      }
      // The count is the number of distinct image ids, and it is written only while the page count
      // text is active.
      if (this.pageAdditionalTextDict != null)
      {
        int pageCount = this.pageAdditionalTextDict.Count;
        if (null != this.numberOfPagesText && this.numberOfPagesText.IsActive())
        {
          this.numberOfPagesText.text = pageCount + String.Empty;
          this.numberOfPages = pageCount;
        }
      }
    }
  }

  /// <summary>
  /// Opens the report dialog beside this panel with its sharing parameters; the pop type stored
  /// under "/audio_books" gets its own prefab and sharing type.
  /// </summary>
  public void PushReportDialog()
  {
    {
      string prefabName = "Prefabs/ReportDialog2";
      if(String.Equals(this._popType, "4174ccc1-4671-408b-abf2-98bfb9c86a5b"))
      {
        prefabName = "Prefabs/ReportDialog";
      }
      GameObject gameObject = Instantiate<GameObject>(Resources.Load(prefabName) as GameObject);
      gameObject.transform.SetParent(base.gameObject.transform.parent, false);
      ReportDialog component = gameObject.GetComponent<ReportDialog>();
      component.popNode = this.popNode;
      component.hasSeeMore = true;
      Dictionary<string, object> sharingParams = new Dictionary<string, object>();
      TalmeRenFacebookUtils.SharingType value = TalmeRenFacebookUtils.SharingType.AugmentedRealityPop;
      if(String.Equals(this._popType, "4174ccc1-4671-408b-abf2-98bfb9c86a5b"))
      {
        value = TalmeRenFacebookUtils.SharingType.ReadAlongPop;
      }
      sharingParams.Add("sharing_type", value);
      sharingParams.Add("object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS);
      sharingParams.Add("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE);
      sharingParams.Add("action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE);
      component.sharingParams = sharingParams;
      this.splashImage.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Sends the current image id to every audio player in the scene; each player decides whether the
  /// tap applies to it.
  /// </summary>
  public void PlayButtonTapped()
  {
    ImageTargetPlayAudio[] players = FindObjectsOfType<ImageTargetPlayAudio>();
    foreach (ImageTargetPlayAudio player in players)
    {
      player.PlayButtonTapped(this._currentImageId);
    }
  }

  /// <summary>
  /// Shows camera and photo buttons for two pop types and hides them for the audio-book type; other
  /// types keep the state they had.
  /// </summary>
  private void ConfigureTakePhotoUI()
  {
    if(String.Equals(this._popType, "399fdc1c-db90-4e87-8a24-fc38fbe467cf") || String.Equals(this._popType, "72998327-ebff-4893-9975-07d19711d66c"))
    {
      this.switchCameraButton.SetActive(true);
      this.takePhotoButton.SetActive(true);
    }
    if(String.Equals(this._popType, "4174ccc1-4671-408b-abf2-98bfb9c86a5b"))
    {
      this.switchCameraButton.SetActive(false);
      this.takePhotoButton.SetActive(false);
    }
  }

  /// <summary>
  /// Hides or shows camera controls and the author bar around a screenshot; the selector comes back
  /// only when there is more than one model.
  /// </summary>
  private void ToggleUIActive(bool isActive)
  {
    if (null != this.switchCameraButton)
    {
      this.switchCameraButton.SetActive(isActive);
    }
    if (null != this.takePhotoButton)
    {
      this.takePhotoButton.SetActive(isActive);
    }
    if (null != this.flashButton)
    {
      this.flashButton.SetActive(isActive);
    }
    if (null != this.authorBarRectTransform)
    {
      this.authorBarRectTransform.gameObject.SetActive(isActive);
    }

    if (null != this.modelSelector)
    {
      if(isActive)
      {
        if(this.modelCount > 1)
        {
          this.modelSelector.gameObject.SetActive(isActive);
        }
      }
      else
      {
        this.modelSelector.gameObject.SetActive(isActive);
      }
    }
  }

  /// <summary>
  /// Toggles the torch and makes the flash toggle show the state that the toggle call returned.
  /// </summary>
  public void FlashButtonTapped()
  {
    this.ConfigureTorchUI(Utilities.Instance.ToggleTorch());
  }

  private void ConfigureTorchUI(bool isOn)
  {
    SPToggle toggle = this.flashButton.GetComponentInChildren<SPToggle>();
    if (null != toggle)
    {
      toggle.IsOn = isOn;
    }
  }

  /// <summary>
  /// UI is hidden before the capture starts; ScreenshotManager_OnScreenshotTaken shows it again.
  /// </summary>
  public void TakePhotoButtonTapped()
  {
    this.ToggleUIActive(false);
    ScreenshotManager.SaveScreenshot("ar-screenshot", "../../../../DCIM/TalmeRen", "jpg");
    Utilities.Instance.PlayShutterSound();
  }

  private bool ShouldTurnOffVideoBackgroundReflection()
  {
    return String.Equals(this._popType, "72998327-ebff-4893-9975-07d19711d66c") || String.Equals(this._popType, "9a875a09-b4be-47e2-880c-21db80373bfa");
  }

  /// <summary>
  /// Reads "is_reflection_off" from the detail action; a missing popNode, or any exception such as
  /// a missing action, gives false.
  /// </summary>
  private bool ReflectionSetToOff()
  {
    if (this.popNode == null)
    {
      return false;
    }
    bool isOff;
    try
    {
      Debug.Log("ReflectionSetToOff");
      isOff = this.popNode.GetPopAction("8fabfbdb-87f1-4071-a86e-6b9a58f26657").GetJsonAttributes().GetValueAsBool("is_reflection_off");
    }
    catch (Exception)
    {
      isOff = false;
    }
    return isOff;
  }

  /// <summary>
  /// Switches cameras with mirroring off for two pop types or when the attributes ask for it. It
  /// then re-places camera-held objects and reverses horizontal dragging on the front camera.
  /// </summary>
  public void SwitchCameraButtonTapped()
  {
    if (ShouldTurnOffVideoBackgroundReflection() || ReflectionSetToOff())
    {
      Utilities.Instance.TurnCamera(VuforiaRenderer.VideoBackgroundReflection.OFF);
    }
    else
    {
      Utilities.Instance.TurnCamera(VuforiaRenderer.VideoBackgroundReflection.DEFAULT);
    }
    AdjustCameraChildObject();
    if (null != this.augmentedObject)
    {
      TouchMove move = this.augmentedObject.GetComponentInChildren<TouchMove>();
      if (null != move)
      {
        move.reverseHorizontal = CameraDevice.Instance.GetCameraDirection() == CameraDevice.CameraDirection.CAMERA_FRONT;
      }
    }
  }

  /// <summary>
  /// Shows the UI again. If the pop has a coupon, the coupon opens with score -1 and the screenshot
  /// waits for ViewDidAppear; otherwise it is shared at once.
  /// </summary>
  private void ScreenshotManager_OnScreenshotTaken(Texture2D obj)
  {
    Debug.Log("Screenshot taken, re-show the UI here");
    this.ToggleUIActive(true);
    int score = -1;
    if (ProceedToCoupon(score))
    {
      myScreenshot = obj;
    }
    else
    {
      DoActionOnScreenshotTaken(obj);
    }
  }

  /// <summary>
  /// "DENIED" and "TIMEOUT" mark a failed save and show an error popup; any other string is the
  /// saved path.
  /// </summary>
  private void ScreenshotManager_OnScreenshotSaved(string obj)
  {
    if (obj == "DENIED" || obj == "TIMEOUT")
    {
      Popup.Alloc()
        .Init(LanguageManager.Instance.Get("SaveImageError") + obj, LanguageManager.Instance.Get("Close"), null, null, null);
      return;
    }
    Debug.Log("AR screenshot saved at: " + obj);
    SaveImageSuccessPopup.Show("Canvas", "Saved", "FindInGallery");
  }

  /// <summary>
  /// With "add_to_gallery" and a non-zero "image_id", it searches pops for that image and opens
  /// sharing in gallery mode with the first gallery-type pop found, or null. Otherwise it shares to
  /// the social feed unless "facebook_post_format" (default 2) is NoPost.
  /// </summary>
  private void DoActionOnScreenshotTaken(Texture2D screenshot)
  {
    bool add_to_gallery = detailJsonAttributes.GetValueAsBool("add_to_gallery");
    int imageId = detailJsonAttributes.GetValueAsInt("image_id", 0);
    if (add_to_gallery && imageId != 0)
    {
      Spinner.Instance.Show();
      Global.SearchPopWithImageId(imageId, pops =>
      {
        string galleryPopId = null;
        foreach (JSONNode pop in pops)
        {
          string popType = pop.GetValueAsString("pop_type");
          if (String.Equals(popType, "f37a38eb-e6bf-4cf1-a70b-7e70a83a2fa0"))
          {
            galleryPopId = pop.GetValueAsString("pop_id");
            break;
          }
        }

        this.navigationController.PushGameObject("Prefabs/SharePanel", true, null, gameObject =>
        {
          InitShareViewController(gameObject, screenshot, ShareViewController.SHARE_VIEW_CONTROLLER_MODE.CREATE_GALLERY_POP_ACTION, galleryPopId);
        });

        Main.Instance.galleryPops=pops;
        Main.Instance.ResetCamera();
        Spinner.Instance.Hide();
      });
    }
    else
    {
      FacebookManager.PostFormat facebookPostFormat = (FacebookManager.PostFormat)detailJsonAttributes.GetValueAsInt("facebook_post_format", 2);
      if (facebookPostFormat != FacebookManager.PostFormat.NoPost)
      {
        this.navigationController.PushGameObject("Prefabs/SharePanel", true, null, gameObject =>
        {
          InitShareViewController(gameObject, screenshot, ShareViewController.SHARE_VIEW_CONTROLLER_MODE.SHARE_TO_FACEBOOK_ONLY);
        });
      }
    }
  }

  /// <summary>
  /// Hands the screenshot, share mode, gallery pop id and caption settings from
  /// detailJsonAttributes to the share panel, if it has a ShareViewController.
  /// </summary>
  private void InitShareViewController(GameObject gameObject, Texture2D obj, ShareViewController.SHARE_VIEW_CONTROLLER_MODE shareMode, string galleryPopId = null)
  {
    ShareViewController component = gameObject.GetComponent<ShareViewController>();
    if (null != component)
    {
      SelfieData selfieData = new SelfieData();
      selfieData.ShareMode = shareMode;
      selfieData.SelfieTexture = obj;
      selfieData.GalleryPopId = galleryPopId;
      selfieData.FacebookPostFormat = (FacebookManager.PostFormat)detailJsonAttributes.GetValueAsInt("facebook_post_format", 2);
      selfieData.ChineseCaption = detailJsonAttributes.GetValueAsString("caption_zh");
      selfieData.EnglishCaption = detailJsonAttributes.GetValueAsString("caption_en");
      selfieData.SimplifiedChineseCaption = detailJsonAttributes.GetValueAsString("caption_zhcn");
      selfieData.SkipRelatedPopsList = detailJsonAttributes.GetValueAsBool("skip_related_pops_list");
      component.Selfie = selfieData;
    }
  }

  /// <summary>
  /// The audio-book type uses the base text. Others show count and label, so view_count 12 gives
  /// "12 " followed by the localized "Views".
  /// </summary>
  protected override void UpdateViewLikeText(JSONNode pop)
  {
    if(String.Equals(this._popType, "4174ccc1-4671-408b-abf2-98bfb9c86a5b"))
    {
      base.UpdateViewLikeText(pop);
      return;
    }

    if (pop == null)
    {
      return;
    }
    JSONNode viewCountNode = pop["view_count"];
    if (this.viewsValueText != null && viewCountNode != null)
    {
      this.viewsValueText.text = viewCountNode.AsInt + " " + LanguageManager.Instance.Get("Views");
    }
    JSONNode likeCountNode = pop["like_count"];
    if (this.likesValueText != null && likeCountNode != null)
    {
      this.likesValueText.text = likeCountNode.AsInt + " " + LanguageManager.Instance.Get("Likes");
    }
  }

  /// <summary>
  /// Shows the localized "Loading" in both count fields, except for the audio-book type, which uses
  /// the base behaviour.
  /// </summary>
  protected override void LoadingViewLike()
  {
    if(String.Equals(this._popType, "4174ccc1-4671-408b-abf2-98bfb9c86a5b"))
    {
      base.LoadingViewLike();
    }
    else
    {
      string loading = LanguageManager.Instance.Get("Loading");
      if (this.likesValueText != null)
      {
        this.likesValueText.text = loading;
      }
      if (this.viewsValueText != null)
      {
        this.viewsValueText.text = loading;
      }
    }

  }

  public override void LoadLikeSprites()
  {
    _likeOffSprite = likeOffSprite;
    _likeOnSprite = likeOnSprite;
  }

  /// <summary>
  /// Parses the pop again for the bundle URL. It shows the progress panel with a loading image from
  /// the detail action, or from the book-fair action on a big screen. It then starts the download
  /// into "/ar".
  /// </summary>
  private void DownloadArBundle()
  {
    ParseARPopJSONNode(this.popNode);

    if (null != this.downloadProgressPanel)
    {
      this.downloadProgressPanel.gameObject.SetActive(true);
      this.downloadProgressPanel.SetProgress(0);
      JSONNode jsonNode = Utilities.GetPopActionOfType(this.popNode, "8fabfbdb-87f1-4071-a86e-6b9a58f26657");
      if (Global.isBigScreen && Utilities.GetPopActionOfType(this.popNode, "fc4aa187-a664-4769-b38d-551a6b791af5") != null)
      {
        jsonNode = Utilities.GetPopActionOfType(this.popNode, "fc4aa187-a664-4769-b38d-551a6b791af5");
      }
      if (jsonNode != null)
      {
        JSONNode jsonAttributes = Utilities.GetJsonAttributes(jsonNode);
        if (jsonAttributes != null)
        {
          JSONNode imgUrlNode = jsonAttributes["loading_image_url"];
          if (imgUrlNode != null)
          {
            this.downloadProgressPanel.FetchImage(imgUrlNode);
          }
        }
      }
    }
    this.arBundleRequest = ARManager.Instance.Download("/ar", this.arBundleFileUrl);

    if (null != this.arBundleRequest)
    {
      this.arBundleRequest.OnProgress += OnDownloadProgress;
    }
  }

  /// <summary>
  /// Unloads every bundle with false, which keeps assets still used by live objects. It destroys
  /// video objects and the model with its canvases, stops audio, and removes this panel's
  /// components from the last trackable. It then restarts the default camera.
  /// </summary>
  private void OnDestroy()
  {
    if (this.arBundleRequest != null)
    {
      this.arBundleRequest.OnProgress -= OnDownloadProgress;
    }

    // release resource
    if(this._bundles.Count > 0) {
      foreach (AssetBundle bundle in this._bundles.Values)
      {
        bundle.Unload(false);
      }
    }
    foreach (GameObject obj in this.videoGameObjectArray)
    {
      Destroy(obj);
    }
    this.videoGameObjectArray.Clear();
    if (null != this.audioList)
    {
      foreach (ImageTargetPlayAudio item in audioList)
      {
        if (item.IsPlaying())
        {
          item.StopAudio();
        }
      }
    }

    if (null != this.augmentedObject)
    {
      Destroy(this.augmentedObject);
      this.augmentedObject = null;
      foreach (GameObject obj in this.augmentedObjectAssociatedObjects)
      {
        Destroy(obj);
      }
      this.augmentedObjectAssociatedObjects.Clear();
    }
    // Zero marks "no saved video scale" for LoseTrack.
    this.oldLocalScale = Vector3.zero;

    if (null != this.myTrackableBehaviour)
    {
      DefaultTrackableEventHandler handler = this.myTrackableBehaviour.GetComponent<DefaultTrackableEventHandler>();
      if (null != handler)
      {
        Destroy(handler);
      }
      ImageTargetPlayAnimation anim = this.myTrackableBehaviour.GetComponent<ImageTargetPlayAnimation>();
      if (null != anim)
      {
        Destroy(anim);
      }
    }
    Utilities.Instance.RestartCamera(CameraDevice.CameraDirection.CAMERA_DEFAULT, VuforiaRenderer.VideoBackgroundReflection.DEFAULT);

  }

  /// <summary>
  /// Index 0 holds position, 1 Euler rotation and 2 scale of the object on its marker.
  /// </summary>
  private Vector3[] LocalAttributesOnMarker
  {
    get
    {
      if (this._localAttributesOnMarker == null)
      {
        this._localAttributesOnMarker = new Vector3[3];
      }
      return this._localAttributesOnMarker;
    }
    set { this._localAttributesOnMarker = value; }
  }

  /// <summary>
  /// Progress is downloaded over total, so 512 of 2048 gives 0.25; a total of 0 makes the float
  /// division yield NaN or infinity rather than throw.
  /// </summary>
  public void OnDownloadProgress(BestHTTP.HTTPRequest originalRequest, int downloaded, int downloadLength)
  {
    float ratio = (float)downloaded / (float)downloadLength;
    Debug.Log("download progress: " + ratio);
    if (null != this.downloadProgressPanel)
    {
      this.downloadProgressPanel.SetProgress(ratio);
    }
  }

  /// <summary>
  /// Unzips the finished download and loads it; isDownloaded stays true so a later appear loads
  /// locally.
  /// </summary>
  public void OnDownloadFinish(string pathToSave, string urlString)
  {
    if (arBundleRequest != null)
    {
      arBundleRequest.OnProgress -= OnDownloadProgress;
    }
    if (null != this.downloadProgressPanel)
    {
      this.downloadProgressPanel.gameObject.SetActive(false);
    }
    ARManager.Instance.Unzip(pathToSave);
    this.isDownloaded = true;
    LoadDataSetFromLocal();
  }

  /// <summary>
  /// Shows the error with a Back button that closes this panel.
  /// </summary>
  public void OnDownloadError(string error)
  {
    if (arBundleRequest != null)
    {
      arBundleRequest.OnProgress -= OnDownloadProgress;
    }
    Popup.Alloc()
      .Init(LanguageManager.Instance.Get("Error") + error, LanguageManager.Instance.Get("Back"), null, null, delegate (int index)
      {
        this.PopGameObject(true);
      });
  }

  /// <summary>
  /// Stops what the current trackable shows, by its content type. For video it stops players under
  /// the camera and under the marker, for audio its source, and for a bundle it hides the model
  /// parented to that marker.
  /// </summary>
  private void StopPlayingContent()
  {
    if(this.GetFileType(this.myTrackableBehaviour) == "video")
    {
      MediaPlayerCtrl ctrl = UnityEngine.Camera.main.GetComponentInChildren<MediaPlayerCtrl>();
      if (null != ctrl)
      {
        ctrl.Stop();
        ctrl.gameObject.SetActive(false);
        Debug.Log("Stop playing content video 1 " + this.myTrackableBehaviour.TrackableName);
      }

      MediaPlayerCtrl ctrlParent = this.myTrackableBehaviour.GetComponentInChildren<MediaPlayerCtrl>();
      if (null != ctrlParent)
      {
        ctrlParent.Stop();
        ctrlParent.gameObject.SetActive(false);
        Debug.Log("Stop playing content video 2 " + this.myTrackableBehaviour.TrackableName);
      }
    }
    else if(this.GetFileType(this.myTrackableBehaviour) == "audio")
    {
      AudioSource source = this.myTrackableBehaviour.GetComponent<AudioSource>();
      if (null != source)
      {
        source.Stop();
        Debug.Log("Stop playing content audio " + this.myTrackableBehaviour.TrackableName);
      }
    }
    else if(this.GetFileType(this.myTrackableBehaviour) == "assetbundle")
    {
      GameObject model = this.models.Find(x => x.transform.parent == this.myTrackableBehaviour.transform);
      if (null != model)
      {
        model.SetActive(false);
        Debug.Log("Stop playing content model " + this.myTrackableBehaviour.TrackableName);
      }
    }
  }

  /// <summary>
  /// The mixed type stops the previous marker's content before switching, then shows the plane and
  /// favourite button. Other types either show the marker's video or move a model that stayed on
  /// the camera back onto the marker with its saved pose.
  /// </summary>
  private void DefaultTrackableEventHandler_onTrackingFoundEvent(TrackableBehaviour trackableBehaviour)
  {
    if(String.Equals(this._popType, "9a875a09-b4be-47e2-880c-21db80373bfa"))
    {
      this.StopPlayingContent();
      this.myTrackableBehaviour = trackableBehaviour;
      this.AddArPopCollectionControls();
    }
    else
    {
      this.myTrackableBehaviour = trackableBehaviour;
      if (null != this.videoGameObjectArray && null != GetTrackedVideoGameObject(trackableBehaviour))
      {
        ShowVideo(trackableBehaviour);
      }
      else if (this.didLost && this.objectStayOnLostTrack && this.augmentedObject != null)
      {
        Transform t = augmentedObject.transform;
        t.SetParent(myTrackableBehaviour.transform);
        t.localPosition = LocalAttributesOnMarker[0];
        t.localRotation = Quaternion.Euler(LocalAttributesOnMarker[1]);
        t.localScale = LocalAttributesOnMarker[2];
      }
    }
    this.didFoundOnce = true;
    this.isTracked = true;
  }

  /// <summary>
  /// Creates the plane and favourite button once and moves them to each found marker. The plane
  /// shows the marker's image and is turned 180 degrees on y; the button sits 100 units back on z.
  /// </summary>
  private void AddArPopCollectionControls()
  {
    ARPlaneOnTouch aRPlaneOnTouch = null;
    if(null == this.currentPlane)
    {
      if(null == this.arPlanePrefab)
      {
        this.arPlanePrefab = Resources.Load("Prefabs/ARPlane") as GameObject;
      }
      this.currentPlane = GameObject.Instantiate(this.arPlanePrefab);
      aRPlaneOnTouch = this.currentPlane.AddComponent<ARPlaneOnTouch>();
      aRPlaneOnTouch.arPanel = this;
    }
    this.currentPlane.transform.SetParent(this.myTrackableBehaviour.gameObject.transform);
    this.currentPlane.transform.position = this.myTrackableBehaviour.gameObject.transform.position;
    this.currentPlane.transform.rotation = this.myTrackableBehaviour.gameObject.transform.rotation;
    this.currentPlane.transform.localEulerAngles = new Vector3(this.currentPlane.transform.rotation.x, this.currentPlane.transform.rotation.y + 180, this.currentPlane.transform.rotation.z);
    this.currentPlane.name = "ARPlane";
    this.currentPlane.GetComponentInChildren<Renderer>().enabled = true;
    this.currentPlane.GetComponent<BoxCollider>().enabled = true;

    Texture2D planeTex = this.planeTexture2DList.Find(x => x.name == this.myTrackableBehaviour.TrackableName);
    if(null != planeTex)
    {
      this.currentPlane.GetComponentInChildren<Renderer>().material.mainTexture = planeTex;
    }

    if (null == this.favouriteListButton)
    {
      if(null == this.favouriteListButtonPrefab)
      {
        this.favouriteListButtonPrefab = Resources.Load("Prefabs/AddToFavourListButton") as GameObject;
      }
      this.favouriteListButton = GameObject.Instantiate(this.favouriteListButtonPrefab);
      ARPlaneOnTouch aRButtonOnTouch = this.favouriteListButton.AddComponent<ARPlaneOnTouch>();
      aRButtonOnTouch.arPanel = this;
      this.currentPlane.GetComponent<ARPlaneOnTouch>().ARButton = this.favouriteListButton;
    }
    this.favouriteListButton.transform.SetParent(this.myTrackableBehaviour.gameObject.transform);
    this.favouriteListButton.transform.rotation = this.myTrackableBehaviour.gameObject.transform.rotation;
    this.favouriteListButton.transform.position = new Vector3(this.myTrackableBehaviour.gameObject.transform.position.x,this.myTrackableBehaviour.gameObject.transform.position.y,this.myTrackableBehaviour.gameObject.transform.localPosition.z - 100);
    this.favouriteListButton.name = "ARButton";
    this.favouriteListButton.GetComponent<Renderer>().enabled = true;
    this.favouriteListButton.transform.FindChild("Text").GetComponent<Renderer>().enabled = true;
    this.favouriteListButton.GetComponent<BoxCollider>().enabled = true;
  }

  /// <summary>
  /// Shows the player and, unless it is playing or in error, calls Play every 0.5 seconds until its
  /// state is PLAYING.
  /// </summary>
  private IEnumerator PlayAfterReady()
  {
    MediaPlayerCtrl ctrl = this.myTrackableBehaviour.GetComponentInChildren<MediaPlayerCtrl>(true);
    if (null != ctrl)
    {
      ctrl.gameObject.SetActive(true);
      MediaPlayerCtrl.MEDIAPLAYER_STATE state = ctrl.GetCurrentState();
      if (state != MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING && state != MediaPlayerCtrl.MEDIAPLAYER_STATE.ERROR)
      {
        ctrl.Play();
        yield return new WaitForSeconds(0.5f);
        state = ctrl.GetCurrentState();
        while (state != MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
        {
          ctrl.Play();
          yield return new WaitForSeconds(0.5f);
          state = ctrl.GetCurrentState();
        }
      }
    }
  }

  /// <summary>
  /// Losses before the first find are ignored. A video moves to the camera; any other content moves
  /// there only when it stays on lost track.
  /// </summary>
  private void DefaultTrackableEventHandler_onTrackingLostEvent(TrackableBehaviour tb)
  {
    if (!this.didFoundOnce)
    {
      return;
    }
    if (null != this.videoGameObjectArray && null != GetTrackedVideoGameObject(tb))
    {
      LoseTrack(tb);
    }
    else
    {
      SetParentToCamera();
    }
    this.didLost = true;
    this.isTracked = false;
  }

  /// <summary>
  /// New screen size or orientation re-applies the pose of objects held by the camera.
  /// </summary>
  private void OnResolutionChange(Vector2 resolution)
  {
    AdjustCameraChildObject();
  }

  /// <summary>
  /// Saves the marker pose, then parents the model to the camera; SetParent keeps its world pose
  /// until AdjustCameraChildObject applies the camera keys.
  /// </summary>
  private void SetParentToCamera()
  {
    if (this.objectStayOnLostTrack && this.augmentedObject != null)
    {
      Transform t = this.augmentedObject.transform;

      // remember last position
      this.LocalAttributesOnMarker[0] = t.localPosition;
      this.LocalAttributesOnMarker[1] = t.localRotation.eulerAngles;
      this.LocalAttributesOnMarker[2] = t.localScale;

      t.SetParent(UnityEngine.Camera.main.transform);
      AdjustCameraChildObject();
    }
  }

  /// <summary>
  /// Saves the video scale only on the first loss, then moves the video onto the camera. Except for
  /// the mixed type, other UI is hidden so the video takes the screen.
  /// </summary>
  private void LoseTrack(TrackableBehaviour tb)
  {
    if (null != GetTrackedVideoGameObject(tb))
    {
      if (this.oldLocalScale == Vector3.zero)
      {
        this.oldLocalScale = GetTrackedVideoGameObject(tb).transform.localScale;
      }

      GetTrackedVideoGameObject(tb).transform.SetParent(UnityEngine.Camera.main.transform);
      if (!String.Equals(this._popType, "9a875a09-b4be-47e2-880c-21db80373bfa"))
      {
        SetUiActive(false);
      }
      AdjustCameraChildObject();
    }
  }

  private List<GameObject> DeactivatedGameObjectList
  {
    get
    {
      if (deactivatedGameObjectList == null)
      {
        deactivatedGameObjectList = new List<GameObject>();
      }
      return deactivatedGameObjectList;
    }
    set { deactivatedGameObjectList = value; }
  }

  /// <summary>
  /// Hiding deactivates each active direct child except the progress panel and back button and
  /// remembers it; showing reactivates every remembered child. The back button is visible only
  /// while the UI is hidden.
  /// </summary>
  void SetUiActive(bool isActive)
  {
    if (isActive)
    {
      // restore
      foreach (GameObject obj in DeactivatedGameObjectList)
      {
        obj.SetActive(true);
      }
    }
    else
    {
      // disable all except download panel
      foreach (Transform t in this.transform)
      {
        if (t.gameObject != this.downloadProgressPanel.gameObject
          && (null == this.bookFairBackButton || t.gameObject != this.bookFairBackButton.gameObject))
        {
          if (t.gameObject.activeSelf)
          {
            t.gameObject.SetActive(false);
            DeactivatedGameObjectList.Add(t.gameObject);
          }
        }
      }
    }
    if (null != this.bookFairBackButton)
    {
      this.bookFairBackButton.gameObject.SetActive(!isActive);
    }

  }

  /// <summary>
  /// Acts only while the model hangs under the camera: a tracked video gets the content attributes,
  /// otherwise a stay-on-lost-track model gets the selected item's attributes.
  /// </summary>
  private void AdjustCameraChildObject()
  {
    if (this.augmentedObject != null && this.augmentedObject.transform.parent == UnityEngine.Camera.main.transform)
    {
      if (null != this.videoGameObjectArray && null != GetTrackedVideoGameObject(this.myTrackableBehaviour))
      {
        AdjustCameraChildObject(GetTrackedVideoGameObject(this.myTrackableBehaviour), GetContentJsonAttributes(GetContentAttributesString(this.myTrackableBehaviour)), true);
      }
      else if (null != this.augmentedObject && this.objectStayOnLostTrack)
      {
        AdjustCameraChildObject(this.augmentedObject, this.GetItemJson());
      }
    }
  }

  /// <summary>
  /// Applies landscape or portrait keys to a camera-held object, one component at a time; with only
  /// "msl_pos_z" set to 2, landscape keeps x and y and sets z to 2. Video rotation starts from
  /// zero. The front camera adds a 180 degree z turn on iPhone in landscape and on Android in
  /// portrait.
  /// </summary>
  private void AdjustCameraChildObject(GameObject obj, JSONNode jsonAttributes, bool isVideo = false)
  {
    if (DeviceChange.Instance.GetCurrentOrientation() == DeviceOrientation.LandscapeLeft || DeviceChange.Instance.GetCurrentOrientation() == DeviceOrientation.LandscapeRight)
    {
      Vector3 vPos = obj.transform.localPosition;

      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_POS_X))
      {
        vPos.x = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_POS_X);
      }
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_POS_Y))
      {
        vPos.y = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_POS_Y);
      }
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_POS_Z))
      {
        vPos.z = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_POS_Z);
      }

      obj.transform.localPosition = vPos;

      Vector3 landscapeRot = obj.transform.localRotation.eulerAngles;
      if (isVideo)
      {
        landscapeRot = new Vector3(0, 0, 0);
      }
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_ROT_X))
      {
        landscapeRot.x = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_ROT_X);
      }
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_ROT_Y))
      {
        landscapeRot.y = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_ROT_Y);
      }
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_ROT_Z))
      {
        landscapeRot.z = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_ROT_Z);
      }
      obj.transform.localRotation = Quaternion.Euler(landscapeRot);

      if (Application.platform == RuntimePlatform.IPhonePlayer && CameraDevice.Instance.GetCameraDirection() == CameraDevice.CameraDirection.CAMERA_FRONT)
      {
        obj.transform.Rotate(new Vector3(0, 0, 180), Space.Self);
      }

      Vector3 vScale = obj.transform.localScale;
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_SCALE_X))
      {
        vScale.x = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_SCALE_X);
      }
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_SCALE_Y))
      {
        vScale.y = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_SCALE_Y);
      }
      if (jsonAttributes.HasKey(this.KEY_LANDSCAPE_SCALE_Z))
      {
        vScale.z = jsonAttributes.GetValueAsFloat(this.KEY_LANDSCAPE_SCALE_Z);
      }
      obj.transform.localScale = vScale;
    }
    else
    {
      Vector3 vPos = obj.transform.localPosition;

      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_POS_X))
      {
        vPos.x = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_POS_X);
      }
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_POS_Y))
      {
        vPos.y = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_POS_Y);
      }
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_POS_Z))
      {
        vPos.z = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_POS_Z);
      }

      obj.transform.localPosition = vPos;

      Vector3 portraitRot = obj.transform.localRotation.eulerAngles;
      if (isVideo)
      {
        portraitRot = new Vector3(0, 0, 0);
      }
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_ROT_X))
      {
        portraitRot.x = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_ROT_X);
      }
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_ROT_Y))
      {
        portraitRot.y = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_ROT_Y);
      }
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_ROT_Z))
      {
        portraitRot.z = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_ROT_Z);
      }
      obj.transform.localRotation = Quaternion.Euler(portraitRot);

      if (Application.platform == RuntimePlatform.Android && CameraDevice.Instance.GetCameraDirection() == CameraDevice.CameraDirection.CAMERA_FRONT)
      {
        obj.transform.Rotate(new Vector3(0, 0, 180), Space.Self);
      }

      Vector3 vScale = obj.transform.localScale;
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_SCALE_X))
      {
        vScale.x = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_SCALE_X);
      }
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_SCALE_Y))
      {
        vScale.y = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_SCALE_Y);
      }
      if (jsonAttributes.HasKey(this.KEY_PORTRAIT_SCALE_Z))
      {
        vScale.z = jsonAttributes.GetValueAsFloat(this.KEY_PORTRAIT_SCALE_Z);
      }
      obj.transform.localScale = vScale;
    }
  }

  /// <summary>
  /// Per-content JSON string for the trackable's first content entry, or null.
  /// </summary>
  private string GetContentAttributesString(TrackableBehaviour tb)
  {
    PopContent pc = this.GetPopContent(tb);
    if (null != pc)
    {
      return pc.json_attributes;
    }
    return null;
  }

  /// <summary>
  /// File type of the trackable's content entry, such as "video", "audio" or "assetbundle", or
  /// null.
  /// </summary>
  private string GetFileType(TrackableBehaviour tb)
  {
    PopContent pc = this.GetPopContent(tb);
    if (null != pc)
    {
      return pc.file_type;
    }
    return null;
  }

  /// <summary>
  /// Content id sent when the item is added to favourites.
  /// </summary>
  private string GetFileID(TrackableBehaviour tb)
  {
    PopContent pc = this.GetPopContent(tb);
    if (null != pc)
    {
      return pc.ar_file_content_id;
    }
    return null;
  }

  /// <summary>
  /// First content entry whose marker_name equals the trackable name, or null when there is none or
  /// the list is empty.
  /// </summary>
  private PopContent GetPopContent(TrackableBehaviour tb)
  {
    if(null != this.popContentList && this.popContentList.Count > 0)
    {
      PopContent pc = this.popContentList.Find(x => x.marker_name == tb.TrackableName);
      return null != pc ? pc : null;
    }
    return null;
  }

  private void ParseLocalAttributesOnCam(JSONNode jsonAttributes)
  {
    if (jsonAttributes == null)
    {
      return;
    }
  }

  /// <summary>
  /// Starts the current marker's content by type: plays video, enables and starts audio, or
  /// activates the model parented to that marker.
  /// </summary>
  public void ShowResources()
  {
    Debug.Log("Show Resources called");
    if(this.GetFileType(this.myTrackableBehaviour) == "video")
    {
      ShowVideo(this.myTrackableBehaviour);
    }
    else if(this.GetFileType(this.myTrackableBehaviour) == "audio")
    {
      this.myTrackableBehaviour.GetComponent<AudioSource>().enabled = true;
      this.myTrackableBehaviour.GetComponent<ImageTargetPlayAudio>().StartToPlayAudio();
    }
    else if(this.GetFileType(this.myTrackableBehaviour) == "assetbundle")
    {
      GameObject model = this.models.Find(x => x.transform.parent == this.myTrackableBehaviour.transform);
      if (null != model)
      {
        model.SetActive(true);
      }
    }
  }

  /// <summary>
  /// Posts the current content id and user name as JSON with a spinner, and destroys the given
  /// button when HandleRequestError returns true.
  /// </summary>
  public void AddItemToList(GameObject Button)
  {
    JsonData jsonData = ItemData();
    byte[] data = Encoding.Default.GetBytes(jsonData.ToJson());
    Spinner.Instance.Show();
    RestStore.Instance.SendJSONRequest("https://api.arservice.example/cynero/user_favoured_ar_file_contents", BestHTTP.HTTPMethods.Post, null, data, (theReq, theResp) =>
    {
      Main main = FindObjectOfType<Main>();
      if (main.HandleRequestError(theReq, theResp))
      {
        Destroy(Button);
      }
      Spinner.Instance.Hide();
    });
  }

  /// <summary>
  /// Body of the favourite request: content id of the current trackable and the "username" value
  /// saved in PlayerPrefs.
  /// </summary>
  JsonData ItemData()
  {
    JsonData jsonData = new JsonData();
    jsonData["ar_file_content"] = this.GetFileID(this.myTrackableBehaviour);
    jsonData["user"] = PlayerPrefs.GetString("username");
    return jsonData;
  }

  /// <summary>
  /// Checks the saved coupon store for this pop's "pop_id".
  /// </summary>
  public bool HasSavedCoupon()
  {
    string popId = popNode.GetValueAsString("pop_id");
    return Coupon.HasSavedCoupon(popId);
  }

  /// <summary>
  /// Fills detailJsonAttributes from the detail action if it is still null. A non-empty
  /// "coupon_pop_id" opens the coupon with the score, either after the panel is popped or at once,
  /// and returns true; otherwise it returns false.
  /// </summary>
  public bool ProceedToCoupon(int score, bool popGameObjectBeforeProceed = false)
  {
    if (detailJsonAttributes == null)
    {
      JSONNode popAction = popNode.GetPopAction("8fabfbdb-87f1-4071-a86e-6b9a58f26657");
      if (popAction != null)
      {
        detailJsonAttributes = popAction.GetJsonAttributes();
      }
    }
    string couponId = detailJsonAttributes.GetValueAsString("coupon_pop_id");
    if (!string.IsNullOrEmpty(couponId))
    {
      if (popGameObjectBeforeProceed)
      {
        this.PopGameObject(true, delegate
        {
          CouponViewController.ShowCouponPop(couponId, score);
        });
      }
      else
      {
        CouponViewController.ShowCouponPop(couponId, score);
      }
      return true;
    }
    return false;
  }

  /// <summary>
  /// Each frame, canvases owned by the model that gained a parent are detached again. Escape, which
  /// Android raises for its back button, acts as Back unless the spinner is showing.
  /// </summary>
  void Update()
  {
    foreach (GameObject obj in this.augmentedObjectAssociatedObjects)
    {
      if (null != obj.GetComponent<Canvas>() && null != obj.transform.parent)
      {
        obj.transform.SetParent(null);
      }
    }
    if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing())
    {
      BackButtonTapped();
    }
  }
}

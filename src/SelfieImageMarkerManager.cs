/*
 * Loads and tracks the selfie scan-mode image marker datasets and opens the matching screen when
 * one is seen. Datasets come from a downloaded directory recorded in PlayerPrefs, or, when that is
 * missing, from seed files copied out of streaming assets into persistent storage. Once a set is
 * activated, each of its trackables gets a SelfieTrackableEventHandler, whose static found and
 * lost events land here. A found target is looked up in its dataset's JSON and either pushes a
 * view on the tab bar at once or plays an effect first. `_currentScanModeData`, `didPushView` and
 * `effectManager` carry state between the found, lost and push steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vuforia;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

public class SelfieImageMarkerManager : ImageMarkerManager {
	/// <summary>
	/// The entry matched by the latest found event, read by PushView and the lost handler; losing
	/// tracking does not clear it.
	/// </summary>
	private ScanModeData _currentScanModeData;

	public delegate void OnStartLoadLocalScanModeDatasets();

	public OnStartLoadLocalScanModeDatasets onStartLoadLocalScanModeDatasetsDelegate;

	public delegate void OnStartLoadServerScanModeDatasets();

	public OnStartLoadServerScanModeDatasets onStartLoadServerScanModeDatasetsDelegate;

	public delegate void OnNoScanModeDatasetsUpdate();

	public OnNoScanModeDatasetsUpdate onNoScanModeDatasetsUpdate;

	public delegate void OnScanModeDatasetsActivated(List<DataSet> setList, bool hideSpinner);

	public OnScanModeDatasetsActivated onScanModeDatasetsActivatedDelegate;

	public delegate void OnScanModeDatasetsError(string error);

	public OnScanModeDatasetsError onScanModeDatasetsErrorDelegate;

	/// <summary>
	/// Set only after the seed copy coroutine finishes, so the copy runs at most once for this
	/// instance.
	/// </summary>
	private bool didLoadFromStreamingAssets;

	private delegate void OnFinishRefreshLocation();
	/// <summary>
	/// Holds the location callback while the user is in system settings; OnOnApplicationPause runs
	/// it on resume and then clears it.
	/// </summary>
	private OnFinishRefreshLocation onFinishRefreshLocationDelegate;

	private Popup _locationErrorPopup;
	/// <summary>
	/// Only ever set to true here, so the location popup appears at most once for this instance.
	/// </summary>
	private bool _didShowLocationErrorPopup;

	private ScanModeEffectManager effectManager;
	/// <summary>
	/// Blocks a second effect from starting while one is pending; PushView and the lost handler
	/// clear it.
	/// </summary>
	public bool didPushView;

	/// <summary>
	/// Reads `&lt;dataSetName&gt;.json`, finds the entry whose target_name equals the trackable's
	/// name, and logs the scan. With no effect path it pushes the view at once; otherwise the
	/// effect manager's callback pushes it.
	/// </summary>
	void HandleOnScanModeTrackingFound(TrackableBehaviour trackableBehaviour, string dataSetName)
	{
		if (Utilities.Instance.skipTracking) {
			return;
		}

		double versionNum = 0;
		string targetName = trackableBehaviour.TrackableName;
		string jsonFilename = dataSetName + ".json";
		string datasetPath = null;
		string animatedFilename = trackableBehaviour.TrackableName + "-animated.png";
		string animatedUrl = string.Empty;
		string navigationFilename = trackableBehaviour.TrackableName + "-navigation-bar.png";
		string navigationBarUrl = string.Empty;

		string documentPath = Application.persistentDataPath + PlayerPrefs.GetString(GetDirectoryPathKey());
		// The downloaded directory is used only when the key exists and the directory is on disk;
		// otherwise the seed JSON copied under persistentDataPath/StreamingAssets is read.
		bool appendPath = PlayerPrefs.HasKey(GetDirectoryPathKey()) && Directory.Exists(documentPath);
		string fullAnimatedPath = documentPath + "/" + animatedFilename;
		string fullNavigationPath = documentPath + "/" + navigationFilename;
		if (appendPath) {
			datasetPath = documentPath + "/" + jsonFilename;
			animatedUrl = "file://" + fullAnimatedPath;
			navigationBarUrl = "file://" + fullNavigationPath;
		} else {
			datasetPath = Application.persistentDataPath + "/StreamingAssets/" + jsonFilename;
		}
		string fileString = File.ReadAllText(datasetPath, Encoding.UTF8);

		float durationOnline = -1f;
		bool hasSelfie = true;
		bool hasSlide = true;
		string slidURL = string.Empty;
		float delay = 0f;
		ScanModeData smd = null;


		// The root must be an array of objects, and the first match wins. A non-array root or no
		// match leaves smd null, so the handler returns without touching any state.
		JSONNode jsonNode = JSON.Parse (fileString);
		if(jsonNode != null)
		{
			JSONArray marker_datasets_org = jsonNode.AsArray;
			if (marker_datasets_org != null) {
				foreach (JSONNode node in marker_datasets_org) {
					jsonNode = node ["target_name"];
					if (jsonNode != null && string.Equals (jsonNode.Value, targetName)) {
						smd = ScanModeData.FromJSONNode (node);
						break;
					}
				}
			}
		}

		if (smd != null) {
			LogManager.Instance.Scan (smd.ImageId);
		}

		if (smd == null) {
			return;
		} else {
			_currentScanModeData = smd;
			if (string.IsNullOrEmpty (smd.EffectPath)) {
				PushView ();
			} else {
				// While a push is pending, further found events do nothing on this path. Any
				// earlier effect is stopped before the component is reused or added and given new
				// settings.
				if (!didPushView) {
					didPushView = true;
					if (effectManager != null) {
						effectManager.StopAndDestroy ();
					}
					effectManager = null;
					effectManager = this.GetOrAddComponent<ScanModeEffectManager> ();
					effectManager.effectPath = smd.EffectPath;
					effectManager.effectDuration = smd.EffectDuration;
					effectManager.effectPos = smd.EffectPos;
					effectManager.currentTrackableBehaviour = trackableBehaviour;
					// PushView runs whenever the effect manager invokes markerCallback.
					effectManager.markerCallback = delegate {
						PushView ();
					};
					effectManager.LoadMarkerEffect ();
				}
			}
		}
	}

	/// <summary>
	/// Stops a running effect and, if the current entry asks for it, pushes the view anyway. It
	/// then resets so the next found event can start a new effect.
	/// </summary>
	void HandleOnScanModeTrackingLost(TrackableBehaviour behaviour)
	{
		if (effectManager != null) {
			effectManager.StopAndDestroy ();
			if (_currentScanModeData != null && _currentScanModeData.PushViewOnLostTrack) {
				PushView ();
			}
		}
		effectManager = null;
		didPushView = false;
	}

	/// <summary>
	/// Chooses the selfie camera or the list search by the current entry. Nothing is pushed when
	/// the tab bar is missing or inactive, or when no entry is set, but didPushView is cleared in
	/// every case.
	/// </summary>
	private void PushView()
	{
		var tabBarViewController = FindObjectOfType (typeof(TabBarViewController)) as TabBarViewController;
		if (tabBarViewController != null && tabBarViewController.gameObject.activeSelf && _currentScanModeData != null) {
			if (_currentScanModeData.ShouldShowSelfieCamera) {
				tabBarViewController.PushSelfieViewController(_currentScanModeData);
			} else {
				tabBarViewController.PushPopListSearchWithImageId (_currentScanModeData.ImageId, _currentScanModeData.SlideAnimationUrl,
					_currentScanModeData.ShouldShowSlideAnimation);
			}
		}
		didPushView = false;
	}

	/// <summary>
	/// Drops the extension from the URL's last segment and prefixes localPath, e.g. ".../pack.zip"
	/// with "/selfie_image_markers" gives "/selfie_image_markers/pack".
	/// </summary>
	private string GetRelativePath(string zipURL, string localPath)
	{
		string fileName = new Uri(zipURL).Segments.Last();
		string filepath = Application.persistentDataPath + localPath + "/" + fileName;
		string filenameNoExt = Path.GetFileNameWithoutExtension(filepath);
		string relativePath = localPath + "/" + filenameNoExt;
		return relativePath;
	}

	/// <summary>
	/// Does nothing outside the camera view. With a stored directory it waits one frame, checks
	/// again and loads the sets from it. With no key or no directory it falls back to the seed
	/// copy, once.
	/// </summary>
	protected override IEnumerator LoadLocalDataSet()
	{
		if (IsInCameraView()) {
			string key = GetDirectoryPathKey ();
			if (PlayerPrefs.HasKey (key)) {
				string relativePath = PlayerPrefs.GetString (key);
				string path = Application.persistentDataPath + relativePath;
				if (Directory.Exists (path)) {
					Debug.Log ("LoadLocalDataSet directory exists.");
					yield return null;

					// Check again, you might be out of code flow...
					if (IsInCameraView()) {
						// The tracker stays stopped during loading;
						// HandleOnMultipleDataSetsActivated starts it again.
						Utilities.SetTrackerStart (false);
						bool forceCreate = false;
						if (HasNewerVersion ()) {
							// The modification date is saved only when nonzero, and it is reset to
							// 0 afterwards in either case.
							if (_tempLastModDate != 0) { //update only when creation
								DownloadAssetFromServer script = GetComponent<DownloadAssetFromServer> ();
								if (script != null) {
									script.UnloadAllAssetBundles ();
								}
								Utilities.SetDouble (GetLastModifiedDateKey (), _tempLastModDate);
							}
							PlayerPrefs.Save ();
							_tempLastModDate = 0;
							if (_dataSetList != null) {
								// When a newer version exists, the old sets' trackable behaviours
								// are destroyed and the list dropped, then forceCreate makes
								// LoadDataSets rebuild them.
								foreach (var theSet in _dataSetList) {
									arManager.DestroyTrackableBehaviours (theSet, GetTrackableEventHandlerClass (), true);
								}
								_dataSetList = null;
							}
							forceCreate = true;
						}
						_dataSetList = arManager.LoadDataSets (relativePath, GetAssetPersistentDataPath (), forceCreate);
					} else {
						Debug.Log ("New flow...Not in camera view during location check. Let's load next time.");
					}
				} else {
					if (!didLoadFromStreamingAssets) {
						yield return StartCoroutine (LoadDataSetsFromStreamingAssets ());
						didLoadFromStreamingAssets = true;
					}
				}
			} else {
				if (!didLoadFromStreamingAssets) {
					yield return StartCoroutine (LoadDataSetsFromStreamingAssets ());
					didLoadFromStreamingAssets = true;
				}
			}
		} else {
			Debug.Log ("New flow...Not in camera view. Let's load next time.");
		}
	}

	/// <summary>
	/// Copies the fixed list of seed files, then loads every set from the copied folder.
	/// </summary>
	IEnumerator LoadDataSetsFromStreamingAssets()
	{
		string[] array = {
			"datasets.json",
			"TalmeRen-Roadshow-Peltatec.xml",
			"TalmeRen-Roadshow-Peltatec.dat",
			"TalmeRen-Roadshow-Peltatec.json",
			"TalmeRen-Toy-Gallery.xml",
			"TalmeRen-Toy-Gallery.dat",
			"TalmeRen-Toy-Gallery.json"
		};
		yield return StartCoroutine (CopyToPersistentDataPath (array));
	}

	IEnumerator CopyToPersistentDataPath (string[] array)
	{
		// The target folder is deleted and recreated on each call, so no stale seed files remain.
		string dir = Application.persistentDataPath + "/StreamingAssets/";
		if (Directory.Exists (dir)) {
			Directory.Delete (dir, true);
		}
		if (!Directory.Exists (dir)) {
			Directory.CreateDirectory (dir);
		}
		string streamingAssetsPath = string.Empty;
		// On Android, streaming assets sit inside the APK and are reached through a jar URL; other
		// platforms use a plain file URL.
		if (Application.platform == RuntimePlatform.Android) {
			streamingAssetsPath = "jar:file://" + Application.dataPath + "!/assets" + Global.SEED_DATASET_DIR_RELATIVE_PATH;
		} else {
			streamingAssetsPath = "file://" + Application.streamingAssetsPath + Global.SEED_DATASET_DIR_RELATIVE_PATH;
		}
		foreach (string file in array) {
			string url = streamingAssetsPath + "/" + file; 
			WWW www = new WWW(url);
			yield return www;
			// A file that fails to load is skipped without notice, and LoadDataSets still runs on
			// whatever was written.
			if (www.error == null && www.isDone) {
				File.WriteAllBytes (dir + file, www.bytes);
			}
		}
		_dataSetList = arManager.LoadDataSets (dir, true);
	}

	// Use this for initialization
	void Start () {
	}

	/// <summary>
	/// OnDisable removes exactly these handlers, so the static tracking events stop reaching a
	/// disabled instance.
	/// </summary>
	void OnEnable()
	{
		// Register ARManager
		this.RegisterArManagerDelegates ();
		// Register this class delegates...
		arManager.onMultipleDataSetActivatedDelegate += HandleOnMultipleDataSetsActivated;
		SelfieTrackableEventHandler.OnScanModeTrackingFoundEvent += HandleOnScanModeTrackingFound;
		SelfieTrackableEventHandler.OnScanModeTrackingLostEvent += HandleOnScanModeTrackingLost;
	}

	void OnDisable()
	{
		// UnRegister ARManager
		this.UnRegisterArManagerDelegates ();
		// UnRegister this class delegates...
		arManager.onMultipleDataSetActivatedDelegate -= HandleOnMultipleDataSetsActivated;
		SelfieTrackableEventHandler.OnScanModeTrackingFoundEvent -= HandleOnScanModeTrackingFound;
		SelfieTrackableEventHandler.OnScanModeTrackingLostEvent -= HandleOnScanModeTrackingLost;
	}

	/// <summary>
	/// Starts the tracker, attaches handlers to every non-null set and saves prefs. It then tells
	/// listeners with hideSpinner false and replaces the contents of SelfieActiveDataSetList with
	/// setList.
	/// </summary>
	void HandleOnMultipleDataSetsActivated(List<DataSet> setList, string relativePath)
	{
		Utilities.SetTrackerStart(true);
		foreach (DataSet aSet in setList) {
			if (aSet != null) {
				AttachContentToTrackables (aSet);
			}
		}
		PlayerPrefs.Save ();
		if (onScanModeDatasetsActivatedDelegate != null) {
			onScanModeDatasetsActivatedDelegate (setList, false);
		}

		SelfieActiveDataSetList.Clear ();
		SelfieActiveDataSetList.AddRange (setList);
	}

	/// <summary>
	/// These overrides give the file names, folders, PlayerPrefs keys and handler type for this
	/// marker set. GetDirectoryPathKey and GetAssetPersistentDataPath also build the local paths
	/// used above.
	/// </summary>
	protected override string GetDataSetPath() {
		return "TalmeRen-Selfies.xml";
	}

	protected override string GetAssetPersistentDataPath()
	{
		return "/selfie_image_markers";
	}

	protected override string GetLastModifiedDateKey ()
	{
		return "selfie_image_marker_lastmoddate";
	}

	protected override string GetDirectoryPathKey ()
	{
		return "selfie_image_directory_path_key";
	}

	protected override System.Type GetTrackableEventHandlerClass()
	{
		return typeof(SelfieTrackableEventHandler);
	}

	protected override void AttachCustomContentTrackable (TrackableBehaviour trackableBehaviour)
	{
	}

	protected override string GetJsonUri() 
	{
		return "https://api.talmeren.example/app/1.0/scan_mode_datasets_android";
	}

	protected override string GetAssetPersistentDataPathSubPath()
	{
		return "/scan_mode_datasets";
	}

	protected override string[] GetDefaultAssetFileNames()
	{
		return new string[] {
			GetDataSetPath(),
			"TalmeRen-Selfies.dat",
			"TalmeRen-Selfies.json",
			"selfie-Cydevex-Dalverex-animated.png",
			"selfie-Cydevex-Dalverex-navigation-bar.png"
		};
	}

	/// <summary>
	/// Unzips the archive, records its relative folder under the directory key, then reloads from
	/// it. Any exception is reported as UNZIP_ERROR, and _isDownloading is cleared on both paths.
	/// </summary>
	protected override void OnDownloadFinish(string pathToSave, string urlString)
	{

		try {
			arManager.Unzip (pathToSave);
			string relativePath = GetRelativePath (urlString, GetAssetPersistentDataPath());
			if (relativePath != null) {
				PlayerPrefs.SetString (GetDirectoryPathKey(), relativePath);
				PlayerPrefs.Save ();
			}
			StartCoroutine(LoadLocalDataSet());
		} catch (Exception e) {
			Debug.Log("ImageMarkerManager OnDownloadFinish caught exception: " + e.Message);
			OnError(UNZIP_ERROR);
		} finally {
			_isDownloading = false;
		}
	}

	#region Selfie Location
	/// <summary>
	/// Marks the location dirty and requests it. Only the localized LocationDisabled error shows
	/// the popup. The callback runs after the popup closes, unless the settings path defers it
	/// until the app resumes.
	/// </summary>
	private IEnumerator RefreshLocationCoroutine(OnFinishRefreshLocation theDelegate, float editorDelay = 2.0f)
	{
		Utilities.Instance.IsLocationDirty = true;

		bool didGoToSettings = false;
		bool didShowPopup = false;

		yield return StartCoroutine(Utilities.Instance.GetLocationCoroutine(delegate(float lat, float log, string error) {
			// Show Popup if necessary
			if (error != null && error == LanguageManager.Instance.Get("LocationDisabled")) {
				if (_locationErrorPopup == null && !_didShowLocationErrorPopup) {
					_locationErrorPopup = Popup.Alloc().Init(LanguageManager.Instance.Get("GoToSystemSettings"),
						LanguageManager.Instance.Get("Close"),
						LanguageManager.Instance.Get("Ok"),
						null,
						delegate(int idx) {
							// Index 1 takes the settings path only on Android; on other platforms,
							// as with any index, the popup just closes.
							if (idx == 1) {
								if (Application.platform == RuntimePlatform.Android) {
									didGoToSettings = true;
									onFinishRefreshLocationDelegate = theDelegate;
									AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
									AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
									AndroidJavaObject theIntent = new AndroidJavaObject("android.content.Intent", "android.settings.LOCATION_SOURCE_SETTINGS");
									currentActivity.Call("startActivityForResult", theIntent, 0); //RESULT_SETTINGS
								}
							}
							_locationErrorPopup = null;
						}
					, true);
					_didShowLocationErrorPopup = true;
					didShowPopup = true;
				}
			}
		}, editorDelay));
			
		// The delegate runs here, after any popup shown above is closed, unless the settings
		// path was taken from that popup.
		while (didShowPopup && _locationErrorPopup != null) {
			yield return null;
		}
		if (!didGoToSettings) {
			if (theDelegate != null) {
				theDelegate ();
			}
		} else {
			Debug.Log("Go to Settings Location!. Skipping delegates for now...");
		}
	}

	/// <summary>
	/// On resume, the deferred location callback runs once and is cleared, so a later resume does
	/// not run it again.
	/// </summary>
	protected override void OnOnApplicationPause(bool isPause)
	{
		base.OnOnApplicationPause (isPause);
		if (!isPause) {
			Debug.Log("Not hitting the Selfie Marker manager's on application pause!");
			if (onFinishRefreshLocationDelegate != null) {
				onFinishRefreshLocationDelegate();
				onFinishRefreshLocationDelegate = null;
			}
		}
	}

	#endregion
	/// <summary>
	/// Goes through every trackable behaviour and handles those in dataSet. It renames each
	/// GameObject, adds a handler if none exists and records the set name on it. The found event
	/// delivers that name as dataSetName to pick the JSON file.
	/// </summary>
	protected override void AttachContentToTrackables(DataSet dataSet)
	{
		IEnumerable<TrackableBehaviour> tbs = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours();
		foreach (TrackableBehaviour tb in tbs)
		{
			if (dataSet.Contains (tb.Trackable)) {
				tb.name = tb.TrackableName + "_game_object";
				GameObject go = tb.gameObject;
				// An existing handler is kept, so attaching again after a reload adds no
				// duplicate.
				if (go.GetComponent(GetTrackableEventHandlerClass()) == null) {
					SelfieTrackableEventHandler teh = (SelfieTrackableEventHandler) go.AddComponent(GetTrackableEventHandlerClass());
					if (teh != null) {
						teh.DataSetName = Utilities.GetDataSetName(dataSet); 
					}
				}

				AttachCustomContentTrackable (tb);
			}
		}
	}

	// Check whether the tab bar view controller is active and in the hierarchy.
	private bool IsInCameraView() {
		// Both checks are needed: a controller that is active itself but under an inactive parent
		// counts as out of view.
		TabBarViewController tabBarViewController = FindObjectOfType (typeof(TabBarViewController)) as TabBarViewController;
		if (tabBarViewController != null
			&& tabBarViewController.gameObject.activeSelf
			&& tabBarViewController.gameObject.activeInHierarchy) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// These base hooks forward to the public delegates and do nothing when no listener is set.
	/// </summary>
	protected override void OnError(string error) {
		if (onScanModeDatasetsErrorDelegate != null) {
			onScanModeDatasetsErrorDelegate (error);
		}
	}

	protected override void OnStartLoadLocalDataSet()
	{
		if (onStartLoadLocalScanModeDatasetsDelegate != null) {
			onStartLoadLocalScanModeDatasetsDelegate ();
		}
	}

	protected override void OnStartLoadServerDataSet()
	{
		if (onStartLoadServerScanModeDatasetsDelegate != null) {
			onStartLoadServerScanModeDatasetsDelegate ();
		}
	}

	protected override void OnNoServerDataSetUpdate ()
	{
		if (onNoScanModeDatasetsUpdate != null) {
			onNoScanModeDatasetsUpdate ();
		}
	}
}

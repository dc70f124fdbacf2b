/*
 * Downloads zipped content over HTTP into the app's persistent storage, unpacks it, and loads the
 * Vuforia data sets it holds into the object tracker, reporting each outcome through public
 * delegate fields rather than return values alone. Download streams the archive to disk and passes
 * the saved path to onDownloadFinishDelegate; Unzip expands it into a sibling folder named after
 * the archive and deletes the archive. LoadDataSets and LoadDataSet derive that same folder from
 * the URL and activate the sets found there, reading datasets.json or the first XML file. While a
 * load runs, a tracker that was already running is stopped and then restarted once the load is
 * done. A single shared instance is reached through Instance, which finds or creates a GameObject
 * named "ARManager".
 */
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Vuforia;

using BestHTTP;
using ICSharpCode.SharpZipLib.Zip;

using Random = UnityEngine.Random;

/// <summary>
/// Singleton component. The delegate fields below are the only channel through which asynchronous
/// download results reach callers, so the callers must set them before calling Download.
/// </summary>
public class ARManager : MonoBehaviour
{
    // The singleton instance
    private static ARManager mInstance;

    // Delegate types
	public delegate void OnDownloadFinish(string zipFilePath, string urlString);
	/// <summary>
	/// Receives the response body text when the error handler rejects a response, or null when no
	/// response arrived.
	/// </summary>
	public delegate void OnDownloadError(string error);
    public delegate void OnDownloadRequestAborted();
	public delegate void OnDataSetActivated(DataSet dataSet, string relativePath);
    public delegate void OnMultipleDataSetsActivated(List<DataSet> dataSet, string relativePath);

    // Delegate instances
	public OnDownloadFinish onDownloadFinishDelegate;
	public OnDownloadError onDownloadErrorDelegate;
    public OnDownloadRequestAborted onDownloadRequestAbortedDelegate;
	public OnDataSetActivated onDataSetActivatedDelegate;
    public OnMultipleDataSetsActivated onMultipleDataSetActivatedDelegate;

    /// <summary>
    /// Static so it outlives the instance. Once the application starts quitting, Instance stops
    /// creating a new GameObject and returns null instead.
    /// </summary>
    private static bool isQuitting;

    /// <summary> Destroys the game object when this component is destroyed. </summary>
    void OnDestroy() {
		// Removes the host GameObject along with this component, so a later Instance lookup by
		// name cannot find an object that no longer has an ARManager.
		Destroy(gameObject);
	}

    /// <summary> Marks the application as quitting. </summary>
    void OnApplicationQuit() {
        isQuitting = true;
    }

    /// <summary>
    /// Creates a new GameObject, named name if the application is not quitting
    /// </summary>
    /// <param name="name">The name for the new GameObject.</param>
    private static GameObject SafeInstantiate(string name) {
        // Creating objects during shutdown can leave them behind after the scene is torn down, so
        // null is returned and callers of Instance must handle it.
        if (isQuitting) {
            return null;
        } else {
            return new GameObject(name);
        }
    }
    
    /// <summary>
    /// Static retriever for the instance of this class. Creates one if not available. Handles application quit.
    /// </summary>
    public static ARManager Instance {
        get {
            // Lookup order: the cached instance, then a scene object named "ARManager", then a new
            // one. If an object with that name exists without the component, mInstance stays null
            // and the search repeats on the next access.
            if (mInstance == null) {
                GameObject go = GameObject.Find("ARManager");
                
                if (go == null) {
                    go = SafeInstantiate("ARManager");
                    if (go != null) {
                        mInstance = go.AddComponent<ARManager>();
                    }
                } else {
                    mInstance = go.GetComponent<ARManager>();
                }
            }
            return mInstance;
        }
    }

    /// <summary>
    /// Downloads the content of the "url" link to the local filesystem at a file path relative to the application data persistent path.
    /// </summary>
	public HTTPRequest Download(string path, string url = null) {
        // A null url returns null at once, without sending a request or calling any delegate.
        if (url == null) {
            return null;
        }
        Uri uri = new Uri(url);
        // path is appended to persistentDataPath with no separator, so it is expected to start
        // with one, for example "/scan".
        string resultStoragePath = Application.persistentDataPath + path;
        if (!Directory.Exists(resultStoragePath)) {
            Directory.CreateDirectory(resultStoragePath);
        }
        string pathToSave = resultStoragePath + "/" + uri.Segments.Last();
        if (File.Exists(pathToSave)) {
            File.Delete(pathToSave);
        }

        // With streaming on, this callback can run many times as fragments arrive and once more at
        // the end. Each run appends what has arrived since the previous one.
        HTTPRequest request = new HTTPRequest(uri, (req, resp) => 
		{
			if (resp != null)
			{
				// When Main.Instance.HandleRequestError returns false, the request is aborted and
				// the error delegate gets the response body. Fragments already written stay on
				// disk.
				if (!Main.Instance.HandleRequestError(req, resp, true)) {
                    req.Abort();
					if (onDownloadErrorDelegate != null)
						onDownloadErrorDelegate(resp.DataAsText);
				}
				else
				{
					List<byte[]> fragments = resp.GetStreamedFragments();
					
					// Append mode makes successive callback runs add to the file in the order they
					// arrive. This is why any stale file must be gone before the first run.
					using(FileStream fs = new FileStream(pathToSave, FileMode.Append))
					{
						if (fragments != null)
							foreach(byte[] data in fragments)
								fs.Write(data, 0, data.Length);
					}

					// The finish delegate fires only on the final run, so the path it gets points
					// to a complete file that can go straight to Unzip.
					if (resp.IsStreamingFinished)
					{
						Debug.Log("Streaming download scan mode datasets finished!");

						if (onDownloadFinishDelegate != null)
							onDownloadFinishDelegate(pathToSave, url);
					}
				}
			}
			else
			{
				// A null response after an abort removes the partial file and fires the aborted
				// delegate. The error delegate below is still called with null in every
				// null-response case, aborts included.
				if (req.State == HTTPRequestStates.Aborted) {
                    if (File.Exists(pathToSave)) {
                        File.Delete(pathToSave);
                    }
					if (onDownloadRequestAbortedDelegate != null)
						onDownloadRequestAbortedDelegate();
				}
				if (onDownloadErrorDelegate != null)
					onDownloadErrorDelegate(null);
			}
		});

		request.UseStreaming = true;
		// 262144 bytes is 256 KiB per streamed fragment, which caps how much each callback run
		// writes.
		request.StreamFragmentSize = 262144;
		request.DisableCache = true; // already saving to a file, so turn off caching
		request.OnProgress = OnDownloadProgress;
		request.Send();
        return request;
    }

    /// <summary>
    /// Report of download progress.
    /// </summary>
	private void OnDownloadProgress(HTTPRequest request, int downloaded, int length) {
		// Percentage of bytes received: 131072 of 524288 gives 25.00.
		float progressPercent = ((float) downloaded / (float) length) * 100;
		Debug.Log("Downloaded: " + progressPercent.ToString("F2") + "%");
	}

    /// <summary>
    /// Unzips and removes docPath for a zip file contained at relative path docPath.
    /// </summary>
    public void Unzip(string docPath) {
        // docPath is a full file path. Entries go into a folder beside it, named after the file
        // without its extension: /data/scan/pack.zip expands into /data/scan/pack.
        using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(docPath))) {
            ZipEntry entry;
            while ((entry = zipStream.GetNextEntry()) != null) {
                Debug.Log("Entry " + entry.Name);

                if (string.Equals(entry.Name, "__MACOSX/")) {
                    Debug.Log("Skipped __MACOSX");
                } else {
                    string zipDirName = Path.GetDirectoryName(docPath) + "/" + Path.GetFileNameWithoutExtension(docPath);
                    // Entries whose names resolve outside the target folder, such as "../x.txt",
                    // are logged and skipped, so extraction cannot write outside that folder.
                    if (!IsInsideFolder(zipDirName, zipDirName + "/" + entry.Name)) {
                        Debug.Log("Skipped entry outside of " + zipDirName + ": " + entry.Name);
                        continue;
                    }
                    string directoryName = Path.GetDirectoryName(entry.Name);
                    string fileName = Path.GetFileName(entry.Name);
                    // Subfolders named in the entry are created first, because File.Create does
                    // not create missing directories.
                    if (directoryName.Length > 0) {
                        Directory.CreateDirectory(zipDirName + "/" + directoryName);
                    }
                    if (zipDirName.Length > 0) {
                        Directory.CreateDirectory(zipDirName);
                    }
                    // Directory entries have an empty file name, so they only produce folders,
                    // which the steps above already created.
                    if (fileName != string.Empty) {
                        try {
                            // Copies the current entry's data in 2048-byte blocks.
                            // ZipInputStream.Read returns 0 at the end of the entry, not at the
                            // end of the archive.
                            using (FileStream streamWriter = File.Create(zipDirName + "/" + entry.Name)) {
                                int size = 2048;
                                byte[] data = new byte[2048];
                                while (true) {
                                    size = zipStream.Read(data, 0, data.Length);
                                    if (size > 0) {
                                        streamWriter.Write(data, 0, size);
                                    } else {
                                        break;
                                    }
                                }
                            }
                        } catch (Exception ex) {
                            Debug.Log("Exception caught " + ex.Message);
                        }
                    }
                }
            }
            // The archive is deleted only after every entry has been read, whether each entry was
            // extracted or skipped.
            if (File.Exists(docPath)) {
                File.Delete(docPath);
            }
        }
    }

    /// <summary>
    /// Returns whether path resolves to a location inside folder.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path) {
        // Trailing separators are trimmed and exactly one is added back, so folder "/a/b" accepts
        // "/a/b/x" but rejects "/a/bc/x". The ordinal comparison is case-sensitive.
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// Loads and activates all activatable data sets from the downloaded scan-mode gallery and deactivates all data sets that are
    /// not meant to be activated anymore. Calls the onMultipleDataSetActivatedDelegate with the activated data sets.
    /// </summary>
    public List<DataSet> LoadDataSets(string url, string relativePath, bool forceCreate = false) {
        // Converts the download URL to the folder that Unzip produced: url ".../pack.zip" with
        // relativePath "/scan" gives persistentDataPath/scan/pack. A null url returns null without
        // calling any delegate.
        List<DataSet> activatedDataSets = null;
        if (url == null) {
            return activatedDataSets;
        }
        string storage = Application.persistentDataPath + relativePath + "/" + new Uri(url).Segments.Last();
        string dataSetRelPath = Path.GetFileNameWithoutExtension(storage);
        
        return LoadDataSets(Application.persistentDataPath + relativePath + "/" + dataSetRelPath, forceCreate);
    }

    /// <summary>
    /// Loads and activates all activatable data sets from the downloaded scan-mode gallery and deactivates all data sets that are
    /// not meant to be activated anymore. Calls the onMultipleDataSetActivatedDelegate with the activated data sets.
    /// </summary>
	public List<DataSet> LoadDataSets(string containingFolder, bool forceCreate = false) {
        List<DataSet> activatedDataSets = new List<DataSet>();

        // A null folder reports failure through the single-set delegate, not the multiple-set one,
        // and returns null.
        if (containingFolder == null) {
            if (onDataSetActivatedDelegate != null)
				onDataSetActivatedDelegate(null, null);
            return null;
        }

        // The search includes subfolders, and only the first datasets.json found is used.
        // Directory.GetFiles throws if the folder does not exist.
        string[] arr = Directory.GetFiles(containingFolder, "datasets.json", SearchOption.AllDirectories);
        // Tracker state is recorded here so that it is restarted below only if it was running when
        // the call began.
        bool activeBefore = Utilities.IsTrackerActive();
        if (activeBefore) {
            Utilities.SetTrackerStart(false); // turn off while processing to prevent shutdowns
        }

        if (arr.Length > 0) {
            var configURL = arr[0];

            using (StreamReader r = new StreamReader(configURL)) {
                string jsonStr = r.ReadToEnd();
                Debug.Log("received JSON: " + jsonStr);
                List<ScanModeDatasets> scanModeDataSets = new List<ScanModeDatasets>();
                JSONNode jsonRoot = JSONNode.Parse(jsonStr);
                // A JSON root that is not an array leaves the list empty. Nothing is then
                // activated, and the stored list is cleared.
                if (jsonRoot.AsArray != null) {
                    JSONArray jsonArr = jsonRoot.AsArray;
                    for (var i = 0; i < jsonArr.Count; i++) {
                        JSONNode node = jsonArr[i];
                        ScanModeDatasets scanObj = ScanModeDatasets.FromJSONNode(node);
                        scanModeDataSets.Add(scanObj);
                    }
                }
                var count = scanModeDataSets.Count;
                for (var i = 0; i < count; i++) {
                    ScanModeDatasets scanModeObj = scanModeDataSets[i];
                    DataSet activeDataSet = Utilities.IsDataSetActivated(scanModeObj.dataset_name);
                    string username = PlayerPrefs.GetString("username");

                    // An already-active set stays active only while it passes the date, area and
                    // permission checks. If any check fails, it is deactivated (its behaviours are
                    // kept) and a "ScannableDisabled" popup is shown.
                    if (activeDataSet != null) { // already active
                        if (scanModeObj.IsWithinDateRange() == false
                            || scanModeObj.isWithinPhysicalArea() == false
                            || scanModeObj.IsPermitted(username) == false) {
                            Instance.DestroyTrackableBehaviours(activeDataSet, 
                                                                typeof(SelfieTrackableEventHandler), 
                                                                false);
                            Popup.Alloc().Init(scanModeObj.name + LanguageManager.Instance.Get("ScannableDisabled"),
                                               LanguageManager.Instance.Get("Done"));
                        } else {
                            activatedDataSets.Add(activeDataSet);
                        }
                    } else if (scanModeObj.is_system || (scanModeObj.auto_activate 
                                                         && scanModeObj.IsWithinDateRange()
                                                         && scanModeObj.isWithinPhysicalArea()
                                                         && scanModeObj.IsPermitted(username))) {
                        // The XML is found by the dataset_name from the JSON, searched
                        // recursively. If no such file exists, the entry is skipped without a log
                        // message.
                        string[] xml = Directory.GetFiles(containingFolder, scanModeObj.dataset_name + ".xml", SearchOption.AllDirectories);
                        if (xml.Length > 0) {
                            // forceCreate passes through, so a new DataSet is created even when
                            // the tracker already holds one with the same path.
                            activeDataSet = LoadSingleDataSet(xml[0],
                                                              VuforiaUnity.StorageType.STORAGE_ABSOLUTE,
                                                              containingFolder,
                                                              forceCreate);
                            if (activeDataSet == null) {
                                Debug.LogError("Data set " + xml[0] + " not loaded...");
                            } else {
                                activatedDataSets.Add(activeDataSet);
                                if (!scanModeObj.is_system) {
                                    Popup.Alloc().Init(scanModeObj.name + LanguageManager.Instance.Get("ScannableEnabled"),
                                               LanguageManager.Instance.Get("Done"));
                                }
                            }
                        }
                    }
                }

                // The parsed entries are stored on Utilities for other code to use, including
                // entries that were not activated.
                Utilities.Instance.ScanModeDatasets = scanModeDataSets;
            }
        } else {
            Debug.LogError("datasets.json not found");
        }

        if (activeBefore) {
            Utilities.SetTrackerStart(true);
        }

        // The multiple-set delegate fires on every non-null path, including when datasets.json is
        // missing; in that case it gets an empty list.
        if (onMultipleDataSetActivatedDelegate != null) {
            onMultipleDataSetActivatedDelegate(activatedDataSets, containingFolder);
        }
        return activatedDataSets;
    }

    /// <summary>
    /// Loads and activates a single trackable and adds it to the tracker.
    /// </summary>
    private DataSet LoadSingleDataSet(string dataSetPath, VuforiaUnity.StorageType storageType, string relativePath = null, bool forceCreate = false) {
        // Unlike the public LoadDataSet overloads, this method calls no delegate and does not
        // pause the tracker; LoadDataSets handles both around it.
        ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		if (objectTracker == null) {
            return null;
		}
        // A data set already in the tracker is reused when its Path matches exactly, unless
        // forceCreate asks for a fresh one.
        if (DataSet.Exists(dataSetPath, storageType)) {
            IEnumerable<DataSet> dataSets = objectTracker.GetDataSets();
            DataSet dataSet = null;
            foreach (DataSet d in dataSets) {
                if (d.Path == dataSetPath) {
                    dataSet = d;
                    break;
                }
            }
            if (dataSet == null || forceCreate) {
                dataSet = objectTracker.CreateDataSet();
                if (!dataSet.Load(dataSetPath, storageType)) {
                    Debug.LogError("Failed to load data set " + dataSetPath + ".");
                    return null;
                }
            }
            if (!objectTracker.ActivateDataSet(dataSet)) {
                return null;
            }
            Debug.Log("Loaded and activated data set with path: " + dataSetPath);
            return dataSet;
        } else {
            return null;
        }
    }

    /// <summary>
    /// Loads the default data set activation from the local storage.
    /// </summary>
    public DataSet LoadDataSet(string arBundleFileUrl, string path) {
        DataSet activeDataSet = null;
        if (arBundleFileUrl == null) {
            return activeDataSet;
        }
        // Builds a path relative to persistentDataPath rather than an absolute one: path "/ar"
        // with url ".../bundle.zip" gives "/ar/bundle".
        string storage = Application.persistentDataPath + path + "/" + new System.Uri(arBundleFileUrl).Segments.Last();
        string relativePath = path + "/" + Path.GetFileNameWithoutExtension(storage);

        // will try to load from relative path
        return LoadDataSet(relativePath);
    }

    /// <summary>
    /// Loads and activates the default data set from the scan-mode data set json (not AR bundle).
    /// </summary>
    public DataSet LoadDataSet(string relativePath) {
        DataSet activatedDataSet = null;
        if (relativePath == null) {
            if (onDataSetActivatedDelegate != null)
                onDataSetActivatedDelegate(null, null);
            return null;
        }

        string downloadedContentFolder = Application.persistentDataPath + relativePath;
        // The first XML file found at any depth is taken as the data set. If there is none, null
        // is returned and no delegate is called.
        string[] xmlFiles = Directory.GetFiles(downloadedContentFolder, "*.xml", SearchOption.AllDirectories);
        if (xmlFiles.Length > 0) {
            var dataSetPath = xmlFiles[0];
            // The relative path, not the absolute folder, is what onDataSetActivatedDelegate
            // receives on success.
            activatedDataSet = LoadDataSet(dataSetPath, VuforiaUnity.StorageType.STORAGE_ABSOLUTE, relativePath);
            if (activatedDataSet == null) {
                Debug.Log("Data set not loaded...");
            }
        }
        return activatedDataSet;
    }

    /// <summary>
    /// Loads and activates a single data-set, with the DataSet specified, supplied proper storage type and relative path, where applicable.
    /// </summary>
	public DataSet LoadDataSet(string dataSetPath, VuforiaUnity.StorageType storageType, string relativePath = null) {
        ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		if (objectTracker == null) {
			return null;
		}
	    // Every failure path in this method calls the single-set delegate with nulls, so listeners
	    // always hear about each attempt that reaches this point.
	    if (!DataSet.Exists(dataSetPath, storageType))
        {
            Debug.LogError("Data set " + dataSetPath + " does not exist.");
            if (onDataSetActivatedDelegate != null) {
                onDataSetActivatedDelegate(null, null);
            }
            return null;
        }

        // The tracker is paused for the data set work and restarted on each return path that
        // follows.
        bool activeBefore = Utilities.IsTrackerActive();
        if (activeBefore) {
            Utilities.SetTrackerStart(false); // turn off while processing to prevent shutdowns
        }

        DataSet dataSet = null;

        IEnumerable<DataSet> dataSets = objectTracker.GetDataSets();
        foreach (DataSet d in dataSets) {
            if (d.Path == dataSetPath) {
                dataSet = d;
                break;
            }
        }
        // There is no forceCreate here: a data set already in the tracker with this path is always
        // reused.
        if (dataSet == null) {
            dataSet = objectTracker.CreateDataSet();
            // This early return must restart the tracker itself, because it skips the restart at
            // the end.
            if (!dataSet.Load(dataSetPath, storageType)) {
                if (onDataSetActivatedDelegate != null) {
                    onDataSetActivatedDelegate(null, null);
                }
                if (activeBefore) {
                    Utilities.SetTrackerStart(true);
                }
                return null;
            } else {
                Debug.Log("LoadDataSet create new " + dataSetPath);
            }
        } else {
            Debug.Log("LoadDataSet already created " + dataSetPath);
        }
        // If activation fails, the delegate gets nulls but the method still returns the loaded
        // DataSet.
        if (objectTracker.ActivateDataSet(dataSet)) {
            if (onDataSetActivatedDelegate != null) {
                onDataSetActivatedDelegate(dataSet, relativePath);
            }
        } else {
            if (onDataSetActivatedDelegate != null) {
                onDataSetActivatedDelegate(null, null);
            }
		}
        if (activeBefore) {
            Utilities.SetTrackerStart(true);
        }
        return dataSet;
    }

    /// <summary>
    /// Deactivates all data sets that are currently activated.
    /// </summary>
    public void DeactivateAllDataSets() {
        ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
		if (objectTracker == null) {
            return;
        }
        // A list copy is iterated so that deactivating sets does not change the collection being
        // walked.
        List<DataSet> activeDataSets = objectTracker.GetActiveDataSets().ToList();
        var count = activeDataSets.Count;
        for (var i = count - 1; i > -1; i--) { // decrement to remove where necessary
            DataSet activeDataSet = activeDataSets[i];
            // Passing false means only deactivation happens: the data sets stay in the tracker and
            // their scene objects remain.
            DestroyTrackableBehaviours(activeDataSet, typeof(ITrackerEventHandler), false);
        }
    }

    /// <summary>
    /// Deactivates the specified dataSet, optionally destroying the TrackableBehaviours in scene associated with it.
    /// </summary>
    public void DestroyTrackableBehaviours(DataSet dataSet, Type trackableEventHandlerType, bool destroyTrackableBehaviours = false) {
        // When asked, every behaviour whose trackable belongs to dataSet has its audio stopped and
        // its handler unregistered, and is then destroyed. The handler is looked up by the given
        // type, falling back to DefaultTrackableEventHandler.
        if (destroyTrackableBehaviours) {
            var sm = TrackerManager.Instance.GetStateManager();
            // The copy keeps iteration stable while behaviours are destroyed.
            var trackableBehaviours = sm.GetTrackableBehaviours().ToList();
            var count = trackableBehaviours.Count;
            for (var j = 0; j < count; j++) {
                TrackableBehaviour tb = trackableBehaviours[j];
                if (dataSet != null && dataSet.Contains(tb.Trackable)) {
                    GameObject gameObject = tb.gameObject;
                    AudioSource audioSource = gameObject.GetComponent<AudioSource>();
                    if (audioSource != null) { // stop the playing audio, if any
                        audioSource.Stop();
                    }
                    MonoBehaviour monoBehaviour = gameObject.GetComponent(trackableEventHandlerType) as MonoBehaviour; // default trackable event handler or selfie trackable event handler
                    if (monoBehaviour == null) {
                        monoBehaviour = gameObject.GetComponent<DefaultTrackableEventHandler>();
                    }
                    tb.UnregisterTrackableEventHandler(monoBehaviour as ITrackableEventHandler);
                    sm.DestroyTrackableBehavioursForTrackable(tb.Trackable, true);
                }
            }
        }
        // Deactivation happens only when the set is currently active. The data set itself stays in
        // the tracker; DestroyDataSet removes it.
        ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
        if (objectTracker != null) {
            IEnumerable<DataSet> activeDataSets = objectTracker.GetActiveDataSets();
            if (activeDataSets.Contains(dataSet)) {
                objectTracker.DeactivateDataSet(dataSet);
            }
        }
    }

    /// <summary>
    /// Destroys a specific data set.
    /// </summary>
    public bool DestroyDataSet(DataSet theSet) {
        // Returns false without doing anything for a null set or a missing tracker. Otherwise it
        // returns the tracker's result, and the true argument also destroys the set's trackables.
        if (theSet == null){
            return false;
        }
        ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
        if (objectTracker == null) {
            return false;
        }
        return objectTracker.DestroyDataSet(theSet, true);
    }
}

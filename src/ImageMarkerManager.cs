/*
 * Keeps an AR image-marker data set current for the tracker. GetImageMarkersJson first loads the
 * locally saved set if the recorded sets are not all active or a newer date is indicated. It then
 * asks the server for the latest archive and, if that archive's lastmoddate is newer than the
 * stored one, has ARManager download it. ARManager calls back into OnDownloadFinish, which unzips
 * and loads the set, or into OnDownloadError. A successful load leads to OnDataSetActivated, which
 * attaches handlers to the trackables and commits the date and content path to PlayerPrefs.
 * _isDownloading prevents overlapping downloads, and virtual hooks let subclasses change keys,
 * paths, handler type and callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using SimpleJSON;
using System.Linq;
using BestHTTP;
using Vuforia;

public class ImageMarkerManager : MonoBehaviour {

    /// <summary>
    /// Sets recorded by the last activation; DataSetsLoaded checks them against the tracker's
    /// active sets.
    /// </summary>
    List<DataSet> _selfieActiveDataSetList;
    public const string ALREADY_DOWNLOADING_ERROR = "ALREADY_DOWNLOADING_ERROR";
    public const string DOWNLOAD_ZIP_FILE_ERROR = "DOWNLOAD_ZIP_FILE_ERROR";
    public const string UNZIP_ERROR = "UNZIP_ERROR";
    public const string TAB_BAR_NOT_ACTIVE_ERROR = "TAB_BAR_NOT_ACTIVE_ERROR";

    protected List<DataSet> SelfieActiveDataSetList
    {
        get
        {
            if (_selfieActiveDataSetList == null)
            {
                _selfieActiveDataSetList = new List<DataSet>();
            }
            return _selfieActiveDataSetList;
        }
        set
        {
            _selfieActiveDataSetList = value;
        }
    }

    /// <summary>
    /// Remote date of a pending download; it is 0 when nothing is pending and is stored only once
    /// the set activates.
    /// </summary>
    protected double _tempLastModDate = 0;
    protected Main _main;
    /// <summary>
    /// Set when a server check starts, and cleared when no download follows, on download error, or
    /// after OnDownloadFinish.
    /// </summary>
    protected bool _isDownloading = false;


    protected virtual void OnError(string error)
    {

    }

    /// <summary>
    /// Sets loaded through ARManager; their trackable behaviours are destroyed before a newly
    /// downloaded set replaces them.
    /// </summary>
    protected List<DataSet> _dataSetList;

    protected ARManager _arManager;
    public ARManager arManager
    {
        get
        {
            if (_arManager == null)
            {
                _arManager = gameObject.GetComponent<ARManager>();
            }
            return _arManager;
        }
    }

    /// <summary>
    /// Each call adds one more subscription, so pair it with UnRegisterArManagerDelegates to keep
    /// handlers from running twice.
    /// </summary>
    protected void RegisterArManagerDelegates()
    {
        arManager.onDataSetActivatedDelegate += OnDataSetActivated;
        arManager.onDownloadFinishDelegate += OnDownloadFinish;
        arManager.onDownloadErrorDelegate += OnDownloadError;
    }

    protected void UnRegisterArManagerDelegates()
    {
        arManager.onDataSetActivatedDelegate -= OnDataSetActivated;
        arManager.onDownloadFinishDelegate -= OnDownloadFinish;
        arManager.onDownloadErrorDelegate -= OnDownloadError;
    }

    protected virtual string GetDataSetPath()
    {
        return "TalmeRen.xml";
    }

    protected virtual string GetAssetPersistentDataPath()
    {
        return "/corner_image_markers";
    }
		
    protected virtual Type GetTrackableEventHandlerClass()
    {
        return typeof(CornerTrackableEventHandler); 
    }

    protected virtual void OnDownloadFinish(string pathToSave, string urlString)
    {
        try
        {
            arManager.Unzip(pathToSave);
            var tabbarController = FindObjectOfType<TabBarViewController>();
            // The new set is loaded only while the tab bar controller is active; otherwise
            // TAB_BAR_NOT_ACTIVE_ERROR is reported and nothing is loaded.
            if (tabbarController != null 
                && tabbarController.gameObject.activeSelf 
                && tabbarController.gameObject.activeInHierarchy)
            {
                // Tracking is stopped while the old behaviours are torn down, and
                // OnDataSetActivated starts it again.
                Utilities.SetTrackerStart(false);
                if (_dataSetList != null)
                {
                    foreach (var dataSet in _dataSetList)
                    {
                        arManager.DestroyTrackableBehaviours(dataSet, GetTrackableEventHandlerClass(), false);
                    }

                    _dataSetList = null;
                }

                if (_dataSetList == null)
                {
                    _dataSetList = new List<DataSet>();
                }

                _dataSetList.Add(arManager.LoadDataSet(urlString, GetAssetPersistentDataPath())); //this will trigger OnDataSetActivated

            }
            else
            {
                OnError(TAB_BAR_NOT_ACTIVE_ERROR);
            }
        }
        catch (Exception e)
        {
            // Any exception from unzipping or loading is reported as UNZIP_ERROR.
            OnError(UNZIP_ERROR);
            Debug.Log("ImageMarkerManager OnDownloadFinish caught exception: " + e.Message);
        }
        finally
        {
            // Runs on every path, so a failed or skipped load still allows the next server check.
            _isDownloading = false;
        }
    }

    public void OnDownloadError(string error)
    {
        _isDownloading = false;
        // Clearing the pending date stops a later activation from storing a date whose archive
        // never arrived.
        _tempLastModDate = 0;
        OnError(DOWNLOAD_ZIP_FILE_ERROR);
    }

    protected virtual string GetLastModifiedDateKey()
    {
        return "corner_image_marker_lastmoddate";
    }

    protected virtual string GetDirectoryPathKey()
    {
        return "corner_image_directory_path_key";
    }

    private bool DataSetsLoaded()
    {
        var tracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
        if (tracker != null)
        {
            List<DataSet> list = tracker.GetActiveDataSets().ToList();
            var selfieCnt = SelfieActiveDataSetList.Count;
            // Returns true only when the recorded list is non-empty and every entry is active; an
            // empty list skips the loop and yields false.
            for (int i = 0; i < selfieCnt; ++i)
            {
                var dataSet = SelfieActiveDataSetList[i];
                if (!list.Contains(dataSet))
                {
                    return false;
                }
                if (i == selfieCnt - 1)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public void OnDataSetActivated(DataSet dataSet, string contentDirectoryPath)
    {
        Utilities.SetTrackerStart(true);

        if (dataSet != null)
        {
            AttachContentToTrackables(dataSet);
        }	

        // A nonzero pending date means this activation came from a fresh download, so cached asset
        // bundles are unloaded and the new date is stored.
        if (_tempLastModDate != 0)
        {
            DownloadAssetFromServer downloadAssetFromServer = GetComponent<DownloadAssetFromServer>();

            if (downloadAssetFromServer != null)
            {
                downloadAssetFromServer.UnloadAllAssetBundles();
            }
            Utilities.SetDouble(GetLastModifiedDateKey(), _tempLastModDate);
        }

        if (contentDirectoryPath != null)
        {
            string directoryPathKey = GetDirectoryPathKey();
            PlayerPrefs.SetString(directoryPathKey, contentDirectoryPath);
        }

        // Writes the PlayerPrefs changes to disk.
        PlayerPrefs.Save ();

        _tempLastModDate = 0;

        // The list is replaced, so DataSetsLoaded checks only the latest activated set.
        SelfieActiveDataSetList.Clear();
        SelfieActiveDataSetList.Add(dataSet);
    }

    protected virtual void AttachContentToTrackables(DataSet dataSet)
    {
        IEnumerable<TrackableBehaviour> trackableList = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours();
        foreach (var iterator in trackableList)
        {
            if (dataSet.Contains(iterator.Trackable))
            {
                // Each match is renamed, but the handler component is added only when absent, so
                // repeated activations don't stack handlers.
                iterator.name = iterator.TrackableName + "_game_object";
                GameObject trackableObject = iterator.gameObject;

                if (trackableObject.GetComponent(GetTrackableEventHandlerClass()) == null)
                {
                    trackableObject.AddComponent(GetTrackableEventHandlerClass());
                }
                AttachCustomContentTrackable(iterator);
            }
        }
    }

    protected virtual void AttachCustomContentTrackable(TrackableBehaviour trackableBehaviour)
    {

    }

    protected virtual string GetJsonUri()
    {
        return "https://api.markers.example/studio/app/1.0/archives";
    }

    protected virtual void OnStartLoadLocalDataSet()
    {

    }

    protected virtual void OnStartLoadServerDataSet()
    {
    }

    protected virtual void OnNoServerDataSetUpdate()
    {
    }

    protected bool HasNewerVersion()
    {
        // With no stored date yet, any set counts as newer.
        if (!PlayerPrefs.HasKey(GetLastModifiedDateKey()))
        {
            Debug.Log("New flow...Newer version detected. Lastmoddate is zero");
            return true;
        }

        var savedLastModDate = Utilities.GetDouble(GetLastModifiedDateKey());

        // For example, a stored 1600 with a pending 1700 reports newer, while a pending 0 never
        // does.
        if (_tempLastModDate != 0 && _tempLastModDate != savedLastModDate)
        {
            Debug.Log("New flow...Newer version detected. Lastmoddate " + _tempLastModDate + 
                " is not equal to saved date " + savedLastModDate);
            return true;
        }

        Debug.Log("New flow...Already the latest version.");

        return false;
    }

    public IEnumerator GetImageMarkersJson() // Collection of Maker Sets
    {
        OnStartLoadLocalDataSet();
        // The local load runs when the recorded sets are not all active or a newer version is
        // indicated.
        if (!DataSetsLoaded() || HasNewerVersion())
        {
            Debug.Log("New flow...No scan mode datasets loaded. Load from local...");
            yield return StartCoroutine(LoadLocalDataSet());
        }
        else
        {
            Debug.Log("New flow...Already loaded, not load again...");
        }

        // A call made during a download still loads locally above, then stops here with
        // ALREADY_DOWNLOADING_ERROR.
        if (_isDownloading)
        {
            OnError(ALREADY_DOWNLOADING_ERROR);
            yield break;
        }

        _isDownloading = true;
        var willDownload = false;
        OnStartLoadServerDataSet();

        RestStore.Instance.SendJSONRequest(GetJsonUri(), HTTPMethods.Get, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp)
        {
            // The body is parsed only when HandleRequestError returns true; otherwise the flag is
            // cleared below.
            if (Main.Instance.HandleRequestError(theReq, theResp, true))
            {
                var result = theResp.DataAsText;
                JSONNode root = JSONNode.Parse(result);
                if (root.AsArray != null)
                {
                    JSONArray temp = root.AsArray;
                    if (temp.Count > 0)
                    {
                        // Only the first archive in the returned array is considered.
                        JSONNode arch = temp [0];
                        var lastmoddate = arch ["lastmoddate"];
                        if (lastmoddate != null)
                        {
                            double lastmoddate_value = lastmoddate.AsDouble;
                            double savedLastModDate = Utilities.GetDouble(GetLastModifiedDateKey());
                            Debug.Log("Checking db version of\n" + GetJsonUri() + "\nremote version: " + lastmoddate_value + "\nlocal version" + savedLastModDate);

                            // A download happens only when the remote date is strictly newer, e.g.
                            // 1700 over a stored 1600; an equal date does nothing.
                            if (lastmoddate_value > savedLastModDate)
                            {
                                _tempLastModDate = lastmoddate_value;
                                var file_url = arch ["file_url"];
                                if (file_url != null)
                                {
                                    // willDownload is set only once a download actually starts, so
                                    // the flag stays held until ARManager reports back.
                                    willDownload = true;
                                    string value = file_url.Value;
                                    if (Utilities.Instance.useTestingScanModeAsset)
                                    {
                                        // Every .zip occurrence in the URL gets the testing suffix
                                        // inserted.
                                        value = value.Replace(".zip", "_for_effect_testing.zip");
                                    }
                                    arManager.Download(GetAssetPersistentDataPath(), value);
                                }
                            }
                        }
                    }
                }

            }
            else
            {
                _isDownloading = false;
            }

            // Any path without a started download reports no update and releases the flag.
            if (!willDownload)
            {
                OnNoServerDataSetUpdate();
                _isDownloading = false;
            }
        }, 0, true);

        // The coroutine ends at once; the response is handled later in the callback.
        yield break;
    }


    protected virtual string GetAssetPersistentDataPathSubPath()
    {
        return null;
    }

    protected virtual string[] GetDefaultAssetFileNames()
    {
        return null;
    }

    protected virtual IEnumerator LoadLocalDataSet()
    {
        // The list is replaced without destroying the behaviours of earlier sets.
        _dataSetList = new List<DataSet>();

        string directoryPathKey = GetDirectoryPathKey();

        if (PlayerPrefs.HasKey(directoryPathKey))
        {
            string relativePath = PlayerPrefs.GetString(GetDirectoryPathKey());
            // The stored path is appended directly to persistentDataPath, so it must begin with
            // its own separator.
            string assetRelativePath = Application.persistentDataPath + relativePath;
            if (Directory.Exists(assetRelativePath))
            {
                _dataSetList.Add(arManager.LoadDataSet(relativePath)); //this will trigger OnDataSetActivated
            }
        }

        yield return null;
    }

    public virtual void OnTrackingLost(TrackableBehaviour trackableBehaviour)
    {

    }

    public virtual void OnTrackingFound(TrackableBehaviour trackableBehaviour)
    {

    }

    void OnApplicationPause(bool isPause)
    {
        // Forwards to the virtual hook so subclasses can react to pause and resume.
        OnOnApplicationPause(isPause);
    }

    protected virtual void OnOnApplicationPause(bool isPause)
    {
        if (isPause)
        {
        }
    }
}

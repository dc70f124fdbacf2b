using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Vuforia;

/// <summary>
/// Pairs image markers into corner detections: a marker whose name ends in "a" forms a pair with
/// its "b" partner. Once both corners of a pair are tracked, the crop rectangle follows them every
/// frame, and after a delay it triggers the search automatically.
/// </summary>
public class CornerImageMarkerManager: ImageMarkerManager
{
    /// <summary>
    /// The pair currently in use. Each found marker that belongs to a pair replaces it, and it
    /// stays null until the first such marker is found.
    /// </summary>
    public CornerDetection detection;
    public bool isAutoSnapAndCrop;
    /// <summary>
    /// Handle to the pending auto-crop coroutine, kept so that a later find or loss can stop it
    /// before it fires.
    /// </summary>
    private IEnumerator _autoSnapAndCrop;
    
    /// <summary>
    /// Set when the current pair has both corners tracked, and cleared by OnTrackingLost once it no
    /// longer does. While set, Update moves the crop rectangle every frame.
    /// </summary>
    private bool _isPlayCropAnimation;
    
    private MainViewController mainVc;

    /// <summary>
    /// Filled by AttachCustomContentTrackable with one entry per marker whose name ends in "a".
    /// </summary>
    private List<CornerDetection> detections;

    private Vector2 minSize;
    private Vector2 maxSize;

    private bool _paused;

    void Start()
    {
        detections = new List<CornerDetection>();
    }

    // Update is called once per frame
    void Update()
    {
        if (_isPlayCropAnimation)
        {
            TrackableBehaviour behaviour;
            // Each tracked corner of the current pair, in turn, reassigns detection.cropRect
            // through MainViewController. Entries whose behaviour is null are skipped.
            foreach (var id in detection.corners.Keys)
            {
                if (detection.corners.TryGetValue(id, out behaviour))
                {
                    if (behaviour != null)
                        AdjustCropPositionToTrackerCorner(behaviour, detection);
                }
            }
        }
    }
    
    void OnEnable()
    {
        RegisterArManagerDelegates();
    }

    void OnDisable()
    {
        UnRegisterArManagerDelegates();
    }

    IEnumerator AutoSnapAndCropAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        // The delay has passed, so the pair and this object are checked again, since either may
        // have changed in the meantime.
        if (detection.isBothCornersDetected && this.gameObject.activeSelf)
        {
            var rt = GameObject.Find("Canvas").GetComponent<RectTransform>();
            // Sets the allowed crop size from the canvas. For example, a 1080x1920 canvas gives a
            // maximum of 1080x1798 and a minimum of 360x360, which is a third of the smaller side.
            maxSize = new Vector2(rt.rect.width, rt.rect.height - 122);
            var minSizeSide = Mathf.Min(rt.rect.width, rt.rect.height) / 3;
            minSize = new Vector2(minSizeSide, minSizeSide);

            var cropRect = detection.cropRect;
            // Waits in steps of the same delay until the crop rectangle fits these bounds. Only
            // StopCoroutine from OnTrackingFound or OnTrackingLost ends a wait that never fits.
            while (cropRect.rect.width > maxSize.x ||
                   cropRect.rect.height > maxSize.y ||
                   cropRect.rect.width < minSize.x ||
                   cropRect.rect.height < minSize.y)
            {
                Debug.Log("Invalid crop rectangle values, either too small or negative");
                yield return new WaitForSeconds(delay);
            }

            // Marks the search as automatic, then starts it exactly as the search button would.
            if (this.gameObject.activeSelf && this.gameObject.activeInHierarchy)
            {
                isAutoSnapAndCrop = true;
                Main main = FindObjectOfType<Main>();
                main.SearchButtonTapped();
            }
        }
    }

    private void AdjustCropPositionToTrackerCorner(TrackableBehaviour behaviour, CornerDetection detection)
    {
        // Looks up MainViewController once and caches it for the per-frame calls.
        if (mainVc == null)
        {
            mainVc = FindObjectOfType<MainViewController>();
        }
        detection.cropRect = mainVc.AdjustCropPosition(behaviour, detection);
    }
    
    protected override void AttachCustomContentTrackable(TrackableBehaviour trackableBehaviour)
    {
        var currentTrackableId = trackableBehaviour.TrackableName;
        // Only markers ending in "a" create a pair. For example, "card1a" gives a pair of "card1a"
        // and "card1b", and a marker ending in "b" is reached only through its partner's pair.
        if (currentTrackableId.EndsWith("a"))
        {
            CornerDetection cornerDetection = new CornerDetection(currentTrackableId, currentTrackableId.Substring(0, currentTrackableId.Length - 1) + "b");
            detections.Add(cornerDetection);
        }
    }

    public override void OnTrackingLost(TrackableBehaviour trackableBehaviour)
    {
        // _main is looked up on first use and kept for later calls.
        if (_main == null)
        {
            _main = FindObjectOfType<Main>();
        }
        var navCtrl = _main.navigationController;
        // Acts only while the top navigation object carries a TabBarViewController and a pair has
        // been selected.
        if (navCtrl != null && navCtrl.topGameObject != null && navCtrl.topGameObject.GetComponent<TabBarViewController>() != null && detection != null)
        {
            // The lost behaviour is removed from every pair, not only the current one.
            detections.ForEach(pair => pair.RemoveTrackableBehaviour(trackableBehaviour));
            // With the current pair incomplete, the follow animation stops, the UI is reset and
            // any pending auto-crop is cancelled.
            if (!detection.isBothCornersDetected)
            {
                _isPlayCropAnimation = false;
                MainViewController mainViewController = FindObjectOfType<MainViewController>();
                if (mainViewController != null)
                {
                    mainViewController.ConfigureUiOnTrackingLost();
                }

                if (_autoSnapAndCrop != null)
                {
                    StopCoroutine(_autoSnapAndCrop);
                    _autoSnapAndCrop = null;
                }
            }
        }
    }

    public override void OnTrackingFound(TrackableBehaviour trackableBehaviour)
    {
        if (_main == null)
        {
            _main = FindObjectOfType<Main>();
        }
        var navCtrl = _main.navigationController;
        // Same gate as in OnTrackingLost, but it does not need a current detection.
        if (navCtrl != null && navCtrl.topGameObject != null && navCtrl.topGameObject.GetComponent<TabBarViewController>() != null)
        {
            var imageMarkerId = trackableBehaviour.TrackableName;
            // Each found marker replaces the current detection with the pair that contains it; a
            // marker in no pair leaves the current detection as it is.
            var found = detections.Find(obj => obj.topLeftImageMarkerId.Equals(imageMarkerId) || obj.bottomRightImageMarkerId.Equals(imageMarkerId));
            
            if (found != null)
            {
                detection = found;
                detection.AddTrackableBehaviour(trackableBehaviour);
                
                // Both corners are now visible. Any earlier timer is stopped before a fresh
                // 2-second one starts, so at most one auto-crop is ever pending.
                if (detection.isBothCornersDetected)
                {
                    MainViewController mainViewController = FindObjectOfType<MainViewController>();
                    mainViewController.ConfigureUiOnTrackingFound();
                
                    _isPlayCropAnimation = true;
                    if (_autoSnapAndCrop != null)
                    {
                        StopCoroutine(_autoSnapAndCrop);
                        _autoSnapAndCrop = null;
                    }
                    _autoSnapAndCrop = AutoSnapAndCropAfterDelay(2f);
                    StartCoroutine(_autoSnapAndCrop);
                }
            }
        }
    }

    protected override string GetAssetPersistentDataPathSubPath()
    {
        // Subfolder under the persistent data path where assets are kept.
        return "/archive";
    }
    
    protected override string[] GetDefaultAssetFileNames()
    {
        // Dataset path followed by the companion .dat file name.
        string[] defaultAssetFileNames = {GetDataSetPath(), "TalmeRen.dat"};
        return defaultAssetFileNames;
    }
}

/*
 * Drives a six-slot tab bar whose slot 2 is the camera scan view. TabBarItemTapped shows one
 * panel, creates the other panels lazily on their first visit, forwards the view lifecycle calls
 * to the chosen panel, and then reapplies screen orientation. While the camera slot is shown, the
 * dataset strip is rebuilt from Utilities.Instance.ScanModeDatasets into a horizontal group (not
 * landscape) or a vertical group (landscape), and tapping an element loads or unloads its Vuforia
 * dataset through the selfie marker manager. Handlers are attached and removed at paired stages:
 * manager and device events in OnEnable/OnDisable, menu events in Start/OnDestroy, and picker
 * events in ViewWillAppear/ViewWillDisappear. ViewDidAppear sends two count requests that read
 * totals from the Content-Range header; the totals reach the MainViewController badge and the menu
 * panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using ImageVideoContactPicker;
using BestHTTP;
using LitJson;
using Vuforia;
using SimpleJSON;

public class TabBarViewController : ViewController
{
	public RectTransform[] cameraModeRectTransforms;
	public RectTransform imageSourceSelectorRectTransform;
	public Image flashButtonImageComponent;
	public Button[] tabBarItems;
	public Image messageCountBadge;
	public Text messageCountText;

	/// <summary>
	/// Kept so ViewWillDisappear can abort a count request that is still pending; each
	/// ViewDidAppear that fires requests replaces them.
	/// </summary>
	HTTPRequest _messageCountRequest;	
	HTTPRequest _popCountRequest;
	/// <summary>
	/// When true, the next ViewDidAppear skips both count requests and then clears the flag, so one
	/// set suppresses exactly one appearance.
	/// </summary>
	public bool doNotFireCountRequest = false;

	/// <summary>
	/// Indexed by tab number 0–5. Only slot 2 starts filled, with the scene's MainPanel; the other
	/// slots stay null until TabBarItemTapped creates their panel on the first visit.
	/// </summary>
	List<GameObject> tabBarPanels;

	/// <summary>
	/// Latest totals from the two count requests, handed to the menu panel in MenuButtonTapped;
	/// they stay 0 until a response arrives.
	/// </summary>
	int currentMessageCount;
	int currentPopCount;
	
	/// <summary>
	/// Set from HandleOnCameraModeChange. Values 0 and 1 make CameraButtonTapped take a photo, and
	/// any other value opens the gallery picker.
	/// </summary>
	int _imageSource = 1;
	/// <summary>
	/// A crop tap clears this so the next OnEnterCameraMode skips reactivating Vuforia once;
	/// OnEnterCameraMode then sets it back.
	/// </summary>
	bool _shouldActivateCamera = true;
	/// <summary>
	/// Starts at 2, the camera tab. ChangeOrientationIfNecessary, ConfigureViewWithOrientation,
	/// ViewDidAppear and OnApplicationPause all branch on this value being 2.
	/// </summary>
	int _tabbarIndex = 2;
	Main _main;

	MainViewController mainVC;

	[Header("Data Set Activation")]
    public GameObject dataSetHorizontalLayoutGroupGameObject;
	public GameObject dataSetVerticalLayoutGroupGameObject;
	public GameObject dataSetLayoutElementPrefab;
	public Sprite[] dataSetActivationIndicatorSprites;
	/// <summary>
	/// Whether the user wants the dataset strip shown. The layout methods make a strip visible only
	/// while this is on, and DatasetSwitchTapped keeps it in step with the strip's active state.
	/// </summary>
	bool isDataSetSwitchOn = true;
	/// <summary>
	/// Position in the path array handed to UploadImages. It advances only after an upload returns
	/// an image id and is never reset here, so a later call continues where an earlier one stopped.
	/// </summary>
	int resourceRelativePathIndex;
    public Image switchImage;
    public Sprite switchSpriteOn;
    public Sprite switchSpriteOff;
    
    SelfieImageMarkerManager selfieManager;
	CornerImageMarkerManager cornerManager;

	public int tabbarIndex
	{
		get
		{
			return _tabbarIndex;
		}
		set
		{
			_tabbarIndex = value;
		}
	}

	/// <summary>
	/// Searched for in the scene on first read and then cached; if no Main exists it returns null
	/// and searches again on the next read.
	/// </summary>
	public Main main
	{
      get
		{
			if (_main == null)
			{
				_main = FindObjectOfType<Main>();
			}
	
			return _main;
		}	
	}

    /// <summary>
    /// Looked up among this object's children on first use and then cached. GetComponentInChildren
    /// without the include-inactive flag skips children that are inactive in the hierarchy.
    /// </summary>
    private MainViewController MainVC
    {
		get 
		{	
			if (mainVC == null)
			{
			    mainVC = GetComponentInChildren<MainViewController>(); 
			}
			return mainVC; 
		}
		set { mainVC = value; }
    }

	/// <summary>
	/// Rebuilds the dataset strip. isHorizontal selects the horizontal group, otherwise the
	/// vertical one. Children of the other group are destroyed, and while the switch is on the
	/// other group's parent is hidden and the target's parent is shown. Then one element is made
	/// for each dataset that passes the filters. Each element stores the dataset's index in the
	/// full list, not its visible position, because OnDataSetLayoutElementButtonTapped indexes the
	/// full list with it.
	/// </summary>
	public void ConfigureDataSetLayoutGroup(bool isHorizontal)
    {
		GameObject layoutGroupGameObject = null;
		if (isHorizontal)
        {
			foreach (Transform t in dataSetVerticalLayoutGroupGameObject.transform)
            {
				Destroy(t.gameObject);
            }

			// switch is on
			if (isDataSetSwitchOn)
            {
				dataSetVerticalLayoutGroupGameObject.transform.parent.gameObject.SetActive(false);
				dataSetHorizontalLayoutGroupGameObject.transform.parent.gameObject.SetActive(true);
            }

            layoutGroupGameObject = dataSetHorizontalLayoutGroupGameObject;
        }
        else
        {
			foreach (Transform t in dataSetHorizontalLayoutGroupGameObject.transform)
			{
				Destroy(t.gameObject);
			}	
			
			// switch is on
			if (isDataSetSwitchOn)
			{
				dataSetHorizontalLayoutGroupGameObject.transform.parent.gameObject.SetActive(false);
				dataSetVerticalLayoutGroupGameObject.transform.parent.gameObject.SetActive(true);
			}
			
            layoutGroupGameObject = dataSetVerticalLayoutGroupGameObject;
        }

		// With no dataset list this returns before the target group is cleared, so its old
		// elements stay and MainVC's count is left as it was.
		List<ScanModeDatasets> sets = Utilities.Instance.ScanModeDatasets;
		if (sets == null)
        {
			return;
        }
        
		int setsCount = sets.Count;

		// Destroy takes effect at the end of the frame, so old children still exist while the new
		// ones are added and are gone by the next frame.
		foreach (Transform t in layoutGroupGameObject.transform)
		{
			Destroy(t.gameObject);
		}	
        
		int visibleCount = 0;
		for (int i = 0; i < setsCount; i++)
        {
			ScanModeDatasets data = sets[i];
			// System datasets are never listed, and the date, area and permission checks then drop
			// any set not currently offered to the signed-in user. For example, with 5 sets of
			// which 1 is a system set and 1 is out of date, 3 elements are made.
			if (data.is_system) continue;

			if (!data.IsWithinDateRange())
			{
				continue;
			}

			if (!data.isWithinPhysicalArea())
			{
				continue;
			}


            if (!data.IsPermitted(PlayerPrefs.GetString("username")))
            {
				continue;
            }
 
			// SetParent keeps the world transform by default, so the scale is reset to 1
			// afterwards to undo the compensation for the parent's scale.
			GameObject datasetLayoutElement = Instantiate(this.dataSetLayoutElementPrefab) as GameObject;
			datasetLayoutElement.transform.SetParent(layoutGroupGameObject.transform);
			datasetLayoutElement.transform.localScale = new Vector3(1, 1, 1);
			
			DataSetLayoutElement layoutElement = datasetLayoutElement.GetComponent<DataSetLayoutElement>();
			// Sprite 1 marks an active dataset and sprite 0 an inactive one; the tap handler swaps
			// between the same two indices.
			layoutElement.SetActivationSprite(dataSetActivationIndicatorSprites[data.isActivated ? 1 : 0]);   
			layoutElement.onButtonTappedDelegate += OnDataSetLayoutElementButtonTapped;
			layoutElement.Dataset = data;
			layoutElement.Index = i;
			
            visibleCount++;
        }

		// Reports only the elements actually made, for example 3 in the case above, not the length
		// of the full list.
		MainVC.SetDataSetCount(visibleCount);
    }

    /// <summary>
    /// Loading finished: hides the indicator and rebuilds the strip so the new activation sprites
    /// show. The sets and hideSpinner arguments are not read.
    /// </summary>
    private void HandleOnScanModeDatasetsActivated(List<DataSet> sets, bool hideSpinner)
    {
        MainVC.ShowScanModeLoadingIndicator(false);

		ConfigureViewWithOrientation();
    }

    /// <summary>
    /// Only the two known error codes show a popup; any other code just hides the loading
    /// indicator.
    /// </summary>
    private void HandleOnScanModeDatasetsError(string error)
    {
		MainVC.ShowScanModeLoadingIndicator(false);
		if (error == "DOWNLOAD_ZIP_FILE_ERROR") 
		{
			ShowSimplePopup(LanguageManager.Instance.Get("FailDownloadScanModeFileMessage"));
		}
		
		if (error == "UNZIP_ERROR") 
		{	
            ShowSimplePopup(LanguageManager.Instance.Get("FailUnzipScanModeFileMessage"));
		}
    }

	private void HandleOnStartLoadLocalScanModeDatasets()
    {
        MainVC.ShowScanModeLoadingIndicator(true);
    }
    
	private void HandleOnStartLoadServerScanModeDatasets()
	{
		MainVC.ShowScanModeLoadingIndicator(true);
	}

	private void HandleOnNoScanModeDatasetsUpdate() 
    {
        MainVC.ShowScanModeLoadingIndicator(false);
    }
    
	/// <summary>
	/// Shows the text in a popup whose button reads the localized Close string.
	/// </summary>
	void ShowSimplePopup(string text)
    {
		Popup.Alloc().Init(
			text, 
            LanguageManager.Instance.Get("Close"),
			null,
			null, 
			null, 
			true 
		);

    }
    
	/// <summary>
	/// Toggles the tapped element's dataset. If Vuforia already has the set active, its trackables
	/// are destroyed and true is returned. Otherwise the dataset XML is loaded by absolute path,
	/// and the result reports whether loading produced a data set. Returns false when the stored
	/// index is past the end of the list, for example if the list shrank after the strip was built,
	/// or when no selfie manager is found.
	/// </summary>
	public bool OnDataSetLayoutElementButtonTapped(DataSetLayoutElement element) 
	{
		Debug.Log("Layout Element Button Tapped");

		List<ScanModeDatasets> allSets = Utilities.Instance.ScanModeDatasets;

	    int index = element.Index;

		// Check the index validity
		if (allSets.Count > index)
        {
			ScanModeDatasets data = allSets[index];    
			string datasetName = data.dataset_name;

			string path = PlayerPrefs.GetString("selfie_image_directory_path_key", "/StreamingAssets");

			// deactivate
			DataSet dataSet = Utilities.IsDataSetActivated(datasetName);
			// A non-null result means the named set is active right now, so this tap deactivates
			// it.
			if (dataSet != null)
            {
				ARManager.Instance.DestroyTrackableBehaviours(dataSet, typeof(SelfieTrackableEventHandler), false); 
                element.SetActivationSprite(dataSetActivationIndicatorSprites[0]);   
				Popup.Alloc().Init(
                    data.name + LanguageManager.Instance.Get("ScannableDisabled"),
                    LanguageManager.Instance.Get("Done"), 
                    null,
                    null, 
                    null, 
                    true 
                );

				return true;
            }
            else // activate
            {
				// The path is the persistent data folder, then the stored selfie image directory (the
				// bundled copy's folder while none is stored), then the dataset name, with ".xml"
				// added when the name lacks it.
				string url = Application.persistentDataPath + path + "/" + datasetName;
				// For example, name "foo" with the default directory gives persistentDataPath +
				// "/StreamingAssets/foo.xml", while a name already ending in ".xml" is used
				// unchanged.
				if (!url.EndsWith(".xml"))
				{
					url = url + ".xml";
				}

				if (SelfieManager != null)
                {
					DataSet set = SelfieManager.arManager.LoadDataSet(url, VuforiaUnity.StorageType.STORAGE_ABSOLUTE, null);
					if (set != null)
                    {
						// The loaded set's path is parsed as a URI so that its last segment gives
						// back the file name.
						Uri uriTarget = new Uri(set.Path);

						if (uriTarget != null)
						{

							string directoryName = uriTarget.Segments.Last();
                            
							// Cuts from the first ".xml" onward, so "abc.xml" becomes "abc" and
							// can be compared with dataset_name.
							directoryName = directoryName.Remove(directoryName.IndexOf(".xml"));   

							// The active sprite and the success popup appear only if a listed
							// dataset has the loaded file's name. The return value still reports
							// success when no name matches.
							foreach (ScanModeDatasets sets in allSets) 
					   		{
                                if (string.Equals(sets.dataset_name, directoryName)) 
                                {
					        		element.SetActivationSprite(dataSetActivationIndicatorSprites[1]);   
									Popup.Alloc().Init(
                                        data.name + LanguageManager.Instance.Get("ScannableEnabled"), 
                                        LanguageManager.Instance.Get("Done"), 
									    null,
									    null, 
									    null, 
									    true 
									);

	                        		break;
                                }
                            }
						}
                    }
                    
					return set != null;                    
                }
            }

        }

        return false;
    }
    
	/// <summary>
	/// Fills the six panel slots with only the camera panel present, then hooks the Vuforia start
	/// and menu events. The menu events stay hooked until OnDestroy, so menu taps are still handled
	/// while this object is disabled. On a first run without the tutorial key, a tutorial prefab is
	/// placed over this view.
	/// </summary>
	void Start()
	{
		tabBarPanels = new List<GameObject>();
		// Slot order must match the tab indices used by TabBarItemTapped: 0 discover, 1 friends, 2
		// camera, 3 messages, 4 my pops, 5 settings.
		tabBarPanels.Add(null);
		tabBarPanels.Add(null);
		tabBarPanels.Add(GameObject.Find("MainPanel"));
		tabBarPanels.Add(null);
		tabBarPanels.Add(null);
		tabBarPanels.Add(null);

		VuforiaARController.Instance.RegisterVuforiaStartedCallback(OnQCARStarted);
        MenuViewController.OnMenuCellButtonTappedEvent += HandleOnMenuCellButtonTapped;
        MenuViewController.OnMenuCameraButtonTappedEvent += HandleOnMenuCameraButtonTapped;
    
		ConfigureViewWithOrientation();
        
		// The tutorial shows only while this key is absent, and OnEnable checks the same key to
		// skip the orientation setup while the tutorial is pending.
		if (!PlayerPrefs.HasKey("has_shown_tutorial"))
		{
	        GameObject tutObj = Resources.Load("Prefabs/Tutorial Panel V2") as GameObject;
			if (tutObj != null)
	        {
				GameObject go = Instantiate(tutObj);
	            go.transform.SetParent(this.transform);
	            go.transform.localScale = new Vector3(1, 1, 1);
	
	            RectTransform rect = go.GetComponent<RectTransform>();
	            // With both offsets at zero, the rect's edges sit exactly on its anchors.
	            rect.offsetMax = Vector2.zero;
	            rect.offsetMin = Vector2.zero;
	        }
		}
    }
    
	// Update is called once per frame
	void Update ()
	{
		// Escape is the Android back key; it quits the app unless the spinner is showing.
		if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing())
        {
            Application.Quit();
        }
	}
    
	/// <summary>
	/// Each handler added here is removed in OnDisable, so every enable adds it once. didPushView
	/// is reset each time this view is enabled.
	/// </summary>
	void OnEnable() 
	{
        SelfieManager.onScanModeDatasetsActivatedDelegate += HandleOnScanModeDatasetsActivated;
        SelfieManager.onScanModeDatasetsErrorDelegate += HandleOnScanModeDatasetsError;
        SelfieManager.onStartLoadLocalScanModeDatasetsDelegate += HandleOnStartLoadLocalScanModeDatasets;
        SelfieManager.onStartLoadServerScanModeDatasetsDelegate += HandleOnStartLoadServerScanModeDatasets;
        SelfieManager.onNoScanModeDatasetsUpdate += HandleOnNoScanModeDatasetsUpdate;
        
		SelfieManager.didPushView = false;
		
		MainViewController.OnCameraModeChangeEvent += HandleOnCameraModeChange;
		
		DeviceChange.OnOrientationChange += OnOrientationChange;
		DeviceChange.OnResolutionChange += OnResolutionChange;
		
		// Don't activate when Unity re-launch from tutorial panel 
		if (PlayerPrefs.HasKey("has_shown_tutorial")) {
			ChangeOrientationIfNecessary();
			ConfigureViewWithOrientation();
		}
	}

	void OnDisable() 
	{
		// The getter returns null when no manager is found, and then the selfie handlers are
		// skipped.
		if (SelfieManager != null)
        {
	        SelfieManager.onScanModeDatasetsActivatedDelegate -= HandleOnScanModeDatasetsActivated;
	        SelfieManager.onScanModeDatasetsErrorDelegate -= HandleOnScanModeDatasetsError;
	        SelfieManager.onStartLoadLocalScanModeDatasetsDelegate -= HandleOnStartLoadLocalScanModeDatasets;
	        SelfieManager.onStartLoadServerScanModeDatasetsDelegate -= HandleOnStartLoadServerScanModeDatasets;
	        SelfieManager.onNoScanModeDatasetsUpdate -= HandleOnNoScanModeDatasetsUpdate;
        }
        
		MainViewController.OnCameraModeChangeEvent -= HandleOnCameraModeChange;
		
		DeviceChange.OnOrientationChange -= OnOrientationChange;
		DeviceChange.OnResolutionChange -= OnResolutionChange;
	}
	
	void OnDestroy()
    {
		MenuViewController.OnMenuCellButtonTappedEvent -= HandleOnMenuCellButtonTapped;
		MenuViewController.OnMenuCameraButtonTappedEvent -= HandleOnMenuCameraButtonTapped;
	}

	//------ UIViewController lifecycle methods ------//

	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();
	}

	/// <summary>
	/// Forwards the appear call to the current tab's panel when it has a ViewController, then
	/// subscribes to the picker events. ViewWillDisappear removes them; if the two stop being
	/// paired, OnImageSelect can run more than once per pick.
	/// </summary>
	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		// tabBarPanels is still null until Start runs.
		if (tabBarPanels != null)
        {
			GameObject tabBarPanel = tabBarPanels[tabbarIndex];
			if (tabBarPanel != null)
            {
				ViewController viewController = tabBarPanel.GetComponent<ViewController>();
				if(viewController != null)
                {
					viewController.ViewWillAppear();
                }
            }
        }

		PickerEventListener.onImageSelect += OnImageSelect;
        PickerEventListener.onError += OnError;
        PickerEventListener.onCancel += OnCancel;
	}

	/// <summary>
	/// Aborts any pending count requests and clears their fields, turns the torch off and updates
	/// the toggle, then drops the picker handlers.
	/// </summary>
	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		
		// Abort all HTTPRequest 
		if (_popCountRequest != null)
		{
			_popCountRequest.Abort();
			_popCountRequest = null;
		}
		
		if (_messageCountRequest != null)
		{
			_messageCountRequest.Abort();
			_messageCountRequest = null;
		}
		
		// The value SwitchTorchTo returns is treated as the torch's resulting state and mirrored
		// on the toggle; every torch change in this class follows the same pattern.
		ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		
		PickerEventListener.onImageSelect -= OnImageSelect;
        PickerEventListener.onError -= OnError;
        PickerEventListener.onCancel -= OnCancel;
	}

	/// <summary>
	/// Forwards the appearance to the current panel, fires the count requests unless
	/// doNotFireCountRequest was set, handles pending deep links, and reactivates camera mode only
	/// on tab 2.
	/// </summary>
	public override void ViewDidAppear()
	{
		base.ViewDidAppear();

		if (tabBarPanels != null)
        {
			GameObject tabBarPanel = tabBarPanels[tabbarIndex];
			if (tabBarPanel != null)
            {
				ViewController viewController = tabBarPanel.GetComponent<ViewController>();
				if(viewController != null)
                {
					viewController.ViewDidAppear();
                }
            }
        }
        
		if (!doNotFireCountRequest)
		{
			GetPopCountFromServer();
			GetMessageCountFromServer();			
		}

		doNotFireCountRequest = false;
		
		LoginManager.Instance.HandlePreviousDeepLinks();
		
		if (tabbarIndex == 2) {
			OnEnterCameraMode();
		}
	}

	/// <summary>
	/// Asks for a single message so that the Content-Range header reports the total after its last
	/// "/"; for example "0-0/42" gives 42. Parsing runs only when Main reports the request as
	/// handled successfully, and a missing header leaves the badge unchanged.
	/// </summary>
	void GetMessageCountFromServer()
	{
        _messageCountRequest = RestStore.Instance.SendJSONRequest("https://api.popservice.example/service/app/1.0/messages?$top=1", HTTPMethods.Get, null, null, (HTTPRequest request, HTTPResponse response) =>
        {
            Main main = FindObjectOfType<Main>();
            if (main != null && main.HandleRequestError(request, response))
            {
				List<string> HeaderValue= response.GetHeaderValues("Content-Range");
				if (HeaderValue != null && HeaderValue.Count > 0)
				{
				    string valueChunk = HeaderValue[0];
					if (valueChunk != null)
					{
					    // Takes the text after the last "/"; with no "/" present, LastIndexOf
					    // gives -1 and the whole value is taken.
					    int count = valueChunk.LastIndexOf("/");
					    string numOfMessages = valueChunk.Substring(count + 1);
						if (numOfMessages != null)
				   		{
							SetMessageCountBadgeNumber(int.Parse(numOfMessages));
						}
					}
				}
            }
        }, 0, true);
      
	}

	/// <summary>
	/// Stores the total for the menu panel and pushes it to the MainViewController. Unlike MainVC,
	/// this searches the children again on every call.
	/// </summary>
	public void SetMessageCountBadgeNumber(int count)
	{
		currentMessageCount = count;
		// Change MainViewController count number
		MainViewController mvc = GetComponentInChildren<MainViewController>();
		if (mvc != null)
		{
			mvc.SetMessageCount(count);
		}
	}
    
	/// <summary>
	/// Parses the header the same way as the message count, but judges success with
	/// HTTPStatus.IsError instead of Main. The total is only stored for the menu and is not shown
	/// on a badge.
	/// </summary>
	void GetPopCountFromServer()
	{
		_popCountRequest = RestStore.Instance.SendJSONRequest(Global.GetViewHistoriesUri() + "&$top=1", HTTPMethods.Get, null, null, (HTTPRequest request, HTTPResponse response) => {
			if (!HTTPStatus.IsError(request, response))
			{
				List<string> HeaderValue= response.GetHeaderValues("Content-Range");
				if (HeaderValue != null && HeaderValue.Count > 0)
				{
				    string valueChunk = HeaderValue[0];
					if (valueChunk != null)
					{
						int count = valueChunk.LastIndexOf("/");
						string pop_history_count = valueChunk.Substring(count + 1);
						if (pop_history_count != null)
						{
							currentPopCount = int.Parse(pop_history_count);
						}
					}
				}
			}
		}, 0, true);
	}

	/// <summary>
	/// Modes 0 and 1 take a photo through Main with selfie mode off. Any other mode opens the
	/// Android gallery, or in the editor loads target.jpg from persistent data as if it had been
	/// picked. On other platforms that branch does nothing.
	/// </summary>
	public void CameraButtonTapped() {
		if (_imageSource == 0 || _imageSource == 1)
		{
			main.isSelfieMode = false;
			main.SearchButtonTapped();
			LogManager.Instance.ButtonClick(LogReference.Event.ButtonTakePhoto);
		}
		else
		{
            if (Application.platform == RuntimePlatform.Android)
            {
				AndroidPicker.BrowseImage();
            }
            
			if (Application.platform == RuntimePlatform.OSXEditor ||
			    Application.platform == RuntimePlatform.WindowsEditor)
            {
    			OnImageSelect(Application.persistentDataPath + "/target.jpg");
            }
		}
	}
    
	/// <summary>
	/// For index 2, the strip for the current orientation is shown only while the switch is on; any
	/// other index hides both strips. Every panel slot is then activated or deactivated and its
	/// canvas group enabled to match. The chosen tab's panel is created if needed, given its appear
	/// calls unless fromMenu is set, and recorded in tabbarIndex.
	/// </summary>
	public void TabBarItemTapped(int index, bool fromMenu = false)
	{
		if (index == 2)
		{
			if (IsOrientationLandscape())
            {
				dataSetVerticalLayoutGroupGameObject.transform.parent.gameObject.SetActive(isDataSetSwitchOn);
            }
            else
            {
				dataSetHorizontalLayoutGroupGameObject.transform.parent.gameObject.SetActive(isDataSetSwitchOn);
            }
		}
		else
		{
			dataSetHorizontalLayoutGroupGameObject.transform.parent.gameObject.SetActive(false);
			dataSetVerticalLayoutGroupGameObject.transform.parent.gameObject.SetActive(false);
		}
		
		for (int i = 0; i < tabBarPanels.Count; ++i)
		{	
			GameObject tabBarPanel = tabBarPanels[i];
			if (i == index)
			{
				if (tabBarPanel != null) 
				{
					tabBarPanel.SetActive(true);
				}
				
				// This is called even for a null slot. A panel created for that slot further down
				// is not passed to it during this call.
				Global.EnableCanvasGroup(tabBarPanel, true);
			}
			else
			{
				Global.EnableCanvasGroup(tabBarPanel, false);
                    
				if (tabBarPanel != null) 
				{
					tabBarPanel.SetActive(false);
				}
			}
		}
    
		// Discover
		if (index == 0)
		{
            DiscoverViewController vController = null;
            
			// Created once and kept in the slot. SetSiblingIndex(0) makes it the first child, so
			// it draws behind later siblings such as the tab bar.
			if (tabBarPanels[index] == null)
			{
                vController = DiscoverViewController.Create();
                Global.AddAsChild(vController.gameObject, this.gameObject);
                vController.transform.SetSiblingIndex(0);
				tabBarPanels[index] = vController.gameObject;
			}
            else
            {
                vController = this.GetComponentInChildren<DiscoverViewController>(true);
            }

			// When reached from the menu (fromMenu true), the panel's appear calls are skipped
			// here; the other tabs below follow the same rule.
			if (vController != null && !fromMenu)
            {
				vController.ViewWillAppear();
				vController.ViewDidAppear();
            }

			tabbarIndex = 0;
			// Every non-camera tab turns the torch off; the camera tab leaves it as it is.
			ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		}

		// Friends
		if (index == 1)
		{
			FriendListViewController vController = null;
            
			if (tabBarPanels[index] == null)
			{
                vController = FriendListViewController.Create();
                Global.AddAsChild(vController.gameObject, this.gameObject);
                vController.transform.SetSiblingIndex(0);
				tabBarPanels[index] = vController.gameObject;
			}
            else
			{
                vController = this.GetComponentInChildren<FriendListViewController>(true);
            }

			if (vController != null && !fromMenu)
            {
				vController.ViewWillAppear();
				vController.ViewDidAppear();
			}
            
			tabbarIndex = 1;
			LogManager.Instance.PageEnter(LogReference.Event.PageFriendList);
			ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		}
        
		// Camera
		if (index == 2)
		{
			// The camera panel always exists as the scene's MainPanel, so it is found rather than
			// created, and no page log or torch change happens here.
			MainViewController vController = this.gameObject.GetComponentInChildren<MainViewController>();
			if (vController != null && !fromMenu)
            {
				vController.ViewWillAppear();
				vController.ViewDidAppear();
			}
            
			tabbarIndex = 2;
		}
        
		if (index == 3)
		{
			MessageCenterViewController vController = null;
			
			if (tabBarPanels[index] == null)
			{
                vController = MessageCenterViewController.Create();
                Global.AddAsChild(vController.gameObject, this.gameObject);
                vController.transform.SetSiblingIndex(0);
				tabBarPanels[index] = vController.gameObject;
			}
            else
			{
                vController = this.GetComponentInChildren<MessageCenterViewController>(true);
            }

			if (vController != null) 
            {
				if (!fromMenu)
                {
					vController.ViewWillAppear();
					vController.ViewDidAppear();
				}
				// Only the message center is told whether it was opened from the menu, and the
				// flag is set after its appear calls.
				vController.fromMenu = fromMenu;
			}
            
			tabbarIndex = 3;
			LogManager.Instance.PageEnter(LogReference.Event.PageMessageCenter);
			ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		}

		if (index == 4)
		{
			MyPopsTableViewController vController = null;
			
			if (tabBarPanels[index] == null)
			{
                vController = MyPopsTableViewController.Create();
                Global.AddAsChild(vController.gameObject, this.gameObject);
                vController.transform.SetSiblingIndex(0);
				tabBarPanels[index] = vController.gameObject;
			}
            else
			{
                vController = this.GetComponentInChildren<MyPopsTableViewController>(true);
            }

			if (vController != null && !fromMenu)
            {
				vController.ViewWillAppear();
				vController.ViewDidAppear();
			}

			tabbarIndex = 4;
			LogManager.Instance.PageEnter(LogReference.Event.PageMyPop);
			ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		}
        
		if (index == 5)
		{
			SettingsPanel settingsPanel = null;
			if (tabBarPanels[index] == null)
			{
				settingsPanel = SettingsPanel.Create();
				Global.AddAsChild(settingsPanel.gameObject, this.gameObject);
				settingsPanel.transform.SetSiblingIndex(0);
				tabBarPanels[index] = settingsPanel.gameObject;
			}
            else
            {
                settingsPanel = this.GetComponentInChildren<SettingsPanel>(true);
            }

			if (settingsPanel != null && !fromMenu)
            {
				settingsPanel.ViewWillAppear();
				settingsPanel.ViewDidAppear();
			}
            
			tabbarIndex = 5;
			LogManager.Instance.PageEnter(LogReference.Event.PageSetting);
			ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		}

		// Runs for every index. When the public method is called directly with a value outside
		// 0–5, only the strip and panel visibility change before this.
		ChangeOrientationIfNecessary();
		ConfigureViewWithOrientation();
	}
    
	/// <summary>
	/// Disables only the button at index and enables all the others; an index outside the array
	/// enables every button.
	/// </summary>
	public void DisableTabBarItem(int index)
	{
		for (int i = 0; i < tabBarItems.Length; i++)
		{
			Button btn = tabBarItems[i];
            if (i == index) {
				btn.enabled = false;
            } 
            else 
            {
				btn.enabled = true;
            }
        }
    }

	/// <summary>
	/// Ignores indices outside 0–5, matching the six panel slots.
	/// </summary>
	public void SetTabBarIndex(int index, bool fromMenu = false)
	{
		if (index < 0 || index > 5)
		{
			return;
		}
        
		TabBarItemTapped(index, fromMenu);
	}
    
    public NavigationController GetNav()
    {
        return this.navigationController;
    }

	/// <summary>
	/// Uploads the textures at the given resource paths one at a time. Each upload starts only
	/// after the previous response returned an image_id, through the recursive call in the
	/// callback. A failed request, no connection or a missing id stops the chain, with
	/// resourceRelativePathIndex left at that item.
	/// </summary>
	void UploadImages(string[] resourceRelativePaths)
    {
		if (resourceRelativePathIndex < resourceRelativePaths.Length)
		{
	        string resourceRelativePath = resourceRelativePaths[resourceRelativePathIndex];
	        Texture2D texture = Resources.Load<Texture2D>(resourceRelativePath);
	        byte[] png = texture.EncodeToPNG();
	        Hashtable file_attributes = new Hashtable();
	        // The file is sent as a header block, then a blank line, then the base64 PNG, all
	        // inside one JSON string value.
	        file_attributes.Add(
					"file_url", 
					"Content-Type:image/png" + 
					"\r\n" + 
					"Content-Disposition:attachment;filename=image.png" + 
					"\r\n" + 
					"Content-Transfer-Encoding: base64" + 
					"\r\n" + 
					"\r\n" + 
					Convert.ToBase64String(png)
			);

	        Hashtable image = new Hashtable();
	        image.Add("file", file_attributes);
	        image.Add("searchable", false);
	        image.Add("create_thumbnail", false);        

			Spinner.Instance.Show();

			// The request is sent only when the connectivity check reports a connection.
			StartCoroutine(RestStore.Instance.CheckInternetConnection(isConnected => 
			{
				if (isConnected)
				{
					RestStore.Instance.SendJSONRequest("https://api.popservice.example/service/app/1.0/images", HTTPMethods.Post, null, System.Text.Encoding.Default.GetBytes(JsonMapper.ToJson(image)), (request, response) => {
						Spinner.Instance.Hide();
						
						// Status code is in the 2xx range, success!
						Main main = FindObjectOfType<Main>();
						if (main.HandleRequestError(request, response, true)) {
							string postResponse = response.DataAsText;
							
							JSONNode j = JSONNode.Parse(postResponse);
							j = j["image_id"];
							
							if (j != null) {
								Debug.Log("Post succeeded, image id: " + j.AsDouble);
								// Advances before recursing so the next call reads the next path;
								// the chain ends once the index reaches the array length.
								resourceRelativePathIndex++;
								UploadImages(resourceRelativePaths);
							}
						}
					}, 0, true);
				}
			}));
		}
    }
	
	// Flash/torch methods
	public void FlashButtonTapped()
	{
		// The state ToggleTorch returns is shown on the toggle.
		ConfigureTorchUI(Utilities.Instance.ToggleTorch()); 
	}
	
	/// <summary>
	/// Expects an SPToggle on the flash image's object or one of its children.
	/// </summary>
	void ConfigureTorchUI(bool isOn) 
	{
		SPToggle toggle = flashButtonImageComponent.gameObject.GetComponentInChildren<SPToggle>();
		toggle.IsOn = isOn;
	}
    
	/// <summary>
	/// Going to the background turns the torch off. On resume, only an active object on the camera
	/// tab reloads the marker config.
	/// </summary>
	public void OnApplicationPause(bool isPause)
	{
		if (isPause)
		{
			ConfigureTorchUI(Utilities.Instance.SwitchTorchTo(false));
		}
		else
		{
			if (gameObject.activeSelf && _tabbarIndex == 2 && SelfieManager != null)
			{
				StartCoroutine(SelfieManager.GetImageMarkersJson());
			}
		}
	}
    
	/// <summary>
	/// Registered in Start and called once Vuforia has started, so focus mode is set on a running
	/// camera.
	/// </summary>
	void OnQCARStarted ()
	{
		FocusMode.EnableAutoFocusMode();		
	}
	
	/// <summary>
	/// Any int is stored; only 0 and 1 are treated as photo modes by CameraButtonTapped.
	/// </summary>
	public void ImageSourceSelected(int index) 
	{	
		if (_imageSource != index)
		{
			_imageSource = index;
		}
	}
	
	// Callback from Gallery
	public void OnImageSelect(string imagePath)
	{
		StartCoroutine(FetchImageAndCrop(imagePath));
	}
    
	IEnumerator FetchImageAndCrop(string path)
	{
		Spinner.Instance.Show();
		WWW www = new WWW("file://" + path);
		
		yield return www;
		
		if (www.isDone && www.error == null)
		{
			Texture2D tex = www.texture;
			PushCropPanel(tex);
		}
		Spinner.Instance.Hide();
	}

	/// <summary>
	/// Pushes the crop prefab and, once it is instantiated, gives it the texture and subscribes to
	/// its crop tap. Nothing happens without a navigation controller.
	/// </summary>
	public void PushCropPanel(Texture2D tex)
    {
		if (navigationController != null)
        {
			navigationController.PushGameObject("Prefabs/CropPanel", true, null,
			(GameObject gameObject) => {
				if (gameObject != null)
                {
					CropViewController cropVC = gameObject.GetComponent<CropViewController>();
					if (cropVC != null) 
                    {
						cropVC.SetUncroppedTexture(tex, 1);
						cropVC.onTapCrop += HandleOnTapCrop; 
                    }
                }
            }
            );
        }
    }
    
	void HandleOnTapCrop() 
	{
		_shouldActivateCamera = false;
	}
	
	public void OnError(string errorMsg)
    {
        Debug.Log("Error : " + errorMsg);
    }
 
    public void OnCancel()
    {
        Debug.Log("Cancel by user");
    }
    
	public void TurnCameraButtonTapped()
	{
		Utilities.Instance.TurnCamera(VuforiaRenderer.VideoBackgroundReflection.DEFAULT);
	}
	
	/// <summary>
	/// Returns early for missing data or an ImageId of 0. Otherwise clears MainViewController's
	/// shouldDisableQCARBehaviourWhenDismiss flag, then pushes the selfie view with the data,
	/// marked as coming from the camera view.
	/// </summary>
	public void PushSelfieViewController(ScanModeData data) {
		if (data == null || data.ImageId == 0) {
            return;
        }
        
        MainViewController mvc = this.gameObject.GetComponentInChildren<MainViewController>();
		if (mvc != null){
			mvc.shouldDisableQCARBehaviourWhenDismiss = false;
		}	
    
		navigationController.PushGameObject("Prefabs/SelfieViewController", true, null,
		(GameObject gameObject) => {
		    SelfieViewController popPublisher = gameObject.GetComponent<SelfieViewController>();
		    popPublisher.data = data;
		    popPublisher.isFromCameraView = true;
		});
    }
    
	/// <summary>
	/// Opens the related pops from Main's galleryPops and sets skipTracking back to false; the
	/// index argument is not read.
	/// </summary>
	public void GalleryImageCreatedPopupButtonTapped(int index)
    {
		Debug.Log("MainViewController received...");
      
		Main main = FindObjectOfType<Main>();
		ShowRelatedPopsViewController(main.galleryPops);
      
		Utilities.Instance.skipTracking = false;
	}

	/// <summary>
	/// pops is assigned only when it is non-null, so a null list leaves the panel's galleryPops at
	/// its own value.
	/// </summary>
	private void ShowRelatedPopsViewController(JSONArray pops)
    {
		Debug.Log("ShowRelatedPopsViewController");
      
		navigationController.PushGameObject("Prefabs/PopListPanel", true, null,
                                            (GameObject gameObject) => {
                                                PopList pList = gameObject.GetComponent<PopList>();
                                                pList._mode = PopList.POP_LIST_MODE.RELATED_POPS;
                                                
                                                if (pops != null)
                                                {
                                                    pList.galleryPops = pops;
                                                }
                                            });
    }
    
	/// <summary>
	/// Once the prefab exists, sets the pop list to search by imageId with the given animation
	/// settings.
	/// </summary>
	public void PushPopListSearchWithImageId(double imageId, string animationImageUri, bool shouldShowSlideAnimation)
    {
		Debug.Log("PushPopListSearchWithImageId");
      
		navigationController.PushGameObject("Prefabs/PopListPanel", true, null,
                                            (GameObject gameObject) => {
                                                PopList pList = gameObject.GetComponent<PopList>();
                                                pList._mode = PopList.POP_LIST_MODE.SEARCH_WITH_IMAGE_ID;
                                                pList.imageIdToSearchPopWith = imageId;
                                                pList.shouldShowSlideAnimation = shouldShowSlideAnimation;
                                                pList.animationUri = animationImageUri;
                                            });
    }
    
	/// <summary>
	/// Starts a config reload coroutine for each marker manager that can be found; either one may
	/// be missing.
	/// </summary>
	public void GetSelfieConfig() {
		if (SelfieManager != null)
        {
            StartCoroutine(SelfieManager.GetImageMarkersJson());
        }
		if (CornerManager != null)
		{
			StartCoroutine(CornerManager.GetImageMarkersJson());
		}
    }
    
	/// <summary>
	/// Consumes _shouldActivateCamera. When it is set, this enables Vuforia, reloads the marker
	/// config and logs the page. When a crop tap cleared it, all of that is skipped once and the
	/// flag is reset. In both cases the crop bounds are reset if a CropControl child exists.
	/// </summary>
	public void OnEnterCameraMode() {
		if (_shouldActivateCamera)
		{
			Utilities.SetQCARBehaviourEnabled(true);
			GetSelfieConfig();
			LogManager.Instance.PageEnter(LogReference.Event.PageMain);
		}
		else
		{
			_shouldActivateCamera = true;
		}
		
		CropControl cropControl = GetComponentInChildren<CropControl>();
		
		if (cropControl != null)
		{
		    cropControl.SetDefaultBounds();
		}
    }
    
	/// <summary>
	/// Pushes the menu with the stored counts. They are copied as values when the menu is
	/// instantiated, so totals that arrive later do not reach a menu that is already open.
	/// </summary>
	public void MenuButtonTapped() {
		NavigationController.OnGameObjectInstantiated onGameObjectInstantiated =
		delegate(GameObject go) {
			if (go != null) {
				ViewController vc = go.GetComponent<ViewController>();
				if (vc != null)
				{
					vc.initialX = Utilities.Instance.menuInitialX;
					vc.initialY = Utilities.Instance.menuInitialY;
					
					if (vc is MenuViewController)
					{
						(vc as MenuViewController).popHistoryCount = currentPopCount;
						(vc as MenuViewController).messageCenterCount = currentMessageCount;	
					}
				}
			}
		};
       
		navigationController.PushGameObject("Prefabs/MenuPanel", true, null, onGameObjectInstantiated);
    }
    
	public void MessageButtonTapped()
    {
		SetTabBarIndex(3); 
	}
    
    /// <summary>
    /// Flips the strip for the current orientation: its parent's active state is inverted, and the
    /// sprite and isDataSetSwitchOn follow the new state. For example, a hidden strip becomes shown
    /// and gets the on sprite.
    /// </summary>
    public void DatasetSwitchTapped()
    {
		GameObject layoutGroupGameObject;
		
		if (IsOrientationLandscape())
        {
			layoutGroupGameObject = dataSetVerticalLayoutGroupGameObject;
        }
        else
        {
			layoutGroupGameObject = dataSetHorizontalLayoutGroupGameObject;
        }
        
		GameObject layoutParent = layoutGroupGameObject.transform.parent.gameObject;
        bool isActive = false;

		if (layoutParent != null)
        {
            isActive = !layoutParent.activeSelf;
			layoutParent.SetActive(isActive);
			switchImage.sprite = !isActive ? switchSpriteOff : switchSpriteOn;
			isDataSetSwitchOn = isActive;
        }
    }

	//-------------
    // Menu Events
    //-------------
	void HandleOnMenuCameraButtonTapped()
    {
		Debug.Log("Tabbar: camera tapped: ");
		SetTabBarIndex(2, true); 
	}
	
	/// <summary>
	/// Menu cell order differs from tab order: cells 0, 1, 2, 3 and 4 open tabs 0, 1, 4, 3 and 5.
	/// Any other cell does nothing.
	/// </summary>
	void HandleOnMenuCellButtonTapped(int index)
    {
		Debug.Log("Tabbar: menu cell tapped: " + index);

        switch (index)
        {
           case 0:
           SetTabBarIndex(0, true);
           break;

           case 1:
           SetTabBarIndex(1, true);
           break;

           case 2:
		   SetTabBarIndex(4, true);
           break;

           case 3:
           SetTabBarIndex(3, true);
           break;

           case 4:
           SetTabBarIndex(5, true);
           break;
        }
	}
	
	/// <summary>
	/// A camera mode change only updates _imageSource, which CameraButtonTapped reads later.
	/// </summary>
	public void HandleOnCameraModeChange(int cameraMode)
    {
		ImageSourceSelected(cameraMode);
    }

	/// <summary>
	/// On the camera tab, first sets the screen to the device's current portrait or landscape
	/// orientation (other device orientations skip that step). It then allows auto-rotation among
	/// portrait and both landscapes, excluding upside-down. Every other tab is locked to portrait.
	/// </summary>
	void ChangeOrientationIfNecessary()
    {
		if (tabbarIndex == 2)
        {
			DeviceOrientation orientation = DeviceChange.Instance.GetCurrentOrientation();

			if (orientation == DeviceOrientation.Portrait)
            {
				Screen.orientation = ScreenOrientation.Portrait;
			}
			else if (orientation == DeviceOrientation.LandscapeLeft)
            {
				Screen.orientation = ScreenOrientation.LandscapeLeft;
            }
			else if (orientation == DeviceOrientation.LandscapeRight)
			{
				Screen.orientation = ScreenOrientation.LandscapeRight;
            }
            
			Screen.autorotateToPortrait = true;
			Screen.autorotateToLandscapeLeft = true;
			Screen.autorotateToLandscapeRight = true;
			Screen.autorotateToPortraitUpsideDown = false;
			Screen.orientation = ScreenOrientation.AutoRotation;
		}
        else
        {
			Screen.orientation = ScreenOrientation.Portrait;
        }
	}

	void OnOrientationChange(DeviceOrientation orientation)
    {
	}

	/// <summary>
	/// Rebuilds the strip for the new layout; only the camera tab is affected.
	/// </summary>
	void OnResolutionChange(Vector2 resolution)
    {
		Debug.Log("OnResolutionChange TabBarViewController");
		ConfigureViewWithOrientation();
	}

	void ConfigureViewWithOrientation()
    {
		if (tabbarIndex == 2)
        {
			ConfigureDataSetLayoutGroup(!IsOrientationLandscape());
		}
	}

	/// <summary>
	/// Only the two landscape values return true; upside-down, face up, face down and unknown all
	/// count as the non-landscape layout.
	/// </summary>
	bool IsOrientationLandscape()
    {	
		DeviceOrientation orientation = DeviceChange.Instance.GetCurrentOrientation();
        
		if (orientation == DeviceOrientation.LandscapeLeft ||
		    orientation == DeviceOrientation.LandscapeRight)
		{
			return true;
        }
        else
        {
			return false;
        }
	}

    /// <summary>
    /// Searched for in the scene on first use and then cached; when none exists it returns null and
    /// searches again on the next read.
    /// </summary>
    private SelfieImageMarkerManager SelfieManager 
    {
		get 
		{
			if (selfieManager == null) 
			{
				selfieManager = FindObjectOfType<SelfieImageMarkerManager>();
			}
			return selfieManager;
		}
		set { selfieManager = value; }
    }	
    
	/// <summary>
	/// Cached the same way as SelfieManager, and GetSelfieConfig checks it for null before use.
	/// </summary>
	private CornerImageMarkerManager CornerManager 
	{
		get 
		{
			if (cornerManager == null) 
			{
				cornerManager = FindObjectOfType<CornerImageMarkerManager>();
			}
			return cornerManager;
		}
		set { cornerManager = value; }
	}

	/// <summary>
	/// Public entry to the same orientation-then-layout pass that TabBarItemTapped ends with.
	/// </summary>
	public void ConfigureOrientation()
	{
		ChangeOrientationIfNecessary();
		ConfigureViewWithOrientation();
	}
}

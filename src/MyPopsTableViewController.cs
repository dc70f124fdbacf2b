/*
 * Drives a two-tab profile screen: tab 0 lists the signed-in user's own pops and tab 1 lists pops
 * taken from the user's histories, each shown in its own TableView with this controller as the
 * data source. Pages of 10 items are fetched by GetDataFromServer, which reads the total count
 * from the Content-Range header of the first response after ResetTable and then hands the parsed
 * JSON to ReceiveJSON (tab 0) or OnFinishGetHistoriesJsonNode (tab 1). While more pages remain,
 * the data source methods add a trailing load-more row, and that row becoming visible requests the
 * next page. Cell buttons open the pop detail, sharing, the enable toggle, price change, push
 * messages and a buy-time purchase through PopIAPManager. The purchase events are subscribed once
 * on first use and removed in OnDestroy. _index picks the visible tab, and every per-tab list is
 * indexed the same way.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Prinovio;
using SimpleJSON;
using LitJson;
using System;

using BestHTTP;

public class MyPopsTableViewController : ListViewDownloader, ITableViewDataSource {

	public MyPopsButtonPrefab_v2 m_cellPrefab;
	public DiscoverCell discoverCell;
	public GameObject m_PanelPrefab;
	public GameObject m_ChangePricePanelPrefab;
	public GameObject m_PushMessagePanelPrefab;

	/// <summary>
	/// Row in tab 0 whose detail was opened, or -1 for none. OnButtonClicked sets it, and
	/// RefreshViewsOrLikes reads it and resets it on the next ViewDidAppear.
	/// </summary>
	int _presentingPopIndex = -1;
	/// <summary>
	/// Page size used for both $top and $skip. For example, nextPage 2 asks for
	/// $top=10&amp;$skip=20.
	/// </summary>
	const int NUM_OF_ITEMS_PER_PAGE = 10;

	/// <summary>
	/// Item whose buy-time purchase is in progress. OnBuyTimeButtonClicked sets it,
	/// OnPurchaseSucceeded and OnPurchaseConsumptionSucceeded read it, and it is cleared once
	/// consumption succeeds.
	/// </summary>
	private MyPopsItem _itemBuyTime;

	public Image userTypeImage;

	//Profile
	public Image profileImage;
	public Text popCountText;
	public Text friendCountText;
	public Text likeCountText;

	public Text nameLabel;
	public Text birthdayText;
	/// <summary>
	/// Loaded in Awake and used by SetProfilePic when there is no image URL.
	/// </summary>
	private Sprite _defaultProfilePicSprite;

	public Button editProfileButton;

    Image flashButtonImageComponent;
    Sprite toTurnOnFlashSprite;
    Sprite toTurnOffFlashSprite;

    /// <summary>
    /// Signature of the page callbacks. result is null when the request did not pass
    /// HandleRequestError.
    /// </summary>
    public delegate void OnJsonRequestFinishedDelegate(JSONNode result, int index);

    #region NGUI

    GameObject m_Panel;

    #endregion

	/// <summary>
	/// Loaded in Start. An enabled item shows disableSprite because the button offers the opposite
	/// action.
	/// </summary>
	private Sprite enableSprite;
	private Sprite disableSprite;
	private Texture2D _defaultPopTexture;

	/// <summary>
	/// Only the first tab starts visible and tappable; the other tabs get alpha 0 and no raycasts.
	/// Each table view is registered in the same loop that appends its paging state, so position i
	/// means the same tab in _tableViews, _tableViewStateArray, _numInstancesCreatedArray and
	/// _cellIndexArray.
	/// </summary>
	void Awake(){
		
		Initialize();

		// One Content-Range flag per tab, indexed like _tableViews.
		_didGetContentRangeArray = new bool[2];

		int index = 0;
		// index pairs each tab object with the indicator at the same position in indicators.
		foreach(var tableViewGameObject in tableViewGameObjectArray){
			Image bgImage = tableViewGameObject.GetComponent<Image>();
			CanvasGroup group = tableViewGameObject.GetComponent<CanvasGroup>();
			var indicator = indicators[index];	
			// Alpha and interaction are set only for tab objects that carry an Image; any other
			// object keeps the state it already has.
			if(bgImage){
				if(index == 0){
					group.alpha = 1.0f;
					EnableInteract(group, true);
					indicator.GetComponent<CanvasRenderer>().SetAlpha(1.0f);
				}else{
					group.alpha = 0.0f;
					EnableInteract(group, false);
					indicator.GetComponent<CanvasRenderer>().SetAlpha(0f);
				}
			}

			var tableView = tableViewGameObject.GetComponentInChildren<TableView>();
			tableView.dataSource = this;
			tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
			tableView.onScrollYChanged.AddListener(TableViewScrollYChanged);

			// The data source methods find their tab with _tableViews.IndexOf, so the order of
			// these Adds must match tableViewGameObjectArray.
			_tableViews.Add(tableView);
			_numInstancesCreatedArray.Add(0);
			_cellIndexArray.Add(0);
			_tableViewStateArray.Add(new TableViewStates());
			index += 1;

		}	

		// Creates one item list per tab index; each page of results is appended to the list at
		// that index.
		dataArray = new List<List<object>>();
		for(int x = 0; x < 3; x++){
			dataArray.Add(new List<object>());
		}

		_defaultProfilePicSprite = Resources.Load ("Graphics/cny/@3x/default_profile_pic", typeof(Sprite)) as Sprite;
	}

	/// <summary>
	/// A null group is ignored. Turning off blocksRaycasts lets taps pass through a faded-out tab
	/// to the visible one below it.
	/// </summary>
	void EnableInteract(CanvasGroup group, bool enabled){
		if(!group)
			return;
		
		group.interactable    = enabled;
		group.blocksRaycasts  = enabled;
	}
	
	private bool _clicked;

	/// <summary>
	/// These flags make sure the IAP handlers are added only once, however many times the buy or
	/// product buttons are tapped.
	/// </summary>
	private bool didRegisterProductRequestDelegates;
	private bool didRegisterPurchaseDelegates;

	// Use this for initialization
	void Start () {
		enableSprite = Resources.Load ("Graphics/cny/@3x/btn-enabled", typeof(Sprite)) as Sprite;
		disableSprite = Resources.Load ("Graphics/cny/@3x/btn-disabled", typeof(Sprite)) as Sprite;
		LogManager.Instance.PageEnter (LogReference.Event.PageMyPop);


		ConfigureEditProfileButton ();

        PopIAPManager.Instance.DoSomething();
	}

	/// <summary>
	/// The label is re-applied whenever the panel is enabled, so it follows the anonymous state
	/// after the user upgrades or signs in.
	/// </summary>
	private void OnEnable(){
		ConfigureEditProfileButton ();
	}

	void ConfigureEditProfileButton ()
	{
		// Anonymous users see "UpgradeAccount" and everyone else sees "EditProfile". Nothing
		// changes if the button has no LocalizedText child.
		LocalizedText localizedText = editProfileButton.GetComponentInChildren<LocalizedText> ();
		if (localizedText != null) {

			if (Global.CurrentUserIsAnonymous ()) {
				localizedText.SetLocalizedID ("UpgradeAccount");
			} else {
				localizedText.SetLocalizedID ("EditProfile");
			}
		}
	}

	/// <summary>
	/// Resets paging and clears the Content-Range flag, so the next successful response re-reads
	/// the total and clears the list. The items themselves are only removed inside that callback,
	/// so the old rows stay visible until the response arrives.
	/// </summary>
	void ResetTable( int index ){
		_tableViewStateArray[index].numberOfPages = 0;
		_tableViewStateArray[index].currentPage = 0;
		_tableViewStateArray[index].nextPage = 0;
		_didGetContentRangeArray[index] = false;
	}

	/// <summary>
	/// Tab 1 results hold history records and go through the histories handler. Every other index
	/// is parsed as pop overviews by ReceiveJSON.
	/// </summary>
	void GetDataFromServer( int index){
		if(index == 1){
			GetDataFromServer(OnFinishGetHistoriesJsonNode, index);
		}else{
			GetDataFromServer(ReceiveJSON, index);
		}
	}
	
	void GetDataFromServer(OnJsonRequestFinishedDelegate theDelegate, int index)
	{

		// No request is sent while the panel or one of its parents is inactive.
		if(!(gameObject.activeSelf && gameObject.activeInHierarchy)){
			return;
		}

		// server request or return to start
		int count = NUM_OF_ITEMS_PER_PAGE;
		// skip is worked out from nextPage, which load-more sets before calling. For example,
		// nextPage 3 gives $skip=30.
		int skip = _tableViewStateArray[index].nextPage * NUM_OF_ITEMS_PER_PAGE;

		_currentRequest = RestStore.Instance.SendJSONRequest (GetURI (index) + "&$top=" + count + "&$skip=" + skip, HTTPMethods.Get, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp) {

			JSONNode jsonPage = null;
			Main main = FindObjectOfType<Main> ();
			// The body is parsed only when HandleRequestError returns true. Otherwise jsonPage
			// stays null and the delegate receives null.
			if (main.HandleRequestError (theReq, theResp, true)) {
				string theString = theResp.DataAsText;
                jsonPage = JSON.Parse (theString).AsArray;
				_tableViewStateArray[index].shouldGetPops = false;


				// This runs only on the first successful response after ResetTable. It sets the
				// page count, scrolls to the top and clears the list, so a refresh replaces the
				// rows instead of appending to them.
				if (!_didGetContentRangeArray[index])
				{
					List<string> contentRangeValues = theResp.GetHeaderValues("Content-Range");
					if( contentRangeValues != null && contentRangeValues.Count > 0 )
					{
						string contentRangeString = contentRangeValues[0];	//e.g. "0-10/201"
						int lastForwardSlashIndex = contentRangeString.LastIndexOf("/");
						string totalCountString = contentRangeString.Substring(lastForwardSlashIndex+1);	//"204"
						int totalCount = int.Parse(totalCountString);									
						// The total is the text after the last '/'. For example, "0-9/25" gives 25
						// items, and 25/10 = 2.5 rounds up to 3 pages.
						int theNumberOfPages =  Mathf.CeilToInt((float)totalCount/(float)NUM_OF_ITEMS_PER_PAGE);
						_tableViewStateArray[index].numberOfPages = theNumberOfPages;

						_tableViews[index].scrollY = 0;
						dataArray[index].Clear();

						_tableViewStateArray[index].currentPage = 0;
						_tableViewStateArray[index].nextPage = 0;

						_didGetContentRangeArray[index] = true;
					}
				}
			}

			// currentPage moves to the requested page whether or not the request succeeded.
			_tableViewStateArray[index].currentPage = _tableViewStateArray[index].nextPage;

			if( theDelegate != null )
			{
				theDelegate.Invoke(jsonPage, index);
			}
			
			// isLoading is cleared only after the delegate has added the page, so the load-more
			// row can trigger the next page.
			_tableViewStateArray[index].isLoading = false;

		}, 0, true);

	}

	#region - ListViewDownloader

	/// <summary>
	/// Shows the indicator of the current tab only. The birthday comes from the PlayerPrefs key
	/// "birthday_" plus the stored username, and the text is empty when that key is missing.
	/// </summary>
	public override void ViewWillAppear(){
		base.ViewWillAppear();

		int index = 0;
		foreach(var tableViewGameObject in tableViewGameObjectArray){
			GameObject indicator = indicators[index];	
			if(index == _index){
				indicator.GetComponent<CanvasRenderer>().SetAlpha(1.0f);
			}else{
				indicator.GetComponent<CanvasRenderer>().SetAlpha(0f);
			}
			index+=1;
		}
		
		editProfileButton.gameObject.SetActive (true);

		{
			string key = "birthday_" + PlayerPrefs.GetString("username");
			if (PlayerPrefs.HasKey(key)) {
				birthdayText.text = LanguageManager.Instance.Get("Birthday") + ": " + PlayerPrefs.GetString(key);
			}
			else {
				birthdayText.text = string.Empty;
			}
		}
	}

	/// <summary>
	/// After the user returns from a tab 0 pop detail, this refetches that pop's view and like
	/// counts, writes them into the same item object and reloads the table. _presentingPopIndex is
	/// reset straight away, not when the reply arrives; the closure keeps its own reference to the
	/// item.
	/// </summary>
	void RefreshViewsOrLikes()
	{
		if (_index == 0) {
			// Refresh pop views / likes
			int i = _presentingPopIndex;
			if (i != -1) {
				MyPopsItem aItem = (MyPopsItem) dataArray[_index][i];

				Utilities.Instance.GetViewAndLike( aItem.popID, delegate(HTTPRequest getReq, HTTPResponse getResp) {
					if( getResp != null ) {
						if (getResp.StatusCode.ToString ().StartsWith ("2")) {
							JSONNode json = JSON.Parse (getResp.DataAsText);
							// The counts are stored as strings because the cells copy them
							// straight into Text fields.
							aItem.viewCount = (json ["view_count"].AsInt) + "";
							aItem.likeCount = (json ["like_count"].AsInt) + "";
							_tableViews[_index].ReloadData();
						}
					}
				}, "pops");
			}
			_presentingPopIndex = -1;
		}		
	}

	public override void ViewDidAppear(){
		base.ViewDidAppear();
		RefreshViewsOrLikes();
		// This re-arms OnButtonClicked, which ignores taps until the view appears again or the
		// single-pop request fails.
		_clicked = false;

		// Undoes the locks taken by detail, toggle and purchase actions when the panel comes back
		// into view.
		GetComponent<CanvasGroup>().interactable = true;

		LockTableViews(false);

		Main main = FindObjectOfType<Main>();

		// && binds tighter than ||, so this reads as (refresh my pops and tab 0) or (refresh
		// interest and tab 1).
		if(main.shouldRefreshMyPops && _index == 0 || main.shouldRefreshInterest && _index == 1){
			Spinner.ShowStatic(true);
			ResetTable(_index);
			GetDataFromServer( _index);
		}

		if(main.shouldRefreshMyPopsUserProfile == true){
			SetNameAndPicture();
			main.shouldRefreshMyPopsUserProfile = false;
		}

		// Each count shows "Loading" until its reply arrives. It stays that way when the device is
		// offline or the request fails.
		string loadingText = LanguageManager.Instance.Get("Loading");
		popCountText.text = loadingText;
		GetPopCount();

		friendCountText.text = loadingText;
		GetFriendCount();

		likeCountText.text = loadingText;
		GetLikeCount();
	}

	/// <summary>
	/// The pop total is read from the response's Content-Range header by GetCount, not from the
	/// body. The friend and like counts below follow the same steps.
	/// </summary>
	void GetPopCount(){
		if(!(gameObject.activeSelf && gameObject.activeInHierarchy)){
			return;
		}
		
		StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate(bool isConnected){
			if(isConnected){
				Utilities.Instance.GetPopCountByUser(delegate(HTTPRequest getReq, HTTPResponse getResp) {
					// Comparing this with null uses Unity's overloaded operator, which also
					// matches a destroyed panel, so late replies are dropped after the panel is
					// gone.
					if(this != null && getResp != null) {
						if (getResp.StatusCode.ToString().StartsWith("2") && gameObject.activeSelf && gameObject.activeInHierarchy) {
							int count = GetCount (getResp);
							if (count != -1) {
								popCountText.text = count + "";
							}
						}
					}
				});
			}
		}));
	}
	
	void GetFriendCount()
	{
		if(!(gameObject.activeSelf && gameObject.activeInHierarchy)){
			return;
		}
		
		StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate(bool isConnected){
			if(isConnected){
				Utilities.Instance.GetFriendCountByUser(delegate(HTTPRequest getReq, HTTPResponse getResp) {
					if(this != null && getResp != null) {
						if (getResp.StatusCode.ToString ().StartsWith ("2") && gameObject.activeSelf && gameObject.activeInHierarchy) {
							int count = GetCount (getResp);
							if (count != -1) {
								friendCountText.text = count + "";
							}
						}
					}
				});
			}
			
		}));
	}


	void GetLikeCount()
	{
				if(!(gameObject.activeSelf && gameObject.activeInHierarchy)){
			return;
		}

		StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate(bool isConnected){
			if(isConnected){
				Utilities.Instance.GetLikeCountByUser(delegate(HTTPRequest getReq, HTTPResponse getResp) {
					if(this != null && getResp != null) {
						if (getResp.StatusCode.ToString ().StartsWith ("2") && gameObject.activeSelf && gameObject.activeInHierarchy) {
							int count = GetCount (getResp);
							if (count != -1) {
								likeCountText.text = count + "";
							}
						}
					}
				});
			}
			
		}));
	}

	/// <summary>
	/// Marks my pops for refresh so a new panel reloads its list. It also removes every IAP
	/// handler, so the manager's events no longer point at this destroyed panel.
	/// </summary>
	void OnDestroy()
	{
		Main main = FindObjectOfType<Main>();
		if (main != null) {
			main.shouldRefreshMyPops = true;
		}
        
        if (PopIAPManager.Instance != null)
        {
            PopIAPManager.Instance.ProductRequestFinished -= OnProductRequestFinished;
            PopIAPManager.Instance.ProductRequestFailed -= OnProductRequestFailed;

            PopIAPManager.Instance.PurchaseCancelled -= OnPurchaseCancelled;
            PopIAPManager.Instance.PurchaseFailed -= OnPurchaseFailed;
            PopIAPManager.Instance.PurchaseSucceeded -= OnPurchaseSucceeded;
            PopIAPManager.Instance.PurchaseConsumptionSucceed -= OnPurchaseConsumptionSucceeded;
            PopIAPManager.Instance.PurchaseConsumptionFailed -= OnPurchaseConsumptionFailed;
        }
	}

	public void SettingsButtonTapped()
	{
		tabBarViewController.navigationController.PushGameObject("Prefabs/ProfilePanel", true);
	}

	#endregion	// ------ ListViewDownloader

	#region ------ - SetPanel

	/// <summary>
	/// Returns the controller on a fresh instance of the MyPopsPanel prefab, or null if the prefab,
	/// the instance or the component is missing.
	/// </summary>
	public static MyPopsTableViewController Create()
	{
        GameObject aPrefab = Resources.Load ("Prefabs/MyPopsPanel") as GameObject;
        if (aPrefab != null) {
            GameObject anObject = (GameObject) Instantiate (aPrefab);
            if (anObject != null) {
                MyPopsTableViewController aController = anObject.GetComponent<MyPopsTableViewController>();

                if (aController != null) {
                    return aController;
                }
            }
        }

		return null;
	}

    # endregion

	#region ------- TableViewDataSource

	/// <summary>
	/// When the list has data and more pages remain, one extra row is added for the load-more cell.
	/// For example, 3 pages, currentPage 0 and 10 items give 11 rows, while currentPage 2 with 30
	/// items gives 30 rows. An empty list always gives 0 rows.
	/// </summary>
	public int GetNumberOfRowsForTableView (TableView tableView)
	{
        int index = _tableViews.IndexOf(tableView);
        var aList = dataArray[index];
		TableViewStates theState = _tableViewStateArray[index];

		if (aList.Count > 0) {
			if (theState.numberOfPages > 1 && theState.currentPage < theState.numberOfPages - 1) {
				//There are more items, return length + 1.  The last cell will represent a cell for loading more items...
				return aList.Count+1;
			}
		} 
		return aList.Count;
	}

	public float GetHeightForRowInTableView (TableView tableView, int row)
	{
		int index = _tableViews.IndexOf(tableView);

        var aList = dataArray[index];
		TableViewStates theState = _tableViewStateArray[index];

		// The load-more row is the one just past the last item, matching the extra row counted in
		// GetNumberOfRowsForTableView.
		if (theState.currentPage < theState.numberOfPages - 1 && row == aList.Count) {
			return ((RectTransform)loadMoreCellPrefab.transform).rect.height;
		} else{
			// Tab 0 uses the my-pops cell height and every other tab uses the discover cell
			// height.
			if (index==0){
				return ((RectTransform)m_cellPrefab.transform).rect.height;
			}
			return ((RectTransform)discoverCell.transform).rect.height;
		}
	}

	/// <summary>
	/// Cells are reused by reuse identifier. Only newly created instances get a name, a running
	/// index and the thumbnail handler, so each instance subscribes once. Row content is filled
	/// later, when TableViewCellVisibilityChanged reports the row visible.
	/// </summary>
	public TableViewCell GetCellForRowInTableView (TableView tableView, int row)
	{   
		TableViewCell result = null;

		int index = _tableViews.IndexOf(tableView);

		TableViewStates theState = _tableViewStateArray[index];
		var aList = dataArray[index];

		if (theState.currentPage < theState.numberOfPages - 1 && row == aList.Count) {
			
			result = tableView.GetReusableCell ( loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;
			
			if( result == null )
			{
				result = (LoadMoreCell)Instantiate (loadMoreCellPrefab);
				result.name = "LoadMoreCell";
			}

		} else {

			if (index == 0) {
				result = tableView.GetReusableCell (m_cellPrefab.reuseIdentifier) as MyPopsButtonPrefab_v2;

				int theNumInstancesCreated;
				int theCellIndex;

				if (result == null) {
					theNumInstancesCreated = _numInstancesCreatedArray [index];
					theCellIndex = _cellIndexArray [index];

					result = (MyPopsButtonPrefab_v2)Instantiate (m_cellPrefab);
					// The pre-increment makes the first instance of each tab "_1".
					result.name = "VisibleCounterCellInstance_" + (++theNumInstancesCreated);
					((MyPopsButtonPrefab_v2)result).index = theCellIndex;
					((MyPopsButtonPrefab_v2)result).onThumbnailTappedDelegate += OnMyPopsCellThumbnailTapped;
					theCellIndex += 1;

					_numInstancesCreatedArray [index] = theNumInstancesCreated;
					_cellIndexArray [index] = theCellIndex;
				}
			} else {
				result = tableView.GetReusableCell (discoverCell.reuseIdentifier) as DiscoverCell;

				int theNumInstancesCreated;
				int theCellIndex;
				if (result == null) {
					theNumInstancesCreated = _numInstancesCreatedArray [index];
					theCellIndex = _cellIndexArray [index];
					result = (DiscoverCell)Instantiate (discoverCell);
					result.name = "VisibleCounterCellInstance_" + (++theNumInstancesCreated);
					((DiscoverCell)result).index = theCellIndex;
					((DiscoverCell)result).onThumbnailTappedDelegate += OnDiscoverCellThumbnailTapped;
					theCellIndex += 1;
					
					_numInstancesCreatedArray [index] = theNumInstancesCreated;
					_cellIndexArray [index] = theCellIndex;
				}
			}
		}

		return result;
	}

	#endregion // ------- TableViewDataSource

	#region - TableView.Delegate

	/// <summary>
	/// The row is looked up in the table and list of the current tab _index.
	/// </summary>
	public void TableViewCellVisibilityChanged( int row, bool isVisible )
	{
        var aList = dataArray[_index];

        var cell = _tableViews[_index].GetCellAtRow(row);

		if (cell != null) {
			
			if( cell is LoadMoreCell )
			{
				if( isVisible )
				{
					((LoadMoreCell)cell).NotifyBecameVisible();

					TableViewStates theState = _tableViewStateArray[_index];
					// A page is requested only if none is loading and the last page has not been
					// reached. For example, currentPage 0 of 3 sets nextPage 1, which fetches
					// $skip=10. The callback then sets currentPage to 1 and clears isLoading.
					if( ! theState.isLoading && theState.currentPage != theState.numberOfPages-1)
					{
						Debug.Log("Loading more...");

						theState.isLoading  = true;
						theState.nextPage = theState.currentPage + 1;
						GetDataFromServer(_index);
					}
				}
				else
				{
					((LoadMoreCell)cell).NotifyBecameInvisible();
				}
				
			} else if (cell is DiscoverCell)
			{
				// Load Image
				if( isVisible)
				{
					// Content is bound when a cell becomes visible, and the cast expects the list
					// item type of the current tab.
					RefreshDiscoverCellContentFromItem((DiscoverCell)cell, (DiscoverPopItem) aList[row], row);
				}
			} else if (cell is MyPopsButtonPrefab_v2)
			{
				// Load Image
				if( isVisible)
				{
					RefreshCellContentFromItem((MyPopsButtonPrefab_v2)cell, (MyPopsItem) aList[row], row);
				}
			}
		}

	}

	#endregion	//-------

    /// <summary>
    /// Tab 0 filters pops by the stored username and the valid pop types. Tab 1 uses the histories
    /// URI. Any other index gives an empty string. Both URIs already contain a query, so the caller
    /// appends paging parameters with '&amp;'.
    /// </summary>
    string GetURI( int index ){

		string theURI = string.Empty;
		if (index == 0) {
            string popTypes = string.Join(",", Utilities.Instance.validPopTypes.ToArray());
            theURI = Main.ROOT + "/pop_overview?owner_id=" + PlayerPrefs.GetString ("username") + "&$orderby=createddate desc&pop_type[in]=" + popTypes;
		}
		if (index == 1) {
			theURI = Global.GetHistoriesOnPopsUri (Main.GET_HISTORIES_API_ID) + "&$orderby=createddate desc";
		}
		return theURI;
	}

	/// <summary>
	/// Returns the total after the last '/' in Content-Range, or -1 when the header is missing.
	/// int.Parse throws if that text is not a number.
	/// </summary>
	int GetCount (HTTPResponse response)
	{
		List<string> contentRangeValues = response.GetHeaderValues("Content-Range");
		if (contentRangeValues != null && contentRangeValues.Count > 0) {
			string contentRangeString = contentRangeValues[0];	//e.g. "0-10/201"
			int lastForwardSlashIndex = contentRangeString.LastIndexOf("/");
			string totalCountString = contentRangeString.Substring (lastForwardSlashIndex + 1);	//"204"

			// Returns total count
			return int.Parse (totalCountString); 
		}
		return -1;
	}

	private void RefreshDiscoverCellContentFromItem(DiscoverCell cell, DiscoverPopItem item, int row)
	{

		if (item == null) {
			return;
		}
		// row is stored on the cell so the profile image callback below can tell whether a reused
		// cell now shows a different row, and skip the stale sprite.
		cell.row = row;
		cell.viewCount.text = item.viewCount;
		cell.likeCount.text = item.likeCount;
		cell.daysLeftText.text = item.daysLeftCount;

		// Set up the permit pop or not
		cell.permitImage.gameObject.SetActive (!item.isAccessible);

		Resources.UnloadUnusedAssets ();
		if (item.popImageUrl != null) {
			string urlInstruction = "/images/pop_images_new_style/";
			StartCoroutine (cell.SetImage(item.popImageUrl, urlInstruction, true));
		}
		else {
			cell.aspectImage.texture = null;
		}
		cell.SetPopType(item.popType);
		cell.nameText.text = item.name;
		
		// The default picture is set first, so a reused cell never shows the previous row's face
		// while the new one downloads.
		cell.profilePicImage.sprite = Utilities.Instance.defaultProfilePicSprite;
		StartCoroutine( Utilities.FetchNetworkImage (item.profileImageUrl, delegate(Sprite theSprite) {
			if (cell.row == row)
				cell.profilePicImage.sprite = theSprite;
		}, "/images/profile_images/", true) );

		int theType = item.userType;

		// userType 1 shows the small business badge; every other value hides it.
		if(theType == 1)
		{
			cell.userTypeImage.gameObject.SetActive(true);
			cell.userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
		}
		else
		{
			cell.userTypeImage.gameObject.SetActive(false);
		}
	
		// The row is copied for the closure. Listeners are removed before adding, because a reused
		// cell would otherwise also fire the handlers of its earlier rows.
		int theRow = row;
		if(cell.button != null)
		{
			cell.button.onClick.RemoveAllListeners();
			cell.button.onClick.AddListener( delegate() {
				OnButtonClicked(theRow);
			});
		}
	}

	private void RefreshCellContentFromItem(MyPopsButtonPrefab_v2 cell, MyPopsItem item, int row)
	{

		if (item == null) {
			return;
		}
		cell.row = row;
		cell.viewCount.text = item.viewCount;
		cell.likeCount.text = item.likeCount;
		cell.daysLeftText.text = item.daysLeftCount;
		
		Resources.UnloadUnusedAssets ();
		if (item.popImageUrl != null) {
			string urlInstruction = "/images/pop_images_new_style/";
			StartCoroutine (cell.SetImage(item.popImageUrl, urlInstruction, true));
		}
		else {
			cell.aspectImage.texture = null;
		}

		// Only items with a buy button get a working change-price button. For the rest it is
		// simply made non-interactive.
		if (item.containsBuyButton) {
			cell.changePriceButton.interactable = true;
			cell.changePriceButton.onClick.RemoveAllListeners();
			cell.changePriceButton.onClick.AddListener( delegate(){
				onChangePriceClicked(item);
			}); 
		}
		else {
			cell.changePriceButton.interactable = false;
		}

		cell.pushMessageButton.interactable = true;
		cell.pushMessageButton.onClick.RemoveAllListeners();
		cell.pushMessageButton.onClick.AddListener( delegate(){
			onPushMessageClicked(item);
		});

		int theRow = row;
		if(cell.sharingButton != null)
		{
			cell.sharingButton.onClick.RemoveAllListeners();
			cell.sharingButton.onClick.AddListener( delegate() {
				OnSharingButtonClicked(theRow);
			});
		}

		Image disableButtonImage = cell.disabledButton.GetComponent<Image> ();
		
		// An enabled item offers "Disable" with no overlay, and a disabled item offers "Enable"
		// with the overlay and icon shown.
		if (item.enabled) {
            cell.disableButtonImage.sprite = disableSprite;
			cell.disableLocalizedText.SetLocalizedID("Disable");

			cell.disableOverlay.gameObject.SetActive(false);
			cell.disabledIcon.gameObject.SetActive(false);
		} 
		else {
            cell.disableButtonImage.sprite = enableSprite;
			cell.disableLocalizedText.SetLocalizedID("Enable");

			cell.disableOverlay.gameObject.SetActive(true);
			cell.disabledIcon.gameObject.SetActive(true);
		}

		if(cell.disabledButton != null)
		{
			cell.disabledButton.onClick.RemoveAllListeners();
			cell.disabledButton.onClick.AddListener( delegate() {
				OnDisabledButtonClicked(theRow);
			});
		}
		
		if(cell.button != null)
		{
			cell.button.onClick.RemoveAllListeners();
			cell.button.onClick.AddListener( delegate() {
				OnButtonClicked(theRow);
			});
		}

		if(cell.buyTimeButton != null)
		{
			cell.buyTimeButton.onClick.RemoveAllListeners();
			cell.buyTimeButton.onClick.AddListener( delegate() {
				OnBuyTimeButtonClicked(theRow);
			});
		}

		cell.DisableButtons();
		cell.SetPopType(item.popType);
	}
		
	/// <summary>
	/// Histories give only ids. Items appear only after the second fetch by primary_reference_id.
	/// With no ids, the table is reloaded with the list as it now stands and the spinner is hidden.
	/// </summary>
	private void OnFinishGetHistoriesJsonNode( JSONNode json, int index )
	{
		Debug.Log ("finished getting histories");

		// The id list is rebuilt on every page; entries without primary_reference_id are skipped.
		primaryReferenceIdList = new List<string>();
		if( json is JSONArray ) {
			JSONArray arrayJson = (json as JSONArray);
			foreach( JSONNode aHistoryPopJson in arrayJson) {
				JSONNode primaryReferenceIdJson = aHistoryPopJson ["primary_reference_id"];
				if (primaryReferenceIdJson != null) {
					string primaryReferenceId = primaryReferenceIdJson.Value;
					primaryReferenceIdList.Add (primaryReferenceId);
				}
			}
		}

		if (primaryReferenceIdList.Count > 0) {
			GetPopOverviewsFromServer( primaryReferenceIdList, index );
		}
		else {
			_tableViews[index].ReloadData ();
			// AfterReceiveJson runs only when the request succeeded, so a failed request leaves
			// shouldRefreshInterest set.
			if (json != null) {
				AfterReceiveJson(index);
			}
			Spinner.Instance.Hide ();
		}
	}

	/// <summary>
	/// Turns each overview JSON node into a DiscoverPopItem.
	/// </summary>
	override protected object GetItemFromJson( JSONNode itemJsonNode ) {
		DiscoverPopItem item = DiscoverPopItem.CreateDiscoverItemFromJson (itemJsonNode);
		return item;
	}
	
	override protected void AfterReceiveJson(int index)
	{
		// Stops ViewDidAppear from reloading the interest tab again.
		Main.Instance.shouldRefreshInterest = false;
	}

	public void ReceiveJSON (JSONNode json, int index)
	{
        // On success the page's items are appended, since the list was already cleared in the
        // Content-Range branch after a reset. On failure the list and the refresh flag stay as
        // they were. The spinner is hidden in both cases.
        if (json != null)
	    {
			Main.Instance.shouldRefreshMyPops = false;
			var aList = dataArray[index];

			int count = json.Count;
			for (int i = 0; i < count; i++) {
				object aNewItem = MyPopsItem.CreateFromJSONNode (json [i]);
				aList.Add (aNewItem);
			}

			_tableViews[index].ReloadData ();

        }

		Spinner.Instance.Hide ();
	}

	public void updatePriceAndCurrency(string purchasableItemID, float newPrice, string newCurrency) {
		Main main = Camera.main.GetComponent<Main>();
		// The server receives the price as a string alongside the currency code.
		Hashtable hashtable = new Hashtable();
		hashtable.Add ("price", newPrice.ToString ());
		hashtable.Add ("currency", newCurrency);
        main.UpdatePurchasableItemFromServer(purchasableItemID, hashtable, delegate() {
        });
	}

	public void onChangePriceClicked(MyPopsItem item) {
		string productVariantCurrency = "HKD";
		float productVariantPrice = 25.0f;

		Main main = Camera.main.GetComponent<Main>();
		// Looks up the pop's product variants, takes the first one's payment_processor_item_id,
		// reads that purchasable item and opens the price panel with its current price. Nothing
		// opens if there are no variants or no purchasable item.
		main.ReadProdcutVariantsFromServer(item.buyButtonPopActionID, item.buyButtonJsonAttributes, delegate(JSONArray productVariantsArray) {
			if( productVariantsArray != null && productVariantsArray.Count > 0 ) {
				JSONNode productVariantJson = productVariantsArray[0];
			
				main.ReadPurchasableItemsFromServer((string)productVariantJson["payment_processor_item_id"], delegate(JSONNode purchasable_item) {
					if (purchasable_item != null) {
						float theProductVariantPrice = purchasable_item["price"].AsFloat;
						string theProductVariantCurrency = purchasable_item["currency"].Value;
						PopEnterPriceChangePanel((string)purchasable_item["purchasable_item_id"], theProductVariantPrice);
					}
				});
			}
		});
	}

	public void OnSharingButtonClicked( int index )
	{
		// index is the row in the current tab, and the cast expects a tab 0 item.
		JSONNode anItemJson = ((MyPopsItem) dataArray[_index][index]).json;
		NavigationController controller = FindObjectOfType<NavigationController>();
		if (controller != null) {
			controller.PushGameObject("Prefabs/ShareSettingPanel", true, null, delegate(GameObject gameObject) {
				ShareSettingViewController cc = gameObject.GetComponent<ShareSettingViewController>();
				if (cc != null) {
					cc.PopOverview = anItemJson;
				}
			});
		}
	}

	public void OnBuyTimeButtonClicked( int index )
	{
		// The product request handlers are added on first use. OnProductRequestFinished and
		// OnProductRequestFailed both release the lock and spinner taken below.
		if(PopIAPManager.Instance != null && !didRegisterProductRequestDelegates){
			PopIAPManager.Instance.ProductRequestFinished += OnProductRequestFinished;
			PopIAPManager.Instance.ProductRequestFailed += OnProductRequestFailed;
			didRegisterProductRequestDelegates = true;
		}

		_itemBuyTime = (MyPopsItem) dataArray[_index][index];

		if (PopIAPManager.Instance != null && _itemBuyTime != null) {
			LockTableViews(true);
			Spinner.ShowStatic(true);
			_currentRequest = PopIAPManager.Instance.RequestProducts(_itemBuyTime.popType);
		}
	}

	public void ShowIAPDialog(List<PopProduct> products){
		// The dialog is added as a sibling of this panel, and passing false keeps its own layout
		// instead of its world position.
		GameObject anObject = (GameObject) Instantiate(Resources.Load ("Prefabs/IapDialog") as GameObject);
		anObject.transform.SetParent(gameObject.transform.parent, false);
		
		IapDialog aComponent = anObject.GetComponent<IapDialog>();
		if (aComponent != null) {
			Debug.Log("ShowIAPDialog");
			aComponent.Products = products;
			aComponent.ProductSelected += OnProductSelected;
			aComponent.Show();
		}
	}

	public void OnProductSelected(PopProduct product){

        // The purchase flow runs in this order: PurchaseProduct, then OnPurchaseSucceeded calls
        // ConsumePurchase, and the server reply arrives at one of the two consumption handlers.
        if (PopIAPManager.Instance != null && !didRegisterPurchaseDelegates)
        {
            PopIAPManager.Instance.PurchaseCancelled += OnPurchaseCancelled;
            PopIAPManager.Instance.PurchaseFailed += OnPurchaseFailed;
            PopIAPManager.Instance.PurchaseSucceeded += OnPurchaseSucceeded;

            PopIAPManager.Instance.PurchaseConsumptionSucceed += OnPurchaseConsumptionSucceeded;
            PopIAPManager.Instance.PurchaseConsumptionFailed += OnPurchaseConsumptionFailed;
            didRegisterPurchaseDelegates = true;
        }

		if(product != null && PopIAPManager.Instance != null) {
			PopIAPManager.Instance.PurchaseProduct(product);
		}
    }

    void OnPurchaseConsumptionSucceeded(JSONNode pop)
    {
        Debug.Log(pop.ToString());
        	// days left comes from expire_date. When the field is absent, an empty string is
        	// shown.
        	JSONNode expireDateJson = pop["expire_date"];
			if( expireDateJson != null) {
				double expireDate = expireDateJson.AsDouble;
				_itemBuyTime.daysLeftCount = Utilities.DaysLeft(expireDate);
			} else {
				_itemBuyTime.daysLeftCount = string.Empty;
			}
		_tableViews[_index].ReloadData();
		
		_itemBuyTime = null;
    }

    void OnPurchaseConsumptionFailed(string error)
    {
		OnIAPError(error);
    }

    void OnPurchaseSucceeded(PopTransaction transaction)
    {
        // Consumption starts only while a buy-time item is still remembered.
        if (transaction != null && PopIAPManager.Instance != null && _itemBuyTime != null) {
			PopIAPManager.Instance.ConsumePurchase(_itemBuyTime.json, transaction);
		}
    }

    void OnPurchaseCancelled(string error)
    {
		OnIAPError(error);
    }

    void OnPurchaseFailed(string error)
    {
		OnIAPError(error);
    }

    void OnProductRequestFinished(List<PopProduct> products)
    {
        Debug.Log("OnProductRequestFinished: " + products.Count);
        if (products != null && products.Count > 0)
			ShowIAPDialog(products);
        else
			Popup.Alloc().Init (LanguageManager.Instance.Get ("NoProduct"), true);
			
        Spinner.HideStatic();
		LockTableViews(false);
    }

    void OnProductRequestFailed(string error)
    {
		OnIAPError(error);

		Spinner.HideStatic();
		LockTableViews(false);
    }

	void OnIAPError(string error)
	{
		// A null or empty message shows no popup, so a handler can report an error silently.
		if( !string.IsNullOrEmpty(error) ) {
			Popup.Alloc().Init (error, true);
		}
	}

	//Button Clicks
	public void OnDisabledButtonClicked( int index )
	{
		// Toggles the pop by PUTting pop_id and the inverted enabled flag. The item then takes its
		// new state from the server's reply rather than from the local inversion. The tables stay
		// locked, with the spinner shown, until the reply arrives or the offline popup appears.
		LockTableViews(true);
		Spinner.ShowStatic(true);
		StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate(bool isConnected){
			if(isConnected){
				MyPopsItem item = ((MyPopsItem) dataArray[_index][index]);
				string popID = item.popID;

				// Post new data
				JsonData jsonData = new JsonData();
				jsonData["pop_id"]	= new JsonData(popID);
				jsonData["enabled"]	= new JsonData(!item.enabled);
				// For example, a pop that is now enabled sends {"pop_id":"<id>","enabled":false}.
				string jsonString = JsonMapper.ToJson(jsonData);

				_currentRequest = RestStore.Instance.SendJSONRequest ( Main.ROOT + "/pops/" + popID, HTTPMethods.Put, null, Encoding.Default.GetBytes (jsonString), delegate(HTTPRequest theReq, HTTPResponse theResp) {

					Main main = FindObjectOfType<Main> ();

					if (main.HandleRequestError (theReq, theResp, true)) {
						string theString = theResp.DataAsText;
						JSONNode json = JSON.Parse (theString);
						item.enabled = json ["enabled"].AsBool;
						_tableViews[_index].ReloadData ();
					}

					Spinner.HideStatic();
					LockTableViews(false);

				}, 0, true);

			}
			else{
				Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"),
				                   LanguageManager.Instance.Get("Close"), null, null,
				                   null, true);
				
				Spinner.HideStatic();
				LockTableViews(false);
			}
		}));

	}

	public void PopEnterPriceChangePanel(string purchasableItemID, float price) {
		
		// The panel is attached under "Bottom Canvas".
		GameObject aCanvas = GameObject.Find("Bottom Canvas");
		GameObject anObject = (GameObject) Instantiate(m_ChangePricePanelPrefab);
		if (anObject != null) {
			EnterPriceChangePanel aViewController = anObject.GetComponent<EnterPriceChangePanel>();
			aViewController.purchasableItemID = purchasableItemID;
			aViewController.inputField.text = price.ToString();
			// Assigning transform.parent keeps the world transform, so the offsets and scale are
			// reset below to fit the panel to its anchors inside the canvas.
			anObject.transform.parent = aCanvas.transform;

			RectTransform aRectTransform = anObject.GetComponent<RectTransform>();
			if (aRectTransform != null) {
				RectTransform canvasRect = aCanvas.GetComponent<RectTransform>();
				if (canvasRect != null) {
					aRectTransform.offsetMin = new Vector2(0.0f, 0.0f);
					aRectTransform.offsetMax = new Vector2(0.0f, 0.0f);
					aRectTransform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
				}
			}
		}
	}
	
	/// <summary>
	/// _clicked keeps a double tap from opening the detail twice. It stays set until ViewDidAppear,
	/// or until the single-pop request fails or is aborted.
	/// </summary>
	public void OnButtonClicked( int index )
	{
		if (_clicked) {
			return;
		}
		_clicked = true;
		LockTableViews(true);
		JSONNode popOverview = null;
		// Tab 0 rows hold MyPopsItem and the other tab holds DiscoverPopItem; both keep the
		// overview JSON.
		if (_index == 0) {
			popOverview = ((MyPopsItem) dataArray[_index][index]).json;
		}
		else {
			popOverview = ((DiscoverPopItem) dataArray[_index][index]).json;
		}

        string popID = null;
		if (popOverview != null) {
            popID = popOverview[Global.POP_OVERVIEW_POP_ID_KEY].Value;

            if (popID != null) {
                PlayerPrefs.SetString ("current_pop_id", popID);
                PlayerPrefs.Save ();
            }

			// Important line to remember the index of the current presenting pop
			_presentingPopIndex = (_index == 0) ? index : -1;

            Spinner.ShowStatic(true);
            // The reply is handled by OnFinishGetSinglePop.
            _currentRequest = Main.Instance.GetSinglePopFromServer(popID, OnFinishGetSinglePop);            
		}
	}

    void OnFinishGetSinglePop(HTTPRequest request, HTTPResponse response)
    {
        // When the request was aborted or failed, taps are re-armed and the tables unlocked. On
        // success the detail opens and _clicked stays set until ViewDidAppear. The spinner is
        // hidden in every case.
        if (HTTPStatus.IsAborted(request))
        {
            _clicked = false;
            LockTableViews(false);
        }
        else if (HTTPStatus.IsError(request, response))
        {
            Popup.ShowWithOneButton(HTTPStatus.GetErrorDescription(request, response), null, "Close");
            _clicked = false;
            LockTableViews(false);
        }
        else
        {
            try
            {
                string jsonString = response.DataAsText;
                JSONNode json = JSONNode.Parse(jsonString);

                Utilities.GoToPopDetail(json, false, null, null);
            }
            catch (Exception e)
            {
                Popup.ShowWithOneButton("Parse json error: " + e.Message, null, "Close");
                _clicked = false;
                LockTableViews(false);
            }
        }
        Spinner.Instance.Hide();
    }

	void HideBottomCanvas() {
		// Only the Canvas component is disabled; the object stays active.
		GameObject aCanvas = GameObject.Find("Bottom Canvas");
		if (aCanvas != null) {
			Canvas theCanvas = aCanvas.GetComponent<Canvas>();
			if(theCanvas != null) {
				theCanvas.enabled = false;
			}
		}
	}

    /// <summary>
    /// Rebuilt by OnFinishGetHistoriesJsonNode for each histories page.
    /// </summary>
    List<string> primaryReferenceIdList;

    public void onPushMessageClicked(MyPopsItem item) {
		Popup.Alloc().Init(LanguageManager.Instance.Get("SendMessageTo"), LanguageManager.Instance.Get("MorePops"), LanguageManager.Instance.Get("OnlyThisPop"), null, delegate(int idx) {
			
			// Choice 0 picks recipients for this pop, and choice 1 opens the message editor
			// prefilled with it.
			if (idx == 0) {
				// Go to recipient page
				navigationController.PushGameObject("Prefabs/SelectMessageRecipientPanel", true, null,
				                                    delegate(GameObject go) {
					if (go != null) {
						SelectMessageRecipientViewController recipientVC = go.GetComponent<SelectMessageRecipientViewController>();	
						recipientVC.parentMyPopsItem = item;

					}
				});
            }
            if (idx == 1) {
				//Go to edit message panel
				navigationController.PushGameObject("Prefabs/SendMessagePanel", true, null,
				                                    delegate(GameObject theGameObject) {
					if (theGameObject != null) {
						EnterPopDetailsViewController aComponent = theGameObject.GetComponent<EnterPopDetailsViewController>();
						aComponent.Init(item);
					}
				});
            }
		}, true);
	}
    # region -TabButtons

    public void TabButtonTapped( int index ){
		// Tapping the tab that is already shown does nothing.
		if(index == _index){
			return;
		}
		
		GameObject currentObj = tableViewGameObjectArray[index];
		GameObject previousObj = tableViewGameObjectArray[_index];
		
		CanvasGroup currentGroup 	= currentObj.GetComponent<CanvasGroup>();
		CanvasGroup previousGroup 	= previousObj.GetComponent<CanvasGroup>();
		
		// The new tab fades in while the old one fades out. Only the new tab then accepts taps.
		LeanTween.alphaCanvas(currentGroup, 1.0f, ANIMATION_DURATION);
		LeanTween.alphaCanvas(previousGroup, 0.0f, ANIMATION_DURATION);
		for(int i = 0; i < indicators.Length; i++){
			if(i == index){
				GameObject indicator = indicators[i];
				currentGroup.alpha = 0f;
                indicator.GetComponent<Image>().CrossFadeAlpha(1f, ANIMATION_DURATION, false);
				indicator.GetComponent<CanvasGroup>().alpha = 1f;
			}else{
				GameObject indicator = indicators[i];
                if(indicator.GetComponent<CanvasRenderer>().GetAlpha() > 0.0f){
                    indicator.GetComponent<Image>().CrossFadeAlpha(0f, ANIMATION_DURATION, false);
					indicator.GetComponent<CanvasGroup>().alpha = 0f;
				}
			}
		}
		
		EnableInteract(currentGroup, true);
		EnableInteract(previousGroup, false);
		
		// The old index is kept for PageExit logging before _index changes.
		int previousIndex = _index;
		// Update the tap index here
		_index = index;

		// Check if need to refresh the corresponding table
		if(dataArray[index].Count == 0 || _tableViewStateArray[_index].shouldGetPops) {
			Spinner.ShowStatic(true);
			ResetTable(index);
			GetDataFromServer( index );
		}

		LogReference.Event newEvent = GetLogReferenceEvent (index);
		LogReference.Event oldEvent = GetLogReferenceEvent (previousIndex);

		LogManager.Instance.PageEnter (newEvent);
		LogManager.Instance.PageExit (oldEvent);
	}

	// Custom logging event
	LogReference.Event GetLogReferenceEvent(int index){
		// Any index other than 1 logs as the my-pop page.
		switch (index) {
		case 0:
			return LogReference.Event.PageMyPop;
		case 1:
			return LogReference.Event.PageInterested;
		default:
			return LogReference.Event.PageMyPop;
		}
	}
    # endregion

	#region - Sliding
	
	public void TableViewScrollYChanged( float yPos ){
		if (_tableViews != null && _tableViews[_index] != null) {
			// Slide to reload works in two steps. Pulling scrollY below RELOAD_Y_OFFSET arms it,
			// and the reload starts only once the table settles back to a rounded scrollY of 0.
			if (_didTriggerSlideToReload && Mathf.Round(_tableViews[_index].scrollY) == 0) {
				
				_didTriggerSlideToReload = false;
				Spinner.ShowStatic(true);
				ResetTable(_index);
				GetDataFromServer(_index);
			} else if (_tableViews[_index].scrollY < RELOAD_Y_OFFSET && ! _didTriggerSlideToReload) {
				Debug.Log("Triggered slide to reload");
				_didTriggerSlideToReload = true;
			}
		}
	}
	
	#endregion

	public void OnDiscoverCellThumbnailTapped( DiscoverCell cell ){
		// cell.row was set when the content was bound. The bounds check ignores rows that no
		// longer exist in the current list.
		int index = cell.row;

		List<object> aList = dataArray[_index];
		if (index < aList.Count) {
			object item = aList[index];
			if (item is DiscoverPopItem) {
				PushFullSizeImagePanel(((DiscoverPopItem)item).fullSizePopImageUrl);
			}
		}
	}

	public void OnMyPopsCellThumbnailTapped ( MyPopsButtonPrefab_v2 cell ){
		int index = cell.row;
		
		List<object> aList = dataArray[_index];
		if (index < aList.Count) {
			object item = aList[index];
			if (item is MyPopsItem) {
				PushFullSizeImagePanel(((MyPopsItem)item).fullSizePopImageUrl);
			}
		}
	}

	private void PushFullSizeImagePanel(string fullSizeImageUrl){
		// Push full size image panel
		if (fullSizeImageUrl != null && !string.Equals (fullSizeImageUrl, string.Empty)) {
			navigationController.PushGameObject("Prefabs/FullSizeImagePanel", true, null, delegate(GameObject theGameObject) {
				if(theGameObject != null) {
					FullSizeImageViewController aViewController = theGameObject.GetComponent<FullSizeImageViewController>();
					if( aViewController != null ) {
						aViewController.imageUrl = fullSizeImageUrl;
					}
				}
			});
		}
	}

	#region - Profile method and tap callback
	public void EditProfileButtonTapped()
	{
		// Anonymous users go to the upgrade screen; other users open the sign-up screen in edit
		// mode.
		if(Global.CurrentUserIsAnonymous()){
			navigationController.PushGameObject("Prefabs/Upgrade Account Panel", true, null, delegate (GameObject go){
			});
		}else{
			navigationController.PushGameObject("Prefabs/SignUp", true, null, delegate (GameObject gObject){
				SignUpViewController viewController = gObject.GetComponent<SignUpViewController>();
				viewController.isEditProfileMode = true;
			});
		}	
	}
	public override void SetDisplayName( string displayName ){
		if(Global.CurrentUserIsAnonymous()){
			nameLabel.text = displayName;
			userTypeImage.gameObject.SetActive(false);
		}else{
			// Branching for Business
			if(displayName == null || string.Equals(displayName,"null")){
				displayName = LanguageManager.Instance.Get ("Loading...");
			}
			if(gameObject.activeInHierarchy){
				nameLabel.text = displayName;
			}
			
			if(userTypeImage != null){
				int theUserType = PlayerPrefs.GetInt("user_type");
				// user_type 1 shows the big business badge; every other value hides it.
				if(theUserType == 1)
				{
					userTypeImage.gameObject.SetActive(true);
					userTypeImage.sprite = Utilities.Instance.GetBigBusinessSprite();
				}
				else
				{
					userTypeImage.gameObject.SetActive(false);
				}
			}
		}
	}
	

	public override void SetProfilePic( string profileImageUrl ){
		
		if(profileImageUrl != null && !string.Equals(profileImageUrl, string.Empty)){
			
			StartCoroutine(Utilities.FetchNetworkImage( profileImageUrl, delegate(Sprite sprite) {
				// A failed download leaves the current picture in place.
				if (sprite != null) {
					profileImage.sprite = sprite;
				}
			}, "/images/profile_images/", true));
			
		}else{
			profileImage.sprite = _defaultProfilePicSprite;
		}
	}

	#endregion
	void Update(){
		// On Android, Unity maps the back key to Escape, so it acts like the menu button.
		if(Input.GetKeyDown(KeyCode.Escape)){
			TabBarItemMenuButtonTapped();
		}
	}

	public override void TabBarItemMenuButtonTapped(){
		// The last stored request is aborted before the menu opens, so its spinner does not
		// linger.
		if (_currentRequest != null) {
			_currentRequest.Abort ();
			_currentRequest = null;
		}
		Spinner.HideStatic ();
		base.TabBarItemMenuButtonTapped ();
	}
}

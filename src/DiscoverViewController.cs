/*
 * Drives a three-tab, paged list of pops: each tab has a TableView, a state entry and a data list
 * that share one index, and this class is the data source for all of them. Loads go through
 * ShowSpinnerAndGetDataFromServer, which resets the tab's paging and calls GetDataFromServer; the
 * response handler reads the Content-Range total on the first page and then hands the parsed array
 * to a per-tab callback that appends items and reloads the table. Tab 1 instead fetches view
 * histories, collects their primary reference ids and loads overviews for them. Cell visibility
 * events fill cells, trigger load-more paging, and the pull-down scroll check triggers a full
 * reload. Taps on cells lock the tables through _clicked until the detail request finishes or the
 * view reappears.
 */
using System.Collections.Generic;
using System;
using BestHTTP;
using UnityEngine;
using UnityEngine.UI;
using Prinovio;
using SimpleJSON;

public class DiscoverViewController : ListViewDownloader, ITableViewDataSource
{
	protected bool isDisablePaging;
	/// <summary>
	/// Row of the pop opened from this list, or -1 when none; RefreshViewsOrLikes uses it to
	/// refetch that item's counts on return.
	/// </summary>
	protected int _presentingItemIndex = -1;
	/// <summary>
	/// When false, switching tabs never starts a fetch, even for an empty or stale tab.
	/// </summary>
	protected bool _shouldGetPopsWhenChangeTab = true;
	bool _clicked;
	private bool _atTop = true;
	private Texture2D _defaultPopTexture;
	protected Sprite _defaultProfilePicSprite;

	public DiscoverCell cellPrefab;
	public delegate void OnDiscoverPopsRequestFinishedDelegate(JSONNode result, int index);

	public bool _disableLatestList;
	public GameObject _latestListButton;

	public JSONArray memberJson;

	/// <summary>
	/// Page size used both for the $top/$skip query values and for turning the Content-Range total
	/// into a page count.
	/// </summary>
	protected virtual int GetNumberOfItemsPerPage()
	{
		return 10;
	}

	List<string> primaryReferenceIdList;

	/// <summary>
	/// Loads the panel prefab from Resources and returns its controller, or null if the prefab, the
	/// instance or the component is missing.
	/// </summary>
	public static DiscoverViewController Create()
	{
		GameObject childPrefab = Resources.Load("Prefabs/DiscoverPanelV4") as GameObject;
		if (childPrefab != null)
		{
			GameObject theObject = Instantiate(childPrefab);
			if (theObject != null)
			{
				DiscoverViewController controller = theObject.GetComponent<DiscoverViewController>();
				if (controller != null)
				{
					return controller;
				}
			}
		}

		return null;
	}

	void Awake()
	{
		// With the latest list disabled, tab 1 becomes the starting tab instead of tab 0.
		if (_disableLatestList)
		{
			_index = 1;
		}

		Initialize();

		// The three entries match the three tabs; dataArray below is sized the same.
		_didGetContentRangeArray = new bool[3];

		int i = 0;
		// Only the starting tab is made visible and interactive; the others are faded out and stop
		// blocking raycasts so they cannot catch touches under the visible one.
		foreach (GameObject tableViewGameObject in tableViewGameObjectArray)
		{
			Image background = tableViewGameObject.GetComponent<Image>();
			CanvasGroup group = tableViewGameObject.GetComponent<CanvasGroup>();
			GameObject indicator = indicators[i];

			if (background != null)
			{
				if ((i == 0 && _disableLatestList == false) ||
				    (_disableLatestList == true && i == 1))
				{
					group.alpha = 1f;
					EnableInteract(group, true);
					indicator.GetComponent<CanvasRenderer>().SetAlpha(1f);
				}
				else
				{
					group.alpha = 0f;
					EnableInteract(group, false);
					indicator.GetComponent<CanvasRenderer>().SetAlpha(0f);
				}
			}

			TableView tableViewInstance = tableViewGameObject.GetComponentInChildren<TableView>();

			if (tableViewInstance != null)
			{
				tableViewInstance.dataSource = this;
				tableViewInstance.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
				tableViewInstance.onScrollYChanged.AddListener(TableViewScrollYChanged);

				// Tables are added in tab order, so _tableViews and the per-table arrays line up
				// with tab indexes only if every tab object has a TableView child.
				_tableViews.Add(tableViewInstance);
				_numInstancesCreatedArray.Add(0);
				_cellIndexArray.Add(0);
				_tableViewStateArray.Add(new TableViewStates());
			}

			i++;
		}

		// initialize values
		dataArray = new List<List<object>>();
		for(int ind = 0;ind < 3;ind++) {
			dataArray.Add( new List<object>() );
		}
	}

	// Use this for initialization
	void Start()
	{
		// Placeholder sprite given to every cell before its profile image, if any, is downloaded.
		_defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic"); 
	}

	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		int i = 0;
		// Only the indicator of the current tab is shown, so the indicators match _index after any
		// tab changes made while hidden.
		foreach (GameObject tableViewGameObject in tableViewGameObjectArray)
		{
			GameObject indicator = indicators[i];
			if (i == _index)
			{
				indicator.GetComponent<CanvasRenderer>().SetAlpha(1f);
			}
			else
			{
				indicator.GetComponent<CanvasRenderer>().SetAlpha(0f);
			}
			i++;
		}
	}

	protected virtual void RefreshViewsOrLikes()
	{
		// The captured item object is updated in the callback, so the counts land on the right
		// item even though _presentingItemIndex is reset below before the response arrives.
		if (_presentingItemIndex != -1)
		{
			object item = dataArray[_index][_presentingItemIndex];
            Utilities.Instance.GetViewAndLike(((DiscoverPopItem)item).popID, delegate(HTTPRequest getReq, HTTPResponse getResp)
			{
				if (getResp != null)
				{
					// Any status whose text begins with "2" counts as success; counts are stored
					// as strings because the cells show them directly.
					if (getResp.StatusCode.ToString().StartsWith("2"))
					{
						//2xx success
						string jsonString = getResp.DataAsText;
						JSONNode node = JSON.Parse(jsonString);

                        ((DiscoverPopItem)item).viewCount = node["view_count"].AsInt + string.Empty;
                        ((DiscoverPopItem)item).likeCount = node["like_count"].AsInt + string.Empty;

						_tableViews[_index].ReloadData();
					}
                }
            },"pops");
		}

		// Reset right away so a later appearance does not refetch counts unless another pop is
		// opened.
		_presentingItemIndex = -1;
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();

		if (_disableLatestList)
		{
			_latestListButton.SetActive(false);
		}

        OnViewDidAppear();
    }

	/// <summary>
	/// Order matters: counts are refreshed first, then every tab is marked stale, so the current
	/// tab is always refetched on each appearance and other tabs refetch when next opened.
	/// </summary>
	protected virtual void OnViewDidAppear()
	{
        RefreshViewsOrLikes();

        ShouldRefreshAll();
		
		if (_tableViewStateArray[_index].shouldGetPops)
		{
			ShowSpinnerAndGetDataFromServer(_index);
		}

		// Clears the tap lock left set by OnButtonClicked after a pop detail was opened.
		_clicked = false;
		this.GetComponent<CanvasGroup>().interactable = true;
		LockTableViews(false);
	}

	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();

        OnViewWillDisappear();
	}

	protected virtual void OnViewWillDisappear()
	{
			
	}
		
	/// <summary>
	/// Same filter as GetQuery but with $top=1, so only one row comes back.
	/// </summary>
	protected virtual string GetCountUri(int index)
	{
		return "https://api.pops.example/studio/peeppop/1.0/pops?" + GetQuery(index) + "&$top=1";
	}

	/// <summary>
	/// Skip is the next page times the page size; with 10 per page and nextPage 2, the query asks
	/// for $top=10&amp;$skip=20.
	/// </summary>
	protected virtual string GetDataUri(int index)
	{
        int top = GetNumberOfItemsPerPage();
        int skip = (_tableViewStateArray[index].nextPage) * GetNumberOfItemsPerPage();

        // Tab 1 reads view histories, newest first, rather than pop overviews.
        if(index == 1) 
        {
            string historyUri = Global.GetViewHistoriesUri() + "&$orderby=createddate desc&$top=" + top + "&$skip=" + skip;
            UnityEngine.Debug.Log("History uri: " + historyUri);

            return historyUri;
		}
			                    
		return Global.POP_OVERVIEW_URI + "?" + GetQuery(index) + "&$top=" + top + "&$skip=" + skip;
	}

	/// <summary>
	/// Clearing the content-range flag makes the next response re-read the total and clear the
	/// tab's old items before new ones are added.
	/// </summary>
	protected void ResetTable(int index)
	{
		_tableViewStateArray[index].numberOfPages = 0;
		_tableViewStateArray[index].currentPage = 0;
		_tableViewStateArray[index].nextPage = 0;
		_didGetContentRangeArray[index] = false;
	}

	protected void GetDataFromServer(OnDiscoverPopsRequestFinishedDelegate theDelegate, int index)
	{
        // StartCoroutine cannot run on an inactive object, so nothing is requested while the panel
        // is hidden.
        if (!this.gameObject.activeSelf || !this.gameObject.activeInHierarchy)
        {
            return;
        }

		StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate(bool isConnected)
		{
			if (isConnected)
			{
				_currentRequest = RestStore.Instance.SendJSONRequest(GetDataUri(index), HTTPMethods.Get, null, null, delegate(HTTPRequest request, HTTPResponse response)
				{
					JSONNode result = null;
					Main theApp = GameObject.FindObjectOfType<Main>();
					// Only when HandleRequestError returns true is the body parsed; otherwise
					// result stays null and the delegate still runs with null.
					if (theApp.HandleRequestError(request, response))
					{
						string jsonString = response.DataAsText;
						
						result = JSON.Parse(jsonString).AsArray;

						_tableViewStateArray[index].shouldGetPops = false; //set this to false, if false, the view did appear method will not request pops
						
						//calculate number of pages
						if (!_didGetContentRangeArray[index])
						{
							// Only the first page after ResetTable reads the total; with "1-10/25"
							// and 10 per page, 25/10 = 2.5 rounds up to 3 pages.
							List<string> theValues = response.GetHeaderValues("Content-Range");
							
							if (theValues != null && theValues.Count > 0)
							{
								string theContentRange = theValues[0]; //1-10/25
								string theCountString = theContentRange.Substring(theContentRange.LastIndexOf("/")+1);
								int theCount = int.Parse(theCountString);
								int theNumberOfPages = (int)Mathf.CeilToInt(((float)theCount/(float)GetNumberOfItemsPerPage()));
								
								_tableViewStateArray[index].numberOfPages = theNumberOfPages; //set the content range

								_tableViews[index].scrollY = 0;
								// Old items are cleared here, before the delegate appends the new
								// page, so a full reload replaces the list instead of adding to
								// it.
								dataArray[index].Clear();
								_tableViewStateArray[index].currentPage = 0;
								_tableViewStateArray[index].nextPage = 0;
								_didGetContentRangeArray[index] = true;
							}
						}
						
						//set the current page to the next page
						_tableViewStateArray[index].currentPage = _tableViewStateArray[index].nextPage;
					}

					if (theDelegate != null)
					{
						theDelegate(result, index);
					}

					// Cleared after the delegate so a load-more cell seen during the callback
					// cannot start a second request.
					_tableViewStateArray[index].isLoading = false; //set to stop loading
				}, 0);
			}
			else
			{
				// Offline path undoes the loading state itself because no response handler will
				// run.
				Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null);
				
				_tableViewStateArray[index].isLoading = false; //set to stop loading
				Spinner.HideStatic();
				LockTableViews(false);
			}
		}));
	}

	override protected object GetItemFromJson(JSONNode itemJsonNode)
	{
		return DiscoverPopItem.CreateDiscoverItemFromJson(itemJsonNode);
	}

	void ShowSpinnerAndGetDataFromServer(int index)
	{
		Spinner.ShowStatic();
		ResetTable(index);
		this.GetDataFromServer(index);
	}

	/// <summary>
	/// Tab 1 goes through the histories handler; every other tab appends pop overviews directly.
	/// </summary>
	protected virtual void GetDataFromServer(int index)
	{
		if (index == 1)
		{
			GetDataFromServer(OnFinishGetHistoriesJsonNode, index);
		}
		else
		{
			GetDataFromServer(OnFinishGetPopJsonNode, index);
		}
	}

	public void OnFinishGetHistoriesJsonNode(JSONNode json, int index)
	{
		Debug.Log("finished getting histories");

		// The list is rebuilt on each call; histories without a primary_reference_id are skipped.
		primaryReferenceIdList = new List<string>();

		if ( json is JSONArray ) {
			JSONArray historiesJson = json as JSONArray;

            foreach (JSONNode history in historiesJson)
            {
                JSONNode refIdNode = history["primary_reference_id"];
                if (refIdNode != null)
                {
                    string refId = refIdNode.Value;
                    primaryReferenceIdList.Add(refId);
                }
            }
		}

		// With no ids, the spinner is hidden here because no further request will hide it.
		if (primaryReferenceIdList.Count > 0)
		{
			GetPopOverviewsFromServer(primaryReferenceIdList, index);
		}
		else
		{
			Spinner.HideStatic();
			LockTableViews(false);
		}
	}

	void GetPopFromServer(string popId, OnRequestFinishedDelegate callback)
	{
        // An empty id answers the callback at once with null request and response and sends
        // nothing.
        if (string.IsNullOrEmpty(popId)) 
        {
			if (callback != null)
			{
				callback (null, null);
			}

			return;
		}

		string uri = "https://api.pops.example/studio/peeppop/1.0/pops/" + popId + "?$expand=pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/owner/profile_image/file,owner/profile_image/file,pop_images/image/file,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content";
		
		RestStore.Instance.SendJSONRequest (uri, HTTPMethods.Get, null, null, callback);
    }

	public void OnFinishGetPopJsonNode(JSONNode json, int index)
	{
		// A null result, from an error or a failed parse, leaves the list and table unchanged.
		if (json == null) {
			return;
		}

        List<object> itemsArray = dataArray[index];

		// Items are appended, so load-more pages add to the list; full reloads were cleared
		// earlier in the response handler.
		for(int i = 0, count = json.Count; i < count; i++)
		{
			object item = GetItemFromJson(json[i]);
			itemsArray.Add(item);
		}

		AfterReceiveJson(index);

		_tableViews[index].ReloadData();

		Spinner.HideStatic();
		LockTableViews(false);
	}
		
	/// <summary>
	/// Each tab picks its own sort; tab 2 also filters to featured pops. All tabs then add filters
	/// for unexpired pops, the valid pop types and enabled pops.
	/// </summary>
	protected virtual string GetQuery(int index)
	{
		string sorting = string.Empty;


		if (index == 0)
		{
			sorting = "&$orderby=createddate desc";
		}
		else if (index == 1)
		{
			sorting = "&$orderby=view_count desc";
		}
		else if (index == 2)
		{
			sorting = "&featured=true&$orderby=feature_score desc";
		}

		// Floor of the current time from Utilities.Now(), so only pops expiring after now are
		// returned.
		sorting += string.Format("&expire_date[gt]={0}", System.Math.Floor(Utilities.Now ()));

            List<string> validTypes = Utilities.Instance.validPopTypes;
            string processedValidTypes = string.Join(",", validTypes.ToArray());
            sorting += "&pop_type[in]=" + processedValidTypes;

        // add enabled to the query
        sorting += "&enabled=true";

		return sorting;
	}

	public void BackButtonTapped()
	{
		// Aborting first keeps a late response from updating a panel that is being popped.
		if (_currentRequest != null)
		{
			_currentRequest.Abort();
			_currentRequest = null;
		}

		Spinner.HideStatic();
		LockTableViews(false);

		PopGameObject();
	}

    public void SearchButtonTapped()
	{
		navigationController.PushGameObject("Prefabs/SelectTagPanel");
	}

	protected virtual bool ShouldAllowChangeToTab(int index)
	{
		return true;
	}

	public void TabButtonTapped(int index)
	{
		// Tapping the current tab, or a tab the subclass refuses, does nothing.
		if (index == _index)
		{
			return;
		}

		if (!ShouldAllowChangeToTab(index))
		{
			return;
		}

		GameObject tableViewReceiveing = tableViewGameObjectArray[index];
		GameObject tableViewToLeave = tableViewGameObjectArray[_index];

		CanvasGroup receivingGroup = tableViewReceiveing.GetComponent<CanvasGroup>();
		CanvasGroup leavingGroup = tableViewToLeave.GetComponent<CanvasGroup>();

		// The two tables cross-fade while interaction moves to the receiving one right away.
		LeanTween.alphaCanvas (receivingGroup, 1f, ANIMATION_DURATION);
		LeanTween.alphaCanvas (leavingGroup, 0f, ANIMATION_DURATION);

		for(int i = 0; i < indicators.Length; i++) {
			if ( i == index ) {
				GameObject indicator = indicators[i];
				receivingGroup.alpha=0; // hide it anyway so that animation looks fine
				indicator.GetComponent<Image>().CrossFadeAlpha (1f, ANIMATION_DURATION, false);				
			} else {
				GameObject indicator = indicators[i];
				// Only indicators that are still visible are faded out.
				if ( indicator.GetComponent<CanvasRenderer>().GetAlpha() > 0 ) {
					indicator.GetComponent<Image>().CrossFadeAlpha (0f, ANIMATION_DURATION, false);			
				}
			}
		}


		EnableInteract(receivingGroup, true);
		EnableInteract(leavingGroup, false);

		int previousIndex = _index;
		_index = index;

		// A tab is fetched on arrival if it has no items yet or was marked stale by
		// ShouldRefreshAll.
		if (dataArray[index].Count == 0 || _tableViewStateArray[_index].shouldGetPops)
		{
			if (_shouldGetPopsWhenChangeTab)
			{
				ShowSpinnerAndGetDataFromServer(index);
			}
		}

		LogReference.Event eventName = GetLogReferenceEvent(index);
		LogReference.Event exitName  = GetLogReferenceEvent(previousIndex);

		// Analytics get an enter event for the new tab and an exit event for the tab just left.
		LogManager.Instance.PageEnter(eventName);
		LogManager.Instance.PageExit(exitName);
	}

    public void ShouldRefreshAll()
    {
        foreach (TableViewStates state in _tableViewStateArray)
        {
            state.shouldGetPops = true;
        }
    }

    /// <summary>
    /// On resume, the current tab reloads only if this panel is visible and the tab is marked
    /// stale.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            // do nothing
        }
        else
        {
            // if pop is already displayed
            if (this.GetComponent<CanvasGroup>().alpha > 0.0f)
            {
				if (_tableViewStateArray[_index].shouldGetPops ) // check to prevent calling 2 times
				{
					ShowSpinnerAndGetDataFromServer(_index);
				}
            }
        }
    }

	LogReference.Event GetLogReferenceEvent(int index)
	{
		// Any index outside 0 to 2 is logged as the latest tab.
		switch(index) {
			case 0: return LogReference.Event.PageDiscoverPopsLatest;
			case 1: return LogReference.Event.PageDiscoverPopsHottest;
			case 2: return LogReference.Event.PageDiscoverPopsFeatured;
			default: return LogReference.Event.PageDiscoverPopsLatest;
		}
	}


	protected virtual int GetNumberOfItemsPerRow()
	{
		return 1;
	}

	protected virtual TableViewCell GetCellPrefab()
	{
		return cellPrefab;
	}

	/// <summary>
	/// Rounds up so a partial row still gets a row; 7 items with 3 per row give 3 rows.
	/// </summary>
	private int GetNumberOfRows(int index)
	{
		List<object> itemsArray = dataArray[index];
		
		return (int)Mathf.CeilToInt((float)itemsArray.Count/(float)GetNumberOfItemsPerRow());
	}

	private int GetNumberOfRowsWithLoadMore(int index)
	{
		return GetNumberOfRows(index) + 1;
	}

	public virtual int GetNumberOfRowsForTableView(TableView tableView)
	{
		int index = _tableViews.IndexOf(tableView);

		List<object> itemsArray = dataArray[index];
		TableViewStates tableViewStateInfo = _tableViewStateArray[index];
		
		int theNumberOfRows = GetNumberOfRows(index);

		// One extra row for the load-more cell appears only if the tab has items, more than one
		// page in total, is not on its last page and paging is on; with 3 pages and currentPage 0,
		// 10 items give 11 rows.
		if (itemsArray.Count > 0 && tableViewStateInfo.numberOfPages > 1 && tableViewStateInfo.currentPage < tableViewStateInfo.numberOfPages-1 && !isDisablePaging)
		{
			return theNumberOfRows + 1; //+ 1 for load more button
		}

		return theNumberOfRows;
	}

	public virtual TableViewCell GetDataCell(TableView tableView, int index)
	{
		// Cells are reused by reuseIdentifier; only new instances subscribe to the thumbnail tap,
		// so a reused cell is never subscribed twice.
		DiscoverCell cell = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as DiscoverCell; //dequeue the cell from table view reusable views
		
		if (cell == null)
		{
			// Counters are indexed by the table's index passed in, and are kept only for naming
			// and numbering new cell instances.
			int numInstancesCreated = _numInstancesCreatedArray[index];
			int cellIndex = _cellIndexArray[index];

			cell = GameObject.Instantiate(cellPrefab) as DiscoverCell;
			cell.name = "VisibleCounterCellInstance_" + (++numInstancesCreated);
			cell.onThumbnailTappedDelegate += OnDiscoverCellThumbnailTapped;
			cell.index = cellIndex;

			cellIndex++;
			
			_numInstancesCreatedArray[index] = numInstancesCreated;
			_cellIndexArray[index] = cellIndex;
		}

		return cell;
	}

	public virtual float GetHeightForRowInTableView(TableView tableView, int row)
	{
		int index = _tableViews.IndexOf(tableView);

		TableViewStates tableViewStateInfo = _tableViewStateArray[index];
		
		// The last row of the count with the load-more row takes the load-more cell height while
		// more pages remain; all other rows use the data cell prefab height.
		if (tableViewStateInfo.currentPage < tableViewStateInfo.numberOfPages-1 && row == GetNumberOfRowsWithLoadMore(index)-1)
		{
			return loadMoreCellPrefab.transform.GetComponent<RectTransform>().rect.height;
		}

		return GetCellPrefab().transform.GetComponent<RectTransform>().rect.height;
	}

	public virtual TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		TableViewCell cell = null;
		int index = _tableViews.IndexOf(tableView);
		TableViewStates tableViewStateInfo = _tableViewStateArray[index];
		List<object> itemsArray  = dataArray[index];
		
		// Same last-row test as the height method, plus the paging switch, so the load-more cell
		// fills the extra row.
		if (tableViewStateInfo.currentPage < tableViewStateInfo.numberOfPages-1 && row == GetNumberOfRowsWithLoadMore(index)-1 && !isDisablePaging)
		{
			cell = tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell; //dequeue the cell from table view reusable views
			
			if (cell == null)
			{
				cell = GameObject.Instantiate(loadMoreCellPrefab) as LoadMoreCell;
				cell.name = "LoadMoreCell";
			}
		}
		else
		{
			// Cell content is not set here; TableViewCellVisibilityChanged fills it once the cell
			// becomes visible.
			cell = GetDataCell(tableView, index);
		}
		
		return cell;
	}

	protected virtual void RefreshCellContentFromItem(TableViewCell theCell, object theItem, int row)
	{
		if (theItem == null)
		{
			return;
		}

		// The item is cast to a single pop, which matches the one-item-per-row layout used here.
		DiscoverPopItem theItemPop = (DiscoverPopItem)theItem;
		DiscoverCell cell = theCell as DiscoverCell;
		cell.row = row;

		cell.viewCount.text = theItemPop.viewCount;
		cell.likeCount.text = theItemPop.likeCount;
		cell.daysLeftText.text = theItemPop.daysLeftCount;
		// Pops that are not accessible show the permit image and hide their counts and labels.
		cell.permitImage.gameObject.SetActive(!theItemPop.isAccessible);
		cell.viewCount.enabled = theItemPop.isAccessible;
		cell.likeCount.enabled = theItemPop.isAccessible;
		cell.daysLeftText.enabled = theItemPop.isAccessible;

		cell.viewTitle.enabled = theItemPop.isAccessible;
		cell.likeTitle.enabled = theItemPop.isAccessible;
		cell.daysLeftTitle.enabled = theItemPop.isAccessible;

		// Frees assets no longer referenced before a new image may be loaded into this cell.
		Resources.UnloadUnusedAssets();

		if (theItemPop.popImageUrl != null)
		{
			string popImageFolder = "/images/pop_images_new_style/";
			if (gameObject.activeSelf && gameObject.activeInHierarchy)
			{
				StartCoroutine(cell.SetImage(theItemPop.popImageUrl, popImageFolder, true));
			}
		}
		else
		{
			cell.aspectImage.texture = null;
		}

		cell.SetPopType(theItemPop.popType);

		cell.nameText.text = theItemPop.name;

		// The default sprite is set first so a reused cell never shows the previous row's picture
		// while downloading.
		cell.profilePicImage.sprite = _defaultProfilePicSprite;

		if (theItemPop.profileImageUrl != null && !Equals(theItemPop.profileImageUrl, string.Empty) && gameObject.activeSelf && gameObject.activeInHierarchy)
		{
			StartCoroutine(Utilities.FetchNetworkImage(theItemPop.profileImageUrl, delegate(Sprite theSprite)
			                                             {
                // The row check drops a download that finishes after the cell was reused for
                // another row.
                if (theSprite != null && cell.row == row)
                {
                    cell.profilePicImage.sprite = theSprite;
                }
				
			}, "/images/profile_images/", true));
		}

		int userType = theItemPop.userType;
		// userType 1 shows the small business badge; any other value hides it.
		if (userType == 1)
		{
			cell.userTypeImage.gameObject.SetActive(true);
			//get the appropriate sprite
			cell.userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
		}
		else
		{
			cell.userTypeImage.gameObject.SetActive(false);
		}

		int theRow = row;
		if (cell.button != null)
		{
			// Listeners are cleared first because reused cells would otherwise fire for every row
			// they once showed.
			cell.button.onClick.RemoveAllListeners();
			cell.button.onClick.AddListener(()=> {OnButtonClicked(theRow);});
        }
	}

	protected virtual void OnPermissionPopupTapped(int buttonIndex, object item)
	{
		// Button index 1 requests access for the pop; every button ends by unlocking the list.
		if (buttonIndex == 1)
		{
			Main theApp = Camera.main.GetComponent<Main>();
            theApp.RequestPopAccess(((DiscoverPopItem)item).popID);
		}

		_clicked = false;
		this.GetComponent<CanvasGroup>().interactable = true;
		LockTableViews(false);
	}

	/// <summary>
	/// The index is a row in the current tab's list, which equals the item index when each row
	/// holds one item.
	/// </summary>
	public void OnButtonClicked(int index)
	{
		if (_clicked)
		{
			return;
		}

		// _clicked blocks a second tap until the view appears again, the permission popup is
		// closed or opening the post fails.
		_clicked = true;

		LockTableViews(true);

		string theId = null;

        List<object> itemsArray = dataArray[_index];
		object theItem = itemsArray[index];
        theId = ((DiscoverPopItem)theItem).popID;

        // Inaccessible pops open the permission popup; the lock stays on until
        // OnPermissionPopupTapped clears it.
        if (!((DiscoverPopItem)theItem).isAccessible)
		{
			Utilities.ShowPermissionPopup(theItem, OnPermissionPopupTapped, "NeedPermissionMessage");
			return;
		}

		if (theId != null)
		{
			// The pop id is stored in PlayerPrefs and saved at once, before the detail request
			// starts.
			PlayerPrefs.SetString("current_pop_id", theId);
			PlayerPrefs.Save();
		}

		// Recorded so the view and like counts of this pop are refetched when this panel
		// reappears.
		_presentingItemIndex = index;

		Spinner.ShowStatic();

		_currentRequest = Main.Instance.GetSinglePopFromServer(theId, OnFinishGetSinglePop);
	}

	public void TableViewCellVisibilityChanged(int row, bool isVisible)
	{
		TableViewCell cell = _tableViews[_index].GetCellAtRow(row);

		if (cell != null)
		{
			System.Type cellType = cell.GetType();

			if (cellType == typeof(LoadMoreCell))
			{
				if (isVisible)
				{
					((LoadMoreCell)cell).NotifyBecameVisible();
					//query pops from server since we're going to need the data
					TableViewStates tableViewStateInfo = _tableViewStateArray[_index];
					
					// Loads the next page only if no load is running and the current page is not
					// the last.
					if (!tableViewStateInfo.isLoading && tableViewStateInfo.currentPage != tableViewStateInfo.numberOfPages-1)
					{
						Debug.Log("Loading more...");
						tableViewStateInfo.isLoading = true; //set to start loading
						tableViewStateInfo.nextPage = tableViewStateInfo.currentPage + 1; //set to be equal to the globally keep the current page number
						GetDataFromServer(_index);
					}
				}
				else
				{
					((LoadMoreCell)cell).NotifyBecameInvisible();
				}
			}
			else
			{
				if (isVisible)
				{
					List<object> itemsArray  = dataArray[_index];
					
					object theItem = null;
				
					// With several items per row the cell gets a sub-list; on the last row the
					// count is cut to what is left, so 7 items, 3 per row, row 2 gives index 6 and
					// count 1.
					if (GetNumberOfItemsPerRow() > 1)
					{
						int index = row * GetNumberOfItemsPerRow();
						int count = GetNumberOfItemsPerRow();
						
						if (index + GetNumberOfItemsPerRow() > itemsArray.Count)
						{
							count = itemsArray.Count - index;
						}
						theItem = itemsArray.GetRange(index, count);
					}
					else
					{
						// Rows past the end of the list get a null item, which
						// RefreshCellContentFromItem ignores.
						if (row < itemsArray.Count)
						{
							theItem = itemsArray[row];
						}
					}
					
					RefreshCellContentFromItem(cell, theItem, row);
				}
			}
		}
	}

	public void TableViewScrollYChanged(float yPos)
	{
		// Pull-to-refresh: pulling above RELOAD_Y_OFFSET arms the flag, and the reload runs when
		// the scroll settles back to a rounded 0.
		if (_tableViews != null && _index < _tableViews.Count && _tableViews[_index] != null)
		{
			if (_didTriggerSlideToReload && Mathf.Round(_tableViews[_index].scrollY) == 0)
			{
				_didTriggerSlideToReload = false;
				ShowSpinnerAndGetDataFromServer(_index);
			}
			else if (_tableViews[_index].scrollY < RELOAD_Y_OFFSET && !_didTriggerSlideToReload)
			{
				_didTriggerSlideToReload = true;
			}		
		}	
	}
	
	/// <summary>
	/// A null group is ignored; raycast blocking is switched with interactability so faded tabs do
	/// not take touches.
	/// </summary>
	void EnableInteract(CanvasGroup group, bool enabled)
	{
		if (group == null)
		{
			return;
		}
		group.interactable = enabled;
		group.blocksRaycasts = enabled;
	}

	public void OnValueChanged(Vector2 pos)
	{
	}

	/// <summary>
	/// Opens the full-size image only for a row that still exists and whose item has a non-empty
	/// full-size URL.
	/// </summary>
	public void OnDiscoverCellThumbnailTapped(DiscoverCell cell)
	{
		int row = cell.row;
		List<object> itemsArray = dataArray[_index];
		
		if (row < itemsArray.Count)
		{
			object theObject = itemsArray[row];
			DiscoverPopItem theItem = (DiscoverPopItem)theObject;
			string fileUrlValue = theItem.fullSizePopImageUrl;

			if (fileUrlValue != null && !Equals(fileUrlValue, string.Empty))
			{
				navigationController.PushGameObject("Prefabs/FullSizeImagePanel", true, null, delegate(GameObject theGameObject)
			   	{
                   	if (theGameObject != null)
                   	{
						FullSizeImageViewController FSIVController = theGameObject.GetComponent<FullSizeImageViewController>();

						if (FSIVController != null)
						{
							FSIVController.imageUrl = fileUrlValue;
						}
                   	}                   
			   });
			}
		}
	}

	void OnFinishGetSinglePop(HTTPRequest request, HTTPResponse response)
	{
		// An aborted request shows nothing; the spinner and lock are still cleared below.
		if (HTTPStatus.IsAborted(request))
		{
			
		}
		else if (HTTPStatus.IsError(request, response))
		{
			Popup.ShowWithOneButton(HTTPStatus.GetErrorDescription(request, response), null, "Close");
			// On error or parse failure the tap lock is released so another pop can be opened.
			_clicked = false;
		}
		else
		{
			try
			{
				string jsonString = response.DataAsText;
                JSONNode theJSONNode = JSON.Parse(jsonString);
                Utilities.GoToPopDetail(theJSONNode, false);
			}
			catch (Exception e)
			{
				Popup.ShowWithOneButton("Parse json error: " + e.Message, null, "Close");
				_clicked = false;
			}
		}

		// Runs on every path so the spinner never stays up after the single-pop request ends.
		Spinner.HideStatic();
		LockTableViews(false);
	}

	void Update()
	{
		// The Escape key acts like the tab bar menu button.
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			TabBarItemMenuButtonTapped();
		}
	}

	public override void TabBarItemMenuButtonTapped()
	{
		// Any list or pop request in flight is aborted and the spinner and lock cleared before the
		// base handler runs.
		if (_currentRequest != null)
		{
			_currentRequest.Abort();
			_currentRequest = null;
		}

		Spinner.HideStatic();
		LockTableViews(false);

		base.TabBarItemMenuButtonTapped();
	}
}

/*
 * Shows the user's friends in paged table views, one per tab, with pull-to-refresh, load-more
 * paging, search and unfriend. A refresh first asks the server for one record only to read the
 * total from Content-Range. It turns that total into a page count, clears the tab's list and then
 * fetches page 0. Later pages are appended when the load-more cell scrolls into view. Per-tab
 * state lives in parallel lists indexed by table position: _itemList, _tableViews,
 * _tableViewStateArray and the cell counters. Each network call locks the tables and shows the
 * spinner, and its callback or offline branch releases both.
 */
using UnityEngine;
using System.Collections.Generic;
using Prinovio;
using UnityEngine.UI;
using UnityEngine.Events;

using SimpleJSON;
using BestHTTP;
public class FriendListViewController : ListViewDownloader, ITableViewDataSource
{
    /// <summary>
    /// Loads the prefab from Resources and returns its FriendListViewController component, or null
    /// if the prefab, the instance or the component is missing.
    /// </summary>
    public static FriendListViewController Create()
    {
        GameObject prefab = Resources.Load("Prefabs/FriendListViewController") as GameObject;
        if (prefab != null)
        {
            GameObject gameObject = Instantiate(prefab) as GameObject;
            if (gameObject != null)
            {
                FriendListViewController script = gameObject.GetComponent<FriendListViewController>();
                if (script != null)
                {
                    return script;
                }
            }
        }
        return null;
    }

	/// <summary>
	/// Page size used both as the $top of each page request and for turning the server's total into
	/// a page count.
	/// </summary>
	const int NUM_OF_ITEMS_PER_PAGE = 10;
	
	/// <summary>
	/// One list of loaded friends per tab, indexed the same way as _tableViews. Pages are appended
	/// to it, not replaced.
	/// </summary>
	List<List<SPFriendItem>> _itemList;
	
    public FriendListItem cellPrefab;
    public InputField searchField;

	int _numInstancesCreated = 0;
    int _cellIndex = 0;
	
	int currentIndex;

	Sprite _defaultProfilePicSprite;

	public delegate void OnFriendsRequestFinishedDelegate(SimpleJSON.JSONNode result, int index);

	/// <summary>
	/// Sets up each tab's table view. Only the first is visible and interactive, and every table
	/// gets this controller as data source plus the visibility and scroll listeners used for paging
	/// and pull-to-refresh.
	/// </summary>
	void Awake()
	{
		_itemList = new List<List<SPFriendItem>>();

        Initialize();

		int i = 0;
        foreach (GameObject tableView in tableViewGameObjectArray)
        {
            Image background = tableView.GetComponent<Image>();
            CanvasGroup group = tableView.GetComponent<CanvasGroup>();

            // indicators is read with the same index, so it needs at least as many entries as
            // tableViewGameObjectArray.
            GameObject indicator = indicators[i];

            if (background != null)
            {
                if (i == 0)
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

            TableView tableViewComponent = tableView.GetComponentInChildren<TableView>();
            tableViewComponent.dataSource = this;
            tableViewComponent.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
            tableViewComponent.onScrollYChanged.AddListener(TableViewScrollYChanged);

            _tableViews.Add(tableViewComponent);
            // These per-table entries are added in the same order as _tableViews, so one index
            // addresses a table, its counters and its paging state.
            _numInstancesCreatedArray.Add(0);
            _cellIndexArray.Add(0);

            _tableViewStateArray.Add(new TableViewStates());

            i++;
        }


		// Exactly three lists are made, so a tab beyond the third would have no item list to
		// index.
		_itemList = new List<List<SPFriendItem>>();
		for(int j = 0; j < 3; j++)
		{
            _itemList.Add(new List<SPFriendItem>());
		}
        // Existing listeners are removed so that ending an edit triggers exactly one Search with
        // the field's current text.
        searchField.onEndEdit.RemoveAllListeners();
        searchField.onEndEdit.AddListener((string s) =>
        {
            Search(searchField.text);
        });
    }

    void Start()
	{
		_defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");
	}

    void Update()
    {
        // Escape goes through the same path as the menu button, so any request in flight is
        // aborted and the spinner and lock are cleared first.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            TabBarItemMenuButtonTapped();
        }
    }

    public override void TabBarItemMenuButtonTapped()
    {
        if (_currentRequest != null)
        {
            _currentRequest.Abort();
            _currentRequest = null;
        }

        Spinner.HideStatic();
        LockTableViews(false);

        base.TabBarItemMenuButtonTapped();
    }

    void GetCountFromServer(int index)
    {
        GetCountFromServer(index, null);
    }

    /// <summary>
    /// Starts a full refresh of one tab, optionally filtered by a display-name substring. Example:
    /// a Content-Range value ending in /23 gives a total of 23 and ceil(23 / 10) = 3 pages. The
    /// tab's scroll, items and paging are then reset, and page 0 is requested through
    /// GetFriendDetail, whose callback hides the spinner and unlocks the tables.
    /// </summary>
    void GetCountFromServer(int index, string name)
    {
        StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) =>
        {
            if (isConnected)
            {
                // GetQuery ends with '?', so this asks for a single record; only the reply's
                // header is used.
                string url = "https://api.service.example/studio/peeppop/1.0/" + GetQuery(index) + "$top=1";

                if (name != null)
                {
                    // The name is placed between % signs for a substring match on display_name.
                    url += "&display_name[like]=%" + name + "%";
                }

                _currentRequest = RestStore.Instance.SendJSONRequest(url, HTTPMethods.Get, null, null, (HTTPRequest request, HTTPResponse response) =>
                {
                    Main main = FindObjectOfType<Main>();
                    if (main.HandleRequestError(request, response))
                    {
                        List<string> contentRanges = response.GetHeaderValues("Content-Range");
                        if (contentRanges != null && contentRanges.Count > 0)
                        {
                            string contentRange = contentRanges[0];

                            // Everything after the last '/' is taken as the total; int.Parse
                            // throws if that part is not a number.
                            int lastSlashIndex = contentRange.LastIndexOf("/");
                            string totalString = contentRange.Substring(lastSlashIndex + 1);

                            int total = int.Parse(totalString);

                            int numberOfPage = Mathf.CeilToInt((float)total / (float)NUM_OF_ITEMS_PER_PAGE);

                            _tableViewStateArray[index].numberOfPages = numberOfPage;

                            // The tables are locked and the spinner shown here because this
                            // callback goes straight on into the page request.
                            LockTableViews(true);
                            Spinner.ShowStatic(true);
                            _tableViews[index].scrollY = 0;
                            _itemList[index].Clear();
                            _tableViews[index].ReloadData();

                            // Both counters go back to 0, so the following request uses skip 0.
                            _tableViewStateArray[index].currentPage = 0;
                            _tableViewStateArray[index].nextPage = 0;
                            GetFriendDetail(ReceiveJSON, index, name);
                        }
                    }
                    else
                    {
                        // On an error response the refresh stops here, and only the spinner and
                        // lock are released.
                        Spinner.HideStatic();
                        LockTableViews(false);
                    }
                });
            }
            else
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);

                Spinner.HideStatic();
                LockTableViews(false);
            }
        }));
    }

	/// <summary>
	/// Each time the view is about to appear, only the indicator of the selected tab (_index) is
	/// made visible.
	/// </summary>
	public override void ViewWillAppear()
    {
        base.ViewWillAppear();

        int i = 0;
        foreach (GameObject tableView in tableViewGameObjectArray)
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

	/// <summary>
	/// Fetches one page of friends for a tab and hands the parsed array to theDelegate. The page
	/// comes from nextPage. Example: with nextPage 2 the request uses $top=10 and $skip=20, sorted
	/// by display name and expanding profile_image/file so CreateFriendItem can read the image URL.
	/// In both the connected and offline branches isLoading is cleared and the spinner and lock are
	/// released.
	/// </summary>
	void GetFriendDetail(OnFriendsRequestFinishedDelegate theDelegate, int index, string name)
	{
        int top = NUM_OF_ITEMS_PER_PAGE;
        int skip = _tableViewStateArray[index].nextPage * NUM_OF_ITEMS_PER_PAGE;

        StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) =>
        {
            if (isConnected)
            {
                string url = "https://api.service.example/studio/peeppop/1.0/" + GetQuery(index) + "&$top=" + top + "&$skip=" + skip + "&$expand=profile_image/file&$orderby=display_name asc";

                if (name != null)
                {
                    url += "&display_name[like]=%" + name + "%";
                }

                _currentRequest = RestStore.Instance.SendJSONRequest(url, HTTPMethods.Get, null, null, (HTTPRequest request, HTTPResponse response) =>
                {
                    JSONNode jsonNode = null;

                    Main main = FindObjectOfType<Main>();
                    if (main.HandleRequestError(request, response))
                    {
                        string response_string = response.DataAsText;
                        // The body is read as a JSON array, which ReceiveJSON walks by position.
                        jsonNode = JSON.Parse(response_string).AsArray;
                        _tableViewStateArray[index].shouldGetPops = false;
                        _tableViewStateArray[index].currentPage = _tableViewStateArray[index].nextPage;
                    }

                    // currentPage advances only when the request succeeded; on failure the
                    // delegate receives a null node.
                    if (theDelegate != null)
                    {

                        theDelegate(jsonNode, index);
                    }

                    // Clearing isLoading after the delegate runs lets the load-more cell trigger
                    // the next page again.
                    _tableViewStateArray[index].isLoading = false;

                    Spinner.HideStatic();
                    LockTableViews(false);
                });
            }
            else
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                // Offline, isLoading is reset so that the load-more cell can try again later.
                _tableViewStateArray[index].isLoading = false;

                Spinner.HideStatic();
                LockTableViews(false);
            }
        }));

	}

    /// <summary>
    /// Only the first tab loads automatically when the view appears; other tabs are loaded through
    /// pull-to-refresh.
    /// </summary>
    public override void ViewDidAppear()
    {
        base.ViewDidAppear();
        if (_index == 0)
        {
            LockTableViews(true);
            Spinner.ShowStatic(true);
            GetCountFromServer(_index);
        }
        GetComponent<CanvasGroup>().interactable = true;
    }

    // when tab buttons have been tapped
    public void TabButtonTapped(int index)
    {
        // Tapping the current tab does nothing. Otherwise the two tables cross-fade over
        // ANIMATION_DURATION, only the new table takes input, and _index moves to the tapped tab
        // without loading data.
        if (index == _index)
        {
            return;
        }

        GameObject newTableView = tableViewGameObjectArray[index];
        GameObject oldTableView = tableViewGameObjectArray[_index];

        CanvasGroup newGroup = newTableView.GetComponent<CanvasGroup>();
        CanvasGroup oldGroup = oldTableView.GetComponent<CanvasGroup>();

        LeanTween.alphaCanvas(newGroup, 1, ANIMATION_DURATION);
        LeanTween.alphaCanvas(oldGroup, 0, ANIMATION_DURATION);

        for (int i = 0; i < indicators.Length; i++)
        {
            if (i == index)
            {
                GameObject indicator = indicators[i];
                newGroup.alpha = 0;
                indicator.GetComponent<Image>().CrossFadeAlpha(1, ANIMATION_DURATION, false);

            }
            else
            {
                GameObject indicator = indicators[i];
                // Only indicators that are currently visible are faded out.
                if (indicator.GetComponent<CanvasRenderer>().GetAlpha() > 0f)
                {
                    indicator.GetComponent<Image>().CrossFadeAlpha(0, ANIMATION_DURATION, false);
                }
            }
        }

        EnableInteract(newGroup, true);
        EnableInteract(oldGroup, false);

        _index = index;
    }

    // delegate methods

    #region ITableViewDataSource implementation
    public int GetNumberOfRowsForTableView(TableView tableView)
    {
        // One extra row is reserved for the load-more cell while pages remain. Example: 3 pages,
        // currentPage 0 and 10 items give 11 rows. Once currentPage reaches 2, the count is just
        // the items.
        int tableViewIndex = _tableViews.IndexOf(tableView);
        List<SPFriendItem> arr = _itemList[tableViewIndex];
        TableViewStates state = _tableViewStateArray[tableViewIndex];
        if (arr.Count > 0 && state.numberOfPages > 1 && state.currentPage < state.numberOfPages - 1) {
            return arr.Count + 1;
        } else {
            return arr.Count;
        }
    }

    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
        // This compares with numberOfPages rather than numberOfPages - 1, unlike the row count and
        // cell creation.
        int tableViewIndex = _tableViews.IndexOf(tableView);
        if (_tableViewStateArray[tableViewIndex].currentPage < _tableViewStateArray[tableViewIndex].numberOfPages && row == _itemList[tableViewIndex].Count) {
            Rect rect = (loadMoreCellPrefab.transform as RectTransform).rect;
            return rect.height;
        }
        return (cellPrefab.transform as RectTransform).rect.height;
    }
    
    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        // The row just past the last item gets a LoadMoreCell, under the same last-page test as
        // the row count. Every other row gets a FriendListItem, reused when the table has a free
        // one.
        int tableViewIndex = _tableViews.IndexOf(tableView);
        TableViewStates state = _tableViewStateArray[tableViewIndex];
        List<SPFriendItem> arr = _itemList[tableViewIndex];
        TableViewCell cell = null;

        if (state.currentPage < state.numberOfPages - 1 && row == arr.Count) {
            cell = tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;
            if (cell == null) {
                cell = Instantiate(loadMoreCellPrefab) as LoadMoreCell;
                cell.name = "LoadMoreCell";
            }
        } else {
            cell = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as FriendListItem;
            if (cell == null)
            {
                // New cells take their name and index from per-table counters. Example: the first
                // cell created for table 1 reads count 0 and index 0, is named
                // VisibleCounterCellInstance_1 with index 0, and leaves both counters at 1.
                int itemCount = _numInstancesCreatedArray[tableViewIndex];
                int itemIndex = _cellIndexArray[tableViewIndex];

                cell = Instantiate(cellPrefab) as FriendListItem;
                cell.name = "VisibleCounterCellInstance_" + (++itemCount);
                (cell as FriendListItem).index = itemIndex;
                itemIndex++;

                _numInstancesCreatedArray[tableViewIndex] = itemCount;
                _cellIndexArray[tableViewIndex] = itemIndex;
            }

            (cell as FriendListItem).rightButtonImage.sprite = tableViewIndex == 0 ? unfriendImage : tickImage;
            (cell as FriendListItem).requestFriendButton.onClick.RemoveAllListeners();
            (cell as FriendListItem).requestFriendButton.onClick.AddListener(() =>
            {

            });

            // RefreshCellContentFromItem clears requestFriendButton's listeners again and binds
            // the button to Unfriend for this row's item.
            RefreshCellContentFromItem(cell as FriendListItem, arr[row], row);
        }
        return cell;
    }
    /// <summary>
    /// Fills a cell from one item. Because cells are reused, every field and both button listeners
    /// are reset here rather than added on top of a previous row's.
    /// </summary>
    void RefreshCellContentFromItem(FriendListItem cell, SPFriendItem item, int row)
	{
		if (item == null)
			return;

        cell.row = row;
        // The default picture is set first, so a reused cell does not keep the previous row's
        // photo while the new one downloads.
        cell.profileImage.sprite = _defaultProfilePicSprite;
        if (item.profileImageUrl != null && !item.profileImageUrl.Equals(string.Empty))
        {
            StartCoroutine(Utilities.FetchNetworkImage(item.profileImageUrl, (Sprite theSprite) =>
            {
                if (theSprite != null)
                {
                    // The download can finish after the cell was reused for another row, so the
                    // sprite is applied only while the cell still shows this row.
                    if (cell.row == row)
                    {
                        cell.profileImage.sprite = theSprite;
                    }
                }
            }, "/images/profile_images/"));
        }

        cell.userName.text = item.name;
        int userType = item.userType;


        // userType 0 hides the badge; any other value shows the business badge.
        switch(userType)
        {
            // Individual
            case 0:
                cell.userType.gameObject.SetActive(false);
                break;
            // Business
            default:
                cell.userType.gameObject.SetActive(true);
                cell.userType.sprite = Utilities.Instance.GetSmallBusinessSprite();
                break;
        }

        

        // Removing listeners before adding keeps one handler per button; each lambda captures this
        // row's item.
        cell.button.onClick.RemoveAllListeners();
        cell.button.onClick.AddListener(() =>
        {
            GoToProfile(item);
        });


        cell.requestFriendButton.onClick.RemoveAllListeners();
        cell.requestFriendButton.onClick.AddListener(() =>
        {
            Unfriend(item);
        });

    }
	#endregion
	#region ITableViewDelegate implementation


    /// <summary>
    /// Right-button sprites: the first tab shows unfriendImage and other tabs show tickImage.
    /// </summary>
    public Sprite unfriendImage;
    public Sprite tickImage;
	/// <summary>
	/// Drives load-more paging. The row is looked up in the selected tab's table, and only a
	/// LoadMoreCell coming into view can start a request.
	/// </summary>
	public void TableViewCellVisibilityChanged(int row, bool isVisible)
	{
        TableViewCell loadMoreCell = _tableViews[_index].GetCellAtRow(row);
        
        if (loadMoreCell != null) {
            System.Type type = loadMoreCell.GetType();
            if (type == typeof(LoadMoreCell)) {
                if (isVisible) {
                    (loadMoreCell as LoadMoreCell).NotifyBecameVisible();
                    TableViewStates state = _tableViewStateArray[_index];
                    // isLoading blocks a second request while one is pending, and nothing is
                    // requested on the last page. Example: currentPage 0 of 3 sets nextPage to 1
                    // and fetches items 10 to 19, which ReceiveJSON appends. Paging passes no
                    // name, so these pages are unfiltered.
                    if (!state.isLoading && state.currentPage != state.numberOfPages - 1) {
                        Debug.Log("Loading more...");
                        state.isLoading = true;
                        state.nextPage = state.currentPage + 1;
                        GetFriendDetail(ReceiveJSON, _index, null);
                    }
                } else {
                    (loadMoreCell as LoadMoreCell).NotifyBecameInvisible();
                }
            }
        }

	}
	/// <summary>
	/// Implements pull-to-refresh in two steps. Scrolling below RELOAD_Y_OFFSET arms
	/// _didTriggerSlideToReload. When the table then settles back to a rounded scrollY of 0, the
	/// flag is cleared and the tab is reloaded starting from its count.
	/// </summary>
	public void TableViewScrollYChanged(float yPos)
	{
		if (_tableViews != null && _tableViews [_index] != null) {
			Debug.Log(string.Empty + _tableViews [_index].scrollY);
			if (_didTriggerSlideToReload && Mathf.Round(_tableViews [_index].scrollY) == 0f) {
				_didTriggerSlideToReload = false;
				LockTableViews (true);
				Spinner.ShowStatic (true);
				GetCountFromServer (_index);
			} else if (_tableViews [_index].scrollY < RELOAD_Y_OFFSET && !_didTriggerSlideToReload) {
				_didTriggerSlideToReload = true;
			}
        }
    }
    #endregion

    /// <summary>
    /// Every tab queries the friends resource. The trailing '?' lets callers append parameters
    /// directly.
    /// </summary>
    private string GetQuery(int index)
    {
        return "friends?";
    }

    /// <summary>
    /// Toggling both interactable and blocksRaycasts keeps a hidden tab from taking clicks; a null
    /// group is ignored.
    /// </summary>
    void EnableInteract(CanvasGroup group, bool enabled)
    {
        if (group == null)
            return;
        group.interactable = enabled;
        group.blocksRaycasts = enabled;
    }

    /// <summary>
    /// Receives the JSON item from the server.
    /// </summary>
    public void ReceiveJSON(JSONNode json, int index)
    {
        // A null node, which GetFriendDetail passes after a failed request, adds nothing. Items
        // are appended to the tab's list, so a refresh relies on GetCountFromServer clearing the
        // list first.
        if (json == null) { return; }

		List<SPFriendItem> array = _itemList [index];


        int theCount = json.Count;

		for (int i = 0; i < theCount; i++)
        {

            SPFriendItem item = FriendListItem.CreateFriendItem(json[i]);

            array.Add(item);
        }

        _tableViews[index].ReloadData();
    }

    /// <summary>
    /// Builds items from a result array and opens SearchFriendResult with them already loaded; a
    /// null node opens nothing.
    /// </summary>
    public void ReceiveSearchResult(JSONNode json, int index)
    {
        if (json == null)
        {
            return;
        }

        List<SPFriendItem> itemList = new List<SPFriendItem>();
        int theCount = json.Count;
         
        for (int i = 0; i < theCount; i++)
        {
            SPFriendItem item = FriendListItem.CreateFriendItem(json[i]);
            itemList.Add(item);
        }

        navigationController.PushGameObject("Prefabs/SearchFriendResult", true, null, (gObject) =>
        {
            SearchFriendResult result = gObject.GetComponent<SearchFriendResult>();

            result.friendItems.AddRange(itemList);
            result.tableView.ReloadData();
        });
    }

    /// <summary>
    /// Opens SearchFriendResult and hands it the typed text and the current tab's resource instead
    /// of querying here.
    /// </summary>
    void Search(string text)
    {
        navigationController.PushGameObject("Prefabs/SearchFriendResult", true, null, (gObject) =>
        {
            SearchFriendResult result = gObject.GetComponent<SearchFriendResult>();

            result.searchText = text;
            result.resource = GetQuery(_index);
        });


    }

    public void GoToFindFriend()
    {
        navigationController.PushGameObject("Prefabs/FindFriendPrefab", true);
    }

    /// <summary>
    /// Passes the item's id, type, image URL and name to the profile screen once that screen is
    /// created.
    /// </summary>
    public void GoToProfile(SPFriendItem item)
    {
        navigationController.PushGameObject("Prefabs/UserProfile", true, null, (gObject) => {
            UserProfilePanel userProfilePanel = gObject.GetComponent<UserProfilePanel>();
            userProfilePanel.userId = item.userId;
            userProfilePanel.userType = item.userType;
            userProfilePanel.profileImageUrl = item.profileImageUrl;
            userProfilePanel.userNameText = item.name;
        });
    }

    /// <summary>
    /// Posts an unfriend request for the item's user. On success the item is removed by reference
    /// from the list of whichever tab is selected when the response arrives, and that table
    /// reloads. The spinner and lock are released in every branch.
    /// </summary>
    public void Unfriend(SPFriendItem item)
    {
        LockTableViews(true);
        Spinner.ShowStatic(true);

        StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) =>
        {
            if (isConnected)
            {
                string url = "https://api.service.example/studio/peeppop/1.0/users/" + item.userId + "/unfriend";

                _currentRequest = RestStore.Instance.SendJSONRequest(url, HTTPMethods.Post, null, null, (HTTPRequest request, HTTPResponse response) =>
                {
                    Main main = FindObjectOfType<Main>();
                    if (main.HandleRequestError(request, response))
                    {
                        List<SPFriendItem> itemArray = _itemList[_index];
                        itemArray.Remove(item);
                        _tableViews[_index].ReloadData();
                    }

                    Spinner.HideStatic();
                    LockTableViews(false);
                });
            }
            else
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                _tableViewStateArray[_index].isLoading = false;

                Spinner.HideStatic();
                LockTableViews(false);
            }
        }));
    }
}

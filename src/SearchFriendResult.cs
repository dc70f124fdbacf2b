/*
 * Runs a paged, searchable list of users in a table view that fetches data from a REST service one
 * page at a time. A count request reads the total from the Content-Range header, sets the page
 * count and clears the list, then asks for the first page; further pages are requested when the
 * load-more row at the end becomes visible. The paging fields in tableViewStates are shared by the
 * row count, the visibility handler and both requests, which read and update them as requests
 * finish. Pulling the list past a threshold and letting it settle back at the top restarts the
 * search from page one.
 */
using System;
using System.Collections.Generic;
using Prinovio;
using UnityEngine;
using SimpleJSON;
using UnityEngine.UI;
using UnityEngine.Events;
using BestHTTP;

public class SearchFriendResult : ListViewDownloader, ITableViewDataSource
{
    #region Main
    
    #region Properties

    /// <summary>
    /// Receives the parsed page as a JSON array, or null when the request failed.
    /// </summary>
    public delegate void OnFriendsRequestFinishedDelegate(JSONNode result);

    public TableView tableView;
    public FriendListItem cellPrefab;

    /// <summary>
    /// Grows with each page loaded and is cleared only when a new count request succeeds, so row
    /// indexes match the table rows.
    /// </summary>
    public List<SPFriendItem> friendItems = new List<SPFriendItem>();
    
    const int NUM_OF_ITEMS_PER_PAGE = 10;
    
    /// <summary>
    /// Counts created cells for naming; the cell index counter below starts at 0 while names start
    /// at 1.
    /// </summary>
    private int _numInstancesCreateds = 0;
    private int _cellIndexes = 0;

    private Sprite _defaultProfilePicSprite;

    public string searchText;
    public string resource;

    /// <summary>
    /// Holds the paging state (page count, current page, next page, loading flag, shouldGetPops)
    /// read by the row count, the scroll handlers and both requests.
    /// </summary>
    private TableViewStates tableViewStates;
    public Sprite rightButtonImage;
    
    #endregion
    
    void Awake()
    {
        // Loaded once and used as the placeholder image while a profile picture downloads or when
        // an item has no URL.
        _defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");      
        
        tableViewStates = new TableViewStates();
        tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
        tableView.onScrollYChanged.AddListener(TableViewScrollYChanged);
        tableView.dataSource = this;
    }
    
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape is ignored while the spinner shows, so the view is not popped in the middle
            // of a request.
            if (!Spinner.Instance.IsShowing()) {
                navigationController.PopGameObject(true);
            }
        }
    }
    
    public override void ViewDidAppear()
    {
        base.ViewDidAppear();

        tableView.ReloadData();
        
        // shouldGetPops is cleared only after a page loads successfully, so reappearing after a
        // failed or never-run load starts the search again.
        if (tableViewStates.shouldGetPops) {
            Spinner.Instance.Show();
            GetCountFromServer(searchText);
        }
        
        GetComponent<CanvasGroup>().interactable = true;
    }
    
    #endregion

    #region TableView Delegate and Datasource
    
    public int GetNumberOfRowsForTableView(TableView tableView)
    {
        TableViewStates states = tableViewStates;
        // One extra row is the load-more cell while pages remain after the current one.
        if (friendItems.Count > 0 && states.numberOfPages > 1 && states.currentPage < states.numberOfPages - 1)
        {
            return friendItems.Count + 1;
        }
        return friendItems.Count;
    }

    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
            if (row == friendItems.Count)
            {
                // Height of the load-more row, which sits at index friendItems.Count.
                return (loadMoreCellPrefab.transform as RectTransform).rect.height;
            }
            RectTransform rowTransform = cellPrefab.transform as RectTransform;
            return rowTransform.rect.height;
    }

    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
            // The row just past the items is the load-more cell, as counted in
            // GetNumberOfRowsForTableView.
            if (row == friendItems.Count)
            {
                LoadMoreCell loadMoreCell = (LoadMoreCell) tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier);
                if (loadMoreCell == null)
                {
                    loadMoreCell = (LoadMoreCell)Instantiate(loadMoreCellPrefab);
                    loadMoreCell.name = "LoadMoreCell";
                }
                return loadMoreCell;
            }
            FriendListItem testCell = (FriendListItem) tableView.GetReusableCell(cellPrefab.reuseIdentifier);
            if (testCell == null)
            {
                // Works on local copies of the counters and writes them back; the first new cell
                // is named "VisibleCounterCellInstance_1" with index 0.
                int numInstances = _numInstancesCreateds;
                int cellIndexes = _cellIndexes;
                testCell = (FriendListItem)Instantiate(cellPrefab);
                testCell.name = "VisibleCounterCellInstance_" + (++numInstances);
                
                testCell.index = cellIndexes;
                cellIndexes++;
                    
                _numInstancesCreateds = numInstances;
                _cellIndexes = cellIndexes;
            }
            
            RefreshCellContentFromItem(testCell, friendItems[row], row);
            
            return testCell;
    }        
    
    private void RefreshCellContentFromItem(FriendListItem cell, SPFriendItem item, int row)
    {
        if (item == null)
            return;
        
        // The row is stored on the cell so the image callback can tell whether the cell was reused
        // for another row before its download finished.
        cell.row = row;
        cell.profileImage.sprite = _defaultProfilePicSprite;
        if (item.profileImageUrl != null && !string.Equals(item.profileImageUrl, string.Empty))
        {
            StartCoroutine(Utilities.FetchNetworkImage(item.profileImageUrl, delegate(Sprite theSprite) {
                // Skips the sprite if the cell now shows a different row, which stops a slow
                // download overwriting a newer picture.
                if (theSprite != null && cell.row == row) {
                    cell.profileImage.sprite = theSprite;
                }
            }, "/images/profile_images/"));
        }

        cell.userName.text = item.name;
        
        //For the user type indicator
        if (item.userType == 0) {
            cell.userType.gameObject.SetActive(false);
        } else {
            cell.userType.gameObject.SetActive(true);
            cell.userType.sprite = Utilities.Instance.GetSmallBusinessSprite();
        }

        cell.rightButtonImage.sprite = rightButtonImage;
        // The friend-request button is always hidden in this list.
        cell.requestFriendButton.gameObject.SetActive(false);
        
        // Reused cells keep their old listeners, so they are cleared first; otherwise one tap
        // would open several profiles.
        cell.button.onClick.RemoveAllListeners();
        cell.button.onClick.AddListener(delegate { GoToProfile(item); });
    }
    
    #endregion

    #region Main Button
    
    public void BackButtonTapped()
    {
        navigationController.PopGameObject(true);
    }

    #endregion

    #region REST Request
    
    private void GetCountFromServer() 
    {
        GetCountFromServer(null);
    }
    
    private void GetCountFromServer(string name)
    {
        StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate (bool isConnected) 
        {
             if (isConnected) 
             {
                 // Asks for a single item, since only the total in the Content-Range header is
                 // used.
                 string url = Global.HostPath + resource + "$top=1";
                 if (name != null) {
                     // The search text is wrapped in % for a like match, e.g. "ann" gives
                     // "&display_name[like]=%ann%".
                     url += "&display_name[like]=%" + name + "%";
                 }
      
                 RestStore.Instance.SendJSONRequest(url, HTTPMethods.Get, null, null,
                     delegate(HTTPRequest request, HTTPResponse response)
                     {
                         Main mainRef = FindObjectOfType(typeof(Main)) as Main;
                         if (mainRef.HandleRequestError(request, response, true))
                         {
                             List<string> rangesHeader = response.GetHeaderValues("Content-Range");
                             if (rangesHeader != null && rangesHeader.Count > 0)
                             {
                                 string ranges = rangesHeader[0];
                                 // Takes the total after the last slash, e.g. "items 0-0/23" gives
                                 // "23", and 23 / 10 = 2.3 rounds up to 3 pages.
                                 int slashIndex = ranges.LastIndexOf("/");
                                 string theString = ranges.Substring(slashIndex + 1);
                                 int num = int.Parse(theString);
                                 int numOfPages = Mathf.CeilToInt(num / 10f);
                                 tableViewStates.numberOfPages = numOfPages;
                                 
                                 // The list is emptied and reloaded before the fetch so no rows
                                 // from the old search remain while it loads.
                                 Spinner.Instance.Show();
                                 tableView.scrollY = 0;
                                 friendItems.Clear();
                                 tableView.ReloadData();
                                 tableViewStates.currentPage = 0;
                                 // nextPage must be reset before GetFriendDetail, because the skip
                                 // value is computed from it.
                                 tableViewStates.nextPage = 0;

                                 GetFriendDetail(ReceiveJSON, name);
                             }
                         }
                         else
                         {
                             //Error Message...
                             Spinner.Instance.Hide();
                         }
                     }
                 );
             }
        }));
    }
    
    private void GetFriendDetail(OnFriendsRequestFinishedDelegate theDelegate, string name)
    {
        int top = NUM_OF_ITEMS_PER_PAGE;
        // Page 2 with 10 items per page gives $skip=20 and $top=10.
        int skip = tableViewStates.nextPage * NUM_OF_ITEMS_PER_PAGE;
        
        StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate (bool isConnected) 
        {
            if (isConnected) {
                string url = Global.HostPath + resource + "&$top=" + top + "&$skip=" + skip + "&$expand=profile_image/file";
                if (name != null) {
                    url += "&display_name[like]=%" + name + "%";
                }
      
                RestStore.Instance.SendJSONRequest(url, HTTPMethods.Get, null, null,
                (request, response) =>
                {
                    JSONNode json = null;
                    Main mainRef = FindObjectOfType(typeof(Main)) as Main;
					if (mainRef.HandleRequestError(request, response, true))
                    {
                        string jsonString = response.DataAsText;
                        // The body is read as an array; each element becomes one list item in
                        // ReceiveJSON.
                        json = JSON.Parse(jsonString).AsArray;
                        tableViewStates.shouldGetPops = false;
                    }

                    // currentPage advances even when the request failed; json is then null and
                    // ReceiveJSON adds nothing.
                    tableViewStates.currentPage = tableViewStates.nextPage;
                    if (theDelegate != null)
                        theDelegate(json);
                    // Clearing isLoading lets the next load-more visibility trigger another page
                    // request.
                    tableViewStates.isLoading = false;
                    Spinner.Instance.Hide();
                });
            } else {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                // Clears the loading flag and spinner when offline as well, so a later load-more
                // can try again.
                tableViewStates.isLoading = false;
                Spinner.Instance.Hide();
            }
        }));         
    }
    
    public void ReceiveJSON(JSONNode json)
    {
        if (json == null) {
            return;
        }
        
        int cnt = json.Count;
        for (int i = 0; i < cnt; i++)
        {
            SPFriendItem item = FriendListItem.CreateFriendItem(json[i]);
            friendItems.Add(item);
        }
        
        // Reloading updates the row count, including whether the load-more row is still shown.
        tableView.ReloadData();
    }
    
    #endregion

    #region TableView Run Time

    public void TableViewCellVisibilityChanged(int row, bool isVisible)
    {
        TableViewCell cell = tableView.GetCellAtRow(row);
        
        if (cell != null)
        {
            System.Type cellType = cell.GetType();
            
            //It load more cell
            if (cellType == typeof(LoadMoreCell))
            {
                if (isVisible)
                {
                    ((LoadMoreCell)cell).NotifyBecameVisible();
                    TableViewStates states = tableViewStates;

                    // isLoading stops repeated requests while the load-more cell flickers in and
                    // out of view, and no request is made on the last page (currentPage equal to
                    // numberOfPages - 1).
                    if (!states.isLoading && states.currentPage != states.numberOfPages - 1)
                    {
                        Debug.Log("Loading more...");
                        states.isLoading = true;      
                        states.nextPage = states.currentPage + 1;
                        GetFriendDetail(ReceiveJSON, searchText);
                    } 
                }
                else
                {
                    ((LoadMoreCell)cell).NotifyBecameInvisible();
                }
            }
        }
    }
    
    public void TableViewScrollYChanged(float yPos)
    {
        if (tableView != null)
        {
            // Fires only after the pull armed the flag and the view has settled so the rounded
            // scrollY is 0; clearing the flag first makes one reload per pull.
            if (_didTriggerSlideToReload && Mathf.Round(tableView.scrollY) == 0)
            {
                _didTriggerSlideToReload = false;
                Debug.Log("Start reloading from slide");
                Spinner.Instance.Show();
                // The reload refills the list from the first page with the same search, as
                // ViewDidAppear does.
                GetCountFromServer(searchText);
            }
            else if (tableView.scrollY < RELOAD_Y_OFFSET && !_didTriggerSlideToReload)
            {
                Debug.Log("Triggered slide to reload");
                // Scrolling below RELOAD_Y_OFFSET only arms the reload; nothing is requested until
                // the list returns to the top.
                _didTriggerSlideToReload = true;
            }
        }
    }
    
    #endregion
    
    #region Profile Page
    
    public void GoToProfile(SPFriendItem item) {
        // The profile panel's fields are set in the callback once the pushed prefab exists, copied
        // from the tapped item.
        navigationController.PushGameObject("Prefabs/UserProfile", true, null, delegate(GameObject gObject) {
            UserProfilePanel profilePanel = gObject.GetComponent<UserProfilePanel>();
            profilePanel.userId = item.userId;
            profilePanel.userType = item.userType;
            profilePanel.profileImageUrl = item.profileImageUrl;
            profilePanel.userNameText = item.name;
        });
    }
    
    #endregion
}

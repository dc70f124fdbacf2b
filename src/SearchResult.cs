/*
 * Shows a paged table of pops that match tagValue, sorted by the tab in _index and limited to pops
 * whose expiry is later than now. On first appearance GetCountFromServer reads the total from the
 * Content-Range header, resets the list and page counters, and calls GetPopsFromServer. Its
 * results go to ReceiveJSON, which builds DiscoverPopItem entries and switches between the result
 * and no-result objects. The table asks this object for row counts and cells; cells are filled as
 * they become visible, and a visible load-more row fetches the next page. _tableViewStates holds
 * the paging and loading state shared by the requests and table callbacks, and a tap opens the pop
 * detail or offers to request access to a restricted pop.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using SimpleJSON;
using System.Text;
using UnityEngine.UI;
using System.Security.Cryptography;
using Prinovio;
using UnityEngine.EventSystems;
using BestHTTP;

/// <summary>
/// Search result.
/// </summary>
public class SearchResult : ListViewDownloader, ITableViewDataSource
{
    #region Main

    /// <summary>
    /// Callback for GetPopsFromServer: the parsed array, or null on a failed request, plus the tab
    /// index it was fetched for.
    /// </summary>
    public delegate void OnDiscoverPopsRequestFinishedDelegate(JSONNode result, int index);

    /// <summary>
    /// Page size for $top and $skip; GetCountFromServer divides by the literal 5f to match it.
    /// </summary>
    const int NUM_OF_ITEMS_PER_PAGE = 5;
    public GameObject tableViewGameObjects;
    
    public DiscoverCell cellPrefab;
    /// <summary>
    /// Found among the children of tableViewGameObjects in Awake.
    /// </summary>
    private TableView _tableView;
    
    /// <summary>
    /// Running counters used only to name new cell instances and give each a distinct index.
    /// </summary>
    private int _numInstancesCreateds = 0;
    private int _cellIndexes = 0;
    
    private TableViewStates _tableViewStates;
    
    /// <summary>
    /// Pops loaded so far across pages; row i shows item i.
    /// </summary>
    private List<DiscoverPopItem> _itemLists;

    public JSONArray memberJson;
    public GameObject resultGameObject;
    public GameObject noResultGameObject;
    
    /// <summary>
    /// Blocks repeat taps in OnButtonClicked; cleared when the view appears again or the access
    /// popup is answered.
    /// </summary>
    private bool _clicked = false;
    /// <summary>
    /// Set once the view starts to disappear, so ViewDidAppear loads data only on the first
    /// appearance and not when coming back from a pushed page.
    /// </summary>
    private bool didPush;
    
    public string tagValue = string.Empty;
    /// <summary>
    /// Last request sent, kept so BackButtonTapped can abort it.
    /// </summary>
    private HTTPRequest _currentRequest = null;
    
    private bool _atTop = true;
    
    /// <summary>
    /// Loads the DiscoverPanelV4 prefab, instantiates it and returns its DiscoverViewController, or
    /// null if the prefab, the instance or the component is missing.
    /// </summary>
    public static DiscoverViewController Create()
    {
        GameObject prefab = Resources.Load("Prefabs/DiscoverPanelV4") as GameObject;
        if (prefab != null)
        {
            GameObject go = Instantiate(prefab);
            if (go != null)
            {
                DiscoverViewController panelScript = go.GetComponent<DiscoverViewController>();
                if (panelScript != null)
                {
                    return panelScript;
                }
            }
        }
        
        return null;
    }
    
    #endregion
    
    void Awake()
    {
        _cellIndexes = 0;
        _tableViewStates = new TableViewStates();
        
        int i = 0;
        Image imageScroll = tableViewGameObjects.GetComponent<Image>();
        _tableView = tableViewGameObjects.GetComponentInChildren<TableView>();
        // The data source and listeners are set before any ReloadData call.
        _tableView.dataSource = this;
        _tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
        _tableView.onScrollYChanged.AddListener(TableViewScrollYChanged);
        
        _numInstancesCreateds = 0;
        _cellIndexes = 0;
        _tableViewStates = new TableViewStates();
        i++;
            
        _itemLists = new List<DiscoverPopItem>();
        
        
    }
    
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
                // Escape acts like the back button, aborting any request in progress.
                BackButtonTapped();
        }
    }
    
    public override void ViewWillAppear()
    {
        base.ViewWillAppear();

        int a = 0;
    }
    
    public override void ViewDidAppear()
    {
        base.ViewDidAppear();

        if (!didPush)
        {
            // Both result panels stay hidden and the table stays locked until the count request
            // answers.
            resultGameObject.SetActive(false);
            noResultGameObject.SetActive(false);
            LockTableViews(true);
            Spinner.ShowStatic(true);
            GetCountFromServer(0);
        }
         
         // _clicked is reset on every appearance, so taps work again after coming back from the
         // detail page.
         _clicked = false;
    }
    
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        
        didPush = true;
    }
    
    private void GetCountFromServer(int index)
    {
        StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate (bool isConnected) 
        {
             if (isConnected) 
             {
                 // Only one record is asked for; the total comes from the Content-Range header.
                 // The URL is /pops? followed by GetQuery, whose string starts with &.
                 _currentRequest = RestStore.Instance.SendJSONRequest(Global.HostPath + "/pops?" + GetQuery(index) + "&tags/value=" + tagValue + "&$top=1", HTTPMethods.Get, null, null,
                     delegate(HTTPRequest request, HTTPResponse response)
                     {
                         if (Main.Instance.HandleRequestError(request, response, true))
                         {
                             List<string> rangesHeader = response.GetHeaderValues("Content-Range");
                             if (rangesHeader != null && rangesHeader.Count > 0)
                             {
                                 string ranges = rangesHeader[0];
                                 // The text after the last slash is the total; /23 gives 23 pops
                                 // and CeilToInt(4.6) = 5 pages of five.
                                 int slashIndex = ranges.LastIndexOf("/");
                                 string theString = ranges.Substring(slashIndex + 1);
                                 int num = int.Parse(theString);
                                 int numOfPages = Mathf.CeilToInt(num / 5f);
                                 _tableViewStates.numberOfPages = numOfPages;
                                 
                                 // Resetting the list and both page counters before the fetch
                                 // makes GetPopsFromServer load page 0 into an empty list;
                                 // pull-to-reload also goes through this path.
                                 LockTableViews(true);
                                 Spinner.ShowStatic(true);
                                 _tableView.scrollY = 0;
                                 _itemLists.Clear();
                                 _tableView.ReloadData();
                                 _tableViewStates.currentPage = 0;
                                 _tableViewStates.nextPage = 0;

                                 GetPopsFromServer(ReceiveJSON, index);
                             }
                             else
                             {
                                 //This means there's no content in the folder
                                 Spinner.HideStatic();
                                 LockTableViews(false);

                                 resultGameObject.SetActive(false);
                                 noResultGameObject.SetActive(true);
                             }
                         }
                         else
                         {
                             //Error Message...
                             Spinner.HideStatic();
                             LockTableViews(false);
                         }
                     }
                 );
             } else {
                 Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                 Spinner.HideStatic();
                 LockTableViews(false);
             }
         })); 
    }

    /// <summary>
    /// Fetches the page at nextPage for the tab given by index and keeps the request in
    /// _currentRequest. skip is nextPage times five, so nextPage 3 asks for items 15 to 19.
    /// </summary>
    private void GetPopsFromServer(OnDiscoverPopsRequestFinishedDelegate theDelegate, int index)
    {
        int top = NUM_OF_ITEMS_PER_PAGE;
        int skip = _tableViewStates.nextPage * NUM_OF_ITEMS_PER_PAGE;
        
        StartCoroutine(RestStore.Instance.CheckInternetConnection(delegate (bool isConnected) 
        {
            if (isConnected) {
                // Besides paging and the tab query, the URL keeps only enabled pops and expands,
                // among other relations, the owner, pop images and access control entries that
                // CreateMyPopsItemFromJson reads.
                _currentRequest = RestStore.Instance.SendJSONRequest(Global.HostPath + "/pops?$expand=pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/owner/profile_image/file,owner/profile_image/file,pop_images/image/file,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content" + GetQuery(index) + "&tags/value=" + tagValue + "&$top=" + top + "&$skip=" + skip + "&enabled=true&$expand=access_control_entries", HTTPMethods.Get, null, null,
                (request, response) =>
                {
                    JSONNode json = null;
                    
                    if (Main.Instance.HandleRequestError(request, response, true))
                    {                                  
                        string jsonString = response.DataAsText;//images: 5 per page
                        json = JSON.Parse(jsonString).AsArray;
                        // Only a successful page clears shouldGetPops.
                        _tableViewStates.shouldGetPops = false;
                    }
                

                    // currentPage takes nextPage whatever the outcome; on failure json stays null,
                    // so ReceiveJSON changes nothing. isLoading is cleared and the table unlocked
                    // last.
                    _tableViewStates.currentPage = _tableViewStates.nextPage;
                    if (theDelegate != null)
                        theDelegate(json, index);
                    _tableViewStates.isLoading = false;
                    Spinner.HideStatic();
                    LockTableViews(false);
                });
            } else {
                      // Offline: a message is shown, isLoading is cleared, and the spinner and
                      // table lock are released so a later load-more can try again.
                      Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                      _tableViewStates.isLoading = false;
                      Spinner.HideStatic();
                      LockTableViews(false);
            }
        }));         
    }

    /// <summary>
    /// A non-empty page shows the result panel and appends one item per element before reloading;
    /// an empty array shows the no-result panel and returns.
    /// </summary>
    public void ReceiveJSON(JSONNode json, int index)
    {
        if (json == null) {
            return;
        }

        int cnt = json.Count;

        if (cnt == 0){
            resultGameObject.SetActive(false);
            noResultGameObject.SetActive(true);
            return;
        }

        resultGameObject.SetActive(true);
        noResultGameObject.SetActive(false);

        for (int i = 0; i < cnt; i++)
        {
            DiscoverPopItem item = CreateMyPopsItemFromJson(json[i]);
            _itemLists.Add(item);
        }
        
        _tableView.ReloadData();
    }
    
    /// <summary>
    /// Builds a DiscoverPopItem from one pop record and keeps the raw node in item.json, which
    /// OnButtonClicked passes to the detail page.
    /// </summary>
    DiscoverPopItem CreateMyPopsItemFromJson(JSONNode jnode)
    {
        DiscoverPopItem item = new DiscoverPopItem();
        
        item.popID = jnode["pop_id"].Value;
        item.viewCount = jnode["view_count"].Value;
        item.likeCount = jnode["like_count"].Value;
        item.json = jnode;
        
        // With an expire_date, daysLeftCount comes from Utilities.DaysLeft; without one it is
        // empty.
        JSONNode feautreCountNode = jnode["expire_date"];
        if (feautreCountNode != null)
        {
            double expireDate = feautreCountNode.AsDouble;
            item.daysLeftCount = Utilities.DaysLeft(expireDate);
        }
        else
        {
            item.daysLeftCount = string.Empty;
        }
        
        item.popType = jnode["pop_type"].Value;
        
        // Only the first pop image is used.
        JSONArray _pop_images = jnode["pop_images"].AsArray;
        
        if (_pop_images.Count > 0) {
            
            JSONNode _image = _pop_images[0]["image"];
            
            if (_image != null) {
                
                JSONNode _thumb_nail_url = _image["thumbnail_url"];
                
                string thumbNailUrlString = _thumb_nail_url.Value;
                
                // A thumbnail counts as missing when it is empty or the literal text null; the
                // full file URL is used then.
                if (thumbNailUrlString != null && !string.Equals(thumbNailUrlString, string.Empty) && !string.Equals(thumbNailUrlString, "null"))
                {
                    item.popImageUrl = thumbNailUrlString;
                }
                else
                {
                    //Fallback with full image, as thumbnail is still preparing (only from recording path)
                    JSONNode _image_file = _image["file"];
                    if (_image_file != null)
                    {
                        string _file_url = _image_file["file_url"].Value;
                        item.popImageUrl = _file_url;
                    }
                }

            }
        }

        // When restricted is absent, isAccessible is left unchanged.
        JSONNode restricted = jnode["restricted"];
        if (restricted != null) {
            string isRestricted = restricted.Value;
            if (string.Equals(isRestricted, "true")) {
                //Since this pop is restricted, check to see if we are included into the list of restricted users or not, if not then show the locked permit image icon
                item.isAccessible = false;
                
                JSONNode accessControlEntries = jnode["access_control_entries"];
                if (accessControlEntries != null) {
                    JSONArray entries = accessControlEntries.AsArray;
                    
                    // A restricted pop opens for this user when any entry names the stored
                    // username with state 1 or 3; other states leave it locked.
                    foreach (JSONNode entry in entries) {
                        JSONNode stateNode = entry["state"];
                        JSONNode userNode = entry["user"];
                        if (stateNode != null && userNode != null && string.Equals(userNode.Value, PlayerPrefs.GetString("username"))) {
                            if (stateNode.AsInt == 3 || stateNode.AsInt == 1) {
                                item.isAccessible = true;
                            }
                        }
                    }
                }
            } else {
                item.isAccessible = true;
            }
        }

        {
            // Name, type and profile image URL come from the owner node; with no owner they stay
            // unset.
            JSONNode ownerNode = jnode["owner"];
            if (ownerNode != null)
            {
                
                item.name = Utilities.GetDisplayName(ownerNode);

                JSONNode userTypeValue = ownerNode["type"];
                if (userTypeValue != null) {
                    item.userType = userTypeValue.AsInt;
                }
                
                item.profileImageUrl = Global.GetProfileImageUrlWithUser(ownerNode);                
            }
            
            return item;
        }
    }

    /// <summary>
    /// Builds the sort and filter part of the query. Tab 0 sorts newest first, 1 by view count, 2
    /// keeps featured pops by feature score, and any other index adds no sort. Each query ends with
    /// an expire_date filter above the floored Utilities.Now, so tab 1 gives
    /// &amp;$orderby=view_count desc followed by that filter.
    /// </summary>
    string GetQuery(int index) {
        string query = string.Empty;
        if (index == 0) {
            //latest 
            query = "&$orderby=createddate desc";
        } 
        if (index == 1) {
            //hottest 
            query = "&$orderby=view_count desc";
        }
        
        if (index == 2) {
            //Featured
            query = "&featured=true&$orderby=feature_score desc";
        }
        
        query += string.Format ("&expire_date[gt]={0}", Math.Floor (Utilities.Now ()));
        
        return query;
    }
    
    /// <summary>
    /// Aborts and forgets the pending request, hides the spinner and leaves the page.
    /// </summary>
    public void BackButtonTapped()
    {
        if (_currentRequest != null)
        {
            _currentRequest.Abort();
            _currentRequest = null;
        }
             
        Spinner.HideStatic();
        navigationController.PopGameObject(true);
    }
    
    #region Navigation Top
    
    /// <summary>
    /// A tap on the current tab does nothing; otherwise the new index goes into _index, which later
    /// load-more and pull-to-reload requests use, and page events are logged.
    /// </summary>
    public void TabButtonTapped(int index)
    {
        if (index == _index) return;
        GameObject currentPanel = tableViewGameObjects;
        GameObject nextPanel = tableViewGameObjects;
        _index = index;
        
        LogReference.Event currentEvent = GetLogReferenceEvent(index);
        LogReference.Event nextEvent = GetLogReferenceEvent(_index);

        LogManager.Instance.PageEnter(currentEvent);
        LogManager.Instance.PageExit(nextEvent);
    }
    
    public void ShouldRefreshAll()
    {
        _tableViewStates.shouldGetPops = true;
    }
    
    #endregion
    
    #region NGUI Table View Methods

    /// <summary>
    /// Maps tab indexes 0, 1 and 2 to page events; any other index falls back to the latest event.
    /// </summary>
    private LogReference.Event GetLogReferenceEvent(int index)
    { 
        switch (index) { 
            case 0: 
                return LogReference.Event.PageDiscoverPopsLatest;
            case 1: 
                return LogReference.Event.PageDiscoverPopsHottest;
            case 2: 
                return LogReference.Event.PageDiscoverPopsFeatured;
        }
        return LogReference.Event.PageDiscoverPopsLatest;
    }
   
    #endregion

    #region TableView Delegate and Datasource 
   
    /// <summary>
    /// One extra row holds the load-more cell while later pages remain; 5 items, 4 pages and
    /// currentPage 0 give 6 rows. On the last page, or with no items, only the items are counted.
    /// </summary>
    public int GetNumberOfRowsForTableView(TableView tableView)
    {
        TableViewStates states = _tableViewStates;
        if (_itemLists.Count > 0 && states.numberOfPages > 1 && states.currentPage < states.numberOfPages - 1)
        {
            return _itemLists.Count + 1;
        }
        return _itemLists.Count;
    }

    /// <summary>
    /// Uses the same test as GetCellForRowInTableView, so the extra row gets the load-more prefab's
    /// height.
    /// </summary>
    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
        //See if we need to load more pops from Server
        TableViewStates states = _tableViewStates;
        if (states.currentPage < states.numberOfPages - 1 && row == _itemLists.Count)
        {
            RectTransform loadMoreTransform = loadMoreCellPrefab.transform as RectTransform;
            return loadMoreTransform.rect.height;
        }
        else
        {
            RectTransform rowTransform = cellPrefab.transform as RectTransform;
            return rowTransform.rect.height;
        }     
    }      
    
    /// <summary>
    /// Returns a recycled or new cell without filling it; DiscoverCell content is set in
    /// TableViewCellVisibilityChanged when the row becomes visible.
    /// </summary>
    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        TableViewCell cell = null;
        //See if we need to load more pops from Server
        TableViewStates states = _tableViewStates;
        if (states.currentPage < states.numberOfPages - 1 && row == _itemLists.Count)
        {
            //see if memory objects already locked in memory (TableView recycles objects)
            LoadMoreCell loadMoreCell = (LoadMoreCell) tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier);
            if (loadMoreCell == null)
            {
                loadMoreCell = (LoadMoreCell) GameObject.Instantiate(loadMoreCellPrefab);
                loadMoreCell.name = "LoadMoreCell";
            }
            cell = loadMoreCell;
        }
        else
        {
            DiscoverCell testCell = (DiscoverCell) tableView.GetReusableCell(cellPrefab.reuseIdentifier);

            //There's not enough objects in memory, let's create a new prefab
            if (testCell == null)
            {
                // Counters are copied, advanced and written back, so the third cell created is
                // VisibleCounterCellInstance_3 with index 2.
                int numInstances = _numInstancesCreateds;
                int cellIndexes = _cellIndexes;
                testCell = (DiscoverCell)Instantiate(cellPrefab);
                testCell.name = "VisibleCounterCellInstance_" + (++numInstances);
                
                testCell.index = cellIndexes;
                cellIndexes++;

                _numInstancesCreateds = numInstances;
                _cellIndexes = cellIndexes;
            }
            
            cell = testCell;
        }
        return cell;
    }

    /// <summary>
    /// Fills a cell from a pop item; cell.row lets the profile image callback skip a result for a
    /// cell that has since been reused for another row.
    /// </summary>
    private void RefreshCellContentFromItem(DiscoverCell cell, DiscoverPopItem item, int row)
    {
        if (item == null)
            return;
        
        cell.row = row;

        cell.viewCount.text = item.viewCount;
        cell.likeCount.text = item.likeCount;
        cell.daysLeftText.text = item.daysLeftCount;

        // A locked pop shows the permit icon and hides its counts, days left and their titles.
        cell.permitImage.gameObject.SetActive(!item.isAccessible);

        cell.viewCount.enabled = item.isAccessible;
        cell.likeCount.enabled = item.isAccessible;
        cell.daysLeftText.enabled = item.isAccessible;
        cell.viewTitle.enabled = item.isAccessible;
        cell.likeTitle.enabled = item.isAccessible;
        cell.daysLeftTitle.enabled = item.isAccessible;

        // Unreferenced assets are released on each refresh, which runs every time a pop cell
        // becomes visible.
        Resources.UnloadUnusedAssets();

        if (item.popImageUrl != null)
        {
            string tgtString = "/images/pop_images_new_style/";

            StartCoroutine(cell.SetImage(item.popImageUrl, tgtString, true));
        }
        else
        {
            // Without an image URL the texture is cleared, so a reused cell does not keep another
            // pop's image.
            cell.aspectImage.texture = null;
        }        
        
        cell.SetPopType(item.popType);

        cell.nameText.text = item.name;
        
        // The default picture goes in first; the fetched sprite replaces it only while the cell
        // still shows this row.
        cell.profilePicImage.sprite = Utilities.Instance.defaultProfilePicSprite;
        StartCoroutine(Utilities.FetchNetworkImage(item.profileImageUrl, delegate (Sprite theSprite)
        {
            if (cell.row == row)
                cell.profilePicImage.sprite = theSprite;
        },
            "/images/profile_images/"
        ));
        
        // Only userType 1 shows the business badge.
        if (item.userType == 1) { //For businessIndicator
            cell.userTypeImage.gameObject.SetActive(true);
            cell.userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
        } else {
            cell.userTypeImage.gameObject.SetActive(false);
        }        
        
        // theRow is captured so the listener opens this row's item; old listeners are removed
        // first because cells are reused.
        int theRow = row;
        if (cell.button != null)
        {
            cell.button.onClick.RemoveAllListeners();
            cell.button.onClick.AddListener(delegate { OnButtonClicked(theRow); });
        }
    }

    
    #endregion

    #region button
    
    /// <summary>
    /// Opens a pop, or for a locked one offers to request access. _clicked blocks a second tap
    /// until the view appears again or the popup is answered.
    /// </summary>
    public void OnButtonClicked(int index)
    {
        if (_clicked) {
           return;
        } else {
            _clicked = true;
        }

        Main main = Camera.main.GetComponent<Main>();
        string popID = null;
        DiscoverPopItem item = _itemLists[index];
            
            popID = item.popID;
            
        if (!item.isAccessible)
        {
            Popup.Alloc().Init(LanguageManager.Instance.Get("NeedPermissionMessage"), LanguageManager.Instance.Get("Cancel"), LanguageManager.Instance.Get("Request"), null, delegate(int theIndex)
            {
                // Button index 1 is the Request choice; either answer allows taps again.
                if (theIndex == 1)
                {
                    main.RequestPopAccess(item.popID);
                }
                _clicked = false;
            });
        }
        else
        { 
            if (popID != null)
            {
                // The selected pop id is saved in PlayerPrefs before the detail page opens.
                PlayerPrefs.SetString("current_pop_id", popID);
                PlayerPrefs.Save();
            }
	        Utilities.GoToPopDetail(_itemLists[index].json); //push to pop detail directly
        }
    }
    
    #endregion 
   
    #region TableView Run Time
   
    /// <summary>
    /// A load-more row fetches the next page for the current tab once, unless a page is loading or
    /// the last page is loaded; a DiscoverCell row is filled with its item each time it becomes
    /// visible.
    /// </summary>
    public void TableViewCellVisibilityChanged(int row, bool isVisible)
    {
        TableViewCell cell = _tableView.GetCellAtRow(row);
        
        if (cell != null)
        {
            System.Type cellType = cell.GetType();
            // The load-more row asks for the next page once, while no page is loading.
            if (cellType == typeof(LoadMoreCell))
            {
                TableViewStates states = _tableViewStates;
                if (isVisible && !states.isLoading && states.currentPage != states.numberOfPages - 1)
                {
                    states.isLoading = true;
                    states.nextPage = states.currentPage + 1;
                    GetPopsFromServer(ReceiveJSON, _index);
                }
            }
            else if (cellType == typeof(DiscoverCell))
            {
                if (isVisible)
                {
                    RefreshCellContentFromItem((DiscoverCell)cell, _itemLists[row], row);
                }            
            }
        }
    }

    /// <summary>
    /// Pull-to-reload: scrolling above RELOAD_Y_OFFSET arms the flag, and the next position that
    /// rounds to 0 reloads the current tab from page 0 through GetCountFromServer.
    /// </summary>
    public void TableViewScrollYChanged(float yPos)
    {
        if (_tableView != null)
        {
            if (_didTriggerSlideToReload && Mathf.Round(_tableView.scrollY) == 0)
            {
                _didTriggerSlideToReload = false;
                LockTableViews(true);
                Spinner.ShowStatic(true);
                GetCountFromServer(_index);
            }
            else if (_tableView.scrollY < RELOAD_Y_OFFSET && !_didTriggerSlideToReload)
            {
                _didTriggerSlideToReload = true;
            }
        }
    }
    
    #endregion
    
    /// <summary>
    /// A null group is ignored; otherwise input and raycast blocking both follow enabled.
    /// </summary>
    private void EnableInteract(CanvasGroup group, bool enabled)
    {
        if (group == null) return;

        group.interactable = enabled;
        group.blocksRaycasts = enabled;
    }

    public void OnValueChanged(Vector2 pos)
    {

    }
    
    //Open Search Page from MyPops page
    public void StartSearch()
    {
       navigationController.PopGameObject(false);
    }
    
}

/*
 * Runs a paged, searchable list of other users for sending friend requests, acting as the
 * TableView's data source. A search, or scrolling the list past a threshold and back to the top,
 * resets paging and calls GetDataFromServer. Its response callback reads the total on a fresh
 * listing, records the page and passes the parsed array to ReceiveJSON, which appends items and
 * reloads the table. When the extra load-more row past the last item scrolls into view, the next
 * page is requested the same way. The request callbacks and the data-source methods share
 * _itemList and _tableViewState to work out row counts, heights and cells.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using SimpleJSON;
using Prinovio;
using System;

public class FindFriendViewController : ListViewDownloader, ITableViewDataSource
{
	public delegate void OnFriendsRequestFinishedDelegate(JSONNode result, int index);

	/// <summary>
	/// Used both as the request's $top and as the divisor for the page count, so changing it
	/// changes both together.
	/// </summary>
	private const int NUM_OF_ITEMS_PER_PAGE = 10;
	public GameObject tableViewGameObjects;
	/// <summary>
	/// Items loaded so far, in the order the server returned them; table row n shows item n, and
	/// any row at index Count is the load-more cell.
	/// </summary>
	private List<SPFriendItem> _itemList;
	private TableView _tableView;
	public FriendListItem cellPrefab;
	public InputField searchField;
	private int _numInstancesCreated = 0;
	private int _cellIndex = 0;

	private TableViewStates _tableViewState;
	private int _numInstancesCreateds = 0;
	private int _cellIndexes = 0;
	private int currentIndex = 0;

	private Sprite _defaultProfilePicSprite;

	public Sprite listItemAddFriend;

	private string searchText;

	/// <summary>
	/// While false, the next successful response counts as the start of a new listing: it re-reads
	/// the total and clears the list before its page is added.
	/// </summary>
	protected bool _didGetContentRange = false;

	/// <summary>
	/// Wires this controller as the table's data source and hooks scroll and visibility events; a
	/// search runs only when editing of the search field ends.
	/// </summary>
	void Awake() {
		_itemList = new List<SPFriendItem>();
		_tableView = tableViewGameObjects.GetComponentInChildren<TableView>();
		_tableView.dataSource = this;
		_tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
		_tableView.onScrollYChanged.AddListener(TableViewScrollYChanged);
		_tableViewState = new TableViewStates();

		searchField.onEndEdit.AddListener(delegate(string text) {
			Search(searchField.text);
		});

		_didGetContentRange = false;
	}

	void Start() {
		_defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");
	}

	void Update () {
		// Escape is also the Android back key in Unity; it is ignored while the spinner shows, so
		// the view is not popped while a request is running.
		if (Input.GetKeyDown (KeyCode.Escape)) {
			if(!Spinner.Instance.IsShowing())
			{
				navigationController.PopGameObject();
			}
		}
	}

	/// <summary>
	/// Builds a paged query and calls theDelegate with the parsed array, or with null on an HTTP
	/// error, then clears isLoading and hides the spinner. Paging comes from
	/// _tableViewState.nextPage; for example, nextPage 2 sends $top=10&amp;$skip=20.
	/// </summary>
	private void GetDataFromServer(int index, string name, OnFriendsRequestFinishedDelegate theDelegate) {
		int validPageCount = NUM_OF_ITEMS_PER_PAGE;
		int offsetCount = _tableViewState.nextPage * NUM_OF_ITEMS_PER_PAGE;
		
		string url = "https://api.social-backend.example/platform/users?username[ne]=" + PlayerPrefs.GetString("username") + "&$top=" + validPageCount + "&$skip=" + offsetCount + "&$expand=groups/user_groups,profile_image/file&$orderby=display_name asc";
		// %25 is a percent-encoded '%', placed on both sides of the name for the like filter.
		if (name != null) {
			url = url + "&display_name[like]=%25" + name + "%25";
		}

		RestStore.Instance.SendJSONRequest (url, BestHTTP.HTTPMethods.Get, null, null, delegate(BestHTTP.HTTPRequest request, BestHTTP.HTTPResponse response) {
			JSONNode jsonData = null;
			if (!HTTPStatus.IsError(request, response)) {			
				// A search's first successful response reads the total from Content-Range, such as
				// "0-9/23" giving 23 rows and ceil(23/10) = 3 pages, then clears the list and
				// resets paging.
				if(!_didGetContentRange)
				{
					List<string> contentRanges = response.GetHeaderValues("Content-Range");
					if(contentRanges != null && contentRanges.Count > 0)
					{
						string aContentRange = contentRanges[0];
						// Only the text after the last '/' is used; if it is not an integer,
						// int.Parse throws.
						int slashLocation = aContentRange.LastIndexOf("/");
						string totalIndex = aContentRange.Substring(slashLocation + 1);
						int totalData = int.Parse(totalIndex); 
						int totalPageSize = Mathf.CeilToInt((totalData) / (float)NUM_OF_ITEMS_PER_PAGE);
						
						// Save total pages count
						_tableViewState.numberOfPages = totalPageSize;
						
						Spinner.Instance.Show();
						
						//Reload the TableView
						_tableView.scrollY = 0.0f;
						_itemList.Clear ();
						_tableView.ReloadData ();
						
						// initialize the page count
						_tableViewState.currentPage = 0;
						_tableViewState.nextPage = 0;
						
						_didGetContentRange = true;
					}
				}
				
				string dataAsText = response.DataAsText;
				jsonData = JSONNode.Parse(dataAsText).AsArray;
				_tableViewState.shouldGetPops = false;
				// currentPage advances only on success, so after a failed request the same page is
				// requested again.
				_tableViewState.currentPage = _tableViewState.nextPage;
			} else {
				//http request failed;
				Popup.ShowWithOneButton(HTTPStatus.GetErrorDescription(request, response));
			}
			
			if (theDelegate != null) {
				theDelegate(jsonData, index);
			}
			
			// reset loading flag
			_tableViewState.isLoading = false;
			
			Spinner.Instance.Hide();
		});
	}

	public override void ViewDidAppear () {
		base.ViewDidAppear ();
		_tableView.ReloadData ();
	}

	/// <summary>
	/// Fades the list's canvas group and stores the new index. _index is the value
	/// GetDataFromServer later passes back to its delegate.
	/// </summary>
	public void TabButtonTapped(int index) {
		if (index != this._index) {
			// change tab alpha
			GameObject tabContentGameObject = tableViewGameObjects;
			GameObject previousTabGameObject = tableViewGameObjects;
			
			CanvasGroup tabCanvasGroup = tabContentGameObject.GetComponent<CanvasGroup> ();
			CanvasGroup previousTabCanvasGroup = previousTabGameObject.GetComponent<CanvasGroup> ();
			LeanTween.alphaCanvas (tabCanvasGroup, 1.0f, ANIMATION_DURATION);
			LeanTween.alphaCanvas (previousTabCanvasGroup, 0.0f, ANIMATION_DURATION);
			
			this._index = index;
		}
	}

	public int GetNumberOfRowsForTableView (TableView tableView)
	{
		TableViewStates styleViewStates = this._tableViewState;
		List<SPFriendItem> itemList = this._itemList;
		// Adds one row for the load-more cell when more pages remain. For example, with 23 rows
		// over 3 pages, after page 0 this gives 10 + 1 = 11 rows; after page 2 it gives 23.
		if (itemList.Count > 0 && styleViewStates.numberOfPages > 1 && styleViewStates.currentPage < (styleViewStates.numberOfPages - 1)) {
			return itemList.Count + 1;
		} else {
			return itemList.Count;
		}
	}

	public float GetHeightForRowInTableView (TableView tableView, int row)
	{
		TableViewStates styleViewStates = this._tableViewState;
		List<SPFriendItem> itemList = this._itemList;
		if (styleViewStates.currentPage < styleViewStates.numberOfPages && row == itemList.Count) {
			var rect = (loadMoreCellPrefab.transform as RectTransform).rect;
			return rect.height;
		} else {
			var rect = (cellPrefab.transform as RectTransform).rect;
			return rect.height;
		}
	}

	/// <summary>
	/// Reuses cells through the table's reuse identifiers. A friend cell is created only when none
	/// is free; it gets a numbered name and the add-friend sprite once, and its content is
	/// refreshed for the row every time.
	/// </summary>
	public TableViewCell GetCellForRowInTableView (TableView tableView, int row)
	{
		TableViewStates styleViewStates = this._tableViewState;
		List<SPFriendItem> itemList = this._itemList;
		TableViewCell cell = null;
		if (styleViewStates.currentPage < (styleViewStates.numberOfPages - 1) && row == (itemList.Count)) {
			//Append Load More Cell
			cell = tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;
			if (cell == null) {
				cell = (LoadMoreCell)UnityEngine.Object.Instantiate(loadMoreCellPrefab);
				cell.name = "LoadMoreCell";
			}
		} else {
			// Append Friend List Cell
			cell = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as FriendListItem;
			if (cell == null) {
				int numInstancesCreated = this._numInstancesCreateds;
				int cellIndex = this._cellIndexes;
				cell = (FriendListItem)UnityEngine.Object.Instantiate(cellPrefab);
				cell.name = "VisibleCounterCellInstance_" + ++numInstancesCreated;
				((FriendListItem)cell).index = cellIndex++;
				this._numInstancesCreateds = numInstancesCreated;
				this._cellIndexes = cellIndex;
				((FriendListItem)cell).rightButtonImage.sprite = listItemAddFriend;
			}
			
			RefreshCellContentFromItem((FriendListItem)cell, row);
		}
		return cell;
	} 

	/// <summary>
	/// Refreshes the cell content from item.
	/// </summary>
	/// <param name="cell">Cell.</param>
	/// <param name="theRow">Row.</param>
	private void RefreshCellContentFromItem(FriendListItem cell, int theRow) 
	{ 
		int row = theRow;
		SPFriendItem item = _itemList[row];

		if (item == null) {
			return;
		}

		cell.row = row; // set the rows value

		// The default picture is set first so that a reused cell never shows the previous user's
		// image while the download runs.
		cell.profileImage.sprite = _defaultProfilePicSprite;
		// profile picture image
		if (item.profileImageUrl != null && !string.Equals(item.profileImageUrl, string.Empty)) {
			StartCoroutine(Utilities.FetchNetworkImage(item.profileImageUrl, delegate(Sprite theSprite) {
				// The cell may have been reused for another row before the download finishes; the
				// row check stops a late image from landing on the wrong user.
				if (theSprite != null && cell.row == row) {
					cell.profileImage.sprite = theSprite;
				}
			}, "/images/profile_images/"));
		}

		// user name
		cell.userName.text = item.name;

		// business badge
		if (item.userType == 0) {
			cell.userType.gameObject.SetActive(false);
		} else {
			cell.userType.gameObject.SetActive(true);
			cell.userType.sprite = Utilities.Instance.GetSmallBusinessSprite();
		}

		// add friend button
		CanvasGroup friendButtonGroup = cell.requestFriendButton.gameObject.GetComponent<CanvasGroup>();
		if (item.isAllowFriendRequest) {
			friendButtonGroup.alpha = 1;
			friendButtonGroup.interactable = true;
			friendButtonGroup.blocksRaycasts = true;
		} else {
			friendButtonGroup.alpha = 0;
			friendButtonGroup.interactable = false;
			friendButtonGroup.blocksRaycasts = false;
		}

		// Reused cells keep their old listeners, so they are removed first; otherwise one tap
		// would act on every row the cell has shown.
		cell.requestFriendButton.onClick.RemoveAllListeners();
		cell.requestFriendButton.onClick.AddListener(() => RequestFriend(row, cell.requestFriendButton));
			
		cell.button.onClick.RemoveAllListeners();
		cell.button.onClick.AddListener(() => GoToProfile(row));
	}

	private void EnableInteract(CanvasGroup group, bool enabled) {
		if (group == null) {
			return;
		}
		group.interactable = enabled;
		group.blocksRaycasts = enabled;
	}

	/// <summary>
	/// Loads the next page when the load-more cell becomes visible, unless a load is already
	/// running or the current page is the last one. Results go through ReceiveJSON, so they are
	/// appended.
	/// </summary>
	public void TableViewCellVisibilityChanged(int row, bool isVisible)
	{
		TableViewCell cell = this._tableView.GetCellAtRow(row);
		if (cell != null) {
			Type type = cell.GetType();
			if (type == typeof(LoadMoreCell)) {
				if (isVisible) {
					((LoadMoreCell)cell).NotifyBecameVisible();
					TableViewStates styleViewStates = this._tableViewState;
					// only load more data once
					if (!styleViewStates.isLoading && styleViewStates.currentPage != (styleViewStates.numberOfPages - 1)) {
						Debug.Log("Loading more...");
						styleViewStates.isLoading = true;
						styleViewStates.nextPage = styleViewStates.currentPage + 1;
						GetDataFromServer(this._index, this.searchText, this.ReceiveJSON);
					}
				} else {
					((LoadMoreCell)cell).NotifyBecameInvisible();
				}
			}
		}
	}

	/// <summary>
	/// Pull-to-refresh in two steps: scrolling below RELOAD_Y_OFFSET arms the trigger, and
	/// returning to a rounded scrollY of 0 fires it. Because _didGetContentRange is cleared, the
	/// response empties the list before ReceiveJSON adds page 0.
	/// </summary>
	public void TableViewScrollYChanged(float yPos)
	{
		if (this._tableView != null) {
			if (_didTriggerSlideToReload && Mathf.Round(_tableView.scrollY) == 0) {
				_didTriggerSlideToReload = false;
				
				// we should run reload function
				Debug.Log("Start reloading from slide");
				Spinner.Instance.Show();
				_didGetContentRange = false;
				_tableViewState.nextPage = 0;
				GetDataFromServer(this._index, searchText, this.ReceiveJSON);
			} else if (this._tableView.scrollY < RELOAD_Y_OFFSET && !_didTriggerSlideToReload) {
				Debug.Log("Triggered slide to reload");
				_didTriggerSlideToReload = true;
			}
		}
	}

	/// <summary>
	/// Appends one page to _itemList. A null json, as passed after a failed request, leaves the
	/// list and table unchanged.
	/// </summary>
	public void ReceiveJSON(JSONNode json, int index) {
		if (json == null) {
			return;
		}
		
		// Parse JSON
		int count = json.Count;
		for (int i = 0; i < count; i++) {
			// set new value
			SPFriendItem groupObj = FriendListItem.CreateFriendItem(json[i]);

			_itemList.Add(groupObj);
		}

		//Reload the TableView
		this._tableView.ReloadData();
	}

	public void BackButtonTapped() {
		navigationController.PopGameObject();
	}

	/// <summary>
	/// Unlike ReceiveJSON, this replaces the whole list with the given results instead of appending
	/// them.
	/// </summary>
	public void ReceiveSearchResult(JSONNode json, int index) {
		if (json == null) {
			return;
		}
		
		// set new value
		_itemList.Clear ();
		
		// Parse JSON
		int count = json.Count;
		for (int i = 0; i < count; i++) {
			// set new value
			SPFriendItem groupObj = FriendListItem.CreateFriendItem(json[i]);

			_itemList.Add(groupObj);
		}

		// Reload the TableView
		this._tableView.ReloadData();
	}

	/// <summary>
	/// The query stays in searchText so later pages use the same filter and are appended; a new
	/// search starts a fresh list from page 0.
	/// </summary>
	private void Search(string text) {
		// The spinner shown here is hidden at the end of GetDataFromServer's response callback.
		Spinner.Instance.Show ();
		searchText = text;
		_didGetContentRange = false;
		_tableViewState.nextPage = 0;
		GetDataFromServer(this._index, text, this.ReceiveJSON);
	}

	/// <summary>
	/// Sends a friend request for the user at row. The item is captured before the asynchronous
	/// steps, so the request targets that user even if the list changes meanwhile. A row outside
	/// _itemList makes the List indexer throw.
	/// </summary>
	public void RequestFriend(int theRow, Button button) {
		int row = theRow;
		SPFriendItem item = _itemList[row];

		Spinner.Instance.Show();
		
		StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) => {

			if (isConnected) {
				
				string requestPath = "https://api.social-backend.example/platform/peeppop/1.0/users/" + item.userId + "/friend_request";
	
				RestStore.Instance.SendJSONRequest(requestPath, BestHTTP.HTTPMethods.Post, null, null, delegate(BestHTTP.HTTPRequest request, BestHTTP.HTTPResponse response) {     
	                Main mainInstance = FindObjectOfType<Main>();
	                bool noRequestError = mainInstance.HandleRequestError(request, response, true);
	                if (noRequestError) {
	                    // Hides the add-friend button on the next reload, because
	                    // RefreshCellContentFromItem reads this flag.
	                    item.isAllowFriendRequest = false;
						_tableView.ReloadData();
	                }
	
	                Spinner.Instance.Hide();
	            }); 
			}
			else 
			{
				Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"));
				// reset loading flag
				_tableViewState.isLoading = false;
				
				Spinner.Instance.Hide();
			}
			
		}));
	}

	/// <summary>
	/// Opens the profile screen for the row's item and copies its fields into the panel once the
	/// prefab has been instantiated.
	/// </summary>
	public void GoToProfile (int theRow) { 
		int row = theRow;
		SPFriendItem item = _itemList[row];

		navigationController.PushGameObject("Prefabs/UserProfile", true, null, delegate(GameObject gObject) {
			UserProfilePanel userProfilePanel = gObject.GetComponent<UserProfilePanel>();
			userProfilePanel.showAddFriendButton = item.isAllowFriendRequest;
			userProfilePanel.userId = item.userId;
			userProfilePanel.userType = item.userType;
			userProfilePanel.userNameText = item.name;
			userProfilePanel.profileImageUrl = item.profileImageUrl;
			userProfilePanel.item = item;
		});
	}
}

/*
 * Shows a paged list of the user's items from a REST query and lets the user tick entries, then
 * hands the ticked ids to the message panel. On first appearance it requests page 0, reads the
 * total from the Content-Range header to work out the page count, and appends each returned page
 * to _itemList before reloading the table. While pages remain, the table shows one extra load-more
 * row after the items, and that row becoming visible requests the next page. Ticks are stored on
 * the items through cell callbacks, using the row index a cell is given when it becomes visible.
 * Leaving the view aborts any request in flight.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Prinovio;
using UnityEngine.UI;
using BestHTTP;
using SimpleJSON;

public class SelectMessageRecipientViewController : ViewController, ITableViewDataSource
{
	public TableView tableView;
	public MyPopsSimpleCell cellPrefab;
	public LoadMoreCell loadMoreCellPrefab;

	/// <summary>
	/// Paging state: nextPage is the page being requested, currentPage the last page received,
	/// numberOfPages comes from the header, and isLoading keeps load-more requests from
	/// overlapping.
	/// </summary>
	private TableViewStates _tableViewState;
	/// <summary>
	/// Only the latest request is kept, so that leaving the view can abort it.
	/// </summary>
	private HTTPRequest _httpRequest;
	private List<MyPopsItem> _itemList;
	/// <summary>
	/// Set once the Content-Range header has been read; it stops ViewDidAppear from fetching again
	/// and stops later pages from resetting the paging state.
	/// </summary>
	private bool _didGetDataOnViewAppear;
	public MyPopsItem parentMyPopsItem;
	private const int NUM_OF_ITEMS_PER_PAGE = 10;

	private delegate void OnRetrieveDataFromServerDelegate(JSONNode node);
	
	private void Start ()
	{
		// The state and the list are created here, and GetDataFromServer and the data source
		// methods depend on them.
		tableView.dataSource = this;
		tableView.onCellVisibilityChanged.AddListener (TableViewCellVisibilityChanged);
		tableView.onScrollYChanged.AddListener (TableViewScrollYChanged);
		_tableViewState = new TableViewStates ();
		_itemList = new List<MyPopsItem> ();
	}

	private void Update ()
	{
		
		if (Input.GetKeyDown (KeyCode.Escape)) {
			GoBack ();
		}
	}

	public override void ViewDidAppear ()
	{
		base.ViewDidAppear ();
		// Returning to this view after a successful first load keeps the list already loaded,
		// including its ticks.
		if (!_didGetDataOnViewAppear) {
			Spinner.ShowStatic (true);
			GetDataFromServer(OnRetrieveDataFromServer);
		}
	}

	public override void ViewWillDisappear ()
	{
		base.ViewWillDisappear ();
		if (_httpRequest != null) {
			_httpRequest.Abort ();
			_httpRequest = null;
		}
	}
	private void GetDataFromServer (OnRetrieveDataFromServerDelegate theDelegate)
	{
		int top = NUM_OF_ITEMS_PER_PAGE;
		// For example, nextPage 2 gives skip 20 and top 10, so items 21 to 30 are requested.
		int skip = _tableViewState.nextPage * NUM_OF_ITEMS_PER_PAGE;
		string url = "https://api.service.example/app/1.0/pop_overview?" +
			"owner_id=" + PlayerPrefs.GetString ("username") +
			"&$orderby=createddate desc" +
			"&pop_type[in]=" + string.Join (",", Utilities.Instance.validPopTypes.ToArray ()) +
			"&pop_id[ne]=" + parentMyPopsItem.popID +
			"&$top=" + top +
			"&$skip=" + skip
		;
		_httpRequest = RestStore.Instance.SendJSONRequest (url, HTTPMethods.Get, null, null, (HTTPRequest request,HTTPResponse response) => {

			JSONNode itemArray = null;
         
			if (!HTTPStatus.IsError (request, response)) {
				string responseString = response.DataAsText;
				itemArray = JSON.Parse (responseString).AsArray;
				_tableViewState.shouldGetPops = false;
				// Only the first successful response resets the paging state; later pages just
				// append.
				if (!_didGetDataOnViewAppear) {
					List<string> rangeHeaders = response.GetHeaderValues ("Content-Range");
					if (rangeHeaders != null && rangeHeaders.Count > 0) {
						string range = rangeHeaders [0];
						// The total is the text after the last slash, so "0-9/23" gives 23, and
						// CeilToInt(2.3) gives 3 pages.
						int total = int.Parse (range.Substring (range.LastIndexOf ("/") + 1));
						var last = Mathf.CeilToInt (total / 10f);
						_tableViewState.numberOfPages = last;
						tableView.scrollY = 0f;
						_tableViewState.currentPage = 0;
						_tableViewState.nextPage = 0;
						_didGetDataOnViewAppear = true;
					}
				}
				// currentPage only advances on success, so after an error the load-more row stays
				// and can trigger a retry.
				_tableViewState.currentPage = _tableViewState.nextPage;
			} else if (request.State != HTTPRequestStates.Aborted) {
				// Aborted requests come from leaving the view, so they show no popup.
				Popup.ShowWithOneButton (HTTPStatus.GetErrorDescription (request, response), null, "Close");

			}
			// The callback runs on both success and error; on error it gets null, which only hides
			// the spinner.
			_tableViewState.isLoading = false;
			if (theDelegate != null) {
				theDelegate (itemArray);
			}
		}, 0, true);
	}

	private void OnRetrieveDataFromServer (JSONNode node)
	{
		if (node == null) {
			Spinner.HideStatic ();
			return;
		}
		int count = node.Count;
		for (int i = 0; i < count; i++) {
			// Each page is appended, so the row index of an item never changes.
			_itemList.Add (MyPopsItem.CreateFromJSONNode (node [i]));
		}
		tableView.ReloadData ();
       
		Spinner.HideStatic ();
	}
    
	#region BUTTON_LISTENER
	public void BackButtonTapped ()
	{
		GoBack ();
	}

	private void GoBack ()
	{
		if (_httpRequest != null) {
			_httpRequest.Abort ();
			_httpRequest = null;
		}
       
		Spinner.HideStatic ();
		navigationController.PopGameObject (true);
		
	}
	
	#endregion
	public void NextButtonTapped ()
	{
		// The ids are collected once the panel is loaded, across every page loaded so far.
		navigationController.PushGameObject ("Prefabs/SendMessagePanel", true, null, (GameObject theGameObject) => {
			if (theGameObject != null) {
				EnterPopDetailsViewController vc = theGameObject.GetComponent<EnterPopDetailsViewController> ();
				vc.Init (parentMyPopsItem);
				List<string> list = new List<string> ();
				foreach (MyPopsItem item in _itemList) {
					if (item.isChecked) {
						list.Add (item.popID);
					}
				}
				vc.SelectedPopIdListForMessageRecipient = list;
				
			}

		});
	}

	#region ITableViewDataSource implementation

	public int GetNumberOfRowsForTableView (TableView tableView)
	{
         // For example, 10 items, 3 pages and currentPage 0 give 11 rows, and the last row is the
         // load-more cell.
         if (_itemList.Count > 0 && _tableViewState.numberOfPages > 1 && _tableViewState.currentPage < _tableViewState.numberOfPages - 1) {
			return _itemList.Count + 1;
		}
		return _itemList.Count;
    }

	public float GetHeightForRowInTableView (TableView tableView, int row)
	{
		// The row at index _itemList.Count is the load-more row.
		if (_tableViewState.currentPage < _tableViewState.numberOfPages - 1 && row == _itemList.Count) {
			return ((RectTransform)loadMoreCellPrefab.transform).rect.height;
  		}
		return ((RectTransform)cellPrefab.transform).rect.height;
	}

	public TableViewCell GetCellForRowInTableView (TableView tableView, int row)
	{
		TableViewCell cell = null;	
		if (_tableViewState.currentPage < _tableViewState.numberOfPages - 1 && row == _itemList.Count) {
			cell = tableView.GetReusableCell (loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;
			if (cell == null) {
				cell = Instantiate (loadMoreCellPrefab) as LoadMoreCell;
				cell.name = "LoadMoreCell";
			}
		} else {
			cell = tableView.GetReusableCell (cellPrefab.reuseIdentifier) as MyPopsSimpleCell;
			if (cell == null) {
				// Listeners are only added when a cell is created, so reused cells are not
				// subscribed twice.
				cell = Instantiate (cellPrefab) as MyPopsSimpleCell;
				((MyPopsSimpleCell)cell).onThumbnailTappedDelegate += OnMyPopsCellThumbnailTapped;
				((MyPopsSimpleCell)cell).onMainButtonTappedDelegate += OnMyPopsCellMainButtonTappedDelegate;
			}
		}
		return cell;
	}

	#endregion

	public void OnButtonClicked ()
	{}

	#region PRIVATE

	public void TableViewCellVisibilityChanged (int row, bool isVisible)
	{
		TableViewCell cell = tableView.GetCellAtRow (row);
		
		if (cell != null) {
           
			// Load more cell
			if (cell is LoadMoreCell) {
				//	trigger next load
               
				if (isVisible) {
					((LoadMoreCell)cell).NotifyBecameVisible ();
					// nextPage is set before the request because GetDataFromServer derives skip
					// from it.
					if (!_tableViewState.isLoading && _tableViewState.currentPage != _tableViewState.numberOfPages - 1) {
						Debug.Log ("Loading more...");
						_tableViewState.isLoading = true;
						_tableViewState.nextPage = _tableViewState.currentPage + 1;
						GetDataFromServer(OnRetrieveDataFromServer);
					}
				} else {
					((LoadMoreCell)cell).NotifyBecameInvisible ();
				}
			} else if (cell is MyPopsSimpleCell) {
				// The row is stored on the cell so that the tap handlers can find the matching
				// item.
				if (isVisible) {
					((MyPopsSimpleCell)cell).RefreshContent (_itemList [row]);
					((MyPopsSimpleCell)cell).row = row;
				}
			
			}
		}
	}

	public void TableViewScrollYChanged (float yPos)
	{
	}

	public void OnMyPopsCellThumbnailTapped (MyPopsSimpleCell cell)
	{
		int index = cell.row;
		// The bounds check covers a cell whose row is outside the loaded list.
		if (index < _itemList.Count) {
			MyPopsItem item = _itemList [index];
			if (item != null) {
				JSONNode node = item.json;
				PushFullSizeImagePanel (node);
			}
		}
	}

	private void PushFullSizeImagePanel (JSONNode popNode)
	{
		string fileUrlValue = Global.GetPopImageUrl (popNode);
		// The image panel is pushed only when the item has an image URL.
		if (fileUrlValue != null && !fileUrlValue.Equals (string.Empty)) {
			navigationController.PushGameObject ("Prefabs/FullSizeImagePanel", true, null, (GameObject theGameObject) => {
				if (theGameObject != null) {
					FullSizeImageViewController vc = theGameObject.GetComponent<FullSizeImageViewController> ();
					if (vc != null) {
						vc.imageUrl = fileUrlValue;
					}
				}
			});
		}
	}

	public void OnMyPopsCellMainButtonTappedDelegate (MyPopsSimpleCell cell, bool isChecked)
	{
		int index = cell.row;
		if (index < _itemList.Count) {
			var item = _itemList [index];
			// The tick is kept on the item rather than the cell, so it survives cell reuse and is
			// read by NextButtonTapped.
			item.isChecked = isChecked;
		}
	}
	#endregion
}

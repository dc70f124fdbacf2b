/*
 * Shows a scrollable list of predefined tags fetched from a REST endpoint and opens a
 * search-result screen for a tag picked from the list or typed into the search field. When the
 * view appears, or the app resumes while its CanvasGroup is visible, GetPredefineTagsCount first
 * asks for one row only to read the total from the Content-Range header. It then resets the list
 * and page state and calls GetPredefineTags to fill _itemLists. The TableView pulls rows through
 * the ITableViewDataSource methods, and a visible load-more cell advances the page and fetches
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using LitJson;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Prinovio;

public class SearchTagViewController : ListViewDownloader, ITableViewDataSource
{
	public GameObject tableViewGameObject;
	public TagCell cellPrefab;
	private TableView _tableView;
	/// <summary>
	/// Running count of TagCell instances created, used only to give each new instance a distinct
	/// name.
	/// </summary>
	private int _numInstancesCreateds;
	/// <summary>
	/// Index given to the next newly created TagCell. It follows creation order, not row numbers,
	/// because reused cells keep the index they were created with.
	/// </summary>
	private int _cellIndexes;

	private TableViewStates _tableViewStates;
	private List<TagItem> _itemLists;

	/// <summary>
	/// Page size, used only to turn the server's total count into a page count.
	/// </summary>
	private const int NUM_OF_ITEMS_PER_PAGE = 5;
	public delegate void OnDiscoverPopsRequestFinishedDelegate(JSONNode result, int index);

	private HTTPRequest _discoverRequest;

	public InputField searchField;


    private bool _clicked;
    private bool _atTop = true;

	/// <summary>
	/// UpdateSelectedTag reads the keys as int and the values as TagItem.
	/// </summary>
	Hashtable selectedItems = new Hashtable();

	/// <summary>
	/// Loads the DiscoverPanelV4 prefab from Resources, instantiates it and returns its
	/// DiscoverViewController. It returns null when the prefab, the instance or the component is
	/// not found.
	/// </summary>
	public static DiscoverViewController Create()
	{
		GameObject discoverPanelTemplateResource = Resources.Load("Prefabs/DiscoverPanelV4") as GameObject;
		if (discoverPanelTemplateResource != null)
		{
			GameObject discoverPanel = GameObject.Instantiate(discoverPanelTemplateResource);
			if (discoverPanel != null)
			{
				DiscoverViewController controller = discoverPanel.GetComponent<DiscoverViewController>();
				if (controller != null)
				{
					return controller;
				}
			}
		}

		return null;
	}

	// Use this for initialization
	void Awake ()
	{
		_cellIndexes = 0;
		_tableViewStates = new TableViewStates();	

		int viewsInitiated = 0;

		Image popBackground = tableViewGameObject.GetComponent<Image>();
		CanvasGroup group = tableViewGameObject.GetComponent<CanvasGroup>();

		TableView tableView = tableViewGameObject.GetComponentInChildren<TableView>();
		// The table gets this controller as its data source and the visibility listener here,
		// before it asks for any rows; the load-more path depends on that visibility event.
		tableView.dataSource = this;
		tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
		_tableView = tableView;

		_numInstancesCreateds = 0;

		_cellIndexes = 0;
		_tableViewStates = new TableViewStates();	
		viewsInitiated += 1;

		_itemLists = new List<TagItem>();

		// Ending an edit in the field, on submit or on loss of focus, searches for the field's
		// whole text.
		searchField.onEndEdit.AddListener((string arg) => {
			this.Search(searchField.text);
		});
	}

	// Use this for initialization
	void Start ()
	{
	}

	void Update()
	{
		// Detect if phone's BACK button has been tapped
		if (Input.GetKeyDown(KeyCode.Escape)) {
			if (Spinner.Instance.IsShowing()) {
				// Spinner is showing - meaning there's an active Web request.
				// Let the Web request code handle the next step and don't do anything here.
			} else {
				navigationController.PopGameObject(true);
			}
		}
	}

	void Search(string tagName)
	{
		// Main is looked up on each search. tagValue is set on the pushed SearchResult through the
		// callback rather than passed to the push call itself.
		Main main = GameObject.FindObjectOfType<Main>();
		main.navigationController.PushGameObject("Prefabs/SearchResult", true, null, (GameObject gameObject) =>
		{
			SearchResult searchResult = gameObject.GetComponent<SearchResult>();
			searchResult.tagValue = tagName;
		});
	}

    public override void ViewWillAppear()
    {
        base.ViewWillAppear();
    }

    public override void ViewDidAppear()
    {
		base.ViewDidAppear();

		GetPredefineTagsCount();
    }

	private void GetPredefineTagsCount()
	{
		// $top=1 keeps the body to a single row, since only the total in the response header is
		// used.
		var uri = "https://api.photoshare.example/cynero/vocabularies?term/label=predefined_tag&$select=text_value&$top=1";
		RestStore.Instance.SendJSONRequest(uri, HTTPMethods.Get, null, null,
			(request, response) =>
			{
				var main = GameObject.FindObjectOfType<Main>();
				if (main.HandleRequestError(request, response, true))
				{
					List<string> contentRange = response.GetHeaderValues("Content-Range");
					if(contentRange != null && contentRange.Count>0){
						string value = contentRange[0];
						// The total is whatever follows the last slash. A value ending in "/23"
						// gives 23, and CeilToInt(23 / 5f) gives 5 pages; a non-numeric tail makes
						// int.Parse throw.
						int slashIndex = value.LastIndexOf("/");
						string slashIndexString = value.Substring(slashIndex+1);
						int count = int.Parse(slashIndexString);
						int totalPage = Mathf.CeilToInt(count / (float)NUM_OF_ITEMS_PER_PAGE);
						_tableViewStates.numberOfPages = totalPage;
						Spinner.Instance.Show ();

						_tableView.scrollY = 100;
						// Clearing and reloading before the fetch empties the table and starts
						// again at page 0, so the new items do not land after a stale list.
						_itemLists.Clear();
						_tableView.ReloadData();
						_tableViewStates.currentPage = 0;
						GetPredefineTags();
					}
				}else{
					Spinner.Instance.Hide();
				}
			}, 0, true
		);

	}

	private void GetPredefineTags()
	{
		var uri = "https://api.photoshare.example/cynero/vocabularies?term/label=predefined_tag&$select=text_value";

		RestStore.Instance.SendJSONRequest(uri, HTTPMethods.Get, null, null,
			(request, response) =>
			{
				if (response != null) Debug.Log(response.DataAsText);
				var main = GameObject.FindObjectOfType<Main>();

				JSONNode jsonResult = null;
				if (main.HandleRequestError(request, response, true))
				{
					string content = response.DataAsText;
					// The body must be a JSON array of objects that each hold text_value. Each one
					// becomes a TagItem appended after any existing items.
					jsonResult = JSONNode.Parse(content).AsArray;

					int itemCount = jsonResult.Count;
					for (int i = 0; i < itemCount; i++)
					{
						TagItem tagItem = new TagItem();
						tagItem.textValue = jsonResult[i].AsObject["text_value"].Value;

						_itemLists.Add(tagItem);
					}

					_tableView.ReloadData();
				}

				// The spinner is hidden whether or not the request succeeded.
				Spinner.Instance.Hide();

			}, 0, true
		);

	}

	public void BackButtonTapped()
	{
		navigationController.PopGameObject(true);
	}

	public void ShouldRefreshAll () 
	{
		_tableViewStates.shouldGetPops = true;
	}

	void OnApplicationPause(bool pause) 
	{
		if (pause) 
		{
			Debug.Log("OnApplicationPause background"); 
		} 
		else 
		{
			Debug.Log("OnApplicationPause foreground");
			// Resuming always marks the list for refresh. The refetch happens only while this
			// panel's CanvasGroup has alpha above zero.
			ShouldRefreshAll();
			if (GetComponent<CanvasGroup>().alpha > 0f)
			{
				
				if (_tableViewStates.shouldGetPops)
				{
					Spinner.Instance.Show(); Debug.Log("OnApplicationPause Discover is active"); 
					GetPredefineTagsCount();
				}
			}
			else
			{
				Debug.Log("OnApplicationPause Discover not active"); 
			}
		}
	}

	public int GetNumberOfRowsForTableView (TableView tableView)
	{
		return _itemLists.Count;
	}

	public float GetHeightForRowInTableView (TableView tableView, int row)
	{
		return 150;
	}

	public TableViewCell GetCellForRowInTableView (TableView tableView, int row)
	{
		TableViewCell cell = null;

		var tableViewStates = _tableViewStates;
		// The row just past the last item gets a load-more cell while pages remain. Every other
		// row gets a TagCell bound to _itemLists[row].
		if (
			(tableViewStates.currentPage < tableViewStates.numberOfPages)
			&& ((row == (_itemLists.Count)))
		)
		{
			cell = tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;
			if (cell == null)
			{
				cell = Instantiate(loadMoreCellPrefab);
				cell.name = "LoadMoreCell";
			}
		}
		else
		{
			cell = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as TagCell;
			if (cell == null)
			{
				int numInstancesCreated = _numInstancesCreateds;
				int currentIndex = _cellIndexes;

				cell = Instantiate(cellPrefab) as TagCell;
				// The counter is pre-incremented, so the first cell created is named
				// "VisibleCounterCellInstance_1" and gets index 0.
				cell.name = "VisibleCounterCellInstance_" + ++numInstancesCreated;
				((TagCell)cell).selectable = false;
				((TagCell)cell).index = currentIndex;
				++currentIndex;
				_numInstancesCreateds = numInstancesCreated;
				_cellIndexes = currentIndex;
			}
			
			RefreshCellContentFromItem((TagCell)cell, _itemLists[row], row);
		}
		return cell;
		
	}

	private void RefreshCellContentFromItem(TagCell cell, TagItem item, int row)
	{
		if (item == null)
		{
			return;
		}	

		cell.tagName.text = item.textValue;
		// Asks Unity to unload unreferenced assets on every cell refresh.
		Resources.UnloadUnusedAssets();

		int theRow = row;
		if(cell.button != null){
			// Cells are reused for different rows, so old listeners are removed first; otherwise
			// one tap would also search the tags of rows the cell showed earlier. A tap searches
			// the label's text as it reads at that moment.
			cell.button.onClick.RemoveAllListeners();
			cell.button.onClick.AddListener(()=> {
				OnButtonClicked(theRow, (cell.tagName).text);
			});
		}
	}

	public void OnButtonClicked(int index, string tagName)
	{
		this.Search(tagName);
	}

	public void TableViewCellVisibilityChanged (int row, bool isVisible)
	{
		TableViewCell cell = (TableViewCell)_tableView.GetCellAtRow(row);

		if (cell != null)
		{
			// The check is an exact type match, so subclasses of LoadMoreCell are not handled
			// here.
			if (cell.GetType () == typeof(LoadMoreCell))
			{
				if (isVisible) 
				{
					LoadMoreCell _cell = (LoadMoreCell)cell;
					_cell.NotifyBecameVisible();
					TableViewStates tableViewStates = _tableViewStates;
					// Loading more is skipped while a load is in flight or when currentPage is
					// already the last index. With 5 pages, only pages 0 to 3 can advance.
					if (!tableViewStates.isLoading && (tableViewStates.currentPage != tableViewStates.numberOfPages - 1))
					{
						Debug.Log("Loading more...");

						tableViewStates.isLoading = true;
						tableViewStates.currentPage++;

						GetPredefineTags();
					}
				}
				else
				{
					LoadMoreCell _cell = (LoadMoreCell)cell;
					_cell.NotifyBecameInvisible();
				}
			}
		}
	}

	private void UpdateSelectedTag()
	{
		string tempTagString = null;
		// Every selected item's text is joined with a trailing comma, in Hashtable order, so "a"
		// and "b" give "a,b,". With nothing selected the field text is set to null.
		foreach (int key in selectedItems.Keys)
		{
			TagItem item = (TagItem)selectedItems[key];
			tempTagString += item.textValue + ",";
		}

		searchField.text = tempTagString;
	}

	private void EnableInteract(CanvasGroup group, bool enabled)
	{
		// A null group is ignored. Otherwise interaction and raycast blocking switch together, so
		// a disabled group neither reacts to touches nor intercepts them.
		if (group == null) { return; }
		group.interactable = enabled;

		group.blocksRaycasts = enabled;
	}

	public void OnValueChanged(Vector2 pos)
	{
	}
}

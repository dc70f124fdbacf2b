/*
 * Shows one user's profile header and a paged list of that user's pops, fetched ten at a time from
 * a REST endpoint into a TableView that this class feeds as its data source. ViewDidAppear fills
 * the header and asks for the first page. The first successful response carrying a Content-Range
 * header sets the page count and resets the list, and later pages are appended to listItem. A
 * trailing load-more row requests the next page when it scrolls into view. Tapping an accessible
 * cell fetches that pop and opens its detail, and aer holds that request so the back button can
 * abort it.
 */
using BestHTTP;
using SimpleJSON;
using System;
using System.Collections.Generic;
using Prinovio;
using UnityEngine;
using UnityEngine.UI;

public class UserProfilePanel : ListViewDownloader, ITableViewDataSource {
  private const int NUM_OF_ITEMS_PER_PAGE = 10;
  public string userId;
  public int userType;
  public string userNameText;
  public string profileImageUrl;
  public DiscoverCell cellPrefab;
  public TableView tableView;
  private int _numInstancesCreateds;
  private int _cellIndexes;
  private Sprite _defaultProfilePicSprite;
  public Image profileImage;
  public Image userTypeImage;
  public Text userName;
  public Text popNumber;
  private TableViewStates tableViewStates;
  public bool showAddFriendButton;
  public Button addFriendButton;
  private bool _clicked;
  public SPFriendItem item;
  /// <summary>
  /// Set once a Content-Range total has been read; while false, the next successful response resets
  /// paging and clears the list before its items are added.
  /// </summary>
  protected bool _didGetContentRange = false;

  /// <summary>
  /// One entry per fetched pop in server order; table row N shows listItem[N], and the load-more
  /// row sits at index listItem.Count.
  /// </summary>
  private List<DiscoverPopItem> listItem = new List<DiscoverPopItem>();

  private void Awake() {
    _defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");

    tableViewStates = new TableViewStates();
    tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
    tableView.onScrollYChanged.AddListener(TableViewScrollYChanged);
    tableView.dataSource = this;
    _didGetContentRange = false;
  }
  private void Update()
  {
    // Escape is the Android back key in Unity; it is ignored while the spinner is up.
    if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
      BackButtonTapped();
    }
  }
  public void BackButtonTapped()
  {
    // Aborts the single-pop request started in OnButtonClicked so it cannot open a detail view
    // after this panel is popped.
    if (aer != null) {
      aer.Abort();
      aer = null;
    }
    Spinner.HideStatic();
    navigationController.PopGameObject();
  }
  public override void ViewDidAppear() {
    base.ViewDidAppear();
    _clicked = false;

    // shouldGetPops is cleared once a page total arrives, so returning from a detail view keeps
    // the loaded list instead of refetching.
    if (tableViewStates.shouldGetPops) {
      Spinner.Instance.Show();

      addFriendButton.gameObject.SetActive(showAddFriendButton);
      // This listener is added on each appearance until the first page of posts has arrived.
      addFriendButton.onClick.AddListener( () => {
        RequestFriend(userId);
      });

      SetUserInfo();
      GetPopOverviewsFromServer(true);
    }
    // Re-enables input that OnButtonClicked turned off before navigating away.
    this.GetComponent<CanvasGroup>().interactable = true;
  }
  ///////////////////////////////////////////////////////////////////////////
  private void GetPopOverviewsFromServer(bool setUserInfo)
  {
    int pageSize = NUM_OF_ITEMS_PER_PAGE;
    // Example: nextPage 2 gives skip 20, so the request returns items 21 to 30.
    int skip = tableViewStates.nextPage * NUM_OF_ITEMS_PER_PAGE;
    string url = "https://api.service.example/app/1.0/pop_overview" +
      "?owner_id=" + userId +
      "&$top=" + pageSize +
      "&$skip=" + skip +
      "&$orderby=createddate desc" +
      "&pop_type[in]=" + String.Join(",", Utilities.Instance.validPopTypes.ToArray());

    RestStore.Instance.SendJSONRequest(url, HTTPMethods.Get, null, null, (request, response) => {
      if (!HTTPStatus.IsError(request, response) &&
          !_didGetContentRange) {
        List<string> res = response.GetHeaderValues("Content-Range");
        if (res != null && res.Count > 0) {
          string r = res[0];
          // For a header ending in "/25", the text after the last slash is 25, and ceil(25 / 10.0)
          // gives 3 pages.
          int slashIndex = r.LastIndexOf("/");
          string number = r.Substring(slashIndex + 1);
          int totalCount = int.Parse(number);
          int numberOfPages = Mathf.CeilToInt(totalCount / (float)NUM_OF_ITEMS_PER_PAGE);
          tableViewStates.numberOfPages = numberOfPages;

          Spinner.Instance.Show();
          tableView.scrollY = 0;
          // The list is emptied here so the page in this same response, appended below by
          // ReceiveJSON, becomes the new first page, also after a pull-to-reload.
          listItem.Clear();
          tableView.ReloadData();

          tableViewStates.currentPage = 0;
          tableViewStates.nextPage = 0;
          if (setUserInfo) {
            popNumber.text = totalCount + "";
          }
          _didGetContentRange = true;
          tableViewStates.shouldGetPops = false;
        }
      }

      if (response != null &&
          response.DataAsText != null) {
        JSONArray jsonArr = JSON.Parse(response.DataAsText).AsArray;
        if (jsonArr != null) {
          // currentPage advances only once a page parses, so a failed page leaves the load-more
          // row in place for another try.
          tableViewStates.currentPage = tableViewStates.nextPage;
        }
        ReceiveJSON(jsonArr);

        if (setUserInfo && jsonArr != null) {
          SetUserInfo(jsonArr);
        }
      }

      // Cleared on success and on failure, so the next time the load-more row becomes visible it
      // can trigger a request again.
      tableViewStates.isLoading = false;
      Spinner.Instance.Hide();
    }, 0, true);
  }

  ///////////////////////////////////////////////////////////////////////////
  public delegate void OnDiscoverPopsRequestFinishedDelegate(JSONNode result);
  ///////////////////////////////////////////////////////////////////////////
  private void SetUserInfo() {
    // userType 1 shows the big business badge; any other value hides it.
    if (this.userType == 1) {
      this.userTypeImage.gameObject.SetActive(true);
      this.userTypeImage.sprite = Utilities.Instance.GetBigBusinessSprite();
    }
    else {
      this.userTypeImage.gameObject.SetActive(false);
    }

    // The placeholder is set first so a failed or slow download still leaves a picture.
    profileImage.sprite = _defaultProfilePicSprite;
    if (profileImageUrl != null && !profileImageUrl.Equals(string.Empty)) {
      StartCoroutine(Utilities.FetchNetworkImage(profileImageUrl, delegate(Sprite theSprite) {
        if (theSprite != null) {
          profileImage.sprite = theSprite;
        }
      }, "/images/profile_images/"));
    }

    this.userName.text = userNameText;
    this.popNumber.text = "0";
  }
  /// <summary>
  /// Refreshes the name and badge from the owner fields of the first pop in a page; an empty page
  /// leaves the header set by SetUserInfo().
  /// </summary>
  private void SetUserInfo(JSONNode jsonNode) {
    if (jsonNode.Count == 0) {
      return;
    }

    JSONNode profile = jsonNode[0];
    var displayName = profile.GetValueAsString(Global.POP_OVERVIEW_OWNER_DISPLAY_NAME_KEY);
    var profileImgUrl = profile.GetValueAsString(Global.POP_OVERVIEW_OWNER_PROFILE_IMAGE_URL_KEY);
    var type = profile.GetValueAsInt(Global.POP_OVERVIEW_OWNER_USER_TYPE_KEY);
    this.userTypeImage.sprite = type == 0 ? null : Utilities.Instance.GetBigBusinessSprite();

    userName.text = displayName;
  }

  /// <summary>
  /// Adds one load-more row while pages remain. Example: 25 items over 3 pages with currentPage 0
  /// and 10 items gives 11 rows, but on page 2 with 25 items gives 25. A single-page list never
  /// gets the extra row.
  /// </summary>
  public int GetNumberOfRowsForTableView(TableView tableView) {
    if (listItem.Count > 0 &&
       tableViewStates.numberOfPages > 1 &&
       tableViewStates.currentPage < tableViewStates.numberOfPages - 1) {
      return listItem.Count + 1;
    }
    else {
      return listItem.Count;
    }
  }

  public float GetHeightForRowInTableView(TableView tableView, int row) {
    // Every row, the load-more row included, takes the pop cell prefab's height.
    return (cellPrefab.transform as RectTransform).rect.height;
  }

  public TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
    TableViewCell result = null;

    // Mirrors the extra-row test in GetNumberOfRowsForTableView; the row just past the last item
    // is the load-more cell.
    if (tableViewStates.currentPage < tableViewStates.numberOfPages - 1 &&
       row == listItem.Count) {
      result = tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;
      if (result == null) {
        result = GameObject.Instantiate(loadMoreCellPrefab);
        result.name = "LoadMoreCell";
      }
    }
    else {
      result = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as DiscoverCell;
      if (result == null) {
        // Only new instances get a name and index, both in creation order, not row order; reused
        // cells keep theirs.
        int numInstancesCreated = _numInstancesCreateds;
        int cellIdex = _cellIndexes;

        result = (DiscoverCell)GameObject.Instantiate(cellPrefab);
        result.name = "VisibleCounterCellInstance_" + (++numInstancesCreated).ToString();
        ((DiscoverCell)result).index = cellIdex;
        ++cellIdex;

        _numInstancesCreateds = numInstancesCreated;
        _cellIndexes = cellIdex;
      }
    }

    return result;
  }

  private void RefreshCellContentFromItem(DiscoverCell cell, DiscoverPopItem item, int row) {
    if (null == item) {
      return;
    }

    // Cells are reused across rows, so every field is rewritten here. Inaccessible pops hide their
    // counts and titles and show the permit image instead.
    cell.row = row;
    cell.viewCount.text = item.viewCount;
    cell.likeCount.text = item.likeCount;
    cell.daysLeftText.text = item.daysLeftCount;
    cell.permitImage.gameObject.SetActive(!item.isAccessible);
    cell.viewCount.enabled = item.isAccessible;
    cell.likeCount.enabled = item.isAccessible;
    cell.daysLeftText.enabled = item.isAccessible;
    cell.viewTitle.enabled = item.isAccessible;
    cell.likeTitle.enabled = item.isAccessible;
    cell.daysLeftTitle.enabled = item.isAccessible;

    Resources.UnloadUnusedAssets();
    if (null != item.popImageUrl) {
      string imageDirectory = "/images/pop_images_new_style/";
      StartCoroutine(cell.SetImage(item.popImageUrl, imageDirectory));
    }
    else
    {
      // Clears the texture so a reused cell does not keep the previous pop's image.
      cell.aspectImage.texture = null;
    }

    cell.SetPopType(item.popType);

    cell.nameText.gameObject.SetActive(false);
    cell.profilePicImage.gameObject.SetActive(false);
    cell.userTypeImage.gameObject.SetActive(false);
    cell.popImageBackground.gameObject.SetActive(false);

    // theRow is captured for the click handler. RemoveAllListeners stops a reused cell from also
    // firing for the row it showed before.
    int theRow = row;
    if (null != cell.button) {
      cell.button.onClick.RemoveAllListeners();
      cell.button.onClick.AddListener(() => OnButtonClicked(theRow));
    }
  }

  /////////////////////////////////////////////////
  public void ReceiveJSON(JSONNode json) {
    // Items are appended, never replaced; clearing happens only in the Content-Range branch of
    // GetPopOverviewsFromServer.
    if (null == json) {
      return;
    }
    int length = json.Count;

    for (int i = 0; i < length; ++i) {
      DiscoverPopItem item = DiscoverPopItem.CreateDiscoverItemFromJson(json[i]);
      listItem.Add(item);
    }

    tableView.ReloadData();
  }

  HTTPRequest aer = null;

  /////////////////////////////////////////////////
  public void OnButtonClicked(int index) {
    // _clicked and the disabled CanvasGroup block further taps until the request ends, the popup
    // closes, or the view reappears.
    if (_clicked) {
      return;
    }
    _clicked = true;
    this.GetComponent<CanvasGroup>().interactable = false;

    Main main = Camera.main.GetComponent<Main>();
    string popId = null;
    DiscoverPopItem item = listItem[index];
    popId = item.popID;

    if (!item.isAccessible) {
      // Popup button 1 sends an access request. Either choice unlocks the list again.
      Popup.Alloc().Init(LanguageManager.Instance.Get("NeedPermissionMessage"), LanguageManager.Instance.Get("Cancel"), LanguageManager.Instance.Get("Request"), null, delegate(int index2) {
        if (index2 == 1) {
          main.RequestPopAccess(item.popID);
        }
        _clicked = false;
        this.GetComponent<CanvasGroup>().interactable = true;
      }, true);
      return;
    }
    else {
      if (null != popId) {
        PlayerPrefs.SetString("current_pop_id", popId);
        PlayerPrefs.Save();
      }
      Spinner.ShowStatic(true);

      // aer is kept so BackButtonTapped can abort this request.
      aer = Main.Instance.GetSinglePopFromServer(popId, OnFinishGetSinglePop);
    }
  }

  private void OnFinishGetSinglePop(HTTPRequest request, HTTPResponse response) {
    // An aborted request, from the back button, shows no error; it unlocks the list and hides the spinner.
    if (HTTPStatus.IsAborted(request)) {
      _clicked = false;
      this.GetComponent<CanvasGroup>().interactable = true;
    }
    else if (HTTPStatus.IsError(request, response)) {
      _clicked = false;
      this.GetComponent<CanvasGroup>().interactable = true;
      Popup.ShowWithOneButton(HTTPStatus.GetErrorDescription(request, response), null, "Close");
    }
    else {
      // On success _clicked stays true and the list stays locked until ViewDidAppear resets them
      // when this panel shows again.
      try {
        string jsonStr = response.DataAsText;
        JSONNode json = JSON.Parse(jsonStr);
        Utilities.GoToPopDetail(json, false);
      }
      catch (Exception ex) {
        _clicked = false;
        this.GetComponent<CanvasGroup>().interactable = true;
        Popup.ShowWithOneButton("Parse json error: " + ex.Message, null, "Close");
      }
    }
    Spinner.Instance.Hide();
  }

  public void TableViewCellVisibilityChanged(int row, bool isVisible) {
    TableViewCell cell = tableView.GetCellAtRow(row);
    if (null != cell) {
      if (cell is LoadMoreCell) {
        if (isVisible) {
          ((LoadMoreCell)cell).NotifyBecameVisible();

          // Example: with 3 pages and currentPage 0, this requests page 1. isLoading stops the row
          // from starting a second request while the first is pending.
          if (!tableViewStates.isLoading &&
             tableViewStates.currentPage != tableViewStates.numberOfPages - 1) {
            tableViewStates.isLoading = true;
            tableViewStates.nextPage = tableViewStates.currentPage + 1;
            GetPopOverviewsFromServer(false);
          }
        }
        else {
          ((LoadMoreCell)cell).NotifyBecameInvisible();
        }
      }
      else if (cell is DiscoverCell) {
        if (isVisible) {
          // DiscoverCell rows are always below listItem.Count, so they index straight into
          // listItem.
          RefreshCellContentFromItem((DiscoverCell)cell, listItem[row], row);
        }
      }
    }
  }

  public void TableViewScrollYChanged(float yPos) {
    if (null != tableView) {
      // Pull-to-reload has two steps: dragging above RELOAD_Y_OFFSET arms it, and the reload fires
      // once the view settles back to 0. _didGetContentRange is reset, so the list is cleared and
      // refilled from the first page.
      if (_didTriggerSlideToReload &&
         Mathf.Round(tableView.scrollY) == 0) {
        _didTriggerSlideToReload = false;
        _didGetContentRange = false;
        tableViewStates.nextPage = 0;
        Spinner.Instance.Show();
        GetPopOverviewsFromServer(false);
      }
      else if (tableView.scrollY < RELOAD_Y_OFFSET &&
         !_didTriggerSlideToReload) {
        _didTriggerSlideToReload = true;
      }
    }
  }

  /// <summary>
  /// Checks connectivity before posting the friend request. When Main.HandleRequestError returns
  /// true, the button is hidden and the linked friend item, if any, is marked as not accepting
  /// requests. The spinner is hidden on every path.
  /// </summary>
  public void RequestFriend(string userId) {
    Spinner.Instance.Show();
    StartCoroutine(RestStore.Instance.CheckInternetConnection((isConnected) => {
      if (isConnected) {
        string url = "https://api.service.example/app/1.0/users/" + userId + "/friend_request";

        RestStore.Instance.SendJSONRequest(url, HTTPMethods.Post, null, null, (request, response) => {
          Main main = FindObjectOfType<Main>();
          if (main.HandleRequestError(request, response)) {
            addFriendButton.gameObject.SetActive(false);
            if (item != null) {
              item.isAllowFriendRequest = false;
            }
          }
          Spinner.Instance.Hide();
        }, 0, true);
      }
      else {
        Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
        Spinner.Instance.Hide();
      }
    }));
  }
}

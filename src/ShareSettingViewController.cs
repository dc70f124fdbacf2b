/*
 * Runs a Unity screen that manages who can see a pop, with two segments: users who already have
 * access and users who have asked for it. Showing the view or tapping a segment first checks the
 * internet connection, then asks Main for that segment's list. The JSON reply is turned into
 * ShareSettingItem rows, the TableView is reloaded, and the action buttons are enabled only when
 * rows exist. selectedSegmentControlIndex is the shared state that decides which of the two lists
 * the data-source calls, tick toggles, select-all and the remove, approve and reject actions all
 * work on.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using SimpleJSON;
using System;
using Prinovio;
using UnityEngine.Events;

using BestHTTP;
using LitJson;


public class ShareSettingViewController : ViewController, ITableViewDataSource
{
	public InputField	searchInputField;

	public Sprite		tickSprite;
	public Sprite		nonTickSprite;
	public Sprite 		personalSpriteEn;
	public Sprite 		personalSpriteChi;
	public Sprite 		businessSpriteEn;
	public Sprite 		businessSpriteChi;
	public Texture2D	profileBg;
	public Texture2D	profileMask;
	
	public ShareCellPrefab	m_cellPrefab;
	public TableView		m_tableView;

	public JsonData 		popPopActions;

	public Main.POP_TYPE	popType;

	public Button			cancelButton;
	public Button			selectAllButton;
	public Button			removeButton;
	public Button			addbutton;
	public Button			rejectButton;
	public Button			approveButton;

	public Image			whoHasAccessImage;
	public Image			requestAccessImage;
	public Text				whoHasAccessText;
	public Text				requestAccessText;
	public Sprite			filledSprite;
	public Sprite			emptySprite;

	/// <summary>
	/// 1 selects the request-access list; every list-choosing branch tests only for 1, so 0 or any
	/// other value uses the who-has-access list.
	/// </summary>
	private int selectedSegmentControlIndex;

	public Color			shareTextColor;
	public Color			disableShareTextColor;

	private JSONArray 		_userGroups;
	
	/// <summary>
	/// Both counters advance only when a new cell is instantiated, not when a cell is reused, so
	/// each physical cell keeps one name and one index for its image downloads.
	/// </summary>
	private int 			m_numInstancesCreated = 0;
	private int 			m_index = 0;

	private List<string> 	chosenFriends;

	private int				_userType;

	/// <summary>
	/// Set by the who-has-access reply callback; after that, ViewDidAppear stops refetching.
	/// </summary>
	private bool			_getDataFirstTime;

	private List<ShareSettingItem>	_whoHasAccessItems;
	private List<ShareSettingItem>	_requestAccessItems;
		
	/// <summary>
	/// Handle of the latest Main request, kept so Escape can abort it.
	/// </summary>
	private HTTPRequest		_currentRequest;

	private string			_popId;

	private JSONNode		_popOverview;

	private GameObject		_sharePanel;

	private DownloadManager					_downloadManager;

	private bool 							isShareOnFacebook = true;

	/// <summary>
	/// Setting the overview also caches its pop id, which every fetch and segment tap uses, so it
	/// must be set before the view appears.
	/// </summary>
	public JSONNode PopOverview {
		get {
			return _popOverview;
		}
		set {
			_popOverview = value;

			if (_popOverview != null) {
				_popId = (string)_popOverview[Global.POP_OVERVIEW_POP_ID_KEY];
			}
		}
	}
	
	/// <summary>
	/// Instantiates the SharePanel prefab from Resources on the first read and returns that same
	/// instance afterwards.
	/// </summary>
	private GameObject sharePanel {

		get {
			if (_sharePanel == null) {
				UnityEngine.Object prefab = Resources.Load("Prefabs/SharePanel");
				_sharePanel = (GameObject)GameObject.Instantiate(prefab);
			}

			return _sharePanel;
		}

		set {
			_sharePanel = value;
		}
	}

	/// <summary>
	/// Looks up the scene's DownloadManager once and caches it for the profile image downloads.
	/// </summary>
	protected DownloadManager downloadManager {

		get {
			if (_downloadManager == null) {
				
				_downloadManager = FindObjectOfType<DownloadManager>();
			}

			return _downloadManager;
		}
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		// Fetches the access list on each appearance until the first who-has-access reply has
		// arrived.
		if(!_getDataFirstTime)
			GetWhoHasAccess(_popId);
	}


	void Start ()
	{
		m_tableView.dataSource = this;
		_userType = PlayerPrefs.GetInt("user_type");

		_whoHasAccessItems = new List<ShareSettingItem>();

		_requestAccessItems = new List<ShareSettingItem>();

		// The action buttons stay greyed out and non-interactive until a fetch reports rows.
		EnableAllButton(false);
	}


	public void ShareButtonTapped()
	{
	}

	public int GetNumberOfRowsForTableView(TableView tableView)
	{
		if (selectedSegmentControlIndex == 1) {
			if (_requestAccessItems == null) {
				return 0;
			}
			return _requestAccessItems.Count;
		} else {
			if (_whoHasAccessItems == null) {
				return 0;
			}
			return _whoHasAccessItems.Count;
		}
	}

	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
		// Every row uses the prefab's own rect height.
		return ((m_cellPrefab.transform as RectTransform).rect.height);
	}

	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		ShareCellPrefab cell = tableView.GetReusableCell(m_cellPrefab.reuseIdentifier) as ShareCellPrefab;
		if(cell == null)
		{
			cell = Instantiate(m_cellPrefab);
			cell.name = "VisibleCounterCellInstance_" + (++m_numInstancesCreated);
			cell.index = m_index;
			m_index++;
		}
		
		// Copied into a local so the tick button lambda below keeps this row number.
		int index = row;

		ShareSettingItem item = null;

		if (selectedSegmentControlIndex == 1) {
			item = _requestAccessItems[index];
		} else {
			item = _whoHasAccessItems[index];
		}

		JSONNode entry = item.accessControlEntry;

		JSONNode user = entry["user"];
		if (user != null) {
			JSONNode displayName = user["display_name"];
			if (displayName != null) {
				cell.friendName.text = displayName.Value;
			}
			else {
				cell.friendName.text = string.Empty;
			}
			
			// The mask texture and the first letter of the name act as a placeholder; the letter
			// is hidden only when a profile image URL is found.
			cell.friendRawImage.texture = (Texture)profileMask;
			{
				cell.letter.enabled = true;
				if (cell.friendName.text.Length > 0) {
					cell.letter.text = cell.friendName.text.Substring(0, 1);
				}
				else {
					cell.letter.text = string.Empty;
				}
			}

			JSONNode profile = user["profile_image"];
			if (profile != null) {
				
				JSONNode backgroundImage = null;
				JSONNode file = profile["file"];
				if (file != null) {
					// The URL string is wrapped back into a node, so the null check below decides
					// whether a download starts.
					backgroundImage = file["file_url"].Value;
				}

				if (backgroundImage != null) {
					ListViewDownloader.DownloadImageByPathStatic(cell.friendRawImage, backgroundImage.Value, cell.index, "/images/profile_images/", null, downloadManager);
					
					cell.letter.enabled = false;
				}
			}

			JSONNode type = user["type"];
			// "0" gives the personal badge and black text, "1" the business badge and the share
			// colour; any other value leaves both unchanged.
			if (type != null) {
				string profileType = type.Value;
				if (string.Equals(profileType, "0")) {
					cell.personalBusinessImage.sprite = personalSpriteEn;
					cell.friendName.color = Color.black;

				} else if (string.Equals(profileType, "1")) {
					cell.personalBusinessImage.sprite = businessSpriteEn;
					cell.friendName.color = shareTextColor;
				}
			}
		}

		//share button image
		Image tickButtonImage = cell.tickButtonImage;
		if(tickButtonImage != null)
		{
			if(item.selected)
			{
				tickButtonImage.sprite = tickSprite;
			}
			else
			{
				tickButtonImage.sprite = nonTickSprite;
			}
		}

		//share button
		Button tickButton = cell.tickButton;
		if(tickButton != null)
		{
			// Reused cells still carry the handler of the row they showed before; clearing it
			// stops one tap from toggling several rows.
			tickButton.onClick.RemoveAllListeners();
			tickButton.onClick.AddListener(() => {
				ShareCellTickButtonTapped(index);
			});
		}
		return cell;
	}

	/// <summary>
	/// Flips the row's selection and reloads the table so the tick sprite is redrawn.
	/// </summary>
	private void ShareCellTickButtonTapped (int row)
	{
		List<ShareSettingItem> list = null;
		if (selectedSegmentControlIndex == 1) {
			list = _requestAccessItems;
		} else {
			list = _whoHasAccessItems;
		}
		ShareSettingItem item = list[row];
		item.selected = !item.selected;

		m_tableView.ReloadData();
	}
	
	public void TableViewCellVisibilityChanged(int row, bool isVisible)
	{
		if(isVisible)
		{
			ShareCellPrefab cell = (ShareCellPrefab) m_tableView.GetCellAtRow(row);
			cell.NotifyBecameVisible();
		}
	}

	public void TableViewDidSelectRow(int index)
	{
		
	}

	/// <summary>
	/// Parameterless overload so UI events can trigger a refetch of the cached pop.
	/// </summary>
	public void GetWhoHasAccess() {
		GetWhoHasAccess(_popId);
	}

	void GetWhoHasAccess (string popId)
	{
		Spinner.ShowStatic(true);

		// The request is sent only when the check reports a connection; otherwise an offline popup
		// is shown and the spinner is hidden.
		StartCoroutine (RestStore.Instance.CheckInternetConnection ((bool isConnected) => {

			if (isConnected) {

				_currentRequest = Main.Instance.GetWhoHasAccessList (popId, (theReq, theResp) => {
					
					_getDataFirstTime = true;
					
					// The list is cleared inside the callback, so the old rows stay visible until
					// the reply arrives.
					_whoHasAccessItems.Clear();

					string responseStr  = theResp.DataAsText;

					JSONArray list = JSONNode.Parse(responseStr).AsArray;
				
					if (list != null) {

						string username = PlayerPrefs.GetString("username");

						// Entries with no user or no username are dropped, as is the entry whose
						// username matches the one stored in PlayerPrefs. For example, three
						// entries where one is the current user give two rows.
						foreach (JSONClass entry in list) {

							JSONNode user = entry["user"];
							if (user != null) {
	
								JSONNode displayNameNode = user["username"];
								if (displayNameNode != null) {
									string name = displayNameNode.Value;
									
									// Do not show myself
									if (!string.Equals(username, name)) {
										ShareSettingItem item = new ShareSettingItem();
										item.accessControlEntry = entry;
										item.selected = false;
										_whoHasAccessItems.Add(item);
									}
								}
							}


						}
					
						m_tableView.ReloadData();
					}

					// Remove and select-all become usable only if at least one other user has
					// access.
					EnableButtonSet(_whoHasAccessItems.Count > 0);
				});
			}
			else {
				Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"),
				                   LanguageManager.Instance.Get("Close"),
				                   null, null,
				                   null,
				                   true);
				
				Spinner.Instance.Hide();
			}
		}));
	}

	void GetRequestAccess (string popId)
	{
		Spinner.ShowStatic(true);
		
		StartCoroutine (RestStore.Instance.CheckInternetConnection ((bool isConnected) => {
			
			if (isConnected) {
				_currentRequest = Main.Instance.GetRequestAccessList (popId, (theReq, theResp) => {
					
					
					_requestAccessItems.Clear();

					string responseStr  = theResp.DataAsText;
					
					JSONArray list = JSONNode.Parse(responseStr).AsArray;
					// Enables the buttons as soon as the parsed array is non-empty; the call after
					// the loop repeats this using the count of rows actually added.
					EnableButtonSet(list != null && list.Count > 0);

					if (list != null) {
						
						foreach (JSONClass entry in list) {
							ShareSettingItem item = new ShareSettingItem();
							item.accessControlEntry = entry;
							item.selected = false;
							
							_requestAccessItems.Add(item);
						}
						
						m_tableView.ReloadData();
					}
					
					EnableButtonSet(_requestAccessItems.Count > 0);
				});
			}
			else {
				Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"),
				                   LanguageManager.Instance.Get("Close"),
				                   null, null,
				                   null,
				                   true);
				Spinner.Instance.Hide();
			}
		}));
	}

	public void WhoHasAccessSegmentControlButtonTapped ()
	{
		// Tapping the segment that is already active does nothing, which avoids a redundant fetch.
		if (selectedSegmentControlIndex != 0) {
			selectedSegmentControlIndex = 0;

			// The who-has-access segment shows remove and add; approve and reject belong to the
			// request segment.
			removeButton.gameObject.SetActive(true);
			addbutton.gameObject.SetActive(true);
			approveButton.gameObject.SetActive(false);
			rejectButton.gameObject.SetActive(false);

			whoHasAccessImage.sprite = filledSprite;
			requestAccessImage.sprite = emptySprite;
			whoHasAccessText.color = Color.white;
			requestAccessText.color = shareTextColor;

			GetWhoHasAccess (_popId);
		}
	}

	public void RequestAccessSegmentControlButtonTapped ()
	{
		if (selectedSegmentControlIndex != 1) {
			selectedSegmentControlIndex = 1;

			removeButton.gameObject.SetActive(false);
			addbutton.gameObject.SetActive(false);
			approveButton.gameObject.SetActive(true);
			rejectButton.gameObject.SetActive(true);

			whoHasAccessImage.sprite = emptySprite;
			requestAccessImage.sprite = filledSprite;
			whoHasAccessText.color = shareTextColor;
			requestAccessText.color = Color.white;

			GetRequestAccess (_popId);
		}
	}

	public void CancelButtonTapped ()
	{
		navigationController.PopGameObject (true);
	}

	/// <summary>
	/// Ticks every row of the current segment, then reloads the table so all the tick sprites
	/// update.
	/// </summary>
	public void SelectAllButtonTapped ()
	{
		if (selectedSegmentControlIndex == 1) {
			foreach (ShareSettingItem item in _requestAccessItems)
			{
				item.selected = true;
			}
		} else {
			foreach (ShareSettingItem item in _whoHasAccessItems)
			{
				item.selected = true;
			}
		}

		m_tableView.ReloadData();
	}

	public void RemoveButtonTapped ()
	{
		List <ShareSettingItem> items = GetSelectedItemList ();
		
		Main main = FindObjectOfType<Main> ();
		// The who-has-access list is refetched only when the revoke callback gets a non-null
		// response.
		main.RevokeAccess (items, (theReq, theResp) => {
			if (theResp != null) {
				GetWhoHasAccess (_popId);
			}
		});
	}

	public void AddButtonTapped ()
	{
		// Opens the SharePanel in grant-access mode and hands it the same list object that backs
		// this table, so the panel sees the current access rows.
		navigationController.PushGameObject ("Prefabs/SharePanel", true, null, gameObject => {

			ShareViewController shareViewController = gameObject.GetComponent<ShareViewController> ();
			shareViewController.shareViewControllerMode = ShareViewController.SHARE_VIEW_CONTROLLER_MODE.GRANT_ACCESS;
			shareViewController.popOverview = PopOverview;
			shareViewController.whoHasAccessItems = _whoHasAccessItems;
		});
	}

	public void RejectButtonTapped ()
	{
		
		List <ShareSettingItem> items = GetSelectedItemList ();
		
		Main main = FindObjectOfType<Main> ();

		// A non-null response refetches the request list so handled requests drop out.
		main.RejectAccessRequest (items, (theReq, theResp) => {
			if (theResp != null) {
				GetRequestAccess (_popId);
			}
		}, null);
	}

	public void ApproveButtonTapped ()
	{
		List <ShareSettingItem> items = GetSelectedItemList ();
		
		Main main = FindObjectOfType<Main> ();
		
		main.ApproveAccessRequest (items, (theReq, theResp) => {
			if (theResp != null) {
				GetRequestAccess (_popId);
			}
		}, null);
	}

	/// <summary>
	/// Builds a new list of the ticked items from the current segment. For example, with three rows
	/// and only the second ticked, it returns just that one item.
	/// </summary>
	List <ShareSettingItem> GetSelectedItemList ()
	{
		List <ShareSettingItem> list = null;
		if (selectedSegmentControlIndex == 1) {
			list = _requestAccessItems;
		} else {
			list = _whoHasAccessItems;
		}

		List <ShareSettingItem> selectedItemList = new List <ShareSettingItem>();

		foreach (ShareSettingItem item in list) {
			if (item.selected) {
				selectedItemList.Add (item);
			}
		}		

		return selectedItemList;
	}
	
	
	void Update ()
	{

		// Escape aborts any pending request, hides the spinner, pops this view and clears any open
		// alerts.
		if(Input.GetKeyDown(KeyCode.Escape))
		{
			if (_currentRequest != null) {
				_currentRequest.Abort();
				_currentRequest = null;
			}
			
			Spinner.HideStatic();
			CancelButtonTapped();
			Utilities.Instance.ClearAlertViews();
		}
	}

	/// <summary>
	/// Only the buttons of the current segment are updated, since the other segment's buttons are
	/// hidden.
	/// </summary>
	void EnableButtonSet (bool enable)
	{
		EnableButtonTextColor (selectAllButton, enable);

		if (selectedSegmentControlIndex == 0) {
			EnableButtonTextColor (removeButton, enable);
		} else {
			EnableButtonTextColor (rejectButton, enable);
			EnableButtonTextColor (approveButton, enable);
		}
	}

	void EnableAllButton (bool enable)
	{
		EnableButtonTextColor (selectAllButton, enable);
		EnableButtonTextColor (removeButton, enable);
		EnableButtonTextColor (rejectButton, enable);
		EnableButtonTextColor (approveButton, enable);
	}

	/// <summary>
	/// Greys out the first child Text of the button and sets whether the button can be clicked.
	/// </summary>
	void EnableButtonTextColor (Button button, bool enable)
	{
		Text buttonText = button.gameObject.GetComponentInChildren<Text>();
		if (buttonText != null) {
			buttonText.color = enable ? shareTextColor : disableShareTextColor;
		}
		button.interactable = enable;
	}
}

/// <summary>
/// Serializable pair of a friend's JSON node and a selection flag.
/// </summary>
[System.Serializable]
public class ShareItem
{
	public JSONNode friend;
	public bool selected;
}

/*
 * Shows one pop whose actions are shop price quotes. The base DiscoverViewController loads those
 * actions from the server, and each one becomes a ShopItem. The tab 0 list is then sorted by
 * price, and the header texts are filled from its entries. popNode must be set before Start and
 * ViewDidLoad run, because the Facebook button setup, the subscribe-status query, the data queries
 * and the header fill all read it. _isSubscribe holds the price-update subscription state:
 * GetSubscribeStatus sets it on load, and each handled toggle request flips it.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleJSON;
using Prinovio;
using BestHTTP;

public class ConsumeSnapAndShopViewController : DiscoverViewController
{
	public RectTransform scrollContentRectTransform;
	public RectTransform tableViewAndSortBarRectTransform;
	public RectTransform sortBarRectTransform;

	public ShopCell shopCellPrefab;

	public Text productTitleText;
	public Text lowestPriceValueText;
	public Text placeNameText;
	public Text aboutText;
	public Image sortArrowImage;

	public Image subscribeCheckmarkImage;
	public Button subscribeButton;

	public Sprite upArrowSprite;
	public Sprite downArrowSprite;
	public Sprite checkmarkCheckedSprite;
	public Sprite checkmarkUncheckedSprite;

	public Image userTypeImage;
	public Text authorText;
	public Image popImage;
	public Image authorImage;

	// flag which whether the subscribe button is checked.
	private bool _isSubscribe = false;

	private JSONArray popActions;

	private bool _isSortingDescending = true;

	// which the the node asscociated with this game object.
	private JSONNode _pop;

	public GameObject facebookButtonGameObject;
	private FacebookShareData _facebookShareData;

	/// <summary>
	/// The pop's JSON; "pop_id" and "owner" are read from it, so it has to be assigned before Start
	/// runs DetermineShowFacebookButton.
	/// </summary>
	public JSONNode popNode
	{
		set
		{
			_pop = value;
		}
		get
		{
			return _pop;
		}
	}

	/// <summary>
	/// Sets isDisablePaging on the base controller and, when a PopDetailViewController sits on the
	/// same object, hooks its like callback to log the tap.
	/// </summary>
	private void Start()
	{
		_defaultProfilePicSprite = Resources.Load<Sprite> ("Graphics/cny/@3x/default_profile_pic");

		this.isDisablePaging = true;

		PopDetailViewController popDetailViewController = this.GetComponent<PopDetailViewController> ();
		if (popDetailViewController != null) 
		{
			popDetailViewController.onLikeButtonTappedDelegate += OnPopDetailViewControllerLikeButtonTapped;
		}
		DetermineShowFacebookButton ();
	}

	/// <summary>
	/// Runs on every enable, so the screen returns to portrait each time this view is reactivated.
	/// </summary>
	private void OnEnable()
	{
		Screen.orientation = ScreenOrientation.Portrait;
	}

	public void OnPopDetailViewControllerLikeButtonTapped()
	{
		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopLike);
	}

	/// <summary>
	/// Branches on the post format chosen in DetermineShowFacebookButton, so Start must have run
	/// first. The spinner shown here is hidden in this method only for NoPost or a missing image
	/// URL.
	/// </summary>
	public void FacebookButtonTapped()
	{
		Spinner.Instance.Show ();

		if (_facebookShareData.Postformat == FacebookManager.PostFormat.CustomOpenGraphStory) {
			Dictionary<string, object> sharingParams = new Dictionary<string, object> () {
				{ "sharing_type", TalmeRenFacebookUtils.SharingType.SnapAndShopPop },
				{ "action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE }, 
				{ "object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS },
				{ "url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE }
			};

			Dictionary<string, string> additionalParams = new Dictionary<string, string>
			{
				{ "product_name", productTitleText.text },
				{ "price", lowestPriceValueText.text }
			};

			FacebookManager.Instance.SharePopToFB (popNode, sharingParams, additionalParams);
		}

		if (_facebookShareData.Postformat == FacebookManager.PostFormat.SinglePhotoStory) {
			string imageUrl = popNode.GetPopImage ().GetImageUrl ();
			// An empty image URL returns before the click is logged, so such taps leave no log
			// event.
			if (string.IsNullOrEmpty (imageUrl)) {
				Spinner.Instance.Hide ();
				return;
			}

			FacebookManager.Instance.PublishSinglePhotoStory (imageUrl, _facebookShareData.LocalizedCaption);
		}

		if (_facebookShareData.Postformat == FacebookManager.PostFormat.NoPost) {
			Spinner.Instance.Hide ();
		}

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopFacebook);
	}

	/// <summary>
	/// Replaces the share data each time it runs. When the pop has an action with the given id,
	/// that action's JSON attributes decide the post format and caption. The button is hidden only
	/// for NoPost; with no popNode or no such action, the defaults stay and the button stays
	/// visible.
	/// </summary>
	private void DetermineShowFacebookButton()
	{
		_facebookShareData = new FacebookShareData ();
		if (popNode != null) 
		{
			JSONNode lastPopAction = popNode.GetPopAction ("8fabfbdb-87f1-4071-a86e-6b9a58f26657");
			if(lastPopAction != null)
			{
				JSONNode postParams = lastPopAction.GetJsonAttributes ();
				// A null attribute node is only logged; it is still passed to GetPostFormat and
				// GetCaption.
				if (postParams == null) 
				{
					UnityEngine.Debug.Log ("No params set for Facebook Post type");
				}

				FacebookManager.PostFormat postFormat = FacebookManager.GetPostFormat (postParams);
				_facebookShareData.Postformat = postFormat;
				_facebookShareData.LocalizedCaption = FacebookManager.GetCaption (postParams);
				if (_facebookShareData.Postformat == FacebookManager.PostFormat.NoPost) 
				{
					facebookButtonGameObject.SetActive (false);
				}
			}
		}
	}

	public void LocationButtonTapped()
	{
		Debug.Log ("Location button tapped");

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopLocation);
	}

	public void AddQuotedPriceTapped()
	{
		// The pushed controller runs in lite mode for this pop and calls OnFinishAddQuotedPrice
		// when a price has been added.
		this.navigationController.PushGameObject ("Prefabs/CreateSnapAndShopViewController", true, null, (gameObject)=>
			
		{
			CreateSnapAndShopViewController controller = gameObject.GetComponent<CreateSnapAndShopViewController> ();
			controller.isLiteMode = true;
			controller.popId = popNode ["pop_id"].Value;
			controller.onFinishAddQuotedPriceDelegate += OnFinishAddQuotedPrice;
		});

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopAddQuotedPrice);
	}

	public void OnFinishAddQuotedPrice(){
		
		// Reload now only while the price tab (index 0) is showing; otherwise the stale price tab
		// and the flag make the base controller fetch when the user switches tabs.
		if (_index == 0) {
			Spinner.Instance.Show();

			// The table is reset before the refetch so the reloaded quotes replace the old rows.
			ResetTable (_index);

			GetDataFromServer (OnFinishGetPopJsonNode, _index);
		} else {
			_tableViewStateArray[0].shouldGetPops = true;
			_shouldGetPopsWhenChangeTab = true;
		}
	}
	
	public void BackButtonTapped()
	{
		this.PopGameObject (true, null);

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopBack);
	}

	public void SortByPriceButtonTapped()
	{
		// The sheet is parented to this view's parent, so it overlays the page as a sibling. Its
		// result is only logged by OnActionSheetActionButtonTapped, and the list keeps the
		// ascending price order from AfterReceiveJson.
		GameObject actionSheetGameObject = (GameObject)GameObject.Instantiate (Resources.Load("Prefabs/ActionSheet") as GameObject);
		actionSheetGameObject.transform.SetParent(this.gameObject.transform.parent, false);

		ActionSheet actionSheet = actionSheetGameObject.GetComponent<ActionSheet> ();
		actionSheet.onActionButtonTappedDelegate += OnActionSheetActionButtonTapped;

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopSort);
	}

	public void SubscribePriceUpdateTapped()
	{
		string url = "https://api.popservice.example/company/peeppop/1.0/pops/" + popNode ["pop_id"].Value + "/subscribe_price_update";
		HTTPMethods method;
		// DELETE while subscribed and POST otherwise, so each tap requests the opposite of the
		// state currently shown.
		if (_isSubscribe) {
			method = HTTPMethods.Delete;
		} else {
			method = HTTPMethods.Post;
		}

		// Stays disabled until the response arrives, so a second tap cannot send an overlapping
		// request.
		subscribeButton.interactable = false;

		RestStore.Instance.SendJSONRequest (url, method, null, null, (theReq, theResp) => 
			{
				Main main = GameObject.FindObjectOfType<Main> ();
				bool isSuccessHandled = main.HandleRequestError (theReq, theResp, true);
				// The state flips only when HandleRequestError reports success; a failed request
				// leaves the checkbox as it was.
				if(isSuccessHandled)
				{
					_isSubscribe = !_isSubscribe;
					ConfigureSubscribeButton();
				}

				subscribeButton.interactable = true;
			}, 0, true);

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopSubscribe);
	}

	private void ConfigureSubscribeButton()
	{
		// Does nothing when no checkmark image is assigned.
		if (subscribeCheckmarkImage != null) {
			if (_isSubscribe) {
				subscribeCheckmarkImage.sprite = checkmarkCheckedSprite;
			} else {
				subscribeCheckmarkImage.sprite = checkmarkUncheckedSprite;
			}
		}
	}

	private void GetSubscribeStatus()
	{
		subscribeButton.interactable = false;
		// Asks for history records of this pop with a fixed action type for the username stored in
		// PlayerPrefs. A non-empty JSON array means the user is subscribed.
		string url = "https://api.popservice.example/company/histories?primary_reference_id=" + popNode ["pop_id"].Value
			+ "&action_type=50eccca8-9cc6-47e6-a84f-b8c5b0a5195b&user=" + PlayerPrefs.GetString ("username");

		RestStore.Instance.SendJSONRequest (url, HTTPMethods.Get
			, null , null , (theReq, theResp) => 
			{
				// Cleared first, so any failure or empty reply ends with an unchecked box.
				_isSubscribe = false;
				// If the object is gone or inactive, error handling and re-enabling the button are
				// skipped, though the checkbox is still refreshed to unchecked.
				if(this != null && this.gameObject.activeSelf && this.gameObject.activeInHierarchy)
				{
					Main main = GameObject.FindObjectOfType<Main> ();
					bool isSuccessHandled = main.HandleRequestError (theReq, theResp, false);
					if(isSuccessHandled && theResp != null)
					{
						string responseText = theResp.DataAsText;
						JSONNode node = JSONNode.Parse(responseText);
						if(node != null && node.AsArray != null)
						{
							JSONArray popActions = node.AsArray;
							if(popActions != null && popActions.Count > 0)
							{
								_isSubscribe = true;
							}
						}
					}

					subscribeButton.interactable = true;
				}

				ConfigureSubscribeButton();
			}, 0, true);
	}

	public void OnActionSheetActionButtonTapped(int index)
	{
		Debug.Log("action button tapped: " + index);
	}

	#region UITableViewDataSource implementation
	protected override TableViewCell GetCellPrefab ()
	{
		return shopCellPrefab;
	}

	public override TableViewCell GetDataCell(TableView tableView, int index)
	{
		// A free cell with the prefab's reuse id is reused. Otherwise a new one is made, named one
		// past the count in _numInstancesCreatedArray[index]; for example, a count of 3 gives
		// VisibleCounterCellInstance_4.
		ShopCell cell = tableView.GetReusableCell(shopCellPrefab.reuseIdentifier) as ShopCell;
		if(cell == null) 
		{
			int numInstancesOfCell = _numInstancesCreatedArray[index];
			int numItemsOfCell = _cellIndexArray[index];

			cell = GameObject.Instantiate(shopCellPrefab) as ShopCell;
			cell.name = "VisibleCounterCellInstance_" + (++numInstancesOfCell).ToString();
		}
		return cell;
	}

	#endregion

	#region UITableViewDelegate implementation
	protected override void RefreshCellContentFromItem (TableViewCell theCell, System.Object theItem, int row){
		// The exact type check means anything that is not precisely a ShopItem leaves the cell
		// untouched.
		if (theItem == null || theItem.GetType () != typeof(ShopItem)) {
			return;
		}
		ShopCell shopCell = (ShopCell)theCell;
		ShopItem item = (ShopItem)theItem;

		shopCell.RefreshContent (item);

		shopCell.row = row;

		if (shopCell.button != null) {
			// Reused cells keep old listeners, so they are removed first; otherwise one tap would
			// open every item the cell ever showed.
			shopCell.button.onClick.RemoveAllListeners ();
			shopCell.button.onClick.AddListener (() => {
				OnTableViewCellSelected (item);
			});
		}
	}

	private void OnTableViewCellSelected (ShopItem item)
	{
		if (item == null) {
			return;
		}

		// The detail page gets the pop, the tapped item and the current header texts for the
		// lowest price and product name.
		this.navigationController.PushGameObject ("Prefabs/SnapAndShopDetailViewController", true, null, (theGameObject) => 
		{
			if (theGameObject != null) {
				SnapAndShopDetailViewController controller = theGameObject.GetComponent<SnapAndShopDetailViewController> ();
				if (controller != null) {
					controller.popNode = popNode;
					controller.item = item;
					controller.lowestPrice = lowestPriceValueText.text;
					controller.productName = productTitleText.text;
				}
			}
		});

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopCell);
	}
	#endregion

	public override void ViewDidLoad ()
	{
		base.ViewDidLoad ();

		PopDetailViewController popDetailViewController = this.GetComponent<PopDetailViewController> ();
		if (popDetailViewController != null) {
			popDetailViewController.LoadLikeSprites ();
		}

		// Queries the subscription once per load; the button stays disabled until that reply
		// comes.
		GetSubscribeStatus ();
	}

	protected override void OnViewDidAppear ()
	{
		// Refetches only when tab 0 is showing and marked stale, such as after a quoted price was
		// added.
		if(_tableViewStateArray[_index].shouldGetPops && _index == 0)
		{
			Spinner.Instance.Show();

			ResetTable(_index);
			GetDataFromServer(OnFinishGetPopJsonNode, _index);
		}

		this.GetComponent<CanvasGroup> ().interactable = true;

		// Cleared on every appearance, whether or not a refetch happened.
		_shouldGetPopsWhenChangeTab = false;


		PopDetailViewController popDetailViewController = this.GetComponent<PopDetailViewController> ();
		if (popDetailViewController != null) {
			popDetailViewController.PerformViewLikeActions ();
		}

		// Refreshed on every appearance, so the owner and images reflect the current popNode.
		this.PopulateDataToUi ();

		LogManager.Instance.PageEnter (LogReference.Event.PageConsumeSnapAndShop);
	}

	protected override void OnViewWillDisappear ()
	{
		LogManager.Instance.PageExit (LogReference.Event.PageConsumeSnapAndShop);
	}

	private void PopulateDataToUi()
	{
		JSONNode owner = popNode ["owner"];
		JSONNode userTypeNode = owner ["type"];
		// Owner type 1 shows the business badge; any other value or a missing type hides it.
		if (userTypeNode != null && userTypeNode.AsInt == 1) 
		{
			userTypeImage.gameObject.SetActive (true);
			userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite ();
		} 
		else 
		{
			userTypeImage.gameObject.SetActive(false);	
		}

		if (authorText != null) 
		{
			authorText.text = Utilities.GetDisplayName (owner);
		}

		//========================= PopThumbnail =========================
		string popFileUrl = Utilities.Instance.GetPopThumbnailImageUrl (popNode);
		// The thumbnail loads asynchronously, and the sprite is applied only if popImage is still
		// assigned.
		if (popFileUrl != null) 
		{
			StartCoroutine (Utilities.FetchNetworkImage (popFileUrl, (theSprite) => {
				if (popImage != null) {
					popImage.sprite = theSprite;
				}
			}, "/images/pop_images/", true));
		}

		//========================= ProfileImage =========================
		authorImage.sprite = _defaultProfilePicSprite;
		string profileImageUrl = Global.GetProfileImageUrl(popNode);
		if(profileImageUrl != null && !string.Equals(profileImageUrl, string.Empty))
		{
			StartCoroutine (Utilities.FetchNetworkImage (profileImageUrl, (theSprite) => {

				if(theSprite != null)
				{
					authorImage.sprite = theSprite;
				}
					
			}, "/images/profile_images/", true));
		}
	}

	#region TableView handlers
	public override int GetNumberOfRowsForTableView(TableView tableView)
	{
		// Counts the list of whichever tab is current.
		List<System.Object> popJsonArray = dataArray [_index];
		return popJsonArray.Count;
	}
	#endregion

	#region DiscoverViewController
	protected override string GetCountUri (int index)
	{
		string query = this.GetQuery(index);
		// $top=1 asks the server for at most one record.
		return "https://api.popservice.example/company/peeppop/1.0/pop_actions" + query + "&$top=1";
	}

	protected override string GetDataUri (int index)
	{
		int skipItemCount = _tableViewStateArray [index].nextPage * GetNumberOfItemsPerPage();
		string query = this.GetQuery(index);

		// Sorted oldest first by creation date, with the owner's profile image file expanded. The
		// URL carries no $skip or $top.
		return "https://api.popservice.example/company/peeppop/1.0/pop_actions" + query + "&$orderby=createddate asc&$expand=owner/profile_image/file";
	}

	protected override string GetQuery(int index)
	{
		string query = string.Empty;
		// Only tab 0 filters by this pop's id; other tabs get an empty string.
		if (index == 0) {
			query = "?pop_pop_actions/pop=" + popNode ["pop_id"].Value;
		}
		return query;
	}
	#endregion

	public void PushReportDialog()
	{
		GameObject reportDialogGameObject = (GameObject)GameObject.Instantiate (Resources.Load("Prefabs/ReportDialog") as GameObject);
		reportDialogGameObject.transform.SetParent (this.gameObject.transform.parent, false);

		ReportDialog popReportDialog = reportDialogGameObject.GetComponent<ReportDialog> ();
		popReportDialog.popNode = popNode;

		// The same sharing parameters as the open-graph Facebook share, handed to the dialog along
		// with the pop.
		Dictionary<string, object> sharingParams = new Dictionary<string, object> () {
			{ "sharing_type", TalmeRenFacebookUtils.SharingType.SnapAndShopPop },
			{ "object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS },
			{ "url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE },
			{ "action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE }
		};
		popReportDialog.sharingParams = sharingParams;

		LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopMore);
	}

	#region implemented abstract members of DiscoverViewController
	protected override object GetItemFromJson (JSONNode itemJsonNode)
	{
		ShopItem item = ShopItem.CreateItem (itemJsonNode);
		return item;
	}

	protected override void AfterReceiveJson (int index)
	{
		// Only tab 0 is processed. Title and description come from the first item in server order,
		// the oldest, before sorting.
		if(index == 0){
			List<object> sourceArr = dataArray [index];
			if(sourceArr.Count > 0){
				ShopItem firstItem = (ShopItem) sourceArr[0];

				if(productTitleText != null){
					productTitleText.text = firstItem.productTitle;
				}

				if(aboutText != null){
					aboutText.text = firstItem.itemDescription;
				}

				// OrderBy is stable, so quotes with equal prices keep their creation order; index
				// 0 is then the cheapest.
				dataArray[index] = sourceArr.OrderBy(obj => ((ShopItem)obj).price).ToList();

				ShopItem lowestPriceItem = (ShopItem)dataArray[index][0];

				if(lowestPriceValueText != null){
					// At most two decimals and no trailing zeros: 12.5 shows "HKD $12.5", 12 shows
					// "HKD $12".
					lowestPriceValueText.text = "HKD $" + string.Format("{0:0.##}", lowestPriceItem.price);
				}

				if(placeNameText != null){
					placeNameText.text = lowestPriceItem.placeName;
				}
			}

			int numberOfItems = sourceArr.Count;

			// diff is whatever the content has beyond the table and sort bar. With content 900 and
			// table 700, diff is 200; 4 items of 100 plus a sort bar of 60 then give 400 + 60 +
			// 200 = 660. With no items, the height is the sort bar plus diff.
			float diff = scrollContentRectTransform.rect.height - tableViewAndSortBarRectTransform.rect.height;
			float newHeight = numberOfItems * (shopCellPrefab.transform as RectTransform).rect.height + sortBarRectTransform.rect.height + diff;
			scrollContentRectTransform.sizeDelta = new Vector2(scrollContentRectTransform.sizeDelta.x, newHeight);
		}
	}
	#endregion

	public void OnThumbnailTapped()
	{
		string fileUrlValue = Global.GetPopImageUrl (popNode, null);
		// The full-size view opens only for a non-empty image URL.
		if(fileUrlValue != null && !string.Equals(fileUrlValue, string.Empty))
		{
			this.navigationController.PushGameObject("Prefabs/FullSizeImagePanel", true, null , (theGameObject) => {
				if (theGameObject != null) {
					FullSizeImageViewController controller = theGameObject.GetComponent<FullSizeImageViewController>();
					if(controller != null)
					{
						controller.imageUrl = fileUrlValue;
					}
				}
			});
		}
	}

	protected override bool ShouldAllowChangeToTab (int index)
	{
		// The about tab is refused with a popup while aboutText is empty, which happens before any
		// data has filled it.
		if (index == 1) {
			if (aboutText.text == null || string.Equals (aboutText.text, string.Empty)) {
				Popup.Alloc ().Init (LanguageManager.Instance.Get ("AboutEmpty"), LanguageManager.Instance.Get ("Close"), null, null, null, true);
				return false;
			}
		}

		if (index == 0) {
			LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopPriceTab);
		} else {
			LogManager.Instance.ButtonClick (LogReference.Event.ButtonConsumeSnapAndShopAboutTab);
		}

		return true;
	}
}

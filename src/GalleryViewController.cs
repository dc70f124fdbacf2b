using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using BestHTTP;
using System;
using Prinovio;
using SimpleJSON;

public class GalleryViewController : DiscoverViewController {

	public GalleryCell galleryCellPrefab;

	// serve as popNode
	public JSONNode popJSONNode;

	void OnEnable()
	{
		Screen.orientation = ScreenOrientation.Portrait;
	}

	// Update is called once per frame
	void Update () {
		if(Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
			#if UNITY_IPHONE || UNITY_ANDROID
			PopGameObject();
			#endif
		}
	}

	public override void ViewDidLoad() {
		base.ViewDidLoad ();
		GalleryPopDetailViewController galleryPopDetailViewController = this.GetComponent<GalleryPopDetailViewController>();
		galleryPopDetailViewController.LoadLikeSprites ();
	}

	public override void ViewDidAppear() {
		base.ViewDidAppear ();
		GalleryPopDetailViewController galleryPopDetailViewController = this.GetComponent<GalleryPopDetailViewController>();
		galleryPopDetailViewController.PerformViewLikeActions (popJSONNode [Popup.FIELD_POP_ID].Value);
	}

	protected override string GetCountUri(int index) {
		string popId = popJSONNode [Popup.FIELD_POP_ID].Value;
		return RestStore.serverUrlV1_0 + Utilities.PEEP_POP_ACTIONS + "?" + Utilities.PEEP_POP_POP_ACTIONS + "/" + Popup.FIELD_POP + "=" + popId + "&$top=1" + GetQuery(index);
	}

	protected override void GetDataFromServer(int index) {
		GetDataFromServer (OnFinishGetPopJsonNode, index);
	}

	protected override string GetDataUri(int index) {
		int top = GetNumberOfItemsPerPage();
		int skip = _tableViewStateArray [index].nextPage * GetNumberOfItemsPerPage();
		string popId = popJSONNode [Popup.FIELD_POP_ID].Value;
		return RestStore.serverUrlV1_0 + Utilities.PEEP_POP_ACTIONS + "?" + Utilities.PEEP_POP_POP_ACTIONS + "/" + Popup.FIELD_POP + "=" + popId + "&" + Utilities.PEEP_POP_ACTIONS_TYPE + "=" + Utilities.PEEP_POP_ACTIONS_ACTIONS_TYPE_PHOTO + "&$top=" + top + "&$skip=" + skip + "&$expand=" + Utilities.PEEP_POP_POP_ACTIONS + "," + Popup.FIELD_OWNER + "/" + Popup.FIELD_PROFILE_IMAGE + "/" + Popup.FIELD_FILE + "," + Utilities.PEEP_POP_ACTIONS_FILES + "/" + Popup.FIELD_FILE + "/" + Popup.FIELD_PREVIEW_IMAGE + "/" + Popup.FIELD_FILE + "," + Utilities.PEEP_POP_POP_ACTIONS + "/" + Popup.FIELD_POP_ACTION + "/" + Utilities.PEEP_POP_ACTIONS_ACTION_CONTENT + "/" + Utilities.PEEP_POP_ACTION_AR_FILE_CONTENTS + "," + Popup.FIELD_ACCESS_CONTROL_ENTRIES + "&" + GetQuery(index);
	}
	
	protected override string GetQuery(int index) {
		
		string queryString = string.Empty;
		if (index == 0) {
			queryString = "&$orderby=" + Popup.FIELD_LIKE_COUNT + " desc&$orderby=" + Popup.FIELD_CREATEDDATE + " desc";
		} else if (index == 1) {
			queryString = "&$orderby=" + Popup.FIELD_CREATEDDATE + " desc";
		}
		
		return queryString;
	}
	
	protected override int GetNumberOfItemsPerPage() {
		return 21;
	}
	
	protected override object GetItemFromJson( JSONNode itemJsonNode ) {
		return GalleryItem.CreateItem (itemJsonNode);
	}
	
	protected override int GetNumberOfItemsPerRow() {
		return 3;
	}
	
	protected override TableViewCell GetCellPrefab() {
		return galleryCellPrefab;
	}

	public override TableViewCell GetDataCell(TableView tableView, int index) {
		GalleryCell cell = tableView.GetReusableCell(galleryCellPrefab.reuseIdentifier) as GalleryCell;
		if( cell == null )
		{
			int newNumber = _numInstancesCreatedArray[index];
			int cellIndex = _cellIndexArray[index];
			cell = (GalleryCell)GameObject.Instantiate(galleryCellPrefab);
			cell.name = "VisibleCounterCellInstance_" + (++newNumber);
			cell.index = cellIndex;
			
			cell.onSubCellTappedDelegate += OnGalleryCellSubCellTapped;
			
			++cellIndex;
			_numInstancesCreatedArray[index] = newNumber;
			_cellIndexArray[index] = cellIndex;
		} 
		return cell;
	}
	
	public void OnGalleryCellSubCellTapped(GalleryCell cell, int indexOfSubCell) {
		
		List<object> listItem = dataArray [_index];
		int itemIndex = cell.row * GetNumberOfItemsPerRow() + indexOfSubCell;
		if (itemIndex < listItem.Count) {
			GalleryItem item = (GalleryItem)listItem[itemIndex];
			
			Debug.Log ("item index " + itemIndex + " chosen...");
			
			if (item.isAccessible) {
				_presentingItemIndex = itemIndex;
				
				navigationController.PushGameObject("Prefabs/GalleryDetailViewController", true, null, (GameObject gameObject) => {
					//	Hookup the controller and item before it appears
					GalleryDetailViewController hvc = gameObject.GetComponent<GalleryDetailViewController>();
					hvc.item = item;
					hvc.popJSONNode = this.popJSONNode;
				});
			} else {
				Utilities.ShowPermissionPopup(item, OnPermissionPopupTapped, Popup.NEED_PERMISSION_GALLERY_IMAGE_MESSAGE);
			}
		}
	}

	protected override void OnPermissionPopupTapped(int buttonIndex, object item) {
		if (buttonIndex == 1) {
			GalleryItem galleryInfo = (GalleryItem)item;
			Main mainScene = GameObject.FindObjectOfType<Main>();
			mainScene.RequestPopActionAccess(galleryInfo.popActionId);
		}
	}

	protected override void RefreshCellContentFromItem(TableViewCell cell, object item, int row) {
		if (item == null) {
			return;
		}
		(cell as GalleryCell).RefreshCellContentFromItem (item, row);
	}

	protected override void RefreshViewsOrLikes() {
		if (_index == 0) {
			if (_presentingItemIndex != -1) {
				var item = dataArray [_index] [_presentingItemIndex];

				Utilities.Instance.GetViewAndLike (((GalleryItem)item).popActionId, delegate(HTTPRequest getReq, HTTPResponse getResp) {
					if (getResp != null && getResp.StatusCode.ToString ().StartsWith ("2")) {
						JSONNode result = JSON.Parse (getResp.DataAsText);
						((GalleryItem)item).viewCount = result [Popup.FIELD_VIEW_COUNT].AsInt + string.Empty;
						((GalleryItem)item).likeCount = result [Popup.FIELD_LIKE_COUNT].AsInt + string.Empty;
						_tableViews [_index].ReloadData();
					}
				}, Utilities.PEEP_POP_ACTIONS);
			}
			
			_presentingItemIndex = -1;
		}
	}
}

using UnityEngine;
using SimpleJSON;
using System;
using System.Collections.Generic;
using Prinovio;
using UnityEngine.UI;
using BestHTTP;

public class GalleryDetailViewController : PopDetailViewController {

	public Image image;
	public GalleryItem item;
	public Image ownerImage;
	public Text ownerNameText;
	public Image userTypeImage;

	public Text navigationBarTitle;
	public Button exportButton;

	// serve as popNode
	public JSONNode popJSONNode;

	void Start () {
		if (exportButton != null) {
			exportButton.gameObject.SetActive (false);
		}
	}
	
	void Update() {
		if(Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
			#if UNITY_IPHONE || UNITY_ANDROID
			navigationController.PopGameObject (true);
			#endif
		}
	}

	public override void ViewDidAppear() {
		base.ViewDidAppear ();
		if (item.imageUrl != null && !String.Equals (item.imageUrl, string.Empty)) {
			Spinner.Instance.Show();
			StartCoroutine(
				Utilities.FetchNetworkImage( 
					item.imageUrl, 
					(Sprite theSprite) => {
						if (theSprite != null) {
							image.sprite = theSprite;
						}
						Spinner.Instance.Hide ();
					}, 
					Utilities.PEEP_CACHED_IMAGES_DIRECTORY_NAME_GALLERY_IMAGES, 
					true
				)
			);
		}

		if (ownerImage != null) {
			ownerImage.sprite = Utilities.Instance.defaultProfilePicSprite;
			if (item.profileImageUrl != null && !String.Equals (item.profileImageUrl, string.Empty)) {
				StartCoroutine(
					Utilities.FetchNetworkImage( 
						item.profileImageUrl, 
						(Sprite theSprite) => {
							if (theSprite != null) {
								ownerImage.sprite = theSprite;
							}
						}, 
						Utilities.PEEP_CACHED_IMAGES_DIRECTORY_NAME_PROFILE_IMAGES, 
						true
					)
				);
			}
		}

		switch(item.userType) {
		case (int)Utilities.USER_TYPE.BUSINESS:
			userTypeImage.gameObject.SetActive(true);
			userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
			break;
		default:
			userTypeImage.gameObject.SetActive(false);
			break;
		}

		if (ownerNameText != null) {
			ownerNameText.text = item.ownerName;
		}

		if (navigationBarTitle != null) {
			navigationBarTitle.text = String.Format (LanguageManager.Instance.Get("PhotoOwnerFormat"), item.ownerName);
		}
	}

	public void BackButtonTapped() {
		navigationController.PopGameObject (true);
	}
	
	public void ExportButtonTapped() {

	}

	public void ShowReportDialog() {
		if (item == null) {
			return;
		}
		GameObject reportDialogPrefab = Instantiate (Resources.Load ("Prefabs/ReportDialog") as GameObject) as GameObject;
		reportDialogPrefab.transform.SetParent (gameObject.transform.parent, false);
		
		ReportDialog reportDialog = reportDialogPrefab.GetComponent<ReportDialog>();
		reportDialog.popNode = popJSONNode;
		reportDialog.popActionNode = item.json;

		try {
			reportDialog.galleryImageWidth = image.sprite.texture.width;
			reportDialog.galleryImageHeight = image.sprite.texture.height;
		} catch (Exception e) {
		}

		if (IsItemOwner ()) {
			reportDialog.hasDelete = true;
		}

		reportDialog.hasReport = false;

		reportDialog.onReportDialogDismiss += ReportDialogWillHide;

		//hookup facebook params for sharing
		Dictionary<string, object> sharingParams = new Dictionary<string, object>();
		sharingParams.Add("sharing_type", TalmeRenFacebookUtils.SharingType.GalleryPhoto);
		sharingParams.Add("object_type",  TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_GALLERY_PHOTO);
		sharingParams.Add("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POP_ACTIONS_URL_TEMPLATE);
		sharingParams.Add("action_type",  TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE);
			
		reportDialog.sharingParams = sharingParams;
	}

	public void ReportDialogWillHide(ReportDialog.ActionType actionType) {
		if (actionType == ReportDialog.ActionType.Delete && IsItemOwner ()) {
			Debug.Log ("delete photo here");
			if (string.IsNullOrEmpty(item.popActionId)) {
				return;
			}
			Spinner.Instance.Show();
			RestStore.Instance.SendJSONRequest(RestStore.serverUrlV1_0 + Utilities.PEEP_POP_ACTIONS + "/" + item.popActionId, HTTPMethods.Delete, null, null, delegate(HTTPRequest req, HTTPResponse resp) {
				if (HTTPStatus.IsError(req, resp)) {
					Popup.Alloc().Init(LanguageManager.Instance.Get("Error") + HTTPStatus.GetErrorDescription(req, resp), LanguageManager.Instance.Get("Close"), null, null, null);
				} else {
					navigationController.PopGameObject(true);
				}
				Spinner.Instance.Hide();
			}, 0, true);
		}
	}

	bool IsItemOwner() {
		JSONNode itemJsonNode = item.json;
		if (itemJsonNode != null) {
			JSONNode ownerNode = itemJsonNode["owner"];
			if (ownerNode != null) {
				JSONNode getIsCustomerLoginNameNode = ownerNode["username"];
				if (getIsCustomerLoginNameNode != null) {
					if (getIsCustomerLoginNameNode.Value == PlayerPrefs.GetString(Utilities.PEEP_POP_USERNAME)) {
						return true;
					}
				}
			}
		}
		return false;
	}

	protected override string GetResourcePrimaryReferenceId() {
		return item.popActionId;
	}

	protected override string GetResourceName() {
		return Utilities.PEEP_POP_ACTIONS;
	}
}

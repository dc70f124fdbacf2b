using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

/// <summary>
/// Sheet over a pop screen (Prefabs/ReportDialog, ReportDialog2), placed beside it by the caller:
/// report the pop, delete the item, share it to Facebook, see the other pops on its image, or
/// cancel. The caller sets the flags before the first frame; the dialog closes itself and tells
/// onReportDialogDismiss which action was chosen (None for cancel).
/// </summary>
public class ReportDialog : ViewController {

	public enum ActionType {
		None,
		Report,
		Delete,
		Share,
		SeeMore
	}

	public delegate void OnReportDialogDismiss(ActionType actionType);
	public event OnReportDialogDismiss onReportDialogDismiss;

	public GameObject reportButton;
	public GameObject deleteButton;
	public GameObject shareButton;
	public GameObject seeMoreButton;

	public JSONNode popNode;
	// The message or gallery photo shown, when the sheet is about one.
	public JSONNode popActionNode;
	public Dictionary<string, object> sharingParams;
	public Dictionary<string, string> sharingExtraParams;
	public int galleryImageWidth;
	public int galleryImageHeight;

	public bool hasDelete = false;
	public bool hasReport = true;
	public bool hasShare = true;
	public bool hasSeeMore = false;

	void Start() {
		reportButton.SetActive(hasReport);
		deleteButton.SetActive(hasDelete);
		shareButton.SetActive(hasShare);
		seeMoreButton.SetActive(hasSeeMore);
	}

	public void ReportButtonTapped() {
		Dismiss(ActionType.Report);
		navigationController.PushGameObject("Prefabs/ReportPanel", true, null, delegate(GameObject theGameObject) {
			ReportPanel reportPanel = theGameObject.GetComponent<ReportPanel>();
			reportPanel.popId = popNode["pop_id"].Value;
			reportPanel.popTypeString = popNode["pop_type"].Value;
			reportPanel.popImageUrl = Global.GetPopImageUrl(popNode);
		});
	}

	public void DeleteButtonTapped() {
		Dismiss(ActionType.Delete);
	}

	public void ShareButtonTapped() {
		Dismiss(ActionType.Share);
		Spinner.Instance.Show();
		if (popActionNode == null) {
			FacebookManager.Instance.SharePopToFB(popNode, sharingParams, sharingExtraParams);
		} else if ((TalmeRenFacebookUtils.SharingType)sharingParams["sharing_type"] == TalmeRenFacebookUtils.SharingType.GalleryPhoto) {
			FacebookManager.Instance.ShareGalleryImageToFB(popActionNode, galleryImageWidth, galleryImageHeight);
		} else {
			FacebookManager.Instance.ShareMessageBoardMessageToFb(popNode, popActionNode, sharingParams, sharingExtraParams);
		}
	}

	public void SeeMoreButtonTapped() {
		Dismiss(ActionType.SeeMore);
		navigationController.PushGameObject("Prefabs/PopListPanel", true, null, delegate(GameObject theGameObject) {
			PopList popList = theGameObject.GetComponent<PopList>();
			popList._mode = PopList.POP_LIST_MODE.RELATED_POPS;
			popList.imageIdToSearchPopWith = Global.GetPopImage(popNode)[Global.IMAGE_FIELD_IMAGE_ID].AsDouble;
		});
	}

	public void CancelButtonTapped() {
		Dismiss(ActionType.None);
	}

	private void Dismiss(ActionType actionType) {
		if (onReportDialogDismiss != null) {
			onReportDialogDismiss(actionType);
		}
		Destroy(gameObject);
	}
}

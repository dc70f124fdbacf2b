/*
 * Shows the details of one shop item shared as a pop and offers back, report, location and share
 * actions. ViewDidLoad copies the item's owner into UserView and its price, place and address into
 * the text fields. DetermineShowFacebookButton then reads the pop's share action into
 * _facebookShareData and hides the share button when the format is NoPost. FacebookButtonTapped
 * and PushReportDialog build the same four sharing parameters plus productName and lowestPrice;
 * the first hands them to FacebookManager, the second to a ReportDialog. Page entry, page exit and
 * each button tap are logged through LogManager.
 */
#pragma warning disable 219, 414
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SnapAndShopDetailViewController : ViewController
{
    public Text priceValueText = null;
    public Text placeNameValueText = null;
    public Text addressValueText = null;
    public ShopItem item = null;
    public GameObject facebookButtonGameObject = null;
    public string lowestPrice = null;
    public string productName = null;
    /// <summary>
    /// Exposed through popNode; it must be set before ViewDidLoad for DetermineShowFacebookButton
    /// to configure the share button.
    /// </summary>
    private SimpleJSON.JSONNode _pop = null;

    /// <summary>
    /// Replaced on every DetermineShowFacebookButton call; FacebookButtonTapped reads it, so
    /// ViewDidLoad must have run first.
    /// </summary>
    private FacebookShareData _facebookShareData = null;

    public SimpleJSON.JSONNode popNode
    {
        get
        {
            return _pop;
        }
        set
        {
            _pop = value;
        }
    }

    // Update is called once per frame
    private void Update()
    {
        // Escape acts as the back button but is ignored while the spinner is showing.
        if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing())
        {
            BackButtonTapped();
        }
    }

    public override void ViewDidLoad()
    {
        base.ViewDidLoad();

        UserView userView = GetComponent<UserView>();

        // Owner fields are copied only when both the UserView component and the item exist.
        if (userView != null && item != null)
        {
            userView.userDisplayName = item.ownerName;
            userView.userProfileImageUriString = item.ownerProfilePicUrl;
            userView.userType = item.ownerUserType;
        }

        if (item != null)
        {
            if (priceValueText != null)
            {
                // For a numeric price, the 0.## format keeps at most two decimals and drops
                // trailing zeros: 99 gives "HKD $99" and 12.5 gives "HKD $12.5".
                priceValueText.text = "HKD $" + string.Format("{0:0.##}", item.price);
            }
            if (placeNameValueText != null)
            {
                placeNameValueText.text = item.placeName;
            }
            if (addressValueText != null)
            {
                addressValueText.text = item.address;
            }
        }

        DetermineShowFacebookButton();
    }

    public override void ViewDidAppear()
    {
        base.ViewDidAppear();
        LogManager.Instance.PageEnter(LogReference.Event.PageSnapAndShopDetail);
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        LogManager.Instance.PageExit(LogReference.Event.PageSnapAndShopDetail);
    }

    public void BackButtonTapped()
    {
        navigationController.PopGameObject(true);
        LogManager.Instance.ButtonClick(LogReference.Event.ButtonSnapAndShopDetailBack);
    }

    public void PushReportDialog()
    {
        // The dialog is parented to this view's own parent, so it sits beside this view rather
        // than inside it; false keeps the prefab's local layout instead of its world position.
        GameObject gobj = Instantiate(Resources.Load("Prefabs/ReportDialog") as GameObject) as GameObject;
        gobj.transform.SetParent(gameObject.transform.parent, false);
        ReportDialog dialog = gobj.GetComponent<ReportDialog>();
        dialog.popNode = popNode;

        var paramsDict = new Dictionary<string, object>();
        // Same keys and values as the CustomOpenGraphStory branch of FacebookButtonTapped.
        paramsDict.Add("sharing_type", TalmeRenFacebookUtils.SharingType.SnapAndShopPop);
        paramsDict.Add("object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS);
        paramsDict.Add("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE);
        paramsDict.Add("action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE);
        dialog.sharingParams = paramsDict;

        Dictionary<string, string> extraParamsDict = new Dictionary<string, string>();
        extraParamsDict.Add("product_name", productName);
        extraParamsDict.Add("price", lowestPrice);
        dialog.sharingExtraParams = extraParamsDict;
        LogManager.Instance.ButtonClick(LogReference.Event.ButtonSnapAndShopDetailMore);
    }

    public void LocationButtonTapped()
    {
        LogManager.Instance.ButtonClick(LogReference.Event.ButtonSnapAndShopDetailLocation);
    }

    public void FacebookButtonTapped()
    {
        // Only the NoPost branch and the empty-URL exit hide the spinner in this method; the other
        // branches leave it showing when they return.
        Spinner.Instance.Show();

        // The three checks are separate ifs on the same value, so at most one branch runs.
        if (_facebookShareData.Postformat == FacebookManager.PostFormat.CustomOpenGraphStory)
        {
            Dictionary<string, object> paramsDict = new Dictionary<string, object>();
            paramsDict.Add("sharing_type", TalmeRenFacebookUtils.SharingType.SnapAndShopPop);
            paramsDict.Add("action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_SHARE);
            paramsDict.Add("object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS);
            paramsDict.Add("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE);

            Dictionary<string, string> extraParams = new Dictionary<string, string>();
            extraParams.Add("product_name", productName);
            extraParams.Add("price", lowestPrice);

            FacebookManager.Instance.SharePopToFB(popNode, paramsDict, extraParams);
        }

        if (_facebookShareData.Postformat == FacebookManager.PostFormat.SinglePhotoStory)
        {

            string url = popNode.GetPopImage().GetImageUrl();

            // A pop without an image URL stops here, before the button tap is logged.
            if (String.IsNullOrEmpty(url))
            {
                Spinner.Instance.Hide();
                return;
            }

            FacebookManager.Instance.PublishSinglePhotoStory(url, _facebookShareData.LocalizedCaption);
        }

        if (_facebookShareData.Postformat == FacebookManager.PostFormat.NoPost)
        {
            Spinner.Instance.Hide();
        }

        LogManager.Instance.ButtonClick(LogReference.Event.ButtonSnapAndShopDetailFacebook);
    }

    private void DetermineShowFacebookButton()
    {
        _facebookShareData = new FacebookShareData();
        if (popNode != null)
        {
            // Looks up the pop action with this fixed type ID. Without such an action, Postformat
            // keeps whatever a new FacebookShareData starts with, and the button is left as it is.
            SimpleJSON.JSONNode facebookPostPopAction = popNode.GetPopAction("8fabfbdb-87f1-4071-a86e-6b9a58f26657");
            if (facebookPostPopAction != null)
            {
                SimpleJSON.JSONNode attrs = facebookPostPopAction.GetJsonAttributes();
                // Missing attributes are only logged; null is still passed on to GetPostFormat and
                // GetCaption.
                if (attrs == null)
                {
                    Debug.Log("No params set for Facebook Post type");
                }
                FacebookManager.PostFormat postformat = FacebookManager.GetPostFormat(attrs);
                _facebookShareData.Postformat = postformat;
                _facebookShareData.LocalizedCaption = FacebookManager.GetCaption(attrs);
                // Only NoPost hides the button; nothing here shows it again.
                if (_facebookShareData.Postformat == FacebookManager.PostFormat.NoPost)
                {
                    this.facebookButtonGameObject.SetActive(false);
                }
            }
        }
    }

}

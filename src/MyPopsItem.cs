/*
 * Plain data for one pop, built from a JSON node by CreateFromJSONNode. Counts are kept as strings
 * for direct display, the expiry time becomes a days-left string, and the whole node stays in json
 * for fields not copied out.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Prinovio;
using SimpleJSON;

[Serializable]
public class MyPopsItem
{
	public string popID;
	public string popImageUrl;
    public string fullSizePopImageUrl;
	public string viewCount;
	public string likeCount;
	public string daysLeftCount;
	public string popType;
    public bool containsBuyButton;
    public bool enabled;
    public string buyButtonPopActionID;
    public string buyButtonJsonAttributes;

    public Button.ButtonClickedEvent thingToDo;

    public JSONNode json;

    /// <summary>
    /// Selection state read by MyPopsSimpleCell.RefreshContent; CreateFromJSONNode does not set it,
    /// so new items start unchecked.
    /// </summary>
    public bool isChecked;

    public static MyPopsItem CreateFromJSONNode(JSONNode jnode)
    {
        MyPopsItem item = new MyPopsItem();

        item.popID = jnode.GetValueAsString(Global.POP_OVERVIEW_POP_ID_KEY);
        item.viewCount = jnode.GetValueAsString(Global.POP_OVERVIEW_VIEW_COUNT_KEY);
        item.likeCount = jnode.GetValueAsString(Global.POP_OVERVIEW_LIKE_COUNT_KEY);
        // Expiry is read as seconds and turned into text by Utilities.DaysLeft; without it the
        // days-left text is empty.
        JSONNode expireDate = jnode[Global.POP_OVERVIEW_EXPIRE_DATE_KEY];
        if (expireDate != null)
        {
            double expireDateSeconds = expireDate.AsDouble;
            item.daysLeftCount = Utilities.DaysLeft(expireDateSeconds);
        }
        else
        {
            item.daysLeftCount = string.Empty;
        }
        item.popType = jnode.GetValueAsString(Global.POP_OVERVIEW_POP_TYPE_KEY);
        // A missing enabled flag defaults to true.
        item.enabled = jnode.GetValueAsBool(Global.POP_OVERVIEW_ENABLED_KEY, true);
        item.popImageUrl = jnode.GetValueAsString(Global.POP_OVERVIEW_POP_PREVIEW_IMAGE_URL_KEY);
        item.fullSizePopImageUrl = jnode.GetValueAsString(Global.POP_OVERVIEW_POP_IMAGE_URL_KEY);

        item.buyButtonPopActionID = jnode.GetValueAsString(Global.POP_OVERVIEW_BUY_BUTTON_POP_ACTION_ID_KEY);
        item.buyButtonJsonAttributes = jnode.GetValueAsString(Global.POP_OVERVIEW_BUY_BUTTON_JSON_ATTRIBUTES_KEY);
        // A buy button counts as present only when both the action ID and its attributes are
        // non-null.
        if (item.buyButtonPopActionID == null || item.buyButtonJsonAttributes == null)
        {
            item.containsBuyButton = false;
        }
        else
        {
            item.containsBuyButton = true;
        }

        item.json = jnode;
        return item;
    }
}

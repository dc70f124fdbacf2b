/*
 * Plain serializable record for one pop: display fields (counts kept as strings), a search score,
 * image extraction results, and the raw JSON it came from, stored in both SimpleJSON and LitJson
 * forms.
 */
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

/**
# item model
*/

[System.Serializable]
public class Item {
    // default pop information
    public string popId;
    public string name;
    public string profileImageUrl;
    public string popType;
    public int userType;
    public string viewCount;
    public string likeCount;
    public string daysLeftCount;
    public bool isAccessible = false;
    /// <summary>
    /// A Button.ButtonClickedEvent is a UnityEvent, so the action for this item can be assigned in
    /// the Inspector or added to at runtime.
    /// </summary>
    public Button.ButtonClickedEvent thingToDo;

    // search information
    public float score;

    // image extraction information
    public int imageExtractedFeatures;
    public string imageFileUrl;
    public bool imageIsUnique;
    public int imageUniqueThreshold = -1;

    // json data
    public JSONNode popJsonNode;
    public LitJson.JsonData imageJsonData;
}

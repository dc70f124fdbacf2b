/*
 * Builds a serializable view model for a pop from its JSON overview node. String fields default to
 * null, the number of days left is computed from the expiry value, and access is decided by
 * IsAccessible. IsAccessible allows unrestricted pops, and allows restricted pops only when the
 * access-control entries contain the username stored in PlayerPrefs. The source node is kept in
 * json.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;

[Serializable]
public class DiscoverPopItem {
	public string popID;
	public string popImageUrl;
	public string fullSizePopImageUrl;
	public string viewCount;
	public string likeCount;
	public string daysLeftCount;
	public string popType;
	public bool isAccessible;
	public Button.ButtonClickedEvent clickedEvent;
	public JSONNode json;
	public string name;
	public string profileImageUrl;
	public int userType;

	public static DiscoverPopItem CreateDiscoverItemFromJson(JSONNode popOverview) {
		DiscoverPopItem discoverItem = new DiscoverPopItem ();
		discoverItem.popID = popOverview.GetValueAsString (Global.POP_OVERVIEW_POP_ID_KEY, null);
		discoverItem.viewCount = popOverview.GetValueAsString (Global.POP_OVERVIEW_VIEW_COUNT_KEY, null);
		discoverItem.likeCount = popOverview.GetValueAsString (Global.POP_OVERVIEW_LIKE_COUNT_KEY, null);

		JSONNode expireDateKey = popOverview [Global.POP_OVERVIEW_EXPIRE_DATE_KEY];
		// A missing expiry key leaves daysLeftCount as an empty string, not null.
		if (expireDateKey != null) {
			double expireDate = expireDateKey.AsDouble;
			discoverItem.daysLeftCount = Utilities.DaysLeft (expireDate);
		} else {
			discoverItem.daysLeftCount = string.Empty;
		}

		discoverItem.popType = popOverview.GetValueAsString (Global.POP_OVERVIEW_POP_TYPE_KEY, null);
		discoverItem.popImageUrl = popOverview.GetValueAsString (Global.POP_OVERVIEW_POP_PREVIEW_IMAGE_URL_KEY, null);
		discoverItem.fullSizePopImageUrl = popOverview.GetValueAsString (Global.POP_OVERVIEW_POP_IMAGE_URL_KEY, null);
		discoverItem.isAccessible = IsAccessible (popOverview);
		discoverItem.name = popOverview.GetValueAsString (Global.POP_OVERVIEW_OWNER_DISPLAY_NAME_KEY, null);
		// userType falls back to 0 when the owner's type is absent.
		discoverItem.userType = popOverview.GetValueAsInt (Global.POP_OVERVIEW_OWNER_USER_TYPE_KEY, 0);
		discoverItem.profileImageUrl = popOverview.GetValueAsString (Global.POP_OVERVIEW_OWNER_PROFILE_IMAGE_URL_KEY, null);
		discoverItem.json = popOverview;
		return discoverItem;
	}

	public static bool IsAccessible(JSONNode popOverview) {
		if (popOverview == null) {
			return false;
		}

		JSONNode restrictedKey = popOverview [Global.POP_OVERVIEW_RESTRICTED_KEY];
		// A node without the restricted key counts as not accessible, so a missing flag is not
		// treated as open.
		if (restrictedKey == null) {
			return false;
		}

		if (restrictedKey.AsBool) { 
			JSONNode accessControlEntriesKey = popOverview [Global.POP_OVERVIEW_ACCESS_CONTROL_ENTRIES_KEY];
			if (accessControlEntriesKey == null) {
				return false;
			}
			JSONArray accessList = accessControlEntriesKey.AsArray;
			// Each entry's Value is compared with the saved username. For example, entries
			// ["a","b"] with the username "b" give true, and an empty list gives false.
			foreach (JSONNode acData in accessList) {
				if (acData != null && string.Equals(acData.Value, PlayerPrefs.GetString("username"))) {
					return true;
				}
			}
			return false;
		}

		// Reached only when the restricted key is present and false.
		return true;
	}
}

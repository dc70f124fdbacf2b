/*
 * Turns one JSON record into a flat GalleryItem, copying the id, full image and thumbnail URLs,
 * view and like counts, accessibility, owner display name, owner type and profile image URL. Any
 * key that is absent leaves its field at the default: null for strings, false for isAccessible and
 * 0 for userType.
 */
using UnityEngine;

using SimpleJSON;

public class GalleryItem {

	public string popActionId;
	public string imageUrl;
	public string thumbnailUrl;
	public string viewCount;
	public string likeCount;
	public bool isAccessible;
	public string ownerName;
	public string profileImageUrl;
	public int userType;
	public JSONNode json;

	public static GalleryItem CreateItem( JSONNode jnode ) {

		GalleryItem item = new GalleryItem ();

		JSONNode tempNode = jnode[Popup.FIELD_POP_ACTION_ID];
		if (tempNode != null) {
			item.popActionId = tempNode.Value;
		}

		tempNode = jnode[Popup.FIELD_POP_ACTION_FILES];
		if(tempNode != null && tempNode.Count > 0) {
			// Only the first entry of the files array is read; any further entries are ignored.
			JSONNode popActionFileNode = tempNode[0];
			JSONNode fileNode = popActionFileNode[Popup.FIELD_FILE];
			if (fileNode != null) {
				tempNode = fileNode[Popup.FIELD_FILE_URL];
				if(tempNode != null) {
					item.imageUrl = tempNode.Value;
				}
				tempNode = fileNode[Popup.FIELD_PREVIEW_IMAGE];
				
				// The thumbnail URL sits one level deeper, under the preview image's own file
				// node, so the path is file, then preview image, then file, then URL.
				if(tempNode != null) {
					tempNode = tempNode[Popup.FIELD_FILE];
					if(tempNode != null) {
						tempNode = tempNode[Popup.FIELD_FILE_URL];
						if(tempNode != null) {
							item.thumbnailUrl = tempNode.Value;
						}
					}
				}
			}
		}
		
		tempNode = jnode[Popup.FIELD_VIEW_COUNT];
		if(tempNode != null) {
			item.viewCount = tempNode.Value;
		}
		
		tempNode = jnode[Popup.FIELD_LIKE_COUNT];
		if(tempNode != null) {
			item.likeCount = tempNode.Value;
		}

		item.isAccessible = Global.IsAccessible (jnode);

		JSONNode ownerNode = jnode[Popup.FIELD_OWNER];
		if (ownerNode != null) {
			item.ownerName = Utilities.GetDisplayName(ownerNode);

			tempNode = ownerNode[Popup.FIELD_TYPE];
			if(tempNode != null) {
				item.userType = tempNode.AsInt;
			}
			item.profileImageUrl = Global.GetProfileImageUrlWithUser(ownerNode);
		}

		// The whole source node is kept in json so fields not copied above stay reachable.
		item.json = jnode;

		return item;
	}
}

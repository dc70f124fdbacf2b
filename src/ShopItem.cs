/*
 * Builds a ShopItem from a JSON node, taking the owner fields from "owner" and the product fields
 * from "json_attributes", whose value is JSON text that is parsed a second time. Missing nodes
 * leave fields at their defaults: null for strings and 0 for numbers.
 */
using UnityEngine;
using SimpleJSON;

public class ShopItem
{
	public string productTitle;
	public string itemDescription;
	public double price;
	public string placeName;
	public string address;

	public string ownerName;
	public string ownerProfilePicUrl;
	public int ownerUserType;

	public static ShopItem CreateItem(JSONNode jnode) 
	{
		ShopItem item = new ShopItem();

		JSONNode ownerNode = jnode["owner"];
		if (ownerNode != null) {
			JSONNode profilePicsNode = ownerNode["profile_image"];
			if (profilePicsNode != null) {
				JSONNode fileNode = profilePicsNode["file"];
				if (fileNode != null) {
					// The URL comes from owner.profile_image.file.file_url and stays null if any
					// level is absent.
					item.ownerProfilePicUrl = (string)fileNode["file_url"];
				}
			}
			
			string type = ownerNode["type"].Value;
			// An absent type or the literal text "null" counts as type 0. Any other non-numeric text
			// makes int.Parse throw.
			if (string.IsNullOrEmpty(type) || string.Equals(type, "null")) {
				item.ownerUserType = 0;
			}
			else {
				item.ownerUserType = int.Parse(type);
			}
			
			string displayName = Utilities.GetDisplayName(ownerNode);
			if (displayName != null) {
				// Type 2 owners are shown as the localized "Guest" instead of their name, but only
				// when a display name exists.
				if (item.ownerUserType == 2) {
					displayName = LanguageManager.Instance.Get("Guest");
				}
				
				item.ownerName = displayName;
			}
		}

		JSONNode jsonAttributes = jnode["json_attributes"];
		if (jsonAttributes != null) {
			// The attributes arrive as a string holding JSON, so the cast to string is parsed
			// again.
			JSONNode jattr = JSONNode.Parse ((string)jsonAttributes);
			if (jattr != null) {

				string priceString = jattr["price"].Value;
				double price;
				// A missing or unparsable price leaves price at 0.
				if (System.Double.TryParse(priceString, out price)) {
					item.price = price;
				}
				
				item.placeName = jattr["place_name"].Value;
				item.productTitle = jattr["product_title"].Value;
				item.itemDescription = jattr["item_description"].Value;
				item.address = jattr["address"].Value;
			}
		}
		
		return item;
	}

}

/*
 * Holds one coupon's instance and template fields and saves or restores them as a small JSON
 * string in PlayerPrefs. The fields come either from a single server node that nests the template,
 * or from separate instance and template nodes. SaveToPlayerPrefs writes the JSON under a key
 * built from a pop id and also adds that key to a string array stored under KEY_CACHED_COUPONS.
 * ClearSavedCoupons walks that array to delete every listed key. NewFromPlayerPrefs reads back the
 * same field names that SaveToPlayerPrefs writes.
 */
using UnityEngine;
using SimpleJSON;
using System.Collections.Generic;

public class Coupon
{
	public Coupon() 
	{

	}

	public string CouponInstanceId { get; set; }

	public const string STATUS_ISSUED = "issued";
	public const string STATUS_REDEEMED = "redeemed";

	public string Status { get; set; }

	public string CouponTemplateId { get; set; }

	public string Title { get; set; }

	public string Image { get; set; }

	/// <summary>
	/// The server shape nests the template under "coupon_template" and reads the title from
	/// "description" and the image from "static_coupon_image" then "url", unlike the flat "title"
	/// and "image" fields read by SetTemplate.
	/// </summary>
	public void SetServerInstance(JSONNode instance) 
	{
		if (instance == null) 
		{
			return;
		}

		CouponInstanceId = instance.GetValueAsString("coupon_instance_id");
		SetStatus(instance.GetValueAsString("status"));

		var template = instance["coupon_template"];
		CouponTemplateId = template.GetValueAsString ("coupon_template_id");
		Title = template.GetValueAsString ("description");
		Image = template["static_coupon_image"].GetValueAsString ("url");
	}

	public void SetInstance(JSONNode instance) 
	{
		if (instance == null) 
		{
			return;
		}

		CouponInstanceId = instance.GetValueAsString("coupon_instance_id");
		SetStatus(instance.GetValueAsString("status"));
	}

	public void SetTemplate(JSONNode template) {
		if (template == null) {
			return;
		}

		CouponTemplateId = template.GetValueAsString("coupon_template_id");
		Title = template.GetValueAsString("title");
		Image = template.GetValueAsString("image");
	}

	public void SetStatus(string s) 
	{
		Status = s;
	}

	public void SaveToPlayerPrefs(string popId) 
	{
		// Uses the same key format as HasSavedCoupon and NewFromPlayerPrefs, so popId "7" gives
		// the key "coupon-7".
		string key = "coupon-" + popId;
		// The braces are doubled because string.Format treats single braces as placeholders. A
		// null string field becomes the JSON literal null.
		string value = string.Format(
			"{{\"coupon_template_id\":{0}," +
			"\"title\":{1}," +
			"\"image\":{2}," +
			"\"coupon_instance_id\":{3}," + 
			"\"status\":{4}" + 
			"}}",
			(CouponTemplateId != null ? GetQuotedString(CouponTemplateId) : "null"),
			(Title != null ? GetQuotedString(Title) : "null"),
			(Image != null ? GetQuotedString(Image) : "null"),
			(CouponInstanceId != null ? GetQuotedString(CouponInstanceId) : "null"),
			(Status  != null ? GetQuotedString(Status) : STATUS_ISSUED)
		);



		PlayerPrefs.SetString(key, value);
		PlayerPrefs.Save();

		//we need to append this key to our store
		//we will need to clear out all of these codes for the next round
		if (PlayerPrefs.HasKey(KEY_CACHED_COUPONS))
		{
			// The stored array is copied into a list and the new key is appended. Saving the same
			// popId twice lists its key twice, which ClearSavedCoupons tolerates because it checks
			// HasKey before each delete.
			string[] cachedCouponKeys = PlayerPrefsX.GetStringArray(KEY_CACHED_COUPONS);
			var tempList = new List<string>(cachedCouponKeys);
			tempList.Add(key);
			PlayerPrefsX.SetStringArray(KEY_CACHED_COUPONS, tempList.ToArray());
		}
		else 
		{
			var tempList = new List<string>();
			tempList.Add(key);
			PlayerPrefsX.SetStringArray(KEY_CACHED_COUPONS, tempList.ToArray());
		}
		PlayerPrefs.Save();
		Debug.Log("saved coupon: " + value);
	}

	/// <summary>
	/// Each key listed in the cached array is deleted first, and then the array itself is deleted.
	/// If no array is stored, this only calls Save.
	/// </summary>
	public static void ClearSavedCoupons() 
	{
		if (PlayerPrefs.HasKey(KEY_CACHED_COUPONS))
		{
			string[] cachedCouponKeys = PlayerPrefsX.GetStringArray(KEY_CACHED_COUPONS);
			//remove each one
			foreach (string cachedCouponKey in cachedCouponKeys)
			{
				if (PlayerPrefs.HasKey(cachedCouponKey))
				{
					PlayerPrefs.DeleteKey(cachedCouponKey);
				}
			}
			//remove our saved keys
			PlayerPrefs.DeleteKey(KEY_CACHED_COUPONS);
		}
		
		PlayerPrefs.Save();
	}
	
	public static bool HasSavedCoupon(string popId)
	{
		string key = "coupon-" + popId;
		return PlayerPrefs.HasKey(key);
	}

	/// <summary>
	/// Expects a value written by SaveToPlayerPrefs; HasSavedCoupon checks beforehand that the key
	/// exists.
	/// </summary>
	public static Coupon NewFromPlayerPrefs(string popId) 
	{
		string key = "coupon-" + popId;
		string value = PlayerPrefs.GetString(key);
		
		JSONNode theObject = JSONNode.Parse(value);
		var coupon = new Coupon();
		coupon.CouponInstanceId = theObject.GetValueAsString("coupon_instance_id");
		coupon.CouponTemplateId = theObject.GetValueAsString("coupon_template_id");
		coupon.Title = theObject.GetValueAsString("title");
		coupon.Image = theObject.GetValueAsString("image");
		coupon.Status = theObject.GetValueAsString("status");
		return coupon;
	}

	public const string KEY_CACHED_COUPONS = "cached-coupon-keys";

	//HELPER FUNCTION
	string GetQuotedString(string str) 
	{
		return '\"' + str + '\"';
	}
}

// Working replacement for the PlayerPrefsX helper: written from its caller in src/ (Coupon.cs).
// A string array is kept in PlayerPrefs under its key as JSON array text.
using SimpleJSON;
using UnityEngine;

public class PlayerPrefsX
{
	public static void SetStringArray(string key, string[] stringArray)
	{
		JSONArray array = new JSONArray();
		foreach (string s in stringArray)
			array.Add(new JSONData(s));
		PlayerPrefs.SetString(key, array.ToString());
	}

	/// <summary>An empty array when the key is missing or holds no array.</summary>
	public static string[] GetStringArray(string key)
	{
		JSONNode node = null;
		try {
			node = JSON.Parse(PlayerPrefs.GetString(key));
		} catch (System.FormatException) {
		}
		JSONArray array = node != null ? node.AsArray : null;
		if (array == null)
			return new string[0];
		string[] result = new string[array.Count];
		for (int i = 0; i < result.Length; i++)
			result[i] = array[i].Value;
		return result;
	}
}

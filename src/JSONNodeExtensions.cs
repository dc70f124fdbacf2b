using UnityEngine;
using System;
using System.Runtime.InteropServices;
using SimpleJSON;

public static class JSONNodeExtensions {

	/// <summary>
	/// An empty or null key is reported as absent without indexing the node.
	/// </summary>
	public static bool HasKey(this JSONNode node, string key) {
		if (string.IsNullOrEmpty(key)) {
			return false;
		}
		JSONNode value = node[key];
		if (value == null) {
			return false;

		}
		return true;
	}

	/// <summary>
	/// A SimpleJSON null value reads back as the text "null", so both a missing node and an
	/// explicit JSON null count as null here.
	/// </summary>
	public static bool IsNull(this JSONNode node) {
		if (node == null) {
			return true;
		}
		if (node.Value == "null") {
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Each typed getter returns the default when the node itself is missing, the key is missing,
	/// or the value is JSON null.
	/// </summary>
	public static string GetValueAsString(this JSONNode node, string key, string defaultValue = null) {
		if (node == null) {
			return defaultValue;
		}
		JSONNode value = node[key];
		if (value.IsNull()) {
			return defaultValue;
		} else {
			return value.Value;
		}
	}
	
	public static int GetValueAsInt(this JSONNode node, string key, int defaultValue = 0) {
		if (node == null) {
			return defaultValue;
		}
		JSONNode value = node[key];
		if (value.IsNull()) {
			return defaultValue;
		} else {
			return value.AsInt;
		}
	}
	
	public static float GetValueAsFloat(this JSONNode node, string key, float defaultValue = 0.0f) {
		if (node == null) {
			return defaultValue;
		}
		JSONNode value = node[key];
		if (value.IsNull()) {
			return defaultValue;
		} else {
			return value.AsFloat;
		}
	}
	
	public static bool GetValueAsBool(this JSONNode node, string key, bool defaultValue = false) {
		if (node == null) {
			return defaultValue;
		}
		JSONNode value = node[key];
		if (value.IsNull()) {
			return defaultValue;
		} else {
			return value.AsBool;
		}
	}
	
	/// <summary>
	/// Only a three-element array becomes a vector; for example [1, 2.5, 0] gives (1, 2.5, 0),
	/// while two or four elements give the default.
	/// </summary>
	public static Vector3 GetValueAsVector3(this JSONNode node, string key, [Optional] Vector3 defaultValue) {
		if (node == null) {
			return defaultValue;
		}
		JSONNode value = node[key];
		if (value.IsNull()) {
			return defaultValue;
		} else {
			if (value.AsArray != null && value.AsArray.Count == 3) {
				return new Vector3(value[0].AsFloat, value[1].AsFloat, value[2].AsFloat);
			} else {
				return defaultValue;
			}
		}
	}
	
	/// <summary>
	/// Gets the pop node. Will return null if does not exists. Safe to use
	/// </summary>
	/// <returns>The pop.</returns>
	/// <param name="popAction">Pop action.</param>
	public static JSONNode GetPop(this JSONNode popAction) {
		// Any indexing failure along the path is swallowed, so callers get null rather than an
		// exception.
		JSONNode node = null;
		try {
			node = popAction["pop_pop_actions"][0]["pop"];
		} catch (Exception) {
			// Just catch the error
		}
		return node;
	}
	
	/// <summary>
	/// Gets the pop action node. Will return null if does not exists. Safe to use
	/// </summary>
	/// <returns>The pop action.</returns>
	/// <param name="pop">popAction["pop"]</param>
	/// <param name="type">"pop_action_type"</param>
	public static JSONNode GetPopAction(this JSONNode pop, string type) {
		JSONNode node = null;
		try {
			JSONNode popActions = pop["pop_pop_actions"];
			int count = popActions.Count;
			for (int i = 0; i < count; i++) {
				JSONNode popAction = popActions[i];
				if (popAction != null) {
					JSONNode innerPopAction = popAction["pop_action"];
					if (innerPopAction != null) {
						JSONNode actionType = innerPopAction["pop_action_type"];
						if (actionType != null && actionType.Value == type) {
							node = innerPopAction;
							break;
						}
					}
				}
			}
		} catch (Exception) {
			// Just catch the error
		}
		return node;
	}
	
	/// <summary>
	/// Gets the json attributes node. Will return null if does not exists. Safe to use
	/// </summary>
	/// <returns>The json attributes.</returns>
	/// <param name="popAction">Pop action.</param>
	public static JSONNode GetJsonAttributes(this JSONNode popAction) {
		JSONNode node = null;
		try {
			// json_attributes holds JSON encoded as a string, so it is parsed a second time; bad
			// text yields null.
			string data = popAction["json_attributes"].Value;
			node = JSONNode.Parse(data);
		} catch (Exception) {
			// Just catch the error
		}
		return node;
	}
	
	/// <summary>
	/// Gets the pop image node. Will return null if does not exists. Safe to use
	/// </summary>
	/// <returns>The pop image.</returns>
	/// <param name="popNode">popAction["pop"]</param>
	public static JSONNode GetPopImage(this JSONNode popNode) {
		if (popNode != null) {
			JSONNode popImages = popNode["pop_images"];
			if (popImages != null && popImages.AsArray != null && popImages.AsArray.Count > 0) {
				JSONNode popImage = popImages[0];
				JSONNode image = popImage["image"];
				if (image != null) {
					return image;
				}
			}
		}
		return null;
	}
	
	/// <summary>
	/// Gets the image URL. Will return null if does not exists. Safe to use
	/// </summary>
	/// <returns>The image URL.</returns>
	/// <param name="imageNode">Image node.</param>
	public static string GetImageUrl(this JSONNode imageNode) {
		if (imageNode != null) {
			JSONNode file = imageNode["file"];
			if (file != null) {
				JSONNode fileUrl = file["file_url"];
				if (fileUrl != null) {
					string url = fileUrl.Value;
					return url;
				}
			}
		}
		return null;
	}
	
	/// <summary>
	/// Gets the username. Will return null if does not exists. Safe to use
	/// </summary>
	/// <returns>The username.</returns>
	/// <param name="sourceNode">Source node.</param>
	public static string GetUsername(this JSONNode sourceNode) {
		if (sourceNode != null) {
			JSONNode owner = sourceNode["owner"];
			if (owner != null) {
				JSONNode username = owner["username"];
				if (username != null) {
					return username.Value;
				}
			}
		}
		return null;
	}
}

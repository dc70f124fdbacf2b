/*
 * Serializable record of one message board entry that keeps date and counts as strings and holds
 * the pop action as a JSON node.
 */
using System;
using UnityEngine;
using SimpleJSON;

[Serializable]
public class MessageBoardItem 
{

	public string userId;
	public string popType;
	public string popActionId;
	public string profileImageUrl;
	public string audioFileUrl;
	public string authorName;
	public string date;
	public string viewCount;
	public string likeCount;
	public int userType;
	public float audioLength;

	public JSONNode popActionJSONNode;
}

/*
 * Turns one message's JSON object into fields: a created date, a repeat count, two action strings,
 * raw JsonData for the title, body and button entries, and a list of AppMessageCondition built
 * from the "parameters" array. Every lookup goes through GetProperty, which yields null for an
 * absent key. ShouldShowMessage then combines every condition's IsTrue result with AND, so a
 * message with no conditions is always shown.
 */
using System.Collections.Generic;
using LitJson;

public class AppMessage {
	// static params in json
	const string CREATED_DATE_PARAM = "createddate";
	const string URL_PARAM = "URL";
	const string REPEAT_COUNT_PARAM = "repeat_count";
	const string CHECKING_PARAM = "parameters";
	const string TITLE_PARAM = "title";
	const string BODY_PARAM = "body";
	const string POSITIVE_BUTTON_PARAM = "positive_button";
	const string POSITIVE_ACTION_PARAM = "positive_action";
	const string NEGATIVE_BUTTON_PARAM = "negative_button";
	const string NEGATIVE_ACTION_PARAM = "negative_action";

	public long createdDate;
	public string repeatCount;

	public JsonData titleArray;
	public JsonData bodyArray;
	public JsonData positiveButtonArray;
	public JsonData negativeButtonArray;

	public string positiveAction;
	public string negativeAction;

	private JsonData _messagesJsonData;
	public  List<AppMessageCondition> conditionsArray;

	public AppMessage(JsonData theJsonData)
	{
		// A null input leaves every field at its default, so conditionsArray stays null and
		// ShouldShowMessage returns true.
		if(theJsonData == null)
		{
			return;
		}

		_messagesJsonData = theJsonData;

		JsonData jCreatedDate = GetProperty(theJsonData, CREATED_DATE_PARAM);
		// Only a long-typed value is taken; an int-typed or absent date leaves createdDate at 0.
		if(jCreatedDate != null && jCreatedDate.IsLong)
		{
			createdDate = (long)jCreatedDate;
		}

		positiveAction = GetPropertyString(theJsonData, POSITIVE_ACTION_PARAM);
		negativeAction = GetPropertyString(theJsonData, NEGATIVE_ACTION_PARAM);

		positiveButtonArray = GetProperty(theJsonData, POSITIVE_BUTTON_PARAM);
		negativeButtonArray = GetProperty(theJsonData, NEGATIVE_BUTTON_PARAM);
		titleArray = GetProperty(theJsonData, TITLE_PARAM);
		bodyArray = GetProperty(theJsonData, BODY_PARAM);
		// An absent key makes GetPropertyInt return -1, so repeatCount becomes "-1"; a stored 3
		// becomes "3".
		repeatCount = GetPropertyInt(theJsonData, REPEAT_COUNT_PARAM) + string.Empty;
		JsonData importantParamArray = GetProperty(theJsonData, CHECKING_PARAM);

		if(importantParamArray != null && importantParamArray.IsArray)
		{
			int count = importantParamArray.Count;
			for (int i = 0; i < count; i++) {
				JsonData itemJsonData = importantParamArray[i];
				AppMessageCondition itemCondition = new AppMessageCondition(itemJsonData);
				if(itemCondition != null)
				{
					// The list is created on the first condition, so an absent or empty
					// "parameters" array leaves it null rather than empty.
					if(conditionsArray == null)
					{
						conditionsArray = new List<AppMessageCondition>();
					}
					conditionsArray.Add(itemCondition);
				}
			}
		}
	}

	private int GetPropertyInt(JsonData fromData, string propertyName)
	{
		JsonData value = GetProperty(fromData, propertyName);
		if(value != null)
		{
			// The explicit cast expects an int-typed value; -1 is returned only for an absent key.
			return (int)value;
		}

		return -1;
	}

	private string GetPropertyString(JsonData fromData, string propertyName)
	{
		JsonData value = GetProperty(fromData, propertyName);
		if(value != null)
		{
			return (string)value;
		}

		return null;
	}

	private JsonData GetProperty(JsonData fromData, string propertyName)
	{
		// Checking Keys first lets an absent key yield null instead of going to the indexer.
		if(fromData == null || propertyName == null || !fromData.Keys.Contains(propertyName))
		{
			return null;
		}

		return fromData[propertyName];
	}

	public bool ShouldShowMessage()
	{
		bool shouldShow = true;
		if(conditionsArray !=  null && conditionsArray.Count > 0)
		{
			foreach(AppMessageCondition condition in conditionsArray)
			{
				// With &&, IsTrue is no longer called once any condition is false. Example:
				// results true, false, true give false, and the third IsTrue is skipped.
				shouldShow = shouldShow && condition.IsTrue();
			}
		}
		return shouldShow;
	}
}

using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

/// This class is to query the configuration info
/// and as well manage application message alert.
public class SPConfigurationRequester : MonoBehaviour
{
	// JSON keys for app messages
	private const string KEY_APP_MESSAGE_LANGUAGE = "language";
	private const string KEY_APP_MESSAGE_TEXT = "text";
	
	/// <summary>
	/// Position in _messageArray of the popup on screen; the dismiss callback reads it, so it must
	/// not change while a popup is open.
	/// </summary>
	private int _indexMessageShowed;
	private List<AppMessage> _messageArray;
	private Popup _appMessageAlert;
	/// <summary>
	/// Skips the first resume event so a refresh on resume only happens after a real pause; Start
	/// already covers launch.
	/// </summary>
	private bool _didPause;

	private void Start()
	{
		// Created here because MessageUpgrade clears it and assumes it exists.
		_messageArray = new List<AppMessage>();
		StartCoroutine(DownloadConfig(delegate (bool theResult) {
			MessageUpgrade();
		}));
	}
	
	private void OnApplicationPause(bool isPause)
	{
		if (!isPause && _didPause)
		{
			StartCoroutine(DownloadConfig(delegate(bool theResult) {
				MessageUpgrade();
			}));
		}
		else
		{
			_didPause = true;
		}
	}
	
	// A delegate method to tell the upper class the result.
	public delegate void DownloadConfigFileDelegate(bool result);
	
	/**
	 * Queries online config file from API and save to local
	 */
	private IEnumerator DownloadConfig(DownloadConfigFileDelegate theDelegate)
	{
		// Refreshes before downloading and again after, so the messages read later come from the
		// newly saved file.
		yield return StartCoroutine(SPConfiguration.SharedConfig.RefreshConfig());
		SPConfiguration.SharedConfig.DownloadConfigFile(delegate(bool theResult) {
			// On a failed download the delegate is never called, so no messages are shown for that
			// attempt.
			if (theResult)
			{
				StartCoroutine(RefreshConfigAfterDownload(theDelegate, theResult));
			}
		});
	}
	
	private IEnumerator RefreshConfigAfterDownload(DownloadConfigFileDelegate theDelegate, bool theResult)
	{
		yield return StartCoroutine(SPConfiguration.SharedConfig.RefreshConfig());
		if (theDelegate != null)
		{
			theDelegate(theResult);
		}
	}
	
	/**
	 * Messages that the user received.
	 */
	private void MessageUpgrade()
	{	
		_indexMessageShowed = 0;
		JsonData appMessageJsonArray = SPConfiguration.SharedConfig.GetConfigForKey ("messages");
		_messageArray.Clear();
		// Throws if the config has no "messages" entry.
		var length = appMessageJsonArray.Count;
		for (var index=0; index < length; index++)
		{
			var message = new AppMessage(appMessageJsonArray[index]);
			// Only messages that pass their own check are queued; they are then shown one after
			// another, each on the previous one's dismissal.
			if (message.ShouldShowMessage())
			{
				_messageArray.Add(message);
				Debug.Log("Should show message");
			}
			else
			{
				Debug.Log("Should not show message");
			}
		}
		
		if (_messageArray.Count > 0)
		{
			ShowMessageAtIndex(_indexMessageShowed);
		}
	}

	/**
	 * Deduce app message language value from the passed in language parameter
	 * @param language to parse
	 * @return app message language value
	 */
	private string GetAppMessageLanguageValue(string language)
	{
		var appMessageLanguageValue = "";
		// Maps the app language to the code used in message JSON; any other language gives "",
		// which matches no entry, so texts come back empty.
		if (string.Equals(language, LanguageManager.ENGLISH_LANGUAGE))
		{
			appMessageLanguageValue = "en";
		}
		else if (string.Equals(language, LanguageManager.TRADITIONAL_CHINESE_LANGUAGE))
		{
			appMessageLanguageValue = "zh";
		}
		else if (string.Equals(language, LanguageManager.SIMPLIFIED_CHINESE_LANGUAGE))
		{
			appMessageLanguageValue = "zhcn";
		}
		
		return appMessageLanguageValue;
	}
	
	/**
	 * Deduce app message language value from the currently selected language
	 * @return app message language value
	 */
	private string GetAppMessageLanguageValue()
	{
		var selectedLanguage = LanguageManager.GetSelectedLanguage();
		return GetAppMessageLanguageValue(selectedLanguage);
	}
	
	/**
	 * Use language to parse arrays and acquire appropriate language specific value
	 * @param Json array
	 * @return app message text
	 */
	private string GetLocalizedAppMessageText(JsonData array)
	{
		var appMessageText = "";
		var length = array.Count;
		for (var index=0; index < length; index++)
		{
			var jsonObjectForLanguage = array[index];
			// Entries that are not objects are skipped; the first entry in the matching language
			// wins.
			if (jsonObjectForLanguage.IsObject 
			    && string.Equals((string) jsonObjectForLanguage[KEY_APP_MESSAGE_LANGUAGE], GetAppMessageLanguageValue()))
			{
				appMessageText = (string) jsonObjectForLanguage[KEY_APP_MESSAGE_TEXT];
				break;
			}
		}
		return appMessageText;
	}
	
	/**
	 * Show message alert index
	 */
	private void ShowMessageAtIndex(int index)
	{
		var message = _messageArray[index];
		// int.Parse throws on a non-numeric or null repeat count. -1 means show every time without
		// counting.
		var repeatCount = int.Parse(message.repeatCount);
		var createdKey = "app-upgrade-message-" + message.createdDate;
		var messageShownCount = PlayerPrefs.GetString(createdKey);
		if (repeatCount >= -1)
		{
			// The stored value is the number of the next showing. Example: repeatCount 2, nothing
			// stored: shown and stored as 2; shown again and stored as 3; next check 3 <= 2 fails.
			var shouldShow = repeatCount == -1 || (repeatCount >= 0 && (string.IsNullOrEmpty(messageShownCount) || int.Parse(messageShownCount) <= repeatCount));
			if (!shouldShow)
			{
				// Past its repeat count: the chain moves on to the next queued message.
				if (++_indexMessageShowed < _messageArray.Count)
				{
					ShowMessageAtIndex(_indexMessageShowed);
				}
				return;
			}
			
			if (_appMessageAlert != null)
			{
				// Only one popup at a time: an open one is dismissed with index 0 before the next
				// is built.
				_appMessageAlert.DismissWithClickedButtonIndex(0);
			}
			if (message.titleArray != null || message.bodyArray != null)
			{
				var negativeButtonString = message.negativeButtonArray != null ? 
					GetLocalizedAppMessageText(message.negativeButtonArray) : null;
				var positiveButtonString = message.positiveButtonArray != null ?
					GetLocalizedAppMessageText(message.positiveButtonArray) : null;
				// With no buttons defined, a localized Close button is supplied so the popup can
				// be dismissed.
				if (message.negativeButtonArray == null && message.positiveButtonArray == null)
				{
					negativeButtonString = LanguageManager.Instance.Get("Close");
				}
				
				// Delegate upon dismissal
				_appMessageAlert = Popup.Alloc().Init(
					GetLocalizedAppMessageText(message.bodyArray ?? message.titleArray), 
					negativeButtonString, 
					positiveButtonString, 
					null, 
					delegate (int theIndex) 
					{
						_appMessageAlert = null;
						var theMessage = _messageArray[_indexMessageShowed];
						var negativeURLString = theMessage.negativeAction;
						var positiveURLString = theMessage.positiveAction;

						Debug.Log("Force upgrade index tapped: " + theIndex);
						if (theIndex == 0)
						{
							if (theMessage.negativeButtonArray != null)
							{
								if (negativeURLString != null)
								{
									Application.OpenURL(negativeURLString);
								}
							}
							else if (message.positiveButtonArray != null && positiveURLString != null)
							{
								Application.OpenURL(positiveURLString);
							}
						}
						else if (positiveURLString != null)
						{
							Application.OpenURL(positiveURLString);
						}
						// Advancing here chains the remaining queued messages, one per dismissal.
						_indexMessageShowed++;
						
						if (_indexMessageShowed < _messageArray.Count)
						{
							ShowMessageAtIndex(_indexMessageShowed);
						}
					},
					false);
				}
			
			// Increment the show count based on repeat count parameter.
			// Persist only if repeat count is not -1.
			if (_appMessageAlert != null)
			{
				if (messageShownCount == null || string.Equals(messageShownCount, string.Empty))
				{
					messageShownCount = "1";
				}
				
				if (repeatCount != -1)
				{
					var newShowCount = int.Parse(messageShownCount) + 1;
					PlayerPrefs.SetString(createdKey, newShowCount.ToString());
					PlayerPrefs.Save();
				}
			}
		}
	}
}

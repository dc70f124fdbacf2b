/*
 * Collects the content for a new pop or a reply message and sends it through CreatePopManager and
 * RestStore. In rich-image mode the first tab lists picked videos, scaled images and YouTube
 * links, the second holds free text and the third a web address. In business-card mode the second
 * tab becomes an editable card whose fields can be prefilled from an image annotation request made
 * in ViewDidAppear. The table views call back into this class as their data source, and the cells
 * report edits back into the shared lists and string fields. Picker events are subscribed in
 * ViewWillAppear and released in ViewWillDisappear, so each appearance binds them once.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using System.Linq;
using BestHTTP;
using System.IO;
using Prinovio;
using LitJson;
using System.Text;
using System;
using System.Text.RegularExpressions;
using System.Net;

public class EnterPopDetailsViewController : ListViewDownloader, ITableViewDataSource
{
	/// <summary>
	/// Callback shape for a discover request that reports the parsed result together with the tab
	/// index it belongs to.
	/// </summary>
	public delegate void OnDiscoverPopsRequestFinishedDelegate(JSONNode result, int index);


	/// <summary>
	/// Replaces the second tab in business-card mode, and its TableView gets this controller as
	/// data source.
	/// </summary>
	public GameObject businessCardTableView;
	public GameObject titleCell;
	public GameObject shortMessageCell;

	/// <summary>
	/// Message context filled by Init and written into the message's json_attributes by
	/// CreateMessage.
	/// </summary>
	public string messageParentPopId;
	public string messageUserDisplayName;
	public string messageProfileImageUrl;
	public int messageUserType;
	public string messagePopType;
	public string messagePopImageUrl;

	/// <summary>
	/// Disabled while a message is being sent, and enabled again on every finishing path of
	/// SendButtonTapped and CreateMessage.
	/// </summary>
	public Button sendButton;

	public GameObject[] tabBarButtons;
	public EnterPopDetailsCell cellPrefab;
	public UploadCell uploadCellPrefab;
	public AddItemTableViewCell addItemTableViewCellPrefab;
	public NewItemTableViewCell newItemTableViewCellPrefab;
	public InputFieldCell inputFieldCellPrefab;

	/// <summary>
	/// Media list of the first tab: one row per item, then the upload row, then an optional
	/// load-more row.
	/// </summary>
	public TableView _tableView;
	/// <summary>
	/// Set only in ViewDidLoad for business-card pops, so a non-null value also marks business-card
	/// mode.
	/// </summary>
	TableView _businessCardTableView;
	/// <summary>
	/// Counts created media cells, used only to give each new instance a distinct object name.
	/// </summary>
	int _numInstancesCreated;
	int _cellIndex;

	/// <summary>
	/// Paging state read by the row count and the load-more visibility handler.
	/// </summary>
	TableViewStates _tableViewState;
	const int NUM_OF_ITEMS_PER_PAGE = 20;

	/// <summary>
	/// Picked media in display order; the row number of a media cell is its index here.
	/// </summary>
	List<MediaItem> _itemList;

	HTTPRequest _discoverRequest;

	/// <summary>
	/// When false, the text tab and the web address tab exclude each other, as enforced in
	/// TabButtonTapped.
	/// </summary>
	public bool isAllowInputInAllTabs = true;

	string _videoPath;

	byte[] _capturedImagePngData;
	JsonData _imageJsonData;
	/// <summary>
	/// Row of a newly added YouTube item whose input field should get focus once drawn; -1 means
	/// none.
	/// </summary>
	int _indexYoutubeItem = -1;
	/// <summary>
	/// Business-card fields: filled by the annotation response and by input cell edits, read back
	/// by the card row builder and by the JSON builders on submit.
	/// </summary>
	string name = string.Empty;
	string companyName = string.Empty;
	string officeAddress = string.Empty;
	string skypeId = string.Empty;
	string linkedInId = string.Empty;
	string companyWebsite = string.Empty;
	/// <summary>
	/// Emails and phone numbers shown as the variable-length rows of the business card table; their
	/// counts shift every row after them.
	/// </summary>
	List<string> _emailList;
	List<string> _phoneNumberList;

	public Main.POP_TYPE popType = Main.POP_TYPE.rich_image;

	/// <summary>
	/// Attribute names shared by the annotation response parser and the attribute list sent with a
	/// business-card pop.
	/// </summary>
	const string POP_ATTRIBUTES_KEY_FIRST_NAME = "first_name";
	const string POP_ATTRIBUTES_KEY_MIDDLE_NAME = "middle_name";
	const string POP_ATTRIBUTES_KEY_LAST_NAME = "last_name";
	const string POP_ATTRIBUTES_KEY_WEB_ADDRESS = "web_address";
	const string POP_ATTRIBUTES_KEY_COMPANY = "company";
	const string POP_ATTRIBUTES_KEY_EMAIL_ADDRESS = "email_address";
	const string POP_ATTRIBUTES_KEY_PHONE = "phone";
	const string POP_ATTRIBUTES_KEY_STREET_ADDRESS = "street_address";
	const string POP_ATTRIBUTES_KEY_CITY = "city";
	const string POP_ATTRIBUTES_KEY_COUNTRY = "country";

	/// <summary>
	/// Loaded in Awake; the video sprite marks item types 0 and 2, the image sprite type 1.
	/// </summary>
	Sprite _videoTypeSprite;
	Sprite _imageTypeSprite;

	bool _clicked = false;

	/// <summary>
	/// Folder for scaled image copies, emptied and removed after a message request finishes.
	/// </summary>
	string TEMP_FOLDER { get { return Application.persistentDataPath + "/temp_image_folder"; } }

	/// <summary>
	/// Pending message request, kept so BackButtonTapped can abort it.
	/// </summary>
	HTTPRequest aer;

	private bool _atTop = true;

	/// <summary>
	/// Plain pass-through accessor over the backing field.
	/// </summary>
	public byte[] capturedImagePngData
	{
		get
		{
			return _capturedImagePngData;
		}

		set
		{
			_capturedImagePngData = value;
		}
	}

	/// <summary>
	/// Image record for this pop: read for annotation in ViewDidAppear and passed along to every
	/// CreatePop call.
	/// </summary>
	public JsonData imageJsonData
	{
		get
		{
			return _imageJsonData;
		}

		set
		{
			_imageJsonData = value;
		}
	}

	/// <summary>
	/// Pop ids that receive the message; CreateMessage creates it when null and always adds the
	/// parent pop.
	/// </summary>
	public List<string> SelectedPopIdListForMessageRecipient { get; set; }

	/// <summary>
	/// Copies the reply target from a pop item, and takes the owner's name, type and picture only
	/// when the item carries JSON.
	/// </summary>
	public void Init(MyPopsItem item)
	{
		messageParentPopId = item.popID;
		messagePopType = item.popType;
		messagePopImageUrl = item.popImageUrl;
		JSONNode json = item.json;
		if (json != null)
		{
			messageUserDisplayName = json.GetValueAsString(Global.POP_OVERVIEW_OWNER_DISPLAY_NAME_KEY);
			messageUserType = json.GetValueAsInt(Global.POP_OVERVIEW_OWNER_USER_TYPE_KEY, 0);
			messageProfileImageUrl = json.GetValueAsString(Global.POP_OVERVIEW_OWNER_PROFILE_IMAGE_URL_KEY);
		}
	}

	/// <summary>
	/// Creates the lists, then shows only the first tab: it gets full alpha and input, while the
	/// rest are hidden and stop blocking raycasts. Indicators are read by the same index, so there
	/// must be at least as many indicators as tabs.
	/// </summary>
	void Awake()
	{
		_emailList = new List<string>();
		_phoneNumberList = new List<string>();

		int i = 0;
		foreach (GameObject tableViewGameObject in tableViewGameObjectArray)
		{
			CanvasGroup group = tableViewGameObject.GetComponent<CanvasGroup>();

			GameObject indicator = indicators[i];
			if (i == 0)
			{
				group.alpha = 1f;
				EnableInteract(group, true);
				indicator.GetComponent<CanvasRenderer>().SetAlpha(1f);
			}
			else
			{
				group.alpha = 0f;
				EnableInteract(group, false);
				indicator.GetComponent<CanvasRenderer>().SetAlpha(0f);
			}

			i++;
		}

		_itemList = new List<MediaItem>();

		// Media type icons are loaded once here from Resources and reused for every cell.
		_videoTypeSprite = Resources.Load<Sprite>("Graphics/cny/@3x/symbol-video");
		_imageTypeSprite = Resources.Load<Sprite>("Graphics/cny/@3x/symbol-image");
	}

	/// <summary>
	/// Restores the indicator of the tab that was active, since the view may come back after
	/// another screen was pushed.
	/// </summary>
	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		int i = 0;
		foreach (GameObject tableViewGameObject in tableViewGameObjectArray)
		{
			GameObject indicator = indicators[i];
			if (i == _index)
			{
				indicator.GetComponent<CanvasRenderer>().SetAlpha(1f);
			}
			else
			{
				indicator.GetComponent<CanvasRenderer>().SetAlpha(0f);
			}

			i++;
		}

		// Subscriptions are paired with the removals in ViewWillDisappear; without that pairing
		// each appearance would add another handler and a pick would add the item more than once.
		PickerEventListener.onVideoSelect += OnVideoSelect;
		PickerEventListener.onImageSelect += OnImageSelect;
		PickerEventListener.onError += OnError;
		PickerEventListener.onCancel += OnCancel;
	}

	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();

		PickerEventListener.onVideoSelect -= OnVideoSelect;
		PickerEventListener.onImageSelect -= OnImageSelect;
		PickerEventListener.onError -= OnError;
		PickerEventListener.onCancel -= OnCancel;
	}

	/// <summary>
	/// Configures the table views; in business-card mode the card replaces tab 1 and the third tab
	/// button is hidden.
	/// </summary>
	public override void ViewDidLoad()
	{
		base.ViewDidLoad();

		if (popType == Main.POP_TYPE.business_card)
		{
			// Swapping the array entry makes tab switching and later lookups of tab 1 use the card
			// view.
			tableViewGameObjectArray[1] = businessCardTableView;
			TableView tableView = businessCardTableView.GetComponentInChildren<TableView>();
			_businessCardTableView = tableView;
			_businessCardTableView.dataSource = this;

			tabBarButtons[2].SetActive(false);
		}

		_tableView.dataSource = this;
		_tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);

		// A fresh paging state; its values drive the load-more row in the row count and cell
		// builder.
		_tableViewState = new TableViewStates();

		// Resets the tag count and share button text when the manager component is present on this
		// object.
		CreatePopManager manager = GetComponent<CreatePopManager>();
		if (manager != null)
		{
			manager.SetNumberOfTags(0);
			manager.SetDefaultShareButtonText();
		}
	}

	/// <summary>
	/// Appends an empty email, which becomes a new row right before the add-phone row, then reloads
	/// so every later row shifts down by one.
	/// </summary>
	public void OnAddEmailCellAddButtonTapped(AddItemTableViewCell cell)
	{
		_emailList.Add(string.Empty);
		_businessCardTableView.ReloadData();
	}

	/// <summary>
	/// Appends an empty phone number as a new row before the office address row and reloads the
	/// card table.
	/// </summary>
	public void OnAddPhoneNumberCellAddButtonTapped(AddItemTableViewCell cell)
	{
		_phoneNumberList.Add(string.Empty);
		_businessCardTableView.ReloadData();
	}


	/// <summary>
	/// Re-enables input and, in business-card mode with an image record, starts prefilling the card
	/// from the image.
	/// </summary>
	public override void ViewDidAppear()
	{
		base.ViewDidAppear();

		_clicked = false;
		GetComponent<CanvasGroup>().interactable = true;

		// Two shapes are handled: an expanded record with a file object carrying file_url, or a
		// bare record with an integer image_id that must be fetched with its file expanded first.
		if (_businessCardTableView != null && imageJsonData != null)
		{
			LitJson.JsonData fileJsonData = imageJsonData["file"];
			if (fileJsonData != null)
			{
				if (fileJsonData.IsObject)
				{
					LitJson.JsonData fileUrlJsonData = fileJsonData["file_url"];
					if (fileUrlJsonData != null && fileUrlJsonData.IsString)
					{
						Spinner.Instance.Show();
						AnnotateImage((string)fileUrlJsonData);
					}
				}
				else
				{
					LitJson.JsonData imageIdJsonData = imageJsonData["image_id"];
					if (imageIdJsonData != null && imageIdJsonData.IsInt)
					{
						Spinner.Instance.Show();

						string uriString = "https://api.pop-platform.example/vendor/app/1.0/images/" + imageIdJsonData + "?$expand=file";

						// The fetched record is parsed with SimpleJSON, and its file.file_url
						// feeds the same annotation call as the expanded case.
						RestStore.Instance.SendJSONRequest(uriString, HTTPMethods.Get, null, null, delegate (HTTPRequest theReq, HTTPResponse theResp) 
                        {
                            Main main = GameObject.FindObjectOfType<Main>();
							bool ok = main.HandleRequestError(theReq, theResp, true);
							if (ok)
							{
								JSONNode result = JSONNode.Parse(theResp.DataAsText);
								JSONNode fileJsonNode = result["file"];
								if (fileJsonNode != null)
                                {
                                    JSONNode fileUrlJsonData = fileJsonNode["file_url"];
									if (fileUrlJsonData != null)
                                    {
                                        AnnotateImage(fileUrlJsonData.Value);
									}
								}
							}
						});
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the first element of the array stored under key when that element is an object;
	/// otherwise null, also for an empty array.
	/// </summary>
	JsonData GetJsonData(JsonData resultJsonData, string key)
	{
		JsonData arrayJsonData = GetArrayJsonData(resultJsonData, key);
		if (arrayJsonData != null && arrayJsonData.Count > 0)
		{
			JsonData dataJsonData = arrayJsonData[0];
			if (dataJsonData.IsObject)
			{
				return dataJsonData;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the value under key only when the key exists and holds an array; otherwise null.
	/// </summary>
	JsonData GetArrayJsonData(JsonData resultJsonData, string key)
	{
		if (resultJsonData.Keys.Contains(key))
		{
			JsonData arrayJsonData = resultJsonData[key];
			if (arrayJsonData != null && arrayJsonData.IsArray)
			{
				return arrayJsonData;
			}
		}
		return null;
	}

	/// <summary>
	/// Posts a business-card detection request for the image URL and copies the detected name,
	/// website, company, emails, phones and address into the card fields, then reloads the card
	/// table. A null URL only hides the spinner.
	/// </summary>
	void AnnotateImage(string fileUrl)
	{
		if (fileUrl == null)
		{
			Spinner.Instance.Hide();
			return;
		}

		// Builds the body {"image":{"url":...},"features":[{"type":"BUSINESS_CARD_DETECTION"}]}
		// with LitJson's writer.
		StringBuilder sb = new StringBuilder();
		JsonWriter writer = new JsonWriter(sb);
		writer.WriteObjectStart();
		writer.WritePropertyName("image");
		writer.WriteObjectStart();
		writer.WritePropertyName("url");
		writer.Write(fileUrl);
		writer.WriteObjectEnd();
		writer.WritePropertyName("features");
		writer.WriteArrayStart();
		writer.WriteObjectStart();
		writer.WritePropertyName("type");
		writer.Write("BUSINESS_CARD_DETECTION");
		writer.WriteObjectEnd();
		writer.WriteArrayEnd();
		writer.WriteObjectEnd();

		string dataAsStr = sb.ToString();
		byte[] rawData = System.Text.Encoding.Default.GetBytes(dataAsStr);

		// The callback hides the spinner on every path, including failed requests and responses
		// without a matching entry.
		RestStore.Instance.SendJSONRequest("https://api.pop-platform.example/vendor/app/1.0/images/annotate", HTTPMethods.Post, null, rawData, delegate (HTTPRequest theReq, HTTPResponse theResp) {

            Main main = GameObject.FindObjectOfType<Main>();
			bool ok = main.HandleRequestError(theReq, theResp, true);
			if (ok)
            {
                Debug.Log("Annotate response: " + theResp.DataAsText);

                string jsonStr = theResp.DataAsText;
                if (jsonStr != null)
                {
                    JsonData resultJsonData = JsonMapper.ToObject(jsonStr);
                    if (resultJsonData != null && resultJsonData.IsObject)
                    {
                        JsonData responsesJsonData = resultJsonData["responses"];
                        if (responsesJsonData != null && responsesJsonData.IsArray)
                        {
                            // Scans responses for the first one typed BUSINESS_CARD_DETECTION; the
                            // break after the reload stops at that one.
                            for (int i = 0; i < responsesJsonData.Count; i++)
                            {
                                JsonData responseJsonData = responsesJsonData[i];
                                if (responseJsonData.IsObject)
                                {
                                    JsonData typeJsonData = responseJsonData["type"];
                                    if (typeJsonData != null && typeJsonData.IsString)
                                    {
                                        string type = (string)typeJsonData;
                                        if (string.Equals(type, "BUSINESS_CARD_DETECTION"))
                                        {
                                            JsonData resultArrayJsonData = responseJsonData["result"];
                                            if (resultArrayJsonData != null && resultArrayJsonData.IsArray && resultArrayJsonData.Count > 0)
                                            {
                                                JsonData resultDataJsonData = resultArrayJsonData[0];
                                                if (resultDataJsonData.IsObject)
                                                {
                                                    // The name comes from the first object in the name
                                                    // array, first and last name joined by one space;
                                                    // with only a last name no leading space is added.
                                                    // Example: first Ann, last Lee gives "Ann Lee".
                                                    JsonData nameJsonData = GetJsonData(resultDataJsonData, "name");
                                                    if (nameJsonData != null)
                                                    {
                                                        JsonData firstNameJsonData = nameJsonData[POP_ATTRIBUTES_KEY_FIRST_NAME];

                                                        name = string.Empty;
                                                        bool addSpace = false;

                                                        if (firstNameJsonData != null && firstNameJsonData.IsString)
                                                        {
                                                            name = name + firstNameJsonData;
                                                            addSpace = true;
                                                        }

                                                        JsonData lastNameJsonData = nameJsonData[POP_ATTRIBUTES_KEY_LAST_NAME];
                                                        if (lastNameJsonData != null && lastNameJsonData.IsString)
                                                        {
                                                            if (addSpace)
                                                            {
                                                                name += " ";
                                                            }
                                                            name = name + lastNameJsonData;
                                                        }
                                                    }

                                                    nameJsonData = GetJsonData(resultDataJsonData, POP_ATTRIBUTES_KEY_WEB_ADDRESS);
                                                    if (nameJsonData != null)
                                                    {
                                                        JsonData valueJsonData = nameJsonData["value"];
                                                        if (valueJsonData != null && valueJsonData.IsString)
                                                        {
                                                            companyWebsite = (string)valueJsonData;
                                                        }
                                                    }

                                                    nameJsonData = GetJsonData(resultDataJsonData, POP_ATTRIBUTES_KEY_COMPANY);
                                                    if (nameJsonData != null)
                                                    {
                                                        JsonData valueJsonData = nameJsonData["value"];
                                                        if (valueJsonData != null && valueJsonData.IsString)
                                                        {
                                                            companyName = (string)valueJsonData;
                                                        }
                                                    }

                                                    // Detected emails and phones are appended to the
                                                    // lists as they stand, after any entries already
                                                    // there.
                                                    nameJsonData = GetArrayJsonData(resultDataJsonData, POP_ATTRIBUTES_KEY_EMAIL_ADDRESS);
                                                    if (nameJsonData != null)
                                                    {
                                                        for (int j = 0; j < nameJsonData.Count; j++)
                                                        {
                                                            JsonData emailJsonData = nameJsonData[j];
                                                            if (emailJsonData.IsObject)
                                                            {
                                                                JsonData valueJsonData = emailJsonData["value"];
                                                                if (valueJsonData != null && valueJsonData.IsString)
                                                                {
                                                                    _emailList.Add((string)valueJsonData);
                                                                }
                                                            }
                                                        }
                                                    }

                                                    nameJsonData = GetArrayJsonData(resultDataJsonData, POP_ATTRIBUTES_KEY_PHONE);
                                                    if (nameJsonData != null)
                                                    {
                                                        for (int j = 0; j < nameJsonData.Count; j++)
                                                        {
                                                            JsonData phoneJsonData = nameJsonData[j];
                                                            if (phoneJsonData.IsObject)
                                                            {
                                                                JsonData valueJsonData = phoneJsonData["value"];
                                                                if (valueJsonData != null && valueJsonData.IsString)
                                                                {
                                                                    _phoneNumberList.Add((string)valueJsonData);
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // Street, city and country are appended to
                                                    // officeAddress with ", " only between parts that
                                                    // exist. Example: street and country only gives
                                                    // "street, country".
                                                    nameJsonData = GetJsonData(resultDataJsonData, "address");
                                                    if (nameJsonData != null)
                                                    {
                                                        bool added = false;

                                                        if (nameJsonData.Keys.Contains(POP_ATTRIBUTES_KEY_STREET_ADDRESS))
                                                        {
                                                            JsonData valueJsonData = nameJsonData[POP_ATTRIBUTES_KEY_STREET_ADDRESS];
                                                            if (valueJsonData != null && valueJsonData.IsString)
                                                            {
                                                                officeAddress = officeAddress + (string)valueJsonData;
                                                                added = true;
                                                            }
                                                        }

                                                        bool cityAdded = false;
                                                        if (nameJsonData.Keys.Contains(POP_ATTRIBUTES_KEY_CITY))
                                                        {
                                                            JsonData valueJsonData = nameJsonData[POP_ATTRIBUTES_KEY_CITY];
                                                            if (valueJsonData != null && valueJsonData.IsString)
                                                            {
                                                                if (added)
                                                                {
                                                                    officeAddress += ", ";
                                                                }
                                                                officeAddress += (string)valueJsonData;
                                                                cityAdded = true;
                                                            }
                                                        }

                                                        if (nameJsonData.Keys.Contains(POP_ATTRIBUTES_KEY_COUNTRY))
                                                        {
                                                            JsonData valueJsonData = nameJsonData[POP_ATTRIBUTES_KEY_COUNTRY];
                                                            if (valueJsonData != null && valueJsonData.IsString)
                                                            {
                                                                if (added || cityAdded)
                                                                {
                                                                    officeAddress += ", ";
                                                                }
                                                                officeAddress += (string)valueJsonData;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            _businessCardTableView.ReloadData();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
			Spinner.Instance.Hide();
		});
	}

	/// <summary>
	/// Leaves the screen: cancels the manager's work, aborts a pending message request and hides
	/// the spinner before popping.
	/// </summary>
	public void BackButtonTapped()
	{
		CreatePopManager manager = GetComponent<CreatePopManager>();
		if (manager != null)
		{
			manager.Cancel();
		}

		if (aer != null)
		{
			aer.Abort();
			aer = null;
		}

		Spinner.HideStatic();

		navigationController.PopGameObject(true);
	}

	/// <summary>
	/// Switches tabs with a fade, keeping the indicators, input and page logs in step; choosing the
	/// current tab does nothing.
	/// </summary>
	public void TabButtonTapped(int index)
	{
		if (index == _index)
		{
			return;
		}

		// With exclusive input, the web address tab (2) is refused while media or text exist, and
		// tabs 0 or 1 are refused while the web address has text; a popup explains and the switch
		// stops.
		if (!isAllowInputInAllTabs)
		{
			if (index == 2)
			{
				InputField textEditText = tableViewGameObjectArray[1].GetComponentInChildren<InputField>();

				if (_itemList.Count > 0 || textEditText.text.Length > 0)
				{
					Popup.Alloc().Init(
						LanguageManager.Instance.Get("EitherOnly"),
						LanguageManager.Instance.Get("Close"));
					return;
				}
			}
			else
			{
				InputField textEditText = tableViewGameObjectArray[2].GetComponentInChildren<InputField>();

				if (textEditText.text.Length > 0)
				{
					Popup.Alloc().Init(
						LanguageManager.Instance.Get("EitherOnly"),
						LanguageManager.Instance.Get("Close"));
					return;
				}
			}
		}

		GameObject toShow = tableViewGameObjectArray[index];
		GameObject toHide = tableViewGameObjectArray[_index];

		CanvasGroup toShowGroup = toShow.GetComponent<CanvasGroup>();
		CanvasGroup toHideGroup = toHide.GetComponent<CanvasGroup>();

		// Both canvases tween over the same duration, so the tabs cross-fade.
		LeanTween.alphaCanvas(toShowGroup, 1f, ANIMATION_DURATION);
		LeanTween.alphaCanvas(toHideGroup, 0f, ANIMATION_DURATION);

		for (int i = 0; i < indicators.Length; i++)
		{
			if (i == index)
			{
				GameObject indicator = indicators[i];
				toShowGroup.alpha = 0f;

				indicator.GetComponent<Image>().CrossFadeAlpha(1f, ANIMATION_DURATION, false);
			}
			else
			{
				GameObject indicator = indicators[i];
				// Only indicators that are still visible are faded out.
				if (indicator.GetComponent<CanvasRenderer>().GetAlpha() > 0f)
				{
					indicator.GetComponent<Image>().CrossFadeAlpha(0f, ANIMATION_DURATION, false);
				}
			}
		}

		// Only the shown tab takes input and raycasts, so the hidden one cannot catch taps through
		// the transparent canvas.
		EnableInteract(toShowGroup, true);
		EnableInteract(toHideGroup, false);

		int previousIndex = _index;
		_index = index;

		// The events are looked up after _index changes, so the enter log gets the new tab and the
		// exit log the old one.
		LogReference.Event e = GetLogReferenceEvent(index);
		LogReference.Event pe = GetLogReferenceEvent(previousIndex);

		LogManager.Instance.PageEnter(e);
		LogManager.Instance.PageExit(pe);

		// In rich-image mode the text and web address tabs focus their input field at once.
		if (popType == Main.POP_TYPE.rich_image && _index > 0)
		{
			InputField textEditText = tableViewGameObjectArray[_index].GetComponentInChildren<InputField>();
			if (textEditText != null)
			{
				textEditText.ActivateInputField();
			}
		}
	}

	/// <summary>
	/// Maps tabs 0, 1 and 2 to three page events; any other index falls back to the event of tab 0.
	/// </summary>
	LogReference.Event GetLogReferenceEvent(int index)
	{
		switch (index)
		{
			case 0:
				return LogReference.Event.PageDiscoverPopsLatest;
			case 1:
				return LogReference.Event.PageDiscoverPopsHottest;
			case 2:
				return LogReference.Event.PageDiscoverPopsFeatured;
		}
		return LogReference.Event.PageDiscoverPopsLatest;
	}

    /// <summary>
    /// The card table has eight fixed rows plus one per email and phone; the media list has one row
    /// per item plus the upload row, plus a load-more row when items exist and more pages remain.
    /// Example: 3 items on page 0 of 2 gives 5 rows.
    /// </summary>
    public int GetNumberOfRowsForTableView(TableView tableView) {
		if(tableView == _businessCardTableView) {
			return 8 + _phoneNumberList.Count + _emailList.Count;
		}

		if (_itemList.Count > 0 && _tableViewState.numberOfPages > 1 && _tableViewState.currentPage < _tableViewState.numberOfPages)
		{
			return _itemList.Count + 2;
		}
		else
		{
			return _itemList.Count + 1;
		}
	}

    /// <summary>
    /// Every card row takes the add-item cell's height; in the media list the load-more row, the
    /// upload row at index _itemList.Count and the item rows each use their own prefab's height.
    /// </summary>
    public float GetHeightForRowInTableView(TableView tableView, int row) {
		
		if (tableView == _businessCardTableView) {
			Rect rect = (addItemTableViewCellPrefab.transform as RectTransform).rect;
			return rect.height;
		}

		if (_tableViewState.currentPage < _tableViewState.numberOfPages && row == _itemList.Count + 1) {
			Rect rect = (loadMoreCellPrefab.transform as RectTransform).rect;
			return rect.height;
		}

		if (row == _itemList.Count) {
			Rect rect = (uploadCellPrefab.transform as RectTransform).rect;
			return rect.height;
		}

		return (cellPrefab.transform as RectTransform).rect.height;
	}

    /// <summary>
    /// Card layout with E emails and P phones: 0 name, 1 company, 2 add email, 3 to 2+E emails, 3+E
    /// add phone, 4+E to 3+E+P phones, then office address, Skype, LinkedIn and website at 4+E+P to
    /// 7+E+P. Example: E=1, P=2 puts the phones at rows 5 and 6 and the website at row 10.
    /// </summary>
    public TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
		TableViewCell cell = null;

		if (tableView == _businessCardTableView) {
			int phoneNumberAndEmailCount = _phoneNumberList.Count + _emailList.Count;
			// Rows 0, 1 and every row past the last phone are plain input fields; their fixed text
			// is chosen by offset from the email and phone count.
			if (row < 2 || (row > 3 + phoneNumberAndEmailCount)) {

				cell = tableView.GetReusableCell(inputFieldCellPrefab.reuseIdentifier) as InputFieldCell;

				if (cell == null) {
					// The finish-edit handler is bound only when a cell is created, since a reused
					// cell keeps its handler and reads its row from the row field set below.
					cell = (TableViewCell)Instantiate(inputFieldCellPrefab);
					cell.name = "InputFieldCell";
					(cell as InputFieldCell).onInputFieldFinishEditDelegate += OnInputFieldCellInputFieldFinishEdit;
				}

				InputFieldCell inputFieldCell = cell as InputFieldCell;
				inputFieldCell.row = row;

				LocalizedText localizedText = inputFieldCell.localizedText;
				if (localizedText != null) {
					if (row == 0) {
						localizedText.SetLocalizedID("EnterNameAndSurname");
						inputFieldCell.inputField.text = name;
					}
					if (row == 1) {
						localizedText.SetLocalizedID("EnterCompanyName");
						inputFieldCell.inputField.text = companyName;
					}
					if (row == 4 + phoneNumberAndEmailCount) {
						localizedText.SetLocalizedID("EnterOfficeAddress");
						inputFieldCell.inputField.text = officeAddress;
					}
					if (row == 5 + phoneNumberAndEmailCount) {
						localizedText.SetLocalizedID("EnterSkypeId");
						inputFieldCell.inputField.text = skypeId;
					}
					if (row == 6 + phoneNumberAndEmailCount) {
						localizedText.SetLocalizedID("EnterLinkedinId");
						inputFieldCell.inputField.text = linkedInId;
					}
					if (row == 7 + phoneNumberAndEmailCount) {
						localizedText.SetLocalizedID("EnterCompanyWebsite");
						inputFieldCell.inputField.text = companyWebsite;
					}
				}

			} else if (row == 2 || row == 3 + _emailList.Count) {
				cell = tableView.GetReusableCell(addItemTableViewCellPrefab.reuseIdentifier) as AddItemTableViewCell;

				if (cell == null) {
					cell = (TableViewCell)Instantiate(addItemTableViewCellPrefab);
					cell.name = "AddItemCell";
				}

				LocalizedText localizedText = cell.GetComponentInChildren<LocalizedText>();
				if (localizedText != null) {
					(cell as AddItemTableViewCell).onAddButtonTappedDelegate -= OnAddEmailCellAddButtonTapped;
					(cell as AddItemTableViewCell).onAddButtonTappedDelegate -= OnAddPhoneNumberCellAddButtonTapped;
					if (row == 2) {
						localizedText.SetLocalizedID("AddEmail");
						(cell as AddItemTableViewCell).onAddButtonTappedDelegate += OnAddEmailCellAddButtonTapped;
					} else {
						localizedText.SetLocalizedID("AddPhoneNumber");
						(cell as AddItemTableViewCell).onAddButtonTappedDelegate += OnAddPhoneNumberCellAddButtonTapped;
					}
				}
			} else {
				cell = tableView.GetReusableCell(newItemTableViewCellPrefab.reuseIdentifier) as NewItemTableViewCell;

				if (cell == null) {
					cell = (TableViewCell)Instantiate(newItemTableViewCellPrefab);
					cell.name = "NewItemCell";
					(cell as NewItemTableViewCell).onDeleteButtonTappedDelegate += OnNewItemTableViewCellDeleteButtonTapped;
					(cell as NewItemTableViewCell).onInputFieldFinishEditDelegate += OnNewItemTableViewCellInputFieldFinishEdit;
				}

				NewItemTableViewCell newItemTableViewCell = cell as NewItemTableViewCell;

				newItemTableViewCell.row = row;

				// Emails start after the add-email row at 2, so email k is at row 3+k; phones also
				// skip the add-phone row, so phone k is at row 4+E+k. Example: E=1, row 5 reads
				// phone index 5-2-1-1-1 = 0.
				int startOffset = 2;

				if (row > startOffset + _emailList.Count) {
					newItemTableViewCell.inputFieldPlaceholderLocalizedText.SetLocalizedID("EnterPhoneNumber");
					newItemTableViewCell.inputField.text = _phoneNumberList[row - startOffset - _emailList.Count - 1 - 1];
					newItemTableViewCell.inputFieldText.text = _phoneNumberList[row - startOffset - _emailList.Count - 1 - 1];
				} else {
					newItemTableViewCell.inputFieldPlaceholderLocalizedText.SetLocalizedID("EnterEmail2");
					newItemTableViewCell.inputField.text = _emailList[row - startOffset - 1];
					newItemTableViewCell.inputFieldText.text = _emailList[row - startOffset - 1];
				}
			}
		} else if (_tableViewState.currentPage < _tableViewState.numberOfPages && row == _itemList.Count + 1) {
			cell = tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;

			if (cell == null) {
				cell = (TableViewCell)Instantiate(loadMoreCellPrefab);
				cell.name = "LoadMoreCell";
			}
		} else if (row == _itemList.Count) {
			cell = tableView.GetReusableCell(uploadCellPrefab.reuseIdentifier) as UploadCell;

			if (cell == null) {
				cell = (TableViewCell)Instantiate(uploadCellPrefab);
				cell.name = "UploadCell";
			}

			if ((cell as UploadCell).button != null) {
				(cell as UploadCell).button.onClick.RemoveAllListeners();
				(cell as UploadCell).button.onClick.AddListener(() => {
					OnUploadButtonClicked();
				});
			}
		} else {
			cell = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as EnterPopDetailsCell;

			if (cell == null) {
				cell = (TableViewCell)Instantiate(cellPrefab);
				cell.name = "VisibleCounterCellInstance_" + (++_numInstancesCreated).ToString();
				(cell as EnterPopDetailsCell).index = _cellIndex;
				_cellIndex++;
				(cell as EnterPopDetailsCell).onYoutubeLinkInputFieldEndEditDelegate += OnEnterPopDetailCellYoutubeLinkInputFieldEndEdit;
			}

			(cell as EnterPopDetailsCell).arrowButton.onClick.RemoveAllListeners();
			(cell as EnterPopDetailsCell).arrowButton.onClick.AddListener(() => {
				int itemType = _itemList[row].type;
				string path = _itemList[row].path;
				if (itemType == 0) {
					path = "file://" + path;
					Debug.Log("Play local movie path: " + path);
					Utilities.Instance.PlayMovie(path);
				} else if (itemType == 2) {

				} else {
					if (path != null && !string.Equals(path, string.Empty)) {
						navigationController.PushGameObject("Prefabs/FullSizeImagePanel", true, null, (GameObject theGameObject) => {
                            if (theGameObject != null) {
                                FullSizeImageViewController fullSizeImageViewController = theGameObject.GetComponent<FullSizeImageViewController>();

                                if (fullSizeImageViewController != null) {
                                    fullSizeImageViewController.cacheImage = false;
                                    fullSizeImageViewController.imageUrl = "file://" + path;
                                }
                            }
						});
					}
				}
			});

			// The item at this row drives the icon, name, trash button and focus of the cell.
			RefreshCellContentFromItem(cell as EnterPopDetailsCell, _itemList[row], row);
		}

		return cell;
	}

	/// <summary>
	/// Deletes the email or phone shown by the cell, using the same row offsets as the cell
	/// builder: rows after 3+E are phones at row-4-E, earlier rows are emails at row-3.
	/// Out-of-range indexes are ignored.
	/// </summary>
	public void OnNewItemTableViewCellDeleteButtonTapped(NewItemTableViewCell cell) {
		int row = cell.row;
		if (row > 3 + _emailList.Count) {
			int phoneNumberIndex = (row - 3 - _emailList.Count) - 1;
			if (phoneNumberIndex < _phoneNumberList.Count) {
				_phoneNumberList.RemoveAt(phoneNumberIndex);
				_businessCardTableView.ReloadData();
			}
		} else {
			int emailIndex = row - 3;
			if (emailIndex < _emailList.Count) {
				_emailList.RemoveAt(emailIndex);
				_businessCardTableView.ReloadData();
			}
		}
	}

	/// <summary>
	/// Stores the edited text with the same row-to-index mapping as the delete handler, and does
	/// not reload the table.
	/// </summary>
	public void OnNewItemTableViewCellInputFieldFinishEdit(NewItemTableViewCell cell, string text) {
		int row = cell.row;
		if (row > 3 + _emailList.Count) {
			int phoneNumberIndex = (row - 3 - _emailList.Count) - 1;
			if (phoneNumberIndex < _phoneNumberList.Count) {
				_phoneNumberList[phoneNumberIndex] = text;
			}
		} else {
			int emailIndex = row - 3;
			if (emailIndex < _emailList.Count) {
				_emailList[emailIndex] = text;
			}
		}
	}

	/// <summary>
	/// Writes the edited text to the field matching the row; rows that match no fixed field are
	/// ignored.
	/// </summary>
	public void OnInputFieldCellInputFieldFinishEdit(InputFieldCell cell) {
		int row = cell.row;
		int phoneNumberAndEmailCount = _phoneNumberList.Count + _emailList.Count;
		string text = cell.inputField.text;

		if (row == 0) {
			name = text;
		} else if (row == 1) {
			companyName = text;
		} else if (row == 4 + phoneNumberAndEmailCount) {
			officeAddress = text;
		} else if (row == 5 + phoneNumberAndEmailCount) {
			skypeId = text;
		} else if (row == 6 + phoneNumberAndEmailCount) {
			linkedInId = text;
		} else if (row == 7 + phoneNumberAndEmailCount) {
			companyWebsite = text;
		}
	}

	/// <summary>
	/// Fills a media cell from its item; a null item leaves the cell unchanged.
	/// </summary>
	void RefreshCellContentFromItem(EnterPopDetailsCell cell, MediaItem item, int row) {
		if (item == null) {
			return;
		}

		cell.SetItemType(item.type);
		cell.index = row;

		// YouTube items (type 2) share the video icon and show their link in an editable field
		// instead of a name label.
		if (item.type == 0 || item.type == 2) {
			cell.mediaTypeImage.sprite = _videoTypeSprite;
		} else {
			cell.mediaTypeImage.sprite = _imageTypeSprite;
		}

		if (item.type == 2) {
			if (string.Equals(item.name, "Untitled")) {
				cell.youtubeLinkInputField.text = string.Empty;
			} else {
				cell.youtubeLinkInputField.text = item.name;
			}
		} else {
			cell.mediaNameText.text = item.name;
		}

		// A local copy of the row is captured so the trash listener removes the row this cell
		// shows at binding time.
		int theRow = row;
		if (cell.trashButton != null) {
			cell.trashButton.onClick.RemoveAllListeners();
			cell.trashButton.onClick.AddListener(() => {
				OnTrashButtonClicked(theRow);
			});
		}

		// Focus is deferred by 0.1 seconds through the coroutine, and the marker is cleared so
		// later redraws do not focus the field again.
		if (row == _indexYoutubeItem) {
			StartCoroutine(ActivateInputFieldAfterDelay(cell));
			_indexYoutubeItem = -1;
		}
	}

	IEnumerator ActivateInputFieldAfterDelay(EnterPopDetailsCell cell) {
		yield return new WaitForSeconds(0.1f);
		cell.youtubeLinkInputField.ActivateInputField();
	}

	public void OnButtonClicked(int index)
    {
	}

	/// <summary>
	/// When the load-more row becomes visible and no load is running, it flags loading and advances
	/// the current page unless it is already the last page.
	/// </summary>
	public void TableViewCellVisibilityChanged(int row, bool isVisible) {
		TableViewCell cell = _tableView.GetCellAtRow(row);

		if (cell != null) {
			System.Type type = cell.GetType();

			if (type == typeof(LoadMoreCell)) {
				if (isVisible) {
					(cell as LoadMoreCell).NotifyBecameVisible();

					if (!_tableViewState.isLoading && _tableViewState.currentPage != (_tableViewState.numberOfPages - 1)) {
						Debug.Log("Loading more...");
						_tableViewState.isLoading = true;
						_tableViewState.currentPage += 1;
					}
				}
				else {
					(cell as LoadMoreCell).NotifyBecameInvisible();
				}
			}
		}
	}

	/// <summary>
	/// Turns input and raycast blocking on or off together; a null group is skipped.
	/// </summary>
	void EnableInteract(CanvasGroup group, bool enabled)
	{
		if (group == null)
		{
			return;
		}
		group.interactable = enabled;
		group.blocksRaycasts = enabled;
	}

	public void OnValueChanged(Vector2 pos)
	{
	}

	/// <summary>
	/// Adds a picked video as type 0, named by the part after the last slash; a path with no slash
	/// keeps its whole text, as LastIndexOf returns -1.
	/// </summary>
	public void OnVideoSelect(string theVideoPath)
	{

		Debug.Log("Video Location : " + theVideoPath);
		_videoPath = theVideoPath;


		MediaItem item = new MediaItem();
		item.type = 0;
		item.name = _videoPath.Substring(_videoPath.LastIndexOf("/") + 1);
		item.path = theVideoPath;

		_itemList.Add(item);

		_tableView.ReloadData();

	}

	public void OnImageSelect(string imagePath)
    {
		StartCoroutine(ScaleDownImageBeforeUpload(imagePath));
	}

	/// <summary>
	/// Loads the picked image, scales it with a 1024 limit, saves it as PNG in the temp folder
	/// under a name from the current file time, and adds it as type 1 pointing at the saved copy.
	/// </summary>
	private IEnumerator ScaleDownImageBeforeUpload(string path) {
		Spinner.Instance.Show();
		WWW www = new WWW("file://" + path);
		yield return www;
		string TEMP_FOLDER = Application.persistentDataPath + "/temp_image_folder";
		string tempPath = DateTime.Now.ToFileTime() + "temp_image.png";
		if (www.isDone && www.error==null)
		{
			Texture2D tex = www.texture;
			tex = Global.ScaleDown(tex, 1024);

			if (!Directory.Exists(TEMP_FOLDER))
			{
				Directory.CreateDirectory(TEMP_FOLDER);
			}
			File.WriteAllBytes(TEMP_FOLDER + "/" + tempPath, tex.EncodeToPNG());
		}

		MediaItem item = new MediaItem();
		item.type = 1;
		item.name = path.Substring(path.LastIndexOf("/") + 1);
		item.path = TEMP_FOLDER + "/" + tempPath;

		_itemList.Add(item);

		_tableView.ReloadData();

		Spinner.Instance.Hide();
	}

	public void OnError(string errorMsg)
	{

		Debug.Log("Error : " + errorMsg);

	}

	public void OnCancel()
	{

		Debug.Log("Cancel by user");


	}

	/// <summary>
	/// Builds the pop_action list from media, text and web address, then hands it to
	/// CreatePopManager according to popType.
	/// </summary>
	public void SubmitButtonTapped()
	{
		JsonData popActionsJsonData = new JsonData();

		bool hasContent = false;
		if (_itemList != null) {
			foreach (MediaItem item in _itemList) {
				JsonData mediaItemJsonData = new JsonData();

				JsonData mediaPopActionJsonData = null;

				if (item.type == 0) {
					mediaPopActionJsonData = Utilities.CreateVideoPopAction(item.path, null, null);
				} else if (item.type == 1) {
					mediaPopActionJsonData = Utilities.CreateImagePopAction(item.path);
				} else if (item.type == 2) {
					// A YouTube item with no link text is skipped and adds no content.
					if (item.name == null || string.Equals(item.name, string.Empty)) {
						continue;
					} else {
						mediaPopActionJsonData = Utilities.CreateVideoPopAction(item.path, item.name, item.previewUrl);
					}
				}

				mediaItemJsonData["pop_action"] = mediaPopActionJsonData;

				popActionsJsonData.Add(mediaItemJsonData);

				hasContent = true;
			}
		}

		// In rich-image mode a web address alone is enough to create the pop; without one, at
		// least one media or text action is needed or a NoContent popup appears.
		if (popType == Main.POP_TYPE.rich_image) {
			GameObject cellContent = tableViewGameObjectArray[1];
			InputField _contentInputField = cellContent.GetComponentInChildren<InputField>();

			if (_contentInputField.text != null && _contentInputField.text.Length > 0) {
				JsonData dataJsonData = new JsonData();

				dataJsonData["pop_action"] = Utilities.CreateTextPopAction(_contentInputField.text);

				popActionsJsonData.Add(dataJsonData);
				hasContent = true;
			}

			InputField _urlField = tableViewGameObjectArray[2].GetComponentInChildren<InputField>();

			if (_urlField.text != null && _urlField.text.Length > 0) {
				string textToCheck = _urlField.text;
				// The http prefix is added only for validation; the action keeps the address as
				// typed.
				if (!textToCheck.StartsWith("http")) {
					textToCheck = "http://" + textToCheck;
				}
				Spinner.ShowStatic();
				if (!IsValidUri(textToCheck)) {
					Popup.Alloc().Init(
						LanguageManager.Instance.Get("InvalidUrl"),
						LanguageManager.Instance.Get("Close"));
					Spinner.Instance.Hide();
					return;
				}

				JsonData whatsappPopActionTypeJsonData = new JsonData();
				whatsappPopActionTypeJsonData["pop_action"] = Utilities.CreateWebPopAction(_urlField.text);
				popActionsJsonData.Add(whatsappPopActionTypeJsonData);
				hasContent = true;
				CreatePopManager manager = GetComponent<CreatePopManager>();
				if (manager != null) {
					manager.CreatePop(popType, popActionsJsonData, imageJsonData);
				}
			} else {
				if (!hasContent) {
					Popup.Alloc().Init(
						LanguageManager.Instance.Get("NoContent"),
						LanguageManager.Instance.Get("Close"));
					return;
				}

				CreatePopManager manager = GetComponent<CreatePopManager>();
				if (manager != null) {
					manager.CreatePop(popType, popActionsJsonData, imageJsonData);
				}
			}
		} else if (popType == Main.POP_TYPE.business_card) {
			// A business card always sends one card action plus a separate attribute list.
			JsonData businessCardPopActionTypeJsonData = new JsonData();
			businessCardPopActionTypeJsonData["pop_action"] = CreateBusinessCardPopActionJsonData();
			popActionsJsonData.Add(businessCardPopActionTypeJsonData);

			CreatePopManager manager = GetComponent<CreatePopManager>();
			if (manager != null) {
				manager.CreatePop(popType, popActionsJsonData, imageJsonData, CreateBusinessCardPopAttributesJsonData());
			}
		}
    }

    /// <summary>
    /// Returns true only when the string parses as an absolute URI and its host resolves to at
    /// least one address; any lookup exception yields false. A missing scheme is prefixed with http
    /// before parsing. The DNS lookup runs on the calling thread.
    /// </summary>
    public static bool IsValidUri(string uriString)
    {
        if (!uriString.Contains("://"))
            uriString = "http://" + uriString;

        Uri uri;
        if (Uri.TryCreate(uriString, UriKind.Absolute, out uri))
        {
            try
            {
                if (Dns.GetHostAddresses(uri.DnsSafeHost).Length > 0)
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

	/// <summary>
	/// Quotes each entry for a JSON array body. Entries are joined and split again on commas, so
	/// ["a","b"] gives "a","b" with quotes, an entry containing a comma becomes two, and an empty
	/// list gives one empty quoted string.
	/// </summary>
	public string GetQuotedCommaSeparatedString(List<string> list) {
		string commaSeparatedString = string.Join(",", list.ToArray());
		return string.Join(",", commaSeparatedString.Split(',').Select(x => string.Format("\"{0}\"", x)).ToArray());
	}

	/// <summary>
	/// Builds the business card pop action: a fixed action type id, the card fields as a JSON text
	/// in json_attributes with values inserted as they stand, and the owner from the stored
	/// username.
	/// </summary>
	public JsonData CreateBusinessCardPopActionJsonData() {
		JsonData popActionTypeJsonData = new JsonData();

		popActionTypeJsonData["pop_action_type"] = "dbcfe430-4d00-4501-a491-058771a6d120";

		string jsonAttributes = string.Format("{{\"name\":\"{0}\",\"company_name\":\"{1}\",\"emails\":[{2}],\"phone_numbers\":[{3}],\"office_address\":\"{4}\",\"skype_id\":\"{5}\",\"linkedin_id\":\"{6}\",\"company_website\":\"{7}\"}}",
											name, companyName, GetQuotedCommaSeparatedString(_emailList), GetQuotedCommaSeparatedString(_phoneNumberList), officeAddress, skypeId, linkedInId, companyWebsite);

		popActionTypeJsonData["json_attributes"] = jsonAttributes;
		popActionTypeJsonData["owner"] = PlayerPrefs.GetString("username");

		return popActionTypeJsonData;
	}

	/// <summary>
	/// Builds a name/value attribute list from the card fields; only the first email and phone are
	/// sent.
	/// </summary>
	public JsonData CreateBusinessCardPopAttributesJsonData() {
		JsonData jsonAttributesJsonData = new JsonData();

		// Split on single spaces: the first word is the first name, the last word the last name
		// when there are two or more, and the words between form the middle name. Example: "Ann
		// Marie Lee" gives Ann, Lee and Marie, added in that order.
		string[] splitNames = name.Split(new string[] { " " }, StringSplitOptions.None);
		// Split always returns at least one element, so a first name entry is always added, empty
		// when the name is empty.
		if (splitNames.Length > 0) {
			JsonData firstNameJsonData = new JsonData();
			firstNameJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_FIRST_NAME);
			firstNameJsonData["value"] = new JsonData(splitNames[0]);
			jsonAttributesJsonData.Add(firstNameJsonData);

			if (splitNames.Length > 1) {
				JsonData lastNameJsonData = new JsonData();
				lastNameJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_LAST_NAME);
				lastNameJsonData["value"] = new JsonData(splitNames[splitNames.Length - 1]);
				jsonAttributesJsonData.Add(lastNameJsonData);
			}

			if (splitNames.Length > 2) {
				string middleName = string.Join(" ", splitNames, 1, splitNames.Length - 2);
				JsonData middleNameJsonData = new JsonData();
				middleNameJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_MIDDLE_NAME);
				middleNameJsonData["value"] = new JsonData(middleName);
				jsonAttributesJsonData.Add(middleNameJsonData);
			}
		}

		JsonData webAddressJsonData = new JsonData();
		webAddressJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_WEB_ADDRESS);
		webAddressJsonData["value"] = new JsonData(companyWebsite);
		jsonAttributesJsonData.Add(webAddressJsonData);

		JsonData companyJsonData = new JsonData();
		companyJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_COMPANY);
		companyJsonData["value"] = new JsonData(companyName);
		jsonAttributesJsonData.Add(companyJsonData);

		if (_emailList.Count > 0) {
			JsonData emailJsonData = new JsonData();
			emailJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_EMAIL_ADDRESS);
			emailJsonData["value"] = new JsonData(_emailList[0]);
			jsonAttributesJsonData.Add(emailJsonData);
		}

		if (_phoneNumberList.Count > 0) {
			JsonData phoneJsonData = new JsonData();
			phoneJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_PHONE);
			phoneJsonData["value"] = new JsonData(_phoneNumberList[0]);
			jsonAttributesJsonData.Add(phoneJsonData);
		}

		JsonData streetAddressJsonData = new JsonData();
		streetAddressJsonData["name"] = new JsonData(POP_ATTRIBUTES_KEY_STREET_ADDRESS);
		streetAddressJsonData["value"] = new JsonData(officeAddress);
		jsonAttributesJsonData.Add(streetAddressJsonData);

		return jsonAttributesJsonData;
	}

	/// <summary>
	/// Opens the media dialog beside this view; the selection handler unbinds itself after the
	/// first choice.
	/// </summary>
	public void OnUploadButtonClicked()
	{
		GameObject mediaDialogGameObject = Instantiate(Resources.Load("Prefabs/MediaDialog")) as GameObject;
		mediaDialogGameObject.transform.SetParent(gameObject.transform.parent, false);

		MediaDialog mediaDialog = mediaDialogGameObject.GetComponent<MediaDialog>();
		mediaDialog.onOptionSelectedDelegate += OnMediaDialogOptionSelected;
	}

	public void OnMediaDialogOptionSelected(MediaDialog dialog, int index)
    {
		// Option 2 adds a YouTube link item; other options only close the subscription here.
		if (index == 2) {
			OnYoutubeLinkSelect();
        }
		dialog.onOptionSelectedDelegate -= OnMediaDialogOptionSelected;
	}

	/// <summary>
	/// Adds an empty type 2 item and records its row so its link field gets focus after the reload.
	/// </summary>
	void OnYoutubeLinkSelect()
	{
		MediaItem item = new MediaItem();
		item.type = 2;

		_itemList.Add(item);
		_indexYoutubeItem = _itemList.Count - 1;

		_tableView.ReloadData();
	}

	/// <summary>
	/// Removes the item at the given row and reloads, which rebinds every trash button to its new
	/// row.
	/// </summary>
	public void OnTrashButtonClicked(int row)
	{

		Debug.Log("Remove Video");
		_videoPath = null;

		_itemList.RemoveAt(row);

		_tableView.ReloadData();
	}

	/// <summary>
	/// Sends a reply message: title and short message are required; when media or text exist an
	/// imageless pop is created first and its id attached, otherwise the message goes without a
	/// child pop.
	/// </summary>
	public void SendButtonTapped()
	{
		string title = titleCell.GetComponentInChildren<InputField>().text;
		if (title == null || string.Equals(title, string.Empty))
		{
			Popup.Alloc().Init(
				LanguageManager.Instance.Get("TitleEmpty"),
				LanguageManager.Instance.Get("Close"));
			return;
		}

		string shortMessage = shortMessageCell.GetComponentInChildren<InputField>().text;
		if (shortMessage == null || string.Equals(shortMessage, string.Empty))
		{
			Popup.Alloc().Init(
				LanguageManager.Instance.Get("ShortMessageEmpty"),
				LanguageManager.Instance.Get("Close"));
			return;
		}

		Spinner.ShowStatic();
		sendButton.interactable = false;

		JsonData popActionsJsonData = new JsonData();

		foreach (MediaItem item in _itemList) {
			JsonData mediaItemJsonData = new JsonData();

			JsonData mediaPopActionJsonData = null;
			// Types 0 and 2 both become video actions built only from the item path.
			if (item.type == 0 || item.type == 2) {
				mediaPopActionJsonData = Utilities.CreateVideoPopAction(item.path, null, null);
			} else if (item.type == 1) {
				mediaPopActionJsonData = Utilities.CreateImagePopAction(item.path);
			}

			mediaItemJsonData["pop_action"] = mediaPopActionJsonData;

			popActionsJsonData.Add(mediaItemJsonData);
		}

		JsonData dataJsonData = new JsonData();

		GameObject cellContent = tableViewGameObjectArray[1];
		InputField _contentInputField = cellContent.GetComponentInChildren<InputField>();

		// The text action is added even when the text is empty; the check below decides whether
		// the pop is created.
		dataJsonData["pop_action"] = Utilities.CreateTextPopAction(_contentInputField.text);

		popActionsJsonData.Add(dataJsonData);

		LogManager.Instance.ButtonClick(LogReference.Event.ButtonSendMessage);
		if (_itemList.Count > 0 || (_contentInputField.text != null && _contentInputField.text.Length > 0))
		{

			CreatePopManager manager = GetComponent<CreatePopManager>();
			if (manager != null)
			{
				// The manager's endpoint is switched to the imageless pops route before CreatePop.
				manager.uriString = "https://api.pop-platform.example/vendor/app/1.0/imageless_pops";
				manager.CreatePop(Main.POP_TYPE.imageless, popActionsJsonData, imageJsonData, null, delegate (HTTPRequest theReq, HTTPResponse theResp) {
					if (theReq != null && theResp != null)
					{
						string dataAsString = theResp.DataAsText;

						string popId = null;
						JSONNode resultJsonNode = JSONNode.Parse(dataAsString);
						if (resultJsonNode != null)
						{
							JSONNode popIdJsonNode = resultJsonNode["pop_id"];
							if (popIdJsonNode != null)
							{
								popId = popIdJsonNode.Value;
							}
						}

						// Without a pop_id in the response no message is sent, and the button is
						// enabled again for another try.
						if (popId != null)
						{
							CreateMessage(popId);
						}
						else
						{
							sendButton.interactable = true;
						}
					}
				});
			}
		}
		else
		{
			CreateMessage(null);
		}
    }

	/// <summary>
	/// Posts the message with title, content, fixed action and resource ids, the recipient pop ids
	/// and the reply context as a JSON text; the child pop reference is written only when popId is
	/// set.
	/// </summary>
	void CreateMessage(string popId)
	{
		if (SelectedPopIdListForMessageRecipient == null)
		{
			SelectedPopIdListForMessageRecipient = new List<string>();
		}
		// The parent pop is added once, so repeated sends do not list it twice.
		if (!SelectedPopIdListForMessageRecipient.Contains(messageParentPopId))
		{
			SelectedPopIdListForMessageRecipient.Add(messageParentPopId);
		}

		// The reply context is formatted by hand: user_type is written unquoted as a number, the
		// other values quoted; a null popId becomes an empty string.
		string jsonAttributes = string.Format("{{\"parent_pop_id\":\"{0}\",\"child_pop_id\":\"{1}\",\"{2}\":\"{3}\",\"{4}\":\"{5}\",\"{6}\":{7},\"{8}\":\"{9}\",\"{10}\":\"{11}\"}}",
											  messageParentPopId, popId, "user_display_name", messageUserDisplayName, "profile_image_url", messageProfileImageUrl, "user_type", messageUserType, "pop_type", messagePopType, "pop_image_url", messagePopImageUrl);

		StringBuilder sb = new StringBuilder();
		JsonWriter writer = new JsonWriter(sb);
		writer.WriteObjectStart(); // {

		writer.WritePropertyName("title");
		writer.Write(titleCell.GetComponentInChildren<InputField>().text);

		writer.WritePropertyName("content");
		writer.Write(shortMessageCell.GetComponentInChildren<InputField>().text);

		writer.WritePropertyName("application");
		writer.Write("YOUR_APPLICATION_ID"); // application

		writer.WritePropertyName("action_type");
		writer.Write("016cbbfb-7db0-4ec6-9d4f-68d7f6d2c726"); // send message

		writer.WritePropertyName("parent_resource");
		writer.Write("e324020a-232b-4b5a-b70e-5c96d71addef"); // Pop

		writer.WritePropertyName("parent_primary_reference_ids");
		writer.WriteArrayStart();
		foreach (string id in SelectedPopIdListForMessageRecipient)
		{
			writer.Write(id);
		}
		writer.WriteArrayEnd();

		if (popId != null)
		{
			writer.WritePropertyName("child_resource");
			writer.Write("e324020a-232b-4b5a-b70e-5c96d71addef"); // Pop

			writer.WritePropertyName("child_primary_reference_id");
			writer.Write(popId);
		}

		writer.WritePropertyName("json_attributes");
		writer.Write(jsonAttributes);

		writer.WriteObjectEnd(); // }
		string dataAsStr = sb.ToString();
		byte[] rawData = System.Text.Encoding.Default.GetBytes(dataAsStr);

		Spinner.ShowStatic();
		// The request is sent only after the connectivity check succeeds; offline, a popup appears
		// and the button and spinner are reset.
		StartCoroutine(RestStore.Instance.CheckInternetConnection((bool isConnected) =>
		{
			if (isConnected) {
				// The request is kept in aer so leaving the screen can abort it.
				aer = RestStore.Instance.SendJSONRequest("https://api.pop-platform.example/vendor/messages", HTTPMethods.Post, null, rawData, null, delegate (HTTPRequest request, HTTPResponse response) {

									Main main = GameObject.FindObjectOfType<Main>();
									bool ok = main.HandleRequestError(request, response, true);
									if (ok) {
										navigationController.PopToRootGameObject(true, () => {
											Popup.Alloc().Init(
							LanguageManager.Instance.Get("MessageSent"),
							LanguageManager.Instance.Get("Close"));
										});
									}

									// After any response the button is enabled again and the
									// scaled image copies are removed; delete failures are
									// ignored.
									sendButton.interactable = true;
									if (Directory.Exists(TEMP_FOLDER))
                                    {
										try
										{
											foreach (string file in Directory.GetFiles(TEMP_FOLDER))
											{
												File.Delete(file);
											}
											Directory.Delete(TEMP_FOLDER);
										}
										catch {

										}
										
									}
									Spinner.Instance.Hide();
								});
			} else {
				Popup.Alloc().Init(
	LanguageManager.Instance.Get("OfflineMessage"),
	LanguageManager.Instance.Get("Close"));
				sendButton.interactable = true;
				Spinner.Instance.Hide();
			}
		}));
	}

	public void OnEnterPopDetailCellYoutubeLinkInputFieldEndEdit(EnterPopDetailsCell cell, string text)
	{
		// The index is the row the cell last showed. Edits are ignored when that index is past the
		// end of the list.
		int indexPos = cell.index;
		if (indexPos < _itemList.Count)
		{
			var item = _itemList[indexPos];
			item.name = text;

			// Group 1 captures the video id after youtu.be/ or youtube.com/ with a v= or v/
			// segment; a short link whose path is abc123 gives abc123 and a preview image URL
			// built from it. Text that does not match keeps the earlier preview.
			Regex regexObj = new Regex(@"youtu(?:\.be|be\.com)/(?:.*v(?:/|=)|(?:.*/)?)([a-zA-Z0-9-_]+)");
			Match matchResults = regexObj.Match(text);

			if (matchResults.Success)
			{
				item.previewUrl = "https://i1.ytimg.com/vi/" + matchResults.Groups[1] + "/hqdefault.jpg";
			}
			Debug.Log("Preview Url: " + item.previewUrl);
		}
	}

	/// <summary>
	/// The Escape key, which on Android is the back button, runs the same exit as the back button.
	/// </summary>
	void Update()
    {
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			BackButtonTapped();
		}
	}
}

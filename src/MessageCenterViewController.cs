/*
 * Create builds the screen from its prefab and Awake makes it the table's data source, so the
 * table can ask for rows before any fetch. Each ViewDidAppear fetches the messages again and
 * replaces _messages, then reloads the table. The table asks GetCellPrefab for each row's kind,
 * both for the row height and for the cell, so the two always match. Cell buttons answer requests
 * through Main, then DeleteMessage removes the message on the server and only after that from the
 * list. Fetch, delete and open-pop each store their request in _currentRequest, which the menu
 * button aborts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Prinovio;
using SimpleJSON;
using BestHTTP;

/// <summary>
/// The messages tab (Prefabs/MessageCenterPanel): the messages sent to the user, newest first, each
/// in the cell of its kind. Friend and access requests are answered from their cells, which removes
/// the message; a message about a pop opens the pop.
/// </summary>
public class MessageCenterViewController : ViewController, ITableViewDataSource
{
	/// <summary>
	/// Cap on messages per fetch, sent as $top; older messages beyond the newest 50 are not listed.
	/// </summary>
	const int NUM_OF_MESSAGES = 50;

	public TableView tableView;
	public FriendRequestCell friendRequestCellPrefab;
	public AccessRequestMessageCell accessRequestMessageCellPrefab;
	public NewPopsMessageCell newPopsMessageCellPrefab;
	public GeneralMessageCell generalMessageCellPrefab;

	/// <summary>
	/// Set by the tab bar each time it shows this tab: opened from the menu, back goes to the menu.
	/// </summary>
	public bool fromMenu;

	/// <summary>
	/// The table's rows in order. A fetch replaces it whole; a delete removes the exact message
	/// object that was captured when its cell was filled.
	/// </summary>
	List<JSONNode> _messages = new List<JSONNode>();
	/// <summary>
	/// Only the latest request is kept, since each new fetch, delete or open-pop overwrites it;
	/// leaving the tab aborts only that one.
	/// </summary>
	HTTPRequest _currentRequest;

	/// <summary>
	/// Returns null when the prefab is not found or cannot be instantiated.
	/// </summary>
	public static MessageCenterViewController Create()
	{
		GameObject prefab = Resources.Load("Prefabs/MessageCenterPanel") as GameObject;
		if (prefab != null)
		{
			GameObject gameObject = Instantiate(prefab) as GameObject;
			if (gameObject != null)
			{
				return gameObject.GetComponent<MessageCenterViewController>();
			}
		}
		return null;
	}

	void Awake()
	{
		tableView.dataSource = this;
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		// Fetched on every appear, not once, so messages answered or deleted since the last visit
		// are current.
		GetMessagesFromServer();
	}

	public override void TabBarItemMenuButtonTapped()
	{
		if (_currentRequest != null)
		{
			_currentRequest.Abort();
			_currentRequest = null;
		}
		// A request in flight may have shown the spinner, and its callback is not relied on to
		// hide it.
		Spinner.HideStatic();

		if (fromMenu)
		{
			tabBarViewController.MenuButtonTapped();
		}
		else
		{
			base.TabBarItemMenuButtonTapped();
		}
	}

	void GetMessagesFromServer()
	{
		Spinner.ShowStatic(true);
		// For example the query reads "?$orderby=createddate desc&$top=50": newest first, at most
		// 50.
		_currentRequest = RestStore.Instance.SendJSONRequest(Global.MESSAGES_URI + "?$orderby=createddate desc&$top=" + NUM_OF_MESSAGES, HTTPMethods.Get, null, null, (HTTPRequest request, HTTPResponse response) => {
			// Hidden before the error check so that it goes away on both success and failure.
			Spinner.HideStatic();
			if (Main.Instance.HandleRequestError(request, response))
			{
				// Cleared only on success, so a failed refresh leaves the old rows shown.
				_messages.Clear();
				foreach (JSONNode message in JSON.Parse(response.DataAsText).AsArray)
				{
					_messages.Add(message);
				}
				tableView.ReloadData();
			}
		});
	}

	#region ITableViewDataSource implementation

	public int GetNumberOfRowsForTableView(TableView tableView)
	{
		return _messages.Count;
	}

	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
		// Uses the height of the prefab's rect, so each kind of cell sets its own row height.
		return (GetCellPrefab(_messages[row]).transform as RectTransform).rect.height;
	}

	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		JSONNode message = _messages[row];
		ImageCell prefab = GetCellPrefab(message);
		// A free cell with the prefab's reuse identifier is reused; a new one is instantiated only
		// when none is free.
		ImageCell cell = tableView.GetReusableCell(prefab.reuseIdentifier) as ImageCell;
		if (cell == null)
		{
			cell = Instantiate(prefab) as ImageCell;
		}
		// Set on every fill because a reused cell still carries the row it showed before.
		cell.row = row;

		// The attributes field holds JSON as a string, so it is parsed a second time here.
		JSONNode attributes = JSON.Parse(message[Global.MESSAGE_FIELD_JSON_ATTRIBUTES].Value);
		// createddate arrives as a number and is truncated to a whole long before it is formatted.
		string date = Utilities.ConvertToDateString((long)message["createddate"].AsDouble);

		if (cell is FriendRequestCell)
		{
			FriendRequestCell friendRequestCell = cell as FriendRequestCell;
			ShowSender(attributes, friendRequestCell.nameText, friendRequestCell.profilePicImage, friendRequestCell.userTypeImage);
			friendRequestCell.dateText.text = date;
			// The delegates are assigned on every fill, so a reused cell acts on its current
			// message and not on the one it showed before.
			friendRequestCell.onAllowButtonTappedDelegate = (FriendRequestCell c) => AnswerFriendRequest(message, true);
			friendRequestCell.onDenyButtonTappedDelegate = (FriendRequestCell c) => AnswerFriendRequest(message, false);
		}
		else if (cell is AccessRequestMessageCell)
		{
			AccessRequestMessageCell accessRequestCell = cell as AccessRequestMessageCell;
			ShowSender(attributes, accessRequestCell.nameText, accessRequestCell.profilePicImage, accessRequestCell.userTypeImage);
			accessRequestCell.dateText.text = date;
			accessRequestCell.SetPopType(attributes[Global.MESSAGE_JSON_ATTRIBUTES_FIELD_POP_TYPE].Value);
			ShowPopImage(cell, attributes);
			accessRequestCell.onAllowButtonTappedDelegate = (AccessRequestMessageCell c) => AnswerAccessRequest(message, true);
			accessRequestCell.onDenyButtonTappedDelegate = (AccessRequestMessageCell c) => AnswerAccessRequest(message, false);
			accessRequestCell.onParentPopButtonTappedDelegate = (AccessRequestMessageCell c) => OpenPop(message[Global.MESSAGE_FIELD_PARENT_PRIMARY_REFERENCE_ID].Value);
		}
		else
		{
			NewPopsMessageCell messageCell = cell as NewPopsMessageCell;
			ShowSender(attributes, messageCell.nameText, messageCell.profilePicImage, messageCell.userTypeImage);
			messageCell.dateText.text = date;
			string actionType = message[Global.MESSAGE_FIELD_ACTION_TYPE].Value;
			// Only messages to a pop's viewers carry their own title, a pop type and a pop image.
			if (actionType == Global.VOCAB_ID_ACTION_TYPE_MESSAGE_TO_ALL_POP_VIEWERS)
			{
				messageCell.messageTitle.text = message[Global.MESSAGE_FIELD_TITLE].Value;
				messageCell.SetPopType(attributes[Global.MESSAGE_JSON_ATTRIBUTES_FIELD_POP_TYPE].Value);
				ShowPopImage(cell, attributes);
			}
			else
			{
				// Answers to the user's friend requests carry no title of their own.
				messageCell.messageTitle.text = LanguageManager.Instance.Get(actionType == Global.VOCAB_ID_ACTION_TYPE_APPROVE_FRIEND_REQUEST ? "FriendRequestApproved" : "FriendRequestRejected");
			}
			messageCell.messageContent.text = message[Global.MESSAGE_FIELD_CONTENT].Value;
			messageCell.onParentPopButtonTappedDelegate = (NewPopsMessageCell c) => OpenPop(message[Global.MESSAGE_FIELD_PARENT_PRIMARY_REFERENCE_ID].Value);
			messageCell.onChildPopButtonTappedDelegate = (NewPopsMessageCell c) => OpenPop(message[Global.MESSAGE_FIELD_CHILD_PRIMARY_REFERENCE_ID].Value);
			messageCell.onDeleteMessageButtonTappedDelegate = (NewPopsMessageCell c) => DeleteMessage(message);
		}
		return cell;
	}

	#endregion

	/// <summary>
	/// Friend requests and access requests have their own cells; a message to a pop's viewers that
	/// came with a new pop shows it, other messages are general.
	/// </summary>
	ImageCell GetCellPrefab(JSONNode message)
	{
		// The order of checks decides: a friend or access request gets its own cell even when it
		// also has a child id; otherwise a child id is what marks a new-pop message.
		string actionType = message[Global.MESSAGE_FIELD_ACTION_TYPE].Value;
		if (actionType == Global.VOCAB_ID_ACTION_TYPE_FRIEND_REQUEST)
		{
			return friendRequestCellPrefab;
		}
		if (actionType == Global.VOCAB_ID_ACTION_TYPE_REQUEST_ACCESS)
		{
			return accessRequestMessageCellPrefab;
		}
		if (!string.IsNullOrEmpty(message[Global.MESSAGE_FIELD_CHILD_PRIMARY_REFERENCE_ID].Value))
		{
			return newPopsMessageCellPrefab;
		}
		return generalMessageCellPrefab;
	}

	void ShowSender(JSONNode attributes, Text nameText, Image profilePicImage, Image userTypeImage)
	{
		nameText.text = attributes[Global.MESSAGE_JSON_ATTRIBUTES_FIELD_USER_DISPLAY_NAME].Value;

		// The badge is shown only for business users and hidden otherwise, which also clears it on
		// a reused cell.
		bool isBusiness = attributes[Global.MESSAGE_JSON_ATTRIBUTES_FIELD_USER_TYPE].AsInt == (int)Utilities.USER_TYPE.BUSINESS;
		userTypeImage.gameObject.SetActive(isBusiness);
		if (isBusiness)
		{
			userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
		}

		// The default picture is set first, so a reused cell does not keep the previous sender's
		// picture while loading or when there is no url.
		profilePicImage.sprite = Utilities.Instance.defaultProfilePicSprite;
		string profileImageUrl = attributes[Global.MESSAGE_JSON_ATTRIBUTES_FIELD_PROFILE_IMAGE_URL].Value;
		if (!string.IsNullOrEmpty(profileImageUrl))
		{
			StartCoroutine(Utilities.FetchNetworkImage(profileImageUrl, (Sprite theSprite) => {
				if (theSprite != null)
				{
					profilePicImage.sprite = theSprite;
				}
			}, Global.PROFILE_IMAGES_FOLDER));
		}
	}

	void ShowPopImage(ImageCell cell, JSONNode attributes)
	{
		string popImageUrl = attributes[Global.MESSAGE_JSON_ATTRIBUTES_FIELD_POP_IMAGE_URL].Value;
		if (!string.IsNullOrEmpty(popImageUrl))
		{
			StartCoroutine(cell.SetImage(popImageUrl, Global.POP_IMAGES_FOLDER));
		}
	}

	/// <summary>
	/// The friend request is the message's parent.
	/// </summary>
	void AnswerFriendRequest(JSONNode message, bool isApproved)
	{
		string friendRequestId = message[Global.MESSAGE_FIELD_PARENT_PRIMARY_REFERENCE_ID].Value;
		// Any non-null response, whatever its status, goes on to delete the message; a null
		// response leaves it in the list.
		OnRequestFinishedDelegate onAnswered = (HTTPRequest request, HTTPResponse response) => {
			if (response != null)
			{
				DeleteMessage(message);
			}
		};

		if (isApproved)
		{
			Main.Instance.ApproveFriendRequest(friendRequestId, onAnswered);
		}
		else
		{
			Main.Instance.RejectFriendRequest(friendRequestId, onAnswered);
		}
	}

	/// <summary>
	/// The access control entry asked for is the message's child.
	/// </summary>
	void AnswerAccessRequest(JSONNode message, bool isApproved)
	{
		List<string> accessControlEntryIds = new List<string>();
		// The access calls take a list of entry ids; here it always holds one.
		accessControlEntryIds.Add(message[Global.MESSAGE_FIELD_CHILD_PRIMARY_REFERENCE_ID].Value);
		OnRequestFinishedDelegate onAnswered = (HTTPRequest request, HTTPResponse response) => {
			if (response != null)
			{
				DeleteMessage(message);
			}
		};

		if (isApproved)
		{
			Main.Instance.ApproveAccessRequest(null, onAnswered, accessControlEntryIds);
		}
		else
		{
			Main.Instance.RejectAccessRequest(null, onAnswered, accessControlEntryIds);
		}
	}

	void DeleteMessage(JSONNode message)
	{
		Spinner.ShowStatic(true);
		// For example MESSAGES_URI + "/" + the message_id value, sent with DELETE.
		_currentRequest = RestStore.Instance.SendJSONRequest(Global.MESSAGES_URI + "/" + message["message_id"].Value, HTTPMethods.Delete, null, null, (HTTPRequest request, HTTPResponse response) => {
			Spinner.HideStatic();
			if (Main.Instance.HandleRequestError(request, response))
			{
				// The list changes only after the server accepts the delete, so a failed delete
				// keeps the row.
				_messages.Remove(message);
				tableView.ReloadData();
			}
		});
	}

	void OpenPop(string popId)
	{
		// A message without that reference, such as one with no child pop, does nothing on tap.
		if (string.IsNullOrEmpty(popId))
		{
			return;
		}

		Spinner.ShowStatic(true);
		_currentRequest = Main.Instance.GetSinglePopFromServer(popId, (HTTPRequest request, HTTPResponse response) => {
			Spinner.HideStatic();
			if (Main.Instance.HandleRequestError(request, response))
			{
				// The id is saved under "current_pop_id" before the detail screen opens.
				PlayerPrefs.SetString("current_pop_id", popId);
				PlayerPrefs.Save();
				Utilities.GoToPopDetail(JSON.Parse(response.DataAsText));
			}
		});
	}
}

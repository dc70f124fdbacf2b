/*
 * Builds and submits the share-options screen for a captured image, whose behaviour depends on one
 * of four modes. Start loads the friend list into a table of `items`: row 0 is Public, row 1 is an
 * optional All row, and the rest are friends. The tick handler keeps those three kinds of row
 * consistent. ShareButtonTapped then reads the selections and takes one of four paths: it hands
 * the choices back to a delegate, updates access on an existing pop, posts a gallery pop action,
 * or uploads an image only. Facebook posting runs after a successful upload, driven by
 * `_facebookShareData` and the Yes/No toggle.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BestHTTP;
using LitJson;
using SimpleJSON;
using Prinovio;

public class ShareViewController : ViewController, ITableViewDataSource
{
	/// <summary>
	/// Called in CREATE mode with the permitted users, the Public row state and the Facebook
	/// toggle; the fourth argument receives the toggle value.
	/// </summary>
	public delegate void OnFinishSelectShareOptions(ShareViewController vc, JsonData permitted, bool isPublic, bool isExplicitlyShared);

	// Queued image to be shared
	private SelfieData _selfieData;
	/// <summary>
	/// Assigning a selfie also copies its ShareMode into shareViewControllerMode, so the mode
	/// setter's side effects run here too; assigning null leaves the mode unchanged.
	/// </summary>
	public SelfieData Selfie 
	{
		get { return _selfieData; }
		set 
		{ 
			_selfieData = value; 
			if(_selfieData != null)
			{
				shareViewControllerMode = _selfieData.ShareMode;
			}
		}	
	}

	private FacebookShareData _facebookShareData;

	public enum SHARE_VIEW_CONTROLLER_MODE { CREATE, GRANT_ACCESS, CREATE_GALLERY_POP_ACTION, SHARE_TO_FACEBOOK_ONLY };

	/// <summary>
	/// Assigning this field directly, as the Unity inspector does, skips the property setter below
	/// and so does not hide the Facebook panel.
	/// </summary>
	public SHARE_VIEW_CONTROLLER_MODE _shareViewControllerMode;
	/// <summary>
	/// Entering GRANT_ACCESS hides the Facebook panel at once; HideShareOnFacebookPanel checks its
	/// references for null, so this may run before the view is set up.
	/// </summary>
	public SHARE_VIEW_CONTROLLER_MODE shareViewControllerMode
	{
		get { return _shareViewControllerMode; }
		set
		{
			_shareViewControllerMode = value;
			if(_shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.GRANT_ACCESS)
			{
				HideShareOnFacebookPanel();
			}
		}
	}

	/// <summary>
	/// Invoked only by ShareButtonTapped in CREATE mode; null means the choices are dropped and the
	/// screen is just popped.
	/// </summary>
	public OnFinishSelectShareOptions onFinishSelectShareOptionsDelegate = null;

	// Optional parameter to set default share option, will be overwritten by permittedParam.
	public bool isShareOnFacebookParam = false;

	/// <summary>
	/// Preselects the Public row in CREATE mode, but only while isSetupFromParam is true.
	/// </summary>
	public bool isPublicParam = true;

	/// <summary>
	/// Its "users" array lists usernames to preselect; entries that are not strings are ignored.
	/// </summary>
	public JsonData permittedParam;

	/// <summary>
	/// When false, ViewDidLoad relabels the share button with the "Next" localized id.
	/// </summary>
	public bool isOldFlow = true;

	/// <summary>
	/// Cleared after the first friend list is built, so the *Param values are applied at most once.
	/// </summary>
	public bool isSetupFromParam = false;

	JsonData _imageJsonData;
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

	public JsonData tags;

	public InputField searchInputField;

	public Text shareOnFacebookYesButtonText;
	public Text shareOnFacebookNoButtonText;
	public Text shareOnFacebookYesButtonUnderlineText;
	public Text shareOnFacebookNoButtonUnderlineText;

	/// <summary>
	/// Overwritten in ViewDidLoad from isShareOnFacebookParam, and cleared once a Facebook share
	/// has been started so that a later successful upload does not post again.
	/// </summary>
	bool isShareOnFacebook = true;

	public Button shareButton;

	Color orangeColor;
	public Sprite tickSprite;
	public Sprite nonTickSprite;

	public Sprite personalSpriteEn;
	public Sprite personalSpriteChi;
	public Sprite businessSpriteEn;
	public Sprite businessSpriteChi;
	
    public Texture2D profileBg;
	public Texture2D profileMask;

	public ShareCellPrefab m_cellPrefab; // The cell template to instantiate.
	public TableView m_tableView;        // SCROLLING: The table view we're going to feed.  //

	public JsonData popPopActions;

	public JsonData businessCardPopAttributes;

	public Main.POP_TYPE sharePopType;

	/// <summary>
	/// Counts instantiated cells only to give each new cell a unique name.
	/// </summary>
	int m_numInstancesCreated = 0;
	/// <summary>
	/// Next index handed to a newly instantiated cell; reused cells keep the index they were given.
	/// </summary>
	int m_index = 0;

	/// <summary>
	/// A default Color equals Color.clear, so this check means "not yet set". It is called from
	/// both Start and SetIsShareOnFacebook because either may run first.
	/// </summary>
	void CreateOrangeColor()
	{
		if(orangeColor == Color.clear)
		{
			orangeColor = new Color(277F/255F, 106F/255F, 0F/255F);
		}
	}

	/// <summary>
	/// Friend loading is asynchronous; the spinner stays up until a server callback hides it, and
	/// Escape is ignored while it shows.
	/// </summary>
	void Start()
	{
		CreateOrangeColor();

		if(m_tableView != null)
		{
			m_tableView.dataSource = this;
		}

		// Read and stored, but nothing in this class reads it afterwards.
		_userType = PlayerPrefs.GetInt("user_type");

		items = new List<ShareItem>();
		// SHARE_TO_FACEBOOK_ONLY needs no friend list, so no request is made and the table stays
		// empty.
		if(shareViewControllerMode != SHARE_VIEW_CONTROLLER_MODE.SHARE_TO_FACEBOOK_ONLY)
		{
			Spinner.Instance.Show();

			// With a pop overview, the pop's restricted flag is fetched first so that the Public
			// row can mirror it; without one, friends load with isRestricted defaulting to false.
			if(popOverview != null)
            {
                GetIsRestrictedFromServer();
            }
            else
            {
				GetFriendsFromServer();	
            }
		}

		DetermineShowFacebookButton();

		if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.SHARE_TO_FACEBOOK_ONLY)
		{
			ConfigureShareToFacebookOnlyView();
		}
	}

	/// <summary>
	/// Hides the table's container and re-anchors the Facebook panel to the vertical middle,
	/// stretched full width with zero side offsets, so it becomes the only centred content.
	/// </summary>
	void ConfigureShareToFacebookOnlyView()
	{
		m_tableView.transform.parent.gameObject.SetActive(false);
		
		var t = shareOnFacebookPanel.transform as RectTransform;
		if(t != null)
		{
			t.anchorMin = new Vector2(0, 0.5f);
			t.anchorMax = new Vector2(1f, 0.5f);
			t.pivot     = new Vector2(0.5f, 0.5f);

			t.offsetMin = new Vector2(0, t.offsetMin.y);
			t.offsetMax = new Vector2(0, t.offsetMax.y);
            t.anchoredPosition = new Vector2(0, 0);
        }
	}
	
	/// <summary>
	/// In Unity the Android back button arrives as Escape; it closes the screen unless a request is
	/// in flight.
	/// </summary>
	void Update()
	{
		if(Input.GetKeyDown(KeyCode.Escape))
		{
            if(Spinner.Instance.IsShowing())
			{
				return;
			}
			CloseButtonTapped();
		}
	}

	#region "MENU METHODS"

	/// <summary>
	/// Forces portrait each time the object is enabled.
	/// </summary>
	void OnEnable()
	{
		Screen.orientation = ScreenOrientation.Portrait;
	}

	#endregion

	/// <summary>
	/// Applies the initial Facebook toggle so that the Yes/No labels show the right highlight
	/// before any tap.
	/// </summary>
	public override void ViewDidLoad()
	{
		base.ViewDidLoad();
		SetIsShareOnFacebook(isShareOnFacebookParam);

		if(!isOldFlow)
		{
			var lt = shareButton.GetComponentInChildren<LocalizedText>();
			if(lt != null)
			{
				lt.SetLocalizedID("Next");
			}	
		}
	}
	
	public override void ViewDidAppear()
	{
		LogManager.Instance.PageEnter(LogReference.Event.PageShare);
	}
	
	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		Spinner.Instance.Hide();
	}
	
	public override void ViewDidDisappear()
	{
		LogManager.Instance.PageExit(LogReference.Event.PageShare);
	}

	public SimpleJSON.JSONNode popOverview;

    /// <summary>
    /// Runs only for an existing pop. It asks the server for the pop's restricted field alone and
    /// passes the value on to GetFriendsFromServer.
    /// </summary>
    void GetIsRestrictedFromServer()
    {
        StartCoroutine(RestStore.Instance.CheckInternetConnection((bool isConnected) => {
            if(isConnected)
            {
                string popId = popOverview[Global.POP_OVERVIEW_POP_ID_KEY].Value;
                string path = "https://api.sharing-service.example/api/1.0/pops/" + popId + "?$select=restricted";

                RestStore.Instance.SendJSONRequest(path, HTTPMethods.Get, null, null, (theReq, theResp) =>
                {
                    Main main = FindObjectOfType<Main>();
                    // HandleRequestError returns true when the response is usable. On any failure,
                    // or when the field is missing, the spinner is hidden and the friend list is
                    // never requested.
                    if(main != null && main.HandleRequestError(theReq, theResp))
                    {
                        string resultStr = theResp.DataAsText;
                        SimpleJSON.JSONNode contenNode = SimpleJSON.JSONNode.Parse(resultStr);
                        if(contenNode != null && contenNode["restricted"] != null)
                        {
                            bool restricted = contenNode["restricted"].AsBool;
                            GetFriendsFromServer(restricted);
                        }
                        else
                        {
                            Spinner.Instance.Hide();
                        }
                    }
                    else
                    {
                        Spinner.Instance.Hide();
                    }
                });
            }
            else
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                Spinner.Instance.Hide();
            }
        }));
    }

	/// <summary>
	/// Fetches friends with profile image files expanded, then rebuilds items in the order Public,
	/// All, friends and reloads the table. In modes other than CREATE, friends who already appear
	/// in whoHasAccessItems are left out.
	/// </summary>
	void GetFriendsFromServer(bool isRestricted = false)
	{
		StartCoroutine(RestStore.Instance.CheckInternetConnection((bool isConnected) => 
		{
			if(isConnected)
			{
                string path = "https://api.sharing-service.example/api/1.0/friends?$expand=profile_image/file";

                RestStore.Instance.SendJSONRequest(path, HTTPMethods.Get, null, null, (request, response)=>
				{	
					// Hidden before checking the result, so every response, success or not, clears
					// the spinner.
					Spinner.Instance.Hide();

					Main main = FindObjectOfType<Main>();
					if(!main.HandleRequestError(request, response))
					{
						return;
					}

					// HasPublicRow always returns true, so the Public item is always at index 0
					// before friends are appended.
					if(HasPublicRow())
					{
						var item = new ShareItem();
						// In CREATE mode Public starts ticked unless isPublicParam overrides it;
						// in other modes it is ticked when the pop is not restricted.
						if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.CREATE)
						{
							item.selected = true;
							if(isSetupFromParam)
							{
								item.selected = isPublicParam;
							}
						}
						else
						{
							item.selected = !isRestricted;
						}
						items.Add(item);
					}

					string resultStr = response.DataAsText; 
					SimpleJSON.JSONArray jsonArray = SimpleJSON.JSONNode.Parse(resultStr).AsArray;

					// Stays null unless setting up from params; it then collects the string
					// usernames from permittedParam["users"].
					List<string> stringUserArray = null;
					if(isSetupFromParam == true)
					{
						stringUserArray = new List<string>();
						if(permittedParam != null)
						{
							JsonData usersData = permittedParam["users"];
							if(usersData != null)
							{
								for(int i=0;i<usersData.Count;i++)
								{
									JsonData data = usersData[i];
									if(data.IsString)
									{
										stringUserArray.Add((string)data);
									}
								}
							}
						}
					}

					bool hasNonSelected = false;
					foreach(SimpleJSON.JSONNode friend in jsonArray)
					{
						// CREATE lists every friend; other modes list only friends without an
						// existing access entry.
						if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.CREATE || FriendHasNoAccess(friend))
						{
							var item = new ShareItem();
							item.friend = friend;
							item.selected = false;
							items.Add(item);

							// hasNonSelected becomes true for any listed friend who is not
							// preselected, including every friend when params are not in use.
							// Example: params ["a","b"] with friends a and b leaves it false;
							// adding friend c makes it true.
							if(isSetupFromParam == true && stringUserArray != null)
							{
								var username = friend["username"];
								if(username != null)
								{
									string un = username.Value;
									if(stringUserArray.Contains(un))
									{
										item.selected = true;
									}
									else
									{
										hasNonSelected = true;
									}
								}
								else
								{
									hasNonSelected = true;
								}
							}
							else
							{
								hasNonSelected = true;	
							}
						}
					}

					// The All row is added only when at least one friend row exists. Example:
					// [Public, F1, F2] has count 3, which is greater than 1, so it becomes
					// [Public, All, F1, F2].
					if(HasAllRow(items))
					{
						var item = new ShareItem();
						items.Insert((HasPublicRow()) ? 1 : 0, item);

						// With zero friends no All row exists, so an unchanged hasNonSelected of
						// false has no effect.
						if(!hasNonSelected)
						{
							item.selected = true;	
						}
					}

					// Reset so that any later rebuild ignores the *Param values.
					isSetupFromParam = false;
					
					m_tableView.ReloadData();
				});
			}
			else
			{
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                Spinner.Instance.Hide();
            }
		}));		
	}

	/// <summary>
	/// Returns false only when some whoHasAccessItems entry has a user whose username equals the
	/// friend's, using ordinal, case-sensitive comparison. A null list, or entries without user
	/// data, leave every friend counted as having no access.
	/// </summary>
	bool FriendHasNoAccess(SimpleJSON.JSONNode friend)
	{
		bool hasNoAccess = true;

		if(whoHasAccessItems != null)
		{
			foreach(ShareSettingItem item in whoHasAccessItems)
			{
				SimpleJSON.JSONNode accessControlEntryJSONNode = item.accessControlEntry;
				if(accessControlEntryJSONNode != null)
				{
					var userNode = accessControlEntryJSONNode["user"];
					if(userNode != null)
					{
						var u1 = userNode["username"];
						var u2 = friend["username"];
						if(u1 != null && u2 != null)
						{
							string un1 = u1.Value;
							string un2 = u2.Value;
							if(string.Equals(un1, un2))
							{
								hasNoAccess = false;
								break;
							}
						}
					}
				}
			}
		}

		return hasNoAccess;
	}

	/// <summary>
	/// Set by the caller before Start; consulted only outside CREATE mode to skip friends who
	/// already have access.
	/// </summary>
	public List<ShareSettingItem> whoHasAccessItems = null;

	public void BackButtonTapped()
	{
		LogManager.Instance.ButtonClick(LogReference.Event.ButtonShareSettingBack);
		navigationController.PopGameObject();
	}

	public void CloseButtonTapped()
	{
		BackButtonTapped();
	}

	/// <summary>
	/// Returns a JSON array whose first element is always the current user's stored username,
	/// followed by each ticked friend. Example: user "me" with F1 and F3 ticked gives
	/// ["me","F1","F3"]. The Public and All rows have no friend and add nothing.
	/// </summary>
	JsonData GetPermittedUsersJsonData()
	{
		var users = new JsonData();
		users.SetJsonType(JsonType.Array);
		users.Add(new JsonData(PlayerPrefs.GetString("username")));

		bool isPublicRowSelected = false;
		for(int i=0;i<items.Count;i++)
		{
			var item = items[i];
			if(item.selected)
			{
				if(IsPublicRow(i))
				{
					isPublicRowSelected = true;
				}
				else
				{
					if(item.selected && item.friend != null)
					{
						var un = item.friend["username"].Value;
						users.Add(new JsonData(un));	
					}
				}
			}
		}

		return users;
	}

	/// <summary>
	/// Public is always row 0, so this reports whether items[0] is ticked.
	/// </summary>
	bool GetIsPublicRowSelected()
	{
		bool isPublicRowSelected = false;
		for(int i=0;i<items.Count;i++)
		{
			var item = items[i];
			if(item.selected && IsPublicRow(i))
			{
				isPublicRowSelected = true;
				break;
			}
		}

		return isPublicRowSelected;
	}

	/// <summary>
	/// Two-step update: a PUT sets the pop's restricted flag to the opposite of the Public tick,
	/// and only after it succeeds are access entries created for the selected users.
	/// </summary>
	void GrantAccess()
	{
		JsonData users = GetPermittedUsersJsonData();

		bool isPublicRowSelected = GetIsPublicRowSelected();
		var main = FindObjectOfType<Main>();
		
		bool restricted = !isPublicRowSelected;
		string json = 
			"{" + 
			"\"restricted\":" + (isPublicRowSelected ? "false" : "true") + 
			"}";
		
		Spinner.Instance.Show();
		StartCoroutine(RestStore.Instance.CheckInternetConnection((bool isConnected) => 
		{
			if(isConnected)
			{
				string path = "https://api.sharing-service.example/api/1.0/pops/" + popOverview[Global.POP_OVERVIEW_POP_ID_KEY].Value;
				
				// The users array was captured before the request, so ticks changed while it is in
				// flight are not sent.
				RestStore.Instance.SendJSONRequest(path, HTTPMethods.Put, null, System.Text.Encoding.Default.GetBytes(json), (theReq, theResp) => 
				                                   {
					if(main.HandleRequestError(theReq, theResp))
					{
						CreateAccessControlEntries(users);
					}
					else
					{
						// On failure the button is re-enabled so the user can retry; on success
						// CreateAccessControlEntries re-enables it.
						Spinner.Instance.Hide();
						shareButton.interactable = true;
					}
				});
			}
			else
			{
				Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
				Spinner.Instance.Hide();
				shareButton.interactable = true;
			}
		}));
	}

	/// <summary>
	/// Wraps the encoded PNG in an image record owned by the current user, marked neither
	/// searchable nor unique.
	/// </summary>
	JsonData BuildImageJsonData()
	{
		JsonData fileJsonData = BuildFileJsonData();
		// This local shadows the imageJsonData property, which this method leaves untouched.
		JsonData imageJsonData = new JsonData();
		imageJsonData["file"] = fileJsonData;
		imageJsonData["owner"] = PlayerPrefs.GetString("username");
		imageJsonData["searchable"] = new JsonData(false);
		imageJsonData["unique"] = new JsonData(false);
		return imageJsonData;
	}

	/// <summary>
	/// Encodes the selfie texture to PNG and records its width and height, which ShareToFacebook
	/// later passes to the Open Graph share.
	/// </summary>
	JsonData BuildFileJsonData()
	{
		JsonData fileJsonData = new JsonData();
		Texture2D texture = Selfie.SelfieTexture;
		byte[] bytes = texture.EncodeToPNG();
		
		if(bytes == null) 
		{
			Debug.Log ("bytes is null");
			return null;
		}
		
		galleryTextureWidth = texture.width;
		galleryTextureHeight = texture.height;

		// file_url carries MIME headers, a blank line and then the base64 body, so the file
		// travels inline in the JSON.
		fileJsonData["file_url"] = "Content-Type:image/png\r\nContent-Disposition:attachment;filename=image.png\r\nContent-Transfer-Encoding: base64\r\n\r\n" 
				+ System.Convert.ToBase64String(bytes);

		return fileJsonData;
	}

	/// <summary>
	/// Builds a pop action holding one file, owned by the current user and restricted unless Public
	/// is ticked. It adds one access control entry per permitted user, always including the owner,
	/// each with the same fixed resource id and state value.
	/// </summary>
	public JsonData BuildPopActionJsonData()
	{
		JsonData fileJsonData = BuildFileJsonData();
		
		JsonData fileObject = new JsonData();
		fileObject["file"] = fileJsonData;
		
		JsonData popActionFilesArray = new JsonData();
		popActionFilesArray.Add(fileObject);
		
		JsonData jsonData = new JsonData();
		jsonData["pop_action_files"] = popActionFilesArray;
		jsonData["pop_action_type"] = new JsonData("edebdf9a-c94e-4139-8b66-f01473aeafa0");
		jsonData["owner"] = new JsonData(PlayerPrefs.GetString("username"));
		jsonData["restricted"] = new JsonData(GetIsPublicRowSelected() ? false : true);

		JsonData users = GetPermittedUsersJsonData();
		JsonData accessControlEntries = new JsonData();
		if(users.IsArray && users.Count > 0)
		{
			for(int i=0;i<users.Count;i++)
			{
				JsonData usernameJsonData = users[i];

				JsonData aceData = new JsonData();
				aceData["user"] = usernameJsonData;
				aceData["resource"] = "7dba56c5-cafa-4908-b881-e5f67050bc5c";
				aceData["state"] = 3;
					
				accessControlEntries.Add(aceData);
			}
		}
		jsonData["access_control_entries"] = accessControlEntries;

		return jsonData;
	}

	/// <summary>
	/// Uploads the selfie as a standalone image. It is used in Facebook-only mode and as the
	/// fallback when a gallery pop action cannot be built.
	/// </summary>
	void CreateImage()
	{
		JsonData imageJsonData = BuildImageJsonData();
		if(imageJsonData == null)
		{
			return;
		}
		
		string json = LitJson.JsonMapper.ToJson(imageJsonData);
		
		Spinner.Instance.Show();
		
		RestStore.Instance.SendJSONRequest("https://api.sharing-service.example/api/1.0/images", HTTPMethods.Post, null, System.Text.Encoding.Default.GetBytes(json), (request, response)=>
		                                   {
			if(HTTPStatus.IsError(request, response))
			{
				Popup.Alloc().Init(HTTPStatus.GetErrorDescription(request, response), LanguageManager.Instance.Get("Close"), null, null, null, true);
				shareButton.interactable = true;
			}
			else
			{
				// The flag is cleared before the follow-up fetch, so a second successful upload
				// from this controller does not start another Facebook post.
				if(isShareOnFacebook)
				{
					isShareOnFacebook = false;
					string resultStr = response.DataAsText;
					SimpleJSON.JSONNode imageJSONNode = SimpleJSON.JSONNode.Parse(resultStr);
			
					GetExpandedImageObject(imageJSONNode);
				}

				OnFinishCreateImage();
			}
			
			Spinner.Instance.Hide();
		});
	}

	/// <summary>
	/// Returns to the root and shows the saved popup. Only when related pops are not skipped is the
	/// dismiss handler attached, so that dismissing opens the gallery tab.
	/// </summary>
	void OnFinishCreateImage()
	{
		if(Selfie.SkipRelatedPopsList)
		{
			navigationController.PopToRootGameObject(true, () => {
				SaveImageSuccessPopup.Show("Canvas", "Saved", "FindInGallery", false, false);
			});	
		}
		else
		{
			Utilities.Instance.skipTracking = true;
			navigationController.PopToRootGameObject(true, () => 
			{
				SaveImageSuccessPopup.OnDismissEvent += SaveImageSuccessPopup_OnDismissEvent;
				SaveImageSuccessPopup.Show("Canvas", "Saved", "FindInGallery", false, false);
			});	
		}

		// Runs right after scheduling navigation, so code that runs later must not read
		// SelfieTexture.
		Destroy(Selfie.SelfieTexture);
	}

	/// <summary>
	/// Same ending as OnFinishCreateImage without the skip check. The Popup allocated and styled
	/// here is never given Init.
	/// </summary>
	void FinishCreateGalleryPopAction()
	{
		Utilities.Instance.skipTracking = true;
		navigationController.PopToRootGameObject(true, () => 
		{
			Popup popup = Popup.Alloc();
			popup.SetCancelButtonImage(Resources.Load<Sprite>("Graphics/cny/@3x/popup-btn1"));
			popup.SetCancelButtonTextColor(new Color(17F / 255F, 86F / 255F, 209F / 255F, 255F / 255F));

			SaveImageSuccessPopup.OnDismissEvent += SaveImageSuccessPopup_OnDismissEvent;
			SaveImageSuccessPopup.Show("Canvas", "Saved", "FindInGallery", false, false);
		});	

		Destroy(Selfie.SelfieTexture);
	}

	/// <summary>
	/// Posts the selfie as a pop action linked to the selfie's gallery pop. If the payload cannot
	/// be built or there is no gallery pop id, it falls back to CreateImage.
	/// </summary>
	void CreateGalleryPopAction()
	{
		JsonData popActionJsonData = BuildPopActionJsonData();

		if(popActionJsonData == null)
		{
			CreateImage();
			return;
		}

		JsonData popPopActionJsonData = new JsonData();
		string galleryPopId = Selfie.GalleryPopId;
		if(galleryPopId == null)
		{
			CreateImage();
			return;
		}

		popPopActionJsonData["pop"] = galleryPopId;

		JsonData popPopActionsJsonData = new JsonData();
		popPopActionsJsonData.Add(popPopActionJsonData);

		popActionJsonData["pop_pop_actions"] = popPopActionsJsonData;

		string json = LitJson.JsonMapper.ToJson(popActionJsonData);
		
		Spinner.Instance.Show();
		
		RestStore.Instance.SendJSONRequest("https://api.sharing-service.example/api/1.0/pop_actions", HTTPMethods.Post, null, System.Text.Encoding.Default.GetBytes(json), (request, response)=>
		                                   {
			if(HTTPStatus.IsError(request, response))
			{
				Popup.Alloc().Init(HTTPStatus.GetErrorDescription(request, response), LanguageManager.Instance.Get("Close"), null, null, null, true);
				shareButton.interactable = true;
			}
			else
			{
				// As in CreateImage, the Facebook flag is consumed once before the expanded pop
				// action is fetched for sharing.
				if(isShareOnFacebook)
				{
					isShareOnFacebook = false;
					string resultStr = response.DataAsText;
					SimpleJSON.JSONNode popActionJSONNode = SimpleJSON.JSONNode.Parse(resultStr);
			
					GetExpandedPopActionObject(popActionJSONNode);
				}

				FinishCreateGalleryPopAction();
			}
			
			Spinner.Instance.Hide();
		});
	}

	/// <summary>
	/// Switches the tab bar via button index 0, then unsubscribes so the handler fires once per
	/// subscription.
	/// </summary>
	void SaveImageSuccessPopup_OnDismissEvent()
	{
		var tbv = FindObjectOfType<TabBarViewController>();
		tbv.GalleryImageCreatedPopupButtonTapped(0);
		SaveImageSuccessPopup.OnDismissEvent -= SaveImageSuccessPopup_OnDismissEvent;
	}

	#region "GET POP ACTION" 

	/// <summary>
	/// Re-fetches the new pop action with its file URL and owner names expanded, because the share
	/// calls need them; the result goes to OnFinishGetExpandedPopAction.
	/// </summary>
	void GetExpandedPopActionObject(SimpleJSON.JSONNode popActionJSONNode)
	{
		if(popActionJSONNode == null)
		{
			return;
		}

		string popActionId = popActionJSONNode["pop_action_id"].Value;
		RestStore.Instance.SendJSONRequest("https://api.sharing-service.example/api/1.0/pop_actions/" + popActionId + "?$expand=pop_action_files/file,owner&$select=pop_action_id,pop_action_files/file/file_url,owner/username,owner/display_name", 
		                                   HTTPMethods.Get, 
		                                   null,
		                                   null,
		                                   (theReq, theResp) => { OnFinishGetExpandedPopAction(theReq, theResp);},
		                                   0, 
		                                   true);
	}

	/// <summary>
	/// Image counterpart of GetExpandedPopActionObject; the id is read as an integer, so a missing
	/// field gives 0.
	/// </summary>
	void GetExpandedImageObject(SimpleJSON.JSONNode imageNode)
	{
		if(imageNode == null)
		{
			return;
		}
		
		int imageId = imageNode["image_id"].AsInt;
		RestStore.Instance.SendJSONRequest("https://api.sharing-service.example/api/1.0/images/" + imageId + "?$expand=file,owner&$select=file/file_url,owner/username,owner/display_name", 
		                                   HTTPMethods.Get, 
		                                   null,
		                                   null,
		                                   (theReq, theResp) => { OnFinishGetImage(theReq, theResp);},
		                                   0, 
		                                   true);
	}

	void OnFinishGetImage(HTTPRequest request, HTTPResponse response)
	{
		if(HTTPStatus.IsError(request, response))
		{
			Popup.ShowWithOneButton(LanguageManager.Instance.Get("Error") + HTTPStatus.GetErrorDescription(request, response), null, "Close");
			Spinner.Instance.Hide();
			return;
		}

		string resultStr = response.DataAsText;
		SimpleJSON.JSONNode imageNode = SimpleJSON.JSONNode.Parse(resultStr);
		ShareImageToFacebook(imageNode);
	}

	void OnFinishGetExpandedPopAction(HTTPRequest request, HTTPResponse response)
	{
		if(HTTPStatus.IsError(request, response))
		{
			Popup.Alloc().Init(LanguageManager.Instance.Get("Error") + HTTPStatus.GetErrorDescription(request, response), LanguageManager.Instance.Get("Close"), null, null, null, true);
			Spinner.Instance.Hide();
			return;
		}
		
		string resultStr = response.DataAsText;
		SimpleJSON.JSONNode popActionNode = SimpleJSON.JSONNode.Parse(resultStr);
		
		ShareToFacebook(popActionNode);
	}

	/// <summary>
	/// CustomOpenGraphStory shares the gallery image using the size stored by BuildFileJsonData;
	/// SinglePhotoStory publishes the file URL with the localized caption; any other format posts
	/// nothing. Needs _facebookShareData, which is created only in DetermineShowFacebookButton
	/// during Start.
	/// </summary>
	void ShareToFacebook(SimpleJSON.JSONNode popActionNode)
	{
		if(_facebookShareData.Postformat == FacebookManager.PostFormat.CustomOpenGraphStory)
		{
			FacebookManager.Instance.ShareGalleryImageToFB(popActionNode, galleryTextureWidth, galleryTextureHeight);
		}
		if(_facebookShareData.Postformat == FacebookManager.PostFormat.SinglePhotoStory)
		{
			string imageUrl = Utilities.Instance.GetFileUrlWithPopActionNode(popActionNode);
			FacebookManager.Instance.PublishSinglePhotoStory(imageUrl, _facebookShareData.LocalizedCaption);
		}
	}

	/// <summary>
	/// Only SinglePhotoStory is handled for standalone images; every other format posts nothing.
	/// </summary>
	void ShareImageToFacebook(SimpleJSON.JSONNode imageNode)
	{
		if(_facebookShareData.Postformat == FacebookManager.PostFormat.SinglePhotoStory)
		{
			string imageUrl = imageNode.GetImageUrl();
			FacebookManager.Instance.PublishSinglePhotoStory(imageUrl, _facebookShareData.LocalizedCaption);
		}
	}
	
	#endregion

	/// <summary>
	/// Dispatches on the mode. CREATE makes no request and only returns the choices through the
	/// delegate before popping.
	/// </summary>
	public void ShareButtonTapped()
	{
		// Disabled first to block double submission; each failure path re-enables it.
		shareButton.interactable = false;

		if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.CREATE)
		{
			var users = GetPermittedUsersJsonData();
			
			bool isPublicRowSelected = GetIsPublicRowSelected();
			
			var data = new JsonData();
			data["users"] = users;
			
			if(onFinishSelectShareOptionsDelegate != null)
			{
				onFinishSelectShareOptionsDelegate(this, data, isPublicRowSelected, isShareOnFacebook);
			}
			
			navigationController.PopGameObject();
		}
		else if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.GRANT_ACCESS)
		{
			GrantAccess();
		}
		else if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.CREATE_GALLERY_POP_ACTION)
		{
			CreateGalleryPopAction();
		}
		else if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.SHARE_TO_FACEBOOK_ONLY)
		{
			// With the toggle off, nothing is uploaded and the screen simply finishes.
			if(isShareOnFacebook)
			{
				CreateImage();
			}
			else
			{
				OnFinishCreateImage();
			}
		}

		LogManager.Instance.ButtonClick(LogReference.Event.ButtonShareSubmit);
	}

	/// <summary>
	/// Main's callback returns an array of users. An empty array counts as full success: a popup
	/// shows, the screen pops and the underlying ShareSettingViewController reloads its access
	/// list.
	/// </summary>
	void CreateAccessControlEntries(JsonData users)
	{
		var main = FindObjectOfType<Main>();
		main.CreateAccessControlEntries(popOverview[Global.POP_OVERVIEW_POP_ID_KEY].Value, 
		                                users, 
		                                (JsonData userArray) =>
		{
			if(userArray.Count == 0)
			{
                    Popup.Alloc().Init(LanguageManager.Instance.Get("AccessControlAddSuccess"), LanguageManager.Instance.Get("Close"), null, "Canvas", null, true);
				navigationController.PopGameObject(true, () => {
					var vc = FindObjectOfType<ShareSettingViewController>();
					if(vc != null)
					{
						vc.GetWhoHasAccess();
					}
				});	
			}
			else
			{
				// A non-empty array is shown as a failure listing the users' display names joined
				// by commas, e.g. "AccessControlAddFail" text followed by "Ann,Bob".
				List<string> tmpListStr = new List<string>();
				
				if(userArray.IsArray)
				{
					foreach(JsonData userJsonData in userArray)
					{
						var displayNameJsonData = userJsonData["display_name"];
						tmpListStr.Add(displayNameJsonData.ToString());
					}
					
					string str = string.Join(",", tmpListStr.ToArray());
                        Popup.Alloc().Init(LanguageManager.Instance.Get("AccessControlAddFail") + str, LanguageManager.Instance.Get("Close"), null, "Canvas", null, true);
				}
			}
			shareButton.interactable = true;
		});
	}

	/// <summary>
	/// Assembles the pop JSON from the stored image, the given pop actions and the optional
	/// permitted, tags and attribute fields, then hands it to WriteBytesToFile for upload.
	/// </summary>
	public void CreatePop(Main.POP_TYPE popType, 
						  JsonData popPopActions, 
	                      JsonData permitted, 
	                      bool explicitlyShared, 
	                      bool isPublic, 
	                      JsonData popAttributes, 
	                      OnRequestFinishedDelegate theDelegate)
	{
		// Without pop actions nothing is sent; the button is only re-enabled.
		if (popPopActions == null)
        {
			shareButton.interactable = true;
			return;
        }

		string username = PlayerPrefs.GetString("username");
		
		JsonData imageObject = new JsonData();
		imageObject["image"] = imageJsonData;

		var images = new JsonData();
		images.Add(imageObject);
		
		JsonData popData = new JsonData();
		popData["pop_type"] = Global.GetVocabId(popType);
		popData["pop_pop_actions"] = popPopActions;
		popData["pop_images"] = images;
		popData["author"] = username;
		popData["owner"] = username;
		
		if(permitted != null)
		{
			popData["permitted"] = permitted;
		}
		// restricted is the opposite of isPublic; explicitly_shared is written unconditionally.
		popData["restricted"] = new JsonData(!isPublic);
		popData["explicitly_shared"] = explicitlyShared;

		if(tags != null)
		{
			popData["tags"] = tags;
		}

		if(popAttributes != null)
		{
			popData["pop_attributes"] = popAttributes;
		}
		
		string json = LitJson.JsonMapper.ToJson(popData);
		byte[] bytes = System.Text.Encoding.Default.GetBytes(json);
		
		Spinner.Instance.Show();

		// The body is staged in a file under persistentDataPath that is overwritten on each call,
		// so only one upload at a time can use it.
		StartCoroutine(WriteBytesToFile(Application.persistentDataPath + "/tempFile", bytes, theDelegate));
	}


	/// <summary>
	/// Writes the body, then checks connectivity and posts the file to the pops endpoint by passing
	/// its path to RestStore.
	/// </summary>
	IEnumerator WriteBytesToFile(string path, byte[] rawData, OnRequestFinishedDelegate theDelegate)
	{
		Debug.Log("Write to path: " + path);
		File.WriteAllBytes(path, rawData);

		// WriteAllBytes is synchronous, so this normally exits at once; it waits a frame at a time
		// otherwise.
		while(!File.Exists(path))
		{
			yield return null;
		}

		rawData = null;
		
		StartCoroutine(RestStore.Instance.CheckInternetConnection((bool isConnected) => 
		{
			if(isConnected)
			{
				RestStore.Instance.SendJSONRequest("https://api.sharing-service.example/api/1.0/pops", HTTPMethods.Post, null, null, path, (request, response) =>
				{
					// The staged file is deleted in the callback whatever the result.
					File.Delete(path);
					
					Spinner.Instance.Hide();
					Main main = FindObjectOfType<Main>();
					if(main.HandleRequestError(request, response))
					{
						if(theDelegate != null)
						{
							theDelegate(request, response);	
						}

						// After the caller's delegate runs, the app returns to the root, shows the
						// pop-created popup and flags Main to refresh its pop list.
						navigationController.PopToRootGameObject(true, () => {
							Popup.Alloc().InitPopCreatedPopup(null);
							main.shouldRefreshMyPops = true;
						});
					}
					
					shareButton.interactable = true;
				});
			}
			else
			{
                Popup.Alloc().Init(LanguageManager.Instance.Get("OfflineMessage"), LanguageManager.Instance.Get("Close"), null, null, null, true);
                Spinner.Instance.Hide();
				shareButton.interactable = true;
			}
		}));
	}

	/// <summary>
	/// Stores the toggle and highlights the chosen label in orange with its underline, showing the
	/// other in black without one.
	/// </summary>
	void SetIsShareOnFacebook(bool isShare)
	{
		isShareOnFacebook = isShare;

		CreateOrangeColor();

		if(isShareOnFacebook)
		{
			shareOnFacebookYesButtonText.color = orangeColor;
			shareOnFacebookYesButtonUnderlineText.enabled = true;
			
			shareOnFacebookNoButtonText.color = Color.black;
			shareOnFacebookNoButtonUnderlineText.enabled = false;
		}
		else
		{
			shareOnFacebookYesButtonText.color = Color.black;
			shareOnFacebookYesButtonUnderlineText.enabled = false;
			
			shareOnFacebookNoButtonText.color = orangeColor;
			shareOnFacebookNoButtonUnderlineText.enabled = true;
		}
	}

	public void ShareOnFacebookYesButtonTapped()
	{
		SetIsShareOnFacebook(true);
	}
	
	public void ShareOnFacebookNoButtonTapped()
	{
		SetIsShareOnFacebook(false);
	}

	public GameObject shareOnFacebookPanel;

	/* TABLE VIEW */

	List<string> chosenFriends;
	/// <summary>
	/// Saved from PlayerPrefs in Start; not read elsewhere in this class.
	/// </summary>
	int _userType;
	List<ShareItem> items;
	/// <summary>
	/// Filled by BuildFileJsonData and read only by the Open Graph Facebook share.
	/// </summary>
	int galleryTextureWidth = 0;
    int galleryTextureHeight = 0;

	#region ITableViewDataSource implementation

	/// <summary>
	/// Reports 0 until Start creates items.
	/// </summary>
	public int GetNumberOfRowsForTableView(TableView tableView)
	{
		if(items == null)
		{
			return 0;
		}
		return items.Count;
	}
	
	/// <summary>
	/// Every row uses the prefab's height.
	/// </summary>
	public float GetHeightForRowInTableView(TableView tableView, int row)
	{
		return (m_cellPrefab.transform as RectTransform).rect.height;
	}
	
	/// <summary>
	/// Builds or reuses a cell for a row. Row 0 is Public and row 1 is All because All is always
	/// inserted at index 1 whenever any friend exists; other rows show the friend's name, initial,
	/// avatar and account type.
	/// </summary>
	public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
	{
		//  First, we ask the tableView if it has any prefab cells it's not
		//  using right now (because they've been scrolled off screen).
		ShareCellPrefab cell = tableView.GetReusableCell(m_cellPrefab.reuseIdentifier) as ShareCellPrefab;
		if (cell == null)
		{
			// New instances get a unique name and the next free index; reused cells keep theirs.
			cell = (ShareCellPrefab) GameObject.Instantiate(m_cellPrefab);
			cell.name = "VisibleCounterCellInstance_" + (++m_numInstancesCreated).ToString();
            
            cell.index = m_index;
            m_index++;
		}

		int index = row;

		var item = items[index];

		// Public and All rows show an initial letter over the mask texture in place of a photo and
		// no type badge.
		if(HasPublicRow() && row == 0)
		{
			cell.friendName.text = LanguageManager.Instance.Get("Public");

			cell.friendRawImage.texture = profileMask;
			cell.letter.enabled = true;
			cell.letter.text = cell.friendName.text.Substring(0, 1);

			cell.personalBusinessImage.sprite = null;
		}
		else if((HasPublicRow() && row == 1) || (!HasPublicRow() && row == 0))
		{
			cell.friendName.text = LanguageManager.Instance.Get("All");
            
			cell.friendRawImage.texture = profileMask;
			cell.letter.enabled = true;
			cell.letter.text = cell.friendName.text.Substring(0, 1);
            
			cell.personalBusinessImage.sprite = null;
        }
		else
		{
			var friend = item.friend;
			var displayName = friend["display_name"];
			if(displayName != null)
			{
				cell.friendName.text = displayName.Value;
			}
			else
			{
				cell.friendName.text = string.Empty;
			}
			
			cell.friendRawImage.texture = profileMask;
			cell.letter.enabled = true;
			// An empty or missing display name gives an empty letter rather than calling Substring
			// on an empty string.
			if(cell.friendName.text.Length > 0)
			{
				cell.letter.text = cell.friendName.text.Substring(0, 1);
			}
			else
			{
				cell.letter.text = string.Empty;
			}

			// When a file URL exists the avatar is downloaded asynchronously into the avatar image
			// and the letter is hidden straight away.
			SimpleJSON.JSONNode profileImageNode = friend["profile_image"];
			if(profileImageNode != null)
			{
				SimpleJSON.JSONNode urlNode = null;
				SimpleJSON.JSONNode fileJSONNode = (SimpleJSON.JSONNode)profileImageNode["file"];
				if(fileJSONNode != null)
				{
					urlNode = (SimpleJSON.JSONNode)fileJSONNode["file_url"].Value;
				}
				if(urlNode != null)
				{
					var path = "/images/profile_images/";
					
					StartCoroutine(Utilities.FetchNetworkImage(urlNode.Value,
					                                (Sprite theSprite) =>
					                                {
						cell.friendRawImage.texture = theSprite.texture;
					}, path, true));
					
					cell.letter.enabled = false;
				}
			}

			// Type "0" gets the personal badge and black text, "1" the business badge and orange
			// text; any other value leaves whatever the reused cell had.
			var typeNode = friend["type"];
			if(typeNode != null)
			{
				var strType = typeNode.Value;
				if(string.Equals(strType, "0"))
				{
					cell.personalBusinessImage.sprite = personalSpriteEn;
					cell.friendName.color = Color.black;
				}
				else if(string.Equals(strType, "1"))
				{
					cell.personalBusinessImage.sprite = businessSpriteEn;
					cell.friendName.color = orangeColor;
				}
			}
		}

		var tb = cell.tickButton;
		if(tb != null)
		{
			var tbImg = cell.tickButtonImage;
			if(tbImg != null)
			{
				if(item.selected)
				{
					tbImg.sprite = tickSprite;
				}
				else
				{
					tbImg.sprite = nonTickSprite;
				}
			}
			// Clearing old listeners stops a reused cell from also toggling the row it showed
			// before; the captured index ties the tap to this row.
			cell.tickButton.onClick.RemoveAllListeners();
			cell.tickButton.onClick.AddListener(()=> 
			{
				ShareCellTickButtonTapped(index);
			});
		}
		
		return cell;
	}

	/// <summary>
	/// True when the list holds more entries than the fixed leading rows, i.e. at least one friend
	/// when the Public row exists.
	/// </summary>
	bool HasAllRow(List<ShareItem> array)
	{
		if(array == null || array.Count <= ((HasPublicRow()) ? 1 : 0))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Fixed at true, so every row calculation in this class assumes Public at index 0.
	/// </summary>
	bool HasPublicRow()
	{
		return true;
	}

	/// <summary>
	/// Returns 1 when an All row exists with Public present, 0 without Public, and -1 when there is
	/// no All row.
	/// </summary>
	int GetAllRow()
	{
		if(HasAllRow(items))
		{
			if(HasPublicRow())
			{
				return 1;
			}
			return 0;
		}
		return -1;
	}

	int GetPublicRow()
	{
		if(HasPublicRow())
		{
			return 0;
		}
		return -1;
	}

	bool IsAllRow(int row)
	{
		return (row == GetAllRow());
	}

	bool IsPublicRow(int row)
	{
		return (row == GetPublicRow());
	}

	/// <summary>
	/// Toggles the tapped row and then enforces the rules below. Example: [Public✓, All, F1, F2],
	/// tap All gives [Public, All✓, F1✓, F2✓]; then untick F2 gives [Public, All, F1✓, F2]. Ticking
	/// every friend one by one does not tick All.
	/// </summary>
	void ShareCellTickButtonTapped(int row)
	{
		var item = items[row];
		
		item.selected = !item.selected;
		
		// Ticking Public clears every other row; unticking it changes nothing else.
		if(IsPublicRow(row))
		{
			if(item.selected)
			{
				for(int i=0,iMax=items.Count;i<iMax;i++)
				{
					if(IsPublicRow(i))
					{
						continue;
					}
					
					var _item  = items[i];
					_item.selected = false;
				}	
			}
		}
		else if(IsAllRow(row))
		{
			// All copies its new state to every friend row and always clears Public.
			for(int i=0,iMax=items.Count;i<iMax;i++)
			{
				if(IsPublicRow(i))
				{
					var _item = items[GetPublicRow()];
					_item.selected = false;
				}
				else
				{
					var _item = items[i];
					_item.selected = item.selected;
				}
			}	
		}
		else
		{
			// Ticking a friend clears Public; unticking one clears All.
			if(item.selected)
			{
				var _item = items[GetPublicRow()];
				_item.selected = false;
			}
			else
			{
				var _item = items[GetAllRow()];
				_item.selected = false;
			}
		}
		
		m_tableView.ReloadData();
	}
	
	/// <summary>
	/// Tells a cell that has just scrolled into view that it is visible; hidden cells get no
	/// notice.
	/// </summary>
	public void TableViewCellVisibilityChanged(int row, bool isVisible)
	{
		if(isVisible)
		{
			var cell = (ShareCellPrefab) m_tableView.GetCellAtRow(row);
			cell.NotifyBecameVisible();
		}
	}
	
	#endregion
	
	#region ITableViewDelegate implementation
	
	public void TableViewDidSelectRow(int index)
	{
	}

	#endregion

	DownloadManager _downloadManager;
	/// <summary>
	/// Looked up once with FindObjectOfType and cached; a lookup that finds nothing is retried on
	/// the next access.
	/// </summary>
	protected DownloadManager downloadManager
	{
		get
		{
			if(_downloadManager == null)
			{
				_downloadManager = FindObjectOfType<DownloadManager>();
			}
			return _downloadManager;
		}
	}

	/// <summary>
	/// Creates _facebookShareData and fills its post format and caption for the two modes that can
	/// post to Facebook, choosing the caption by the selected language. Other modes keep the
	/// default data. A NoPost format hides the Facebook panel.
	/// </summary>
	void DetermineShowFacebookButton()
	{
		_facebookShareData = new FacebookShareData();

		if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.CREATE_GALLERY_POP_ACTION)
		{
			if(Selfie != null)
			{
				_facebookShareData.Postformat = Selfie.FacebookPostFormat;

				var language = LanguageManager.GetSelectedLanguage();
				if(language == LanguageManager.ENGLISH_LANGUAGE)
				{
					_facebookShareData.LocalizedCaption = Selfie.EnglishCaption;
				}
				if(language == LanguageManager.TRADITIONAL_CHINESE_LANGUAGE)
				{
					_facebookShareData.LocalizedCaption = Selfie.ChineseCaption;
				}
				if(language == LanguageManager.SIMPLIFIED_CHINESE_LANGUAGE)
				{
					_facebookShareData.LocalizedCaption = Selfie.SimplifiedChineseCaption;
				}
				
				if(_facebookShareData.Postformat == FacebookManager.PostFormat.NoPost)
				{
					HideShareOnFacebookPanel();
				}
			}
		}
		else if(shareViewControllerMode == SHARE_VIEW_CONTROLLER_MODE.SHARE_TO_FACEBOOK_ONLY)
		{
            if(Selfie != null)
            {
                var language = LanguageManager.GetSelectedLanguage();
                
                // Scan data, when present, supplies the format and captions in place of the
                // selfie's own.
                if(Selfie.ScanData != null)
                {
                    _facebookShareData.Postformat = Selfie.ScanData.FacebookPostFormat;

                    if(language == LanguageManager.ENGLISH_LANGUAGE)
                    {
                        _facebookShareData.LocalizedCaption = Selfie.ScanData.EnglishCaption;
                    }
                    if(language == LanguageManager.TRADITIONAL_CHINESE_LANGUAGE)
                    {
                        _facebookShareData.LocalizedCaption = Selfie.ScanData.ChineseCaption;
                    }
                    if(language == LanguageManager.SIMPLIFIED_CHINESE_LANGUAGE)
                    {
                        _facebookShareData.LocalizedCaption = Selfie.ScanData.SimplifiedChineseCaption;
                    }
                }
                else
                {
					_facebookShareData.Postformat = Selfie.FacebookPostFormat;

                    if(language == LanguageManager.ENGLISH_LANGUAGE)
                    {
                        _facebookShareData.LocalizedCaption = Selfie.EnglishCaption;
                    }
                    if(language == LanguageManager.TRADITIONAL_CHINESE_LANGUAGE)
                    {
                        _facebookShareData.LocalizedCaption = Selfie.ChineseCaption;
                    }
                    if(language == LanguageManager.SIMPLIFIED_CHINESE_LANGUAGE)
                    {
                        _facebookShareData.LocalizedCaption = Selfie.SimplifiedChineseCaption;
                    }
                }

                // An unmatched language or a missing caption becomes an empty string in this mode
                // only.
                if(_facebookShareData.LocalizedCaption == null)
                {
                    _facebookShareData.LocalizedCaption = string.Empty;
                }

                if(_facebookShareData.Postformat == FacebookManager.PostFormat.NoPost)
                {
                    HideShareOnFacebookPanel();
                }
            }
		}
	}

	/// <summary>
	/// Hides the Facebook panel and stretches the table's container down to 9% above the bottom so
	/// the table takes the freed space.
	/// </summary>
	void HideShareOnFacebookPanel()
	{
		if(shareOnFacebookPanel != null)
		{
			shareOnFacebookPanel.SetActive(false);
		}
		
		if(m_tableView != null)
		{
			RectTransform parentT = m_tableView.transform.parent.GetComponent<RectTransform>();
			parentT.anchorMin = new Vector2(0, 0.09F);
			parentT.offsetMin = new Vector2(0, 0);
		}
	}
}

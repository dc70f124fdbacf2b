/*
 * Builds a JSON body for a new pop, posts it to a REST endpoint, and can then share the created
 * pop to Facebook. The short CreatePop overloads take tags, permitted users, visibility and the
 * Facebook flag from fields that the tag and share panels set through their finish callbacks. They
 * pass these to the full overload, which serialises the body, shows a spinner and starts a
 * coroutine. That coroutine writes the body to a temporary file and sends it; its response
 * callback deletes the file, hides the spinner and runs the caller's delegate. In the default
 * flow, a successful create returns to the root view and shows a popup, which can lead to fetching
 * the created pop by id and posting a Facebook story.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using LitJson;
using SimpleJSON;

/// <summary>
/// The navigation in the default create flow and both panel buttons need a ViewController on the
/// same GameObject; without one those steps are skipped.
/// </summary>
public class CreatePopManager : MonoBehaviour {


  // These are the delegates that will be called after a pop is created.
  public delegate void OnCreatePopSucceeded();
  public delegate void OnCreatePopFailed();


  /// <summary>
  /// Holds the in-flight create request so Cancel can abort it; cleared when its response callback
  /// runs or on Cancel.
  /// </summary>
  public HTTPRequest currentRequest = null;

  /// <summary>
  /// Read when the coroutine sends the POST; can be replaced through the write-only uriString
  /// property before CreatePop is called.
  /// </summary>
  private string _uriString = "https://api.popservice.example/publisher/peeppop/1.0/pops";


  /// <summary>
  /// Raised only by the default callback of the four-argument CreatePop, after the error check; the
  /// overloads taking a caller delegate never invoke these.
  /// </summary>
  public OnCreatePopSucceeded onCreatePopSucceeded;
  public OnCreatePopFailed onCreatePopFailed;

  /// <summary>
  /// Uses the stored tags, permitted list, visibility and Facebook flag, but leaves all response
  /// handling to theDelegate.
  /// </summary>
  public void CreatePop(Main.POP_TYPE popType, LitJson.JsonData popPopActions, LitJson.JsonData imageJsonData, LitJson.JsonData popAttributes, OnRequestFinishedDelegate theDelegate) {
    CreatePop(popType, popPopActions, _permittedJsonData, _tagsJsonData, imageJsonData, _isShareToFacebook, _isPublic, popAttributes, theDelegate);
  }

  /// <summary>
  /// Success is decided by Main.HandleRequestError, so the null request and response the full
  /// overload passes when popPopActions is null go through the same check.
  /// </summary>
  public void CreatePop(Main.POP_TYPE popType, LitJson.JsonData popPopActions, LitJson.JsonData imageJsonData, LitJson.JsonData popAttributes = null) {

    CreatePop(popType, popPopActions, _permittedJsonData, _tagsJsonData, imageJsonData, _isShareToFacebook, _isPublic, popAttributes, delegate(HTTPRequest theReq, HTTPResponse theResp) {
      Main main = FindObjectOfType<Main>();

      // If succeeded, go back to the root and show the pop created popup.
      bool succeeded = main.HandleRequestError(theReq, theResp, true);
      ViewController viewController = GetComponent<ViewController>();
      if (succeeded && viewController != null) {

        // The popup and the MyPops refresh flag are set only once the pop-to-root navigation has
        // finished.
        viewController.navigationController.PopToRootGameObject(true, delegate() {
          // The Facebook share starts from the popup's callback, whatever index it reports, and
          // only if the share panel last set the Facebook flag.
          Popup.Alloc().InitPopCreatedPopup((int theIndex) => {

            if (_isShareToFacebook) {
              PostCreatePopStoryToFb(theResp);
            }
          });

          // Set MyPops refresh flag.
          main.shouldRefreshMyPops = true;
        });
      }

      // Listeners are notified whether or not a ViewController was found.
      if (succeeded) {
        if (onCreatePopSucceeded != null) {
          onCreatePopSucceeded();
        }

      } else {
        if (onCreatePopFailed != null) {
          onCreatePopFailed();
        }
      }
    });
  }


  /// <summary>
  /// With no pop actions it calls theDelegate with (null, null) and returns, so no spinner, file
  /// write or request happens. Otherwise author and owner both take the stored username.
  /// </summary>
  public void CreatePop(Main.POP_TYPE popType, LitJson.JsonData popPopActions, LitJson.JsonData permitted, LitJson.JsonData tags, LitJson.JsonData imageJsonData, bool explicitlyShared, bool isPublic, LitJson.JsonData popAttributes, OnRequestFinishedDelegate theDelegate) {

    if (popPopActions == null) {
      if (theDelegate != null) {
        theDelegate(null, null);
      }
      return;
    }
    string username = PlayerPrefs.GetString("username");
    LitJson.JsonData popObj = new LitJson.JsonData();
    popObj["pop_type"] = Global.GetVocabId(popType);
    popObj["pop_pop_actions"] = popPopActions;
    // A single image is wrapped as [{"image": imageJsonData}] under pop_images.
    if (imageJsonData != null) {
      LitJson.JsonData imagePath = new LitJson.JsonData();
      imagePath["image"] = imageJsonData;
      LitJson.JsonData popImages = new LitJson.JsonData();
      popImages.Add(imagePath);
      popObj["pop_images"] = popImages;
    }
    popObj["author"] = username;
    popObj["owner"] = username;

    if (permitted != null) {
      popObj["permitted"] = permitted;
    }

    // restricted is the inverse of isPublic: a public pop sends restricted false.
    popObj["restricted"] = new LitJson.JsonData(!isPublic);

    popObj["explicitly_shared"] = false;


    if (tags != null) {
      popObj["tags"] = tags;
    }

    if (popAttributes != null) {
      popObj["pop_attributes"] = popAttributes;
    }

		string jsonString = LitJson.JsonMapper.ToJson(popObj);
    byte[] rawData = Encoding.Default.GetBytes(jsonString);

    // The spinner shown here is hidden in the POST's response callback.
    Spinner.ShowStatic(true);
    StartCoroutine(SubmitPostRequest(Application.persistentDataPath + "/tempFile", rawData, explicitlyShared, theDelegate));
  }

  /// <summary>
  /// Write-only; a new value affects only requests sent after it is set.
  /// </summary>
  public string uriString {
    set {
      this._uriString = value;
    }
  }

  /// <summary>
  /// Sends the body from a file rather than from memory: the bytes are written to path, and the
  /// coroutine yields one frame at a time until the file is seen. It then drops its reference to
  /// the array and sends the file as the POST body.
  /// </summary>
  IEnumerator SubmitPostRequest(string path, byte[] rawData, bool explicitlyShared, OnRequestFinishedDelegate theDelegate) {

    // Save file.
    File.WriteAllBytes(path, rawData);


    while (!File.Exists(path)) {
      yield return null;
    }
    // Release mem.
    rawData = null;

    // Make the request.
    currentRequest = RestStore.Instance.SendJSONRequest(_uriString, HTTPMethods.Post, null, null, path, delegate(HTTPRequest request, HTTPResponse response) {
      File.Delete(path);

      Spinner.Instance.Hide();

      if (theDelegate != null) {
        theDelegate(request, response);
      }
      currentRequest = null;
    });
  }


  /// <summary>
  /// Aborts the pending create, if any; with nothing pending this does nothing.
  /// </summary>
  public void Cancel() {
    if (currentRequest != null) {
      currentRequest.Abort();
      currentRequest = null;
    }
  }

  /// <summary>
  /// First of three Facebook steps: reads the pop id from the create response. The response may be
  /// one object or an array; for an array the first element is used, and an empty array leaves
  /// rootNode unchanged. Without a pop_id nothing is posted.
  /// </summary>
  void PostCreatePopStoryToFb(HTTPResponse response) {

    string jsonString = null;
    if (response != null) {
      jsonString = response.DataAsText;
    }

    if (jsonString != null) {
      JSONNode rootNode = JSONNode.Parse(jsonString);
      if (rootNode != null) {

        if (rootNode.AsObject == null) {
          JSONArray popArray = rootNode.AsArray;
          if (popArray.Count > 0) {
            rootNode = popArray[0];
          }
        }

        JSONNode popIdNode = rootNode["pop_id"];
        if (popIdNode != null) {
          string popId = popIdNode.Value;
          PostCreatePopStoryToFb(popId);
        }
      }
    }

  }


  /// <summary>
  /// Second step: fetches the full pop with owner profile image and pop images expanded. The
  /// spinner is hidden here only when the request fails or the body does not parse; otherwise the
  /// parsed node goes to the last step.
  /// </summary>
  void PostCreatePopStoryToFb(string popId) {

    Spinner.Instance.Show();
    string uriString = string.Format("https://api.popservice.example/publisher/peeppop/1.0/pops/{0}?$expand=owner/profile_image/file,pop_images/image/file", popId);

    RestStore.Instance.SendJSONRequest(uriString, HTTPMethods.Get, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp) {
      Main main = FindObjectOfType<Main>();

      // Handle errors.
      if (main.HandleRequestError(theReq, theResp, true)) {

        string jsonString = theResp.DataAsText;
        JSONNode rootNode = JSONNode.Parse(jsonString);
        if (rootNode != null) {

          PostCreatePopStoryToFb(rootNode);
        } else {
          Spinner.Instance.Hide();
        }
      } else {
        Spinner.Instance.Hide();
      }

    });
  }

  /// <summary>
  /// Final step: builds the share settings with a sharing_type chosen from the pop's pop_type,
  /// hands them with the pop node to FacebookManager, and logs the button event.
  /// </summary>
  void PostCreatePopStoryToFb(JSONNode popJSONNode) {

    Dictionary<string, object> pop = new Dictionary<string, object>();

    string popType = popJSONNode["pop_type"].Value;
    pop.Add("sharing_type", GetSharingTypeWithPopType(popType));
    pop.Add("action_type", TalmeRenFacebookUtils.FACEBOOK_CUSTOM_OPEN_GRAPH_STORY_ACTION_CREATE);
    pop.Add("object_type", TalmeRenFacebookUtils.FACEBOOK_OPEN_GRAPH_STORY_OBJECT_TYPE_POPS);
    pop.Add("url_template", TalmeRenFacebookUtils.FIELD_VALUE_VIEW_POPS_URL_TEMPLATE);


    FacebookManager.Instance.SharePopToFB(popJSONNode, pop, null);
		LogManager.Instance.ButtonClick (LogReference.Event .ButtonConsumeSnapAndShopFacebook);
  }

  /// <summary>
  /// Maps three specific pop_type ids to their sharing types; any other value falls back to
  /// ExtendedMediaPop. The checks cannot overlap, so their order does not matter.
  /// </summary>
  private TalmeRenFacebookUtils.SharingType GetSharingTypeWithPopType(string popType) {

    TalmeRenFacebookUtils.SharingType sharingType = TalmeRenFacebookUtils.SharingType.ExtendedMediaPop;

    if (string.Equals(popType, "15a80451-3928-11e6-8165-0667d94a2695")) {
      sharingType = TalmeRenFacebookUtils.SharingType.SnapAndShopPop;
    }

    if (string.Equals(popType, "9e2d257f-f48d-4486-aa6b-630939d4f75b")) {
      sharingType = TalmeRenFacebookUtils.SharingType.SnapAndContactPop;
    }

    if (string.Equals(popType, "564ea780-3848-409a-bf05-f36ea19f1508")) {
      sharingType = TalmeRenFacebookUtils.SharingType.MessageBoardPop;
    }

    return sharingType;
  }

  public Text tagsButtonText;
  public GameObject tagsButtonGameObject;
  /// <summary>
  /// Tags chosen in the tag panel; null until the panel first reports back, and while null the body
  /// gets no tags field.
  /// </summary>
  private LitJson.JsonData _tagsJsonData = null;

  public void SetNumberOfTags(int num) {
    if (tagsButtonText != null) {
      tagsButtonText.text = string.Format(LanguageManager.Instance.Get("NumberOfTagsFormat"), num);
    }
  }
  /// <summary>
  /// Opens the tag panel seeded with the last raw input text and subscribes to its finish callback;
  /// the handler unsubscribes itself, so each opening registers once.
  /// </summary>
  public void TagButtonTapped() {

    ViewController viewController = GetComponent<ViewController>();
    if (viewController != null) {
      viewController.navigationController.PushGameObject("Prefabs/AddTagPanel", true, null, delegate(GameObject gameObject) {
        AddTagViewController childViewController = gameObject.GetComponent<AddTagViewController>();
        if (childViewController != null) {
          childViewController.isOldFlow = false;
          childViewController.textInputFieldText = _tagsInputFieldText;
          childViewController.onFinishAddTagsDelegate += OnAddTagViewControllerFinishAddTags;
        }
      });
    }
		LogManager.Instance.ButtonClick (LogReference.Event.ButtonCreateSnapAndShopTag);
  }

  /// <summary>
  /// Raw text from the tag panel, passed back when the panel is reopened so earlier input
  /// reappears.
  /// </summary>
  string _tagsInputFieldText = string.Empty;

  /// <summary>
  /// Stores the results and relabels the button: more than one tag uses NumberOfTagsFormat, zero or
  /// one uses SingleOrNoneTagFormat, so 3 tags give the plural format with 3. A null tag list keeps
  /// the old label.
  /// </summary>
  public void OnAddTagViewControllerFinishAddTags(AddTagViewController vc, LitJson.JsonData tagsJsonData, string tagsInputFieldText) {

    _tagsInputFieldText = tagsInputFieldText;
    _tagsJsonData = tagsJsonData;

    if (_tagsJsonData != null) {
      if (_tagsJsonData.Count > 1) {
        tagsButtonText.text = string.Format(LanguageManager.Instance.Get("NumberOfTagsFormat"), _tagsJsonData.Count);
      } else {
        tagsButtonText.text = string.Format(LanguageManager.Instance.Get("SingleOrNoneTagFormat"), _tagsJsonData.Count);
      }
    }

    vc.onFinishAddTagsDelegate -= OnAddTagViewControllerFinishAddTags;
  }

  public Text shareButtonText;
  public GameObject shareButtonGameObject;

  /// <summary>
  /// Share settings read by the short CreatePop overloads; they start as public, no permitted list
  /// and no Facebook post.
  /// </summary>
  LitJson.JsonData _permittedJsonData = null;
  private bool _isPublic = true;
  private bool _isShareToFacebook = false;

  public void SetDefaultShareButtonText() {
    if (shareButtonText != null) {
      shareButtonText.text = LanguageManager.Instance.Get("Public");
    }
  }

  /// <summary>
  /// Same pattern as the tag panel: seeds the share panel with the current settings and listens
  /// once for its result.
  /// </summary>
  public void ShareSettingsButtonTapped() {

    ViewController viewController = GetComponent<ViewController>();
    if (viewController != null) {
      viewController.navigationController.PushGameObject("Prefabs/SharePanel", true, null, delegate(GameObject gameObject) {
        ShareViewController childViewController = gameObject.GetComponent<ShareViewController>();
        if (childViewController != null) {
          childViewController.isOldFlow = false;
          childViewController.isPublicParam = _isPublic;
          childViewController.isShareOnFacebookParam = _isShareToFacebook;
          childViewController.permittedParam = _permittedJsonData;
          childViewController.isSetupFromParam = true;
          childViewController.onFinishSelectShareOptionsDelegate += OnShareViewControllerFinishSelectShareOptions;
        }
      });
    }
		LogManager.Instance.ButtonClick (LogReference.Event.ButtonCreateSnapAndShopShare);
  }

  // ShareViewController delegates.
  public void OnShareViewControllerFinishSelectShareOptions(ShareViewController vc, LitJson.JsonData permitted, bool isPublic, bool isShareToFacebook) {

    // Stores the chosen settings and relabels the button: public shows the Public text; otherwise
    // the label counts permitted users minus one. Private with a null permitted list keeps the old
    // label.
    _permittedJsonData = permitted;
    _isPublic = isPublic;
    _isShareToFacebook = isShareToFacebook;

    if (_isPublic) {
      shareButtonText.text = LanguageManager.Instance.Get("Public");
    } else if (_permittedJsonData != null) {
      LitJson.JsonData users = _permittedJsonData["users"];
      if (users != null) {
        int shownUsersNum = users.Count;


        // One entry is left out of the shown count: 3 users show 2 with NumberOfUsersFormat, while
        // 2 users show 1 and 1 user shows 0 with SingleOrNoneUserFormat.
        shownUsersNum--;

        if (shownUsersNum > 1) {
          shareButtonText.text = string.Format(LanguageManager.Instance.Get("NumberOfUsersFormat"), shownUsersNum);
        } else {
          shareButtonText.text = string.Format(LanguageManager.Instance.Get("SingleOrNoneUserFormat"), shownUsersNum);
        }

      } else {
        // A permitted object without a users entry shows the single-or-none format with 0.
        shareButtonText.text = string.Format(LanguageManager.Instance.Get("SingleOrNoneUserFormat"), 0);
      }
    }

    vc.onFinishSelectShareOptionsDelegate -= OnShareViewControllerFinishSelectShareOptions;
  }
}

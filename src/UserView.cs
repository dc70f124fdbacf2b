/*
 * Displays a user's badge, profile picture and display name. The setters only store values, and
 * Start copies them into the UI once, so values set after Start are not shown.
 */
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public class UserView : MonoBehaviour {
  public Image userTypeImage;
  public Image userProfileImage;
  public Text userDisplayNameText;

  private JSONNode _userJSONNode;
  private string _userDisplayName;
  private string _userProfileImageUriString;
  private int _userType;

  public JSONNode userJSONNode {
    set {
      // A null node is ignored, so any earlier value is kept.
      if (value != null) {
        _userJSONNode = value;
      }
    }
  }
  public string userDisplayName {
    set {
      _userDisplayName = value;
    }
  }
  public string userProfileImageUriString {
    set {
      _userProfileImageUriString = value;
    }
  }

  public int userType {
    set {
      _userType = value;
    }
  }


  // Use this for initialization
  void Start () {
    PopulateData();
  }

  private void PopulateData() {
    if (userTypeImage != null) {
      userTypeImage.sprite = Utilities.Instance.GetSmallBusinessSprite();
    }

    if (userProfileImage != null) {
      // Coroutines cannot run on an inactive object, so the download is skipped unless the object
      // is active.
      if (_userProfileImageUriString != null
        && gameObject.activeSelf
        && gameObject.activeInHierarchy) {
        StartCoroutine(Utilities.FetchNetworkImage(_userProfileImageUriString, delegate (Sprite theSprite) {
          if (theSprite != null) {
            userProfileImage.sprite = theSprite;
          }
        }, "/images/profile_images/"));
      }
    }

    if (userDisplayNameText != null) {
      userDisplayNameText.text = _userDisplayName;
    }
  }
}

/*
 * Base class for screens: it finds the navigation and tab-bar controllers lazily, offers empty
 * lifecycle hooks to override, logs pause and resume, and fills in the current user's name and
 * picture. SetNameAndPicture shows cached or placeholder values at once. When either value is
 * missing from PlayerPrefs, it fetches the user from the server and caches what comes back.
 * Subclasses receive the values through SetDisplayName and SetProfilePic.
 */
using System;
using BestHTTP;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public class ViewController : MonoBehaviour {
	private const string DISPLAY_NAME_KEY_PREFIX = "display_name_";
	private const string PROFILE_IMAGE_KEY_PREFIX = "profile_image_url_";	

	public float initialX;
	public float initialY;

	private NavigationController mNavigationController;
	private JSONClass data;
	public bool shouldPopToRoot = false;

	/// <summary>
	/// Found in the scene with FindObjectOfType and cached; while no NavigationController exists it
	/// stays null and is searched for again on the next access.
	/// </summary>
	public NavigationController navigationController {
		get {
			if (mNavigationController == null) {
				mNavigationController = FindObjectOfType <NavigationController>();
			}
			return mNavigationController;
		}
	}
	
	TabBarViewController mTabBarViewController;
    /// <summary>
    /// Taken from the direct parent's GameObject, so a view that uses the tab bar must be a direct
    /// child of it.
    /// </summary>
    public TabBarViewController tabBarViewController {
        get {
            if (mTabBarViewController == null) {
                mTabBarViewController = transform.parent.gameObject.GetComponent <TabBarViewController>();
            }
            return mTabBarViewController;
        }
    }
	
    void Start() {
	}

	void Update() {
	}

	/// <summary>
	/// Each pause and resume is reported to LogManager with the concrete subclass name as event
	/// data; the JSON payload is built once and reused.
	/// </summary>
	void OnApplicationPause(bool isPause) {
		if (data == null) {
			data = new JSONClass();
			data["event_data"] = this.GetType().Name;
		}

		if (isPause) {
			LogManager.Instance.GoToBackground(data);
		}
		else {
			LogManager.Instance.GoToForeground(data);
		}
	}

	public virtual void ViewDidLoad() {
	}

	public virtual void ViewWillAppear() {
	}

	public virtual void ViewDidAppear() {
	}

	public virtual void ViewWillDisappear() {
	}

	public virtual void ViewDidDisappear() {
	}

	public GameObject GetParentGameObject() {
		return navigationController.GetParentGameObject(gameObject);
	}

	/// <summary>
	/// With shouldPopToRoot set, the whole stack back to the root is popped instead of just this
	/// view.
	/// </summary>
	public void PopGameObject(bool isAnimated = true, NavigationController.OnGameObjectDismissed theDelegate = null) {
		if (shouldPopToRoot) {
			navigationController.PopToRootGameObject(isAnimated, theDelegate);
		} else { 
			navigationController.PopGameObject(isAnimated, theDelegate);
		}
	}

	public virtual void TabBarItemMenuButtonTapped() {
		// Selects tab index 2 before switching the tab bar into camera mode.
		tabBarViewController.SetTabBarIndex(2, false);
        tabBarViewController.OnEnterCameraMode();
    }

	public void SetNameAndPicture() {
		string username = PlayerPrefs.GetString("username");
		// Anonymous users show their username and no picture, and no request is made.
		if (Global.CurrentUserIsAnonymous()) {
			SetDisplayName(username);
			SetProfilePic(null);
		}
		else {
			bool hasCachedName = PlayerPrefs.HasKey(DISPLAY_NAME_KEY_PREFIX + username);
			if (hasCachedName) {
				SetDisplayName(PlayerPrefs.GetString(DISPLAY_NAME_KEY_PREFIX + username));
			}
			else {
				SetDisplayName(null);
			}

			bool hasCacheProfilePic = PlayerPrefs.HasKey(PROFILE_IMAGE_KEY_PREFIX + username);
			if (hasCacheProfilePic) {
				SetProfilePic(PlayerPrefs.GetString(PROFILE_IMAGE_KEY_PREFIX + username));
			}
			else {
				SetProfilePic(null);
			}

			// Null was passed for any missing value, so the subclass can show an empty state until
			// the response arrives; the callback then fills only what was missing, using the flags
			// and username captured here.
			if (!hasCachedName || !hasCacheProfilePic) {
				GetLoggedInUser(delegate(HTTPRequest request, HTTPResponse response) {
					if (!HTTPStatus.IsError(request, response)) {
						string responseText = response.DataAsText;
						JSONNode node = JSONNode.Parse(responseText);

						if (!hasCachedName) {
							JSONNode displayNameNode = node["display_name"];
							if (displayNameNode != null) {
								string displayName = displayNameNode.Value;
								// A null value or the literal text "null" from the server falls
								// back to the username.
								if (displayName == null || string.Equals(displayName, "null")) {
									displayName = username;
								}

								PlayerPrefs.SetString(DISPLAY_NAME_KEY_PREFIX + username, displayName);
								PlayerPrefs.Save();

								SetDisplayName(displayName);
							}
						}
						if (!hasCacheProfilePic) {
							string text = Global.GetProfileImageUrlWithUser(node);
							if (text != null) {
								PlayerPrefs.SetString(PROFILE_IMAGE_KEY_PREFIX + username, text);
								PlayerPrefs.Save();

								SetProfilePic(text);
							}
						}
					}
				});
			}
		}
	}

	// Virtual methods for subclass to override
	public virtual void SetDisplayName(string displayName) {}
	public virtual void SetProfilePic(string profileImageUrl) {}

	/// <summary>
	/// Requests the user by name with profile_image/file expanded, so the response carries what
	/// Global.GetProfileImageUrlWithUser reads.
	/// </summary>
	private void GetLoggedInUser(OnRequestFinishedDelegate callback) {
		string username = PlayerPrefs.GetString("username");
		Debug.Log("Get logged in user " + username);
		if (username != null) {
			RestStore.Instance.SendJSONRequest("https://api.photoapp.example/service/users/" + username + "?$expand=profile_image/file", HTTPMethods.Get, null, null, callback);
		}
	}
}

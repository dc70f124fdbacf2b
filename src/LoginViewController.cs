/*
 * Runs the login screen, sending taps to the Facebook, email, sign-up and guest flows. It also
 * relabels the Facebook button whenever LoginManager reports a change in authentication state.
 * Start subscribes to that state delegate and OnDestroy unsubscribes, so the handler is attached
 * only while this component exists. Each tap handler first checks the focus and pause flags kept
 * by Unity's application callbacks, and ignores the tap while the app is paused or unfocused. The
 * guest flow chains two requests: it fetches an app token, then uses it to create an anonymous
 * user.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SocialPlatforms;
using BestHTTP;
using SimpleJSON;

public class LoginViewController : ViewController
{
    private bool isFocus = true;
    public GameObject mFacebookText;

    public CanvasGroup mFacebookButtonCanvasGroup;

    /// <summary>
    /// State 1 shows the loading label, which also locks the button; 2 shows the logout label; any
    /// other value shows the login label.
    /// </summary>
    public void OnAuthenticateStateChange(int state)
    {
        switch (state)
        {
            case 1:
                SetFacebookButtonTextID("Loading");
                break;
            case 2:
                SetFacebookButtonTextID("LogoutFacebook");
                break;
            default:
                SetFacebookButtonTextID("LoginFacebook");
                break;
        }
    }

    private GameObject mLoginPanel;

    /// <summary>
    /// Does nothing unless mLoginPanel exists and has a CanvasGroup.
    /// </summary>
    private void SetLoginPanelInteractable(bool isInteractable)
    {
        if (mLoginPanel != null)
        {
            CanvasGroup canvasGroup = mLoginPanel.GetComponent <CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.interactable = isInteractable;
            }
        }
    }

    private void SetFacebookButtonTextID(string textID) {
        if (mFacebookText != null) {
            LocalizedText localizedText = mFacebookText.GetComponent<LocalizedText>();
            if (localizedText != null && textID != null) {
                localizedText.SetLocalizedID(textID);
            }
        }

        // The button is locked only while the loading label is shown. This lock runs even when the
        // text object or its LocalizedText is missing.
        if (textID == "Loading") {
            mFacebookButtonCanvasGroup.interactable = false;
        } else {
            mFacebookButtonCanvasGroup.interactable = true;
        }
    }

    /// <summary>
    /// Activation and the canvas group follow the same flag; nothing happens when mLoginPanel is
    /// null.
    /// </summary>
    public void SetLoginPanelEnabled(bool isEnabled) {
        if (mLoginPanel != null) {
            mLoginPanel.SetActive(isEnabled);
            Global.EnableCanvasGroup(mLoginPanel, isEnabled);
        }
    }

    public void FacebookButtonTapped()
    {
        if(NotInFocus()) { return; }
        LoginManager.Instance.LoginFacebook(true);
    }

    #region Usual Login

    public void EmailButtonTapped() {
        if (NotInFocus()) { return; }
        Main main = Camera.main.GetComponent<Main>();
        main.navigationController.PushGameObject("Prefabs/LoginWithEmail", true);
    }

    public void SignUpButtonTapped()
    {
        if (NotInFocus()) { return; }

        Main main = Camera.main.GetComponent<Main>();
        main.navigationController.PushGameObject("Prefabs/SignUp", true, null, delegate(GameObject go) {
        });
    }
    #endregion

    #region has lost focus

    /// <summary>
    /// True when the app has lost focus or is paused. For example, focus true and pause false gives
    /// false, so the tap goes ahead.
    /// </summary>
    private bool NotInFocus()
    {
        if (isFocus && !isPause) { return false; }
        return true;
    }
    #endregion

    #region guest
    public void ContinueAsGuestButtonTapped() {
        if (NotInFocus()) { return; }
        Debug.Log("Continue as guest button tapped");

        LoginManager instance = LoginManager.Instance;
        if (instance != null)
        {
            // The spinner stays up across both requests until an error branch or the final success
            // step hides it.
            Spinner.Instance.Show();
            instance.GetAppToken(delegate (HTTPRequest req, HTTPResponse resp) {
                if (HTTPStatus.IsError(req, resp))
                {
                    ShowHttpErrorPopup(req, resp);
                    Spinner.Instance.Hide();
                }
                else
                {
                    string respString = resp.DataAsText;
                    JSONNode json = JSONNode.Parse(respString);

                    // The app token comes from the access_token field of the JSON reply and is
                    // passed straight to the anonymous user request.
                    string appToken = json["access_token"].Value;
                    instance.CreateAnonymousUser(appToken, delegate (HTTPRequest userRequest, HTTPResponse userResponse) {
                        if (HTTPStatus.IsError(userRequest, userResponse))
                        {
                            ShowHttpErrorPopup(userRequest, userResponse);
                            Spinner.Instance.Hide();
                        }
                        else
                        {
                            string userRespString = userResponse.DataAsText;
                            // An empty body stores nothing and navigates nowhere; only the spinner
                            // is hidden.
                            if (userRespString.Length > 0)
                            {
                                LoginManager.Instance.StoreAuthenticationInfo(userRespString);
                                // Marks the stored session as anonymous, and Save writes the
                                // preference at once.
                                PlayerPrefs.SetInt("is_anonymous", 1);
                                PlayerPrefs.Save();

                                Main main = Camera.main.GetComponent<Main>();
                                main.PushTabBar();
                                main.CheckAndRegisterPushNotification();
                            }
                            Spinner.Instance.Hide();
                        }
                    });
                    
                }
            });
        }
    }

    /// <summary>
    /// Appends the HTTP error description to the localized "Error" text and shows it in a popup
    /// with a localized Close button.
    /// </summary>
    private void ShowHttpErrorPopup(BestHTTP.HTTPRequest req, HTTPResponse resp){
        Popup.Alloc().Init(LanguageManager.Instance.Get("Error") + HTTPStatus.GetErrorDescription(req, resp),
                        LanguageManager.Instance.Get("Close"),
                        null,
                        null,
                        null,
                        true);
    }
    #endregion

    void Start () {
        LoginManager.Instance.authenticateStateChangeDelegate += OnAuthenticateStateChange;
    }

    bool isPause = false;
    /// <summary>
    /// The parameter shadows the field, so the field is assigned through this.
    /// </summary>
    void OnApplicationPause(bool isPause) {
        this.isPause = isPause;
    }

    void OnApplicationFocus(bool isFocus) {
        this.isFocus = isFocus;
    }

    void OnDestroy() {
        LoginManager.Instance.authenticateStateChangeDelegate -= OnAuthenticateStateChange;
    }

    static LoginViewController mInstance;
    #region back button
    /// <summary>
    /// Escape quits the app, except while the spinner is showing.
    /// </summary>
    void Update () {
        if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
            Application.Quit();
        }
    }
    #endregion

}

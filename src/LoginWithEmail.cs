/*
 * Signs a user in with email and password. Login first checks that neither field is empty, then
 * posts a password-grant token request. On success the reply is stored through LoginManager, the
 * navigation stack is popped to its root, and the tab bar is shown. The spinner is shown before
 * sending and is hidden on every path through the callback. Escape and the back button both pop
 * this screen.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Text;
using BestHTTP;

public class LoginWithEmail : ViewController {
    /// <summary>
    /// Client credentials that are Base64 encoded into the Basic Authorization header of the token
    /// request.
    /// </summary>
    private const string BASIC = "CLIENT_ID:CLIENT_SECRET";

    public InputField email;
    public InputField password;

    #region Unity Life Circle
    void Start () {
    }

    void Update () {
        // Back is ignored while the spinner is showing, so a pending login is not left behind
        // mid-request.
        if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing()) {
            Main main = Camera.main.GetComponent<Main>();
            main.navigationController.PopGameObject(true);
        }
    }
    #endregion

    #region user events
    public void BackButtonTapped() {
        Main main = Camera.main.GetComponent<Main>();
        main.navigationController.PopGameObject(true);
    }

    public void ForgotPasswordButtonTapped() {
        Main main = Camera.main.GetComponent<Main>();
        main.navigationController.PushGameObject("Prefabs/ForgotPassword", true);
    }

    public void Login() {
        // An empty field shows a localized popup and returns before the spinner or any request
        // starts.
        if (email.text != null && email.text.Length == 0) {
            Popup.Alloc().Init(LanguageManager.Instance.Get("PleaseEnterEmail"), 
                true,
                null);
            return;
        }

        if (password.text != null && password.text.Length == 0) {
            Popup.Alloc().Init(LanguageManager.Instance.Get("PleaseEnterPassword"),
                true,
                null);
            return;
        }

        Spinner.Instance.Show();
        HTTPRequest tokenRequest = new HTTPRequest(new Uri("https://api.service.example/auth"),
                HTTPMethods.Post,
                delegate (HTTPRequest request,
                    HTTPResponse response) {
                    Main main = Camera.main.GetComponent<Main>();
                    // A false result from HandleRequestError ends the callback with the spinner
                    // hidden and nothing stored.
                    if (!main.HandleRequestError(request, response, true)) {
                        Spinner.Instance.Hide();
                        return;
                    }

                    if (response != null) {
                        string respString = response.DataAsText;
                        if (respString.Length > 0) {
                            LoginManager.Instance.StoreAuthenticationInfo(respString);
                            
                            // The tab bar push and push-notification registration run only after
                            // the pop to root completes, and the spinner is hidden last.
                            main.navigationController.PopToRootGameObject(true, delegate() {
                                main.PushTabBar();
                                main.CheckAndRegisterPushNotification();
                                Spinner.Instance.Hide();
                            });
                        } else {
                            Spinner.Instance.Hide();    
                        }
                    } else {
                        Spinner.Instance.Hide();
                    }
                });

        // The UTF-8 bytes of the constant are Base64 encoded and then prefixed with "Basic " in
        // the header.
        string basicStr = Base64Encode(BASIC);
        tokenRequest.SetHeader("Authorization", "Basic " + basicStr);
        tokenRequest.SetHeader("Accept", "application/json");
        tokenRequest.MethodType = HTTPMethods.Post;

        // Form fields follow the OAuth 2.0 password grant: grant type, the entered email as
        // username, the password, and an audience.
        tokenRequest.AddField("grant_type", "password");
        tokenRequest.AddField("username", email.text);
        tokenRequest.AddField("password", password.text);
        tokenRequest.AddField("audience", "audience.service.example");
        // Send returns at once; the callback above runs when the reply arrives.
        tokenRequest.Send();
    }

    private string Base64Encode(string plainText) {
        var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        return System.Convert.ToBase64String(plainTextBytes);
    }
    #endregion
}

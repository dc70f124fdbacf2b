/*
 * Handles the forgot-password screen. It first checks that an email was typed, then fetches an app
 * token through GetAppToken and sends an authorized GET to the forget-password resource for that
 * email. On a successful response it pushes the ResetPassword screen with the email as its
 * username. The back button and Escape both pop this screen. The spinner shown before the token
 * request is hidden only in the inner request's callback, so Escape stays blocked for the whole
 * round trip.
 */
using UnityEngine;
using BestHTTP;
using System;

using SimpleJSON;
public class ForgotPassword : SignUpViewController {
    // Use this for initialization
    void Start () {
	    
    }
    void Update () {
        if(Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing())
        {
            Main main = Camera.main.GetComponent<Main>();
            main.navigationController.PopGameObject(true);
        }
    }
    public void BackButtonTapped()
    {
        Main main = Camera.main.GetComponent<Main>();
        main.navigationController.PopGameObject(true);
    }

    public void ForgotPasswordButtonTapped()
    {
        // Only empty text triggers the prompt; any non-empty text goes on to the server without
        // further checks.
        if(email.text != null && email.text.Length == 0)
        {
            Popup.Alloc().Init(LanguageManager.Instance.Get("PleaseEnterEmail"), true, null);
        }
        else
        {
            Spinner.Instance.Show();

            GetAppToken((HTTPRequest ResourceRequest, HTTPResponse response) =>
            {
                // The request is built first and sent only at the end of this callback, after the
                // bearer header taken from the token response has been set.
                HTTPRequest request = new HTTPRequest(new Uri("https://api.service.example/studio/users/" + email.text + "/forget_password"), HTTPMethods.Get, (HTTPRequest request2, HTTPResponse response2) =>
                {
                    Main main = Camera.main.GetComponent<Main>();
                    Spinner.Instance.Hide();

                    // When HandleRequestError returns false the flow stops here, so the reset
                    // screen is pushed only after a successful response.
                    if (!main.HandleRequestError(request2, response2))
                    {
                        return;
                    }

                    if (response2.DataAsText != null)
                    {
                        JSONNode jNode = JSON.Parse(response2.DataAsText);
                        main.navigationController.PushGameObject("Prefabs/ResetPassword", true, null, (GameObject gameObject) =>
                        {
                            ResetPassword resetPassword = gameObject.GetComponent<ResetPassword>();
                            resetPassword.username = email.text;
                        });
                    }
                });

                string response_string = response.DataAsText;
                JSONNode jNode = JSON.Parse(response_string);
                string access_token = jNode["access_token"].Value;
                string authorization_token = "BEARER " + access_token;
                request.SetHeader("Authorization", authorization_token);
                request.SetHeader("Accept", "application/json");
                request.SetHeader("Content-Type", "application/json");
                request.Send();
            });
        }
    }

}

/*
 * Sends JSON HTTP requests through BestHTTP with a bearer token from player prefs and recovers
 * from expired tokens. Each request is described by a RestStoreRequestProperties object;
 * SendJSONRequest builds and sends it, and OnHTTPRequestFinish routes the answer. A 401 for a
 * request not yet retried adds it to a shared queue and starts one reauthentication through
 * LoginManager, while further 401s arriving during that run only queue. On success the answer's
 * data is stored and every queued request is sent again, marked as refreshed; on failure the
 * failure event fires and every queued callback is called. Other answers go to the caller's
 * callback and drop the request from the queue.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;

public class RestStore : MonoBehaviour
{
    public delegate void Callback(HTTPRequest request, HTTPResponse response,bool shouldLogout);
    /// <summary>
    /// Set while a reauthentication is in flight, so concurrent 401s queue instead of starting
    /// another one.
    /// </summary>
    private bool isReauthenticating = false;
    private object lockThis = new object();
    /// <summary>
    /// Requests waiting for, or resent after, a token refresh; created lazily by GetRequestQueue,
    /// with entries removed as each request completes.
    /// </summary>
    private List<RestStoreRequestProperties> requestQueue;

    public static string serverUrlV1_0 = "https://api.popservice.example/platform/peeppop/1.0/";

    private static RestStore mInstance = null;
    /// <summary>
    /// Lazily creates the single instance by adding the component to a new GameObject on first
    /// access.
    /// </summary>
    public static RestStore Instance
    {
        get
        {
            if (mInstance == null)
            {
                mInstance = new GameObject("MyClassContainer").AddComponent<RestStore>();
            }
            return mInstance;
        }
    }
    private Callback reauthenticateFailedHandler;
    /// <summary>
    /// Raised when reauthentication fails or a refreshed request gets 401 again; the bool carries
    /// that request's logout flag. Add and remove are synchronized.
    /// </summary>
    public event Callback OnReauthenticateFailed
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        add
        {
            reauthenticateFailedHandler += value;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        remove
        {
            reauthenticateFailedHandler -= value;
        }
    }

    private List<RestStoreRequestProperties> GetRequestQueue()
    {
        if (requestQueue == null)
        {
            requestQueue = new List<RestStoreRequestProperties>();
        }
        return requestQueue;
    }

    /// <summary>
    /// Resends each queued request with its stored properties; entries stay queued until their own
    /// completion removes them.
    /// </summary>
    private void ExecutePendingOperations() {
        
        foreach(RestStoreRequestProperties prop in GetRequestQueue()) {
            SendJSONRequest(prop);
        }

    }

    /// <summary>
    /// Handles every completed request, and a null response goes straight to the callback. Status
    /// codes are classed by their first digit, so 404 and 503 both count as errors.
    /// </summary>
    private void OnHTTPRequestFinish(HTTPRequest req, HTTPResponse resp, RestStoreRequestProperties prop, OnRequestFinishedDelegate callback)
    {
        if (resp == null)
        {
            if (callback != null)
            {
                callback(req, resp);
            }
            if (GetRequestQueue().Contains(prop)) {
                GetRequestQueue().Remove(prop);
            }
        }
        else if (resp.StatusCode.ToString().StartsWith("4") || resp.StatusCode.ToString().StartsWith("5"))
        {
            // Only a 401 triggers a token refresh; a request already marked as refreshed takes the
            // else branch and fails.
            if (resp.StatusCode == 401)
            {
                if(!prop.tokenDidRefresh)
                {
                
                    // Queued before the lock check, so it is resent with the others once the
                    // refresh succeeds.
                    GetRequestQueue().Add(prop);

                    lock (lockThis) {
                        
                        if (!isReauthenticating) {
                            isReauthenticating = true;
                            
                            string refreshToken = null;
                            // Passed to LoginManager as the refresh token; stays null when none is
                            // stored.
                            if (PlayerPrefs.HasKey("refresh_token"))
                                refreshToken = PlayerPrefs.GetString("refresh_token");

                            Debug.Log("Trying to reauthenticate...");
                            
                            LoginManager.Instance.Reauthenticate(delegate(HTTPRequest reauthenticateReq, HTTPResponse reauthenticateResp)
                            {


                                if (reauthenticateResp == null || reauthenticateResp.StatusCode.ToString().StartsWith("4") || reauthenticateResp.StatusCode.ToString().StartsWith("5"))
                                {
                                    Debug.Log("Reauthenticate failed");
                                    if (reauthenticateFailedHandler != null) reauthenticateFailedHandler(req, resp, prop.RequestShouldLogoutIfReauthenticateFailed());
                                    // The event receives the triggering request's req, resp and
                                    // logout flag. The queue is copied and then cleared before
                                    // callbacks run, so each queued request is answered once, also
                                    // with the triggering request's req and resp.
                                    List<RestStoreRequestProperties> failedQueue = new List<RestStoreRequestProperties>(GetRequestQueue());
                                    GetRequestQueue().Clear();
                                    foreach (RestStoreRequestProperties queued in failedQueue) {
                                        OnRequestFinishedDelegate queuedCallback = queued.RequestCallback();
                                        if (queuedCallback != null) queuedCallback(req, resp);
                                    }
                                }
                                else
                                {
                                    // grab and store new access token 
                                    Debug.Log("Reauthenticate succeeded");
                                    string data = reauthenticateResp.DataAsText;
                                    // Authentication data is stored only if the answer has a body.
                                    if (data.Length > 0) {
                                        LoginManager.Instance.StoreAuthenticationInfo(data);    
                                    }
                                    
                                    
                                    // Marked before resending, so a second 401 on any of them
                                    // fails instead of looping into another refresh.
                                    foreach (RestStoreRequestProperties queued in GetRequestQueue()) {
                                        queued.tokenDidRefresh = true;
                                    }
                                    ExecutePendingOperations();
                                }
                                
                                // Marks the request that triggered the refresh, so it skips a
                                // second refresh on another 401.
                                prop.tokenDidRefresh = true;
                                isReauthenticating = false;

                            },refreshToken);
                            
                            
                        }
                    }
                    
                    
                } else {
                    // Second 401 after a refresh: notify, report to the caller and drop the
                    // request from the queue.
                    Debug.Log("Reauthenticate failed");
                    if(reauthenticateFailedHandler != null) reauthenticateFailedHandler(req,resp,prop.RequestShouldLogoutIfReauthenticateFailed());
                    if (callback != null)
                    {
                        callback(req, resp);
                    }
                    GetRequestQueue().Remove(prop);
                }
            }
            else
            {
                if (callback != null)
                {
                    callback(req, resp);
                }
                if (GetRequestQueue().Contains(prop)) {
                    GetRequestQueue().Remove(prop);
                }
            }
        }
        else
        {
            
            if (callback != null)
            {
                callback(req, resp);
            }
            else
            {
                Debug.Log("On callback is null");
            }
            if (GetRequestQueue().Contains(prop)) {
                GetRequestQueue().Remove(prop);
            }   
        }
    }

    /// <summary>
    /// Reads all properties, then the BestHTTP completion delegate captures prop and callback so
    /// OnHTTPRequestFinish can queue or resend this exact request.
    /// </summary>
    public HTTPRequest SendJSONRequest(RestStoreRequestProperties prop) {

        string URIString = prop.RequestPath();
        HTTPMethods method = prop.RequestMethod();
        Hashtable headers = prop.RequestHeaders();
        byte[] rawData = prop.RequestRawData();
        string localStreamFilePath = prop.RequestLocalStreamFilePath();
        OnRequestFinishedDelegate callback = prop.RequestCallback();
        int timeout = prop.RequestTimeout();

        HTTPRequest req = new HTTPRequest(new Uri(URIString), method, delegate(HTTPRequest request, HTTPResponse response) {

            OnHTTPRequestFinish(request,response,prop,callback);

        });

        if (headers != null)
        {
            // Iterate through all headers
            foreach (DictionaryEntry entry in headers)
            {
                // Header keys and values must be strings; other types fail the cast.
                req.SetHeader((string)entry.Key, (string)entry.Value);
            }
        }

        // Set after the caller's headers, so it replaces any Authorization they passed. The token
        // is read at send time, so a resent request carries the refreshed one.
        string headerAuthorization = "BEARER " + PlayerPrefs.GetString("access_token");
        req.SetHeader("Authorization", headerAuthorization);
        // Accept and Content-Type default to JSON only when the caller has not set them, and
        // Content-Type only for POST and PUT.
        if (!req.HasHeader("Accept")) {
            req.SetHeader("Accept", "application/json");
        }
        if (method == HTTPMethods.Post || method == HTTPMethods.Put)
        {
            if (!req.HasHeader("Content-Type")) {
                req.SetHeader("Content-Type", "application/json");
            }
            
        }

        // A non-empty file path wins over raw data: the file is streamed as the body and rawData
        // is ignored.
        if (localStreamFilePath != null && !String.Equals(localStreamFilePath, String.Empty))
        {
            req.UploadStream = new FileStream(localStreamFilePath, FileMode.Open);
        }
        else if (rawData != null)
        {
            req.RawData = rawData;
        }


        // Connect and total timeouts are fixed at 60 and 180 seconds for every request, and
        // caching is off.
        req.ConnectTimeout = TimeSpan.FromSeconds(60);
        req.Timeout = TimeSpan.FromSeconds(180);
        req.DisableCache = true;

        req.Send();
        return req;

    }

    /// <summary>
    /// The convenience overloads wrap their arguments in a RestStoreRequestProperties; this one
    /// passes no stream path.
    /// </summary>
    public HTTPRequest SendJSONRequest(String URIString, HTTPMethods method, Hashtable headers, byte[] rawData, OnRequestFinishedDelegate callback, int timeout = 0, bool shouldLogoutIfReauthenticateFailed = true)
    {
        RestStoreRequestProperties prop = new RestStoreRequestProperties(method,URIString,headers,rawData,null,callback,timeout,shouldLogoutIfReauthenticateFailed);
        return SendJSONRequest(prop);
    }

    public HTTPRequest SendJSONRequest(String URIString, HTTPMethods method, Hashtable headers, byte[] rawData, string localStreamFilePath, OnRequestFinishedDelegate callback, int timeout = 0, bool shouldLogoutIfReauthenticateFailed = true)
    {
        RestStoreRequestProperties prop = new RestStoreRequestProperties(method,URIString,headers,rawData,localStreamFilePath,callback,timeout,shouldLogoutIfReauthenticateFailed);
        return SendJSONRequest(prop);
    }

    // Answers are never cached (DisableCache above), so every call fetches anew whatever the interval.
    public HTTPRequest SendJSONRequest(String URIString, HTTPMethods method, Hashtable headers, byte[] rawData, OnRequestFinishedDelegate callback, eBISForceUpdateTimeIntervalType forceUpdateTimeInterval)
    {
        return SendJSONRequest(URIString, method, headers, rawData, callback);
    }


    /// <summary>
    /// Reports a connection as available by calling the action with true at once, then yields a
    /// single frame.
    /// </summary>
    public IEnumerator CheckInternetConnection(System.Action<bool> theAction)
    {
        Action<bool> action = theAction;
        action(true);
        yield return null;
    }

}

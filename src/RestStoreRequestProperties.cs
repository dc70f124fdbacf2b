/*
 * Holds the settings of one REST request in a keyed table and hands them back through typed
 * getters, which RestStore uses to build, queue and resend the request. Optional values are stored
 * only when given, and each getter returns a default for a missing key.
 */
using UnityEngine;
using System.Collections;

using System;
using BestHTTP;

public class RestStoreRequestProperties
{

    // method, path, headers, rawData, callback, localStreamFilePath, timeout, shouldLogoutIfReauthenticateFailed
    private Hashtable requestParameters;
    /// <summary>
    /// Set by RestStore once a token refresh has happened for this request, so a later 401 fails
    /// instead of refreshing again.
    /// </summary>
    public bool tokenDidRefresh = false;

    public RestStoreRequestProperties(HTTPMethods method, string path, Hashtable headers, byte[] rawData, string localStreamFilePath, OnRequestFinishedDelegate callback, int timeout = 0, bool shouldLogoutIfReauthenticateFailed = true)
    {

        requestParameters = new Hashtable();

        // always needed:
        requestParameters.Add("method", method);

        // Optional:
        if (path != null) requestParameters.Add("path", path);
        if (headers != null) requestParameters.Add("headers", headers);
        if (rawData != null) requestParameters.Add("rawData", rawData);
        if (callback != null) requestParameters.Add("callback", callback);
        if (localStreamFilePath != null) requestParameters.Add("localStreamFilePath", localStreamFilePath);
        // A timeout of 0 is not stored, and RequestTimeout returns 0 for a missing key, so both
        // read the same.
        if (timeout != 0) requestParameters.Add("timeout", timeout);

        requestParameters.Add("shouldLogoutIfReauthenticateFailed", shouldLogoutIfReauthenticateFailed);

    }

    public int RequestTimeout()
    {

        if (requestParameters.Contains("timeout"))
        {
            return (int)requestParameters["timeout"];
        }

        return 0;
    }

    /// <summary>
    /// The constructor always stores the method, so the Get fallback applies only if that key is
    /// absent.
    /// </summary>
    public HTTPMethods RequestMethod()
    {

        if (requestParameters.Contains("method"))
        {
            return (HTTPMethods)requestParameters["method"];
        }

        return HTTPMethods.Get;
    }

    public string RequestPath()
    {
        if (requestParameters.Contains("path"))
        {
            return (string)requestParameters["path"];
        }

        return null;
    }

    public Hashtable RequestHeaders()
    {

        if (requestParameters.Contains("headers"))
        {
            return (Hashtable)requestParameters["headers"];
        }

        return null;
    }

    public byte[] RequestRawData()
    {
        if (requestParameters.Contains("rawData"))
        {
            return (byte[])requestParameters["rawData"];
        }

        return null;
    }

    public string RequestLocalStreamFilePath()
    {
        if (requestParameters.Contains("localStreamFilePath"))
        {
            return (string)requestParameters["localStreamFilePath"];
        }

        return null;
    }

    /// <summary>
    /// Defaults to true when missing, matching the constructor's default.
    /// </summary>
    public bool RequestShouldLogoutIfReauthenticateFailed()
    {
        if (requestParameters.Contains("shouldLogoutIfReauthenticateFailed"))
        {
             return (bool)requestParameters["shouldLogoutIfReauthenticateFailed"];
        }

        return true;
    }

    public OnRequestFinishedDelegate RequestCallback()
    {

        if (requestParameters.Contains("callback"))
        {
            return (OnRequestFinishedDelegate)requestParameters["callback"];
        }

        return null;
    }
}

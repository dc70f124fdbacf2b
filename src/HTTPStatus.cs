/*
 * Classifies a BestHTTP request/response pair as a connector, client or server error or as a
 * success, and turns failures into a message for the user. The message comes from LanguageManager
 * texts or from the JSON error fields of the response body.
 */
using System;
using BestHTTP;
using SimpleJSON;

public class HTTPStatus
{
	public static bool IsAborted(HTTPRequest request)
	{
		return request != null && request.State == HTTPRequestStates.Aborted;
	}

	public static bool IsError(HTTPRequest request, HTTPResponse response)
	{
		return HTTPStatus.IsConnectorError(request, response) || HTTPStatus.IsClientError(request, response) || HTTPStatus.IsServerError(request, response);
	}

	public static bool IsConnectorError(HTTPRequest request, HTTPResponse response)
	{
		if (request != null)
		{
			HTTPRequestStates state = request.State;
			if (state == HTTPRequestStates.TimedOut || state == HTTPRequestStates.ConnectionTimedOut)
			{
				return true;
			}
		}
		// A missing response is treated as status 400, so it is never a connector error here but
		// always a client error in IsClientError.
		int num = (response == null) ? 400 : response.StatusCode;
		// Codes from 1000 to 1099 fall outside standard HTTP and are counted as connector failures
		// by this check.
		return 1000 <= num && num < 1100;
	}

	public static bool IsClientError(HTTPRequest request, HTTPResponse response)
	{
		int num = (response == null) ? 400 : response.StatusCode;
		return 400 <= num && num < 500;
	}

	public static bool IsServerError(HTTPRequest request, HTTPResponse response)
	{
		int num = (response == null) ? 400 : response.StatusCode;
		return 500 <= num && num < 600;
	}

	public static bool IsSuccess(HTTPRequest request, HTTPResponse response)
	{
		if (request != null && response != null)
		{
			HTTPRequestStates state = request.State;
			if (state != HTTPRequestStates.TimedOut)
			{
				if (state != HTTPRequestStates.ConnectionTimedOut)
				{
					// Success needs no exception and a 2xx code: a 204 passes and a 300 does not.
					return request.Exception == null && 200 <= response.StatusCode && response.StatusCode <= 299;
				}
			}
			return false;
		}
		return false;
	}

	public static string GetErrorDescription(HTTPRequest request, HTTPResponse response)
	{
		if (request != null)
		{
			HTTPRequestStates state = request.State;
			if (state == HTTPRequestStates.TimedOut)
			{
				return LanguageManager.Instance.Get("RequestTimedOut");
			}
			if (state == HTTPRequestStates.ConnectionTimedOut)
			{
				return LanguageManager.Instance.Get("ConnectionTimedOut");
			}
			if (request.Exception != null)
			{
				return request.Exception.Message;
			}
		}
		// When the request state gives no message, the body is parsed as JSON, and any failure in
		// reading or parsing it is swallowed so the status-based text below is used.
		try
		{
			JSONNode jsonnode = JSON.Parse(response.DataAsText);
			if (jsonnode != null)
			{
				// error_description takes precedence over error when both are present.
				JSONNode jsonnode2 = jsonnode["error_description"];
				if (jsonnode2 != null)
				{
					return jsonnode2.Value;
				}
				jsonnode2 = jsonnode["error"];
				if (jsonnode2 != null)
				{
					return jsonnode2.Value;
				}
			}
		}
		catch
		{
		}
		if (HTTPStatus.IsError(request, response))
		{
			// The key is built from the code, so status 404 looks up HTTPStatus404; a null
			// response gives an empty string, because IsClientError counts it as an error.
			return (response != null) ? LanguageManager.Instance.Get("HTTPStatus" + response.StatusCode) : string.Empty;
		}
		// null signals that no error was detected.
		return null;
	}
}

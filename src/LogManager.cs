using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BestHTTP;
using SimpleJSON;
using UnityEngine;

/// <summary>
/// Analytics sink: each call posts one log record for the signed-in user to the backend and
/// forgets it. A record carries the log schema, what happened (action), the event's id from
/// LogReference and the call's own fields. Nothing is sent before sign-in, and a failed post is
/// only printed, so logging never stops a screen.
/// </summary>
public class LogManager {

	private const string LOGS_URI = Global.BASE_URL + "logs";

	private static LogManager instance;

	public static LogManager Instance {
		get {
			if (instance == null) {
				instance = new LogManager();
			}
			return instance;
		}
	}

	public void PageEnter(LogReference.Event e) {
		Send("page_enter", e, new JSONClass());
	}

	public void PageExit(LogReference.Event e) {
		Send("page_exit", e, new JSONClass());
	}

	public void ButtonClick(LogReference.Event e) {
		Send("button_click", e, new JSONClass());
	}

	public void View(string resourceId, string primaryReferenceId) {
		JSONClass record = new JSONClass();
		record["resource"] = resourceId;
		record["primary_reference_id"] = primaryReferenceId;
		Send("view", null, record);
	}

	public void GoToBackground(JSONClass data) {
		Send("app_to_background", LogReference.Event.AppToBackground, Copy(data));
	}

	public void GoToForeground(JSONClass data) {
		Send("app_to_foreground", LogReference.Event.AppToForeground, Copy(data));
	}

	public void ReceiveNotification(JSONArray messages) {
		JSONClass record = new JSONClass();
		record.Add("event_data", messages);
		Send("receive_notification", LogReference.Event.ReceiveNotification, record);
	}

	public void Scan(double imageId) {
		JSONClass record = new JSONClass();
		record["image_id"] = imageId.ToString(CultureInfo.InvariantCulture);
		Send("scan", LogReference.Event.Scan, record);
	}

	public void TakeSelfie(double imageId, string backdropUrl) {
		JSONClass record = new JSONClass();
		record["image_id"] = imageId.ToString(CultureInfo.InvariantCulture);
		record["backdrop_url"] = backdropUrl;
		Send("take_selfie", LogReference.Event.TakeSelfie, record);
	}

	/// <summary>
	/// The caller keeps its object, so the record gets the fields, not the object.
	/// </summary>
	private JSONClass Copy(JSONClass data) {
		JSONClass record = new JSONClass();
		if (data != null) {
			foreach (KeyValuePair<string, JSONNode> pair in data) {
				record[pair.Key] = pair.Value;
			}
		}
		return record;
	}

	private void Send(string action, LogReference.Event? e, JSONClass record) {
		if (!PlayerPrefs.HasKey(Global.PLAYER_PREFS_ACCESS_TOKEN_KEY)) {
			return;
		}

		try {
			record["log_schema"] = Global.RESOURCE_ID_LOG_SCHEMAS;
			record["action"] = action;
			if (e.HasValue) {
				record["reference_id"] = LogReference.GetReferenceId(e.Value);
			}
			record["user"] = PlayerPrefs.GetString(Global.PLAYER_PREFS_USERNAME_KEY);

			byte[] body = Encoding.UTF8.GetBytes(record.ToString());
			// A refused token must not sign the user out over a log record.
			RestStore.Instance.SendJSONRequest(LOGS_URI, HTTPMethods.Post, null, body, delegate(HTTPRequest request, HTTPResponse response) {
				if (HTTPStatus.IsError(request, response)) {
					Debug.Log("Log record not sent: " + action);
				}
			}, 0, false);
		}
		catch (Exception exception) {
			Debug.Log("Log record not sent: " + exception.Message);
		}
	}
}

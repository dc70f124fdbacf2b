using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

/// <summary>
/// One entry of a scan-mode gallery's datasets.json: a Vuforia data set with its list name and
/// icon, and the rules for when it may be scanned (date range, physical area, permitted users).
/// System sets are always on and never listed.
/// </summary>
public class ScanModeDatasets {
	private const double EARTH_RADIUS_METRES = 6371000;

	public string dataset_name;
	public string name;
	public string icon_url;
	public bool is_system;
	public bool auto_activate;

	// Milliseconds since the epoch, as the server's other dates; 0 leaves that end open.
	private double start_date;
	private double end_date;
	// A circle in degrees and metres; a radius of 0 means anywhere.
	private double latitude;
	private double longitude;
	private double radius;
	// Empty means everyone.
	private List<string> permitted_users = new List<string> ();

	public bool isActivated {
		get {
			return Utilities.IsDataSetActivated (dataset_name) != null;
		}
	}

	public static ScanModeDatasets FromJSONNode(JSONNode node) {
		ScanModeDatasets data = new ScanModeDatasets ();
		data.dataset_name = node.GetValueAsString ("dataset_name");
		data.name = node.GetValueAsString ("name", string.Empty);
		data.icon_url = node.GetValueAsString ("icon_url");
		data.is_system = node.GetValueAsBool ("is_system");
		data.auto_activate = node.GetValueAsBool ("auto_activate");
		data.start_date = node ["start_date"].AsDouble;
		data.end_date = node ["end_date"].AsDouble;
		data.latitude = node ["latitude"].AsDouble;
		data.longitude = node ["longitude"].AsDouble;
		data.radius = node ["radius"].AsDouble;
		if (node ["permitted_users"].AsArray != null) {
			foreach (JSONNode user in node ["permitted_users"].AsArray) {
				data.permitted_users.Add (user.Value);
			}
		}
		return data;
	}

	public bool IsWithinDateRange() {
		double now = Utilities.Now ();
		return (start_date == 0 || now >= start_date) && (end_date == 0 || now <= end_date);
	}

	/// <summary>
	/// A set with an area needs the device's last known location inside it; only the phones have
	/// a location service.
	/// </summary>
	public bool isWithinPhysicalArea() {
		if (radius <= 0) {
			return true;
		}
#if (UNITY_IOS || UNITY_ANDROID) && !UNITY_EDITOR
		LocationInfo location = Input.location.lastData;
		if (location.timestamp > 0) {
			return DistanceInMetres (location.latitude, location.longitude) <= radius;
		}
#endif
		return false;
	}

	private double DistanceInMetres(double lat, double lon) {
		double dLat = (lat - latitude) * Mathf.Deg2Rad;
		double dLon = (lon - longitude) * Mathf.Deg2Rad;
		double a = System.Math.Sin (dLat / 2) * System.Math.Sin (dLat / 2)
			+ System.Math.Cos (latitude * Mathf.Deg2Rad) * System.Math.Cos (lat * Mathf.Deg2Rad) * System.Math.Sin (dLon / 2) * System.Math.Sin (dLon / 2);
		return EARTH_RADIUS_METRES * 2 * System.Math.Atan2 (System.Math.Sqrt (a), System.Math.Sqrt (1 - a));
	}

	public bool IsPermitted(string username) {
		return permitted_users.Count == 0 || permitted_users.Contains (username);
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BestHTTP;
using Prinovio;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base of the screens that show paged server lists, one table per tab. The per-tab lists are
/// parallel and indexed by tab: a subclass calls Initialize, adds one entry to each for every
/// table it finds in tableViewGameObjectArray, and fills dataArray with one item list per tab.
/// Pulling a list down past RELOAD_Y_OFFSET and letting go reloads it; while pages remain, the
/// row after the last item is a load-more cell that fetches the next page once it shows. The
/// page count comes from the total in the "items a-b/total" Content-Range header.
/// </summary>
public class ListViewDownloader : ViewController
{
	public GameObject[] tableViewGameObjectArray;
	public GameObject[] indicators;
	public LoadMoreCell loadMoreCellPrefab;

	protected static float ANIMATION_DURATION = 0.2f;
	protected float RELOAD_Y_OFFSET = -150f;

	/// <summary>
	/// The tab shown.
	/// </summary>
	protected int _index;
	protected List<TableView> _tableViews;
	protected List<int> _numInstancesCreatedArray;
	protected List<int> _cellIndexArray;
	protected List<TableViewStates> _tableViewStateArray;
	protected bool[] _didGetContentRangeArray;
	protected bool _didTriggerSlideToReload;

	/// <summary>
	/// The items of each tab, in row order.
	/// </summary>
	protected List<List<object>> dataArray;

	/// <summary>
	/// The last request sent for this screen, aborted when the user leaves it.
	/// </summary>
	protected HTTPRequest _currentRequest;

	protected void Initialize()
	{
		_tableViews = new List<TableView>();
		_numInstancesCreatedArray = new List<int>();
		_cellIndexArray = new List<int>();
		_tableViewStateArray = new List<TableViewStates>();
	}

	/// <summary>
	/// Stops the tables scrolling while a request is out, so no pull-to-reload or load-more
	/// starts another one.
	/// </summary>
	protected void LockTableViews(bool isLocked)
	{
		if (_tableViews == null)
		{
			return;
		}
		foreach (TableView tableView in _tableViews)
		{
			ScrollRect scrollRect = tableView.GetComponent<ScrollRect>();
			if (scrollRect != null)
			{
				scrollRect.enabled = !isLocked;
			}
		}
	}

	/// <summary>
	/// Turns one JSON item from the server into what dataArray holds.
	/// </summary>
	protected virtual object GetItemFromJson(JSONNode itemJsonNode)
	{
		return itemJsonNode;
	}

	/// <summary>
	/// Called once a tab's new items are in dataArray, before its table reloads.
	/// </summary>
	protected virtual void AfterReceiveJson(int index)
	{
	}

	/// <summary>
	/// Appends the pop overviews of the ids to the tab's items, in the order of the ids (histories
	/// come newest first), then reloads its table and releases the spinner and the lock.
	/// </summary>
	protected void GetPopOverviewsFromServer(List<string> popIds, int index)
	{
		string uri = Global.POP_OVERVIEW_URI + "?" + Global.POP_OVERVIEW_POP_ID_KEY + "[in]=" + string.Join(",", popIds.ToArray()) + "&$top=" + popIds.Count;

		_currentRequest = RestStore.Instance.SendJSONRequest(uri, HTTPMethods.Get, null, null, delegate(HTTPRequest request, HTTPResponse response) {
			if (Main.Instance.HandleRequestError(request, response)) {
				JSONArray popOverviews = JSON.Parse(response.DataAsText).AsArray;

				foreach (string popId in popIds) {
					foreach (JSONNode popOverview in popOverviews) {
						if (string.Equals(popOverview[Global.POP_OVERVIEW_POP_ID_KEY].Value, popId)) {
							dataArray[index].Add(GetItemFromJson(popOverview));
							break;
						}
					}
				}

				AfterReceiveJson(index);
				_tableViews[index].ReloadData();
			}

			Spinner.HideStatic();
			LockTableViews(false);
		});
	}

	/// <summary>
	/// Queues the image on the DownloadManager and shows it in rawImage when it comes; the first
	/// download is kept in cacheFolder, where later ones find it. Without a DownloadManager or
	/// url, rawImage keeps what it shows.
	/// </summary>
	public static void DownloadImageByPathStatic(RawImage rawImage, string url, int index, string cacheFolder, DownloadManager.DownloadCallback callback, DownloadManager downloadManager)
	{
		if (downloadManager == null || string.IsNullOrEmpty(url))
		{
			return;
		}

		downloadManager.Downloads(url, index, cacheFolder, delegate(Texture2D texture) {
			if (texture == null) {
				return;
			}

			string filename = new Uri(url).Segments.Last();
			if (!File.Exists(Application.persistentDataPath + cacheFolder + filename)) {
				Global.SaveTextureToFile(texture, cacheFolder, filename);
			}

			if (rawImage != null) {
				rawImage.texture = texture;
			}
			if (callback != null) {
				callback(texture);
			}
		});
	}
}

/*
 * Queues texture downloads and serves them one at a time from a coroutine. It reads a stored file
 * under the persistent data path when one exists and otherwise requests the URL over HTTP with
 * BestHTTP. Download and Downloads add entries to a static queue created in Start, so Start must
 * run first. Of the two, only Downloads starts the CheckQueue loop, and StartDownload restarts it
 * after each item if it has stopped. The current request is kept in httpRequester, which
 * OnDownload, StartDownload and the pending check all share.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public class DownloadManager : MonoBehaviour {

	public delegate void DownloadCallback(Texture2D theTexture);
	
	private object httpRequester;
	
	private static DownloadManager instance;
	
	private class Downloadable {
		public Downloadable(string url, DownloadManager.DownloadCallback fn, int index, string folder)
		{
			this.url = url;
			this.fn = fn;
			this.index = index;
			this.folder = folder;
		}
		public string url { get; set; }
		public string folder { get; set; }
		public DownloadManager.DownloadCallback fn { get; set; }
		public int index { get; set; }
		
		/// <summary>
		/// Two entries are equal when their index and folder match, ignoring URL and callback;
		/// Queue.Contains relies on this.
		/// </summary>
		public override bool Equals(object obj)
		{
			Downloadable otherDownloadable = obj as Downloadable;
			if(otherDownloadable == null)
			{
				return false;
			}
			return this.index.Equals(otherDownloadable.index) && string.Equals(this.folder, otherDownloadable.folder);
		}
	}
	
	private static Queue<Downloadable> queue;
	
	void Start ()
	{
		if(instance == null)
		{
			instance = FindObjectOfType(typeof(DownloadManager)) as DownloadManager;
		}
		
		queue = new Queue<Downloadable>();
		StartCoroutine(CheckQueue());
	}

	bool isCheckQueueRunning = false;

	/// <summary>
	/// Returns true while the current request is still in flight: a WWW that is not yet done, or a
	/// BestHTTP request in the Initial, Queued or Processing state. Null or any other type gives
	/// false.
	/// </summary>
	private bool IsHttpRequestFinished(object theHttpRequester)
	{
		if(theHttpRequester != null)
		{
			if(theHttpRequester.GetType() == typeof(WWW))
			{
				WWW www = (WWW)theHttpRequester;
				return (www != null && www.isDone == false);
			}
			else if(theHttpRequester.GetType() == typeof(BestHTTP.HTTPRequest))
			{
				BestHTTP.HTTPRequest request = (BestHTTP.HTTPRequest)theHttpRequester;
				return (request.State == BestHTTP.HTTPRequestStates.Initial || request.State == BestHTTP.HTTPRequestStates.Queued || request.State == BestHTTP.HTTPRequestStates.Processing);
			}
		}
		return false;
	}
	
	IEnumerator CheckQueue()
	{
		while (queue.Count != 0)
		{
			isCheckQueueRunning = true;
			if (IsHttpRequestFinished(httpRequester))
			{
			}
			else
			{
				yield return StartCoroutine("StartDownload");
			}
		}
		isCheckQueueRunning = false;
	}
	
	void Update()
	{
	
	}
	
	void FixedUpdate()
	{
	}
	
	
	
	void OnApplicationQuit()
	{
		instance = null;
	}
	
	private IEnumerator OnDownload(Downloadable toDownload) {
		string filename = new System.Uri(toDownload.url).Segments.Last();
		// Files are looked up as persistentDataPath + folder + the last URL segment, so folder
		// needs leading and trailing separators. For example, folder "/thumbs/" and a URL ending
		// in "a.png" give persistentDataPath/thumbs/a.png.
		string path = Application.persistentDataPath + toDownload.folder + filename;
		string url = string.Empty;
		url = url.Replace("old-host.example","api-host.example");
		if(File.Exists(path)){
			url = "file://" + path;
			httpRequester = new WWW(url);
			yield return httpRequester;
		} else {
			
			url = toDownload.url;
			
			httpRequester = new BestHTTP.HTTPRequest(new Uri(url));
			(httpRequester as BestHTTP.HTTPRequest).Send();
			yield return StartCoroutine(httpRequester as BestHTTP.HTTPRequest);
			
		}
	}
	
	
	private IEnumerator StartDownload()
	{

			Downloadable toDownload = queue.Dequeue();
			// An entry is skipped when an equal one (same index and folder) is still queued, so
			// only the latest request for a slot runs. fn is called only when the WWW has no error
			// or BestHTTP returned a response.
			if(!queue.Contains(toDownload))
			{
				yield return StartCoroutine("OnDownload", toDownload);
				
				if(httpRequester.GetType() == typeof(WWW))
				{
					WWW wwwData = (WWW)httpRequester;
					if(wwwData != null && wwwData.error == null)
					{
						toDownload.fn(wwwData.texture);
					}
				}
				
				if(httpRequester.GetType() == typeof(BestHTTP.HTTPRequest))
				{
					BestHTTP.HTTPRequest req = (BestHTTP.HTTPRequest)httpRequester;
					if(req != null && req.Response != null)
					{
						toDownload.fn(req.Response.DataAsTexture2D);
					}
				}
				
				if(!isCheckQueueRunning)
				{
					StartCoroutine(CheckQueue());
				}
			}
		
	}
	
	public static void Download(string sURL, int index, string folder, DownloadCallback fn){
		
		Downloadable toDownload = new Downloadable(sURL, fn, index, folder);
		queue.Enqueue(toDownload);
		
	}

	public void Downloads(string sURL, int index, string folder, DownloadCallback fn)
	{
		
		Downloadable toDownload = new Downloadable(sURL, fn, index, folder);
		queue.Enqueue(toDownload);
		if(!isCheckQueueRunning)
		{
			StartCoroutine(CheckQueue());
		}
		
	}
	
}

/*
 * Loads Unity asset bundles through Unity's download cache, keeps loaded bundles in a dictionary
 * keyed by URL plus version, and hands a prefab chosen from a bundle to the delegate fields.
 * GetAssetBundleCoroutine reuses a stored bundle or waits for LoadAssetBundle to store one, and
 * then OnGetBundle picks and loads the prefab. DownloadAssetBundle only fills Unity's cache.
 * Disabling or destroying the component unloads every stored bundle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.Linq.Expressions;

public class DownloadAssetFromServer : MonoBehaviour {


	UnityEngine.WWW www;
	AssetBundle loadedAssetBundle;
	 /// <summary>
	 /// Keys are the URL with the version appended, so "a.bundle" with version 15 gives
	 /// "a.bundle15". Access it through DictAssetBundleRefs, which creates it on first use.
	 /// </summary>
	 Dictionary<string, AssetBundleRef> dictAssetBundleRefs;

	public delegate void OnDownloadError(string error);
	public delegate void OnDownloadFinish(GameObject prefab);
	public delegate void OnDownloadFinish2(GameObject prefab, string url, AssetBundleType type, GameObject obj);
	public delegate void OnFinishLoadBundle(AssetBundle bundle, string url);
  
	private class AssetBundleRef
    {
        public AssetBundle assetBundle;
        public int version;
        public string url;
      
        public AssetBundleRef(string strUrlIn, int intVersionIn)
        {
            url = strUrlIn;
            version = intVersionIn;
        }
    }

	/// <summary>
	/// These delegates are shared by every load on this component, so set them before starting one.
	/// Which finish delegate fires depends on callBackType.
	/// </summary>
	public OnDownloadFinish onDownloadFinishDelegate;
	public OnDownloadFinish2 onDownloadFinish2Delegate;
	public OnFinishLoadBundle onLoadBundleFinishDelegate;
	public OnDownloadError onDownloadErrorDelegate;
  
	// Dictionary for caching asset bundle objects 
	Dictionary<string, AssetBundleRef> DictAssetBundleRefs
    {
		get{
			if(dictAssetBundleRefs == null){
				dictAssetBundleRefs = new Dictionary<string, AssetBundleRef>();
			}
			return dictAssetBundleRefs;
		}
		set{
			dictAssetBundleRefs = value;
		}
    }
  
	public void GetAssetBundle(string url, long? lastmoddate, int callBackType = 1, AssetBundleType type = AssetBundleType.Undefined, GameObject obj = null, bool isSpinnerShow = true)
	{
		StartCoroutine(GetAssetBundleCoroutine(url, lastmoddate, callBackType, type, obj, isSpinnerShow));
	}

	public IEnumerator GetAssetBundleCoroutine(string url, long? lastmoddate, int callBackType = 1, AssetBundleType type = AssetBundleType.Undefined, GameObject obj = null, bool isSpinnerShow = true)
	{
		int version = ToVersion(lastmoddate);
		UnityEngine.AssetBundle bundle = GetAssetBundleFromDictionary(url, ToVersion(lastmoddate));
		if(bundle == null){
			// A failed load reports its WWW error inside LoadAssetBundle and then CannotFindBundle
			// below, so onDownloadErrorDelegate fires twice.
			yield return StartCoroutine(LoadAssetBundle(url, version, false, null, null, isSpinnerShow));
			bundle = GetAssetBundleFromDictionary(url, version);
			if(bundle != null)
			{
				StartCoroutine(OnGetBundle(bundle, url, callBackType, type, obj));
			}
			else
			{
				Debug.Log("bundle is null!");
				if(onDownloadErrorDelegate != null)
				{
					onDownloadErrorDelegate("CannotFindBundle");
				}
			}
		}
		else
		{
			StartCoroutine(OnGetBundle(bundle, url, callBackType, type, obj));
		}
    
	}
    
	public void DownloadAssetBundle(string url, long? lastmoddate, OnDownloadFinish successDelegate, OnDownloadError errorDelegate, bool isShowSpinner = true){
        
		int version = ToVersion(lastmoddate);

		// A cached version reports success at once with a null prefab. Otherwise the download-only
		// load fills the cache and unloads the bundle, so the dictionary gains nothing in either
		// case.
		bool isCached = Caching.IsVersionCached(url, version);

		if(isCached){
			successDelegate(null);
		}else{
			StartCoroutine(LoadAssetBundle(url, version, true, successDelegate, errorDelegate, isShowSpinner));
		}

	}
    
	public void RemoveItemInDict(string url, int version)
    {
        // Unload(true) also destroys objects already loaded from the bundle, and removing an
        // absent key does nothing.
        string key = url + version.ToString();
        AssetBundleRef abRef = null;
        if (DictAssetBundleRefs.TryGetValue(key, out abRef))
        {

            abRef.assetBundle.Unload(true);
            
        }
        DictAssetBundleRefs.Remove(key);
    }
    
	/// <summary>
	/// Null gives 1, and a quotient outside int range makes Convert.ToInt32 throw, which is caught
	/// and also gives 1. For example, 1500000000000 gives 1500000000, but 3000000000000 gives 1.
	/// </summary>
	public int ToVersion(long? value)
	{
		if (value.HasValue)
		{
			try
			{
				return Convert.ToInt32(value.Value / 1000);
			}
			catch (Exception)
			{
			}
		}
		return 1;
	}
    
	/// <summary>
	/// Errors reach both the component-wide and the per-call error delegate, each in its own
	/// try/catch so that one throwing does not stop the other. An empty URL reports only to the
	/// component-wide delegate, and a key that is already stored returns without loading.
	/// </summary>
	public IEnumerator LoadAssetBundle(string url, int version, bool isDownloadOnly = false, OnDownloadFinish successDelegate = null, OnDownloadError errorDelegate = null, bool isShowSpinner = true)
	{

		if(string.IsNullOrEmpty(url))
		{
			if(onDownloadErrorDelegate != null)
			{
				onDownloadErrorDelegate("IsNullOrEmpty");
			}
			yield break;
		}

		string key = url + version.ToString();
		if(DictAssetBundleRefs.ContainsKey(key))
		{
			yield break;
		}

		Caching.compressionEnabled = true;

		// LoadFromCacheOrDownload goes to the network only when this URL and version are not in
		// Unity's cache.
		using(UnityEngine.WWW www = UnityEngine.WWW.LoadFromCacheOrDownload(url, version)){
			yield return www;
			if (!string.IsNullOrEmpty(www.error))
			{
				Debug.Log("LoadAssetBundle Error: " + www.error);
				
				if(onDownloadErrorDelegate != null)
				{
					try{
						onDownloadErrorDelegate("WWW download:" + www.error);
					}catch(Exception error) {
						Debug.Log("WWW download error:" + error);
					}
				}
				
				if(errorDelegate != null){
					try{
						errorDelegate("WWW download:" + www.error);
					}catch(Exception error) {
						Debug.Log("WWW download error:" + error);
					}
				}
			}
			
			else 
			{
				Debug.Log("LoadAssetBundle 3");
				if(isDownloadOnly){
					Debug.Log("LoadAssetBundle 4");
					if(successDelegate != null){
						try{
							// The success callback always receives null and runs before the bundle
							// is unloaded.
							successDelegate(null);
						}catch(Exception error) {
							Debug.Log("WWW download success with error:" + error);
						}
					}
					if(www.assetBundle != null)
					{
						www.assetBundle.Unload(true);
					}
				}else{
					
					Debug.Log("LoadAssetBundle 5 url: " + url + " version: " + version);
					AssetBundleRef abRef = new AssetBundleRef(url, version);
					abRef.assetBundle = www.assetBundle;
					
					// A second load of the same key that overlaps this one keeps the entry already
					// stored and unloads its own copy, because Add rejects duplicate keys.
					AssetBundleRef existingRef = null;
					if(DictAssetBundleRefs.TryGetValue(key, out existingRef))
					{
						if(abRef.assetBundle != null && abRef.assetBundle != existingRef.assetBundle)
						{
							abRef.assetBundle.Unload(true);
						}
					}
					else
					{
						DictAssetBundleRefs.Add(key, abRef);
					}
					Debug.Log("LoadAssetBundle 6");
				}
			}
		}

	}
    
	[ExecuteInEditMode]
	private void OnDisable()
	{
		if (www != null)
		{
			www.Dispose();
			www = null;
		}
		// A re-enabled component therefore starts with an empty dictionary and reloads bundles
		// from Unity's cache or the network.
		UnloadAllAssetBundles();
	}
    
    
	[ExecuteInEditMode]
	private void OnDestroy()
	{
		if (www != null)
		{
			www.Dispose();
			www = null;
		}
		UnloadAllAssetBundles();
	}
  
	/// <summary>
	/// Null means nothing is stored for this URL and version.
	/// </summary>
	private AssetBundle GetAssetBundleFromDictionary(string url, int version)
	{
		string key = url + version.ToString();
		
		Debug.Log("GetAssetBundleFromDictionary " + key);
		Debug.Log("bundle refs count " + DictAssetBundleRefs.Count);
		AssetBundleRef abRef = null;
		if (DictAssetBundleRefs.TryGetValue(key, out abRef))
		{
			return abRef.assetBundle;
		}
		return null;
	}
    
	public void UnloadAllAssetBundles()
	{
		Debug.Log("UnloadAllAssetBundles");
		var values = DictAssetBundleRefs.Values;
		foreach (AssetBundleRef abRef in values)
		{
				
			if(abRef.assetBundle != null)
				{
				abRef.assetBundle.Unload(true);
				abRef.assetBundle = null;
				}
			
		}
		// Clearing after the loop avoids modifying the dictionary while its Values are being
		// enumerated.
		DictAssetBundleRefs.Clear();
	}

	/// <summary>
	/// The first asset name accepted by AssetIsMainAsset, in GetAllAssetNames order, is loaded as a
	/// GameObject. callBackType 1 sends it to onDownloadFinishDelegate, 2 sends it to
	/// onDownloadFinish2Delegate along with the URL, type and obj, and any other value sends it to
	/// neither. The bundle callback runs first and, unlike the others, outside try/catch.
	/// </summary>
	IEnumerator OnGetBundle(AssetBundle bundle, string url, int callBackType = 1, AssetBundleType type = AssetBundleType.Undefined, GameObject obj = null){
		if(onLoadBundleFinishDelegate != null)
		{
			onLoadBundleFinishDelegate(bundle, url);
		}
		string prefabAssetName = null;
		string[] assetNames = bundle.GetAllAssetNames();
		if(assetNames != null && assetNames.Length > 0){
			prefabAssetName = System.Array.Find(assetNames, (string assetName) => {
				return AssetIsMainAsset(assetName, type);
			});
		}
		
		if(!string.IsNullOrEmpty(prefabAssetName)){
			var request = bundle.LoadAssetAsync(prefabAssetName, typeof (GameObject));
			yield return request;
			
			GameObject prefab = request.asset as GameObject;
			if(prefab != null){
				
				if (onDownloadFinishDelegate != null && callBackType == 1)
				{
					try{
						onDownloadFinishDelegate(prefab);
					}catch(Exception error) {
						Debug.Log("get bundle success with error:" + error);
					}
				}
				if (onDownloadFinish2Delegate != null && callBackType == 2)
				{
					try{
						onDownloadFinish2Delegate(prefab, url, type, obj);
					}catch(Exception error) {
						Debug.Log("get bundle success with error:" + error);
					}
				}
				
			}
			else if(onDownloadErrorDelegate != null)
			{
				try{
					onDownloadErrorDelegate("prefab is null!");
				}catch(Exception error) {
					Debug.Log("get bundle error:" + error);
				}
			}
		}
		else if(onDownloadErrorDelegate != null)
		{
			try{
				onDownloadErrorDelegate("prefabAssetName is null!");
			}catch(Exception error) {
				Debug.Log("get bundle error:" + error);
			}
		}
	}

	/// <summary>
	/// Dragon and Egg accept a .prefab whose name contains "type", NPC accepts one containing
	/// "npc", and Scene and every other type accept any .prefab. The checks are case-sensitive, so
	/// "dragon_type2.prefab" matches Dragon and "dragon_body.prefab" does not.
	/// </summary>
	private bool AssetIsMainAsset(string assetName, AssetBundleType theType){
		bool result = false;
		if(assetName != null){
			switch(theType) {
				case AssetBundleType.Dragon:
					result = (assetName.EndsWith(".prefab") && assetName.Contains("type"));
				break;
				case AssetBundleType.Scene:
					result = assetName.EndsWith(".prefab");
				break;
				case AssetBundleType.NPC:
				result = (assetName.EndsWith(".prefab") && assetName.Contains("npc"));
				break;
				case AssetBundleType.Egg:
				result = (assetName.EndsWith(".prefab") && assetName.Contains("type"));
				break;
				default:
					result = assetName.EndsWith(".prefab");
				break;
			}
		}

		return result;
	}

}

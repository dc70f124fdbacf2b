/*
 * Keeps the configuration JSON for a Configuration component found or created in the scene, and
 * manages the config file in the persistent data folder. SharedConfig looks up or instantiates the
 * component on first access and caches it. DownloadConfigFile writes the first fetched copy
 * straight to the config path and later copies to a temp file; RefreshConfig then swaps the temp
 * file in with ReplaceConfigFile and reloads configJsonData. The URL and file-name getters are
 * virtual and return null in this class, so without an override DownloadConfigFile takes its
 * no-URL branch.
 */
using UnityEngine;
using System.Collections;
using LitJson;
using System.IO;

public class Configuration : MonoBehaviour
{
	public JsonData configJsonData;

	private static Configuration _config;

	public static Configuration SharedConfig
	{
		get
		{
			// Unity's == null is also true for a destroyed component, so a destroyed instance is
			// looked up or instantiated again on the next access.
			if(_config == null)
			{
				GameObject configurPrefab = GameObject.Find("Configuration");
				if(configurPrefab == null)
				{
					configurPrefab = Instantiate((GameObject)Resources.Load("Prefabs/Configuration"));
				}
				_config = configurPrefab.GetComponent<Configuration>();

				string path = FileUtil.GetPathOfFile(_config.GetConfigFile(), FileUtil.PathType.PersistentData);
			}
			return _config;
		}
	}

	public JsonData GetConfigForKey(string key) {
		// configJsonData must already be loaded and contain the key, since the indexer is used
		// directly.
		return configJsonData[key];
	}

	public virtual string GetConfigBaseUrlString()
	{
		return null;
	}

	public virtual string GetConfigResourcePath()
	{
		return null;
	}

	public virtual string GetConfigFile()
	{
		return null;
	}

	public virtual string GetConfigTempFile()
	{
		return null;
	}

	public virtual string GetApiVersion()
	{
		return null;
	}

	// MARK: - Public methods

	public delegate void DownloadConfigFileDelegate(bool result);

	/// <summary>
	/// Starts an asynchronous download and returns at once whether a config file already exists,
	/// not whether the download worked. With no base URL the delegate is called with false and
	/// no request is sent.
	/// </summary>
	public bool DownloadConfigFile(DownloadConfigFileDelegate theDelegate) {
		string baseUrlString = GetConfigBaseUrlString();
		System.Uri baseUri = null;
		if(baseUrlString != null)
		{
			baseUri = new System.Uri(baseUrlString);
		}
		else
		{
			if(theDelegate != null)
			{
				theDelegate(false);
			}
			string existingConfigFilePath = FileUtil.GetPathOfFile(GetConfigFile(), FileUtil.PathType.PersistentData);
			return existingConfigFilePath != null && FileUtil.FileExistAtPath(existingConfigFilePath);
		}
		// Path.Combine throws on a null part, so the resource path, API version and file name must
		// all be non-null here. Parts are joined with the platform's directory separator, for
		// example base + "/" + resource + "/" + version + "/" + file.
		string remoteUrlString = Path.Combine(baseUrlString, Path.Combine(Path.Combine(GetConfigResourcePath(), GetApiVersion()), GetConfigFile()));
		RestStore.Instance.SendJSONRequest(remoteUrlString, BestHTTP.HTTPMethods.Get, null, null, delegate(BestHTTP.HTTPRequest theReq, BestHTTP.HTTPResponse theResp){
			Main mainInstance = GameObject.FindObjectOfType<Main>();
			// A true result from HandleRequestError is treated as success, and the response text
			// is saved.
			if(mainInstance.HandleRequestError(theReq, theResp, false))
			{
				string tempConfigFilePath = FileUtil.GetPathOfFile(GetConfigTempFile(), FileUtil.PathType.PersistentData);
				string configFilePath = FileUtil.GetPathOfFile(GetConfigFile(), FileUtil.PathType.PersistentData);
				// Only the first download goes straight to the config path. When a config already
				// exists, the text goes to the temp file and waits there until ReplaceConfigFile
				// is called.
				if(configFilePath != null && !FileUtil.FileExistAtPath(configFilePath))
				{
					File.WriteAllText(configFilePath, theResp.DataAsText);
				}
				else if(tempConfigFilePath != null)
				{
					File.WriteAllText(tempConfigFilePath, theResp.DataAsText);
				}
				if(theDelegate != null)
				{
					theDelegate(true);
				}
			}
			else if(theDelegate != null)
			{
				theDelegate(false);
			}
		}, 0, true);

		string configFilePath = FileUtil.GetPathOfFile(GetConfigFile(), FileUtil.PathType.PersistentData);
		return configFilePath != null && FileUtil.FileExistAtPath(configFilePath);
	}
	
	public void ReplaceConfigFile() {
		string tempConfigFile = GetConfigTempFile();
		string configFile = GetConfigFile();
		if(tempConfigFile == null || configFile == null)
		{
			return;
		}
		string tempConfigFilePath = FileUtil.GetPathOfFile(tempConfigFile, FileUtil.PathType.PersistentData);
		string configFilePath = FileUtil.GetPathOfFile(configFile, FileUtil.PathType.PersistentData);
		string backupConfigFilePath = FileUtil.GetPathOfFile("config.json.bac", FileUtil.PathType.PersistentData);
		// Both files must exist; with only the temp file present nothing is swapped. File.Delete
		// does not throw for an absent backup, and File.Replace moves the old config into the
		// backup path.
		if(FileUtil.FileExistAtPath(tempConfigFilePath) && FileUtil.FileExistAtPath(configFilePath))
		{
			File.Delete(backupConfigFilePath);
			File.Replace(tempConfigFilePath, configFilePath, backupConfigFilePath);
			try
			{
				// After Replace the temp file has already been moved into place. Failures in this
				// cleanup are ignored, because the config has already been replaced.
				File.Delete(backupConfigFilePath);
				File.Delete(tempConfigFilePath);
			}
			catch
			{
				
			}
		}
	}
	
	public IEnumerator RefreshConfig() {
		// The swap comes first so that LoadConfigFile reads the newest downloaded text.
		ReplaceConfigFile();
		LoadConfigFile();
		yield return null;
	}
	
	protected void LoadConfigFile() {
		string configFilePath = FileUtil.GetPathOfFile(GetConfigFile(), FileUtil.PathType.PersistentData);
		// A missing file leaves configJsonData as it was.
		if(File.Exists(configFilePath))
		{
			string jsonString = File.ReadAllText(configFilePath);
			configJsonData = JsonMapper.ToObject(jsonString);
		}
	}
	
	protected IEnumerator LoadConfigFileEnumerator() {
		string filePath = FileUtil.GetPathOfFile(GetConfigFile(), FileUtil.PathType.PersistentData);
		if(filePath != null)
		{
			WWW www = new WWW("file://" + filePath);
			yield return www;
			
			if (www.isDone && www.error == null) 
			{
				string jsonString = www.text;
				configJsonData = JsonMapper.ToObject(jsonString);
			}
		}
	}
}

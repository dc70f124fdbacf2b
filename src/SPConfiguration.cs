using UnityEngine;
using LitJson;

/// <summary>
/// Holds the app's remote settings; the getters read values by key from the loaded config, so a key
/// missing from the downloaded file yields whatever GetConfigForKey returns for it.
/// </summary>
public class SPConfiguration : Configuration
{
	private const string CONFIG_CONFIGURATION_KEY = "configurations";
	
	// The TalmeRen backend url (baseUrl and resourcePath).
	private const string CONFIG_RESOURCE_ENDPOINT_KEY = "resourceEndpoint";
	
	// The ContentResource url (baseUrl and resourcePath).
	private const string CONFIG_CONTENT_RESOURCE_ENDPOINT_KEY = "contentResourceEndpoint";
	
	// The Authorization url (baseUrl and resourcePath).
	private const string CONFIG_AUTHORIZATION_ENDPOINT_KEY = "authorizationEndpoint";
	
	// The RevocationEndpoint url (baseUrl and resourcePath).
	private const string CONFIG_REVOKE_TOKEN_ENDPOINT_KEY = "revocationEndpoint";
	
	// The AppMessages key
	private const string CONFIG_GET_APP_MESSAGE = "messages";
	
	
	
	
	
	// The API version
	private const string API_VERSION = "";
	
	// The relative resource path.
	private const string CONFIG_RESOURCE = "contents/files";
	
	// The config file
	private const string CONFIG_FILE = "talmeren_config.json";
	
	// The config file that hold anything that is not processed yet
	private const string CONFIG_TEMP_FILE = "config_temp.json";
	
	// Singleton
	private static SPConfiguration _config;

	public SPConfiguration()
	{
	
	}
	
	/// <summary>
	/// Lazily resolves the one shared instance: reuses a scene object named "Configuration",
	/// otherwise instantiates the prefab, then loads the local config file once.
	/// </summary>
	public static SPConfiguration SharedConfig
	{
		get
		{
			if (_config == null)
			{
				var theConfig = GameObject.Find("Configuration");
				if (theConfig == null)
				{
					// The prefab must carry an SPConfiguration component, or the next line yields
					// null and LoadConfigFile throws.
					theConfig = GameObject.Instantiate(Resources.Load("Prefabs/Configuration") as GameObject) as GameObject;
				}
				_config = theConfig.GetComponent<SPConfiguration>();
				_config.LoadConfigFile();
			}
			return _config; 
		}
	}

	public string GetResourceEndPoint ()
	{
		// The cast throws if the stored value is a JSON object, array or number rather than a
		// string.
		return (string) GetConfigForKey (CONFIG_RESOURCE_ENDPOINT_KEY);
	}

	public string GetContentResourceEndPoint ()
	{
		return (string) GetConfigForKey (CONFIG_CONTENT_RESOURCE_ENDPOINT_KEY);
	}

	public string GetAuthorizationEndPoint ()
	{
		return (string) GetConfigForKey (CONFIG_AUTHORIZATION_ENDPOINT_KEY);
	}

	public string GetRevocationEndPoint ()
	{
		return (string) GetConfigForKey (CONFIG_REVOKE_TOKEN_ENDPOINT_KEY);
	}

	public JsonData GetAppMessages ()
	{
		return GetConfigForKey (CONFIG_GET_APP_MESSAGE);
	}

	/// <summary>
	/// Requests are made against this base url joined with the resource path.
	/// </summary>
	public override string GetConfigBaseUrlString()
	{
		return "https://api.app-backend.example/service/";
	}
	
	public override string GetConfigResourcePath()
	{
		return CONFIG_RESOURCE;
	}
	
	public override string GetConfigFile()
	{
		return CONFIG_FILE;
	}
	
	public override string GetConfigTempFile()
	{
		return CONFIG_TEMP_FILE;
	}

	/// <summary>
	/// Always empty, so no version segment is added by this override.
	/// </summary>
	public override string GetApiVersion()
	{
		return "";
	}
}

/*
 * Loads localized strings from per-language XML files and answers lookups by XPath. On Android,
 * Awake copies each language file from StreamingAssets to persistent storage in a coroutine before
 * collecting and loading them. On other platforms it reads StreamingAssets directly.
 * FinishedCopyingFiles becomes true at the end of either path. The chosen language is kept in
 * PlayerPrefs, and on first use it is set from the device locale, read through Android Java calls.
 * Get returns the node's text with literal "\n" expanded, or the path itself when the node is
 * missing or the lookup fails.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

public class LanguageManager : MonoBehaviour {

    //MARK:- Key Constants
    public static string ENGLISH_LANGUAGE = "English";
    public static string TRADITIONAL_CHINESE_LANGUAGE = "TraditionalChinese";
    public static string SIMPLIFIED_CHINESE_LANGUAGE = "SimplifiedChinese";

    /// <summary>
    /// Set only at the end of the loading path chosen in Awake, even when that loading failed.
    /// </summary>
    public bool FinishedCopyingFiles { get; set; }

    private static string LOCALE_CHINESE = "zh";
    private static string LOCALE_SIMPLIFIED_CHINESE = "cn";

    
    /// <summary>
    /// While this flag is 0, GetSelectedLanguage replaces the stored language with the system
    /// language. It then sets the flag to 1.
    /// </summary>
    private static string KEY_SELECTED_LANGUAGE_BY_SYSTEM_BEFORE = "select-language-by-stsyem-before";

    //MARK:- Member Variables
    private static LanguageManager instance;

    private XmlDocument mainDoc;

    /// <summary>
    /// Null until a file loads. Get then throws inside its try and returns the path unchanged.
    /// </summary>
    private XmlElement root;

    /// <summary>
    /// Full paths of the collected XML files, searched by suffix in GetLanguageFile.
    /// </summary>
    private string[] languageFiles;

    //MARK:- Accessor Properties
    public static LanguageManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType <LanguageManager>();
                if (instance == null)    
                {
                    // AddComponent runs Awake at once, so a created manager starts loading its
                    // files right away.
                    GameObject obj = new GameObject("LanguageManager");
                    instance = obj.AddComponent <LanguageManager> ();
                }
            }
            return instance;
        }
    }

    //MARK:- Member functions

    public static string GetSelectedLanguage()
    {
        string selectedLanguage = PlayerPrefs.GetString("language");
        int key = PlayerPrefs.GetInt(KEY_SELECTED_LANGUAGE_BY_SYSTEM_BEFORE, 0);
        // On the very first call, a stored language is overridden too. Afterwards the stored value
        // is returned as it is.
        if(selectedLanguage == null || string.Equals(selectedLanguage, string.Empty) || key == 0) {
            string systemLanguage = GetSystemLanguage();
            PlayerPrefs.SetString("language", systemLanguage);
            PlayerPrefs.SetInt(KEY_SELECTED_LANGUAGE_BY_SYSTEM_BEFORE, 1);
            PlayerPrefs.Save();
            return systemLanguage;
        }

        return selectedLanguage;
    }

    public static string GetSystemLanguage() {

        string deviceLocalInUnity;
        AndroidJavaClass up   = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject currentActivity = up.GetStatic<AndroidJavaObject>("currentActivity");

        //default
        AndroidJavaClass jcLocale    = new AndroidJavaClass( "java.util.Locale"         );
        AndroidJavaObject joLocale   = jcLocale.CallStatic<AndroidJavaObject>( "getDefault" );
        string defaultLocalLanguage  = joLocale.Call< string >("toString");
        string defaultLocalCountry   = joLocale.Call< string >("getCountry");

        // Java's Locale.toString gives forms such as "zh_TW" or "zh_CN_#Hans". Adding the country
        // gives, for example, "zh_tw-tw" (traditional) or "zh_cn-cn" (simplified, as it ends with
        // "cn").
        deviceLocalInUnity = defaultLocalLanguage + "-" + defaultLocalCountry;
        string deviceLocalLowInUnity = deviceLocalInUnity.ToLower();

        if (deviceLocalLowInUnity.StartsWith(LOCALE_CHINESE))
        {
            // A script tag such as Hans or Hant decides the result first. Without one, the country
            // suffix decides.
            if (deviceLocalLowInUnity.Contains("han"))
            {
                return deviceLocalLowInUnity.Contains("hans") ? SIMPLIFIED_CHINESE_LANGUAGE : TRADITIONAL_CHINESE_LANGUAGE;
            }
            else
            {
                return deviceLocalLowInUnity.EndsWith(LOCALE_SIMPLIFIED_CHINESE) ? SIMPLIFIED_CHINESE_LANGUAGE : TRADITIONAL_CHINESE_LANGUAGE;
            }
            
        }
        else
        {
            return ENGLISH_LANGUAGE;
        }

    }


    public static int GetSelectedLanguageIndex()
    {
        int selectedLanguageIndex = 0;

        string selectedLanguage = GetSelectedLanguage();

        // Any value other than the three constants falls back to index 0.
        if (selectedLanguage == ENGLISH_LANGUAGE)
        {
            selectedLanguageIndex = 0;
        }
        if (selectedLanguage == TRADITIONAL_CHINESE_LANGUAGE)
        {
            selectedLanguageIndex = 1; 
        }
        if (selectedLanguage == SIMPLIFIED_CHINESE_LANGUAGE)
        {
            selectedLanguageIndex = 2;
        }

        return selectedLanguageIndex;

    }


    void Awake()
    {
        // On Android, StreamingAssets sits inside the package and cannot be read with file APIs,
        // so the files are copied out first.
        if (Application.platform == RuntimePlatform.Android)
        {
            StartCoroutine(CopyFiles());
        }
        else
        {
            // upgrade
            string filePath = Application.streamingAssetsPath + "/Languages/";
            TryCollectLanguages(filePath);
            LoadLanguage(GetSelectedLanguage());
            FinishedCopyingFiles = true;
        }

        // Keeps the manager and its loaded document across scene loads.
        DontDestroyOnLoad(transform.gameObject);
    }


    IEnumerator CopyFiles()
    {
        foreach (string language in Util.AllSupportedLanguages){
            // Files are copied one after another, each waiting for its download to finish.
            yield return StartCoroutine(CopyFile("/Languages/" + language + ".xml"));
        }

        try
        {
            string filePath = Application.persistentDataPath + "/Languages/";
            CollectLanguages(filePath);
            // Refreshes any LocalizedText already on screen, because those texts may have been
            // filled before the file loaded.
            LoadLanguageAndRefreshTexts(GetSelectedLanguage());
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }
        finally
        {
            // Runs even when collecting or loading throws, so FinishedCopyingFiles still becomes
            // true.
            FinishedCopyingFiles = true;
        }

        yield break;  
    }

    IEnumerator CopyFile(string path)
    {
        //persistent path
        string persistPath = Application.persistentDataPath + path;

        //create directory in case it doesn't exist yet
        FileInfo info = new FileInfo(persistPath);
        // Creating a directory that already exists does nothing.
        info.Directory.Create();

        //get the original file (through http:// for Android!)
        string streamingPath = Application.streamingAssetsPath + path;

        // Only URL-style source paths, as on Android, are copied. Other paths leave persistent
        // storage unchanged.
        if (streamingPath.Contains("://"))
        {
            WWW www = new WWW(streamingPath);
            yield return www;
            File.WriteAllBytes(persistPath, www.bytes);
        }

        yield break;
    }

    private void CollectLanguages(string languagePath)
    {
        DirectoryInfo folder = new DirectoryInfo(languagePath);
        // Only .xml files at the top level of the folder are taken.
        FileInfo[] languageFileInfos = folder.GetFiles("*.xml");

        languageFiles = new string[languageFileInfos.Length];
        int i = 0;
        foreach (FileInfo info in languageFileInfos)
        {
            languageFiles[i] = info.FullName;
            i++;
        }
    }

    private void TryCollectLanguages(string languagePath)
    {
        try
        {
            this.CollectLanguages(languagePath);
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }
    }

    private string GetLanguageFile(string language)
    {
        foreach (string file in languageFiles)
        {
            // Matching is by suffix, so "English" matches ".../English.xml". When collection
            // failed and languageFiles is null, this loop throws and LoadLanguage's catch logs it.
            if (file.EndsWith(language + ".xml"))
            {
                return file;
            }
        }

        // An empty path makes the StreamReader in LoadLanguage throw, and that exception is caught
        // and logged there.
        return string.Empty;
    }

    //MARK:- Loading
    public void LoadLanguage(string language)
    {
        try
        {
            string filePath = GetLanguageFile(language);

            mainDoc = new XmlDocument();
            // Without a resolver, external DTDs and entities referenced by the file are not
            // fetched.
            mainDoc.XmlResolver = null;
            StreamReader reader = new StreamReader(filePath);
            mainDoc.Load(reader);

            // root is assigned only after a successful load, so a failed load leaves the previous
            // root in use.
            root = mainDoc.DocumentElement;

            reader.Close();
            reader = null;

            // The language is saved only after its file has loaded.
            PlayerPrefs.SetString("language", language);
            PlayerPrefs.Save();
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }
    }

    public void LoadLanguageAndRefreshTexts(string language)
    {
        LoadLanguage(language);

        // Find all text in screen and refresh it
        LocalizedText[] localizedTexts = FindObjectsOfType<LocalizedText>();
        foreach (LocalizedText localizedText in localizedTexts)
        {
            localizedText.LocalizeText();
        }
    }

    //MARK:- Get Value

    static public string Gets(string path)
    {
        // A static shorthand that goes through Instance, creating the manager if none exists.
        return Instance.Get(path);
    }

    public string Get(string path)
    {
        try
        {
            // path is XPath evaluated against the root element. For example, Get("Hello") returns
            // the text of the root's child element named Hello.
            XmlNode node = root.SelectSingleNode(path);
            if (node == null)
            {
                return path;
            }

            string result = node.InnerText;

            // Turns the two characters backslash and n, as stored in the XML, into a real newline.
            result = result.Replace("\\n", "\n");

            return result;
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
            return path;
        }
    }

}

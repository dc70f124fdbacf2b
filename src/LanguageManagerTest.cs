/*
 * Loads the English and TraditionalChinese files in turn through the singleton and logs the
 * "Hello" entry from each, saving each language as it loads.
 */
using UnityEngine;

public class LanguageManagerTest : MonoBehaviour {

	// Use this for initialization
	void Awake () {
        LanguageManager.Instance.LoadLanguage("English");
        Debug.Log("Language manager test - English - " + LanguageManager.Instance.Get("Hello"));

        LanguageManager.Instance.LoadLanguage("TraditionalChinese");
        Debug.Log("Language manager test - Traditional Chinese - " + LanguageManager.Instance.Get("Hello"));
	
	}
	
}

/// <summary>
/// The languages the app ships, each a StreamingAssets/Languages/&lt;name&gt;.xml.
/// </summary>
public static class Util {
	public static readonly string[] AllSupportedLanguages = {
		LanguageManager.ENGLISH_LANGUAGE,
		LanguageManager.TRADITIONAL_CHINESE_LANGUAGE,
		LanguageManager.SIMPLIFIED_CHINESE_LANGUAGE
	};
}

/// <summary>
/// PlayerPrefs keys of the signed-in user's settings; the name of each value is the key.
/// </summary>
public enum USER_SETTINGS
{
	user_type,
	username
}

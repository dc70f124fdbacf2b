// The start, as examples/Start runs it: the first scene waits for the language files, then the main
// scene's Main shows the login screen, or the tab bar for a stored sign-in.
using UnityEngine;
using Xunit;

public class StartTests : JobTest
{
	static string ScreenOnTop()
	{
		NavigationController navigation = Object.FindObjectOfType<NavigationController>();
		return navigation != null && navigation.topGameObject != null ? navigation.topGameObject.name : null;
	}

	[Fact]
	public void StartLoadsTheLanguageThenShowsTheLoginScreen()
	{
		Start.Scenes();
		Host.LoadScene("start");
		Until(() => ScreenOnTop() != null);
		Assert.Equal("LoginPanelV2(Clone)", ScreenOnTop());
		Assert.Equal("English", PlayerPrefs.GetString("language"));
		Assert.Equal("Page 3", string.Format(LanguageManager.Instance.Get("PageStringFormat"), 3));
	}

	[Fact]
	public void StartShowsTheTabBarForAStoredSignIn()
	{
		SignIn("ada");
		Start.Scenes();
		Host.LoadScene("start");
		Until(() => ScreenOnTop() != null);
		Assert.Equal("TabBar(Clone)", ScreenOnTop());
	}
}

// Stand-in for the Android APK installer plug-in and its version reader: nothing is installed (the
// request is logged); the installed version is the app's version.
using UnityEngine;

public class RunAPKInstallerPluginAndroid : MonoBehaviour
{
	public void RunAPKInstaller(string apkPath)
	{
		Debug.Log("APK installer: would install " + apkPath);
	}
}

public class apkVersion : MonoBehaviour
{
	public string versionName
	{
		get { return Application.version; }
	}
}

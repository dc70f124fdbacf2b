using UnityEngine;
using System.Runtime.InteropServices;
using System;

public class BundleVersionPluginIOS : MonoBehaviour {
#if UNITY_IOS
	[DllImport("__Internal")]
    private static extern IntPtr _PlayerSettingsVersion ();
#endif
    public static string BundleVersion() {
		string version = string.Empty;
#if UNITY_IOS && !UNITY_EDITOR
		try
		{
			IntPtr versionPtr = _PlayerSettingsVersion();
			version = Marshal.PtrToStringAuto(versionPtr);
		}
		catch (Exception e)
        {
            Debug.LogError(string.Format("An error occured: {0}", e.ToString()));
			version = String.Empty;
        }
#endif
		return version;
	}
}

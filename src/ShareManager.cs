/*
 * Declares a share-finished callback type and a serializable, selectable access-control entry.
 */
using UnityEngine;
using System;

public class ShareManager : MonoBehaviour {
	public delegate void OnFinishSharePop();
}

[Serializable] public class ShareSettingItem {
	public SimpleJSON.JSONNode accessControlEntry;
	public bool selected;
}

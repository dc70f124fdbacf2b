using System.Collections;
using UnityEngine;
using Vuforia;

/// <summary>
/// Plays a found scan-mode target's effect: the prefab of the asset bundle at effectPath is put on
/// the target at effectPos for effectDuration seconds; then the effect and this component are
/// removed and markerCallback runs. A bundle that cannot be had skips the effect.
/// </summary>
public class ScanModeEffectManager : MonoBehaviour
{
	public delegate void MarkerCallback();

	public string effectPath;
	public float effectDuration;
	public Vector3 effectPos;
	public TrackableBehaviour currentTrackableBehaviour;
	public MarkerCallback markerCallback;

	private DownloadAssetFromServer _downloader;
	private GameObject _effect;

	public void LoadMarkerEffect()
	{
		_downloader = this.GetOrAddComponent<DownloadAssetFromServer>();
		_downloader.onDownloadFinishDelegate += OnEffectLoaded;
		_downloader.onDownloadErrorDelegate += OnEffectError;
		_downloader.GetAssetBundle(effectPath, null, 1, AssetBundleType.Undefined, null, false);
	}

	private void OnEffectLoaded(GameObject prefab)
	{
		RemoveDownloadDelegates();
		_effect = Instantiate(prefab) as GameObject;
		_effect.transform.SetParent(currentTrackableBehaviour != null ? currentTrackableBehaviour.transform : transform);
		_effect.transform.localPosition = effectPos;
		_effect.SetActive(true);
		StartCoroutine(FinishAfter(effectDuration));
	}

	private void OnEffectError(string error)
	{
		Debug.Log("Scan mode effect not loaded: " + error);
		RemoveDownloadDelegates();
		StartCoroutine(FinishAfter(0f));
	}

	private IEnumerator FinishAfter(float seconds)
	{
		yield return new WaitForSeconds(seconds);
		MarkerCallback callback = markerCallback;
		StopAndDestroy();
		Destroy(this);
		if (callback != null)
		{
			callback();
		}
	}

	private void RemoveDownloadDelegates()
	{
		_downloader.onDownloadFinishDelegate -= OnEffectLoaded;
		_downloader.onDownloadErrorDelegate -= OnEffectError;
	}

	/// <summary>
	/// Stops and removes the effect without calling back.
	/// </summary>
	public void StopAndDestroy()
	{
		StopAllCoroutines();
		if (_downloader != null)
		{
			RemoveDownloadDelegates();
		}
		if (_effect != null)
		{
			Destroy(_effect);
		}
		markerCallback = null;
	}
}

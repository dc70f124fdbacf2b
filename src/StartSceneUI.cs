/*
 * At start, a coroutine polls every half second until the language manager reports its files
 * copied, then loads the scene named main.
 */
using UnityEngine;
using System.Collections;

public class StartSceneUI : MonoBehaviour {
	bool isChecking = true;	

	void Start() {
		StartCoroutine(CheckCameraGranted());
	}


	void Update () {
	}



	IEnumerator CheckCameraGranted() {

		isChecking = false;

		yield return StartCoroutine(LoadLanguageFiles());

		LoadMainScene();
	}

	IEnumerator LoadLanguageFiles() {

		while(!LanguageManager.Instance.FinishedCopyingFiles) {
			yield return new WaitForSeconds(0.5f);
		}
	}

	public void LoadMainScene() {
		Application.LoadLevel("main");
	}

}

using UnityEngine;
using System.Collections;
using System.IO;
using Vuforia;

public class WheelOfFortuneCameraPanel : ViewController
{
	private const float THREE_X_WIDTH_RATIO = 1280;
	public int index;
	public UnityEngine.UI.Image background;
	public Texture2D tex;
	public GUIStyle cameraButton;
	public GUIStyle flashButton, flashOffButton;
	public GUIStyle switchCameraButton;
	public GUIStyle backButton;
	public GUIStyle tickButton;
	private Rect backgroundRect;
	private Rect buttonRect;
	private Rect flashButtonRect;
	private Rect switchCameraButtonRect;
	private Rect backButtonRect;
	private Rect tickButtonRect;
	public float translateX, translateY;
	public float scaleX, scaleY;
	private float scaleRatio;
	private bool takingPhoto;
	private string filePath;
	private bool showPopup;
	public Texture popupBackground;
	public GUIStyle popopStyle;
	private Texture2D popupBGTexture;
	public GUIStyle popupTextStyle;
	public GUIStyle popupButtonStyle;
	public GUIStyle popupRightButtonStyle;
	public Texture2D popupRightTexture;
	public Rect popupRect = new Rect(0, 0, 0, 0);
	private string messageId = "PhotoSaveInAlbum";
	public AudioSource source;
	public AudioClip takePhotoClip;
	private bool isFlashOn;
	private bool showUI;
	public string frameFolderPath;


	void Start ()
	{
		source = GameObject.Find("AudioSource").GetComponent<AudioSource>();
	}

	public void OnGUI()
	{
		if(!showUI)
		{
			return;
		}

		if(tex != null)
		{
			GUI.DrawTexture(backgroundRect, tex, ScaleMode.StretchToFill, true);
			if(!takingPhoto)
			{
				if(GUI.Button(buttonRect, string.Empty, cameraButton) && !showPopup)
				{
					source.PlayOneShot(takePhotoClip);
					string photoPath = string.Empty;					
					string dir = string.Empty;

					dir = Application.persistentDataPath + "/../../../../Pictures/";

					string timeStamp = System.DateTime.Now.Ticks + ".png";
					photoPath = dir + timeStamp;
					Debug.Log(photoPath);
					StartCoroutine(SaveScreenshot_ReadPixelsAsynch(photoPath));
				}
			}
			if(!takingPhoto)
			{
				if(GUI.Button(flashButtonRect, string.Empty, !isFlashOn? flashButton : flashOffButton) && !showPopup)
				{
					isFlashOn = Utilities.Instance.ToggleTorch();
				}
			}
			if(!takingPhoto)
			{
				if(GUI.Button(switchCameraButtonRect, string.Empty, switchCameraButton) && !showPopup)
				{
					Utilities.Instance.TurnCamera(VuforiaRenderer.VideoBackgroundReflection.DEFAULT);
				}
			}
			if(!takingPhoto)
			{
				if(GUI.Button(backButtonRect, string.Empty, backButton) && !showPopup)
				{
					Back();
				}
			}
			if(showPopup)
			{
				GUI.ModalWindow(0, popupRect , DrawPopUp, popupBGTexture,popopStyle);
			}
		}
	}

	private void CreateDirectory(string dir)
	{
		if(!Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}
	}

	private IEnumerator TakePhoto(string dir, string path, string fileName)
	{
		takingPhoto = true;
		yield return new WaitForSeconds(1.0f);
		takingPhoto = false;
		ScanImage(Application.persistentDataPath + path);
	}

	private void ScanImage(string fullPath)
	{
		#if UNITY_ANDROID
			AndroidJavaClass jcPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
			AndroidJavaObject joActivity = jcPlayer.GetStatic<AndroidJavaObject>("currentActivity");
			AndroidJavaClass jcMedia = new AndroidJavaClass("android.media.MediaScannerConnection");
			jcMedia.CallStatic("scanFile", joActivity, new string[]{fullPath}, null, null);
		#endif
	}

	private void InitUI()
	{
		float x = 0.0f;
		float y = 0.0f;
		backgroundRect = new Rect(x,y,Screen.width, Screen.height);
		float d = 20.0f;
		float buttonWidth = cameraButton.normal.background.width * scaleRatio;
		float buttonHeight = cameraButton.normal.background.height * scaleRatio;
		float buttonX = Screen.width - buttonWidth + x - d;
		float buttonY = (Screen.height - buttonHeight)/2 + y;
		buttonRect = new Rect (buttonX, buttonY, buttonWidth, buttonHeight);


		float flashButtonWidth = flashButton.normal.background.width * scaleRatio;
		float flashButtonHeight = flashButton.normal.background.height * scaleRatio;
		float flashButtonX = x + d * 0.5f;
		float flashButtonY = flashButtonHeight * 2 + d * 10;
		flashButtonRect = new Rect(flashButtonX, flashButtonY, flashButtonWidth, flashButtonHeight);

		float switchCameraWidth = switchCameraButton.normal.background.width * scaleRatio;
		float switchCameraHeight = switchCameraButton.normal.background.height * scaleRatio;
		float switchCameraX = x + d * 0.4f;
		float switchCameraY = switchCameraWidth + d * 10;
		switchCameraButtonRect = new Rect(switchCameraX, switchCameraY, switchCameraWidth, switchCameraHeight);

		float popupWidth = popupBackground.width * scaleRatio * scaleRatio;
		float popupHeight = popupBackground.height * scaleRatio * scaleRatio;
		float popupX = Screen.width / 2 - popupWidth / 2;
		float popupY = Screen.height / 2 - popupHeight / 2;
		popupRect = new Rect(popupX, popupY, popupWidth, popupHeight); 

		float backButtonWidth = backButton.normal.background.width * scaleRatio;
		float backButtonHeight = backButton.normal.background.height * scaleRatio;
		float backButtonX = x + d * 0.5f;
		float backButtonY = Screen.height - backButtonHeight + y - d;
		backButtonRect = new Rect(backButtonX, backButtonY, backButtonWidth, backButtonHeight);
	}

	public void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape)) {
			Back();
		}
	}

	private void Back()
	{
		showUI = false;
		StartCoroutine(DelayPopViewController());
	}

	public override void ViewWillAppear ()
	{
		base.ViewWillAppear ();
		Screen.orientation = ScreenOrientation.LandscapeLeft;

	}

	public override void ViewDidAppear ()
	{
		base.ViewDidAppear ();
		StartCoroutine(DelayInitUI());
		Utilities.Instance.SetCameraReflection(VuforiaRenderer.VideoBackgroundReflection.DEFAULT);
	}

	private IEnumerator DelayInitUI()
	{
		yield return new WaitForSeconds(0.3f);
		Utilities.SetQCARBehaviourEnabled(true);
		OpenFrontCamera(false);
		FocusMode.EnableAutoFocusMode ();

		byte[] rawData = File.ReadAllBytes (frameFolderPath + "/certFinal_" + index + ".png");
		if(this.tex != null)
		{
			Destroy(this.tex);
		}
		this.tex = new Texture2D(2560, 1600);
		this.tex.LoadImage(rawData);

		scaleRatio = Screen.width / THREE_X_WIDTH_RATIO;
		if(popupBGTexture != null)
		{
			Destroy(popupBGTexture);
		}
		popupBGTexture = new Texture2D((int)popupBackground.width,(int)popupBackground.height);
		popupBGTexture.SetPixel(0,0, Color.white);
		popupBGTexture.Apply();
		InitUI();
		showUI = true;
	}

	private IEnumerator DelayPopViewController()
	{
		showUI = false;
		Screen.orientation = ScreenOrientation.Portrait;
		yield return new WaitForSeconds(0.5f);
		navigationController.PopGameObject(true, () => {
			OpenFrontCamera(false);
			Utilities.SetQCARBehaviourEnabled(false);
			Utilities.Instance.SwitchTorchTo(false);
		});


	}

	public override void ViewWillDisappear ()
	{
		base.ViewWillDisappear ();
	}

	public override void ViewDidDisappear ()
	{
		base.ViewDidDisappear ();
	}

	private void OpenFrontCamera(bool enableFrontCamera)
	{
		CameraDevice.CameraDirection current = CameraDevice.Instance.GetCameraDirection();
		CameraDevice.CameraDirection toChange = enableFrontCamera? CameraDevice.CameraDirection.CAMERA_FRONT : CameraDevice.CameraDirection.CAMERA_BACK;
		if(current != toChange)
		{
			CameraDevice.Instance.Init(toChange);
			CameraDevice.Instance.Start ();
			Utilities.SetTrackerStart(true);
		}
	}

	private void DrawPopUp(int windowId)
	{
		GUILayout.BeginVertical();
		GUILayout.Label(LanguageManager.Instance.Get(messageId), popupTextStyle);
		GUILayout.EndVertical();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.Button(tickButton.normal.background , tickButton, GUILayout.Width(50), GUILayout.Height(50));
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		if(GUILayout.Button(LanguageManager.Instance.Get("Back"), popupButtonStyle))
		{
			showPopup = false;
			Back();
		}
		if(GUILayout.Button(LanguageManager.Instance.Get("TakePhoto"), popupRightButtonStyle))
		{
			showPopup = false;
		}
		GUILayout.EndHorizontal();
	}
		

	private IEnumerator SaveScreenshot_ReadPixelsAsynch(string filePath)
	{
		takingPhoto = true;
		yield return new WaitForEndOfFrame();
		// create a texture to pass to encoding
		Texture2D oriTexture = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);
		// put buffer into texture
		oriTexture.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);

		// split the process up--ReadPixels() and the GetPixels() call inside of the encoder are both pretty heavy
		yield return 0;

		byte[] bytes = oriTexture.EncodeToPNG();
		Debug.Log("path:" + filePath);
		File.WriteAllBytes(filePath, bytes);
		Destroy(oriTexture);
		takingPhoto = false;
		ScanImage(filePath);
		showPopup = true;
	}
}

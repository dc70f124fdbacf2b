// Stand-in for the Vuforia SDK: the camera device, the AR controller, the scene's VuforiaBehaviour and
// the renderer settings, kept as plain state (no camera is opened).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vuforia
{
	public static class VuforiaUnity
	{
		public enum VuforiaHint { HINT_MAX_SIMULTANEOUS_IMAGE_TARGETS }
		public enum StorageType { STORAGE_ABSOLUTE }

		public static bool SetHint(VuforiaHint hint, int value)
		{
			return true;
		}
	}

	public class CameraDevice
	{
		public enum CameraDirection { CAMERA_DEFAULT, CAMERA_BACK, CAMERA_FRONT }
		public enum FocusMode { FOCUS_MODE_TRIGGERAUTO, FOCUS_MODE_CONTINUOUSAUTO }

		public static CameraDevice Instance { get; } = new CameraDevice();

		CameraDirection direction = CameraDirection.CAMERA_BACK;

		public CameraDirection GetCameraDirection()
		{
			return direction;
		}

		/// <summary>The default camera is the back one.</summary>
		public bool Init(CameraDirection cameraDirection)
		{
			direction = cameraDirection == CameraDirection.CAMERA_DEFAULT ? CameraDirection.CAMERA_BACK : cameraDirection;
			return true;
		}

		public bool Deinit()
		{
			return true;
		}

		public bool Start()
		{
			return true;
		}

		public bool Stop()
		{
			return true;
		}

		public bool SetFocusMode(FocusMode mode)
		{
			return true;
		}

		public bool SetFlashTorchMode(bool on)
		{
			return true;
		}
	}

	public class VuforiaARController
	{
		public enum WorldCenterMode { CAMERA }

		public static VuforiaARController Instance { get; } = new VuforiaARController();

		readonly List<Action<bool>> pauseCallbacks = new List<Action<bool>>();

		/// <summary>Vuforia is taken as started: the callback runs at once.</summary>
		public void RegisterVuforiaStartedCallback(Action callback)
		{
			callback();
		}

		public void RegisterOnPauseCallback(Action<bool> callback)
		{
			pauseCallbacks.Add(callback);
		}

		public void SetWorldCenterMode(WorldCenterMode mode)
		{
		}

		internal void Pause(bool isPaused)
		{
			foreach (var callback in pauseCallbacks.ToArray())
				callback(isPaused);
		}
	}

	/// <summary>The AR camera's behaviour; its enabled flag turns tracking on and off.</summary>
	public class VuforiaBehaviour : MonoBehaviour
	{
		static VuforiaBehaviour instance;

		/// <summary>The one in the scene; made on a new "ARCamera" GameObject if there is none.</summary>
		public static VuforiaBehaviour Instance
		{
			get
			{
				if (instance == null)
					instance = FindObjectOfType<VuforiaBehaviour>();
				if (instance == null)
					instance = new GameObject("ARCamera").AddComponent<VuforiaBehaviour>();
				return instance;
			}
		}

		void OnApplicationPause(bool isPaused)
		{
			VuforiaARController.Instance.Pause(isPaused);
		}
	}

	public class VuforiaRenderer
	{
		public enum VideoBackgroundReflection { DEFAULT, ON, OFF }

		public struct VideoBGCfgData
		{
			public VideoBackgroundReflection reflection;
		}

		public static VuforiaRenderer Instance { get; } = new VuforiaRenderer();

		VideoBGCfgData config;

		public VideoBGCfgData GetVideoBackgroundConfig()
		{
			return config;
		}

		public void SetVideoBackgroundConfig(VideoBGCfgData config)
		{
			this.config = config;
		}
	}
}

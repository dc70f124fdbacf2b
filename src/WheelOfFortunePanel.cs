/*
 * Controller for the wheel screen. ViewDidDisappear resets the manager after the base call.
 * GoToCamera pushes the camera prefab, and its instantiation callback passes
 * manager.GetCurrentIndex() and path to the new camera panel before it appears.
 */
using UnityEngine;

public class WheelOfFortunePanel : ViewController
{
	public FortuneWheelManager manager;
	public string path;

	public override void ViewWillAppear ()
	{
		base.ViewWillAppear ();
	}

	public override void ViewDidAppear ()
	{
		base.ViewDidAppear ();
	}

	public override void ViewWillDisappear ()
	{
		base.ViewWillDisappear ();
	}

	public override void ViewDidDisappear ()
	{
		base.ViewDidDisappear ();
		manager.Reset();
	}

	public void GoToCamera()
	{
		NavigationController.OnGameObjectInstantiated setData = delegate(GameObject gameObject) {
			WheelOfFortuneCameraPanel cameraPanel = gameObject.GetComponent<WheelOfFortuneCameraPanel>();
			// The fields are set only if the prefab carries a WheelOfFortuneCameraPanel. That
			// panel later loads "certFinal_" + index + ".png" from this folder.
			if(cameraPanel != null)
			{
				cameraPanel.index = manager.GetCurrentIndex();
				cameraPanel.frameFolderPath = path;
			}
		};

		navigationController.PushGameObject("Prefabs/WheelOfFortuneCamera", true, (NavigationController.OnGameObjectShown)(null), setData );
	}

	public void BackToPreviousPop()
	{
		navigationController.PopGameObject(true);
	}
}

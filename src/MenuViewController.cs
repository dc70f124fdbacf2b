using UnityEngine;

/// <summary>
/// The menu (Prefabs/MenuPanel) that slides over the tab bar: one cell per screen and a camera
/// button, with the view-history and message counts the tab bar last fetched. A tap closes the menu
/// and is then announced through the static events: the tab bar, shown again, switches tabs while
/// the menu slides away, so the chosen tab gets the appear call when the slide ends.
/// </summary>
public class MenuViewController : ViewController
{
	public delegate void OnMenuCellButtonTapped(int index);
	public static event OnMenuCellButtonTapped OnMenuCellButtonTappedEvent;

	public delegate void OnMenuCameraButtonTapped();
	public static event OnMenuCameraButtonTapped OnMenuCameraButtonTappedEvent;

	public int popHistoryCount;
	public int messageCenterCount;

	public Badge popHistoryCountBadge;
	public Badge messageCenterCountBadge;

	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		popHistoryCountBadge.SetBadgeNumber(popHistoryCount);
		messageCenterCountBadge.SetBadgeNumber(messageCenterCount);
	}

	/// <summary>
	/// Cells in menu order: 0 discover, 1 friends, 2 my pops, 3 messages, 4 settings.
	/// </summary>
	public void MenuCellButtonTapped(int index)
	{
		PopGameObject();
		if (OnMenuCellButtonTappedEvent != null)
		{
			OnMenuCellButtonTappedEvent(index);
		}
	}

	public void CameraButtonTapped()
	{
		PopGameObject();
		if (OnMenuCameraButtonTappedEvent != null)
		{
			OnMenuCameraButtonTappedEvent();
		}
	}

	public void CloseButtonTapped()
	{
		PopGameObject();
	}
}

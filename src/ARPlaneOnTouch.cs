/*
 * Turns a finished touch on this object into an action chosen by the object's name: the plane
 * shows the panel's resources and removes itself and the button, while the button adds itself to
 * the panel's list.
 */
using UnityEngine;

public class ARPlaneOnTouch : MonoBehaviour 
{

	private const string PLANE_GAME_OBJECT_NAME = "ARPlane";
	private const string BUTTON_GAME_OBJECT_NAME = "ARButton";

	public GameObject ARButton;			//Reference to ARButton.
	public AugmentedRealityPanel arPanel;		//Reference to AugmentedRealityPanel.
	void Update () 
	{
		if (Input.touchCount > 0)
		{
			Touch touch = Input.GetTouch(0);
			if (touch.phase == TouchPhase.Ended)
			{
				Ray ray = Camera.main.ScreenPointToRay(Input.GetTouch(0).position);
				RaycastHit hit;				

				// Only the nearest collider along the ray counts, so another object in front
				// blocks this one.
				if (Physics.Raycast(ray, out hit))							
				{				
					if (hit.transform == this.transform) 
					{
						Debug.Log("ARPlaneOnTouch On Touch Up");
						DoAction();
					}
				}
			}
		}	
	}

	void DoAction()
	{
		
		if (transform.gameObject.name == PLANE_GAME_OBJECT_NAME) 
		{
			arPanel.ShowResources();

			Destroy (ARButton);
			Destroy (transform.gameObject);
		} else if (transform.gameObject.name == BUTTON_GAME_OBJECT_NAME) {
			arPanel.AddItemToList(transform.gameObject);
		}	

	}

}

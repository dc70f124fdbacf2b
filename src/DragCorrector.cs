using UnityEngine;
using UnityEngine.EventSystems;

public class DragCorrector : MonoBehaviour {

	public int dragTH;
	public int baseTH = 6; // Note that I'm setting an arbitrary base threshold of 6 pixels
	public int basePPI = 210; // Note that I'm setting an arbitrary base PPI of 210

	void  Start (){
		// Calculate an appropriate pixel drag threshold for the screen we're running on
		dragTH = baseTH * ((int)Screen.dpi) / basePPI;
		EventSystem es = GetComponent<EventSystem>();
		if(es != null)
		{
			es.pixelDragThreshold = dragTH;
			Debug.Log( "Drag threshold corrected to  " + dragTH);
		}
	}
}

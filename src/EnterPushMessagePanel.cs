/*
 * OK with non-empty text and Cancel both pop this view off the navigation controller; with empty
 * text, OK leaves it open.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnterPushMessagePanel : ViewController {
	
	public string popActionID ;
	public InputField inputField ;
	
	public void sendPushNotification () {
		
		if ( inputField.text.Length > 0 ){
			OnCancelClicked() ;
		}
		

	}
	
	public void OnCancelClicked(){
		Debug.Log ("Cancel");
		navigationController.PopGameObject(true) ;
	}
	
	
	public void OnOKClicked(){
		sendPushNotification() ;
	}
}

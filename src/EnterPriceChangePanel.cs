/*
 * Sends the typed price as a "price" entry to Main's server update for purchasableItemID; the
 * panel destroys itself when that update calls back, or at once on cancel.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class EnterPriceChangePanel : MonoBehaviour {

	public string purchasableItemID ;
	public InputField inputField ;

	public void changePrice () {
		
		// Empty input does nothing and leaves the panel open.
		if ( inputField.text.Length > 0 ){
			Hashtable h = new Hashtable() ;
			h.Add("price", inputField.text ) ;
			
			
			
			Main main = Camera.main.GetComponent<Main>() ;
			Debug.Log ("Price change") ;
			main.UpdatePurchasableItemFromServer( purchasableItemID , h , delegate {
			                                        OnCancelClicked() ;
			});
		}
	}

	public void OnCancelClicked(){
		Debug.Log ("Cancel");
		Destroy(this.gameObject);
	}


	public void OnOKClicked(){
		changePrice() ;
	}
}

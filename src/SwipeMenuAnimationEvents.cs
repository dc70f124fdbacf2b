/*
 * Exposes two handlers that only log a message, one for each animation end.
 */
using UnityEngine;

public class SwipeMenuAnimationEvents : MonoBehaviour {

	public void OnShowAnimationEnd() {
		Debug.Log("On show animation end");
	}

	public void OnHideAnimationEnd() {
		Debug.Log("On hide animation end");
	}
}

/*
 * Unity behaviour whose Start and Update callbacks do nothing.
 */
using UnityEngine;

public class InterestedCellPre : MonoBehaviour {

	void Start () {
	
	}
	
	void Update () {
	}
}

/*
 * Groups a button with two image-and-label pairs for other code to set.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ActionButton : MonoBehaviour
{
	public Button button;
	public Image actionImage1;
	public Text actionLabel1;
	public Image actionImage2;
	public Text actionLabel2;
}

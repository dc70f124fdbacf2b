/*
 * Holds one tutorial page's image and sets its sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutorialPage : MonoBehaviour {
	public Image screenImage;
	public void SetScreenImageSprite(Sprite sprite){
		screenImage.sprite = sprite;
	}
}

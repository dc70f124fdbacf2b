using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Two-state button art, e.g. the torch inside the flash button: setting IsOn swaps the image to
/// the on or off sprite.
/// </summary>
public class SPToggle : MonoBehaviour
{
	public Image image;
	public Sprite onSprite;
	public Sprite offSprite;

	private bool _isOn;

	public bool IsOn
	{
		get { return _isOn; }
		set
		{
			_isOn = value;
			image.sprite = value ? onSprite : offSprite;
		}
	}
}

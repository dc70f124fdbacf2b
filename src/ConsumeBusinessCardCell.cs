/*
 * A table view cell holding a localized title and a value text.
 */
using UnityEngine;
using UnityEngine.UI;
using Prinovio;

public class ConsumeBusinessCardCell : TableViewCell
{
	public LocalizedText titleLocalizedText = null;
	public Text valueText = null;
}

/*
 * Shows a scrollbar's 0 to 1 value as a whole number from 0 to 10.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Examples
{	
	public class AmountSlider : MonoBehaviour
	{
		public Text AmountLabel;
		public Scrollbar AmountScrollBar;
		
		
		void Start ()
		{
		
		}
		

		void Update ()
		{
		
		}
		
		public void OnScrollValueChanged (float value)
		{
			// Reads the scrollbar rather than the parameter. For example, 0.57 becomes 5.7, which
			// truncates to 5.
			var amount = (int)(AmountScrollBar.value*10);
			AmountLabel.text = amount.ToString();
		}
	}

}

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace Endgame
{
	/// 
	/// Button that raises an extra event when the pointer is pressed on it.
	/// 
	public class CustomButton : Button
	{
		// 
		// This function is called when the pointer is pressed on the button.
		// 
		public override void OnPointerDown (PointerEventData eventData)
		{    
			// The base call runs first so the normal press state is applied before the extra event
			// fires.
			base.OnPointerDown(eventData);

			if (onPointerDown != null)
			{
				onPointerDown.Invoke();
			}
		}

		/// <summary>
		/// This is an auto-property and stays null until assigned in code, hence the null check.
		/// </summary>
		public PointerDownEvent onPointerDown { get; set; }

		[System.Serializable]
		public class PointerDownEvent : UnityEvent { }

	}
}

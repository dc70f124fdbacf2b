/*
 * Keeps keyboard or gamepad navigation inside an owning ListView. Up and down stay on this
 * selectable while the list can still move its selection, and focus changes are forwarded to the
 * owner.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Endgame
{
	internal class CustomSelectable : Selectable
	{
		public ListView Owner;
		
		/// <summary>
		/// Returns itself unless the owner is missing or uninitialised, the list is empty, or the
		/// first item is selected; only then does normal Unity navigation pick the next control.
		/// </summary>
		public override Selectable FindSelectableOnUp()
		{
			bool flag = true;
			if (this.Owner != null && this.Owner.Initialised)
			{
				flag = false;
				if (this.Owner.Items.Count == 0 || this.Owner.IsFirstItemSelected)
				{
					flag = true;
				}
			}
			Selectable result = this;
			if (flag)
			{
				result = base.FindSelectableOnUp();
			}
			return result;
		}
		
		public override Selectable FindSelectableOnDown()
		{
			bool flag = true;
			if (this.Owner != null && this.Owner.Initialised)
			{
				flag = false;
				if (this.Owner.Items.Count == 0 || this.Owner.IsLastItemSelected)
				{
					flag = true;
				}
			}
			Selectable result = this;
			if (flag)
			{
				result = base.FindSelectableOnDown();
			}
			return result;
		}
		
		
		public override void OnSelect(BaseEventData eventData)
		{
			if (this.Owner != null)
			{
				this.Owner.OnSelect(true);
			}
		}
		
		
		public override void OnDeselect(BaseEventData eventData)
		{
			if (this.Owner != null)
			{
				this.Owner.OnSelect(false);
			}
		}
	}
}

/*
 * A table row for one brand, holding UI references and its row index; ButtonTapped passes the cell
 * to any handler in onButtonTappedDelegate.
 */
using UnityEngine;
using UnityEngine.UI;
using Prinovio;

namespace RensaVex.WhackAMole.Player
{
    public class BrandCell : TableViewCell
    {
        public OnButtonTapped onButtonTappedDelegate;
        public int row;

        public Image header;

        public Text CompanyName;

        public Image CompanyHeader;

        public Text HintText;
        public Text DiscountText;

        public delegate void OnButtonTapped(BrandCell cell);

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void ButtonTapped()
        {
            //call the delegate

            if (onButtonTappedDelegate != null)
                onButtonTappedDelegate(this);
        }
    }
}

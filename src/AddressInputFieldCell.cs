/*
 * Input field cell that forwards its location-button tap to an optional delegate, passing itself
 * so the owner can tell which cell was tapped.
 */
using UnityEngine;
using UnityEngine.UI;

public class AddressInputFieldCell : InputFieldCell
{
    public delegate void OnAddressInputFieldCellLocationButtonTapped(AddressInputFieldCell cell);
    public OnAddressInputFieldCellLocationButtonTapped onLocationButtonTappedDelegate;    

    public void LocationButtonTapped()
    {
        if (onLocationButtonTappedDelegate != null) {
            onLocationButtonTappedDelegate(this);
        }
    }
}

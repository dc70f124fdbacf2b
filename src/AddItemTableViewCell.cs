/*
 * Table cell that forwards its add-button tap to an optional delegate, passing itself so the owner
 * can tell which cell was tapped.
 */
using UnityEngine;
using UnityEngine.UI;

public class AddItemTableViewCell : Prinovio.TableViewCell {

    public delegate void OnAddItemTableViewCellAddButtonTapped(AddItemTableViewCell cell);
    public OnAddItemTableViewCellAddButtonTapped onAddButtonTappedDelegate;

    public void AddButtonTapped()
    {
        if (onAddButtonTappedDelegate != null) {
            onAddButtonTappedDelegate(this);
        }
    }
}

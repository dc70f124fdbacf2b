using System;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Used to notify listeners about selection updates on TagItem.
/// </summary>
public interface ITagItemStateChanged
{
    /// <summary>
    /// Wire this method up in TagItem to be notified about selection state changes.
    /// </summary>
    /// <param name="index">Index of TagItem.</param>
    /// <param name="selected">New selection state.</param>
    void OnTagItemSelected(int index, bool selected);
}

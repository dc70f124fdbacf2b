/*
 * Table row holding several gallery sub-cells. On Start it subscribes to each sub-cell's tap and
 * reports the tap to the owner with the sub-cell's position. RefreshCellContentFromItem fills the
 * sub-cells from one row's list of items.
 */
using Prinovio;
using System.Collections.Generic;

public class GalleryCell : TableViewCell
{
    public delegate void OnSubCellTapped(GalleryCell cell, int index);



    public OnSubCellTapped onSubCellTappedDelegate;
    public List<GallerySubCell> subCells;

    public int row;
    public int index;
    // Use this for initialization
    void Start ()
    {
        for(int i = 0; i < subCells.Count; i++)
        {
            subCells[i].onTappedDelegate += new GallerySubCell.OnTapped(OnGallerySubCellTapped);
        }
	}


    public void OnGallerySubCellTapped(GallerySubCell cell)
    {
        if (onSubCellTappedDelegate != null)
        {
            onSubCellTappedDelegate(this, subCells.IndexOf(cell));
        }
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void RefreshCellContentFromItem(object theList, int theRow)
    {
        if (theList == null)
            return;
        // theList must be a List<object> of GalleryItem, or the casts throw. Example: with four
        // sub-cells and two items, the first two are filled and the last two hidden.
        List<object> formattedArray = (List<object>)theList;
        row = theRow;

        for (int i = 0; i < subCells.Count; i++)
        {
            GallerySubCell subCell = subCells[i];
            if (i < formattedArray.Count)
            {
                subCell.gameObject.SetActive(true);

                GalleryItem item = (GalleryItem)formattedArray[i];

                subCell.RefreshCellContentFromItem(item);
            }
            else
            {
                subCell.gameObject.SetActive(false);
            }
        }
    }

}

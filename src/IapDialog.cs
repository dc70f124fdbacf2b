/*
 * Presents a sliding product-picker dialog backed by a TableView. The dialog acts as the table's
 * data source, building one IAPCell per product plus an optional load-more row. It keeps at most
 * one cell selected and reports the chosen product through ProductSelected when OK is pressed.
 * Assigning Products flags a reload, which runs at the end of the frame in which Show is called
 * and also sizes the dialog to its rows. Hide tweens the dialog away and destroys the object when
 * the animation ends.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Prinovio;

public class IapDialog : ViewController, ITableViewDataSource
{
    public delegate void OnProductSelected(PopProduct product);
    const float kReloadYOffset = -150;
    const float kAnimationTime = 0.35f;
    
    public RectTransform dialogRectTransform;
    public RectTransform bottomBarRectTransform;
    public Image backgroundImage;
    
    protected bool mDidTriggerSlideToReload;
    protected int mNumInstancesCreated;
    
    public LoadMoreCell loadMoreCellPrefab;
    protected TableViewStates mTableViewStates;
	protected TableView mTableView;
	
    public IAPCell cellPrefab;
    public event OnProductSelected ProductSelected;
    protected List<PopProduct> mProducts;
    protected bool mNeedsReloadData;
    protected IAPCell mSelectedCell;

    public List<PopProduct> Products
    {
        get { return mProducts; }
        set
        {
            mProducts = value;
            NeedsReloadData = true;
        }
    }
    
    protected TableView Table
    {
        get { return mTableView; }
    }

    protected TableViewStates TableStates
    {
        get { return mTableViewStates; }
    }

    protected bool NeedsReloadData
    {
        get { return mNeedsReloadData; }
        set { mNeedsReloadData = value; }
    }

    protected IAPCell SelectedCell
    {
        get { return mSelectedCell; }
    }
    
    void Awake()
	{
        // Drawn last among its siblings so it renders above them.
        gameObject.transform.SetAsLastSibling();
        mTableView = GetComponentInChildren<TableView>();
		if (Table != null)
		{
			Table.dataSource = this;
			Table.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
			Table.onScrollYChanged.AddListener(TableViewScrollYChanged);
		}

		mNumInstancesCreated = 0;
        mTableViewStates = new TableViewStates();
    }

    IEnumerator ReloadData()
    {
        yield return new WaitForEndOfFrame();
        
        if (Table != null && NeedsReloadData)
        {
            Table.ReloadData();
            
            var count = Products == null ? 0 : Products.Count;
            // Height is rows times the cell prefab height, plus the bottom bar, plus spacing
            // between rows; 3 products, 120-high cells, a 200 bar and 10 spacing give 360 + 200 +
            // 20 = 580.
            var totalHeight = count * (cellPrefab.transform as RectTransform).rect.height + bottomBarRectTransform.rect.height;
            if (count > 0)
            {
                totalHeight += (count - 1) * Table.GetComponentInChildren<VerticalLayoutGroup>().spacing;
            }
            dialogRectTransform.sizeDelta = new Vector2(dialogRectTransform.sizeDelta.x, totalHeight);
        }
    }

    private void SlideIn()
    {
        // The reload coroutine waits for end of frame, so the height read below is the dialog's
        // size before this reload resizes it.
        StartCoroutine(ReloadData());

        var dialogRect = GetComponent<RectTransform>();
        var height = dialogRectTransform.rect.height;
        // Starts the dialog one full height below its resting place so the move tween brings it up
        // to 0.
        dialogRectTransform.anchoredPosition = new Vector2(dialogRect.anchoredPosition.x, -height);
        backgroundImage.color = new Color(backgroundImage.color.r, backgroundImage.color.g, backgroundImage.color.b, 0);

        LeanTween.alpha(dialogRect, 0.4f, kAnimationTime);
        LeanTween.move(dialogRectTransform, new Vector2(0, 0), kAnimationTime);
    }

    private void SlideOut()
    {
        var dialogRect = GetComponent<RectTransform>();
        LeanTween.alpha(dialogRect, 0.0f, kAnimationTime);
        LeanTween.move(dialogRectTransform, new Vector2(0, -dialogRectTransform.rect.height), kAnimationTime);
        // Destruction waits the same duration as the tweens so they can finish.
        StartCoroutine(DestroyAfterAnimation(kAnimationTime));
    }

    IEnumerator DestroyAfterAnimation(float duration)
    {
        yield return new WaitForSeconds(duration);
        Destroy(gameObject);
    }

    public void Show()
    {
        SlideIn();
    }

    public void Hide()
    {
        SlideOut();
    }

    public void OnOkClicked()
    {
        PopProduct product = null;
        if (SelectedCell != null && SelectedCell.Product != null)
        {
            product = SelectedCell.Product;
        }
        
        // Without a selected product nothing is raised, but the dialog still hides.
        if (ProductSelected != null && product != null)
        {
            ProductSelected(product);
        }
        
        Hide();
    }

    #region ITableViewDataSource Impls

    public int GetNumberOfRowsForTableView(TableView tableView)
    {
        // The extra load-more row appears only when there are products, more than one page, and
        // the current page is before the last.
        if (Products.Count > 0 && TableStates.numberOfPages > 1 && TableStates.currentPage < TableStates.numberOfPages - 1)
        {
            return Products.Count + 1;
        }
        
        return Products.Count;
    }

    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
        // The row whose index equals Products.Count is the load-more row, but only while pages
        // remain.
        if (TableStates.currentPage < TableStates.numberOfPages - 1 && row == Products.Count)
        {
            var rect = (loadMoreCellPrefab.transform as RectTransform).rect;
            return rect.height;
        }
        else
        {
            return (cellPrefab.transform as RectTransform).rect.height;
        }
    }

    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        TableViewCell cell = null;
        if (TableStates.currentPage < TableStates.numberOfPages - 1 && row == Products.Count)
        {
            var loadMoreCell = tableView.GetReusableCell(loadMoreCellPrefab.reuseIdentifier) as LoadMoreCell;
            if (loadMoreCell == null)
            {
                loadMoreCell = Instantiate(loadMoreCellPrefab);
                loadMoreCell.name = "LoadMoreCell";
            }

            cell = loadMoreCell as TableViewCell;
        }
        else
        {
            IAPCell iapCell = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as IAPCell;
            if (iapCell == null)
            {
                iapCell = Instantiate(cellPrefab);
                // Only newly created instances are named, numbered from 1.
                iapCell.name = "VisibleCounterCellInstance_" + (++mNumInstancesCreated);
            }
            
            // The handler is subscribed before Selected is reset, so resetting a reused cell that
            // was the selected one clears mSelectedCell through OnCellSelectionChanged.
            iapCell.SelectionChanged += OnCellSelectionChanged;

            iapCell.Product = Products[row];
            iapCell.Selected = false;
            cell = iapCell as TableViewCell;
        }
        
        return cell;
    }

    public void OnCellSelectionChanged(IAPCell cell)
    {
        if (cell != null)
        {
            // Keeps single selection. Deselecting the held cell clears it. Selecting another cell
            // first deselects the old one, which re-enters this method and sets mSelectedCell to
            // null before the new cell is stored. Deselecting a cell that is not held changes
            // nothing.
            if (object.ReferenceEquals(mSelectedCell, cell))
            {
                mSelectedCell = cell.Selected ? cell : null;
            }
            else
            {
                if (mSelectedCell != null && cell.Selected)
                {
                    mSelectedCell.Selected = false;
                    mSelectedCell = cell;
                }
                else if (cell.Selected)
                {
                    mSelectedCell = cell;
                }
            }
        }
    }
    #endregion
    
    #region TableView Event Handlers

    public void TableViewCellVisibilityChanged(int row, bool isVisible)
    {
        var cell = Table.GetCellAtRow(row);
        if (cell != null)
        {
            var type = cell.GetType();
            // This is an exact type match, so a subclass of LoadMoreCell would not count as the
            // load-more row.
            if (type == typeof(LoadMoreCell))
            {
                if (isVisible)
                {
                    ((LoadMoreCell)cell).NotifyBecameVisible();
                    // isLoading blocks repeat requests while the row stays visible, and nextPage
                    // records the page to fetch.
                    if (!TableStates.isLoading && TableStates.currentPage != TableStates.numberOfPages - 1)
                    {
                        TableStates.isLoading = true;
                        TableStates.nextPage = TableStates.currentPage + 1;
                    }
                }
                else
                {
                    ((LoadMoreCell)cell).NotifyBecameInvisible();
                }
            }
        }
    }

    public void TableViewScrollYChanged(float yPos)
    {
        if (Table != null)
        {
            if (!mDidTriggerSlideToReload || Mathf.Round(Table.scrollY) != 0f)
            {
                if (Table.scrollY < kReloadYOffset && !mDidTriggerSlideToReload)
                {
                }
            }
        }
    }
    #endregion
}

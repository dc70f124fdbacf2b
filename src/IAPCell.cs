/*
 * A selectable table cell that shows one product's title and formatted price. It swaps a check
 * sprite on selection and raises SelectionChanged so its owner can track selection.
 */
using UnityEngine;
using UnityEngine.UI;
using Prinovio;

public class IAPCell : TableViewCell
{
	public Text MainText;
	public Image ButtonImage;

	public delegate void OnSelectionChanged(IAPCell cell);
	protected PopProduct mProduct;
	protected Sprite mSpriteUnchecked;
    protected Sprite mSpriteChecked;
	protected bool mSelected;


	public event OnSelectionChanged SelectionChanged;

	public bool Selected 
	{
		get { return mSelected; }
		set {
			mSelected = value;
			// Runs on every assignment, even an unchanged value, so listeners hear each set.
			OnSelectChanged();
		}
	}
	public PopProduct Product 
	{
		get { return mProduct; }
		set {
			mProduct = value;
			OnProductChanged();
		}
	}

    protected void Awake()
    {
        // These sprites must be loaded before any selection change, since OnSelectChanged assigns
        // them.
        mSpriteUnchecked = Resources.Load<Sprite>("Graphics/cny/@3x/btn-check");
        mSpriteChecked = Resources.Load<Sprite>("Graphics/cny/@3x/btn-checked");
    }

	public void OnButtonClicked()
	{
		Selected = !Selected;
	}

	protected void OnProductChanged()
	{
		var title = string.Empty;
		if (Product != null)
		{
			title = Product.Title + " - " + Product.FormattedPrice;
		}

		MainText.text = title;
	}

	protected void OnSelectChanged()
	{
		var image = !Selected ? mSpriteUnchecked : mSpriteChecked;
		ButtonImage.sprite = image;

		if (SelectionChanged != null)
		{
			SelectionChanged(this);
		}
	}
}

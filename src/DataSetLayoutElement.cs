/*
 * A UI list element that shows a dataset's thumbnail, fetches the thumbnail when a dataset is set
 * or the element is enabled, and reports taps through a delegate.
 */
using UnityEngine;
using UnityEngine.UI;

public class DataSetLayoutElement : MonoBehaviour
{
	public delegate bool DataSetLayoutElementButtonTapped(DataSetLayoutElement element);

	public Image dataSetImage;

	public Image activationImage;

	public WebImageBehaviour webImage;

	private ScanModeDatasets _dataset;

	public DataSetLayoutElementButtonTapped onButtonTappedDelegate;

	public int Index { get; set; }

	public ScanModeDatasets Dataset
	{
		get
		{
			return _dataset;
		}
		set
		{
			_dataset = value;
			// Setting a dataset runs the download check at once, so an already enabled element
			// fetches its thumbnail without waiting for OnEnable.
			DownloadImageIfNecessary();
		}
	}

	private void OnEnable()
	{
		DownloadImageIfNecessary();
	}

	private void DownloadImageIfNecessary()
	{
		// No fetch happens once dataSetImage has a sprite, so re-enabling does not download again.
		// dataSetImage must be assigned, because its sprite is read whenever a dataset and
		// webImage exist.
		if (_dataset != null && webImage != null && dataSetImage.sprite == null)
		{
			webImage.DownloadImage(_dataset.icon_url, "/dataset_thumbnails/", null);
		}
	}

	public void ButtonTapped()
	{
		if (onButtonTappedDelegate != null && onButtonTappedDelegate(this))
		{
		}
	}

	public void SetActivationSprite(Sprite sprite)
	{
		activationImage.sprite = sprite;
	}
}

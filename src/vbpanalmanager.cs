/*
 * Lists the current user's favourited AR file contents for the pop held by the parent
 * AugmentedRealityPanel and lets a row remove its favourite. vbPanalManager requests the
 * favourites on Start and becomes the TableView's data source only after the response arrives. It
 * builds vbCell rows whose textures come from the panel's planeTexture2DList. Tapping a cell sends
 * a DELETE and, on success, drops that row and reloads the table.
 */
using UnityEngine;
using System.Collections.Generic;
using LitJson;
using BestHTTP;
using Prinovio;
using UnityEngine.UI;


public class vbCell : TableViewCell
{
	public int row;

	public Image header;

	public Texture2D thisTexture;

	public delegate void OnButtonTapped(vbCell cell);
	/// <summary>
	/// Set once by vbPanalManager when the cell is created; ButtonTapped calls it with this cell.
	/// </summary>
	public OnButtonTapped onButtonTappedDelegate;

	public arFileContent arFileContentObject;

	public void ButtonTapped()
	{
		if (onButtonTappedDelegate != null)
		{
			onButtonTappedDelegate(this);
		}
	}

	public void AssignImage()
	{
		if (thisTexture != null)
		{
			// A null texture leaves the header's current sprite unchanged.
			header.sprite = Texture2DToSprite(thisTexture);
		}
	}

	Sprite Texture2DToSprite(Texture2D texture)
	{
		if (texture != null)
		{
			Rect rect = new Rect(0, 0, texture.width, texture.height);
			// The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
			return Sprite.Create(texture, rect, new Vector2(.5f, .5f), 100);
		}
		else
		{
			return null;
		}
	}
}

public class vbPanalManager : MonoBehaviour 
	,ITableViewDataSource
{
	public List<arFileContent> arFileContentList = new List<arFileContent>();

	public TableView tableView;
	public vbCell m_cellPrefab;

	private AugmentedRealityPanel augmentedRealityPanelManger;

	// Use this for initialization
	void Start () 
	{
		LoadingTable();
	}
	
	public void LoadingTable()
	{
		augmentedRealityPanelManger = GetComponentInParent<AugmentedRealityPanel>();
		GetListInformation();
	}

	void GetListInformation()
	{
		// Filters by the stored username and a comma-joined list of the panel's content ids; ids 3
		// and 7 give "ar_file_content[in]=3,7".
		string url = string.Format("https://api.photoshare.example/cynero/user_favoured_ar_file_contents?user={0}&ar_file_content[in]={1}",
			PlayerPrefs.GetString("username"),
			string.Join(",", augmentedRealityPanelManger.popContentList.ConvertAll(x => x.ar_file_content_id).ToArray())
		);

		RestStore.Instance.SendJSONRequest(url, HTTPMethods.Get, null, null,
			(request, response) =>
			{
				var main = GameObject.FindObjectOfType<Main>();
				if (main.HandleRequestError(request, response, true))
				{
					arFileContentList = JsonMapper.ToObject<List<arFileContent>>(response.DataAsText);
					// The data source is assigned only after the list arrives, so the table asks
					// for rows only once they exist.
					tableView.dataSource = this;
					tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);
				}
			}, 0, true
		);
	}
		
	public int GetNumberOfRowsForTableView (TableView tableView)
	{
		return arFileContentList.Count;
	}

	public float GetHeightForRowInTableView (TableView tableView, int row)
	{
		// Every row takes the height of the prefab's RectTransform.
		return ((RectTransform)m_cellPrefab.transform).rect.height;
	}

	public TableViewCell GetCellForRowInTableView (TableView tableView, int row)
	{
		vbCell cell = tableView.GetReusableCell(m_cellPrefab.reuseIdentifier) as vbCell;
		if (cell == null)
		{
			cell = Instantiate(m_cellPrefab);
			cell.name = "CellInstance";
			// The handler is attached only when a cell is created, so a reused cell is not
			// subscribed twice.
			cell.onButtonTappedDelegate += HandleOnButtonTapped;
		}

		cell.row = row;

		if (row < arFileContentList.Count) {
			arFileContent arFileContentObject = arFileContentList[row];
			cell.arFileContentObject = arFileContentObject;
			// Each favourite (only this pop's are listed) is matched to its pop content by id, and
			// the texture by that content's marker name.
			PopContent arPopcontent =  augmentedRealityPanelManger.popContentList.Find(x => x.ar_file_content_id == arFileContentObject.ar_file_content);
			// The texture whose name equals that content's marker_name becomes the row's image.
			Texture2D planTexture = augmentedRealityPanelManger.planeTexture2DList.Find(x=>x.name == arPopcontent.marker_name);
			cell.thisTexture = planTexture;
			cell.AssignImage();
		}
		return cell;
	}

	public void TableViewCellVisibilityChanged (int row, bool isVisible)
	{
		if (isVisible)
		{
			vbCell currentCell = (vbCell)tableView.GetCellAtRow(row);
		}
	}

	void HandleOnButtonTapped (vbCell cell)
	{
		arFileContent arFileContentObject = cell.arFileContentObject;

		string url = string.Format("https://api.photoshare.example/cynero/user_favoured_ar_file_contents?user_favoured_ar_file_content_id={0}",
			arFileContentObject.user_favoured_ar_file_content_id);

		RestStore.Instance.SendJSONRequest(url, HTTPMethods.Delete, null, null,
			(request, response) =>
			{
				var main = GameObject.FindObjectOfType<Main>();
				if (main.HandleRequestError(request, response, true))
				{
					// Removes the entry at the cell's row as it stands when the response arrives,
					// then rebuilds the table from the shortened list.
					arFileContentList.RemoveAt(cell.row);
					tableView.ReloadData();
				}
			}, 0, true
		);
	}
}

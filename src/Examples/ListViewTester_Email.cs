/*
 * Demo controller for an Endgame ListView. On Start it adds one untitled column and hooks
 * ColumnClick; on request it adds ten sample rows, and UI buttons remove the selected row, toggle
 * colors, and switch header clicks between sorting and width cycling. Start must run before any
 * header click, because AddColumns creates the per-column width state array. Each color toggle
 * compares the current color with a default captured in Start, so those captured values decide
 * which branch every click takes.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

namespace Examples
{
	public class ListViewTester_Email : MonoBehaviour
	{
		/// <summary>
		/// Number of preset widths a header click cycles through; it sizes columnWidths and is the
		/// wrap point for each column's state.
		/// </summary>
		private const int columnWidthCount = 3;
		private int[] columnWidths = new int[columnWidthCount];
		private bool clickingAColumnSorts = true;
		
		public Endgame.ListView ListView;
		/// <summary>
		/// Per-column index into columnWidths, created by AddColumns with one slot per column.
		/// </summary>
		private int[] columnWidthStates;
		private UnityEngine.UI.Button insertItemAtCurrentPositionButton;
		private UnityEngine.UI.Button removeItemAtCurrentPositionButton;
		private UnityEngine.UI.Button toggleColumnClickModeButton;
		private UnityEngine.UI.Button changeItemBackgroundColorButton;
		private UnityEngine.UI.Button changeItemTextColorButton;
		private UnityEngine.UI.Button changeControlBackgroundColorButton;
		private int itemAddedCount;
		private int itemInsertedCount;
		/// <summary>
		/// Transparent black; an item whose BackColor equals this counts as uncoloured.
		/// </summary>
		private UnityEngine.Color defaultItemBackgroundColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
		private UnityEngine.Color defaultControlBackgroundColor;
		private UnityEngine.Color defaultItemTextColor;
		private UnityEngine.Color spotifyGreen = new UnityEngine.Color(0.5f, 0.72f, 0.01f);
		private UnityEngine.Color spotifyRed = new UnityEngine.Color(0.68f, 0.27f, 0.27f);
		int previousMinsAgo = 0;
		
		private int columnCount {
			get{ return ListView.Columns.Count;}
		}

		public void Awake()
		{
			
		}
        // Use this for initialization
        public void Start ()
        {
			AddColumns();
			ListView.ColumnClick += OnColumnClick;
			// Presets cycled by header clicks in width mode: state 0 gives 100, state 1 gives -1
			// and state 2 gives -2, each passed to the column as it is.
			columnWidths[0] = 100;
			columnWidths[1] = -1;
			columnWidths[2] = -2;
			int columnZeroWidthStateIndex;
			
			for(columnZeroWidthStateIndex = 0; columnZeroWidthStateIndex < columnCount; columnZeroWidthStateIndex++)
			{
				columnWidthStates[columnZeroWidthStateIndex] = 0;
			}
			int width = 0;
			GameObject g = ListView.gameObject;
			if(g != null)
			{
				RectTransform rectTransform = g.GetComponent<RectTransform>();
				if(rectTransform != null)
				{
					// Column 0 is sized to the ListView's sizeDelta.x truncated to an int, and
					// stays 0 when no RectTransform is found.
					width = (int)rectTransform.sizeDelta.x;
				}
				
			}
			
			ListView.Columns[0].Width = width;
			
			
			// Captured after setup so the toggle handlers can tell the default colors from the
			// alternate ones.
			defaultControlBackgroundColor = ListView.BackColor;
			defaultItemTextColor = ListView.ForeColor;
		}
		
		// Private Method
		private void OnColumnClick(System.Object sender, Endgame.ListView.ColumnClickEventArgs e)
		{
			// In sort mode each click assigns a new comparer for the clicked column; otherwise
			// that column's width advances one preset.
			if(this.clickingAColumnSorts)
			{
				var listView = (Endgame.ListView)sender;
				listView.ListViewItemSorter = new ListViewItemComparer(e.Column);
			}
			else
			{
				IncrementColumnWidthState(e.Column);
			}
			
		}
		
		// Private Method
		private void IncrementColumnWidthState(int columnIndex)
		{
			int columnWidth;
			
			// Example: state 2 becomes 3, reaches columnWidthCount and wraps to 0, so the column
			// gets width 100.
			this.columnWidthStates[columnIndex]++;
			if(columnWidthStates[columnIndex] >= columnWidthCount)
			{
				columnWidthStates[columnIndex] = 0;
			}
			
			columnWidth = columnWidths[columnWidthStates[columnIndex]];
			ListView.Columns[columnIndex].Width = columnWidth;
		}
		
		// Update is called once per frame
		public void Update ()
		{
			bool selectedItemsExist = false;
			
			if(ListView != null)
			{
				if(ListView.SelectedIndices.Count > 0)
				{
					selectedItemsExist = true;
					
				}
			}
		}

		public void OnAddNewItemButtonClicked()
		{
		}
		
		public void OnInsertItemAtCurrentPositionButtonClicked()
		{
		}
		
		public void OnRemoveItemAtCurrentPositionButtonClicked()
		{
			int deletionPosition;
			
			// Only the first selected index is removed; nothing happens when no row is selected.
			if(ListView.SelectedIndices.Count > 0)
			{
				deletionPosition = ListView.SelectedIndices[0];
				ListView.Items.RemoveAt(deletionPosition);
			}
		}
		
		/// <summary>
		/// Flips the header click mode and, when the toggle button reference is set, writes the new
		/// mode into its child Text.
		/// </summary>
		public void OnToggleColumnClickModeButtonClicked()
		{
			var buttonText = String.Empty;
			
			if(clickingAColumnSorts)
			{
				clickingAColumnSorts = false;
				buttonText = @"Clicking a column header will change its width (click here to change)"; 
			}
			else
			{
				clickingAColumnSorts = true;
				buttonText = @"Clicking a column header will sort (click here to change)";
			}
			
			if(toggleColumnClickModeButton != null)
			{
				toggleColumnClickModeButton.GetComponentInChildren<Text>().text = buttonText;
			}
		}
		
		public void OnChangeItemBackgroundColorButtonClicked()
		{
			Endgame.ListViewItem item;
			
			// Does nothing when no item is selected.
			if(ListView.SelectedIndices.Count == 0)
			{
				return;
			}
			item = ListView.SelectedItems[0];
			
			// Any non-default color switches back to the default, so repeated clicks alternate
			// between red and the default background.
			if(item.BackColor == defaultItemBackgroundColor)
			{
				SetAllSubItemsBackgroundColor(item, spotifyRed);
			}
			else
			{
				SetAllSubItemsBackgroundColor(item, defaultItemBackgroundColor);
			}
		}
		
		public void OnChangeItemTextColorButtonClicked()
		{
			Endgame.ListViewItem item;
			
			if(ListView.SelectedIndices.Count == 0)
			{
				return;
			}
			item = ListView.SelectedItems[0];
			
			// Same toggle as the background handler, between cyan and the text color read from the
			// ListView in Start.
			if(item.ForeColor == defaultItemTextColor)
			{
				SetAllSubItemsTextColor(item, Color.cyan);
			}
			else
			{
				SetAllSubItemsTextColor(item, defaultItemTextColor);
			}
			
		}
		
		// Private method
		private void SetAllSubItemsBackgroundColor(Endgame.ListViewItem item, Color color)
		{
			item.BackColor = color;
			
			// Subitems are colored too, so the whole row changes and not only the item's own cell.
			foreach(Endgame.ListViewItem.ListViewSubItem subItem in item.SubItems)
			{
				subItem.BackColor = color;
			}
		}
		
		// Private method
		private void SetAllSubItemsTextColor(Endgame.ListViewItem item, Color color)
		{
			item.ForeColor = color;
			
			foreach(Endgame.ListViewItem.ListViewSubItem subItem in item.SubItems)
			{
				subItem.ForeColor = color;
			}
		}
		
		public void OnChangeControlBackgroundColorButtonClicked()
		{
			if(ListView.BackColor == defaultControlBackgroundColor)
			{
				ListView.BackColor = spotifyGreen;
			}
			else
			{
				ListView.BackColor = defaultControlBackgroundColor;
			}
		}
		
		public void publicAddTestData()
		{
			AddTestData();
		}
		
		private void AddColumns()
		{
			if(ListView != null)
			{
				// Layout is suspended around the column add and resumed after columnWidthStates
				// has been sized from the new column count.
				ListView.SuspendLayout();
				Endgame.ColumnHeader column = new Endgame.ColumnHeader();
				// Ceritainly we want to discard column header
				column.Text = string.Empty;
				ListView.Columns.Add(column);
				
				columnWidthStates = new int[columnCount];
				ListView.ResumeLayout();
			}
		}

		public void SuspendLayout()
		{
			if(ListView != null)
			{
				ListView.SuspendLayout();
			}
		}
		public void ResumeLayout()
		{
			if(ListView != null)
			{
				ListView.ResumeLayout();
			}
		}

		private void AddTestData()
		{
			if(ListView != null)
			{
				ListView.SuspendLayout();
				// Each sample row has an empty first value and differs only in its fourth value,
				// from 3 to 12.
				AddListViewItem(string.Empty, "1", "2", "3", "1", null);
				AddListViewItem(string.Empty, "1", "2", "4", "1", null);
				AddListViewItem(string.Empty, "1", "2", "5", "1", null);
				AddListViewItem(string.Empty, "1", "2", "6", "1", null);
				AddListViewItem(string.Empty, "1", "2", "7", "1", null);
				AddListViewItem(string.Empty, "1", "2", "8", "1", null);
				AddListViewItem(string.Empty, "1", "2", "9", "1", null);
				AddListViewItem(string.Empty, "1", "2", "10", "1", null);
				AddListViewItem(string.Empty, "1", "2", "11", "1", null);
				AddListViewItem(string.Empty, "1", "2", "12", "1", null);
				ListView.ResumeLayout();
			}
		}
		
		private string GetPrettyFileSizeTextFromInteger(long fileSizeInBytes)
		{
			long kilobyteCount;
			long megabyteCount;
			long gigabyteCount;
			
			// Integer division truncates at each step. For example, 5,000,000 bytes gives 4882 KB,
			// 4 MB and 0 GB, so the result is "4 MB"; values under 1024 print as bytes.
			kilobyteCount = fileSizeInBytes / 1024;
			megabyteCount = kilobyteCount / 1024;
			gigabyteCount = megabyteCount / 1024;
			
			
			if(gigabyteCount > 0)
			{
				return string.Format ("{0} GB", gigabyteCount);
			}
			
			if(megabyteCount > 0)
			{
				return string.Format ("{0} MB", megabyteCount);
			}
			
			if(kilobyteCount > 0)
			{
				return string.Format ("{0} KB", kilobyteCount);
			}
			
			return string.Format ("{0} bytes", fileSizeInBytes);
		}

		
		// Trigger this function when the user click the 'add' button
		public void AddListViewItem(Endgame.ListViewItem item){
			ListView.Items.Add(item);
		}
		
		// Add an item to the Dropper list
		private void AddListViewItem(string thePopImageUrl, string theViewCount, string theLikeCount, string theDaysLeftCount, string thePopType, UnityEngine.UI.Button.ButtonClickedEvent theThingToDo)
		{
			// The six values go straight to the ListViewItem constructor; the last is a click
			// event, which is null for the test rows.
			Endgame.ListViewItem item = new Endgame.ListViewItem(thePopImageUrl, theViewCount, theLikeCount, theDaysLeftCount, thePopType, theThingToDo);
			ListView.Items.Add(item);
		}
		
		private class ListViewItemComparer : IComparer
		{
			private int columnIndex;
			
			public ListViewItemComparer()
			{
				
			}
			
			public ListViewItemComparer(int columnIndex)
			{
				this.columnIndex = columnIndex;
			}
			
			public int Compare(System.Object object1, System.Object object2)
			{
				var row1 = object1 as Endgame.ListViewItem;
				var row2 = object2 as Endgame.ListViewItem;
				
				// Rows are ordered by the text in the chosen column using culture-sensitive string
				// comparison, so "10" sorts before "9".
				var cellValue1 = row1.SubItems[columnIndex].Text;
				var cellValue2 = row2.SubItems[columnIndex].Text;
				
				return string.Compare(cellValue1, cellValue2);
			}
		}
	}
}

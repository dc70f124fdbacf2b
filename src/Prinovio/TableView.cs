using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;

namespace Prinovio
{
	/// <summary>
	/// A vertical list in the content of the ScrollRect beside it. It asks its data source for the
	/// number of rows, each row's height and the cell of each row the viewport shows, and stacks
	/// the rows top to bottom. Only the rows on screen have cells: a row that scrolls out hands its
	/// cell back, and the data source takes it again with GetReusableCell.
	/// </summary>
	[RequireComponent(typeof(ScrollRect))]
	public class TableView : MonoBehaviour
	{
		[System.Serializable]
		public class CellVisibilityChangeEvent : UnityEvent<int, bool> { }

		[System.Serializable]
		public class ScrollYChangeEvent : UnityEvent<float> { }

		/// <summary>
		/// Raised with (row, true) once the row's cell is in place and with (row, false) just
		/// before it is taken away; GetCellAtRow returns the cell during both.
		/// </summary>
		public CellVisibilityChangeEvent onCellVisibilityChanged = new CellVisibilityChangeEvent();

		public ScrollYChangeEvent onScrollYChanged = new ScrollYChangeEvent();

		private ITableViewDataSource m_dataSource;
		private ScrollRect m_scrollRect;
		private bool m_requiresReload;
		private bool m_isUpdating;

		/// <summary>
		/// m_rowTops[i] is the distance from the top of the content to row i; the last entry is
		/// the height of all rows.
		/// </summary>
		private float[] m_rowTops = new float[1];
		private Dictionary<int, TableViewCell> m_visibleCells = new Dictionary<int, TableViewCell>();
		private Dictionary<string, List<TableViewCell>> m_reusableCells = new Dictionary<string, List<TableViewCell>>();

		public ITableViewDataSource dataSource
		{
			get { return m_dataSource; }
			set
			{
				// The first layout waits for the next Update, so the data source may be set
				// before its own lists exist.
				m_dataSource = value;
				m_requiresReload = true;
			}
		}

		/// <summary>
		/// How far the list is scrolled: 0 at the top, growing as the rows move up, below 0 while
		/// the list is pulled down past its top. Setting it moves the content.
		/// </summary>
		public float scrollY
		{
			get { return Content.anchoredPosition.y; }
			set
			{
				RectTransform content = Content;
				if (content.anchoredPosition.y != value)
				{
					content.anchoredPosition = new Vector2(content.anchoredPosition.x, value);
					OnScrollPositionChanged(content.anchoredPosition);
				}
			}
		}

		/// <summary>
		/// Asks the data source again for every row. A reload asked for from inside a visibility
		/// event runs on the next Update.
		/// </summary>
		public void ReloadData()
		{
			m_requiresReload = true;
			if (m_isUpdating || m_dataSource == null)
			{
				return;
			}
			m_requiresReload = false;

			m_isUpdating = true;
			foreach (int row in new List<int>(m_visibleCells.Keys))
			{
				HideRow(row);
			}

			int numberOfRows = m_dataSource.GetNumberOfRowsForTableView(this);
			m_rowTops = new float[numberOfRows + 1];
			for (int row = 0; row < numberOfRows; row++)
			{
				m_rowTops[row + 1] = m_rowTops[row] + m_dataSource.GetHeightForRowInTableView(this, row);
			}
			// The content is as wide as the table and as tall as all rows.
			Content.sizeDelta = new Vector2(0f, m_rowTops[numberOfRows]);
			m_isUpdating = false;

			RefreshVisibleRows();
		}

		/// <summary>
		/// A hidden cell with this identifier, active again, or null when there is none.
		/// </summary>
		public TableViewCell GetReusableCell(string reuseIdentifier)
		{
			List<TableViewCell> cells;
			if (!m_reusableCells.TryGetValue(reuseIdentifier, out cells) || cells.Count == 0)
			{
				return null;
			}
			TableViewCell cell = cells[cells.Count - 1];
			cells.RemoveAt(cells.Count - 1);
			cell.gameObject.SetActive(true);
			return cell;
		}

		/// <summary>
		/// The cell showing the row, or null when the row is off screen.
		/// </summary>
		public TableViewCell GetCellAtRow(int row)
		{
			TableViewCell cell;
			m_visibleCells.TryGetValue(row, out cell);
			return cell;
		}

		void Update()
		{
			if (m_requiresReload)
			{
				ReloadData();
			}
		}

		/// <summary>
		/// Looked up on first use and anchored to the top, so that scrollY is the content's
		/// anchoredPosition.y.
		/// </summary>
		private RectTransform Content
		{
			get
			{
				if (m_scrollRect == null)
				{
					m_scrollRect = GetComponent<ScrollRect>();
					m_scrollRect.onValueChanged.AddListener(OnScrollPositionChanged);

					RectTransform content = m_scrollRect.content;
					content.anchorMin = new Vector2(0f, 1f);
					content.anchorMax = new Vector2(1f, 1f);
					content.pivot = new Vector2(0.5f, 1f);
				}
				return m_scrollRect.content;
			}
		}

		private void OnScrollPositionChanged(Vector2 position)
		{
			RefreshVisibleRows();
			onScrollYChanged.Invoke(scrollY);
		}

		/// <summary>
		/// Rows that meet the viewport (the ScrollRect's, or this object) below scrollY. With rows
		/// of 100 and a viewport of 250 at scrollY 120, rows 1 to 3 show.
		/// </summary>
		private Range GetRowsInViewport()
		{
			float top = scrollY;
			RectTransform viewport = m_scrollRect.viewport != null ? m_scrollRect.viewport : (RectTransform)transform;
			float bottom = top + viewport.rect.height;
			int numberOfRows = m_rowTops.Length - 1;

			int first = 0;
			while (first < numberOfRows && m_rowTops[first + 1] <= top)
			{
				first++;
			}
			int end = first;
			while (end < numberOfRows && m_rowTops[end] < bottom)
			{
				end++;
			}
			return new Range(first, end - first);
		}

		private void RefreshVisibleRows()
		{
			if (m_isUpdating || m_dataSource == null)
			{
				return;
			}
			m_isUpdating = true;

			Range rows = GetRowsInViewport();
			foreach (int row in new List<int>(m_visibleCells.Keys))
			{
				if (!rows.Contains(row))
				{
					HideRow(row);
				}
			}
			for (int row = rows.from; row < rows.from + rows.count; row++)
			{
				if (!m_visibleCells.ContainsKey(row))
				{
					ShowRow(row);
				}
			}

			m_isUpdating = false;
		}

		private void ShowRow(int row)
		{
			TableViewCell cell = m_dataSource.GetCellForRowInTableView(this, row);
			if (cell == null)
			{
				return;
			}

			// Each cell spans the content's width at its row's offset from the top.
			RectTransform cellTransform = (RectTransform)cell.transform;
			cellTransform.SetParent(Content, false);
			cellTransform.anchorMin = new Vector2(0f, 1f);
			cellTransform.anchorMax = new Vector2(1f, 1f);
			cellTransform.pivot = new Vector2(0.5f, 1f);
			cellTransform.anchoredPosition = new Vector2(0f, -m_rowTops[row]);
			cellTransform.sizeDelta = new Vector2(0f, m_rowTops[row + 1] - m_rowTops[row]);
			cell.gameObject.SetActive(true);

			m_visibleCells[row] = cell;
			onCellVisibilityChanged.Invoke(row, true);
		}

		private void HideRow(int row)
		{
			TableViewCell cell = m_visibleCells[row];
			onCellVisibilityChanged.Invoke(row, false);
			m_visibleCells.Remove(row);

			cell.gameObject.SetActive(false);
			List<TableViewCell> cells;
			if (!m_reusableCells.TryGetValue(cell.reuseIdentifier, out cells))
			{
				cells = new List<TableViewCell>();
				m_reusableCells[cell.reuseIdentifier] = cells;
			}
			cells.Add(cell);
		}
	}
}

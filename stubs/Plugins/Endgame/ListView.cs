// Working replacement for the Endgame ListView UI control: written from its callers in src/
// (Examples/ListViewTester_Email.cs, Endgame/CustomSelectable.cs). A list model of columns and of
// items with sub-items, single selection, sorting by ListViewItemSorter and a ColumnClick event,
// shown as UI objects under the ListView's GameObject: a header button per column and a row button
// per item with a text per shown sub-item. The rows are rebuilt after a change, at ResumeLayout or
// in the next LateUpdate. While the list has focus, the up and down arrow keys move the selection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.UI;

namespace Endgame
{
	public class ColumnHeader
	{
		internal ListView owner;
		string text = "";
		int width = 60;

		public string Text { get { return text; } set { text = value; Changed(); } }
		/// <summary>Pixels; -1 and -2 ask for the width of the contents, which here is the list's own width.</summary>
		public int Width { get { return width; } set { width = value; Changed(); } }

		void Changed()
		{
			if (owner != null)
				owner.Changed();
		}
	}

	public class ListViewItem
	{
		public class ListViewSubItem
		{
			internal ListViewItem item;
			string text;
			Color? backColor, foreColor;

			internal ListViewSubItem(string text) { this.text = text ?? ""; }
			public string Text { get { return text; } set { text = value ?? ""; Changed(); } }
			public Color BackColor { get { return backColor ?? (item != null ? item.BackColor : Color.clear); } set { backColor = value; Changed(); } }
			public Color ForeColor { get { return foreColor ?? (item != null ? item.ForeColor : Color.black); } set { foreColor = value; Changed(); } }

			void Changed()
			{
				if (item != null)
					item.Changed();
			}
		}

		internal ListView owner;
		internal bool selected;
		Color backColor = Color.clear;
		Color? foreColor;

		public List<ListViewSubItem> SubItems { get; private set; }
		internal Button.ButtonClickedEvent OnClick { get; private set; }
		public Color BackColor { get { return backColor; } set { backColor = value; Changed(); } }
		/// <summary>The list's ForeColor until set.</summary>
		public Color ForeColor { get { return foreColor ?? (owner != null ? owner.ForeColor : Color.black); } set { foreColor = value; Changed(); } }

		/// <summary>An item whose sub-items are the given texts (the first is the item's own text);
		/// clicking its row selects it and invokes onClick.</summary>
		public ListViewItem(string text, string subItem1, string subItem2, string subItem3, string subItem4, Button.ButtonClickedEvent onClick)
		{
			SubItems = new List<ListViewSubItem>();
			foreach (string s in new[] { text, subItem1, subItem2, subItem3, subItem4 })
				SubItems.Add(new ListViewSubItem(s) { item = this });
			OnClick = onClick;
		}

		internal void Changed()
		{
			if (owner != null)
				owner.Changed();
		}
	}

	public class ListView : MonoBehaviour
	{
		public class ColumnClickEventArgs : EventArgs
		{
			internal ColumnClickEventArgs(int column) { Column = column; }
			public int Column { get; private set; }
		}

		public delegate void ColumnClickEventHandler(object sender, ColumnClickEventArgs e);

		/// <summary>A list that tells its ListView when it changes.</summary>
		public class OwnedCollection<T> : Collection<T>
		{
			readonly Action<T, ListView> attach;
			readonly ListView owner;

			internal OwnedCollection(ListView owner, Action<T, ListView> attach)
			{
				this.owner = owner;
				this.attach = attach;
			}

			protected override void InsertItem(int index, T item) { attach(item, owner); base.InsertItem(index, item); owner.Added(); }
			protected override void SetItem(int index, T item) { attach(this[index], null); attach(item, owner); base.SetItem(index, item); owner.Changed(); }
			protected override void RemoveItem(int index) { attach(this[index], null); base.RemoveItem(index); owner.Changed(); }
			protected override void ClearItems() { foreach (T item in this) attach(item, null); base.ClearItems(); owner.Changed(); }
			internal List<T> Inner { get { return (List<T>)Items; } }
		}

		public event ColumnClickEventHandler ColumnClick;
		const float RowHeight = 30f;

		OwnedCollection<ColumnHeader> columns;
		OwnedCollection<ListViewItem> items;
		IComparer sorter;
		Color backColor = Color.white;
		Color foreColor = Color.black;
		int suspended;
		bool dirty = true;
		bool focused;
		List<GameObject> shown = new List<GameObject>();

		public OwnedCollection<ColumnHeader> Columns {
			get { return columns ?? (columns = new OwnedCollection<ColumnHeader>(this, (c, o) => c.owner = o)); }
		}
		public OwnedCollection<ListViewItem> Items {
			get { return items ?? (items = new OwnedCollection<ListViewItem>(this, (i, o) => { i.owner = o; i.selected = false; })); }
		}
		public Color BackColor { get { return backColor; } set { backColor = value; Changed(); } }
		public Color ForeColor { get { return foreColor; } set { foreColor = value; Changed(); } }
		/// <summary>True once the list has built its UI in Start.</summary>
		public bool Initialised { get; private set; }

		/// <summary>Sorts the items now, and items added later, with this comparer.</summary>
		public IComparer ListViewItemSorter {
			get { return sorter; }
			set { sorter = value; Sort(); }
		}

		public List<int> SelectedIndices {
			get {
				List<int> result = new List<int>();
				for (int i = 0; i < Items.Count; i++)
					if (Items[i].selected)
						result.Add(i);
				return result;
			}
		}
		public List<ListViewItem> SelectedItems {
			get { return Items.Inner.FindAll(i => i.selected); }
		}
		public bool IsFirstItemSelected { get { return Items.Count > 0 && Items[0].selected; } }
		public bool IsLastItemSelected { get { return Items.Count > 0 && Items[Items.Count - 1].selected; } }

		public void SuspendLayout() { suspended++; }
		public void ResumeLayout()
		{
			if (suspended > 0)
				suspended--;
			if (suspended == 0 && dirty && Initialised)
				Rebuild();
		}

		/// <summary>Called by the list's CustomSelectable when it gains or loses focus.</summary>
		public void OnSelect(bool selected) { focused = selected; }

		void Sort()
		{
			if (sorter == null)
				return;
			List<ListViewItem> list = Items.Inner;
			List<ListViewItem> sorted = new List<ListViewItem>(list);
			// Stable: equal items keep their order.
			sorted.Sort((a, b) => { int c = sorter.Compare(a, b); return c != 0 ? c : list.IndexOf(a) - list.IndexOf(b); });
			list.Clear();
			list.AddRange(sorted);
			Changed();
		}

		internal void Changed() { dirty = true; }
		internal void Added()
		{
			if (sorter != null)
				Sort();
			Changed();
		}

		void Awake()
		{
			Image back = GetComponent<Image>();
			if (back != null)
				backColor = back.color;
			gameObject.AddComponent<CustomSelectable>().Owner = this;
		}

		void Start()
		{
			Initialised = true;
			if (suspended == 0)
				Rebuild();
		}

		void Update()
		{
			if (!focused || Items.Count == 0)
				return;
			List<int> selection = SelectedIndices;
			int at = selection.Count > 0 ? selection[0] : -1;
			if (Input.GetKeyDown(KeyCode.UpArrow) && at > 0)
				Select(at - 1);
			else if (Input.GetKeyDown(KeyCode.DownArrow) && at < Items.Count - 1)
				Select(at + 1);
		}

		void LateUpdate()
		{
			if (dirty && suspended == 0 && Initialised)
				Rebuild();
		}

		void Select(int index)
		{
			for (int i = 0; i < Items.Count; i++)
				Items[i].selected = i == index;
			Changed();
		}

		void Rebuild()
		{
			dirty = false;
			foreach (GameObject go in shown)
				Destroy(go);
			shown.Clear();
			Image back = GetComponent<Image>();
			if (back != null)
				back.color = backColor;
			float listWidth = GetComponent<RectTransform>().rect.width;
			float[] widths = new float[Columns.Count];
			float x = 0f;
			for (int c = 0; c < Columns.Count; c++) {
				widths[c] = Columns[c].Width >= 0 ? Columns[c].Width : Mathf.Max(listWidth - x, 0f);
				int column = c;
				shown.Add(Cell(transform, "Column " + c, x, 0f, widths[c], Color.clear, Columns[c].Text, foreColor,
					() => { if (ColumnClick != null) ColumnClick(this, new ColumnClickEventArgs(column)); }));
				x += widths[c];
			}
			for (int r = 0; r < Items.Count; r++) {
				ListViewItem item = Items[r];
				int row = r;
				Color rowColor = item.selected ? Color.Lerp(item.BackColor, Color.blue, 0.5f) : item.BackColor;
				GameObject rowObject = Cell(transform, "Item " + r, 0f, -(r + 1) * RowHeight, x, rowColor, null, item.ForeColor, () => {
					Select(row);
					if (item.OnClick != null)
						item.OnClick.Invoke();
				});
				shown.Add(rowObject);
				float cx = 0f;
				for (int c = 0; c < widths.Length && c < item.SubItems.Count; c++) {
					ListViewItem.ListViewSubItem sub = item.SubItems[c];
					Cell(rowObject.transform, "SubItem " + c, cx, 0f, widths[c], sub.BackColor, sub.Text, sub.ForeColor, null);
					cx += widths[c];
				}
			}
		}

		/// <summary>A UI object with an Image, a Text child when text is given and a Button when onClick is.</summary>
		GameObject Cell(Transform parent, string name, float x, float y, float width, Color back, string text, Color fore, UnityEngine.Events.UnityAction onClick)
		{
			GameObject go = Place(new GameObject(name), parent, x, y, width);
			go.AddComponent<Image>().color = back;
			if (text != null) {
				Text label = Place(new GameObject("Text"), go.transform, 0f, 0f, width).AddComponent<Text>();
				label.text = text;
				label.color = fore;
			}
			if (onClick != null)
				go.AddComponent<Button>().onClick.AddListener(onClick);
			return go;
		}

		GameObject Place(GameObject go, Transform parent, float x, float y, float width)
		{
			go.transform.SetParent(parent, false);
			RectTransform rect = go.GetComponent<RectTransform>();
			rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
			rect.anchoredPosition = new Vector2(x, y);
			rect.sizeDelta = new Vector2(width, RowHeight);
			return go;
		}
	}
}

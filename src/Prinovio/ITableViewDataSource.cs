namespace Prinovio
{
	/// <summary>
	/// What a TableView asks of the object that fills it. Rows are numbered from 0 at the top.
	/// </summary>
	public interface ITableViewDataSource
	{
		int GetNumberOfRowsForTableView(TableView tableView);

		float GetHeightForRowInTableView(TableView tableView, int row);

		/// <summary>
		/// Asked only for rows the viewport shows. Take a hidden cell back with
		/// tableView.GetReusableCell(reuseIdentifier) before creating a new one.
		/// </summary>
		TableViewCell GetCellForRowInTableView(TableView tableView, int row);
	}
}

/*
 * Serializable paging and loading flags for a table view; shouldGetPops starts as true.
 */
using UnityEngine;

[System.Serializable]
public class TableViewStates {
	#region Initial local variables
	public int nextPage;
	public int currentPage;
	public int numberOfPages;
	public bool isLoading;
	public bool shouldGetPops = true;
	#endregion
}

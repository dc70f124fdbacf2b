/*
 * Table cell at the end of a list whose child spinner runs only while the cell is visible.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadMoreCell : Prinovio.TableViewCell {

    private SpinnerBase _spinner;
	
    void Awake()
    {
        // Looked up once; with no spinner among the children, visibility changes are ignored.
        _spinner = GetComponentInChildren<SpinnerBase>();
    }

	void Start ()
    {
        
	}

	public void SetRowNumber(int rowNumber)
    {

	}

	public void NotifyBecameVisible()
    {
        if (_spinner != null)
        {
            _spinner.Show();
        }
	}

    public void NotifyBecameInvisible()
    {
        if (_spinner != null)
        {
            _spinner.Hide();
        }
    }

}

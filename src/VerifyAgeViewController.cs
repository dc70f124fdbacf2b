/*
 * Drives an age gate made of three drop-down lists for day, month and year. Each date button opens
 * its own table view, which this class feeds as data source, and picking a row writes the value
 * onto the button and closes the list. On enter, the three button texts are joined into a
 * "dd-MM-yyyy" string, parsed, and turned into an age in whole years. Incomplete, unparseable or
 * under-eighteen input shows a localized popup; otherwise the date is stored in PlayerPrefs for
 * the current username and the app moves on to the node given through popNode.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

using Prinovio;

public class VerifyAgeViewController : ViewController, ITableViewDataSource {
    /// <summary>
    /// Row texts for the day, month and year tables, filled in Start and picked through
    /// indexOfTableView.
    /// </summary>
    List<string> _dates;
    List<string> _months;
    List<string> _years;

    public TableView[] tableViews;

    private SimpleJSON.JSONNode _popNode;
    /// <summary>
    /// Maps the English month names used as row text to the two-digit month the parse format needs,
    /// e.g. "March" to "03".
    /// </summary>
    private Dictionary<string, string> _monthsDict = new Dictionary<string, string>() {
        { "January", "01" },
        { "February", "02" },
        { "March", "03" },
        { "April", "04" },
        { "May", "05" },
        { "June", "06" },
        { "July", "07" },
        { "August", "08" },
        { "September", "09" },
        { "October", "10" },
        { "November", "11" },
        { "December", "12" }
    };

    /// <summary>
    /// Expected in day, month, year order, matching tableViews, DEFAULT_VALUES and the index
    /// branches in EnterButtonTapped.
    /// </summary>
    public Button[] dateButtons;
    public Sprite[] arrowSprites;
    public DropDownCell cellPrefab;
    /// <summary>
    /// Placeholder text per button; a button still showing its placeholder, or empty text, counts
    /// as unset.
    /// </summary>
    private String[] DEFAULT_VALUES = new string[] { "DD", "MM", "YY" };
    /// <summary>
    /// This counter and cellIndex advance only when a new cell is created, to name and number it;
    /// reused cells leave them unchanged.
    /// </summary>
    private int numInstancesCreated;
    private int cellIndex;
    /// <summary>
    /// Index of the button whose table is open, or -1 when every table is closed.
    /// </summary>
    private int _selectedDateButtonIndex = -1;

    public SimpleJSON.JSONNode popNode { set { _popNode = value; } }

    void Start() {
        foreach (TableView tableView in tableViews) {
            tableView.dataSource = this;
            // All tables start hidden; DateButtonTapped shows at most one at a time.
            SetHidden(tableView, true);
        }

        _dates = new List<string>();
        for (int i = 0; i < 31; i++) {
            _dates.Add(string.Format("{0}", (i + 1)));
        }

        _months = new List<string>() {
            "January",
            "February",
            "March",
            "April",
            "May",
            "June",
            "July",
            "August",
            "September",
            "October",
            "November",
            "December",
        };

        // Years are listed newest first.
        _years = new List<string>();
        // Span from eighteen years before the current year down to 1913.
        for (int year = DateTime.Now.Year - 18; year >= 1913; year--) {
            _years.Add(string.Format("{0}", year));
        }
    }

    /// <summary>
    /// Hides or shows through the CanvasGroup on the behaviour's parent, so the GameObject stays
    /// active; a parent without a CanvasGroup is left unchanged.
    /// </summary>
    private void SetHidden(MonoBehaviour behav, bool hidden) {
        CanvasGroup canvasGroup = behav.transform.parent.gameObject.GetComponent<CanvasGroup>();
        if (canvasGroup != null) {
            canvasGroup.alpha = hidden ? 0 : 1;
            canvasGroup.interactable = !hidden;
            canvasGroup.blocksRaycasts = !hidden;
        }
    }

    /// <summary>
    /// Tapping the open button closes its table; tapping any other button opens that table and
    /// closes the rest. The arrow, taken as the second Image in the button's hierarchy, gets
    /// arrowSprites[1] when open and arrowSprites[0] when closed.
    /// </summary>
    public void DateButtonTapped(int index) {
        if (index == _selectedDateButtonIndex) {
            _selectedDateButtonIndex = -1;

            Button button = dateButtons[index];
            Image buttonImage = button.GetComponentsInChildren<Image>() [1];
            buttonImage.sprite = arrowSprites[0];

            TableView tableView = tableViews[index];
            SetHidden(tableView, true);
        }
        else {
            _selectedDateButtonIndex = index;
            for (int i = 0; i < dateButtons.Length; i++) {
                Button button = dateButtons[i];
                Image buttonImage = button.GetComponentsInChildren<Image>() [1];

                TableView tableView = tableViews[i];

                if (i == _selectedDateButtonIndex) {
                    buttonImage.sprite = arrowSprites[1];
                    SetHidden(tableView, false);
                }
                else {
                    buttonImage.sprite = arrowSprites[0];
                    SetHidden(tableView, true);
                }
            }
        }
    }

    public void BackButtonTapped() {
        PopGameObject(true);
    }

    public void EnterButtonTapped() {
        // Every button must hold a value before anything is parsed; the first unset one shows the
        // IncompleteAge popup and stops.
        for (int i = 0; i < dateButtons.Length; i++) {
            Button button = dateButtons[i];
            Text buttonText = button.GetComponentInChildren<Text>();
            if (buttonText.text.Equals(DEFAULT_VALUES[i]) || buttonText.text.Equals(string.Empty)) {
                Popup.Alloc().Init(
                    LanguageManager.Instance.Get("IncompleteAge"),
                    LanguageManager.Instance.Get("Close")
                );
                return;
            }
        }

        // Day "7", month "March" and year "1990" give "07-03-1990"; the day is padded because "dd"
        // needs two digits, and the month text must be a key of _monthsDict.
        string dateString = string.Empty;
        for (int i = 0; i < dateButtons.Length; i++) {
            Button button = dateButtons[i];
            Text buttonText = button.GetComponentInChildren<Text>();
            if (i == 0) {
                dateString += buttonText.text.PadLeft(2, '0');
            }
            if (i == 1) {
                dateString += string.Format("-{0}", _monthsDict[buttonText.text]);
            }
            if (i == 2) {
                dateString += string.Format("-{0}", buttonText.text);
            }
        }

        DateTime checkDate;
        // A fixed +08:00 offset is appended and read by "zzz"; a date that doesn't exist, such as
        // 31 February, fails here and leads to the InvalidAge popup.
        if (DateTime.TryParseExact (
            dateString + "+08:00",
            new String[] { "dd-MM-yyyyzzz" }, 
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out checkDate
        )) {
            DateTime now = DateTime.Now;
            TimeSpan diff = now - checkDate;

            // The elapsed time is added to DateTime.MinValue (1 January of year 1), so the year,
            // month and day of the sum, each less one, give the age; a span just over eighteen
            // years lands in year 19 and gives years = 18.
            DateTime dt = DateTime.MinValue + diff;
            int years = dt.Year - 1;
            int months = dt.Month - 1;
            int days = dt.Day - 1;

            Debug.Log(string.Format("{0} years, {1} months, {2} days", years, months, days));

            if (years < 18) {
                Popup.Alloc().Init(
                    LanguageManager.Instance.Get("NotOldEnough"),
                    LanguageManager.Instance.Get("Close")
                );
                return;
            }

            Debug.Log(string.Format("You may now enter"));
            // The birthday is kept as the "dd-MM-yyyy" string under a key built from the current
            // username.
            PlayerPrefs.SetString("birthday_" + PlayerPrefs.GetString("username"), dateString);
            PlayerPrefs.Save();

            Utilities.GoToPopDetail(_popNode);
        }
        else {
            Popup.Alloc().Init(
                LanguageManager.Instance.Get("InvalidAge"),
                LanguageManager.Instance.Get("Close")
            );
            return;
        }
    }

    /// <summary>
    /// Tells the three tables apart by their parent GameObject's name; any name other than "Table
    /// Date" or "Table Month" is treated as the year table.
    /// </summary>
    private int indexOfTableView(TableView tableView) {
        string parentName = tableView.gameObject.transform.parent.gameObject.name;
        if (string.Equals(parentName, "Table Date")) {
            return 0;
        }
        if (string.Equals(parentName, "Table Month")) {
            return 1;
        }
        return 2;
    }

    /// <summary>
    /// Called through a cell's delegate; after copying the text onto the matching button, it
    /// toggles that dropdown with DateButtonTapped, which closes it when it is the open one.
    /// </summary>
    public void OnDropDownCellSelected(DropDownCell cell, string text) {
        Debug.Log(string.Format("Selected value: {0} in dropdown {1}", text, cell.dropdownIndex));
        if (cell.dropdownIndex < dateButtons.Length) {
            Button button = dateButtons[cell.dropdownIndex];
            Text buttonText = button.GetComponentInChildren<Text>();
            buttonText.text = text;
        }
        DateButtonTapped(cell.dropdownIndex);
    }

    #region ITableViewDataSource

    public int GetNumberOfRowsForTableView(TableView tableView) {
        int index = indexOfTableView(tableView);
        switch (index) {
            case 0:
                return _dates.Count;
            case 1:
                return _months.Count;
            default:
                return _years.Count;
        }
    }

    public float GetHeightForRowInTableView(TableView tableView, int row) {
        return 75;
    }

    public TableViewCell GetCellForRowInTableView(TableView tableView, int row) {
        // Reuses a pooled cell when the table has one; the selection handler is attached only to
        // newly created cells, so a reused cell never calls it twice.
        DropDownCell cell = tableView.GetReusableCell(cellPrefab.reuseIdentifier) as DropDownCell;
        if (cell == null) {
            cell = (DropDownCell)Instantiate(cellPrefab);
            cell.name = "VisibleCounterCellInstance_" + (++numInstancesCreated);
            cell.index = cellIndex;
            cell.theDelegate += OnDropDownCellSelected;
            ++cellIndex;
        }

        // A reused cell may still carry another row's values, so dropdownIndex and text are set on
        // every call.
        int index = indexOfTableView(tableView);
        if (index == 0) {
            cell.dropdownIndex = 0;
            cell.text.text = _dates[row];
        }
        if (index == 1) {
            cell.dropdownIndex = 1;
            cell.text.text = _months[row];
        }
        if (index == 2) {
            cell.dropdownIndex = 2;
            cell.text.text = _years[row];
        }

        return cell;
    }

    #endregion
}

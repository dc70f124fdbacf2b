/*
 * Shows a business card pop as a ten-row table: author, media, then name, company, emails, phones,
 * office address, Skype, LinkedIn and website. PopulateDataToUi reads these fields from the pop
 * action's json_attributes before the base class handles media. Each field cell is built and
 * filled once, on first request. Email and phone rows grow by 50 for each extra entry, and
 * AddToContactsButtonTapped sends the same fields to the device contacts.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Prinovio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class BusinessCardViewController : ConsumeMultimediaPopPanel, ITableViewDataSource {

    /// <summary>
    /// Cells by row. Indexes 0 and 1 hold the author and media cells added in Awake, and field
    /// cells are appended as they are first created.
    /// </summary>
    public List<TableViewCell> cellList;
    public TableView tableView;
    public ConsumeBusinessCardCell cellPrefab;
    private int numInstancesCreated;
    private int cellIndex;

    public TableViewCell authorCell;
    public TableViewCell mediaCell;

    private List<String> _itemList;
    /// <summary>
    /// This field hides the inherited Object.name, so inside this class name means the card
    /// holder's name; cell.name below still refers to the cell object's name.
    /// </summary>
    private string name = string.Empty;
    private string companyName = string.Empty;

    private List<string> _emailList;
    private List<string> _phoneNumberList;
    private string officeAddress = string.Empty;
    private string skypeId = string.Empty;
    private string linkedInId = string.Empty;
    private string companyWebsite = string.Empty;
    // Use this for initialization
    void Awake () {
        _defaultProfilePicSprite = Resources.Load<Sprite>("Graphics/cny/@3x/default_profile_pic");
        tableView.dataSource = this;
        _emailList = new List<string>();
        _phoneNumberList = new List<string>();
        cellList = new List<TableViewCell>();
        cellList.Add(authorCell);
        cellList.Add(mediaCell);
    }

    public override void PopulateDataToUi()
    {
        // Only the pop action with this type id is read; without it, every field stays empty.
        JSONNode json = GetPopActionOfType("dbcfe430-4d00-4501-a491-058771a6d120");
        if (json != null)
        {
            JSONNode jsonAttributes = json["json_attributes"];
            if (jsonAttributes != null)
            {
                
                // json_attributes holds a JSON document as a string value, so it is parsed a
                // second time.
                JSONNode parsedJsonObj = JSONNode.Parse(jsonAttributes.Value);
                if (parsedJsonObj != null)
                {
                    JSONNode node = parsedJsonObj["name"];
                    if (node != null)
                    {
                        name = node.Value;
                    }
                    node = parsedJsonObj["company_name"];
                    if (node != null)
                    {
                        companyName = node.Value;
                    }
                    node = parsedJsonObj["emails"];
                    if (node != null)
                    {
                        if (node.AsArray != null)
                        {
                            JSONArray array = node.AsArray;
                            // Entries are appended to the list, which is not cleared here.
                            foreach (JSONNode obj in array)
                            {
                                _emailList.Add(obj.Value);
                            }
                        }
                       
                    }
                    node = parsedJsonObj["phone_numbers"];
                    if (node != null)
                    {
                        if (node.AsArray != null)
                        {
                            JSONArray array = node.AsArray;
                            foreach (JSONNode obj in array)
                            {
                                _phoneNumberList.Add(obj.Value);
                            }
                        }
                    }
                    node = parsedJsonObj["office_address"];
                    if (node != null)
                    {
                        officeAddress = node.Value;
                    }
                    node = parsedJsonObj["skype_id"];
                    if (node != null)
                    {
                        skypeId = node.Value;
                    }
                    node = parsedJsonObj["linkedin_id"];
                    if (node != null)
                    {
                        linkedInId = node.Value;
                    }
                    node = parsedJsonObj["company_website"];
                    if (node != null)
                    {
                        companyWebsite = node.Value;
                    }

                }
            }
        }
        // Last, as a pop without media reloads the table here and cells keep what they first show.
        base.PopulateDataToUi();
    }

    public int GetNumberOfRowsForTableView(TableView tableView)
    {
        // Fixed row count of 10 (rows 0-9) regardless of which fields are present.
        return 10;
    }

    /// <summary>
    /// RefreshCellContentFromItem always fills emails in row 4 and phones in row 5, with or
    /// without media.
    /// </summary>
    private int GetEmailRow()
    {
        return 4;
    }

    private int GetPhoneRow()
    {
        return 5;
    }

    public float GetHeightForRowInTableView(TableView tableView, int row)
    {
        if (row == 0)
        {
            return 220;
        }
        if (row == 1)
        {
            // Without media, row 1 falls through to the default height of 120.
            if (_medias.Count != 0)
            {
                return 480;
            }
        }

        if (row == GetEmailRow())
        {
            if (_emailList.Count > 1)
            {
                // Each email after the first adds 50, so three emails give 120 + 2*50 = 220. This
                // must match the height RefreshCellContentFromItem sets on the cell.
                return 120 + (_emailList.Count - 1) * 50;
            }
            return 120;
        }
        if(row == GetPhoneRow())
        {
            if (_phoneNumberList.Count > 1)
            {
                return 120 + (_phoneNumberList.Count - 1) * 50;
            }
            return 120;
        }
        return 120;
    }

    public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        TableViewCell cell = null;
        if (row == 0)
        {
            return authorCell;
        }else if (row == 1)
        {
            return mediaCell;
        } else if (row > 1)
        {
            // Looks up the cell by row index. Because new cells are appended, the index matches
            // the row only when field rows are first requested in increasing order from 2.
            if (row < cellList.Count)
            {
                cell = cellList[row];
            }
            if (cell == null)
            {
                cell = GameObject.Instantiate<ConsumeBusinessCardCell>(cellPrefab);
                cell.name = "VisibleCounterCellInstance_" + (++numInstancesCreated).ToString();
                cellIndex++;
                cellList.Add((ConsumeBusinessCardCell)cell);
                // Content is filled only here, on creation, so a reused cell keeps its first
                // values.
                RefreshCellContentFromItem((ConsumeBusinessCardCell)cell, row);
            }
        }
        return cell;
    }

    public GameObject GetChildGameObject(GameObject fromGameObject, string withName)
    {
        // The search includes inactive objects and the root itself, and the first object with a
        // matching name is returned.
        Transform[] allDescendants = fromGameObject.transform.GetComponentsInChildren<Transform>(true);
        foreach (Transform item in allDescendants)
        {
            if (item.gameObject.name == withName)
            {
                return item.gameObject;
            }
        }
        return null;
    }

    private void RefreshCellContentFromItem(ConsumeBusinessCardCell cell, int row)
    {
        // Each cell starts at height 120; rows 4 and 5 raise it for extra entries.
        LayoutElement layoutElement = cell.GetComponent<LayoutElement>();
        float originHeight = 120;
        layoutElement.minHeight = originHeight;
        layoutElement.preferredHeight = originHeight;

        if (row == 2)
        {
            cell.titleLocalizedText.SetLocalizedID("NameColon");
            cell.valueText.text = name;
        }
        else if (row == 3)
        {
            cell.titleLocalizedText.SetLocalizedID("CompanyNameColon");
            cell.valueText.text = companyName;
        }
        else if (row == 4)
        {
            cell.titleLocalizedText.SetLocalizedID("EmailColon");
            cell.valueText.text = string.Empty;
            GameObject parent = GetChildGameObject(cell.gameObject, "Value Text");
            Text firstText = parent.GetComponent<Text>();
            firstText.text = _emailList.Count > 0 ? _emailList[0] : string.Empty;
            if (_emailList.Count > 1)
            {
                float height = originHeight + (_emailList.Count - 1)* 50;
                layoutElement.minHeight = height;
                layoutElement.preferredHeight = height;
                for (int i = 1; i < _emailList.Count; i++)
                {
                    // Each extra email is a clone of the first value text under the same parent,
                    // placed 50 lower per index: i = 1 sits at y -116 and i = 2 at -166.
                    GameObject textGameObject = GameObject.Instantiate(parent) as GameObject;
                    textGameObject.transform.parent = parent.transform.parent.transform;
                    RectTransform rectTransform1 = parent.GetComponent<RectTransform>();
                    RectTransform rectTransform2 = textGameObject.GetComponent<RectTransform>();
                    rectTransform2.anchoredPosition = rectTransform1.anchoredPosition;
                    rectTransform2.anchoredPosition = new Vector2(rectTransform2.anchoredPosition.x, -66f - i * 50);
                    Text textObj = textGameObject.GetComponent<Text>();
                    textObj.text = _emailList[i];
                }
            }
           
        }else if (row == 5)
        {
            cell.titleLocalizedText.SetLocalizedID("PhoneColon");
            cell.valueText.text = string.Empty;
            GameObject parent = GetChildGameObject(cell.gameObject, "Value Text");
            Text firstText = parent.GetComponent<Text>();
            firstText.text = _phoneNumberList.Count > 0 ? _phoneNumberList[0] : string.Empty;
            if (_phoneNumberList.Count > 1)
            {
                float height = originHeight + (_phoneNumberList.Count - 1) * 50;
                layoutElement.minHeight = height;
                layoutElement.preferredHeight = height;
                for (int i = 1; i < _phoneNumberList.Count; i++)
                {
                    // Phones are laid out like emails, with one clone per extra number, each 50
                    // lower.
                    GameObject textGameObject = GameObject.Instantiate(parent) as GameObject;
                    textGameObject.transform.parent = parent.transform.parent.transform;
                    RectTransform rectTransform1 = parent.GetComponent<RectTransform>();
                    RectTransform rectTransform2 = textGameObject.GetComponent<RectTransform>();
                    rectTransform2.anchoredPosition = rectTransform1.anchoredPosition;
                    rectTransform2.anchoredPosition = new Vector2(rectTransform2.anchoredPosition.x, -66f - i * 50);
                    Text textObj = textGameObject.GetComponent<Text>();
                    textObj.text = _phoneNumberList[i];
                }
            }
        }else if (row == 6)
        {
            cell.titleLocalizedText.SetLocalizedID("OfficeAddress");
            cell.valueText.text = officeAddress;
        }else if (row == 7)
        {
            cell.titleLocalizedText.SetLocalizedID("SkypeId");
            cell.valueText.text = skypeId;
        }else if (row == 8)
        {
            cell.titleLocalizedText.SetLocalizedID("LinkedInId");
            cell.valueText.text = linkedInId;
        }else if (row == 9)
        {
            cell.titleLocalizedText.SetLocalizedID("Website");
            cell.valueText.text = companyWebsite;
        }
    }
    public void AddToContactsButtonTapped()
    {
        // Passes all the parsed fields to the native contacts binding, with the email and phone
        // lists as arrays.
        CRBinding.AddToContacts(name, companyName, _emailList.ToArray(), _phoneNumberList.ToArray(), officeAddress, skypeId, linkedInId, companyWebsite);
    }

    protected override void GetInterestedStatus()
    {
        
    }

    public override void HandleNoMedia()
    {
        // Only a loaded, empty media list counts as no media. Then the next button's parent is
        // hidden and the table reloaded, so row 1 takes its 120 height.
        if (_medias != null && _medias.Count == 0)
        {
            GameObject nextButtonGO = nextButton.gameObject.transform.parent.gameObject;
            nextButtonGO.SetActive(false);
            tableView.ReloadData();
        }
    }

    protected override bool ShowShareButtonInOptionList()
    {
        return true;
    }
}

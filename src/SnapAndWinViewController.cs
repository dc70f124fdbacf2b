/*
 * Runs a lucky-draw entry screen for one pop: a multiple-choice question, a list of required
 * personal fields, a terms checkbox and a submit button. Start picks a language key, then walks
 * the pop's actions. It reads the question and answers from one action type, and the description,
 * terms, draw settings and required fields from another, giving _inputFieldTextList one empty
 * string per required field. Table 0 shows the answers and table 1 the input fields, and cell
 * callbacks keep _selectedAnswer and _inputFieldTextList current. SubmitButtonTapped checks those
 * values and the agreement flag, writes them as JSON, posts them to the pop's participate endpoint
 * and shows a popup for the outcome.
 */
using Prinovio;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using BestHTTP;
using LitJson;
using System.Text;

public class SnapAndWinViewController : DiscoverViewController
{
    /// <summary>
    /// Must be assigned before Start runs; Start parses all screen content from it, and the submit
    /// request takes pop_id from it.
    /// </summary>
    public SimpleJSON.JSONNode popJSONNode;

    public Sprite checkedSprite;
    public Sprite uncheckedSprite;
    public Text questionText;
    public Image agreeButtonImage;
    public AnswerCell answerCellPrefab;
    public InputFieldCell inputFieldCellPrefab;
    public Button submittButton;

    /// <summary>
    /// Each entry is itself an array of language/text objects; row N of table 0 shows entry N.
    /// </summary>
    private JSONArray _answersJSONArray;
    /// <summary>
    /// Each entry carries a "key" used in the submitted JSON and a "placeholder_text" language
    /// array shown in table 1.
    /// </summary>
    private JSONArray _requiredUserInformationJSONArray;

    private string _description;
    private string _termsAndConditions;
    private string _messageForWinner;
    private double _startDate;
    /// <summary>
    /// Stays -1 unless the detail attributes carry a "type".
    /// </summary>
    private int _luckyDrawType = -1;

    /// <summary>
    /// Starts true, so the terms count as agreed until the user unticks them.
    /// </summary>
    private bool _isAgreeChecked = true;

    /// <summary>
    /// Row of the chosen answer, or -1 for none; this row number is what gets submitted as the
    /// answer.
    /// </summary>
    private int _selectedAnswer = -1;

    /// <summary>
    /// Parallel to _requiredUserInformationJSONArray: slot i holds the text typed into row i of
    /// table 1 and starts empty.
    /// </summary>
    private List<string> _inputFieldTextList;

    /// <summary>
    /// Filled from LanguageManager in Start, and only when it is still null.
    /// </summary>
    private string language;
    /// <summary>
    /// Compared with each entry's "language" field by GetLocalizedStringFromJSONArray.
    /// </summary>
    private string languageKey;

    void Start()
    {
        if (submittButton != null)
        {
            LocalizedText submitButtonLocalizedText = submittButton.GetComponentInChildren<LocalizedText>();
            if (submitButtonLocalizedText != null)
            {
                submitButtonLocalizedText.SetLocalizedID("SubmitToLuckyDraw");
            }
        }

        if (language == null)
        {
            language = LanguageManager.GetSelectedLanguage();
        }

        // English maps to "en", traditional Chinese to "zh", and any other selection to "zhcn".
        if (String.Equals(language, LanguageManager.ENGLISH_LANGUAGE))
        {
            languageKey = "en";
        }
        else if (String.Equals(language, LanguageManager.TRADITIONAL_CHINESE_LANGUAGE))
        {
            languageKey = "zh";
        }
        else
        {
            languageKey = "zhcn";
        }

        // Created before parsing so the required-fields loop below can append to it.
        _inputFieldTextList = new List<string>();
        _shouldGetPopsWhenChangeTab = false;
        if (popJSONNode != null)
        {
            SimpleJSON.JSONNode id = popJSONNode["pop_id"];
            if (id != null)
            {
                Debug.Log("Start Snap & Win Pop: " + id.Value);
            }

            SimpleJSON.JSONNode popActions = popJSONNode["pop_pop_actions"];
            if (popActions != null && popActions.AsArray != null)
            {
                JSONArray items = popActions.AsArray;
                for (int i = 0, count = items.Count; i < count; i++)
                {
                    JSONNode itemNode = items[i];
                    JSONNode popAction = itemNode["pop_action"];
                    JSONNode popActionType = popAction["pop_action_type"];
                    if (popActionType != null)
                    {
                        // Question action: json_attributes holds JSON as a string, so it is parsed
                        // again, and only the first element of the resulting array is read.
                        if (String.Equals(popActionType.Value, "c9b42a88-7ddb-4146-99b4-b40209a072a0"))
                        {
                            Debug.Log("Found MC pop action");
                            JSONNode attrsNode = popAction["json_attributes"];
                            if (attrsNode != null)
                            {
                                string attrs = attrsNode.Value;
                                JSONNode attrsJSONNode = JSONNode.Parse(attrs);
                                if (attrsJSONNode != null)
                                {
                                    Debug.Log("got attributes " + attrs);
                                    JSONArray attrsArray = attrsJSONNode.AsArray;
                                    if (attrsArray.Count > 0)
                                    {
                                        JSONNode attrsDictNode = attrsArray[0];
                                        JSONNode questionNode = attrsDictNode["question"];
                                        if (questionNode != null)
                                        {
                                            // The question line is the localized "QuestionColon"
                                            // label, a newline, then the question in the current
                                            // language.
                                            questionText.text = LanguageManager.Instance.Get("QuestionColon") + "\n" + GetLocalizedStringFromJSONArray(questionNode.AsArray);
                                        }
                                        questionNode = attrsDictNode["answers"];
                                        if (questionNode != null)
                                        {
                                            _answersJSONArray = questionNode.AsArray;
                                            // Reloads the answers table now that its row count is
                                            // known.
                                            _tableViews[0].ReloadData();
                                        }
                                    }
                                }
                            }
                        }

                        // Detail action: json_attributes parses to an object whose fields are read
                        // one by one; a missing field leaves the matching member at its previous
                        // value.
                        if (String.Equals(popActionType.Value, "8fabfbdb-87f1-4071-a86e-6b9a58f26657"))
                        {
                            Debug.Log("Found detail pop action");
                            JSONNode attrsNode = popAction["json_attributes"];
                            if (attrsNode != null)
                            {
                                string attrs = attrsNode.Value;
                                JSONNode attrsJSONNode = JSONNode.Parse(attrs);

                                if (attrsJSONNode != null)
                                {
                                    Debug.Log("got attributes " + attrs);
                                    JSONNode detailNode = attrsJSONNode["description"];
                                    if (detailNode != null)
                                    {
                                        _description = GetLocalizedStringFromJSONArray(detailNode.AsArray);
                                    }

                                    detailNode = attrsJSONNode["terms_and_conditions"];
                                    if (detailNode != null)
                                    {
                                        _termsAndConditions = GetLocalizedStringFromJSONArray(detailNode.AsArray);
                                    }

                                    detailNode = attrsJSONNode["type"];
                                    if (detailNode != null)
                                    {
                                        _luckyDrawType = detailNode.AsInt;
                                    }

                                    detailNode = attrsJSONNode["start_date"];
                                    if (detailNode != null)
                                    {
                                        _startDate = detailNode.AsDouble;
                                    }

                                    detailNode = attrsJSONNode["message_for_winner"];
                                    if (detailNode != null)
                                    {
                                        _messageForWinner = GetLocalizedStringFromJSONArray(detailNode.AsArray);
                                    }

                                    detailNode = attrsJSONNode["required_user_information"];
                                    if (detailNode != null)
                                    {
                                        _requiredUserInformationJSONArray = detailNode.AsArray;

                                        int infoCount = _requiredUserInformationJSONArray.Count;
                                        // One empty slot per required field, so a row in table 1
                                        // maps straight to an index in _inputFieldTextList; e.g.
                                        // three required fields give ["", "", ""].
                                        for (int j = 0; j < infoCount; j++)
                                        {
                                            _inputFieldTextList.Add(String.Empty);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    #region Button Actions
    public void SubmitButtonTapped()
    {
        Debug.Log("Submit button tapped");
        // Checks run in this order, and the first failure shows one popup and stops: no answer,
        // terms not agreed, then any empty field.
        if (_selectedAnswer == -1)
        {
            Popup.Alloc().Init(LanguageManager.Instance.Get("NoAnswerSelectedMessage"),
                LanguageManager.Instance.Get("Close"), null, null, null);
            return;
        }

        if (!_isAgreeChecked)
        {
            Popup.Alloc().Init(LanguageManager.Instance.Get("NotAgreeTcMessage"),
                LanguageManager.Instance.Get("Close"), null, null, null);
            return;
        }

        // Every slot must be non-null and non-empty, including slots whose required entry has no
        // "key".
        foreach (string text in _inputFieldTextList)
        {
            if (text == null || String.Equals(text, String.Empty))
            {
                Popup.Alloc().Init(LanguageManager.Instance.Get("MissingFieldsMessage"),
                    LanguageManager.Instance.Get("Close"), null, null, null);
                return;
            }
        }

        StringBuilder stringBuilder = new StringBuilder();

        JsonWriter writer = new JsonWriter(stringBuilder);
        // Produces {"json_attributes":{"personal_information":{...},"answers":[n]}}. With keys
        // "name" and "phone" filled with "a" and "b" and answer row 2, it writes
        // {"json_attributes":{"personal_information":{"name":"a","phone":"b"},"answers":[2]}}.
        writer.WriteObjectStart();

        writer.WritePropertyName("json_attributes");
        writer.WriteObjectStart();

        writer.WritePropertyName("personal_information");
        writer.WriteObjectStart();
        // A pop without _requiredUserInformationJSONArray sends an empty personal_information
        // object.
        int count = _requiredUserInformationJSONArray == null ? 0 : _requiredUserInformationJSONArray.Count;
        for (int i = 0; i < count; i++)
        {
            JSONNode node = _requiredUserInformationJSONArray[i];
            node = node["key"];
            // Entries without a "key" are skipped, so their typed text is not sent.
            if (node != null)
            {
                string nodeKey = node.Value;
                string text = _inputFieldTextList[i];

                writer.WritePropertyName(nodeKey);
                writer.Write(text);
            }
        }
        writer.WriteObjectEnd();

        writer.WritePropertyName("answers");
        writer.WriteArrayStart();
        writer.Write(_selectedAnswer);

        writer.WriteArrayEnd();

        writer.WriteObjectEnd();

        writer.WriteObjectEnd();

        string json = stringBuilder.ToString();

        Debug.Log("participate POST json " + json);
        byte[] jsonBytes = Encoding.Default.GetBytes(json);

        // The spinner is hidden in the response callback below, after whichever popup applies.
        Spinner.Instance.Show();

        RestStore.Instance.SendJSONRequest(
                "https://api.server.example/app/1.0/pops/" + popJSONNode["pop_id"].Value + "/" + "participate",
                HTTPMethods.Post,
                null,
                jsonBytes,
                (HTTPRequest theReq, HTTPResponse theResp) =>
                {
                    // This exact response text gets its own popup and bypasses the general error
                    // handling.
                    if (theResp != null && String.Equals(theResp.DataAsText, "This action can only be performed once per user"))
                    {
                        Popup.Alloc().Init(LanguageManager.Instance.Get("CanOnlyParticipateOnceMessage"), LanguageManager.Instance.Get("Close"), null, null, null);
                    }
                    else
                    {
                        Main mainScript = FindObjectOfType<Main>();
                        // A true result from HandleRequestError is treated as success here and
                        // shows the success popup.
                        if (mainScript.HandleRequestError(theReq, theResp, true))
                        {
                            Popup.Alloc().Init(LanguageManager.Instance.Get("SuccessfullyParticipatedMessage"), LanguageManager.Instance.Get("Close"), null, null, null);
                        }
                    }
                    Spinner.Instance.Hide();
                }
            );
    }
    #endregion

    protected override void OnViewDidAppear()
    {
    }

    public void TCButtonTapped()
    {
        // The terms text is handed over after the prefab is pushed; it is null if the detail
        // action had no "terms_and_conditions".
        navigationController.PushGameObject("Prefabs/TCPanel", true, null, (GameObject gameObject) =>
        {
            if (gameObject != null)
            {
                TCViewController controller = gameObject.GetComponent<TCViewController>();
                if (controller != null)
                {
                    controller.SetText(_termsAndConditions);
                }
            }
        });
    }

    public void TCAgreeButtonTapped()
    {
        // Flips the agreement flag and shows the matching checkbox sprite.
        _isAgreeChecked = !_isAgreeChecked;

        if (_isAgreeChecked)
        {
            agreeButtonImage.sprite = checkedSprite;
        }
        else
        {
            agreeButtonImage.sprite = uncheckedSprite;
        }
    }

    #region SnapAndPop specific table overrides
    /// <summary>
    /// Gets the number of rows for a table view. 
    /// </summary>
    /// 
    /// <param name="tableView">
    /// The table view.
    /// </param>
    /// 
    /// <returns>
    /// The number of rows for the specified table view. 
    /// </returns>
    public override int GetNumberOfRowsForTableView(TableView tableView)
    {
        // Table 0 lists the answers and table 1 the required fields; any other table has no rows.
        var tableIndex = _tableViews.IndexOf(tableView);
        if (tableIndex == 0)
        {
            if (_answersJSONArray == null)
            {
                return 0;
            }
            return _answersJSONArray.Count;
        }
        else if (tableIndex == 1)
        {
            if (_requiredUserInformationJSONArray == null)
            {
                return 0;
            }
            return _requiredUserInformationJSONArray.Count;
        }

        return 0;
    }

    /// <summary>
    /// Gets the height of the row in table view. 
    /// </summary>
    /// 
    /// <param name="tableView">
    /// The table view.
    /// </param>
    /// <param name="row">
    /// The row.
    /// </param>
    /// 
    /// <returns>
    /// The height of the row in table view. 
    /// </returns>
    public override float GetHeightForRowInTableView(TableView tableView, int row)
    {
        // Every row in a table has the height of that table's prefab RectTransform; other tables
        // get 0.
        var tableIndex = _tableViews.IndexOf(tableView);

        if (tableIndex == 0)
        {
            var rect = (answerCellPrefab.transform as RectTransform).rect;
            return rect.height;
        }
        else if (tableIndex == 1)
        {
            return (inputFieldCellPrefab.transform as RectTransform).rect.height;
        }

        return 0.0f;
    }

    /// <summary>
    /// Gets the cell for row in table view. 
    /// </summary>
    /// 
    /// <param name="tableView">
    /// The table view.
    /// </param>
    /// <param name="row">
    /// The row.
    /// </param>
    /// 
    /// <returns>
    /// The cell for row in table view. 
    /// </returns>
    public override TableViewCell GetCellForRowInTableView(TableView tableView, int row)
    {
        var tableIndex = _tableViews.IndexOf(tableView);
        TableViewCell cell = null;

        if (tableIndex == 0)
        {
            // Reused cells keep their old data, so row, text and checked state below are set on
            // every call, while the delegate and index are set only once, when the cell is
            // created.
            cell = tableView.GetReusableCell(answerCellPrefab.reuseIdentifier) as AnswerCell;

            if (cell == null)
            {
                // Per-table counters inherited from the base class. The name uses the count after
                // increment, so the first created cell is "VisibleCounterCellInstance_1", while
                // index takes cellIndex before it is advanced.
                int numInstancesCreated = _numInstancesCreatedArray[tableIndex];
                int cellIndex = _cellIndexArray[tableIndex];

                cell = Instantiate(answerCellPrefab) as AnswerCell;
                cell.name = "VisibleCounterCellInstance_" + (++numInstancesCreated);

                ((AnswerCell)cell).onAnswerCellCheckButtonTappedDelegate += OnAnswerCellCheckButtonTapped;
                ((AnswerCell)cell).index = cellIndex;
                cellIndex++;

                _numInstancesCreatedArray[tableIndex] = numInstancesCreated;
                _cellIndexArray[tableIndex] = cellIndex;
            }

            JSONNode item = _answersJSONArray[row];
            ((AnswerCell)cell).SetAnswerText(GetLocalizedStringFromJSONArray(item.AsArray));
            ((AnswerCell)cell).row = row;
            ((AnswerCell)cell).SetIsChecked(row == _selectedAnswer);
        }
        if (tableIndex == 1)
        {
            cell = tableView.GetReusableCell(inputFieldCellPrefab.reuseIdentifier) as InputFieldCell;

            if (cell == null)
            {
                int numInstancesCreated = _numInstancesCreatedArray[tableIndex];
                int cellIndex = _cellIndexArray[tableIndex];

                cell = Instantiate(inputFieldCellPrefab) as InputFieldCell;
                cell.name = "VisibleCounterCellInstance_" + (++numInstancesCreated);

                // The LocalizedText is turned off; the cell's text comes from the JSON placeholder
                // set below.
                LocalizedText localizedText = ((InputFieldCell)cell).GetComponentInChildren<LocalizedText>();
                if (localizedText != null)
                {
                    localizedText.enabled = false;
                }
                cellIndex++;
                ((InputFieldCell)cell).onInputFieldFinishEditDelegate += OnInputFieldCellInputFieldFinishEdit;

                _numInstancesCreatedArray[tableIndex] = numInstancesCreated;
                _cellIndexArray[tableIndex] = cellIndex;
            }

            JSONNode item = _requiredUserInformationJSONArray[row];
            item = item["placeholder_text"];

            ((InputFieldCell)cell).row = row;
            ((InputFieldCell)cell).SetPlaceholderText(GetLocalizedStringFromJSONArray(item.AsArray));
        }

        return cell;
    }

    public void OnAnswerCellCheckButtonTapped(AnswerCell cell, bool isSelected)
    {
        // Unticking any cell clears the selection, and ticking stores that cell's row. The reload
        // then redraws every answer cell from _selectedAnswer, so ticking row 3 unticks a
        // previously ticked row 1.
        if (isSelected)
        {
            _selectedAnswer = cell.row;
        }
        else
        {
            _selectedAnswer = -1;
        }

        _tableViews[0].ReloadData();
    }
    #endregion

    private void OnApplicationPause(bool pause)
    {
    }

    public void OnInputFieldCellInputFieldFinishEdit(InputFieldCell cell)
    {
        int index = cell.row;
        // Rows past the end of the list are ignored rather than throwing.
        if (index < _inputFieldTextList.Count)
        {
            _inputFieldTextList[index] = cell.GetInputFieldText();
        }
    }

    /// <summary>
    /// Each array entry is {"language": ..., "text": ...}; with languageKey "en",
    /// [{"language":"zh","text":"X"},{"language":"en","text":"Y"}] returns "Y". Depends on
    /// languageKey having been set in Start.
    /// </summary>
    private string GetLocalizedStringFromJSONArray(JSONArray array)
    {
        if (array == null || array.Count == 0)
        {
            return String.Empty;
        }

        int count = array.Count;
        for (int i = 0; i < count; i++)
        {
            JSONNode node = array[i];
            JSONNode languageNode = node["language"];
            if (languageNode != null)
            {
                if (String.Equals(languageNode.Value, languageKey))
                {
                    languageNode = node["text"];
                    if (languageNode != null)
                    {
                        return languageNode.Value;
                    }
                    // The first entry in the matching language ends the search even if it has no
                    // "text", which yields an empty string.
                    break;
                }
            }
        }

        return String.Empty;
    }
}

using UnityEngine;
using UnityEngine.UI;
using LitJson;

/// <summary>
/// Tag entry for a new pop: the tags are typed in one field, separated by spaces, commas or "#",
/// and handed back to the caller as the pop's "tags" array ([{"value": tag}, ...]) with the text
/// as typed, so the field shows it again next time.
/// </summary>
public class AddTagViewController : ViewController
{
	public delegate void OnFinishAddTags(AddTagViewController vc, JsonData tags, string text);

	public OnFinishAddTags onFinishAddTagsDelegate;

	// Set by the create screens, as on ShareViewController; this screen reports back the same way
	// in both flows.
	public bool isOldFlow = true;

	public string textInputFieldText = string.Empty;

	public InputField textInputField;

	public override void ViewDidLoad()
	{
		base.ViewDidLoad();
		textInputField.text = textInputFieldText;
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape)) {
			navigationController.PopGameObject(true);
		}
	}

	public void DoneButtonTapped()
	{
		textInputFieldText = textInputField.text;

		JsonData tags = new JsonData();
		tags.SetJsonType(JsonType.Array);
		foreach (string tag in textInputFieldText.Split(new char[] {' ', ',', '#', '\n'}, System.StringSplitOptions.RemoveEmptyEntries)) {
			JsonData tagJsonData = new JsonData();
			tagJsonData["value"] = tag;
			tags.Add(tagJsonData);
		}

		if (onFinishAddTagsDelegate != null) {
			onFinishAddTagsDelegate(this, tags, textInputFieldText);
		}
		navigationController.PopGameObject(true);
	}
}

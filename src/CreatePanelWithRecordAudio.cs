using UnityEngine;
using UnityEngine.UI;
using LitJson;
/// <summary>
/// Holds a record flag and a back action that pops this screen.
/// </summary>
public class CreatePanelWithRecordAudio : ViewController
{
	public bool didRecordAudio = false;
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
	}

	public void TabBackButton()
	{
			navigationController.PopGameObject(true);
	}
		
}

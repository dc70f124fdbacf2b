using LitJson;
using UnityEngine;

public class ShareButton : MonoBehaviour
{
	public TimerLayout timer;
    // Use this for initialization
	void Start ()
	{	
	}

    // Update is called once per frame
    void Update ()
	{
	} 
	/// <summary>
	/// Empty, so the share button currently does nothing.
	/// </summary>
	public void GoToShareView()
	{
		
	}
}
